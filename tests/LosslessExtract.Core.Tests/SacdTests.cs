/*
 * Builds a small SACD image in memory, sector by sector, and checks that SACDExtractor reads its
 * table of contents and text, turns a track into DSF and DSDIFF files, and tags a FLAC with replay
 * gain. BuildImage is shared by the tests: it lays out the master TOC, disc text, a two-channel
 * area TOC with track lists and titles, and audio sectors filled by WriteFrames. One test serves
 * that image from a local TCP server and compares the ripped ISO byte for byte; another writes
 * square-wave DSF files to check true-peak warnings. Each test instance works in its own temporary
 * folder, removed on Dispose.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Network;
using static LosslessExtract.Core.Tests.DiscBytes;

namespace LosslessExtract.Core.Tests;

public sealed class SacdTests : IDisposable
{
    /// <summary>
    /// Sector size in bytes; every offset into the image is a sector number times this.
    /// </summary>
    private const int S = 2048;
    private const int FrameBytes = 4704 * 2; // one 1/75 s DSD64 frame, two channels
    private readonly string _dir = Directory.CreateTempSubdirectory("le_sacd_").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // Writes the frames as audio sectors: header byte (1 packet, frame-info count, not DST), one packet info, a 3-byte
    // frame info on a frame's first sector, then the packet.
    private static int WriteFrames(byte[] img, int sector, byte[][] frames)
    {
        foreach (var frame in frames)
        {
            for (int at = 0; at < frame.Length; sector++)
            {
                bool start = at == 0;
                // Each sector loses 3 bytes to the header byte and the two-byte packet info, and a
                // frame's first sector loses 3 more to the frame info. A 9408-byte frame fills
                // 2042, then 2045, 2045, 2045 and 1231 bytes, so it takes five sectors.
                int p = sector * S, room = S - 3 - (start ? 3 : 0), len = Math.Min(room, frame.Length - at);
                img[p] = (byte)((1 << 5) | ((start ? 1 : 0) << 2));
                // The high bit marks a frame's first packet and the length sits in the low 11
                // bits; len is at most 2045, so it cannot spill into the field above it.
                U16(img, p + 1, (start ? 0x8000 : 0) | (2 << 11) | len);
                // The three frame-info bytes on a start sector are skipped and stay zero from the
                // array's allocation.
                Array.Copy(frame, at, img, p + 3 + (start ? 3 : 0), len);
                at += len;
            }
        }
        // Returns the first sector after the last one written, so a second call can start where
        // the first ended.
        return sector;
    }

    internal string BuildImage(out byte[][] track1Frames)
    {
        // 700 sectors hold the TOCs at 510 and 540 and the audio written from 600.
        var img = new byte[700 * S];
        int m = 510 * S;
        Put(img, m, "SACDMTOC");
        img[m + 8] = 1; img[m + 9] = 20;
        Put(img, m + 24, "CAT-001");
        // Points at sector 540, where the two-channel area TOC is written below.
        U32(img, m + 64, 540);
        img[m + 80] = 0x80; // hybrid
        U16(img, m + 84, 4);
        Put(img, m + 88, "DISC-9");
        // Creation date as a 16-bit year followed by month and day bytes, which GetTocFacts reads
        // back as a dashed date.
        U16(img, m + 120, 2003); img[m + 122] = 5; img[m + 123] = 17;
        int t = 511 * S;
        Put(img, t, "SACDText");
        // The two offsets into this sector lead to the album title at 64 and the artist at 96, as
        // the facts assertion checks.
        U16(img, t + 16, 64); Put(img, t + 64, "Kind of Test");
        U16(img, t + 18, 96); Put(img, t + 96, "The Testers");

        int a = 540 * S;
        Put(img, a, "TWOCHTOC");
        img[a + 20] = 4; img[a + 21] = 2; img[a + 32] = 2; img[a + 69] = 2;
        // The three sectors after the area TOC hold the track start list, the track time list and
        // the track text.
        Put(img, a + S, "SACDTRL1");
        Put(img, a + 2 * S, "SACDTRL2");
        Put(img, a + 3 * S, "SACDTTxt");
        var rng = new Random(5);
        // A fixed seed keeps the frame contents the same on every run, so extracted bytes can be
        // compared with them.
        track1Frames = Enumerable.Range(0, 2).Select(_ => { var f = new byte[FrameBytes]; rng.NextBytes(f); return f; }).ToArray();
        int end1 = WriteFrames(img, 600, track1Frames);
        int end2 = WriteFrames(img, end1, new[] { new byte[FrameBytes] });
        // At five sectors a frame, track 1 spans sectors 600 to 609 and track 2 sectors 610 to
        // 614: starts {600, 610}, lengths {10, 5}.
        uint[] starts = { 600, (uint)end1 }, lengths = { (uint)(end1 - 600), (uint)(end2 - end1) };
        for (int i = 0; i < 2; i++)
        {
            U32(img, a + S + 8 + i * 4, starts[i]);
            // Lengths follow a table of 255 four-byte start entries, so they begin 255 * 4 bytes
            // after the starts.
            U32(img, a + S + 8 + 255 * 4 + i * 4, lengths[i]);
            img[a + 2 * S + 8 + i * 4 + 2] = (byte)(i * 2); // start frames
            // The third byte of each four-byte entry is a frame count: track 1 starts at frame 0
            // and lasts 2, track 2 starts at 2 and lasts 1, which Analyze turns into 2/75 s for
            // track 1.
            img[a + 2 * S + 8 + 255 * 4 + i * 4 + 2] = (byte)(2 - i); // duration frames
        }
        string[] titles = { "Opening", "Closing" };
        int pos = 64;
        for (int i = 0; i < 2; i++, pos += 32)
        {
            // A two-byte offset per track into this sector, 64 and then 96, each leading to a
            // block with one text item whose text starts 6 bytes in.
            U16(img, a + 3 * S + 8 + i * 2, pos);
            img[a + 3 * S + pos] = 1; // one text item
            img[a + 3 * S + pos + 4] = 1; // type: title
            Put(img, a + 3 * S + pos + 6, titles[i]);
        }
        var path = Path.Combine(_dir, "disc.iso");
        File.WriteAllBytes(path, img);
        return path;
    }

    [Fact]
    public async Task TocGivesTracksAndFactsAndATrackBecomesADsfWithItsHeader()
    {
        var iso = BuildImage(out var frames);
        Assert.Equal(DiscType.SACD, LosslessExtract.Disc.Media.DiscAnalyzer.DetectType(iso));
        var streams = SACDExtractor.Analyze(iso);
        Assert.Equal(new[] { "Opening", "Closing" }, streams.Select(s => s.Title));
        Assert.All(streams, s => Assert.Equal("2CH", s.Area));
        Assert.Equal(2 / 75.0, streams[0].Duration!.Value, 6);
        var facts = SACDExtractor.GetTocFacts(iso);
        Assert.Equal(("The Testers", "Kind of Test", "CAT-001", "DISC-9", "2003-05-17", true),
            (facts.Artist, facts.Title, facts.CatalogNumber, facts.DiscCatalogNumber, facts.CreationDate, facts.Hybrid));

        var dsf = Path.Combine(_dir, "01.dsf");
        var result = await new SACDExtractor(new FFmpegService()).ExtractTrackAsync(iso, streams[0], OutputFormat.DSF, dsf, null, default);
        Assert.True(result.Success, result.Error);
        var b = File.ReadAllBytes(dsf);
        // 9408 bytes per channel need three 4096-byte blocks, the last one only partly filled.
        int perChannel = 2 * 4704, blocks = (perChannel + 4095) / 4096; // two frames of 4704 bytes per channel
        Assert.Equal("DSD ", Encoding.ASCII.GetString(b, 0, 4));
        Assert.Equal(28, BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(4)));
        Assert.Equal(b.Length, BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(12)));
        Assert.Equal("fmt ", Encoding.ASCII.GetString(b, 28, 4));
        Assert.Equal(2, BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(48))); // stereo
        Assert.Equal(2, BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(52)));
        Assert.Equal(2822400, BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(56)));
        // One sample per bit per channel: 9408 * 8 = 75264.
        Assert.Equal(perChannel * 8L, BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(64)));
        Assert.Equal(4096, BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(72)));
        Assert.Equal("data", Encoding.ASCII.GetString(b, 80, 4));
        // The data chunk size counts its 12-byte header plus every padded block of both channels:
        // 12 + 3 * 4096 * 2 = 24588.
        Assert.Equal(12 + blocks * 4096L * 2, BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(84)));
        // Byte-interleaved MSB-first becomes per-channel blocks LSB-first: right channel's first byte opens block 2.
        static byte Rev(byte x) { int r = 0; for (int i = 0; i < 8; i++) if ((x & (1 << i)) != 0) r |= 0x80 >> i; return (byte)r; }
        // Audio starts at 92: the 28-byte DSD chunk, the 52-byte fmt chunk from 28 to 80, then the
        // 12-byte data chunk header.
        Assert.Equal(Rev(frames[0][0]), b[92]);
        Assert.Equal(Rev(frames[0][1]), b[92 + 4096]);
        Assert.Contains("dsd", MediaTools.Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_name", "-of", "csv=p=0", dsf));

        // The same track as DSDIFF keeps the disc's byte order; ffmpeg reads its chunks.
        var dff = Path.Combine(_dir, "01.dff");
        Assert.True((await new SACDExtractor(new FFmpegService()).ExtractTrackAsync(iso, streams[0], OutputFormat.DFF, dff, null, default)).Success);
        Assert.Equal("dsd_msbf,2", MediaTools.Run("ffprobe", "-v", "error", "-show_entries", "stream=codec_name,channels", "-of", "csv=p=0", dff).Trim());
    }

    [Fact]
    public async Task NetworkPlayersDiscIsReadIntoAnIsoEqualToTheDisc()
    {
        var image = File.ReadAllBytes(BuildImage(out _));
        // Port 0 lets the system choose a free port, read back from LocalEndpoint when the client
        // connects.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The player's ripping server, answering reads with at most 100 sectors as a player may answer fewer than asked.
        var player = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var s = client.GetStream();
            // The open request as the published protocol spells it: type 1, offset 0, count 0, then the zero tag.
            var open = new byte[7];
            await s.ReadExactlyAsync(open);
            Assert.Equal(new byte[] { 0x08, 1, 0x10, 0, 0x18, 0, 0 }, open);
            await SacdServerProtocol.WriteReplyAsync(s, SacdServerProtocol.Open, 0, null);
            // Answers requests until the client sends Close, then acknowledges that too.
            for (SacdServerProtocol.Message ask; (ask = await SacdServerProtocol.ReadAsync(s)).Type != SacdServerProtocol.Close;)
            {
                // With replies capped at 100 sectors, the 700-sector image only arrives whole if
                // the client keeps asking for the rest.
                int n = (int)Math.Min(ask.Count, 100);
                if (ask.Type == SacdServerProtocol.Size)
                    await SacdServerProtocol.WriteReplyAsync(s, ask.Type, image.Length / S, null);
                else
                    await SacdServerProtocol.WriteReplyAsync(s, ask.Type, n, image.AsSpan((int)ask.Value * S, n * S).ToArray());
            }
            await SacdServerProtocol.WriteReplyAsync(s, SacdServerProtocol.Close, 0, null);
        });

        var iso = await NetworkSacdClient.RipAsync($"localhost:{((IPEndPoint)listener.LocalEndpoint).Port}", Path.Combine(_dir, "out"), null, default);
        // Awaiting the server task brings out any assertion that failed inside it.
        await player;
        listener.Stop();
        // The output name is built from the artist and title in the disc text.
        Assert.Equal("The Testers - Kind of Test.iso", Path.GetFileName(iso));
        Assert.Equal(image, File.ReadAllBytes(iso));
    }

    [Fact]
    public async Task AnAreaExtractedToFlacWithReplayGainOnIsTaggedWithItsGainAndPeak()
    {
        var iso = BuildImage(out _);
        var streams = SACDExtractor.Analyze(iso);
        var flac = Path.Combine(_dir, "area.flac");
        // Settings is a shared instance, so the flag is restored in finally whether or not
        // extraction succeeds.
        var settings = SettingsManager.Instance;
        var was = settings.SacdAddReplayGain;
        settings.SacdAddReplayGain = true;
        try
        {
            var result = await new SACDExtractor(new FFmpegService()).ExtractTrackAsync(iso, streams[0], OutputFormat.FLAC, flac, null, default, streams[1]);
            Assert.True(result.Success, result.Error);
        }
        finally { settings.SacdAddReplayGain = was; }
        var tags = MediaTools.Run("ffprobe", "-v", "error", "-show_entries", "format_tags=REPLAYGAIN_TRACK_GAIN,REPLAYGAIN_TRACK_PEAK", "-of", "default=nw=1", flac);
        // What ffmpeg's replaygain filter measures from the file itself.
        var measured = (await FFmpegService.RunAsync("ffmpeg", ["-i", flac, "-af", "replaygain", "-f", "null", "-"], null, null, default)).StdErr;
        Assert.Contains($"TAG:REPLAYGAIN_TRACK_GAIN={Regex.Match(measured, @"track_gain = (.+ dB)").Groups[1].Value}\n", tags);
        Assert.Contains($"TAG:REPLAYGAIN_TRACK_PEAK={Regex.Match(measured, @"track_peak = (\S+)").Groups[1].Value}\n", tags);
    }

    // Two 1/75 s frames of a square tone on every channel: 160 bytes of one bit pattern, then 160 of another.
    private static void WriteSquareDsf(string path, int channels, byte high, byte low)
    {
        // Writes one byte per channel per step, interleaving channels; 2 * 4704 steps give each
        // channel two frames, its pattern switching every 160 bytes.
        using var dsf = new DsfWriter(File.Create(path), channels, 2822400);
        for (int i = 0; i < 2 * 4704; i++)
            for (int c = 0; c < channels; c++)
                dsf.Write(new[] { i / 160 % 2 == 0 ? high : low });
    }

    [Fact]
    public async Task AnAreaWhosePcmGoesOverFullScaleWarnsAndAQuietOneDoesNot()
    {
        // Full modulation (all ones, all zeros) overshoots 0 dBTP once filtered to PCM; five ones in eight against
        // three stays far below it.
        WriteSquareDsf(Path.Combine(_dir, "01 loud.dsf"), 2, 0xFF, 0x00);
        // Six channels put this file in the multichannel area, so the two areas get separate
        // readouts.
        WriteSquareDsf(Path.Combine(_dir, "02 quiet.dsf"), 6, 0x1F, 0x07);
        var sacd = new SACDExtractor(new FFmpegService());
        var file = MediaFile.FromPath(_dir, isSACD: true, isDsdFolder: true);
        // The streams come from analysing the DSF files in the folder rather than a disc image.
        file.AvailableStreams = (await sacd.AnalyzeDsdFolderAsync(_dir)).Streams;
        Assert.Equal("2822400", file.AvailableStreams[0].SampleRate);

        await file.MeasureTruePeaksAsync(sacd);

        Assert.True(file.TruePeakReadout2CH.ShowsWarning, file.TruePeakReadout2CH.Summary);
        Assert.True(file.TruePeakReadout6CH.IsDone);
        // IsDone is checked first so that the missing warning cannot just be a measurement still
        // pending.
        Assert.False(file.TruePeakReadout6CH.ShowsWarning, file.TruePeakReadout6CH.Summary);
    }
}
