using System.Globalization;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Core;

namespace LosslessExtract.Core.Services.Extraction;

/// <summary>What to do when an output file already exists, once the user has chosen it for all conflicts.</summary>
public enum OverwriteMode
{
    Rename,
    Overwrite
}

/// <summary>Outcome of extracting one item (track, chapter or title).</summary>
public sealed class ExtractionResult
{
    public bool Success { get; init; }
    public bool Cancelled { get; init; }
    public string? OutputPath { get; init; }
    public string? Error { get; init; }

    public static ExtractionResult Ok(string path) => new() { Success = true, OutputPath = path };
    public static ExtractionResult Failed(string error) => new() { Error = error };
    public static ExtractionResult WasCancelled() => new() { Cancelled = true };
}

/// <summary>Output names, the overwrite rule and the ffmpeg encoder arguments of each output format.</summary>
public static class OutputTarget
{
    /// <summary>
    /// The path to write to: the path itself when nothing is there or the mode is Overwrite, the next free
    /// "name (n).ext" when the mode is Rename, and null when the file exists and no mode is chosen yet (ask the user).
    /// </summary>
    public static string? Resolve(string path, OverwriteMode? mode)
    {
        if (!File.Exists(path)) return path;
        return mode switch
        {
            OverwriteMode.Overwrite => path,
            OverwriteMode.Rename => NextFreeName(path),
            _ => null
        };
    }

    public static string NextFreeName(string path)
    {
        var dir = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (int n = 2; ; n++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// BestAvailable resolved for a stream: DSD stays DSD (DSF, or DFF keeping DST coding, which DSF cannot hold), other
    /// lossless goes to FLAC, lossy is kept as is (MKA).
    /// </summary>
    public static OutputFormat Effective(OutputFormat format, AudioStream stream)
    {
        if (format != OutputFormat.BestAvailable) return format;
        if (IsDsd(stream.CodecName)) return stream.CodecName.Equals("dst", StringComparison.OrdinalIgnoreCase) ? OutputFormat.DSC : OutputFormat.DSF;
        return stream.IsLossyCodec ? OutputFormat.MKA : OutputFormat.FLAC;
    }

    public static bool IsDsd(string codec) => codec.StartsWith("dsd", StringComparison.OrdinalIgnoreCase) || codec.Equals("dst", StringComparison.OrdinalIgnoreCase);

    public static string Extension(OutputFormat format) => format switch
    {
        OutputFormat.MKA => ".mka",
        OutputFormat.M4A or OutputFormat.ALAC => ".m4a",
        OutputFormat.WAV => ".wav",
        OutputFormat.DSF => ".dsf",
        OutputFormat.DFF or OutputFormat.DSC => ".dff",
        _ => ".flac",
    };

    /// <summary>Encoder arguments that keep the audio lossless: a copy for MKA (and lossy streams in M4A), else a lossless codec.</summary>
    public static IEnumerable<string> CodecArgs(OutputFormat format, AudioStream stream)
    {
        int.TryParse(stream.BitDepth, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bits);
        return format switch
        {
            OutputFormat.MKA => new[] { "-c:a", "copy" },
            OutputFormat.M4A when stream.IsLossyCodec => new[] { "-c:a", "copy" },
            OutputFormat.M4A or OutputFormat.ALAC => new[] { "-c:a", "alac" },
            OutputFormat.WAV => new[] { "-c:a", bits > 24 ? "pcm_s32le" : bits > 16 ? "pcm_s24le" : "pcm_s16le", "-rf64", "auto" },
            OutputFormat.FLAC => new[] { "-c:a", "flac", "-compression_level", "8" },
            _ => throw new NotSupportedException($"{format} output needs a DSD source.")
        };
    }

    /// <summary>Whether the output keeps the stream's packets as they are (nothing is decoded).</summary>
    public static bool IsCopy(OutputFormat format, AudioStream stream) => CodecArgs(Effective(format, stream), stream).Contains("copy");

    /// <summary>
    /// Extracts one audio stream (or a time window of it) with ffmpeg: <paramref name="inputArgs"/> name the input
    /// (with any input options), <paramref name="map"/> the stream, e.g. "0:a:1".
    /// </summary>
    public static async Task<ExtractionResult> ExtractAsync(FFmpegService ffmpeg, IEnumerable<string> inputArgs, string map,
        double? start, double? duration, OutputFormat format, AudioStream stream, string outputPath,
        IProgress<double>? progress, CancellationToken cancellationToken, Func<Stream, CancellationToken, Task>? feedStdin = null)
    {
        format = Effective(format, stream);
        // A copy is cut at packets by -ss/-t after the input, which drop what lies before the start (before the input, -ss
        // keeps everything from the seek point before it). A decoded output is cut at the sample, counted at the stream's
        // rate from the given times less the time its first sample plays at, since container timestamps are rounded
        // (Matroska's to the millisecond); a span that reaches (within that millisecond) the stream's end keeps every sample
        // to the end, and one that ends before its first sample keeps none.
        string? cut = null;
        if ((start is > 0 || duration is > 0) && !IsCopy(format, stream)
            && int.TryParse(stream.SampleRate, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rate))
        {
            var end = (start ?? 0) + (duration ?? double.MaxValue);
            cut = $"atrim=start_sample={(long)Math.Round(Math.Max(0, (start ?? 0) - stream.StartTime) * rate)}"
                + (end < (stream.Duration ?? double.MaxValue) - 0.001
                    ? $":end_sample={(long)Math.Round(Math.Max(0, end - stream.StartTime) * rate)}" : "") + ",asetpts=PTS-STARTPTS";
        }
        var args = new List<string>(inputArgs);
        if (cut == null && start is > 0) args.AddRange(new[] { "-ss", Seconds(start.Value) });
        if (cut == null && duration is > 0) args.AddRange(new[] { "-t", Seconds(duration.Value) });
        args.AddRange(new[] { "-map", map, "-vn", "-sn", "-dn", "-map_chapters", "-1" });
        if (cut != null) args.AddRange(new[] { "-af", cut });
        args.AddRange(CodecArgs(format, stream));
        args.Add(outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        try
        {
            var run = await ffmpeg.RunFFmpegAsync(args, outputPath, duration ?? stream.Duration, progress, cancellationToken, feedStdin);
            return run.ExitCode == 0 && File.Exists(outputPath)
                ? ExtractionResult.Ok(outputPath)
                : ExtractionResult.Failed(FFmpegService.LastLine(run.StdErr));
        }
        catch (OperationCanceledException)
        {
            return ExtractionResult.WasCancelled();
        }
        catch (IOException ex)
        {
            // The source could not be read (a drive's read error): ffmpeg was stopped and its file deleted.
            return ExtractionResult.Failed(ex.Message);
        }
    }

    public static string Seconds(double s) => s.ToString("0.######", CultureInfo.InvariantCulture);
}
