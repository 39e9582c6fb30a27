namespace LosslessExtract.Core.Services.Metadata;

/// <summary>
/// Names of the album folders extraction writes into, from a template with {artist}, {album} and
/// {year} placeholders, and the reverse: which existing folders hold a given album's files.
/// </summary>
public static class OutputNaming
{
    public static string PresetTemplate(string preset, string customTemplate) => preset switch
    {
        "album" => "{album}",
        "artist_year_album" => "{artist} - {year} - {album}",
        "artist/album" => "{artist}/{album}",
        "custom" when !string.IsNullOrWhiteSpace(customTemplate) => customTemplate,
        _ => "{artist} - {album}",
    };

    /// <summary>Expands a template into a relative folder path; unknown values drop out with their separators.</summary>
    public static string Expand(string template, string? artist, string? album, string? year)
    {
        var parts = template.Split('/', '\\').Select(segment =>
        {
            var text = segment.Replace("{artist}", Clean(artist)).Replace("{album}", Clean(album)).Replace("{year}", Clean(year));
            // "Artist -  - Album" when the year is unknown: collapse the empty field's separators.
            while (text.Contains(" -  - ", StringComparison.Ordinal)) text = text.Replace(" -  - ", " - ");
            return text.Trim().Trim('-').Trim();
        }).Where(s => s.Length > 0);
        return Path.Combine(parts.ToArray());
    }

    /// <summary>
    /// Folders under <paramref name="outputDir"/> that may hold this album's extracted files: the folder the
    /// template names, then any folder named after one of the extra stems (source name, mount label).
    /// </summary>
    public static IEnumerable<string> TagTargetDirectories(string outputDir, string? artist, string? album, string? year,
        string template, List<string>? extraStems)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(artist) || !string.IsNullOrEmpty(album))
        {
            var named = Expand(template, artist, album, year);
            if (named.Length > 0 && seen.Add(Path.Combine(outputDir, named)))
                yield return Path.Combine(outputDir, named);
        }
        foreach (var stem in extraStems ?? new())
        {
            var cleaned = Clean(stem);
            if (cleaned.Length > 0 && seen.Add(Path.Combine(outputDir, cleaned)))
                yield return Path.Combine(outputDir, cleaned);
        }
    }

    /// <summary>Makes a tag value safe as one path segment.</summary>
    public static string Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToHashSet();
        var chars = value.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray();
        // Windows drops trailing dots and spaces from folder names.
        return new string(chars).Trim().TrimEnd('.').Trim();
    }
}
