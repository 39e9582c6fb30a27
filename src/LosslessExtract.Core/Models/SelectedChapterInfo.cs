/*
 * Holds plain settable values for one chosen chapter or track. These are the title and chapter
 * position, start and length, a sector range, optional clip fields and an optional stream index.
 */
namespace LosslessExtract.Core.Models;

/// <summary>A selected chapter/track resolved to what playback needs to start it.</summary>
public partial class SelectedChapterInfo
{
    public int TitleNumber { get; set; }
    public int ChapterIndex { get; set; }
    public double StartTime { get; set; }
    public double Duration { get; set; }
    public uint FirstSector { get; set; }
    public uint LastSector { get; set; }
    public string? ClipId { get; set; }
    public string? ClipRef { get; set; }
    public double? ClipPlaylistOffset { get; set; }
    public double? ClipDuration { get; set; }
    public int? StreamIndex { get; set; }
}
