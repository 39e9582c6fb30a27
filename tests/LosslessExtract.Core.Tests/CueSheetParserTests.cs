using LosslessExtract.Core.Services.Metadata;

namespace LosslessExtract.Core.Tests;

public class CueSheetParserTests
{
    private static string WriteCue(string text)
    {
        var path = Path.Combine(Path.GetTempPath(), $"le-cue-{Guid.NewGuid():N}.cue");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void SingleFileCueSheetBecomesTrackStartsAndTitles()
    {
        var path = WriteCue("""
            REM GENRE Jazz
            PERFORMER "Miles Davis"
            TITLE "Kind of Blue"
            FILE "Kind of Blue.flac" WAVE
              TRACK 01 AUDIO
                TITLE "So What"
                INDEX 01 00:00:00
              TRACK 02 AUDIO
                TITLE "Freddie Freeloader"
                INDEX 00 09:20:10
                INDEX 01 09:22:37
              TRACK 03 AUDIO
                INDEX 01 19:08:74
            """);
        try
        {
            var tracks = CueSheetParser.ParseFile(path);

            Assert.Equal(new[] { "So What", "Freddie Freeloader", "Track 03" }, tracks.Select(t => t.Title));
            Assert.Equal(0, tracks[0].Start);
            // INDEX 01, not the INDEX 00 pregap, and frames are 1/75 s.
            Assert.Equal(9 * 60 + 22 + 37 / 75.0, tracks[1].Start, 6);
            Assert.Equal(19 * 60 + 8 + 74 / 75.0, tracks[2].Start, 6);
        }
        finally { File.Delete(path); }
    }

    [Theory]
    [InlineData("FILE \"a.wav\" WAVE\n TRACK 01 AUDIO\n  INDEX 01 00:61:00\n")]
    [InlineData("FILE \"a.wav\" WAVE\n TRACK 01 AUDIO\n  TITLE \"No start\"\n TRACK 02 AUDIO\n  INDEX 01 01:00:00\n")]
    [InlineData("FILE \"a.wav\" WAVE\n TRACK 01 AUDIO\n  INDEX 01 02:00:00\n TRACK 02 AUDIO\n  INDEX 01 01:00:00\n")]
    [InlineData("FILE \"1.wav\" WAVE\n TRACK 01 AUDIO\n  INDEX 01 00:00:00\nFILE \"2.wav\" WAVE\n TRACK 02 AUDIO\n  INDEX 01 00:00:00\n")]
    [InlineData("Just some notes about the album\n")]
    public void MalformedCueSheetRaisesCueParseException(string text)
    {
        var path = WriteCue(text);
        try
        {
            var ex = Assert.Throws<CueSheetParser.CueParseException>(() => CueSheetParser.ParseFile(path));
            Assert.False(string.IsNullOrWhiteSpace(ex.Message));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void UnreadableFileIsReportedAsCueParseException()
    {
        Assert.Throws<CueSheetParser.CueParseException>(() =>
            CueSheetParser.ParseFile(Path.Combine(Path.GetTempPath(), $"missing-{Guid.NewGuid():N}.cue")));
    }
}
