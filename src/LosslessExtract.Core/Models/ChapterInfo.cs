namespace LosslessExtract.Core.Models;

/// <summary>One chapter of a title, playlist or file. Times are in seconds from the start of the title.</summary>
public partial class ChapterInfo
{
    /// <summary>Zero-based position in the title's chapter list.</summary>
    public int Index { get; set; }
    public int? ChapterNumber { get; set; }
    public string? Title { get; set; }
    public double StartTime { get; set; }
    public double EndTime { get; set; }
    public TimeSpan Duration => TimeSpan.FromSeconds(Math.Max(0, EndTime - StartTime));

    // DVD sector range of the chapter's cells.
    public uint FirstSector { get; set; }
    public uint LastSector { get; set; }

    // Blu-ray: the clip a chapter mark falls in, where that clip starts in the playlist,
    // its IN time inside the clip file and its length.
    public string? ClipId { get; set; }
    public string? ClipRef { get; set; }
    public double? ClipPlaylistOffset { get; set; }
    public double? ClipInTime { get; set; }
    public double? ClipDuration { get; set; }

    public string FormattedDuration => MediaFormat.Duration(Duration.TotalSeconds);
}
