namespace LosslessExtract.Core.Models;

public partial class MediaFile
{
    /// <summary>
    /// Marks the rows of the chapter that plays, as playback records it (chapter or track number, title number, the
    /// stream whose audio sounds), and clears the others; a null chapter (stopped, or a disc menu) clears them all.
    /// </summary>
    public void MarkPlaying(int? chapterIndex, int? titleNumber, int? streamIndex)
    {
        var playing = chapterIndex is not null;
        static int Number(ChapterInfo c) => c.ChapterNumber ?? c.Index + 1;
        foreach (var item in CDTrackDisplayItems) item.IsPlaying = item.Track.TrackNumber == chapterIndex;
        foreach (var item in SACDTrackDisplayItems) item.IsPlaying = playing && item.Stream.Index == streamIndex;
        foreach (var title in TitleDisplayItems)
        {
            foreach (var item in title.StreamItems) item.IsCurrentTrack = playing && item.StreamIndex == streamIndex;
            foreach (var item in title.ChapterItems)
                item.IsPlaying = item.TitleNumber == titleNumber && Number(item.Chapter) == chapterIndex;
        }
        // Blu-ray and MKV chapters sit under each stream: only the stream that plays has its chapter marked.
        foreach (var item in StreamDisplayItems.SelectMany(s => s.ChapterItems))
            item.IsPlaying = item.StreamIndex == streamIndex && Number(item.Chapter) == chapterIndex;
    }
}
