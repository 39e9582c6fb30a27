/*
 * Tests that TracklistParser.Parse turns pasted text into one title per line. Leading numbers such
 * as "02 -", "3)" or "A4" and trailing durations are dropped, and blank lines are skipped. A
 * numbered line with no title still yields an empty entry.
 */
using LosslessExtract.Core.Services.Metadata;

namespace LosslessExtract.Core.Tests;

public class TracklistParserTests
{
    [Fact]
    public void PastedTracklistBecomesOneCleanTitlePerChapter()
    {
        var pasted = "1. So What 9:22\r\n\r\n02 - Freddie Freeloader (9:46)\n3) Blue in Green\nA4 All Blues – 11:33\n5.\n6. Flamenco Sketches\n";

        var titles = TracklistParser.Parse(pasted);

        Assert.Equal(new[] { "So What", "Freddie Freeloader", "Blue in Green", "All Blues", "", "Flamenco Sketches" }, titles);
    }

    [Fact]
    public void TitlesThatStartWithDigitsKeepThem()
    {
        Assert.Equal(new[] { "99 Luftballons", "1999" }, TracklistParser.Parse("1. 99 Luftballons\n2. 1999 4:12"));
        Assert.Empty(TracklistParser.Parse("  \n"));
    }

    [Fact]
    public void AnUnnumberedTitleKeepsItsOneLetterFirstWord()
    {
        // "B." is treated as a prefix and dropped, but an unpunctuated "A" or "I" is part of the
        // title.
        Assert.Equal(new[] { "A Day in the Life", "I Want You", "Side" }, TracklistParser.Parse("A Day in the Life\nI Want You\nB. Side"));
    }
}
