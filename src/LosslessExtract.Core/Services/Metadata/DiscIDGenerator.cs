using System.Security.Cryptography;
using System.Text;
using LosslessExtract.Core.Services.Extraction;

namespace LosslessExtract.Core.Services.Metadata;

/// <summary>
/// A disc's identity from its content, not its location: the same disc read from another drive letter,
/// a copied folder or a subfolder pick gets the same ID, so titles and artwork saved for it come back.
/// The prefix names the disc type ("bd-", "dvda-", "dvd-", "sacd-", "mkv-", "iso-", "dir-", "file-").
/// </summary>
public static class DiscIDGenerator
{
    private static readonly string[] StructureFolders = ["BDMV", "AUDIO_TS", "VIDEO_TS"];

    // Bytes read from each end of a plain file; enough to tell files apart without reading gigabytes.
    private const int EdgeBytes = 64 * 1024;

    // SACD: the Master TOC starts at sector 510 and its three copies span 30 sectors.
    private const long SacdMasterTocOffset = SacdToc.MasterTocSector * SacdToc.SectorSize;
    private const int SacdMasterTocLength = 10 * SacdToc.SectorSize;

    /// <summary>
    /// Folds a pick inside a disc structure (".../BDMV/STREAM", ".../AUDIO_TS") up to the disc root; any
    /// other path is returned as it is.
    /// </summary>
    public static string NormalizeToDiscRoot(string path)
    {
        var trimmed = Path.TrimEndingDirectorySeparator(path);
        for (var dir = trimmed; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
        {
            var name = Path.GetFileName(dir);
            if (StructureFolders.Any(f => f.Equals(name, StringComparison.OrdinalIgnoreCase)))
                return Path.GetDirectoryName(dir) ?? dir;
        }
        return path;
    }

    public static string GenerateDiscID(string path, bool isSacd)
    {
        if (string.IsNullOrEmpty(path)) return "";
        var root = NormalizeToDiscRoot(path);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        string prefix;
        try
        {
            if (Directory.Exists(root))
                prefix = HashFolder(root, isSacd, hash);
            else if (File.Exists(root))
                prefix = HashFile(root, isSacd, hash);
            else
                return "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "";
        }
        return prefix + Convert.ToHexStringLower(hash.GetHashAndReset(), 0, 16);
    }

    private static string HashFolder(string root, bool isSacd, IncrementalHash hash)
    {
        var bdmv = Path.Combine(root, "BDMV");
        if (Directory.Exists(bdmv))
        {
            // The disc's navigation: index, movie objects and every playlist.
            AddFiles(hash, bdmv, "*.bdmv", whole: true);
            AddFiles(hash, Path.Combine(bdmv, "PLAYLIST"), "*.mpls", whole: true);
            return "bd-";
        }
        var audioTs = Path.Combine(root, "AUDIO_TS");
        if (Directory.Exists(audioTs) && Directory.EnumerateFiles(audioTs, "*.IFO").Any())
        {
            AddFiles(hash, audioTs, "*.IFO", whole: true);
            return "dvda-";
        }
        var videoTs = Path.Combine(root, "VIDEO_TS");
        if (Directory.Exists(videoTs))
        {
            AddFiles(hash, videoTs, "*.IFO", whole: true);
            return "dvd-";
        }
        if (isSacd)
        {
            // A DSD folder: its tracks' names and sizes.
            AddFiles(hash, root, "*.dsf", whole: false);
            AddFiles(hash, root, "*.dff", whole: false);
            return "sacd-";
        }
        AddFiles(hash, root, "*", whole: false);
        return "dir-";
    }

    private static void AddFiles(IncrementalHash hash, string folder, string pattern, bool whole)
    {
        if (!Directory.Exists(folder)) return;
        var files = Directory.EnumerateFiles(folder, pattern)
            .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            hash.AppendData(Encoding.UTF8.GetBytes(Path.GetFileName(file).ToUpperInvariant() + "\0"));
            if (whole)
                hash.AppendData(File.ReadAllBytes(file));
            else
                hash.AppendData(BitConverter.GetBytes(new FileInfo(file).Length));
        }
    }

    private static string HashFile(string path, bool isSacd, IncrementalHash hash)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var length = stream.Length;
        if (isSacd && length >= SacdMasterTocOffset + SacdMasterTocLength)
        {
            // The Master TOC holds the disc's catalogue, title and area layout.
            hash.AppendData(ReadAt(stream, SacdMasterTocOffset, SacdMasterTocLength));
            return "sacd-";
        }
        hash.AppendData(BitConverter.GetBytes(length));
        hash.AppendData(ReadAt(stream, 0, (int)Math.Min(EdgeBytes, length)));
        if (length > EdgeBytes)
            hash.AppendData(ReadAt(stream, Math.Max(EdgeBytes, length - EdgeBytes), (int)Math.Min(EdgeBytes, length - EdgeBytes)));
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".mkv" => "mkv-",
            ".iso" => "iso-",
            _ => "file-",
        };
    }

    private static byte[] ReadAt(Stream stream, long offset, int count)
    {
        var buffer = new byte[count];
        stream.Position = offset;
        stream.ReadExactly(buffer);
        return buffer;
    }
}
