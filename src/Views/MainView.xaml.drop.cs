using LosslessExtract.Services;
using Microsoft.UI.Xaml;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace LosslessExtract.Views;

/// <summary>
/// Drag-and-drop handlers (DragOver + Drop).
/// </summary>
public sealed partial class MainView
{
    private void OnDragOver(object sender, DragEventArgs e)
    {
        if (e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            e.AcceptedOperation = DataPackageOperation.Copy;
            DropOverlayText.Text = "Drop here to open";
            e.DragUIOverride.IsGlyphVisible = false;
            e.DragUIOverride.IsContentVisible = true;
        }
        else
        {
            e.AcceptedOperation = DataPackageOperation.None;
        }
    }

    /// <summary>
    /// File-drop handler. Resolves the list of dropped media file paths and
    /// adds them one after another.
    /// </summary>
    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;

        // Extract the items on the UI thread (needs WinRT UI state) but
        // return a list of file paths.
        var items = await e.DataView.GetStorageItemsAsync();
        // Files with unknown extensions are dropped; extensions are lower-cased before the lookup.
        var paths = items.OfType<StorageFile>()
            .Where(f => FileOpenDialog.SourceExtensions.Contains(f.FileType.ToLower()))
            .Select(f => f.Path)
            .ToList();
        // Each file goes through the view model's own add path, which shows the scan status, and
        // each folder through the folder path, which finds the sources inside it.
        foreach (var path in paths)
            await ViewModel!.AddFileAsync(path);
        foreach (var folder in items.OfType<StorageFolder>())
            await ViewModel!.AddFolderAsync(folder.Path);
    }
}
