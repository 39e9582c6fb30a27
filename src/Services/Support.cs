using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using LosslessExtract.Core.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using WinRT;
using WinRT.Interop;

namespace LosslessExtract.Services;

/// <summary>A console log as it is sent to support: a summary, the log's file name, and extra files.</summary>
public sealed class SupportLogFile
{
    public string Body { get; init; } = "";
    public string FileName { get; init; } = "";
    public IReadOnlyList<SupportLogAttachment> Attachments { get; init; } = Array.Empty<SupportLogAttachment>();
}

/// <summary>An extra text file sent with a log; Label says what it is and names the file in parentheses.</summary>
public sealed record SupportLogAttachment(string Content, string Label)
{
    /// <summary>The file name given in parentheses at the end of the label, or the label itself.</summary>
    public string FileName
    {
        get
        {
            var open = Label.LastIndexOf('(');
            return open >= 0 && Label.EndsWith(')') ? Label[(open + 1)..^1] : Label;
        }
    }
}

public static class SupportAttachments
{
    /// <summary>The machine as support needs to know it (system, memory, drives), as JSON.</summary>
    public static Task<string> HardwareSnapshotAsync() => Task.Run(() =>
    {
        var drives = DriveInfo.GetDrives().Select(d => new
        {
            d.Name,
            Type = d.DriveType.ToString(),
            Format = d.IsReady ? d.DriveFormat : null,
            FreeBytes = d.IsReady ? d.AvailableFreeSpace : (long?)null,
        });
        return JsonSerializer.Serialize(new
        {
            Os = RuntimeInformation.OSDescription,
            Architecture = RuntimeInformation.ProcessArchitecture.ToString(),
            Processors = Environment.ProcessorCount,
            MemoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
            Drives = drives,
        }, new JsonSerializerOptions { WriteIndented = true });
    });
}

public static class SupportLogSubmitter
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Posts the log file with its summary and attachments to the support address in the settings,
    /// then tells the user whether it arrived. True when the server accepted it.
    /// </summary>
    public static async Task<bool> SubmitAsync(XamlRoot xamlRoot, string filePath, SupportLogFile log)
    {
        string message;
        bool sent;
        try
        {
            using var form = new MultipartFormDataContent
            {
                { new StringContent(log.Body), "body" },
            };
            var logContent = new ByteArrayContent(await File.ReadAllBytesAsync(filePath));
            logContent.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
            form.Add(logContent, "log", log.FileName);
            foreach (var attachment in log.Attachments)
                form.Add(new StringContent(attachment.Content), "attachment", attachment.FileName);

            using var response = await Http.PostAsync(SettingsManager.Instance.SupportLogSubmitUrl, form);
            sent = response.IsSuccessStatusCode;
            message = sent
                ? "Your log was sent to support. Thank you!"
                : $"The support server refused the log ({(int)response.StatusCode}). Your saved copy is kept.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            sent = false;
            message = $"The log could not be sent: {ex.Message}. Your saved copy is kept.";
        }

        await new ContentDialog
        {
            Title = sent ? "Log Sent" : "Log Not Sent",
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = xamlRoot,
        }.ShowAsync();
        return sent;
    }
}

