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
        var audio = VideoPreviewServiceTests.MakeMedia("tone.mka", "-f", "lavfi", "-i", "sine=frequency=440:duration=5",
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
}
