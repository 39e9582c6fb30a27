using LosslessExtract.Core.Models;

namespace LosslessExtract.Core.Tests;

public class MediaFileTests
{
    private static List<ChapterInfo> Chapters(params double[] starts) => starts.Select((s, i) => new ChapterInfo
    {
        Index = i,
        ChapterNumber = i + 1,
        StartTime = s,
        EndTime = i + 1 < starts.Length ? starts[i + 1] : s + 60,
    }).ToList();

    // The rows write the selection keys the view model's chapter walk reads back ("a:b" per source kind).
    [Fact]
    public void RowsSelectChaptersUnderTheKeysTheViewModelReads()
    {
        var bluray = MediaFile.FromPath("/discs/Movie", isBluRay: true);
        bluray.BdmvChaptersByTitle = new() { [800] = Chapters(0, 300, 610) };
        bluray.AvailableStreams = [new AudioStream { Index = 2, TitleIndex = 800, CodecName = "truehd" }];

        var stream = Assert.Single(bluray.StreamDisplayItems);
        Assert.Equal(3, stream.ChapterItems.Count);
        stream.ChapterItems[1].IsSelected = true;
        Assert.Equal(new[] { "2:2" }, bluray.SelectedBdmvChapters);
        Assert.Equal((1, 3), (bluray.SelectedExtractableCount, bluray.TotalExtractableCount));
        Assert.Empty(bluray.SelectedMkvChapters);

        var dvd = MediaFile.FromPath("/discs/Concert", isDVD: true);
        dvd.TitleChapters = new() { [3] = Chapters(0, 200) };
        dvd.AvailableStreams = [new AudioStream { Index = 0, TitleNumber = 3, CodecName = "pcm_s24be" }];

        var title = Assert.Single(dvd.TitleDisplayItems);
        foreach (var chapter in title.ChapterItems) chapter.IsSelected = true;
        title.TickTitleStreams(true);
        Assert.Equal(new[] { "3:1", "3:2" }, dvd.SelectedChapters.Order());
        Assert.True(title.IsSelected);
        Assert.Equal(new[] { 0 }, dvd.SelectedStreamIndices);
    }

    // Seeding, the row's picker and extraction keep a Blu-ray stream's format under its index; the row shows it from
    // there, so two streams of one title show their own formats.
    [Fact]
    public void BlurayRowsShowTheFormatsStoredUnderTheirStreamIndices()
    {
        var bluray = MediaFile.FromPath("/discs/Movie", isBluRay: true);
        bluray.AvailableStreams = [new AudioStream { Index = 0, TitleNumber = 1, TitleIndex = 1, CodecName = "ac3" },
            new AudioStream { Index = 1, TitleNumber = 1, TitleIndex = 1, CodecName = "truehd" }];
        bluray.StreamFormats = new() { [0] = OutputFormat.MKA, [1] = OutputFormat.FLAC };
        Assert.Equal(new[] { "MKA", "FLAC" }, bluray.StreamDisplayItems.Select(r => r.AvailableFormatNames[r.SelectedFormatIndex]));
    }

    [Fact]
    public void RebuildingRowsKeepsThemOpen()
    {
        var mkv = MediaFile.FromPath("/media/concert.mkv");
        mkv.MkvChapters = Chapters(0, 100);
        mkv.AvailableStreams = [new AudioStream { Index = 1, CodecName = "flac" }];
        mkv.StreamDisplayItems[0].IsExpanded = true;

        // The stream checkbox reassigns the chapter list to rebuild the rows.
        var chapters = mkv.MkvChapters;
        mkv.MkvChapters = null;
        mkv.MkvChapters = chapters;

        Assert.True(Assert.Single(mkv.StreamDisplayItems).IsExpanded);
        Assert.Equal(2, mkv.StreamDisplayItems[0].ChapterItems.Count);
    }

    // Playback records chapter, title and stream; the row of that stream's chapter is marked, not its namesakes.
    [Fact]
    public void MarkingPlaybackPicksTheRowOfTheStreamAndTitleThatPlay()
    {
        var bluray = MediaFile.FromPath("/discs/Movie", isBluRay: true);
        bluray.BdmvChaptersByTitle = new() { [800] = Chapters(0, 300) };
        bluray.AvailableStreams = [new AudioStream { Index = 1, TitleIndex = 800 },
            new AudioStream { Index = 2, TitleIndex = 800 }];
        bluray.MarkPlaying(2, 800, 2);
        Assert.Equal(new[] { false, false, false, true },
            bluray.StreamDisplayItems.SelectMany(s => s.ChapterItems).Select(c => c.IsPlaying));

        var dvd = MediaFile.FromPath("/discs/Concert", isDVD: true);
        dvd.TitleChapters = new() { [1] = Chapters(0), [2] = Chapters(0) };
        dvd.AvailableStreams = [new AudioStream { Index = 0, TitleNumber = 1 },
            new AudioStream { Index = 1, TitleNumber = 2 }];
        dvd.MarkPlaying(1, 2, 1);
        Assert.Equal(new[] { false, true }, dvd.TitleDisplayItems.Select(t => t.StreamItems[0].IsCurrentTrack));
        Assert.Equal(new[] { false, true }, dvd.TitleDisplayItems.Select(t => t.ChapterItems[0].IsPlaying));

        // Another source plays the same title and stream numbers, or the disc's menu shows: no chapter, no mark.
        dvd.MarkPlaying(null, 2, 1);
        Assert.DoesNotContain(dvd.TitleDisplayItems, t => t.StreamItems[0].IsCurrentTrack || t.ChapterItems[0].IsPlaying);
    }
}
