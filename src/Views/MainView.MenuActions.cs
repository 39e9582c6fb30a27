/*
 * Handles the view's menu and prompt actions: exporting the console log and offering it for
 * mailing, opening help and renewal links, saving album artwork through a save picker, showing the
 * read-offset prompts, and asking for a license key. The log export writes a file to the desktop
 * first and then tries up to two ways of starting a mail, each falling back to the next. Dialogs
 * take the control's XamlRoot, so they can only be shown while the view is in the visual tree.
 */
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Metadata;
using LosslessExtract.Core.Services.Optical;
using LosslessExtract.Core.Services.Preview;
using LosslessExtract.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using MediaSource = Windows.Media.Core.MediaSource;
using WinSystem = Windows.System;
using WinUIVisibility = Microsoft.UI.Xaml.Visibility;

namespace LosslessExtract.Views;

public sealed partial class MainView : UserControl, IVideoFrameSink
{
    #region Menu Bar Handlers

    #region File Menu

    /// <summary>
    /// A null description means the user cancelled, and nothing is written; an empty string means
    /// "no description" and the export still goes ahead.
    /// </summary>
    private async void MenuExportConsoleLog_Click(object sender, RoutedEventArgs e)
    {
        var description = await AskForConsoleLogDescriptionAsync();
        if (description == null)
            return;

        // With no view model the log is empty, so the file still holds the header.
        var logOutput = ViewModel?.LogOutput ?? "";

        const string supportAddress = "support@ripsuite.example";

        // The header is reused as the mail body, so version, OS and architecture reach the mail
        // even if the attachment does not.
        var logHeader = $"Lossless Extract {UpdateService.Instance.GetCurrentVersion()} (build {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.Revision ?? 0})\r\n" +
                        $"Windows {Environment.OSVersion.Version}, {RuntimeInformation.ProcessArchitecture}\r\n" +
                        $"Exported {DateTime.Now:yyyy-MM-dd HH:mm}\r\n" +
                        $"----------------------------------------\r\n\r\n";

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Replaces the profile path in both its backslash and forward-slash forms, ignoring case,
        // so C:\Users\x\Music\a.flac and c:/users/x/Music become ~\Music\a.flac and ~/Music.
        var sanitized = logOutput
            .Replace(userProfile, "~", StringComparison.OrdinalIgnoreCase)
            .Replace(userProfile.Replace('\\', '/'), "~", StringComparison.OrdinalIgnoreCase);

        var logContent = logHeader + sanitized;
        // The name carries only the day, and File.WriteAllText replaces an existing file, so a
        // second export on the same day overwrites the first.
        var fileName = $"LExt-console-{DateTime.Now:yyyy-MM-dd}.txt";
        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var filePath = Path.Combine(desktopPath, fileName);

        try
        {
            // If the write fails, the method reports the error and stops before any mail attempt,
            // since there would be nothing to attach.
            File.WriteAllText(filePath, logContent);
        }
        catch (Exception ex)
        {
            await ShowConsoleExportErrorAsync(ex);
            return;
        }

        // With an empty description the body is just the header; otherwise it is the description,
        // a blank line, then the header.
        var mailText = (description.Length == 0 ? "" : description + "\r\n\r\n") + logHeader;
        var messageSubject = $"Lossless Extract {UpdateService.Instance.GetCurrentVersion()} {AppText.Get("mainview.console_log_suggestion")}";

        // Prefer launching the user's default mail app with To/Subject/Body
        // and the console log attached as a .txt file.
        if (SupportMailComposer.TryCompose(supportAddress, messageSubject, mailText, filePath))
            return;

        // Fall back to mailto: with the same body, and open Explorer with the
        // .txt file selected so the user can attach it to their mail.
        try { Process.Start("explorer.exe", $"/select,\"{filePath}\""); } catch { }

        // Subject and body are escaped so spaces, line breaks and ampersands do not break the
        // URI's query.
        var mailToUri = new Uri($"mailto:{supportAddress}?subject={Uri.EscapeDataString(messageSubject)}&body={Uri.EscapeDataString(mailText)}");
        var launched = await WinSystem.Launcher.LaunchUriAsync(mailToUri);

        if (launched)
            return;

        // Reached only when no mail handler could be launched: the description goes into the saved
        // file so it isn't lost; with an empty description the file stays as first written.
        if (description.Length > 0)
        {
            try
            {
                File.WriteAllText(filePath, description + "\r\n\r\n" + logContent);
            }
            catch (Exception ex)
            {
                await ShowConsoleExportErrorAsync(ex);
                return;
            }
        }

        var success = new ContentDialog
        {
            Title = AppText.Get("mainview.no_mail_app_title"),
            Content = AppText.Get("mainview.console_log_saved_to_desktop", fileName),
            CloseButtonText = AppText.Get("common.ok"),
            XamlRoot = XamlRoot
        };
        await success.ShowAsync();
    }

    #endregion

    #region Help Menu

    /// <summary>
    /// The launch result is ignored, so a failed launch gives no feedback.
    /// </summary>
    private async void MenuHelpTutorial_Click(object sender, RoutedEventArgs e) =>
        await WinSystem.Launcher.LaunchUriAsync(new Uri("https://ripsuite.example/tutorial/"));

