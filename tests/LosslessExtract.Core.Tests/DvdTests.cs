using System.Globalization;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Disc.Media;
using static LosslessExtract.Core.Tests.DiscBytes;

namespace LosslessExtract.Core.Tests;

public sealed class DvdTests : IDisposable
{
    private const int S = 2048;
    private readonly string _dir = Directory.CreateTempSubdirectory("le_dvd_").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // One title of two chapters, each chapter one cell of 3 s; one AC-3 stereo stream in English.
    private string WriteVideoTs(uint lastSector)
    {
        var videoTs = Directory.CreateDirectory(Path.Combine(_dir, "VIDEO_TS")).FullName;
        var vmg = new byte[2 * S];
        Put(vmg, 0, "DVDVIDEO-VMG");
        U32(vmg, 0xC4, 1);
        U16(vmg, S, 1);
        vmg[S + 8 + 1] = 1; U16(vmg, S + 8 + 2, 2); vmg[S + 8 + 6] = 1; vmg[S + 8 + 7] = 1;
        File.WriteAllBytes(Path.Combine(videoTs, "VIDEO_TS.IFO"), vmg);

        var vts = new byte[3 * S];
        Put(vts, 0, "DVDVIDEO-VTS");
        U32(vts, 0xC8, 1); U32(vts, 0xCC, 2);
        U16(vts, 0x202, 1);
        vts[0x204] = 0; vts[0x205] = 1; Put(vts, 0x206, "en");
        int ptt = S;
        U16(vts, ptt, 1); U32(vts, ptt + 4, 19); U32(vts, ptt + 8, 12);
        U16(vts, ptt + 12, 1); U16(vts, ptt + 14, 1); U16(vts, ptt + 16, 1); U16(vts, ptt + 18, 2);
        int pgci = 2 * S, pgc = pgci + 16;
        U16(vts, pgci, 1); vts[pgci + 8] = 0x81; U32(vts, pgci + 12, 16);
        vts[pgc + 2] = 2; vts[pgc + 3] = 2;
        U16(vts, pgc + 0xE6, 0xEC); U16(vts, pgc + 0xE8, 0xF0);
        vts[pgc + 0xEC] = 1; vts[pgc + 0xED] = 2;
        uint half = lastSector / 2;
        (uint first, uint last)[] cells = { (0, half - 1), (half, lastSector) };
        for (int c = 0; c < 2; c++)
        {
            int p = pgc + 0xF0 + c * 24;
            vts[p + 6] = 0x03; vts[p + 7] = 0x40; // 00:00:03, frame 0 at 25 fps
            U32(vts, p + 8, cells[c].first);
            U32(vts, p + 20, cells[c].last);
        }
        File.WriteAllBytes(Path.Combine(videoTs, "VTS_01_0.IFO"), vts);
        return videoTs;
    }

    [Fact]
    public async Task VideoTsTitleChaptersAreParsedAndAChapterExtracts()
    {
        var vob = Path.Combine(_dir, "VIDEO_TS", "VTS_01_1.VOB");
        Directory.CreateDirectory(Path.GetDirectoryName(vob)!);
        MediaTools.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=500:sample_rate=48000:duration=6", "-ac", "2", "-c:a", "ac3", "-f", "dvd", vob);
        var videoTs = WriteVideoTs((uint)(new FileInfo(vob).Length / S - 1));

        var (streams, chapters) = DVDVideoExtractor.Analyze(videoTs);
        var stream = Assert.Single(streams);
        Assert.Equal(("ac3", 2, 1, 1), (stream.CodecName, stream.Channels, stream.TitleNumber, stream.TitlesetNumber));
        Assert.Equal(6.0, stream.Duration!.Value, 3);
        var title = chapters[1];
        Assert.Equal(2, title.Count);
        Assert.Equal((3.0, 6.0), (title[1].StartTime, title[1].EndTime));
        Assert.Equal(title[0].LastSector + 1, title[1].FirstSector);

        var flac = Path.Combine(_dir, "out.flac");
        var extractor = new DVDVideoExtractor(new FFmpegService(), new IsoMountService());
        var result = await extractor.ExtractAsync(_dir, stream, new[] { title[1] }, OutputFormat.FLAC, flac, null, default);
        Assert.True(result.Success, result.Error);
        var probe = MediaTools.Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_name,sample_rate:format=duration", "-of", "default=nw=1", flac);
        Assert.Contains("sample_rate=48000", probe);
        var seconds = double.Parse(probe.Split('\n').First(l => l.StartsWith("duration=")).Substring(9), CultureInfo.InvariantCulture);
        Assert.InRange(seconds, 2.0, 4.0);
    }
}
