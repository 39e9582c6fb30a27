using System.Text.RegularExpressions;
using LosslessExtract.Core.Models;

namespace LosslessExtract.Core.Services.Community;

/// <summary>What may be sent to, and taken from, the community server.</summary>
public static partial class CommunityTitleRules
{
    private const int MaxTitleLength = 300;

    // "Track 1", "Chapter 03", "Title 2", "Audio Track 4", "Untitled", "Unknown Track", "Chapter 1.2".
    [GeneratedRegex(@"^\s*(?:(?:audio\s+)?(?:track|chapter|title|song|piece)\s*[#\d.\-_ ]*|untitled(?:\s+track)?\s*\d*|unknown(?:\s+(?:track|title))?\s*\d*|no\s+title)\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex Placeholder();

    // A local path ("C:\…", "\\server\…", "/home/…") must never leave the machine.
    [GeneratedRegex(@"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^/(?:home|users|mnt|media|volumes)/)", RegexOptions.IgnoreCase)]
    private static partial Regex LocalPath();

    /// <summary>A non-blank single-line text of sensible length that is not a local path.</summary>
    public static bool IsTransmittableTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title) || title.Length > MaxTitleLength) return false;
        return !title.Any(char.IsControl) && !LocalPath().IsMatch(title);
    }

    /// <summary>A generated name ("Track 3", "Chapter 12") rather than a real title.</summary>
    public static bool IsPlaceholderTitle(string title) => string.IsNullOrWhiteSpace(title) || Placeholder().IsMatch(title);

    /// <summary>True when the ID has the form its source can fetch a release by.</summary>
    public static bool IsFetchableReleaseId(string? id, TagSource source)
    {
        if (string.IsNullOrWhiteSpace(id) || id.Length > 64) return false;
        // MusicBrainz names releases by UUID; the other sources by their numeric release or collection ID.
        return source == TagSource.MusicBrainz
            ? Guid.TryParseExact(id, "D", out _)
            : id.All(char.IsAsciiDigit);
    }
}
