using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using LosslessExtract.Core.Services.Core;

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
    private Process? _ffmpeg;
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
    /// wall clock. <paramref name="loop"/> repeats the input until Stop. The task ends when the session has been set
    /// up (or failed to); frames follow in the background.
    /// </summary>
    public async Task ShowAsync(string input, double start, double? length = null, Func<double>? clock = null,
        bool loop = false)
    {
        Stop(clearPicture: false);
        var cts = new CancellationTokenSource();
        int sessionId;
        lock (_gate)
        {
            _cts = cts;
            sessionId = ++_sessionId;
        }

        var size = await ProbeAsync(input, cts.Token);
        if (size is not var (width, height, fps) || cts.IsCancellationRequested) return;

        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin" };
        if (start > 0) args.AddRange(["-ss", Seconds(start)]);
        // A looping picture (a disc menu's background) runs on its own clock.
        if (loop) args.AddRange(["-stream_loop", "-1"]);
        args.AddRange(["-i", input]);
        if (length is > 0) args.AddRange(["-t", Seconds(length.Value)]);
        args.AddRange(["-map", "0:v:0", "-an", "-sn",
            "-vf", $"yadif=deint=interlaced,scale={width}:{height},setsar=1,fps={Seconds(fps)}",
            "-pix_fmt", "bgra", "-f", "rawvideo", "pipe:1"]);
        var psi = new ProcessStartInfo(FfmpegPath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        Process process;
        try
        {
            process = Process.Start(psi)!;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return;
        }
        _ = process.StandardError.ReadToEndAsync();
        lock (_gate)
        {
            if (cts.IsCancellationRequested)
            {
                Kill(process);
                return;
            }
            _ffmpeg = process;
            IsShowing = true;
        }

        FrameSink?.BeginSession(sessionId, width, height);
        // The wall clock starts with the first decoded frame, so ffmpeg's start-up time costs no frames.
        var watch = new Stopwatch();
        clock ??= () =>
        {
            if (!watch.IsRunning) watch.Start();
            return start + watch.Elapsed.TotalSeconds;
        };
        _ = Task.Run(() => PumpAsync(process, sessionId, width * height * 4, start, fps, clock, cts.Token));
    }

    /// <summary>Ends the session; with <paramref name="clearPicture"/> the plate lets go of the last picture too.</summary>
    public void Stop(bool clearPicture = true)
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts = null;
            if (_ffmpeg is { } process) Kill(process);
            _ffmpeg = null;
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
                    _ffmpeg = null;
                    IsShowing = false;
                }
            }
            Kill(process);
            process.Dispose();
        }
    }

    /// <summary>Display size (even numbers, square pixels) and frame rate of the first video stream.</summary>
    private async Task<(int Width, int Height, double Fps)?> ProbeAsync(string input, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(FfprobePath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in new[] { "-v", "error", "-select_streams", "v:0", "-show_entries",
                     "stream=width,height,sample_aspect_ratio,avg_frame_rate,r_frame_rate", "-of", "default=nw=1", input })
            psi.ArgumentList.Add(a);
        string output;
        try
        {
            using var probe = Process.Start(psi)!;
            _ = probe.StandardError.ReadToEndAsync(ct);
            output = await probe.StandardOutput.ReadToEndAsync(ct);
            await probe.WaitForExitAsync(ct);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException
                                       or OperationCanceledException)
        {
            return null;
        }

        var fields = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l => l.Split('=', 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First()[1]);
        if (!fields.TryGetValue("width", out var w) || !int.TryParse(w, out var width) || width <= 0
            || !fields.TryGetValue("height", out var h) || !int.TryParse(h, out var height) || height <= 0)
            return null;

        var sar = Ratio(fields.GetValueOrDefault("sample_aspect_ratio"));
        var displayWidth = (int)Math.Round(width * (sar > 0 ? sar : 1) / 2) * 2;
        var fps = Ratio(fields.GetValueOrDefault("avg_frame_rate"));
        if (fps is <= 0 or > 120) fps = Ratio(fields.GetValueOrDefault("r_frame_rate"));
        if (fps is <= 0 or > 120) fps = 25;
        return (displayWidth, height / 2 * 2, fps);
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

    private static string Seconds(double s) => s.ToString("0.######", CultureInfo.InvariantCulture);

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
