using Windows.Storage.Pickers;
using WinRT.Interop;

namespace LosslessExtract.Services;

/// <summary>
/// The Windows file picker for sources, owned by the given window.
/// </summary>
public static class FileOpenDialog
{
    // The single-file sources the app opens (disc images, MKV, DSD files).
    internal static readonly string[] SourceExtensions = { ".iso", ".mkv", ".dsf", ".dff" };

    public static async Task<IReadOnlyList<string>> PickFilesAsync(IntPtr hwnd)
    {
        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder };
        foreach (var ext in SourceExtensions)
            picker.FileTypeFilter.Add(ext);
        InitializeWithWindow.Initialize(picker, hwnd);
        var files = await picker.PickMultipleFilesAsync();
        return files.Select(f => f.Path).ToList();
    }
}

/// <summary>
/// The Windows folder picker, owned by the given window.
/// </summary>
public static class FolderOpenDialog
{
    /// <summary>The chosen folder, or null when the picker is dismissed.</summary>
    public static async Task<string?> PickFolderAsync(IntPtr hwnd)
    {
        var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.ComputerFolder };
        // Some folder pickers fail to show with an empty filter.
        picker.FileTypeFilter.Add("*");
        InitializeWithWindow.Initialize(picker, hwnd);
        var folder = await picker.PickSingleFolderAsync();
        return folder?.Path;
    }

    /// <summary>The Windows folder picker takes one folder at a time: the list holds it, or is empty.</summary>
    public static async Task<IReadOnlyList<string>> PickFoldersAsync(IntPtr hwnd) =>
        await PickFolderAsync(hwnd) is { } path ? new[] { path } : Array.Empty<string>();
}
