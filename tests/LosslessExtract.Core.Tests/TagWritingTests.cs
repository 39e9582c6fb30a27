/*
 * Tests that tags and a cover can be written into audio files without touching their sound. A FLAC
 * made by ffmpeg goes through FFmpegService.WriteTagsAsync, and a DSF built byte by byte goes
 * through DsfTagService.TryTagDsf. ffprobe then reads the results back. Checks cover the decoded
 * audio hash, the progress reports, leftover files, and the DSF chunk layout; failed or refused
 * writes must leave the input as it was.
 */
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Metadata;

namespace LosslessExtract.Core.Tests;

public class TagWritingTests
{
    /// <summary>
    /// ffprobe prints, as JSON, the container's tags, each stream's codec type and name, and each
    /// stream's attached_pic disposition flag.
    /// </summary>
    private static JsonNode Probe(string path) => JsonNode.Parse(MediaTools.Run("ffprobe", "-v", "error",
        "-show_entries", "format_tags:stream=codec_type,codec_name:stream_disposition=attached_pic", "-of", "json", path))!;

    /// <summary>
    /// Hashes only the decoded audio streams, so an added cover stream or changed tags leave the
    /// hash alone; equal hashes before and after mean the samples were not re-encoded or altered.
    /// </summary>
    private static string AudioMd5(string path) =>
        MediaTools.Run("ffmpeg", "-v", "error", "-i", path, "-map", "0:a", "-f", "md5", "-");

