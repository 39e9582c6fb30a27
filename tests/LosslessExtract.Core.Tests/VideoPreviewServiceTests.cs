using System.Collections.Concurrent;
using LosslessExtract.Core.Services.Preview;

namespace LosslessExtract.Core.Tests;

public class VideoPreviewServiceTests
{
    internal sealed class Sink : IVideoFrameSink
    {
        public (int Id, int Width, int Height)? Session;
        public readonly ConcurrentQueue<(int Id, int Length)> Frames = new();
        public readonly ConcurrentQueue<byte[]?> Overlays = new();

        public void BeginSession(int sessionId, int pixelWidth, int pixelHeight) => Session = (sessionId, pixelWidth, pixelHeight);

        public void PublishFrame(int sessionId, byte[] bgraFrame, Action onConsumed)
        {
            Frames.Enqueue((sessionId, bgraFrame.Length));
            onConsumed();
        }

        public void ClearPicture() { }

        public void PublishOverlay(int sessionId, byte[]? bgra, int pixelWidth, int pixelHeight) => Overlays.Enqueue(bgra);
    }

    [Fact]
    public async Task HandsTheSinkEveryFrameAtTheAnnouncedDisplaySize()
    {
        // 1 s at 10 fps, 64x48 stored pixels twice as wide as tall (anamorphic, like DVD video): shown 128x48.
        var video = MediaTools.MakeMedia("anamorphic.mkv", "-f", "lavfi", "-i", "testsrc=size=64x48:rate=10:duration=1",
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

    [Fact]
    public async Task LaysADvdSubpictureOverThePictureUnlessOnlyForcedOnesAreWanted()
    {
        var vob = MakeVobWithSubpicture();
        try
        {
            // All subpictures (a menu's buttons): a 100x40 box appears over the 640x480 picture, then goes.
            var sink = await ShowToTheEndAsync(vob, allSubtitles: true);
            var shown = Assert.Single(sink.Overlays, o => o is not null)!;
            Assert.Equal(640 * 480 * 4, shown.Length);
            Assert.InRange(Enumerable.Range(0, 640 * 480).Count(i => shown[i * 4 + 3] != 0), 2000, 6000);
            Assert.Null(sink.Overlays.Last());

            // Chapters show forced subpictures only, and this one is not forced.
            Assert.Empty((await ShowToTheEndAsync(vob, allSubtitles: false)).Overlays);
        }
        finally
        {
            File.Delete(vob);
        }
    }

    private static async Task<Sink> ShowToTheEndAsync(string input, bool allSubtitles)
    {
        var sink = new Sink();
        using var preview = new VideoPreviewService { FrameSink = sink };
        await preview.ShowAsync(input, 0, 1.5, allSubtitles: allSubtitles);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (preview.IsShowing && DateTime.UtcNow < deadline) await Task.Delay(50);
        return sink;
    }

    /// <summary>
    /// A DVD-Video VOB (ffmpeg writes no subpictures) with one subpicture unit added by hand in its own 2048-byte pack:
    /// a 100x40 box of colour 1, shown from 0.26 s into the stream for about 0.7 s.
    /// </summary>
    private static string MakeVobWithSubpicture()
    {
        var vob = MediaTools.MakeMedia("menu.vob", "-f", "lavfi", "-i", "testsrc=size=720x480:rate=25:duration=2", "-aspect", "4:3",
            "-c:v", "mpeg2video", "-f", "vob");
        static byte[] Be16(int v) => [(byte)(v >> 8), (byte)v];
        const int x1 = 10, x2 = 109, y1 = 10, y2 = 49;
        // Run-length data: every line is "colour 1 to the end of the line"; 20 lines per field.
        var field = Enumerable.Repeat(new byte[] { 0x00, 0x01 }, (y2 - y1 + 1) / 2).SelectMany(b => b).ToArray();
        var controlAt = 4 + 2 * field.Length;
        var stopAt = controlAt + 24;
        var control = Be16(0).Concat(Be16(stopAt))
            .Concat(new byte[] { 0x01, 0x03, 0x01, 0x23, 0x04, 0xFF, 0xFF, 0x05,
                x1 >> 4, (x1 & 0xF) << 4 | x2 >> 8, x2 & 0xFF, y1 >> 4, (y1 & 0xF) << 4 | y2 >> 8, y2 & 0xFF, 0x06 })
            .Concat(Be16(4)).Concat(Be16(4 + field.Length)).Append((byte)0xFF)
            .Concat(Be16(60)).Concat(Be16(stopAt)).Concat(new byte[] { 0x02, 0xFF });
        var body = field.Concat(field).Concat(control).ToArray();
        var spu = Be16(4 + body.Length).Concat(Be16(controlAt)).Concat(body).ToArray();

        // The stream starts at 0.54 s (ffmpeg's VOB offset); the unit is shown at 0.8 s.
        var pts = 72000;
        byte[] ptsBytes = [0x21, (byte)(pts >> 22), (byte)((pts >> 15 & 0x7F) << 1 | 1), (byte)(pts >> 7), (byte)((pts & 0x7F) << 1 | 1)];
        var pesData = new byte[] { 0x81, 0x80, 0x05 }.Concat(ptsBytes).Append((byte)0x20).Concat(spu).ToArray();
        var pack = new byte[] { 0, 0, 1, 0xBA, 0x44, 0, 4, 0, 4, 1, 0x01, 0x89, 0xC3, 0xF8, 0, 0, 1, 0xBD }
            .Concat(Be16(pesData.Length)).Concat(pesData).ToList();
        var padding = 2048 - pack.Count - 6;
        pack.AddRange(new byte[] { 0, 0, 1, 0xBE }.Concat(Be16(padding)).Concat(Enumerable.Repeat((byte)0xFF, padding)));

        var bytes = File.ReadAllBytes(vob);
        File.WriteAllBytes(vob, [.. bytes[..(20 * 2048)], .. pack, .. bytes[(20 * 2048)..]]);
        return vob;
    }
}
