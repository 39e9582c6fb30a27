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
}
