namespace LosslessExtract.Core.Services.Community;

/// <summary>
/// Which local disc IDs the community server takes. A disc ID names its kind before the first
/// separator ("sacd-…", "bluray-…", "dvda-…"); CDs, DVD-Video and plain files are not taken.
/// </summary>
public static class CommunityDiscId
{
    private static readonly Dictionary<string, string> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sacd"] = "sacd",
        ["bluray"] = "bluray",
        ["bd"] = "bluray",
        ["bdmv"] = "bluray",
        ["dvda"] = "dvdaudio",
        ["dvdaudio"] = "dvdaudio",
        ["audiots"] = "dvdaudio",
    };

    public static bool IsSupported(string? discId) => DiscTypeFor(discId) != null;

    /// <summary>"sacd", "bluray" or "dvdaudio"; null for an ID the server does not take.</summary>
    public static string? DiscTypeFor(string? discId)
    {
        if (string.IsNullOrWhiteSpace(discId)) return null;
        var cut = discId.IndexOfAny(['-', ':', '_']);
        // The part after the kind must be something to key on.
        if (cut <= 0 || cut == discId.Length - 1) return null;
        return Kinds.TryGetValue(discId[..cut], out var kind) ? kind : null;
    }
}
