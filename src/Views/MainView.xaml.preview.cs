using System.ComponentModel;
using System.Runtime.InteropServices.WindowsRuntime;
using LosslessExtract.Core.Models;
using LosslessExtract.Services;
using LosslessExtract.Core.Services.Preview;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace LosslessExtract.Views;

/// <summary>
/// Video preview and artwork overlay.
/// </summary>
public sealed partial class MainView
{
    /// <summary>
    /// Logs every preview-related property change on a file and its
    /// additions, with a timestamp.
    /// </summary>
    private void ConfigureSelectionPreviewLog(MediaFile file)
    {
        // One handler is shared by the file and each addition; GetProp casts the sender by
        // property name, so per-addition names must come from an Addition.
        void Handler(object? s, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is null) return;
            // Prefix matching also admits the PerAddition variants of both selection properties.
            if (!e.PropertyName.StartsWith("IsVideoSelected") &&
                !e.PropertyName.StartsWith("IsThemeArtworkSelected") &&
                e.PropertyName != "HasVideo" && e.PropertyName != "HasThemeArtwork" &&
                e.PropertyName != "IsVideoSelected" && e.PropertyName != "IsThemeArtworkSelected") return;
            string val = GetProp(s, e.PropertyName);
            Log(AppText.Get("Main.SelectionChanged", e.PropertyName, val, IsVideoPreviewActive, NowStr()));
        }
        file.PropertyChanged += Handler;
        // Only additions present now are hooked; additions added later are not logged.
        if (file.Additions is { } adds)
            foreach (var a in adds) a.PropertyChanged += Handler;

        // Timestamps are UTC with milliseconds, e.g. 14:03:07.125.
        static string NowStr() => DateTime.UtcNow.ToString("HH:mm:ss.fff");
        static string GetProp(object? src, string prop)
        {
            return prop switch
            {
                "IsVideoSelected" => ((MediaFile)src!).IsVideoSelected.ToString(),
                "IsThemeArtworkSelected" => ((MediaFile)src!).IsThemeArtworkSelected.ToString(),
                "IsVideoSelectedPerAddition" => ((Addition)src!).IsVideoSelectedPerAddition.ToString(),
                "IsThemeArtworkSelectedPerAddition" => ((Addition)src!).IsThemeArtworkSelectedPerAddition.ToString(),
                "HasVideo" => ((MediaFile)src!).HasVideo.ToString(),
                "HasThemeArtwork" => ((MediaFile)src!).HasThemeArtwork.ToString(),
                _ => "null"
            };
        }
    }

    /// <summary>Toggles the video preview for the clicked file card.</summary>
    private void VideoPreviewButton_Click(object sender, RoutedEventArgs e)
    {
        if (!GetContext(sender).IsEnabled) return;

        // Toggle off
        if (IsVideoPreviewActive) { IsVideoPreviewActive = false; return; }

        // Already on? Close.
        if (IsVideoPreviewVisible) { IsVideoPreviewVisible = false; ClosePlayer(); return; }

        // Get the MediaFile using our custom extension
        var mediaFile = sender.GetContext<MediaFile>();
        // A negative selection index falls back to the first stream.
        int idx = mediaFile.SelectedIndex < 0 ? 0 : mediaFile.SelectedIndex;
        var stream = mediaFile.VideoStreams?.ElementAtOrDefault(idx) ?? mediaFile.VsCard?.ElementAtOrDefault(idx);

        // Handshake for reassemble before playback
        if (stream is not null)
        {
            var targetWd = mediaFile.WorkingDirectory;
            // The reassembled file is built before cleanup, and the cleanup runs whether or not a
            // file came back.
            var reassembleFile = MainView.EnsueReassembleVideoIntoSingleFile(mediaFile, stream);
            PhysicalAudioService.DeleteAllReassembleFiles(targetWd);
            if (reassembleFile is not null)
            {
                IsVideoPreviewVisible = true; IsVideoPreviewActive = true;
                // Preview flags are set only when a reassembled file exists; otherwise the click
                // does nothing visible.
                PlayFile("xf://media/videopreview.mux");
            }
        }
    }

    /// <summary>Opens the full-size overlay with the tag's album artwork and
    /// its pixel size as caption.</summary>
    private async void Artwork_Click(object sender, RoutedEventArgs e)
    {
        var artworkData = TagService.AlbumArtwork;
        // An artwork that is null or empty leaves the overlay closed.
        if (artworkData is null || artworkData.Length == 0) return;
        var bitmap = new BitmapImage();
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(artworkData.AsBuffer());
            // The stream must be rewound after writing or the decoder reads from the end.
            stream.Seek(0);
            await bitmap.SetSourceAsync(stream);
        }
        catch { return; }
        // State is stored only after decoding succeeds; a decode failure leaves the previous
        // overlay untouched.
        _artworkFullSizeData = artworkData;
        ArtworkFullSizeImage.Source = bitmap;
        ArtworkFullSizeCaption.Text = $"{bitmap.PixelWidth} × {bitmap.PixelHeight}";
        ArtworkFullSizeOverlay.Visibility = Visibility.Visible;
    }
}
