using System.Collections.Concurrent;
using System.Diagnostics;
using LosslessExtract.Core.Services.Preview;

namespace LosslessExtract.Core.Tests;

public class VideoPreviewServiceTests
{
    internal sealed class Sink : IVideoFrameSink
    {
        public (int Id, int Width, int Height)? Session;
        public readonly ConcurrentQueue<(int Id, int Length)> Frames = new();

        public void BeginSession(int sessionId, int pixelWidth, int pixelHeight) => Session = (sessionId, pixelWidth, pixelHeight);

        public void PublishFrame(int sessionId, byte[] bgraFrame, Action onConsumed)
        {
            Frames.Enqueue((sessionId, bgraFrame.Length));
            onConsumed();
        }

        public void ClearPicture() { }

        public void PublishOverlay(int sessionId, byte[]? bgra, int pixelWidth, int pixelHeight) { }
    }

    internal static string MakeMedia(string name, params string[] ffmpegArgs)
    {
        var path = Path.Combine(Path.GetTempPath(), $"le-{Guid.NewGuid():N}-{name}");
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-y" }.Concat(ffmpegArgs).Append(path))
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
        return path;
    }

    [Fact]
    public async Task HandsTheSinkEveryFrameAtTheAnnouncedDisplaySize()
    {
        // 1 s at 10 fps, 64x48 stored pixels twice as wide as tall (anamorphic, like DVD video): shown 128x48.
        var video = MakeMedia("anamorphic.mkv", "-f", "lavfi", "-i", "testsrc=size=64x48:rate=10:duration=1",
            "-vf", "setsar=2", "-c:v", "ffv1");
        var sink = new Sink();
        using var preview = new VideoPreviewService { FrameSink = sink };
        try
        {
            await preview.ShowAsync(video, 0);
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (preview.IsShowing && DateTime.UtcNow < deadline) await Task.Delay(50);

            Assert.Equal(128, sink.Session?.Width);
            Assert.Equal(48, sink.Session?.Height);
            Assert.InRange(sink.Frames.Count, 8, 10);
            Assert.All(sink.Frames, f => Assert.Equal((sink.Session!.Value.Id, 128 * 48 * 4), f));
        }
        finally
        {
            File.Delete(video);
        }
    }
}
