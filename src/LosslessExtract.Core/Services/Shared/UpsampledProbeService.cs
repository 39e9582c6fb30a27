using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Disc.Ripping;

namespace LosslessExtract.Core.Services.Shared;

/// <summary>
/// Decodes stretches of a source to PCM with ffmpeg and reads them with <see cref="UpsampledDetector"/>.
/// Probes take turns on one shared queue so a disc's worth of badges does not start a dozen decoders.
/// </summary>
public sealed class UpsampledProbeService
{
    public static UpsampledProbeService Shared { get; } = new();

    /// <summary>A stretch of one clip: seconds into the file, and the codec family of the stream to read.</summary>
    public sealed record TrackWindow(string Path, string? CodecFamily, double Offset, double Duration);

    public sealed record ProbeOutcome(UpsampledDetector.Finding? Finding);

    private const int WholeFileWindows = 6;
    private const double WindowSeconds = 4;
    private const int DsdAnalysisRate = 88200;
    private readonly SemaphoreSlim _queue = new(1, 1);

    /// <summary>Runs a job when the queue's turn comes; jobs run one at a time.</summary>
    public async Task<T> QueuedAsync<T>(Func<Task<T>> job)
    {
        await _queue.WaitAsync().ConfigureAwait(false);
        try { return await job().ConfigureAwait(false); }
        finally { _queue.Release(); }
    }

