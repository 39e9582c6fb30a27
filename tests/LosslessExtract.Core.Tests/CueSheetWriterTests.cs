using LosslessExtract.Core.Services.Metadata;

namespace LosslessExtract.Core.Tests;

public class CueSheetWriterTests
{
    [Fact]
    public void WrittenSheetReadsBackWithTheSameStartsAndTitles()
    {
        var tracks = new[]
        {
            new CueSheetParser.CueTrack(0, "Prélude"),
            new CueSheetParser.CueTrack(185.52, "Allemande"),
            new CueSheetParser.CueTrack(3725.2, "Gigue"),
        };
        var sheet = CueSheetWriter.Write("01 - Suite.flac", tracks);
        Assert.StartsWith("FILE \"01 - Suite.flac\" WAVE", sheet);
        var read = CueSheetParser.Parse(sheet);
        Assert.Equal(tracks.Select(t => t.Title), read.Select(t => t.Title));
        Assert.Equal(tracks.Select(t => t.Start), read.Select(t => Math.Round(t.Start, 6)));
    }

    [Fact]
    public void OfTwoMarksOnOneFrameTheLaterTitleStands()
    {
        // A chapter wholly before the file's audio and one starting before it both land on its first frame.
        var sheet = CueSheetWriter.Write("a.wav", new[]
        {
            new CueSheetParser.CueTrack(-3, "E1"), new CueSheetParser.CueTrack(-0.5, "E2"), new CueSheetParser.CueTrack(5, "E3"),
        });
        Assert.Equal(new[] { ("E2", 0.0), ("E3", 5.0) }, CueSheetParser.Parse(sheet).Select(t => (t.Title, t.Start)));
    }
}
