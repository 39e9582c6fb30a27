using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Extraction;

namespace LosslessExtract.Core.Services.Preview;

/// <summary>
/// Puts a disc's picture on the plate: ffmpeg decodes the video to raw BGRA at its display size (anamorphic DVD
/// pictures are widened to square pixels), and each frame goes to <see cref="FrameSink"/> when the player's clock
/// reaches it. Audio is the player's (mpv) job; the clock it reports keeps the picture in step, so a paused player
/// holds the picture and ffmpeg simply waits on its pipe.
/// </summary>
public sealed class VideoPreviewService : IDisposable
{
    // Frames in flight between us and the sink; the sink hands each back through onConsumed.
    private const int FramesInFlight = 3;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    // Subtitle frames per second: enough for a subtitle or a button highlight to come and go on time.
    private const double OverlayFps = 10;
    private Process? _ffmpeg;
    private Process? _overlay;
    private int _sessionId;

    public IVideoFrameSink? FrameSink { get; set; }

    public string FfmpegPath { get; set; } = BundledTool.Find("ffmpeg");

    public string FfprobePath { get; set; } = BundledTool.Find("ffprobe", "ffmpeg");

    /// <summary>True while a picture session is running (from Show until Stop or the end of the video).</summary>
    public bool IsShowing { get; private set; }

    /// <summary>
    /// Shows <paramref name="input"/> (an ffmpeg input: a path or a protocol URL such as subfile/concat) from
    /// <paramref name="start"/> seconds, for <paramref name="length"/> seconds or to its end. <paramref name="clock"/>
    /// gives the player's position on the same timeline as <paramref name="start"/>; without it frames follow the
    /// wall clock. <paramref name="loop"/> repeats the input until Stop. The first subtitle stream (DVD subpictures,
    /// Blu-ray PGS) goes over the picture as the overlay: only its forced subtitles, as a player with subtitles off
    /// shows them, unless <paramref name="allSubtitles"/> (a menu's buttons). The task ends when the session has been
    /// set up (or failed to); frames follow in the background.
    /// </summary>
    public async Task ShowAsync(string input, double start, double? length = null, Func<double>? clock = null,
        bool loop = false, bool allSubtitles = false)
    {
        Stop(clearPicture: false);
        var cts = new CancellationTokenSource();
        int sessionId;
        lock (_gate)
        {
            _cts = cts;
            sessionId = ++_sessionId;
        }

        var probe = await ProbeAsync(input, cts.Token);
        if (probe is not { } p || cts.IsCancellationRequested) return;

        var inputArgs = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin" };
        if (start > 0) inputArgs.AddRange(["-ss", OutputTarget.Seconds(start)]);
        // A looping picture (a disc menu's background) runs on its own clock.
        if (loop) inputArgs.AddRange(["-stream_loop", "-1"]);
        if (!allSubtitles) inputArgs.AddRange(["-forced_subs_only:s", "1"]);
        inputArgs.AddRange(["-i", input]);
        if (length is > 0) inputArgs.AddRange(["-t", OutputTarget.Seconds(length.Value)]);
        var output = new[] { "-pix_fmt", "bgra", "-f", "rawvideo", "pipe:1" };

        var picture = StartFfmpeg([.. inputArgs, "-map", "0:v:0", "-an", "-sn",
            "-vf", $"yadif=deint=interlaced,scale={p.Width}:{p.Height},setsar=1,fps={OutputTarget.Seconds(p.Fps)}", .. output]);
        // The subtitles are drawn by ffmpeg on a clear canvas the size of the stored picture, a few times a second.
        var overlay = p.HasSubtitles
            ? StartFfmpeg([.. inputArgs, "-filter_complex",
                $"color=c=black@0:s={p.StoredWidth}x{p.StoredHeight}:r={OverlayFps},format=bgra[bg];" +
                $"[bg][0:s:0]overlay=eof_action=pass,scale={p.Width}:{p.Height},format=bgra[out]",
                "-map", "[out]", .. output])
            : null;
        if (picture is null)
        {
            if (overlay is not null) Kill(overlay);
            return;
        }

        lock (_gate)
        {
            if (cts.IsCancellationRequested)
            {
                Kill(picture);
                if (overlay is not null) Kill(overlay);
                return;
            }
            _ffmpeg = picture;
            _overlay = overlay;
            IsShowing = true;
        }

        FrameSink?.BeginSession(sessionId, p.Width, p.Height);
        // The wall clock starts with the first decoded frame, so ffmpeg's start-up time costs no frames.
        var watch = new Stopwatch();
        clock ??= () =>
        {
            if (!watch.IsRunning) watch.Start();
            return start + watch.Elapsed.TotalSeconds;
        };
        _ = Task.Run(() => PumpAsync(picture, sessionId, p.Width * p.Height * 4, start, p.Fps, clock, cts.Token));
        if (overlay is not null)
            _ = Task.Run(() => PumpOverlayAsync(overlay, sessionId, p.Width, p.Height, start, clock, cts.Token));
    }

