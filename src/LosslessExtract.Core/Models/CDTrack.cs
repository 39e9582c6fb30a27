namespace LosslessExtract.Core.Models;

/// <summary>One track of an audio CD as read from its table of contents (and CD-Text).</summary>
public partial class CDTrack
{
    public int TrackNumber { get; set; }
    /// <summary>Length in seconds.</summary>
    public double Duration { get; set; }
    public long StartSector { get; set; }
    public long EndSector { get; set; }
    public long StartLBA { get; set; }
    public long EndLBA { get; set; }
    public int Session { get; set; }
    /// <summary>TOC control nibble (pre-emphasis, data track bits).</summary>
    public int Control { get; set; }
    public string? Title { get; set; }
    public string? Artist { get; set; }

    public string FormattedDuration => MediaFormat.Duration(Duration);
    public string DisplayTitle => !string.IsNullOrWhiteSpace(Title) ? Title! : $"Track {TrackNumber:D2}";
}
