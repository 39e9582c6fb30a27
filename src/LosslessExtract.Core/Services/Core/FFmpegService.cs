using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LosslessExtract.Core.Models;

namespace LosslessExtract.Core.Services.Core;

/// <summary>
/// Runs ffmpeg and ffprobe: stream analysis, extraction with progress and cancellation, and checks on decoded audio.
/// On Windows the builds bundled beside the app (libs\ffmpeg\{arch}) are used; elsewhere the programs on PATH.
/// </summary>
public partial class FFmpegService
{
    public string FFmpegPath { get; }
    public string FFprobePath { get; }

    public FFmpegService()
    {
        FFmpegPath = BundledTool.Find("ffmpeg");
        FFprobePath = BundledTool.Find("ffprobe", "ffmpeg");
    }

    /// <summary>The audio streams of a media file, numbered in audio order (Index = the "a:N" position).</summary>
    public async Task<List<AudioStream>> AnalyzeFileAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var probe = await ProbeAsync(filePath, cancellationToken);
        return probe.AudioStreams;
    }

    /// <summary>Streams, chapters and duration of a file from ffprobe's JSON.</summary>
    public async Task<ProbeResult> ProbeAsync(string filePath, CancellationToken cancellationToken = default, params string[] inputOptions)
    {
        var args = new List<string> { "-v", "error", "-print_format", "json", "-show_format", "-show_streams", "-show_chapters" };
        args.AddRange(inputOptions);
        args.Add(filePath);
        var run = await RunAsync(FFprobePath, args, null, null, cancellationToken);
        if (run.ExitCode != 0)
            throw new InvalidOperationException($"ffprobe could not read {Path.GetFileName(filePath)}: {LastLine(run.StdErr)}");
        return ParseProbeJson(run.StdOut);
    }

    public static ProbeResult ParseProbeJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var result = new ProbeResult();
        if (root.TryGetProperty("format", out var format))
        {
            result.Duration = ReadDouble(format, "duration");
            if (format.TryGetProperty("tags", out var formatTags) && formatTags.ValueKind == JsonValueKind.Object)
                foreach (var tag in formatTags.EnumerateObject())
                    if (tag.Value.ValueKind == JsonValueKind.String) result.FormatTags[tag.Name] = tag.Value.GetString()!;
        }
        if (root.TryGetProperty("streams", out var streams))
        {
            int audioIndex = 0;
            foreach (var s in streams.EnumerateArray())
            {
                if (Str(s, "codec_type") != "audio") continue;
                var tags = s.TryGetProperty("tags", out var t) ? t : default;
                var bits = ReadInt(s, "bits_per_raw_sample") ?? ReadInt(s, "bits_per_sample");
                var stream = new AudioStream
                {
                    Index = audioIndex++,
                    CodecName = Str(s, "codec_name") ?? "",
                    Channels = ReadInt(s, "channels") ?? 0,
                    ChannelLayout = Str(s, "channel_layout"),
                    SampleRate = Str(s, "sample_rate"),
                    BitDepth = bits is > 0 ? bits.Value.ToString(CultureInfo.InvariantCulture) : null,
                    Duration = ReadDouble(s, "duration") ?? ReadTagDuration(tags) ?? result.Duration,
                    StartTime = Math.Max(0, ReadDouble(s, "start_time") ?? 0),
                    Title = tags.ValueKind == JsonValueKind.Object ? (Str(tags, "title") ?? Str(tags, "language")) : null,
                    TitleStreamKey = $"stream_{ReadInt(s, "index") ?? audioIndex - 1}",
                };
                result.AudioStreams.Add(stream);
                result.StreamIds.Add(Str(s, "id"));
            }
        }
        if (root.TryGetProperty("chapters", out var chapters))
        {
            int i = 0;
            foreach (var c in chapters.EnumerateArray())
            {
                var title = c.TryGetProperty("tags", out var ct) ? Str(ct, "title") : null;
                result.Chapters.Add(new ChapterInfo
                {
                    Index = i,
                    ChapterNumber = i + 1,
                    Title = string.IsNullOrWhiteSpace(title) ? $"Chapter {i + 1}" : title,
                    StartTime = ReadDouble(c, "start_time") ?? 0,
                    EndTime = ReadDouble(c, "end_time") ?? 0,
                });
                i++;
            }
        }
        return result;
    }

    // Matroska muxers write the stream length as a "DURATION" tag ("00:03:12.500000000") instead of a duration field.
    private static double? ReadTagDuration(JsonElement tags)
    {
        if (tags.ValueKind != JsonValueKind.Object) return null;
        foreach (var p in tags.EnumerateObject())
            if (p.Name.StartsWith("DURATION", StringComparison.OrdinalIgnoreCase)
                && TimeSpan.TryParse(p.Value.GetString()?.Split('.')[0], CultureInfo.InvariantCulture, out var ts))
            {
                var frac = p.Value.GetString()!.Contains('.') ? double.Parse("0." + p.Value.GetString()!.Split('.')[1], CultureInfo.InvariantCulture) : 0;
                return ts.TotalSeconds + frac;
            }
        return null;
    }

    /// <summary>
    /// Runs ffmpeg with the given arguments, reporting progress 0..1 against <paramref name="totalSeconds"/> from
    /// ffmpeg's "-progress" output. Cancelling kills ffmpeg and deletes <paramref name="outputPath"/>.
    /// </summary>
    public async Task<ExtractionRun> RunFFmpegAsync(IEnumerable<string> args, string? outputPath, double? totalSeconds,
        IProgress<double>? progress, CancellationToken cancellationToken, Func<Stream, CancellationToken, Task>? feedStdin = null)
    {
        var all = new List<string> { "-hide_banner", "-nostdin", "-y", "-progress", "pipe:1", "-nostats" };
        if (feedStdin != null) all.Remove("-nostdin");
        all.AddRange(args);
        void OnLine(string line)
        {
            // out_time_us is microseconds of output written so far.
            if (progress != null && totalSeconds is > 0 && line.StartsWith("out_time_us=", StringComparison.Ordinal)
                && long.TryParse(line.AsSpan(12), out var us))
                progress.Report(Math.Clamp(us / 1e6 / totalSeconds.Value, 0, 1));
        }
        try
        {
            var run = await RunAsync(FFmpegPath, all, OnLine, feedStdin, cancellationToken);
            if (run.ExitCode == 0) progress?.Report(1);
            else if (outputPath != null) TryDelete(outputPath);
            return run;
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException)
        {
            // Cancelled, or what was fed to its input could not be read: no partial file is left.
            if (outputPath != null) TryDelete(outputPath);
            throw;
        }
    }

    /// <summary>
    /// Whether a stereo stream carries the same signal on both channels. Null when the audio is silent or
    /// could not be read, so no verdict can be given.
    /// </summary>
    public async Task<bool?> DetectMonoAsync(string filePath, string streamSpecifier, CancellationToken cancellationToken = default)
    {
        // Level of the left channel, and of left minus right: identical channels cancel to digital silence.
        var signal = await RmsLevelAsync(filePath, streamSpecifier, "pan=mono|c0=c0", cancellationToken);
        var difference = await RmsLevelAsync(filePath, streamSpecifier, "pan=mono|c0=c0-c1", cancellationToken);
        if (signal == null || difference == null) return null;
        if (double.IsNegativeInfinity(signal.Value) || signal.Value < -80) return null;
        return double.IsNegativeInfinity(difference.Value) || difference.Value - signal.Value < -60;
    }

    private async Task<double?> RmsLevelAsync(string filePath, string streamSpecifier, string pan, CancellationToken ct)
    {
        var run = await RunAsync(FFmpegPath, new[] { "-hide_banner", "-nostdin", "-i", filePath, "-map", "0:" + streamSpecifier,
            "-af", pan + ",astats=measure_perchannel=none", "-f", "null", "-" }, null, null, ct);
        return run.ExitCode != 0 ? null : LastDecibels(run.StdErr, @"RMS level dB:\s*(-?inf|-?[\d.]+)");
    }

    /// <summary>
    /// The true peak (dBTP, the highest of the channels) of a file's first audio stream at <paramref name="sampleRate"/>,
    /// from ffmpeg's EBU R128 meter. It is read before any conversion to integer samples, so what goes over full scale
    /// shows instead of being clipped away. Null when ffmpeg could not read the file.
    /// </summary>
    public async Task<double?> TruePeakAsync(string filePath, string sampleRate, double? seconds, IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // framelog=verbose keeps the meter's ten lines a second out of the log; its summary still comes.
        var run = await RunFFmpegAsync(new[] { "-i", filePath, "-map", "0:a:0", "-af", $"aresample={sampleRate},ebur128=peak=true:framelog=verbose",
            "-f", "null", "-" }, null, seconds, progress, cancellationToken);
        return run.ExitCode != 0 ? null : LastDecibels(run.StdErr, @"True peak:\s+Peak:\s+(-?inf|-?[\d.]+) dBFS");
    }

    /// <summary>
    /// A read of a stream, as a short file extracted from it: its bit rate (the file's size over the duration ffprobe
    /// finds), the seconds read, and the peak level (0..1) of each of <paramref name="bars"/> equal spans of it. Null
    /// when the file holds no audio ffmpeg can decode.
    /// </summary>
    public async Task<AudioSketch?> SketchAsync(string filePath, int bars, CancellationToken cancellationToken = default)
    {
        var seconds = (await ProbeAsync(filePath, cancellationToken)).Duration;
        if (seconds is not > 0) return null;
        // A low-rate mono copy is enough to see the level move.
        var raw = Path.Combine(Path.GetTempPath(), $"levels_{Guid.NewGuid():N}.raw");
        try
        {
            var run = await RunFFmpegAsync(new[] { "-i", filePath, "-map", "0:a:0", "-ac", "1", "-ar", "8000", "-f", "s16le", raw }, raw, null, null, cancellationToken);
            if (run.ExitCode != 0) return null;
            var pcm = await File.ReadAllBytesAsync(raw, cancellationToken);
            int samples = pcm.Length / 2;
            var peaks = new double[bars];
            for (int i = 0; i < samples; i++)
            {
                var bar = (int)((long)i * bars / samples);
                peaks[bar] = Math.Max(peaks[bar], Math.Abs((int)BitConverter.ToInt16(pcm, i * 2)) / 32768.0);
            }
            return new AudioSketch((long)(new FileInfo(filePath).Length * 8 / seconds.Value), seconds.Value, peaks);
        }
        finally { TryDelete(raw); }
    }

    // The last figure in ffmpeg's log that the pattern's group catches, in dB ("-inf" for silence).
    private static double? LastDecibels(string log, string pattern)
    {
        var m = Regex.Matches(log, pattern).LastOrDefault();
        if (m == null) return null;
        var v = m.Groups[1].Value;
        return v.EndsWith("inf") ? double.NegativeInfinity : double.Parse(v, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Starts a program, collects its output and waits; cancelling, or a failure in <paramref name="feedStdin"/> other
    /// than the program closing its input, kills the whole process tree.
    /// </summary>
    public static async Task<ExtractionRun> RunAsync(string program, IEnumerable<string> args, Action<string>? onStdoutLine,
        Func<Stream, CancellationToken, Task>? feedStdin, CancellationToken cancellationToken)
    {
        var psi = new ProcessStartInfo(program)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = feedStdin != null,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var process = new Process { StartInfo = psi };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        process.OutputDataReceived += (_, e) => { if (e.Data == null) return; lock (stdout) stdout.AppendLine(e.Data); onStdoutLine?.Invoke(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data == null) return; lock (stderr) stderr.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            if (feedStdin != null)
            {
                var input = new ProgramInput(process.StandardInput.BaseStream);
                try { await feedStdin(input, cancellationToken); }
                catch (IOException) when (input.Refused) { /* the program closed its input early; its exit code tells */ }
                finally { try { process.StandardInput.Close(); } catch (IOException) { } }
            }
            await process.WaitForExitAsync(cancellationToken);
        }
        catch
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }
        process.WaitForExit();
        return new ExtractionRun(process.ExitCode, stdout.ToString(), stderr.ToString());
    }

    /// <summary>
    /// A program's standard input that marks a write the program refused, so that its closing its input early (as
    /// ffmpeg does after -t) is told apart from a failure to read what is fed to it (a drive's read error).
    /// </summary>
    private sealed class ProgramInput(Stream pipe) : Stream
    {
        public bool Refused { get; private set; }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => pipe.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count)
        {
            try { pipe.Write(buffer, offset, count); }
            catch (IOException) { Refused = true; throw; }
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            try { await pipe.WriteAsync(buffer, cancellationToken); }
            catch (IOException) { Refused = true; throw; }
        }
    }

    public static string LastLine(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";

    internal static void TryDelete(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int? ReadInt(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.GetInt32();
        return int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;
    }

    private static double? ReadDouble(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        return double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    public sealed class ProbeResult
    {
        public double? Duration { get; set; }
        public List<AudioStream> AudioStreams { get; } = new();
        /// <summary>The container's stream id of each audio stream (e.g. "0x80" in a DVD program stream), in audio order.</summary>
        public List<string?> StreamIds { get; } = new();
        /// <summary>The audio position of the stream with the given container id (a Blu-ray PID); -1 when none has it.</summary>
        public int AudioIndexOf(int streamId) => StreamIds.FindIndex(id => id != null && Convert.ToInt32(id, 16) == streamId);
        public List<ChapterInfo> Chapters { get; } = new();
        /// <summary>The container's own tags (album, artist, date...), by name in any case.</summary>
        public Dictionary<string, string> FormatTags { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}

/// <summary>What FFmpegService.SketchAsync read of a stream: bits per second, seconds read, peak level (0..1) per bar.</summary>
public sealed record AudioSketch(long BitRate, double Seconds, IReadOnlyList<double> Bars);

/// <summary>Exit code and collected output of one program run.</summary>
public sealed record ExtractionRun(int ExitCode, string StdOut, string StdErr);