    /// <summary>Ends the session; with <paramref name="clearPicture"/> the plate lets go of the last picture too.</summary>
    public void Stop(bool clearPicture = true)
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts = null;
            if (_ffmpeg is { } process) Kill(process);
            if (_overlay is { } overlay) Kill(overlay);
            _ffmpeg = null;
            _overlay = null;
            IsShowing = false;
        }
        if (clearPicture) FrameSink?.ClearPicture();
    }

    public void Dispose() => Stop(clearPicture: false);

    private async Task PumpAsync(Process process, int sessionId, int frameBytes, double start, double fps,
        Func<double> clock, CancellationToken ct)
    {
        var free = new ConcurrentBag<byte[]>();
        // Not disposed: the sink may hand a frame back after the pump has ended.
        var slots = new SemaphoreSlim(FramesInFlight);
        var stdout = process.StandardOutput.BaseStream;
        try
        {
            for (long n = 0; ; n++)
            {
                await slots.WaitAsync(ct);
                if (!free.TryTake(out var buffer)) buffer = new byte[frameBytes];
                void Release()
                {
                    free.Add(buffer);
                    slots.Release();
                }

                try
                {
                    await stdout.ReadExactlyAsync(buffer, ct);
                }
                catch (EndOfStreamException)
                {
                    Release();
                    break;
                }

                var due = start + n / fps;
                while (clock() < due)
                    await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(due - clock(), 0.001, 0.05)), ct);

                // Behind by more than a frame (the player started late or jumped): skip this one to catch up.
                var sink = FrameSink;
                if (sink is null || clock() >= due + 1 / fps)
                {
                    Release();
                    continue;
                }
                sink.PublishFrame(sessionId, buffer, Release);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
            // Stop killed the process while a read or a release was under way.
        }
        catch (IOException)
        {
        }
        finally
        {
            lock (_gate)
            {
                if (ReferenceEquals(_ffmpeg, process))
                {
                    // The subtitle layer has no end of its own (its canvas is endless); it ends with the picture.
                    if (_overlay is { } overlay) Kill(overlay);
                    _ffmpeg = null;
                    _overlay = null;
                    IsShowing = false;
                }
            }
            Kill(process);
            process.Dispose();
        }
    }

    /// <summary>Hands the sink the subtitle layer whenever it changes; a clear layer clears the overlay.</summary>
    private async Task PumpOverlayAsync(Process process, int sessionId, int width, int height, double start,
        Func<double> clock, CancellationToken ct)
    {
        var stdout = process.StandardOutput.BaseStream;
        byte[]? shown = null;
        try
        {
            for (long n = 0; ; n++)
            {
                // A new array each time: the sink copies it later, on its own thread.
                var layer = new byte[width * height * 4];
                await stdout.ReadExactlyAsync(layer, ct);
                var due = start + n / OverlayFps;
                while (clock() < due)
                    await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(due - clock(), 0.001, 0.05)), ct);

                var clear = !HasVisiblePixel(layer);
                if (clear ? shown is null : shown is not null && layer.AsSpan().SequenceEqual(shown)) continue;
                shown = clear ? null : layer;
                FrameSink?.PublishOverlay(sessionId, shown, width, height);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or IOException
                                       or EndOfStreamException)
        {
        }
        finally
        {
            Kill(process);
            process.Dispose();
        }
    }

    private static bool HasVisiblePixel(byte[] bgra)
    {
        for (var i = 3; i < bgra.Length; i += 4)
            if (bgra[i] != 0) return true;
        return false;
    }

    private Process? StartFfmpeg(IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo(FfmpegPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        try
        {
            var process = Process.Start(psi)!;
            _ = process.StandardError.ReadToEndAsync();
            return process;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return null;
        }
    }

    private readonly record struct Probe(int Width, int Height, double Fps, int StoredWidth, int StoredHeight,
        bool HasSubtitles);

    /// <summary>
    /// Display size (even numbers, square pixels) and frame rate of the first video stream, its stored size, and
    /// whether there is a subtitle stream.
    /// </summary>
    private async Task<Probe?> ProbeAsync(string input, CancellationToken ct)
    {
        JsonElement[] streams;
        try
        {
            var probe = await FFmpegService.RunAsync(FfprobePath, ["-v", "error", "-print_format", "json", "-show_entries",
                "stream=codec_type,width,height,sample_aspect_ratio,avg_frame_rate,r_frame_rate", input], null, null, ct);
            using var doc = JsonDocument.Parse(probe.StdOut);
            streams = doc.RootElement.TryGetProperty("streams", out var list)
                ? list.EnumerateArray().Select(e => e.Clone()).ToArray()
                : [];
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
                                       or OperationCanceledException or JsonException)
        {
            return null;
        }

        string? Field(JsonElement e, string name) => e.TryGetProperty(name, out var v) ? v.ToString() : null;
        var video = streams.FirstOrDefault(e => Field(e, "codec_type") == "video");
        if (video.ValueKind != JsonValueKind.Object
            || !int.TryParse(Field(video, "width"), out var width) || width <= 0
            || !int.TryParse(Field(video, "height"), out var height) || height <= 0)
            return null;

        var sar = Ratio(Field(video, "sample_aspect_ratio"));
        var displayWidth = (int)Math.Round(width * (sar > 0 ? sar : 1) / 2) * 2;
        var fps = Ratio(Field(video, "avg_frame_rate"));
        if (fps is <= 0 or > 120) fps = Ratio(Field(video, "r_frame_rate"));
        if (fps is <= 0 or > 120) fps = 25;
        return new Probe(displayWidth, height / 2 * 2, fps, width, height,
            streams.Any(e => Field(e, "codec_type") == "subtitle"));
    }

    private static double Ratio(string? text)
    {
        var parts = text?.Split(':', '/');
        return parts is [var a, var b]
               && double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
               && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y) && y != 0
            ? x / y
            : 0;
    }

    private static void Kill(Process process)
    {
        try
        {
            if (!process.HasExited) process.Kill();
        }
        catch (InvalidOperationException)
        {
        }
    }
}
