using System.IO;
using CommunityToolkit.Mvvm.Input;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Metadata;
using LosslessExtract.Core.Services.Optical;
using LosslessExtract.Disc.Optical;

namespace LosslessExtract.ViewModels;

public partial class MainViewModel
{
    private readonly CDReadingService _cdReadingService;
    private readonly ICdRawDeviceFactory _cdRawDeviceFactory;

    /// <summary>
    /// Shows the row's eject button when its source sits on an optical drive itself (a disc, not
    /// an image file on a hard disk).
    /// </summary>
    private async Task MarkEjectableAsync(MediaFile file)
    {
        if (DriveRoot(file) is not { } root) return;
        // Asking a drive for its type can stall while it spins up, so it is asked off the UI thread.
        var isOptical = await Task.Run(() =>
        {
            try { return new DriveInfo(root).DriveType == DriveType.CDRom; }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return false; }
        });
        if (isOptical) file.IsEjectableDisc = true;
    }

    /// <summary>Opens the drive's tray; on success every row read from that drive goes, as its disc has.</summary>
    [RelayCommand]
    private async Task EjectDiscAsync(MediaFile? file)
    {
        if (file == null || DriveRoot(file) is not { } root) return;

        var reason = await Task.Run(() =>
        {
            using var device = _cdRawDeviceFactory.Open(root);
            return device == null ? "The drive could not be opened." : device.Eject();
        });
        if (reason != null)
        {
            await ShowEjectFailedDialogAsync(root, reason);
            return;
        }

        foreach (var row in Files.Where(f => DriveRoot(f) == root).ToList())
            RemoveFileCommand.Execute(row);
    }

    // "E:\" for a source on drive E; null for a network path.
    private static string? DriveRoot(MediaFile file) =>
        file.FilePath.Length >= 2 && file.FilePath[1] == ':' ? char.ToUpperInvariant(file.FilePath[0]) + ":\\" : null;

    /// <summary>
    /// Probes the disc's first audio track for HDCD in the background and keeps the answer under
    /// the disc ID, so the disc is probed once. An unknown answer (drive or ffmpeg unusable) is
    /// not kept, so the next read tries again.
    /// </summary>
    private async Task ProbeCdForHDCDAsync(MediaFile file, string path, string discId)
    {
        var track = file.CdTracks.FirstOrDefault(t => t.TrackNumber > 0 && (t.Control & 0x04) == 0);
        if (track == null) return;

        var isHdcd = await _cdReadingService.ProbeHDCDAsync(path[..2], (int)track.StartLBA, (int)track.EndLBA);
        if (isHdcd is not bool found) return;
        ChapterMetadataManager.Shared.SetCdIsHDCDWithDiscID(found, discId);
        file.CdIsHDCD = found;
    }
}
