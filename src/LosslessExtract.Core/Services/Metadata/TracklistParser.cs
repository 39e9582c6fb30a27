using System.Text.RegularExpressions;

namespace LosslessExtract.Core.Services.Metadata;

/// <summary>
/// Turns a pasted album tracklist into one clean title per chapter, in order.
/// </summary>
public static partial class TracklistParser
{
    // "1.", "01 -", "A1)", "B.", "Track 3:", "[4]" at the start of a line. A side letter alone needs its
    // bracket or mark, so the one-letter word of "A Day in the Life" stays.
    [GeneratedRegex(@"^\s*(?:track\s*)?(?:[\[(]?(?:[A-Z]?\d{1,3}|[A-Z](?=[\])]|[.):\-–—]))[\])]?)(?:[.):\-–—]|\s)\s*", RegexOptions.IgnoreCase)]
    private static partial Regex LeadingNumber();

    // "3:45", "(3:45)", "[1:02:03]" at the end of a line, with an optional separator before it.
    [GeneratedRegex(@"\s*[-–—|]?\s*[\[(]?\d{1,2}:\d{2}(?::\d{2})?[\])]?\s*$")]
    private static partial Regex TrailingDuration();

    // What is left of a line that held nothing but numbering or a duration.
    [GeneratedRegex(@"^[\s.:()\[\]\-–—|]*$")]
    private static partial Regex NoText();

    /// <summary>
    /// One entry per non-blank pasted line: numbering, durations and stray text cleaned off. A line
    /// that holds no title leaves an empty entry, so that chapter stays unchanged.
    /// </summary>
    public static List<string> Parse(string text)
    {
        var titles = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return titles;

        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim().Trim('\u200B', '\uFEFF');
            if (line.Length == 0) continue;

            line = TrailingDuration().Replace(line, "");
            line = LeadingNumber().Replace(line, "", 1);
            line = line.Trim().Trim('"', '“', '”', '•', '*', '-', '–', '—').Trim();
            titles.Add(NoText().IsMatch(line) ? "" : Regex.Replace(line, @"\s{2,}", " "));
        }

        // Trailing lines without a title rename nothing.
        while (titles.Count > 0 && titles[^1].Length == 0) titles.RemoveAt(titles.Count - 1);
        return titles;
    }
}