    /// <summary>
    /// The family the clip's lossless streams mostly share ("mlp", "dts", "pcm", "flac"…), which picks
    /// the stream to decode; null when the clip has no lossless stream.
    /// </summary>
    public static string? DominantCodecFamily(IEnumerable<AudioStream> streams)
        => streams.Where(s => !s.IsLossyCodec).Select(s => CodecFamily(s.CodecName)).Where(f => f != null)
            .GroupBy(f => f).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key).FirstOrDefault();

    private static string? CodecFamily(string? codec)
    {
        if (string.IsNullOrWhiteSpace(codec)) return null;
        codec = codec.ToLowerInvariant();
        if (codec.StartsWith("pcm", StringComparison.Ordinal) || codec == "lpcm") return "pcm";
        if (codec is "truehd" or "mlp") return "mlp";
        if (codec.StartsWith("dts", StringComparison.Ordinal)) return "dts";
        if (codec.StartsWith("dsd", StringComparison.Ordinal) || codec == "dst") return "dsd";
        return codec;
    }

    /// <summary>Whole-file sampling: six 4-second windows spread over the file's length.</summary>
    public Task<ProbeOutcome> ProbeAsync(string path, string? codecFamily) => QueuedAsync(async () =>
    {
        var info = await ProbeStreamsAsync(path).ConfigureAwait(false);
        if (info?.Pick(codecFamily) is not { } stream) return new ProbeOutcome(null);
        var readings = new List<UpsampledDetector.Finding>();
        foreach (var (offset, duration) in SpreadWindows(info.Duration))
            if (await ReadAsync(path, stream, offset, duration, null).ConfigureAwait(false) is { } f) readings.Add(f);
        // The windows are parts of one track, so the verdict speaks for one track.
        return new ProbeOutcome(Combine(readings, 1, perTrack: false));
    });

    /// <summary>One reading per window (one per chapter), combined by majority.</summary>
    public Task<ProbeOutcome> ProbeAsync(List<TrackWindow> tracks) => QueuedAsync(async () =>
    {
        var readings = new List<UpsampledDetector.Finding>();
        var infos = new Dictionary<string, ProbeInfo?>(StringComparer.OrdinalIgnoreCase);
        foreach (var track in tracks)
        {
            if (!infos.TryGetValue(track.Path, out var info))
                infos[track.Path] = info = await ProbeStreamsAsync(track.Path).ConfigureAwait(false);
            if (info?.Pick(track.CodecFamily) is not { } stream) continue;
            if (await ReadAsync(track.Path, stream, track.Offset, track.Duration, null).ConfigureAwait(false) is { } f) readings.Add(f);
        }
        return new ProbeOutcome(Combine(readings, tracks.Count, perTrack: true));
    });

    /// <summary>
    /// DVD-Audio: each block is raw AOB data (MPEG program stream) cut from the middle of a chapter.
    /// LPCM is unpacked here (ffmpeg does not read DVD-Audio LPCM); MLP goes through ffmpeg from a
    /// temporary file.
    /// </summary>
    public Task<ProbeOutcome> ProbeRawTrackBlocksAsync(List<byte[]> blocks, string aobPath) => QueuedAsync(async () =>
    {
        var readings = new List<UpsampledDetector.Finding>();
        foreach (var block in blocks)
        {
            var (lpcm, payloads) = DVDALPCMExtractor.ReadPayloads(block);
            if (lpcm != null)
            {
                if (ReadLpcm(lpcm, payloads) is { } f) readings.Add(f);
                continue;
            }
            var temp = Path.Combine(Path.GetTempPath(), $"upsample_probe_{Guid.NewGuid():N}{Path.GetExtension(aobPath)}");
            try
            {
                await File.WriteAllBytesAsync(temp, block).ConfigureAwait(false);
                var info = await ProbeStreamsAsync(temp, "mpeg").ConfigureAwait(false);
                if (info?.Pick(null) is { } stream
                    && await ReadAsync(temp, stream, 0, 0, null, "mpeg").ConfigureAwait(false) is { } f)
                    readings.Add(f);
            }
            finally { try { File.Delete(temp); } catch (IOException) { } }
        }
        return new ProbeOutcome(Combine(readings, blocks.Count, perTrack: true));
    });

    private static UpsampledDetector.Finding? ReadLpcm(DVDALPCMExtractor.Format format, List<ArraySegment<byte>> payloads)
    {
        // 20-bit LPCM has no unpacker; such a block gives no reading.
        if (format.BitDepth is not (16 or 24)) return null;
        var all = payloads.SelectMany(p => p).ToArray();
        int group = DVDALPCMExtractor.GroupBytes(format);
        var pcm = DVDALPCMExtractor.ToLittleEndian(all[..(all.Length / group * group)], format);
        int width = format.BitDepth / 8;
        var samples = new int[pcm.Length / width];
        // Samples are left-justified in 32 bits, as ffmpeg's s32 output is.
        for (int i = 0; i < samples.Length; i++)
            samples[i] = width == 2
                ? (pcm[2 * i] | pcm[2 * i + 1] << 8) << 16
                : pcm[3 * i] << 8 | pcm[3 * i + 1] << 16 | pcm[3 * i + 2] << 24;
        return UpsampledDetector.Analyze(samples, format.Channels, format.SampleRate);
    }

    /// <summary>
    /// One DSD track (.dsf/.dff) read at 88.2 kHz over its middle stretch. Not queued: the callers run
    /// it inside a job that already holds the queue.
    /// </summary>
    public async Task<ProbeOutcome> ProbeDsdUngatedAsync(string path)
    {
        var info = await ProbeStreamsAsync(path).ConfigureAwait(false);
        if (info?.Pick(null) is not { } stream) return new ProbeOutcome(null);
        var length = info.Duration is double d && d > 0 ? d : 0;
        var take = length > 0 ? Math.Min(30, length) : 30;
        var start = length > take ? (length - take) / 2 : 0;
        return new ProbeOutcome(await ReadAsync(path, stream, start, take, DsdAnalysisRate).ConfigureAwait(false));
    }

    private static IEnumerable<(double Offset, double Duration)> SpreadWindows(double? duration)
    {
        if (duration is not double length || length < WholeFileWindows * WindowSeconds * 2)
            return [(0, Math.Min(duration ?? 30, 30))];
        return Enumerable.Range(0, WholeFileWindows)
            .Select(i => (length * (i + 0.5) / WholeFileWindows - WindowSeconds / 2, WindowSeconds));
    }

    /// <summary>
    /// Majority of readings decides; the representative is the median reading of the majority side.
    /// A probe that failed to read counts as not affected.
    /// </summary>
    private static UpsampledDetector.Finding? Combine(List<UpsampledDetector.Finding> readings, int planned, bool perTrack)
    {
        if (readings.Count == 0) return null;
        var flagged = readings.Where(r => r.IsUpsampled).ToList();
        bool majority = flagged.Count * 2 > Math.Max(planned, readings.Count);
        var side = (majority ? flagged : readings.Where(r => !r.IsUpsampled).ToList());
        if (side.Count == 0) side = readings;
        var representative = side.OrderBy(r => r.ContentStopsKHz ?? 0).ToList()[side.Count / 2];
        representative.IsUpsampled = majority;
        if (!perTrack)
        {
            representative.TracksMeasured = representative.TracksPlanned = 1;
            representative.TracksAffected = majority ? 1 : 0;
            return representative;
        }
        representative.TracksMeasured = readings.Count;
        representative.TracksAffected = flagged.Count;
        representative.TracksPlanned = planned;
        representative.TrackReadings = readings.Select((r, i) => new UpsampledDetector.TrackReading
        {
            Track = i + 1,
            ContentStopsKHz = r.ContentStopsKHz,
            AudioEndsKHz = r.AudioEndsKHz,
            CapturedFloorDB = r.CapturedFloorDB,
            BitGridFraction = r.BitGridFraction,
        }).ToList();
        return representative;
    }

    /// <summary>An audio stream by its position among the file's audio streams ("0:a:N").</summary>
    private sealed record StreamInfo(int Index, string? Codec, int Channels, int SampleRate);

    private sealed record ProbeInfo(List<StreamInfo> Streams, double? Duration)
    {
        public StreamInfo? Pick(string? family)
            => Streams.FirstOrDefault(s => family == null || CodecFamily(s.Codec) == family);
    }

    private static async Task<ProbeInfo?> ProbeStreamsAsync(string path, string? format = null)
    {
        try
        {
            var probe = await new FFmpegService().ProbeAsync(path, default, format == null ? [] : ["-f", format]).ConfigureAwait(false);
            var streams = probe.AudioStreams
                .Select(s => new StreamInfo(s.Index, s.CodecName, s.Channels,
                    int.TryParse(s.SampleRate, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rate) ? rate : 0))
                .Where(s => s.SampleRate > 0 && s.Channels > 0).ToList();
            return new ProbeInfo(streams, probe.Duration);
        }
        // ffprobe missing, failing or printing no JSON: no reading.
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Decodes one stretch of one stream to signed 32-bit PCM and reads it.</summary>
    private static async Task<UpsampledDetector.Finding?> ReadAsync(string path, StreamInfo stream, double offset, double duration,
                                                                     int? resampleTo, string? format = null)
    {
        var args = new List<string> { "-v", "error", "-nostdin" };
        if (offset > 0) args.AddRange(["-ss", offset.ToString("0.###", CultureInfo.InvariantCulture)]);
        if (duration > 0) args.AddRange(["-t", duration.ToString("0.###", CultureInfo.InvariantCulture)]);
        if (format != null) args.AddRange(["-f", format]);
        args.AddRange(["-i", path, "-map", "0:a:" + stream.Index, "-vn", "-sn"]);
        int rate = resampleTo ?? stream.SampleRate;
        if (resampleTo != null) args.AddRange(["-ar", rate.ToString(CultureInfo.InvariantCulture)]);
        args.AddRange(["-ac", stream.Channels.ToString(CultureInfo.InvariantCulture), "-f", "s32le", "-acodec", "pcm_s32le", "-"]);
        var (exit, pcm) = await RunAsync(BundledTool.Find("ffmpeg"), args).ConfigureAwait(false);
        if (exit != 0 || pcm.Length < 4) return null;
        return UpsampledDetector.Analyze(MemoryMarshal.Cast<byte, int>(pcm.AsSpan(0, pcm.Length / 4 * 4)), stream.Channels, rate);
    }

    private static async Task<(int ExitCode, byte[] Output)> RunAsync(string exe, IEnumerable<string> args)
    {
        var info = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) info.ArgumentList.Add(a);
        try
        {
            using var process = Process.Start(info)!;
            using var output = new MemoryStream();
            var stderr = process.StandardError.ReadToEndAsync();
            await process.StandardOutput.BaseStream.CopyToAsync(output).ConfigureAwait(false);
            await process.WaitForExitAsync().ConfigureAwait(false);
            await stderr.ConfigureAwait(false);
            return (process.ExitCode, output.ToArray());
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // The program is missing: no reading, and the badge stays empty.
            return (-1, []);
        }
    }
}
