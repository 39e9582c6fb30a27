using LosslessExtract.Core.Models;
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
            // Overlay text depends on whether a folder is being dropped.
            DropOverlayText.Text = HasFolderInDrop(e) ? "Drop here to find audio files" : "Drop here to open";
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
    /// hands it to the scan in one pass.
    /// </summary>
    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;

        // Show the scanning status right away.
        ViewModel.ProgressState = ProgressState.Paused;
        ViewModel.BaseStatus = Localization["Main.StatusScanning"];

        // Extract the items on the UI thread (needs WinRT UI state) but
        // return a list of file paths.
        var items = await e.DataView.GetStorageItemsAsync();
        // Folders and files with unknown extensions are dropped; extensions are lower-cased before
        // the lookup.
        var paths = items.OfType<StorageFile>()
            .Where(f => MediaFile.Formats.Contains(f.FileType.ToLower()))
            .Select(f => f.Path)
            .ToList();
        // If nothing usable remains, the status goes back to Ready and no scan starts.
        if (paths.Count == 0)
        {
            ViewModel.ProgressState = ProgressState.Idle;
            ViewModel.BaseStatus = Localization["Main.StatusReady"];
            return;
        }

        // Pass the list directly to the scan worker.
        ViewModel.FoundFiles.AddRange(paths);
        await ViewModel.StartScanningAsync();
    }
}
