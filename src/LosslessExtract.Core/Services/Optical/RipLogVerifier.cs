using System.Security.Cryptography;
using System.Text;

namespace LosslessExtract.Core.Services.Optical;

public enum RipLogFormat
{
    LosslessExtract,
    EAC,
    XLD,
    Whipper,
}

public static class RipLogFormatExtensions
{
    public static string DisplayName(this RipLogFormat format) => format switch
    {
        RipLogFormat.LosslessExtract => "Lossless Extract",
        RipLogFormat.EAC => "EAC",
        RipLogFormat.XLD => "XLD",
        _ => "whipper",
    };
}

public enum RipLogVerdictKind
{
    Intact,
    Modified,
    NoChecksum,
    NotRecognised,
}

public sealed record RipLogFacts(string FileName, string? Program, string? Date, string? Drive);

/// <summary>Format is null when the file is not a rip log this app recognises.</summary>
public sealed record RipLogVerdict(RipLogFormat? Format, RipLogVerdictKind Kind, RipLogFacts Facts);

/// <summary>
/// Checks a rip log against the checksum its ripper wrote into it.
/// </summary>
/// <remarks>
/// This app's own logs and whipper's end with a SHA-256 line over the text before it, which is
/// recomputed here. EAC ("==== Log checksum … ====") and XLD ("-----BEGIN XLD SIGNATURE-----")
/// sign with algorithms and keys their makers have never published, so those checksums cannot be
/// recomputed; such logs are reported as NoChecksum, with nothing to compare against.
/// </remarks>
public static class RipLogVerifier
{
    /// <summary>The last line of this app's own rip logs; the hash covers every byte before that line.</summary>
    public const string OwnChecksumPrefix = "Log checksum (SHA-256): ";

    private const string WhipperChecksumPrefix = "SHA-256 hash: ";

    public static RipLogVerdict Verify(string path)
    {
        // EAC writes UTF-16 with a byte-order mark, which this detects; the others write UTF-8.
        var text = File.ReadAllText(path);
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        var first = lines.FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "";
        var fileName = Path.GetFileName(path);

        if (first.StartsWith("Lossless Extract", StringComparison.Ordinal))
        {
            var facts = new RipLogFacts(fileName, first, Value(lines, "Log created:"), Value(lines, "Drive:"));
            return new(RipLogFormat.LosslessExtract, CheckSha256Line(text, OwnChecksumPrefix, trimOneNewline: false), facts);
        }

        if (first.StartsWith("Log created by: whipper", StringComparison.Ordinal))
        {
            var facts = new RipLogFacts(fileName, first["Log created by: ".Length..], Value(lines, "Log creation date:"), Value(lines, "Drive:"));
            return new(RipLogFormat.Whipper, CheckSha256Line(text, WhipperChecksumPrefix, trimOneNewline: true), facts);
        }

        // EAC before 1.0 starts straight with the logfile line.
        if (first.StartsWith("Exact Audio Copy", StringComparison.Ordinal) || first.StartsWith("EAC extraction logfile", StringComparison.Ordinal))
        {
            var facts = new RipLogFacts(fileName, first, Value(lines, "EAC extraction logfile from"), DriveName(Value(lines, "Used drive")));
            return new(RipLogFormat.EAC, RipLogVerdictKind.NoChecksum, facts);
        }

        if (first.StartsWith("X Lossless Decoder", StringComparison.Ordinal))
        {
            var facts = new RipLogFacts(fileName, first, Value(lines, "XLD extraction logfile from"), DriveName(Value(lines, "Used drive")));
            return new(RipLogFormat.XLD, RipLogVerdictKind.NoChecksum, facts);
        }

        return new(null, RipLogVerdictKind.NotRecognised, new RipLogFacts(fileName, null, null, null));
    }

    /// <summary>
    /// Finds the last line starting with <paramref name="prefix"/> and compares its hex digest with
    /// SHA-256 over the UTF-8 text before that line. whipper hashes its lines joined by "\n" before
    /// appending an empty line and the hash, so the one newline that join added is left out.
    /// </summary>
    private static RipLogVerdictKind CheckSha256Line(string text, string prefix, bool trimOneNewline)
    {
        var at = text.LastIndexOf("\n" + prefix, StringComparison.Ordinal);
        if (at < 0) return RipLogVerdictKind.NoChecksum;

        var lineStart = at + 1;
        var lineEnd = text.IndexOf('\n', lineStart);
        var stated = (lineEnd < 0 ? text[lineStart..] : text[lineStart..lineEnd])[prefix.Length..].Trim();

        var signed = text[..lineStart];
        if (trimOneNewline) signed = signed[..^1];
        var actual = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signed)));
        return string.Equals(actual, stated, StringComparison.OrdinalIgnoreCase)
            ? RipLogVerdictKind.Intact
            : RipLogVerdictKind.Modified;
    }

    // The value after the first line that starts (after indentation) with the label, for
    // "Label: value", "Label  : value" and "Label value" layouts alike.
    private static string? Value(string[] lines, string label)
    {
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (!line.StartsWith(label, StringComparison.Ordinal)) continue;
            var value = line[label.Length..].TrimStart(' ', '\t', ':').Trim();
            return value.Length > 0 ? value : null;
        }
        return null;
    }

    // EAC follows the drive name with "Adapter: 1  ID: 0"; XLD with nothing.
    private static string? DriveName(string? value)
    {
        var adapter = value?.IndexOf("Adapter:", StringComparison.Ordinal) ?? -1;
        return adapter > 0 ? value![..adapter].Trim() : value;
    }
}
