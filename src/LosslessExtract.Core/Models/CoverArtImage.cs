namespace LosslessExtract.Core.Models;

/// <summary>One image of a release in three sizes: strip thumbnail, preview, and the original file.</summary>
public partial record CoverArtImage(string Id, bool IsFront, string ThumbnailUrl, string LargeUrl,
    string? OriginalUrl, string? Label);
