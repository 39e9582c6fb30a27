using System.Collections.Concurrent;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Preview;

namespace LosslessExtract.Core.Tests;

public class PlaybackServiceTests
{
    [Fact]
    public async Task PlaysAChapterReportingItsPositionAndItsEnd()
    {
        var audio = MediaTools.MakeMedia("tone.mka", "-f", "lavfi", "-i", "sine=frequency=440:duration=5",
            "-c:a", "flac");
        var file = MediaFile.FromPath(audio);
        var stream = new AudioStream { Index = 0 };
        file.AvailableStreams = [stream];
        using var playback = new PlaybackService(new VideoPreviewService()) { AudioOutput = "null" };
        var positions = new ConcurrentQueue<double>();
        var ended = new TaskCompletionSource();
        playback.PositionChanged += positions.Enqueue;
        playback.ChapterEnded += () => ended.TrySetResult();
        try
        {
            // Chapter 2 of title 1: from 1 s, 1.5 s long.
            await playback.PlayChapterAsync(file, 2, 1, stream, 1, 1.5);
            Assert.True(playback.IsPlaying);

            Assert.Same(ended.Task, await Task.WhenAny(ended.Task, Task.Delay(TimeSpan.FromSeconds(15))));
            Assert.False(playback.IsPlaying);
            // The chapter stays current after its end, so the view model can go on to the next one.
            Assert.Equal(2, playback.CurrentChapterIndex);
            Assert.Same(stream, playback.CurrentStreamInfo);
            Assert.NotEmpty(positions);
            Assert.All(positions, p => Assert.InRange(p, 0, 1.6));
            Assert.True(positions.Max() > 1.0, $"last position {positions.Max()}");
        }
        finally
        {
            File.Delete(audio);
        }
    }

    [Fact]
    public async Task PlaysADvdChapterFromItsSectorsAcrossTitleSetFilesWithItsPicture()
    {
        // A 4 s DVD-Video title set split, as on a disc, into VTS_01_1.VOB and VTS_01_2.VOB at a sector boundary.
        var disc = Directory.CreateTempSubdirectory("le-dvd-").FullName;
        var videoTs = Directory.CreateDirectory(Path.Combine(disc, "VIDEO_TS")).FullName;
        var vob = MediaTools.MakeMedia("title.vob", "-f", "lavfi", "-i", "testsrc=size=720x480:rate=25:duration=4",
            "-f", "lavfi", "-i", "sine=duration=4", "-aspect", "4:3", "-c:v", "mpeg2video", "-c:a", "ac3", "-f", "vob");
        var bytes = await File.ReadAllBytesAsync(vob);
        File.Delete(vob);
        var sectors = bytes.Length / 2048;
        var split = sectors / 2 * 2048;
        await File.WriteAllBytesAsync(Path.Combine(videoTs, "VTS_01_1.VOB"), bytes[..split]);
        await File.WriteAllBytesAsync(Path.Combine(videoTs, "VTS_01_2.VOB"), bytes[split..]);

        // As AddFileAsync leaves a disc whose VIDEO_TS it found.
        var file = MediaFile.FromPath(disc, isDVD: true);
        file.IsAudioTS = false;
        file.IsVideoTS = true;
        var stream = new AudioStream { Index = 0, TitleNumber = 1, TitlesetNumber = 1 };
        file.AvailableStreams = [stream];
        var sink = new VideoPreviewServiceTests.Sink();
        using var playback = new PlaybackService(new VideoPreviewService { FrameSink = sink }) { AudioOutput = "null" };
        var ended = new TaskCompletionSource();
        playback.ChapterEnded += () => ended.TrySetResult();
        try
        {
            // The middle half of the title: from a quarter of its sectors into the first file to a quarter into the
            // second, about 2 s.
            await playback.PlayChapterAsync(file, 2, 1, stream, 1, 2.5, (uint)(sectors / 4), (uint)(sectors * 3 / 4));

            Assert.Same(ended.Task, await Task.WhenAny(ended.Task, Task.Delay(TimeSpan.FromSeconds(15))));
            // 720x480 stored with a 4:3 frame: shown with square pixels at 640x480.
            Assert.Equal((640, 480), (sink.Session?.Width, sink.Session?.Height));
            Assert.NotEmpty(sink.Frames);
            Assert.All(sink.Frames, f => Assert.Equal(640 * 480 * 4, f.Length));
        }
        finally
        {
            Directory.Delete(disc, true);
        }
    }
}