    private async void MenuRenewUpdatePlan_Click(object sender, RoutedEventArgs e)
    {
        // With no renewal URI the menu item does nothing.
        var renewalUri = LicenseService.Instance.RenewalUri;
        if (renewalUri != null)
            await WinSystem.Launcher.LaunchUriAsync(renewalUri);
    }

    #endregion

    #endregion

    #region Album Artwork

    /// <summary>
    /// The bytes are written as given; the chosen file type only sets the file's extension.
    /// </summary>
    private async Task SaveArtworkToFile(byte[] artwork)
    {
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.PicturesLibrary
        };
        picker.FileTypeChoices.Add(AppText.Get("mainview.jpeg_image"), [".jpg"]);
        picker.FileTypeChoices.Add(AppText.Get("mainview.png_image"), [".png"]);
        picker.SuggestedFileName = "album_artwork";

        // A desktop WinUI picker must be tied to a window handle before it is shown; when there is
        // no main window this step is skipped.
        if (App.Current.MainWindow is { } mw)
        {
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(mw);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);
        }
        var file = await picker.PickSaveFileAsync();

        // A null file means the picker was cancelled, and nothing is logged.
        if (file != null)
        {
            try
            {
                await FileIO.WriteBytesAsync(file, artwork);
                ViewModel?.AppendLog(AppText.Get("mainview.artwork_saved", file.Path));
            }
            catch (Exception ex)
            {
                // Write errors are logged rather than thrown, so the caller's flow is not
                // interrupted.
                ViewModel?.AppendLog(AppText.Get("mainview.artwork_save_failed", ex.Message));
            }
        }
    }

    #endregion

    #region Read Offset

    private async Task<bool> ShowCdOffsetDialogAsync(CdOffsetDialogRequest request)
    {
        // The first three kinds use the request's own action title as the primary button with
        // Cancel to close; a measured offset uses fixed Eject and OK buttons. Any other kind
        // throws.
        var (title, primaryText, closeText) = request.Kind switch
        {
            CdOffsetDialogKind.InternetRequired => ("Internet Connection Required", request.ActionTitle, "Cancel"),
            CdOffsetDialogKind.DriveNotRecognized => ("Drive Not Recognized", request.ActionTitle, "Cancel"),
            CdOffsetDialogKind.AnotherDiscNeeded => ("One More Disc Needed", request.ActionTitle, "Cancel"),
            CdOffsetDialogKind.OffsetMeasured => ("Read Offset Measured", "Eject This Disc", "OK"),
            _ => throw new ArgumentOutOfRangeException(nameof(request))
        };

        var content = new OverwriteDialog(title, request.Message, closeText, primaryText);
        var dialog = new ContentDialog
        {
            Content = content,
            XamlRoot = XamlRoot
        };
        // Zero padding lets the custom content fill the dialog.
        dialog.Resources["ContentDialogPadding"] = new Thickness(0);
        // The content is handed its host dialog before showing; the answer is read from
        // content.Result, not from ShowAsync's return value.
        content.SetHostDialog(dialog);

        await dialog.ShowAsync();
        // True only when the content reports OverwriteAll; any other result, including a plain
        // close, gives false.
        return content.Result == OverwriteDialogResult.OverwriteAll;
    }

    #endregion

    #region Trial Management

    private async Task CheckRequiresActivationAsync()
    {
        // The alert flag is cleared before any dialog, whatever the license status is.
        ViewModel.ShowingLicenseRequiredAlert = false;

        var license = LicenseService.Instance;

        switch (license.Status)
        {
            case LicenseService.LicenseStatus.LicensedIneligibleVersion:
            {
                var dialog = new ContentDialog
                {
                    Title = AppText.Get("mainview.license_required"),
                    Content = AppText.Get("mainview.ineligible_version_body"),
                    PrimaryButtonText = AppText.Get("mainview.renew_ellipsis"),
                    CloseButtonText = AppText.Get("common.cancel"),
                    XamlRoot = XamlRoot
                };
                var result = await dialog.ShowAsync();
                // Renewal opens only on the primary button and when a renewal URI exists.
                if (result == ContentDialogResult.Primary && license.RenewalUri != null)
                    await WinSystem.Launcher.LaunchUriAsync(license.RenewalUri);
                break;
            }

            // Covers every other status; only TrialExpired gets its own message, and all the rest
            // get the unlicensed text.
            default:
            {
                var dialog = new ContentDialog
                {
                    Title = AppText.Get("mainview.license_required"),
                    Content = license.Status == LicenseService.LicenseStatus.TrialExpired
                        ? AppText.Get("mainview.invalid_license_trial_expired")
                        : AppText.Get("mainview.invalid_license_unlicensed"),
                    PrimaryButtonText = AppText.Get("mainview.enter_license_key"),
                    CloseButtonText = AppText.Get("common.cancel"),
                    XamlRoot = XamlRoot
                };
                var result = await dialog.ShowAsync();
                if (result == ContentDialogResult.Primary)
                {
                    await LicenseDialog.ShowDialogAsync();
                    // The trial display is refreshed once the license dialog closes, whether or
                    // not a key was entered.
                    UpdateTrialDisplay();
                }
                break;
            }
        }
    }
    #endregion
}
