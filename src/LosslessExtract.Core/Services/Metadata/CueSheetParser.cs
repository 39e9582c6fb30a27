using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LosslessExtract.Core.Services.Metadata;

/// <summary>
/// Reads the track starts and titles of a single-file .cue sheet (the kind a rip of a whole disc image
/// comes with). Start times are INDEX 01 in seconds; a cue frame is 1/75 s.
/// </summary>
public static partial class CueSheetParser
{
    /// <summary>A .cue that cannot be used; the message is meant for the user.</summary>
    public sealed class CueParseException : Exception
    {
        public CueParseException(string message, Exception? inner = null) : base(message, inner) { }
    }

    public sealed record CueTrack(double Start, string Title);

    public static IReadOnlyList<CueTrack> ParseFile(string path)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new CueParseException($"Could not read {Path.GetFileName(path)}: {ex.Message}", ex);
        }
        return Parse(Decode(bytes));
    }

    // Cue sheets come in UTF-8 (often with a BOM) or in the ripping machine's ANSI code page; text that is
    // not valid UTF-8 is read as Latin-1 so accented titles survive either way.
    private static string Decode(byte[] bytes)
    {
        try
        {
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }

    public static IReadOnlyList<CueTrack> Parse(string text)
    {
        var tracks = new List<CueTrack>();
        int? number = null;
        string? title = null;
        double? start = null;
        var files = 0;

        void Finish(int line)
        {
            if (number is not int n) return;
            if (start is not double s)
                throw new CueParseException($"Track {n} has no INDEX 01 (line {line}).");
            if (tracks.Count > 0 && s <= tracks[^1].Start)
                throw new CueParseException($"Track {n} starts before the track ahead of it (line {line}).");
            tracks.Add(new CueTrack(s, string.IsNullOrWhiteSpace(title) ? $"Track {n:D2}" : title!));
        }

        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0) continue;
            var space = line.IndexOf(' ');
            var command = (space < 0 ? line : line[..space]).ToUpperInvariant();
            var rest = space < 0 ? "" : line[(space + 1)..].Trim();
            switch (command)
            {
                case "FILE":
                    // Each FILE restarts the clock, so a per-track-file sheet has no positions in one source.
                    if (++files > 1)
                        throw new CueParseException("This cue sheet lists more than one audio file; only a cue sheet for a single image file gives track start times.");
                    break;
                case "TRACK":
                    Finish(i + 1);
                    var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n < 1 || n > 99)
                        throw new CueParseException($"Line {i + 1} has a TRACK without a valid number.");
                    number = n;
                    title = null;
                    start = null;
                    break;
                case "TITLE" when number != null:
                    title = Unquote(rest);
                    break;
                case "INDEX" when number != null:
                    var index = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (index.Length != 2)
                        throw new CueParseException($"Line {i + 1} has a malformed INDEX.");
                    if (index[0] == "01")
                        start = ParseTime(index[1], i + 1);
                    break;
            }
        }
        Finish(lines.Length);
        if (tracks.Count == 0)
            throw new CueParseException("This file has no tracks; it does not look like a cue sheet.");
        return tracks;
    }

    private static string Unquote(string value)
    {
        var first = value.IndexOf('"');
        var last = value.LastIndexOf('"');
        return first >= 0 && last > first ? value[(first + 1)..last] : value;
    }

    [GeneratedRegex(@"^(\d{1,4}):(\d{2}):(\d{2})$")]
    private static partial Regex TimePattern();

    // mm:ss:ff, minutes unbounded, 75 frames per second.
    private static double ParseTime(string value, int line)
    {
        var m = TimePattern().Match(value);
        if (!m.Success)
            throw new CueParseException($"Line {line} has a time \"{value}\" that is not mm:ss:ff.");
        var minutes = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        var seconds = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        var frames = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
        if (seconds > 59 || frames > 74)
            throw new CueParseException($"Line {line} has a time \"{value}\" out of range.");
        return minutes * 60 + seconds + frames / 75.0;
    }
}