    private static byte[] Cover(string dir)
    {
        var png = Path.Combine(dir, "cover.png");
        // Renders one 32x32 frame of solid red into a PNG to use as cover art.
        MediaTools.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "color=red:s=32x32", "-frames:v", "1", png);
        return File.ReadAllBytes(png);
    }

    [Fact]
    public async Task TagsAndCoverGoIntoAFlacWithTheAudioUntouched()
    {
        var dir = MediaTools.TempDir();
        var flac = Path.Combine(dir, "01.flac");
        // Two seconds of a 440 Hz sine, encoded as FLAC.
        MediaTools.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=2", "-c:a", "flac", flac);
        var before = AudioMd5(flac);
        var tags = new AudioTags("So What", "Miles Davis", "Kind of Blue", "Miles Davis Sextet", 1, 1959, Cover(dir), "Jazz");
        var reported = new List<double>();

        await new FFmpegService().WriteTagsAsync(flac, tags, default, new SyncProgress(reported.Add));

        var probe = Probe(flac);
        var format = probe["format"]!["tags"]!;
        Assert.Equal(("So What", "Miles Davis", "Kind of Blue", "Miles Davis Sextet", "1", "1959", "Jazz"),
            ((string?)format["title"], (string?)format["artist"], (string?)format["album"], (string?)format["album_artist"],
             (string?)format["track"], (string?)format["date"], (string?)format["genre"]));
        // The cover must come back as a video stream flagged as an attached picture.
        Assert.Contains(probe["streams"]!.AsArray(), s => (string?)s!["codec_type"] == "video"
                                                          && (int?)s["disposition"]!["attached_pic"] == 1);
        Assert.Equal(before, AudioMd5(flac));
        // Exactly two progress reports, 0 then 1, in that order.
        Assert.Equal(new[] { 0d, 1d }, reported);
        // Only one FLAC is left in the folder, so no working copy remains beside the tagged file.
        Assert.Single(Directory.GetFiles(dir, "*.flac"));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task AFailedWriteLeavesTheFileAsItWas()
    {
        var dir = MediaTools.TempDir();
        var broken = Path.Combine(dir, "01.m4a");
        // Plain text under an audio name, so the tag write has to fail.
        File.WriteAllText(broken, "not audio");

        await Assert.ThrowsAsync<InvalidOperationException>(() => new FFmpegService().WriteTagsAsync(
            broken, new AudioTags("t", null, null, null, 1, null, null, null), default));

        Assert.Equal("not audio", File.ReadAllText(broken));
        // The folder holds only the original file, so nothing the failed write made is left
        // behind.
        Assert.Equal(new[] { broken }, Directory.GetFiles(dir));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void DsfTagsAreWrittenAfterTheSoundAndRewrittenInPlace()
    {
        var dir = MediaTools.TempDir();
        var dsf = Path.Combine(dir, "01.dsf");
        var sound = WriteDsf(dsf);

        Assert.True(DsfTagService.TryTagDsf(dsf, "Track One", "Artist", "Album Artist", "Album", "2001", 1, 9, Cover(dir), "Classical"));
        // A second pass with the title and cover left out keeps them and replaces the rest.
        Assert.True(DsfTagService.TryTagDsf(dsf, null, "Other Artist", null, "Album", "2002", 2, 9, null, null));

        var probe = Probe(dsf);
        var format = probe["format"]!["tags"]!;
        // Title, album artist, genre and cover come from the first pass because the second passed
        // null for them; artist, date and track ("2/9" from track 2 of 9) are replaced.
        Assert.Equal(("Track One", "Other Artist", "Album Artist", "Album", "2002", "2/9", "Classical"),
            ((string?)format["title"], (string?)format["artist"], (string?)format["album_artist"], (string?)format["album"],
             (string?)format["date"], (string?)format["track"], (string?)format["genre"]));
        Assert.Contains(probe["streams"]!.AsArray(), s => (int?)s!["disposition"]!["attached_pic"] == 1);
        var bytes = File.ReadAllBytes(dsf);
        // 92 = 28-byte DSD chunk + 52-byte fmt chunk + 12-byte data chunk header, so the sound
        // must still sit unchanged right there.
        Assert.Equal(sound, bytes.AsSpan(92, sound.Length).ToArray());
        // Bytes 12 to 19 of the DSD chunk hold the total file size, which must match the length
        // after the tags were added.
        Assert.Equal((ulong)bytes.Length, BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(12)));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ANonDsfFileIsNotTagged()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "RIFF....WAVE");
        // A file that does not start as a DSF gives false instead of an exception, and its bytes
        // are left as they were.
        Assert.False(DsfTagService.TryTagDsf(path, "t", null, null, null, null, 1, 1, null, null));
        Assert.Equal("RIFF....WAVE", File.ReadAllText(path));
        File.Delete(path);
    }

    /// <summary>A stereo DSD64 file of one block per channel, laid out as Sony's DSF specification
    /// gives it; returns its sound bytes.</summary>
    private static byte[] WriteDsf(string path)
    {
        // One 4096-byte block per channel; the fixed seed gives the same sound on every run.
        var sound = new byte[2 * 4096];
        new Random(7).NextBytes(sound);
        using var file = new BinaryWriter(File.Create(path));
        // DSD chunk: its own size 28, the total file size, then a metadata pointer of 0, meaning
        // no tags yet.
        file.Write("DSD "u8); file.Write(28UL); file.Write((ulong)(28 + 52 + 12 + sound.Length)); file.Write(0UL);
        // fmt chunk: format version 1, format id 0, channel type 2 and two channels (stereo),
        // 2,822,400 Hz (64 × 44.1 kHz), 1 bit per sample, 4096 × 8 samples per channel since each
        // byte holds eight one-bit samples, block size 4096, reserved 0.
        file.Write("fmt "u8); file.Write(52UL); file.Write(1); file.Write(0); file.Write(2); file.Write(2);
        file.Write(2822400); file.Write(1); file.Write(4096UL * 8); file.Write(4096); file.Write(0);
        // The data chunk's size counts its own 12-byte header.
        file.Write("data"u8); file.Write((ulong)(12 + sound.Length)); file.Write(sound);
        return sound;
    }

    /// <summary>Reports on the calling thread, so the test sees every report before it asserts.</summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
