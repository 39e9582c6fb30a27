/*
 * Shows the tag's album artwork in a full-size overlay. The raw image bytes are copied into an
 * in-memory stream and decoded into a bitmap. The overlay's image, pixel-size caption and
 * visibility are set only after decoding succeeds.
 */
using System.ComponentModel;
using System.Runtime.InteropServices.WindowsRuntime;
using LosslessExtract.Core.Models;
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
    /// <summary>Opens the full-size overlay with the tag's album artwork and
    /// its pixel size as caption.</summary>
    private async void Artwork_Click(object sender, RoutedEventArgs e)
    {
        var artworkData = TagService.AlbumArtwork;
        if (artworkData is null || artworkData.Length == 0) return;
        var bitmap = new BitmapImage();
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(artworkData.AsBuffer());
            // Writing leaves the stream position at the end, so without the rewind the decoder
            // would read nothing.
            stream.Seek(0);
            await bitmap.SetSourceAsync(stream);
        }
        catch { return; }
        // The bytes are kept only for artwork that decoded.
        _artworkFullSizeData = artworkData;
        ArtworkFullSizeImage.Source = bitmap;
        ArtworkFullSizeCaption.Text = $"{bitmap.PixelWidth} × {bitmap.PixelHeight}";
        ArtworkFullSizeOverlay.Visibility = Visibility.Visible;
    }
}
