using System.Text;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Extraction;

namespace LosslessExtract.Disc.Media;

/// <summary>Tells what kind of source a path is: disc folder, disc image, MKV, audio CD or DSD folder.</summary>
public class DiscAnalyzer
{
    // Directory names recorded in an image's ISO 9660 or UDF file identifiers (UDF prefixes 8-bit names with 0x08).
    private static readonly byte[] Bdmv = Encoding.ASCII.GetBytes("BDMV");
    private static readonly byte[] AudioTs = Encoding.ASCII.GetBytes("AUDIO_TS");
    private static readonly byte[] VideoTs = Encoding.ASCII.GetBytes("VIDEO_TS");
    private const int ImageScanBytes = 32 * 1024 * 1024;

    public Task<DiscType> DetectTypeAsync(string path) => Task.Run(() => DetectType(path));

    public static DiscType DetectType(string path)
    {
        if (Directory.Exists(path))
        {
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
            if (name.Equals("BDMV", StringComparison.OrdinalIgnoreCase) || Directory.Exists(Path.Combine(path, "BDMV")))
                return DiscType.BluRay;
            if (name.Equals("AUDIO_TS", StringComparison.OrdinalIgnoreCase) || name.Equals("VIDEO_TS", StringComparison.OrdinalIgnoreCase)
                || Directory.Exists(Path.Combine(path, "AUDIO_TS")) || Directory.Exists(Path.Combine(path, "VIDEO_TS")))
                return DiscType.DVD;
            if (DsdFolder.IsFolder(path)) return DiscType.SACD;
            try
            {
                if (Directory.EnumerateFiles(path, "*.cda").Any()) return DiscType.AudioCD;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return DiscType.Unknown;
        }
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".mkv" || ext == ".mka") return DiscType.MKV;
        if (ext == ".dsf" || ext == ".dff") return DiscType.SACD;
        if (ext != ".iso" || !File.Exists(path)) return DiscType.Unknown;
        return DetectImageType(path);
    }

    /// <summary>A disc root's structure folder (BDMV, VIDEO_TS, AUDIO_TS); the path itself when it is that folder.</summary>
    public static string StructureFolder(string path, string name)
    {
        var trimmed = Path.TrimEndingDirectorySeparator(path);
        return Path.GetFileName(trimmed).Equals(name, StringComparison.OrdinalIgnoreCase) ? trimmed : Path.Combine(trimmed, name);
    }

    private static DiscType DetectImageType(string isoPath)
    {
        using var fs = File.OpenRead(isoPath);
        if (SacdToc.HasMasterToc(fs)) return DiscType.SACD;
        fs.Position = 0;
        var buffer = new byte[(int)Math.Min(ImageScanBytes, fs.Length)];
        var read = fs.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
        var span = buffer.AsSpan(0, read);
        if (span.IndexOf(Bdmv) >= 0) return DiscType.BluRay;
        // A DVD-Audio image (with or without a video zone) is IsoDVD; a video-only DVD image is DVD.
        if (span.IndexOf(AudioTs) >= 0 && span.IndexOf(Encoding.ASCII.GetBytes("ATS_01_0.IFO")) >= 0) return DiscType.IsoDVD;
        if (span.IndexOf(VideoTs) >= 0) return DiscType.DVD;
        return DiscType.Unknown;
    }
}
