using LosslessExtract.Core.Services.Metadata;

namespace LosslessExtract.Core.Tests;

/// <summary>A dropped picture is judged by its bytes, not its name (MainView's artwork drop).</summary>
public class ArtworkDropTests
{
    [Fact]
    public void PicturesAreKnownByTheirBytes()
    {
        var dir = MediaTools.TempDir();
        try
        {
            var png = Path.Combine(dir, "cover.png");
            var jpg = Path.Combine(dir, "cover.jpg");
            foreach (var path in new[] { png, jpg })
                MediaTools.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "color=c=red:s=16x16", "-frames:v", "1", path);

            Assert.Equal(".png", XMLMetadataManager.DetectImageExtension(File.ReadAllBytes(png)));
            Assert.Equal(".jpg", XMLMetadataManager.DetectImageExtension(File.ReadAllBytes(jpg)));
            Assert.Null(XMLMetadataManager.DetectImageExtension("not a picture"u8.ToArray()));

            // A PNG dropped under a .jpg name still goes into the ID3 frame as PNG.
            var (bytes, mime) = ImageConverter.ConvertForID3(File.ReadAllBytes(png), isPng: false);
            Assert.Equal("image/png", mime);
            Assert.Equal(File.ReadAllBytes(png), bytes);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
