using System.Text;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Extraction;

namespace LosslessExtract.Core.Tests;

public sealed class ExtractionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("le_extract_").FullName;
    private readonly FFmpegService _ffmpeg = new();

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task MkvChaptersAreAnalysedAndOneChapterExtractsToFlac()
    {
        var meta = Path.Combine(_dir, "chapters.txt");
        File.WriteAllText(meta, ";FFMETADATA1\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=0\nEND=3000\ntitle=Intro\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=3000\nEND=7000\ntitle=Main\n");
        var mkv = Path.Combine(_dir, "source.mkv");
        MediaTools.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=96000:duration=7", "-i", meta,
            "-map_metadata", "1", "-c:a", "pcm_s24le", mkv);

        var extractor = new MKVExtractor(_ffmpeg);
        var streams = await extractor.AnalyzeAsync(mkv);
        var stream = Assert.Single(streams);
        Assert.Equal("96000", stream.SampleRate);
        Assert.Equal(2, extractor.ParsedChapters.Count);
        Assert.Equal("Main", extractor.ParsedChapters[1].Title);
        Assert.Equal(4.0, extractor.ParsedChapters[1].Duration.TotalSeconds, 2);

        var output = Path.Combine(_dir, "out", "02 - Main.flac");
        var result = await extractor.ExtractAsync(mkv, stream, extractor.ParsedChapters[1], OutputFormat.FLAC, output, null, default);
        Assert.True(result.Success, result.Error);
        var probe = MediaTools.Run("ffprobe", "-v", "error", "-select_streams", "a:0", "-show_entries", "stream=codec_name,sample_rate:format=duration", "-of", "default=nw=1", output);
        Assert.Contains("codec_name=flac", probe);
        Assert.Contains("sample_rate=96000", probe);
        var duration = double.Parse(probe.Split('\n').First(l => l.StartsWith("duration=")).Substring(9), System.Globalization.CultureInfo.InvariantCulture);
        Assert.Equal(4.0, duration, 1);
    }

    [Fact]
    public async Task MkvChapterAndGaplessRunAreCutAtTheirSamples()
    {
        // A ramp (sample n holds n % 32768) of 30 s and 16 samples in FLAC frames of 4096 samples, whose millisecond
        // timestamps are rounded; chapters start at 0, 10 and 21.5 s, the last one ending at 30 s.
        var meta = Path.Combine(_dir, "chapters.txt");
        File.WriteAllText(meta, ";FFMETADATA1\n" + string.Concat(new[] { (0, 10000), (10000, 21500), (21500, 30000) }
            .Select(c => $"[CHAPTER]\nTIMEBASE=1/1000\nSTART={c.Item1}\nEND={c.Item2}\n")));
        var mkv = Path.Combine(_dir, "ramp.mkv");
        MediaTools.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "aevalsrc='mod(n,32768)/32768':s=48000:d=31", "-i", meta, "-map_metadata", "1",
            "-af", "atrim=end_sample=1440016", "-c:a", "flac", "-frame_size", "4096", "-sample_fmt", "s16", mkv);
        var extractor = new MKVExtractor(_ffmpeg);
        var stream = (await extractor.AnalyzeAsync(mkv))[0];
        var chapters = extractor.ParsedChapters;

        async Task<short[]> Samples(ChapterInfo chapter)
        {
            var wav = Path.Combine(_dir, $"{chapter.StartTime}-{chapter.EndTime}.wav");
            var result = await extractor.ExtractAsync(mkv, stream, chapter, OutputFormat.WAV, wav, null, default);
            Assert.True(result.Success, result.Error);
            return MediaTools.Samples16(wav);
        }
        var chapter = await Samples(chapters[1]);
        Assert.Equal((1_032_000 - 480_000, 480_000 % 32768, (1_032_000 - 1) % 32768), (chapter.Length, chapter[0], chapter[^1]));
        var run = await Samples(new ChapterInfo { StartTime = chapters[1].StartTime, EndTime = chapters[2].EndTime });
        Assert.Equal((1_440_016 - 480_000, (1_440_016 - 1) % 32768), (run.Length, run[^1]));
    }

    [Fact]
    public async Task MkvLastChapterEndingBeforeTheAudioEndsIsCutAtItsEnd()
    {
        var meta = Path.Combine(_dir, "chapters.txt");
        File.WriteAllText(meta, ";FFMETADATA1\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=0\nEND=5000\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=5000\nEND=9000\n");
        var mkv = Path.Combine(_dir, "long.mkv");
        MediaTools.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "aevalsrc='mod(n,32768)/32768':s=48000:d=12", "-i", meta,
            "-map_metadata", "1", "-c:a", "flac", "-sample_fmt", "s16", mkv);
        var extractor = new MKVExtractor(_ffmpeg);
        var stream = (await extractor.AnalyzeAsync(mkv))[0];
        var wav = Path.Combine(_dir, "02.wav");
        Assert.True((await extractor.ExtractAsync(mkv, stream, extractor.ParsedChapters[1], OutputFormat.WAV, wav, null, default)).Success);
        Assert.Equal(432_000 - 240_000, MediaTools.Samples16(wav).Length);
    }

    [Fact]
    public async Task MkvChapterOfAudioStartingAfterTheVideoIsCutAtItsTime()
    {
        // The ramp's first sample plays at 0.25 s, the video's at 0: chapter 3 (6.25 to 13 s) is ramp samples 288,000 to 612,000,
        // and chapter 1, ending before it, holds none.
        var meta = Path.Combine(_dir, "chapters.txt");
        File.WriteAllText(meta, ";FFMETADATA1\n" + string.Concat(new[] { (0, 200), (200, 6250), (6250, 13000), (13000, 20000) }
            .Select(c => $"[CHAPTER]\nTIMEBASE=1/1000\nSTART={c.Item1}\nEND={c.Item2}\n")));
        var mkv = Path.Combine(_dir, "late.mkv");
        MediaTools.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "color=s=16x16:r=1:d=20", "-itsoffset", "0.25", "-f", "lavfi", "-i",
            "aevalsrc='mod(n,32768)/32768':s=48000:d=19.75", "-i", meta, "-map", "0", "-map", "1", "-map_metadata", "2", "-c:v", "ffv1",
            "-c:a", "flac", "-sample_fmt", "s16", mkv);
        var extractor = new MKVExtractor(_ffmpeg);
        var stream = (await extractor.AnalyzeAsync(mkv))[0];
        var wav = Path.Combine(_dir, "late.wav");
        Assert.True((await extractor.ExtractAsync(mkv, stream, extractor.ParsedChapters[2], OutputFormat.WAV, wav, null, default)).Success);
        var chapter = MediaTools.Samples16(wav);
        Assert.Equal((612_000 - 288_000, 288_000 % 32768), (chapter.Length, chapter[0]));
        var first = await extractor.ExtractAsync(mkv, stream, extractor.ParsedChapters[0], OutputFormat.WAV, wav, null, default);
        Assert.True(first.Success, first.Error);
        Assert.Empty(MediaTools.Samples16(wav));
    }

    [Fact]
    public async Task CopiedMkvChapterStartsAtItsFirstPacket()
    {
        // A ramp (sample n holds n / 32) in FLAC frames of 4096 samples, chapter 2 from 7.123 s: the copy starts at the first
        // frame at or after it (sample 344,064), not at the seek point before it.
        var meta = Path.Combine(_dir, "chapters.txt");
        File.WriteAllText(meta, ";FFMETADATA1\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=0\nEND=7123\n[CHAPTER]\nTIMEBASE=1/1000\nSTART=7123\nEND=10000\n");
        var mkv = Path.Combine(_dir, "copy.mkv");
        MediaTools.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "aevalsrc='n/1048576':s=48000:d=10", "-i", meta, "-map_metadata", "1",
            "-c:a", "flac", "-frame_size", "4096", "-sample_fmt", "s16", mkv);
        var extractor = new MKVExtractor(_ffmpeg);
        var stream = (await extractor.AnalyzeAsync(mkv))[0];
        var mka = Path.Combine(_dir, "02.mka");
        Assert.True((await extractor.ExtractAsync(mkv, stream, extractor.ParsedChapters[1], OutputFormat.MKA, mka, null, default)).Success);
        Assert.Equal(344_064 / 32, MediaTools.Samples16(mka)[0]);
    }

    [Fact]
    public async Task CancelledExtractionStopsFfmpegAndLeavesNoFile()
    {
        var mkv = Path.Combine(_dir, "long.mkv");
        MediaTools.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=duration=20", "-c:a", "flac", mkv);
        var stream = (await _ffmpeg.AnalyzeFileAsync(mkv))[0];
        var output = Path.Combine(_dir, "cut.wav");
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        var result = await new MKVExtractor(_ffmpeg).ExtractAsync(mkv, stream, null, OutputFormat.WAV, output, null, cts.Token);
        Assert.True(result.Cancelled);
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void OverwriteRuleAsksRenamesOrOverwritesAnExistingTarget()
    {
        var target = Path.Combine(_dir, "01 - Track.flac");
        Assert.Equal(target, OutputTarget.Resolve(target, null));
        File.WriteAllText(target, "x");
        File.WriteAllText(Path.Combine(_dir, "01 - Track (2).flac"), "x");
        Assert.Null(OutputTarget.Resolve(target, null));
        Assert.Equal(target, OutputTarget.Resolve(target, OverwriteMode.Overwrite));
        Assert.Equal(Path.Combine(_dir, "01 - Track (3).flac"), OutputTarget.Resolve(target, OverwriteMode.Rename));
    }
}

