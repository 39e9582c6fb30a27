/*
 * Tests BlurayExtractor against a small BDMV folder: ffmpeg makes two M2TS clips, Mpls writes a
 * playlist by hand that chains them with chosen in and out times, and the tests read back titles,
 * chapters and extracted audio. Clips returns each clip's first timestamp so the playlist's times
 * line up with the stream's own. Playlist times are 45 kHz ticks throughout, so 20 s is 900000.
 */
using System.Globalization;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Disc.Media;
using static LosslessExtract.Core.Tests.DiscBytes;

namespace LosslessExtract.Core.Tests;

public sealed class BlurayTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder, which Dispose
    /// removes with all clips and outputs.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("le_bd_").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // Two play items with a video and an AC-3 stream (PID 0x1100) each, and entry marks at 0 s, 20 s of the first
    // clip and 10 s into the second.
    private static byte[] Mpls(uint in1, uint out1, uint in2, uint out2)
    {
        var b = new byte[512];
        Put(b, 0, "MPLS0200");
        // The playlist section starts at byte 58, its offset stored at byte 8; each play item
        // takes 82 bytes: a 2-byte length, 32 bytes of item fields, a 16-byte stream table header
        // and two 16-byte stream entries.
        int pl = 58, itemLen = 2 + 32 + 16 + 2 * 16;
        U32(b, 8, (uint)pl);
        U16(b, pl + 6, 2);
        int p = pl + 10;
        (string clip, uint i, uint o)[] items = { ("00001", in1, out1), ("00002", in2, out2) };
        foreach (var (clip, i, o) in items)
        {
            // The length counts the bytes after its own field, so 80.
            U16(b, p, itemLen - 2);
            int it = p + 2;
            Put(b, it, clip + "M2TS");
            // In and out times, in 45 kHz ticks of the clip's own timeline.
            U32(b, it + 12, i); U32(b, it + 16, o);
            int stn = it + 32;
            // The table length 46 is the 14 header bytes after it plus two entries; the next two
            // bytes give one video and one audio stream.
            U16(b, stn, 14 + 2 * 16); b[stn + 4] = 1; b[stn + 5] = 1;
            int e = stn + 16;
            for (int s = 0; s < 2; s++, e += 16)
            {
                // The first entry is the video on PID 0x1011, the second the audio on 0x1100, the
                // PID the tests look for.
                b[e] = 9; b[e + 1] = 1; U16(b, e + 2, s == 0 ? 0x1011 : 0x1100);
                int attr = e + 10;
                // Stream types 0x1B for H.264 video and 0x81 for AC-3 audio; only the audio also
                // gets a language code.
                b[attr] = 5; b[attr + 1] = (byte)(s == 0 ? 0x1B : 0x81);
                if (s == 1) { b[attr + 2] = 0x31; Put(b, attr + 3, "eng"); }
            }
            p += itemLen;
        }
        int marks = p;
        // The marks section follows the items; its offset goes to byte 12 and its count of 3 sits
        // 4 bytes in.
        U32(b, 12, (uint)marks);
        U16(b, marks + 4, 3);
        (int item, uint at)[] m = { (0, in1), (0, in1 + 20 * 45000), (1, in2 + 10 * 45000) };
        for (int k = 0; k < 3; k++)
        {
            // Each mark takes 14 bytes: type 1 at byte 1, item index at byte 2, time at byte 4.
            int mk = marks + 6 + k * 14;
            b[mk + 1] = 1; U16(b, mk + 2, m[k].item); U32(b, mk + 4, m[k].at);
        }
        return b;
    }

    // A BDMV folder with clips 00001 and 00002 made by ffmpeg from the given arguments (source, codec) of each, their audio
    // on PID 0x1100; returns the folder and each clip's start in 45 kHz ticks.
    private (string Bdmv, uint[] Starts) Clips(Func<int, string[]> clipArgs)
    {
        var bdmv = Path.Combine(_dir, "BDMV");
        Directory.CreateDirectory(Path.Combine(bdmv, "STREAM"));
        Directory.CreateDirectory(Path.Combine(bdmv, "PLAYLIST"));
        var starts = new uint[2];
        for (int c = 0; c < 2; c++)
        {
            var m2ts = Path.Combine(bdmv, "STREAM", $"0000{c + 1}.m2ts");
            MediaTools.Run("ffmpeg", ["-v", "error", "-f", "lavfi", .. clipArgs(c), "-streamid", "0:0x1100", "-mpegts_m2ts_mode", "1", "-f", "mpegts", m2ts]);
            var start = MediaTools.Run("ffprobe", "-v", "error", "-show_entries", "format=start_time", "-of", "csv=p=0", m2ts);
            // The start time in seconds becomes ticks, e.g. 1.4 s gives 63000, so a playlist in
            // time can name the clip's first packet.
            starts[c] = (uint)Math.Round(double.Parse(start, CultureInfo.InvariantCulture) * 45000);
        }
        return (bdmv, starts);
    }

    [Fact]
    public async Task PlaylistChaptersSpanClipsAndAChapterAcrossTwoClipsExtracts()
    {
        // Clip 1 is a 400 Hz tone, clip 2 a 600 Hz one, each 35 s of stereo AC-3.
        var (bdmv, starts) = Clips(c => ["-i", $"sine=frequency={400 + c * 200}:sample_rate=48000:duration=35", "-ac", "2", "-c:a", "ac3"]);
        // 00800 spans both clips whole, 35 + 35 = 70 s; 00001 takes 5 s of each, 10 s in all.
        File.WriteAllBytes(Path.Combine(bdmv, "PLAYLIST", "00800.mpls"), Mpls(starts[0], starts[0] + 35 * 45000, starts[1], starts[1] + 35 * 45000));
        File.WriteAllBytes(Path.Combine(bdmv, "PLAYLIST", "00001.mpls"), Mpls(starts[0], starts[0] + 5 * 45000, starts[1], starts[1] + 5 * 45000));

        var analysis = BlurayExtractor.Analyze(bdmv);
        var stream = Assert.Single(analysis.Streams); // the 10 s playlist is no title
        Assert.Equal(("ac3", 2, "00800.mpls_0x1100", 70.0), (stream.CodecName, stream.Channels, stream.TitleStreamKey, stream.Duration));
        var chapters = analysis.ChaptersByTitle[1];
        // The mark 10 s into the second item lands at 35 + 10 = 45 s on the playlist's timeline.
        Assert.Equal(new[] { 0.0, 20.0, 45.0 }, chapters.Select(c => Math.Round(c.StartTime, 3)));
        Assert.Equal(70.0, chapters[2].EndTime, 3);
        // The last chapter lies in clip 00002, which begins 35 s into the playlist.
        Assert.Equal(("00002", 35.0), (chapters[2].ClipId, chapters[2].ClipPlaylistOffset));

        var flac = Path.Combine(_dir, "chapter2.flac");
        var extractor = new BlurayExtractor(new FFmpegService(), new IsoMountService());
        // Chapter 1 runs from 20 s to 45 s, taking the last 15 s of clip 1 and the first 10 s of
        // clip 2, so the file must last 25 s.
        var result = await extractor.ExtractAsync(_dir, stream, chapters[1].StartTime, chapters[1].EndTime - chapters[1].StartTime, OutputFormat.FLAC, flac, null, default);
        Assert.True(result.Success, result.Error);
        var seconds = double.Parse(MediaTools.Run("ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", flac), CultureInfo.InvariantCulture);
        Assert.Equal(25.0, seconds, 0);
    }

    [Fact]
    public async Task AWholeTitleGivesEachPlayItemExactlyItsInToOutSamples()
    {
        // Two 3 s LPCM clips of ramps (the sample n of clip c holds (n + 8000 c) % 32768) in 7.5 ms packets; the title takes
        // 1.5 s of the first from 0.5 s in and the first second of the second, neither edge on a packet's.
        var (bdmv, starts) = Clips(c => ["-i", $"aevalsrc='mod(n+{c * 8000},32768)/32768':s=48000:d=3", "-c:a", "pcm_bluray"]);
        // An in time of 22500 ticks is 0.5 s and an out of 90000 is 2 s, so item 1 gives 1.5 s =
        // 72000 samples and item 2 gives 1 s = 48000; at 360 samples per packet, 24000, 96000 and
        // 48000 fall 2/3, 2/3 and 1/3 into a packet.
        var mpls = Mpls(starts[0] + 22500, starts[0] + 90000, starts[1], starts[1] + 45000);
        File.WriteAllBytes(Path.Combine(bdmv, "PLAYLIST", "00800.mpls"), mpls);
        // The stream is built directly, its duration from ParsePlaylist, so this test skips
        // Analyze.
        var stream = new AudioStream { TitleStreamKey = "00800.mpls_0x1100", SampleRate = "48000", Duration = BlurayExtractor.ParsePlaylist(mpls).Duration };

        var wav = Path.Combine(_dir, "title.wav");
        // A null start and length ask for the whole title.
        var result = await new BlurayExtractor(new FFmpegService(), new IsoMountService()).ExtractAsync(_dir, stream, null, null, OutputFormat.WAV, wav, null, default);
        Assert.True(result.Success, result.Error);
        var samples = MediaTools.Samples16(wav);
        // Output sample 0 is clip 1's sample 24000, giving 24000; sample 71999 is its 95999,
        // giving 30463; sample 72000 is clip 2's first, giving 8000; the last is clip 2's 47999,
        // giving 55999 - 32768 = 23231; a sample gained or lost at an edge shifts these.
        Assert.Equal((72000 + 48000, 24000, (24000 + 71999) % 32768, 8000, 8000 + 47999 - 32768),
            (samples.Length, samples[0], samples[71999], samples[72000], samples[^1]));
    }
}