/// <summary>
/// Hands a mail with an attachment to the default mail app through Simple MAPI (the way Windows mail
/// apps take attachments; a mailto: link cannot carry one).
/// </summary>
public static class SupportMailComposer
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class MapiMessageW
    {
        public int Reserved;
        public string? Subject;
        public string? NoteText;
        public string? MessageType;
        public string? DateReceived;
        public string? ConversationId;
        public int Flags;
        public IntPtr Originator;
        public int RecipCount;
        public IntPtr Recips;
        public int FileCount;
        public IntPtr Files;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiRecipDescW
    {
        public int Reserved;
        public int RecipClass;
        public string? Name;
        public string? Address;
        public int EIDSize;
        public IntPtr EntryID;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiFileDescW
    {
        public int Reserved;
        public int Flags;
        public int Position;
        public string? PathName;
        public string? FileName;
        public IntPtr FileType;
    }

    [DllImport("mapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int MAPISendMailW(IntPtr session, IntPtr uiParam, MapiMessageW message, int flags, int reserved);

    private const int MapiTo = 1;
    private const int MapiLogonUi = 0x1;
    private const int MapiDialog = 0x8;
    private const int MapiDialogModeless = 0x4 | MapiDialog;
    private const int MapiENotSupported = 26;

    /// <summary>
    /// Opens a new mail in the default mail app; false when there is none or it refused, so the
    /// caller can fall back. An empty address leaves the recipient for the user to fill in.
    /// </summary>
    public static bool TryCompose(string to, string subject, string body, string attachmentPath)
    {
        var recip = IntPtr.Zero;
        var file = IntPtr.Zero;
        try
        {
            var message = new MapiMessageW { Subject = subject, NoteText = body };
            if (!string.IsNullOrEmpty(to))
            {
                recip = Marshal.AllocHGlobal(Marshal.SizeOf<MapiRecipDescW>());
                Marshal.StructureToPtr(new MapiRecipDescW { RecipClass = MapiTo, Name = to, Address = "SMTP:" + to }, recip, false);
                message.RecipCount = 1;
                message.Recips = recip;
            }
            if (File.Exists(attachmentPath))
            {
                file = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDescW>());
                // -1: the attachment is not placed inside the body text.
                Marshal.StructureToPtr(new MapiFileDescW { Position = -1, PathName = attachmentPath, FileName = Path.GetFileName(attachmentPath) }, file, false);
                message.FileCount = 1;
                message.Files = file;
            }
            // Modeless keeps the app responsive while the mail is open; a client without it gets the modal form.
            var result = MAPISendMailW(IntPtr.Zero, IntPtr.Zero, message, MapiLogonUi | MapiDialogModeless, 0);
            if (result == MapiENotSupported)
                result = MAPISendMailW(IntPtr.Zero, IntPtr.Zero, message, MapiLogonUi | MapiDialog, 0);
            return result == 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
        finally
        {
            if (recip != IntPtr.Zero) { Marshal.DestroyStructure<MapiRecipDescW>(recip); Marshal.FreeHGlobal(recip); }
            if (file != IntPtr.Zero) { Marshal.DestroyStructure<MapiFileDescW>(file); Marshal.FreeHGlobal(file); }
        }
    }
}

/// <summary>
/// Where a saved console log can go: to support, by mail, through the Windows share sheet (friends,
/// messaging apps, Nearby Share), or shown in Explorer.
/// </summary>
public static class OpenShareWindows
{
    /// <summary>
    /// Asks where the log should go and runs that one choice. The actions come in the order of the
    /// choices offered; each says whether it went through.
    /// </summary>
    public static async Task<bool> RunCloudAsync(
        Func<Task<bool>> submitToSupport,
        Func<Task<bool>> composeEmail,
        Func<Task<bool>> tellFriends,
        Func<(bool Shown, bool Done)> openMessages,
        Func<(bool Shown, bool Done)> openNearbyShare,
        Func<(bool Shown, bool Done)> showFile)
    {
        if (App.Current.MainWindow?.Content?.XamlRoot is not { } xamlRoot) return false;

        var choices = new (string Label, Func<Task<bool>> Run)[]
        {
            ("Send to Support", submitToSupport),
            ("Email…", composeEmail),
            ("Share with Friends…", tellFriends),
            ("Send in a Message…", () => Task.FromResult(openMessages().Shown)),
            ("Nearby Share…", () => Task.FromResult(openNearbyShare().Shown)),
            ("Show in Explorer", () => Task.FromResult(showFile().Shown)),
        };
        Func<Task<bool>>? picked = null;
        var panel = new StackPanel { Spacing = 6 };
        var dialog = new ContentDialog { Title = "Share Console Log", Content = panel, CloseButtonText = "Done", XamlRoot = xamlRoot };
        foreach (var (label, run) in choices)
        {
            var button = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch };
            button.Click += (_, _) => { picked = run; dialog.Hide(); };
            panel.Children.Add(button);
        }
        await dialog.ShowAsync();
        return picked != null && await picked();
    }

    /// <summary>A new mail with the file attached; without a mail app, a mailto: link and the file shown in Explorer.</summary>
    public static async Task<bool> ComposeEmailAsync(string to, string subject, string body, string filePath)
    {
        if (SupportMailComposer.TryCompose(to, subject, body, filePath)) return true;
        ShowFile(filePath);
        return await Windows.System.Launcher.LaunchUriAsync(new Uri(
            $"mailto:{to}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}"));
    }

    /// <summary>The same mail with no recipient, for the user to address.</summary>
    public static Task<bool> TellFriendsAsync(string subject, string body, string filePath) =>
        ComposeEmailAsync("", subject, body, filePath);

    /// <summary>The Windows share sheet with the text and the file, for a messaging app.</summary>
    public static bool OpenMessages(string title, string body, string filePath) => Share(title, body, filePath);

    /// <summary>The Windows share sheet with only the file (Nearby Share sends files).</summary>
    public static bool OpenNearbyShare(string filePath) => Share(Path.GetFileName(filePath), null, filePath);

    /// <summary>Explorer with the file selected.</summary>
    public static bool ShowFile(string filePath)
    {
        try
        {
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{filePath}\"");
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    [ComImport, Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDataTransferManagerInterop
    {
        IntPtr GetForWindow(IntPtr appWindow, [In] ref Guid riid);
        void ShowShareUIForWindow(IntPtr appWindow);
    }

    private static readonly Guid DataTransferManagerIid = new("a5caee9b-8708-49d1-8d36-67d25a8da00c");

    // A desktop window reaches the share sheet through DataTransferManager's interop interface.
    private static bool Share(string title, string? text, string filePath)
    {
        if (App.Current.MainWindow is not { } window) return false;
        var hwnd = WindowNative.GetWindowHandle(window);
        try
        {
            var interop = DataTransferManager.As<IDataTransferManagerInterop>();
            var iid = DataTransferManagerIid;
            var manager = DataTransferManager.FromAbi(interop.GetForWindow(hwnd, ref iid));
            void OnDataRequested(DataTransferManager sender, DataRequestedEventArgs args)
            {
                sender.DataRequested -= OnDataRequested;
                var deferral = args.Request.GetDeferral();
                args.Request.Data.Properties.Title = title;
                if (text != null) args.Request.Data.SetText(text);
                _ = StorageFile.GetFileFromPathAsync(filePath).AsTask().ContinueWith(t =>
                {
                    if (t.IsCompletedSuccessfully) args.Request.Data.SetStorageItems(new[] { t.Result });
                    deferral.Complete();
                });
            }
            manager.DataRequested += OnDataRequested;
            interop.ShowShareUIForWindow(hwnd);
            return true;
        }
        catch (COMException)
        {
            return false;
        }
    }
}