public sealed class OutputTargetTests
{
    [Fact]
    public void BestAvailableKeepsDstCodedSacdInADffFile()
    {
        // The name the run gives the file and what SACDExtractor writes into it must agree: DST fits only in DFF.
        var dst = new AudioStream { CodecName = "dst" };
        Assert.Equal(".dff", OutputTarget.Extension(OutputTarget.Effective(OutputFormat.BestAvailable, dst)));
        Assert.Equal(".dsf", OutputTarget.Extension(OutputTarget.Effective(OutputFormat.BestAvailable, new AudioStream { CodecName = "dsd_msbf" })));
    }
}

public sealed class CdReadTests
{
    [Fact]
    public void ReadOffsetShiftsTheWindowAndSilencesWhatLiesOutsideTheDisc()
    {
        // A two-sector disc whose byte n holds n % 251; the reader records what it was asked for.
        const int Sector = LosslessExtract.Disc.Ripping.CDExtractor.SectorBytes;
        var asked = new List<(int Lba, int Count)>();
        bool Read(int lba, int count, byte[] buffer)
        {
            asked.Add((lba, count));
            for (int i = 0; i < count * Sector; i++) buffer[i] = (byte)(((long)lba * Sector + i) % 251);
            return true;
        }
        // +10 samples (40 bytes) late: the last 40 bytes of sector 1 fall in the lead-out and stay silent.
        var late = LosslessExtract.Disc.Ripping.CDExtractor.ReadBytes(Read, Sector + 40, Sector, leadOutLba: 2);
        Assert.Equal((byte)((Sector + 40) % 251), late[0]);
        Assert.All(late[^40..], b => Assert.Equal(0, b));
        // -10 samples early at the start of the disc: the first 40 bytes are before LBA 0.
        var early = LosslessExtract.Disc.Ripping.CDExtractor.ReadBytes(Read, -40, Sector, leadOutLba: 2);
        Assert.All(early[..40], b => Assert.Equal(0, b));
        Assert.Equal(0, early[40]);
        Assert.Equal((byte)((Sector - 41) % 251), early[^1]);
        Assert.DoesNotContain(asked, a => a.Lba < 0 || a.Lba + a.Count > 2);
    }

    [Fact]
    public async Task ASectorTheDriveCannotReadFailsTheTrackAndLeavesNoFile()
    {
        // The drive reads the first 100 sectors of a 300-sector track, then refuses.
        bool Read(int lba, int count, byte[] buffer) => lba + count <= 100;
        var flac = Path.Combine(Path.GetTempPath(), $"le_cd_{Guid.NewGuid():N}.flac");
        var result = await new LosslessExtract.Disc.Ripping.CDExtractor(new FFmpegService())
            .ExtractTrackAsync(Read, 0, 299, 1000, 0, OutputFormat.FLAC, flac, null, default);
        Assert.False(result.Success);
        Assert.Contains("could not read", result.Error);
        Assert.False(File.Exists(flac));
    }
}
