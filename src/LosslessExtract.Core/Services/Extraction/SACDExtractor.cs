using System.Globalization;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Core;

namespace LosslessExtract.Core.Services.Extraction;

/// <summary>
/// SACD images (.iso with a Scarletbook Master TOC) and DSD folders: lists area tracks, and extracts them as DSF or
/// DFF (bit for bit), as DFF keeping DST coding (DSC), or decoded to PCM by ffmpeg for the PCM formats.
/// </summary>
public class SACDExtractor
{
    private readonly FFmpegService _ffmpeg;

    public SACDExtractor(FFmpegService ffmpeg) => _ffmpeg = ffmpeg;

    public Task<List<AudioStream>> AnalyzeAsync(string isoPath) => Task.Run(() => Analyze(isoPath));

    /// <summary>One stream per track per area, numbered across areas (stereo area first).</summary>
    public static List<AudioStream> Analyze(string isoPath)
    {
        var toc = SacdToc.Read(isoPath);
        var streams = new List<AudioStream>();
        foreach (var area in toc.Areas.OrderBy(a => a.Name == "2CH" ? 0 : 1))
            foreach (var track in area.Tracks)
                streams.Add(new AudioStream
                {
                    Index = streams.Count,
                    Title = track.Title ?? $"Track {track.Number}",
                    Area = area.Name,
                    TrackNumber = track.Number,
                    Duration = track.DurationSeconds,
                    Channels = area.ChannelCount,
                    SampleRate = area.SampleRate.ToString(CultureInfo.InvariantCulture),
                    BitDepth = "1",
                    CodecName = area.IsDst ? "dst" : "dsd_msbf",
                });
        return streams;
    }

    public Task<SacdTocFacts> GetTocFactsAsync(string isoPath) => Task.Run(() => GetTocFacts(isoPath));

    public static SacdTocFacts GetTocFacts(string isoPath)
    {
        var toc = SacdToc.Read(isoPath);
        return new SacdTocFacts(toc.AlbumArtist ?? toc.DiscArtist, toc.AlbumTitle ?? toc.DiscTitle,
            toc.AlbumCatalogNumber, toc.DiscCatalogNumber, toc.CreationDate, toc.Hybrid);
    }

    /// <summary>A folder of .dsf/.dff files as one album: tags from the first file, one stream per file.</summary>
    public async Task<DsdFolderAnalysis> AnalyzeDsdFolderAsync(string folder) => await AnalyzeDsdFilesAsync(DsdFolder.Files(folder));

    public async Task<DsdFolderAnalysis> AnalyzeDsdFilesAsync(IEnumerable<string> files)
    {
        var result = new DsdFolderAnalysis();
        foreach (var path in files)
        {
            var probe = await _ffmpeg.ProbeAsync(path);
            var s = probe.AudioStreams.FirstOrDefault();
            if (s == null) continue;
            var tags = probe.FormatTags;
            if (result.Streams.Count == 0)
            {
                result.AlbumArtist = tags.GetValueOrDefault("album_artist") ?? tags.GetValueOrDefault("artist");
                result.AlbumTitle = tags.GetValueOrDefault("album");
                result.AlbumYear = tags.GetValueOrDefault("date")?.Split('-')[0];
            }
            s.Index = result.Streams.Count;
            // ffprobe gives a DSF/DFF file's rate as its 1-bit rate / 8 (bytes per channel a second); the stream's is the DSD rate.
            s.SampleRate = (int.Parse(s.SampleRate!, CultureInfo.InvariantCulture) * 8).ToString(CultureInfo.InvariantCulture);
            s.Area = s.Channels <= 2 ? "2CH" : "MCH";
            s.Title = tags.GetValueOrDefault("title") ?? Path.GetFileNameWithoutExtension(path);
            s.TrackNumber = int.TryParse(tags.GetValueOrDefault("track")?.Split('/')[0], out var n) ? n : result.Streams.Count + 1;
            s.SourceM2TSPath = path;
            s.Duration ??= probe.Duration;
            result.Streams.Add(s);
        }
        return result;
    }

    /// <summary>
    /// Extracts one SACD track (or DSD folder file) in the given format. DSF needs plain DSD; DST-coded areas can be
    /// kept as DST in DFF (DSC/DFF) since no DST decoder is at hand. With <paramref name="through"/> (gapless), the area's
    /// sectors from this track to the end of that one are written as one file.
    /// </summary>
    public async Task<ExtractionResult> ExtractTrackAsync(string sourcePath, AudioStream stream, OutputFormat format, string outputPath,
        IProgress<double>? progress, CancellationToken cancellationToken, AudioStream? through = null)
    {
        format = OutputTarget.Effective(format, stream);
        try
        {
            if (!string.IsNullOrEmpty(stream.SourceM2TSPath))
                return await ExtractDsdFileAsync(stream, format, outputPath, progress, cancellationToken);

            var (area, track) = Locate(SacdToc.Read(sourcePath), stream);
            var last = area.Tracks.FirstOrDefault(t => t.Number == through?.TrackNumber) ?? track;
            bool pcm = format is not (OutputFormat.DSF or OutputFormat.DFF or OutputFormat.DSC);
            if (area.IsDst && format != OutputFormat.DFF && format != OutputFormat.DSC)
                return ExtractionResult.Failed("This area is DST coded: extract it as DFF (DST) instead.");
            var target = pcm ? Path.Combine(Path.GetTempPath(), $"sacd_{Guid.NewGuid():N}.dsf") : outputPath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
            await Task.Run(() => WriteTrack(sourcePath, area, track.StartSector, last.StartSector + last.LengthSectors - track.StartSector, target,
                format == OutputFormat.DSF || pcm ? OutputFormat.DSF : OutputFormat.DFF, pcm ? null : progress, cancellationToken), cancellationToken);
            if (!pcm) return ExtractionResult.Ok(outputPath);
            // Progress counts the seconds of every track joined, not the first one's alone.
            try { return await DecodeToPcmAsync(target, stream, format, outputPath, progress, cancellationToken,
                area.Tracks.Where(t => t.Number >= track.Number && t.Number <= last.Number).Sum(t => t.DurationSeconds)); }
            finally { File.Delete(target); }
        }
        catch (OperationCanceledException)
        {
            FFmpegService.TryDelete(outputPath);
            return ExtractionResult.WasCancelled();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
        {
            return ExtractionResult.Failed(ex.Message);
        }
    }

    // The area and track of a disc that a stream names.
    private static (SacdArea Area, SacdTrack Track) Locate(SacdToc toc, AudioStream stream)
    {
        var area = toc.Areas.FirstOrDefault(a => a.Name == stream.Area) ?? throw new InvalidDataException($"No {stream.Area} area on this disc.");
        var track = area.Tracks.FirstOrDefault(t => t.Number == stream.TrackNumber) ?? throw new InvalidDataException($"No track {stream.TrackNumber} in the {area.Name} area.");
        return (area, track);
    }

    /// <summary>
    /// The highest true peak (dBTP) of an area's tracks decoded to PCM as the PCM formats decode them: a disc track
    /// written out to a temporary DSF, a DSD folder's file as it is, each at the rate the settings name (as in
    /// DecodeToPcmAsync). Null when the area is DST coded (nothing here decodes it, so no PCM is made of it) or a track
    /// could not be read.
    /// </summary>
    public async Task<double?> MeasureTruePeakAsync(string sourcePath, IReadOnlyList<AudioStream> tracks, IProgress<double>? progress,
        CancellationToken cancellationToken = default)
    {
        if (tracks.Count == 0 || tracks.Any(s => s.CodecName.Equals("dst", StringComparison.OrdinalIgnoreCase))) return null;
        double total = Math.Max(1e-3, tracks.Sum(s => s.Duration ?? 0)), before = 0, highest = double.NegativeInfinity;
        var rate = SettingsManager.Instance.SacdFlacSampleRate;
        SacdToc? toc = null;
        try
        {
            foreach (var stream in tracks)
            {
                var share = progress == null ? null : new ShareOfProgress(progress, before / total, (stream.Duration ?? 0) / total);
                double? peak;
                if (!string.IsNullOrEmpty(stream.SourceM2TSPath))
                    peak = await _ffmpeg.TruePeakAsync(stream.SourceM2TSPath!, rate, stream.Duration, share, cancellationToken);
                else
                {
                    toc ??= await Task.Run(() => SacdToc.Read(sourcePath), cancellationToken);
                    var (area, track) = Locate(toc, stream);
                    var dsf = Path.Combine(Path.GetTempPath(), $"sacd_{Guid.NewGuid():N}.dsf");
                    try
                    {
                        await Task.Run(() => WriteTrack(sourcePath, area, track.StartSector, track.LengthSectors, dsf, OutputFormat.DSF, null, cancellationToken),
                            cancellationToken);
                        peak = await _ffmpeg.TruePeakAsync(dsf, rate, stream.Duration, share, cancellationToken);
                    }
                    finally { FFmpegService.TryDelete(dsf); }
                }
                if (peak == null) return null;
                highest = Math.Max(highest, peak.Value);
                before += stream.Duration ?? 0;
            }
            return highest;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // One track's part of the progress of a whole area.
    private sealed class ShareOfProgress(IProgress<double> whole, double from, double span) : IProgress<double>
    {
        public void Report(double value) => whole.Report(from + value * span);
    }

    /// <summary>Writes a sector range of an area as DSF (plain DSD only) or DFF (DSD or DST frames).</summary>
    public static void WriteTrack(string isoPath, SacdArea area, uint startSector, uint sectorCount, string outputPath, OutputFormat format,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        using var image = File.OpenRead(isoPath);
        using var output = File.Create(outputPath);
        DsfWriter? dsf = format == OutputFormat.DSF ? new DsfWriter(output, area.ChannelCount, area.SampleRate) : null;
        DffWriter? dff = dsf == null ? new DffWriter(output, area.ChannelCount, area.SampleRate, area.IsDst) : null;
        long done = 0, total = Math.Max(1, sectorCount * (long)SacdToc.SectorSize);
        try
        {
            foreach (var frame in SacdAudioReader.ReadFrames(image, startSector, sectorCount))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A plain DSD frame cut short at the end of the range is dropped rather than written half.
                if (!area.IsDst && frame.Length != area.FrameBytes) continue;
                if (dsf != null) dsf.Write(frame); else dff!.WriteFrame(frame);
                done += frame.Length;
                progress?.Report(Math.Min(1, done / (double)total));
            }
            dsf?.Finish();
            dff?.Finish();
        }
        catch
        {
            output.Dispose();
            FFmpegService.TryDelete(outputPath);
            throw;
        }
    }

    private async Task<ExtractionResult> ExtractDsdFileAsync(AudioStream stream, OutputFormat format, string outputPath,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var source = stream.SourceM2TSPath!;
        var sourceExt = Path.GetExtension(source).ToLowerInvariant();
        if ((format == OutputFormat.DSF && sourceExt == ".dsf") || (format is OutputFormat.DFF or OutputFormat.DSC && sourceExt == ".dff"))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
            await using (var from = File.OpenRead(source))
            await using (var to = File.Create(outputPath))
                await from.CopyToAsync(to, cancellationToken);
            progress?.Report(1);
            return ExtractionResult.Ok(outputPath);
        }
        if (format is OutputFormat.DSF or OutputFormat.DFF or OutputFormat.DSC)
            return ExtractionResult.Failed($"A {sourceExt} file cannot be rewritten as {format} without decoding.");
        return await DecodeToPcmAsync(source, stream, format, outputPath, progress, cancellationToken);
    }

    // DSD to PCM is a conversion, not a copy: 24-bit at the rate the Settings page names (88.2 kHz unless changed).
    private async Task<ExtractionResult> DecodeToPcmAsync(string dsdPath, AudioStream stream, OutputFormat format, string outputPath,
        IProgress<double>? progress, CancellationToken cancellationToken, double? seconds = null)
    {
        var pcm = new AudioStream { CodecName = "pcm_s24le", BitDepth = "24", Channels = stream.Channels, Duration = seconds ?? stream.Duration };
        if (format == OutputFormat.MKA) format = OutputFormat.FLAC;
        var input = new[] { "-i", dsdPath };
        var result = await OutputTarget.ExtractAsync(_ffmpeg, input.Concat(new[] { "-ar", SettingsManager.Instance.SacdFlacSampleRate, "-sample_fmt", "s32" }), "0:a:0", null, null,
            format, pcm, outputPath, progress, cancellationToken);
        // The Settings page's "Add ReplayGain to SACD FLAC files", measured from the file just written.
        if (result.Success && format == OutputFormat.FLAC && SettingsManager.Instance.SacdAddReplayGain)
            await _ffmpeg.AddReplayGainAsync(outputPath, cancellationToken);
        return result;
    }

    /// <summary>
    /// Cuts short slices of an area's tracks to temporary PCM WAV files and hands them to <paramref name="probe"/>:
    /// one slice of <paramref name="sliceSeconds"/> per track at <paramref name="position"/> (0..1) of the track,
    /// tracks in order until <paramref name="maxTotalSeconds"/> are covered. The multichannel area is folded to
    /// stereo when <paramref name="surroundDownmix"/> is set. The files are deleted afterwards.
    /// </summary>
    public async Task<T> WithSACDAreaProbeSlicesAsync<T>(string isoPath, bool surroundDownmix, double maxTotalSeconds, double sliceSeconds,
        double position, Func<IReadOnlyList<SacdProbeSlice>, Task<T>> probe)
    {
        var toc = await Task.Run(() => SacdToc.Read(isoPath));
        var area = toc.Areas.FirstOrDefault(a => surroundDownmix ? a.Name == "MCH" : a.Name == "2CH") ?? toc.Areas.First();
        var slices = new List<SacdProbeSlice>();
        try
        {
            double covered = 0;
            foreach (var track in area.Tracks)
            {
                if (covered >= maxTotalSeconds || area.IsDst) break;
                if (track.DurationSeconds <= 0 || track.LengthSectors == 0) continue;
                double seconds = Math.Min(sliceSeconds, track.DurationSeconds);
                // Plain DSD is constant rate, so time maps linearly onto the track's sectors.
                double perSecond = track.LengthSectors / track.DurationSeconds;
                double from = Math.Clamp(track.DurationSeconds * position - seconds / 2, 0, track.DurationSeconds - seconds);
                uint start = track.StartSector + (uint)(from * perSecond);
                uint count = (uint)Math.Ceiling(seconds * perSecond);
                var dsf = Path.Combine(Path.GetTempPath(), $"sacd_probe_{Guid.NewGuid():N}.dsf");
                var wav = Path.ChangeExtension(dsf, ".wav");
                try
                {
                    WriteTrack(isoPath, area, start, count, dsf, OutputFormat.DSF, null, default);
                    var args = new List<string> { "-i", dsf, "-map", "0:a:0" };
                    if (area.ChannelCount > 2 && surroundDownmix) args.AddRange(new[] { "-ac", "2" });
                    args.AddRange(new[] { "-ar", "176400", "-c:a", "pcm_s24le", wav });
                    var run = await _ffmpeg.RunFFmpegAsync(args, wav, null, null, default);
                    if (run.ExitCode == 0) slices.Add(new SacdProbeSlice(track.Number, wav, seconds));
                }
                finally { FFmpegService.TryDelete(dsf); }
                covered += seconds;
            }
            return await probe(slices);
        }
        finally
        {
            foreach (var s in slices) FFmpegService.TryDelete(s.WavPath);
        }
    }
}

public sealed record SacdTocFacts(string? Artist, string? Title, string? CatalogNumber, string? DiscCatalogNumber, string? CreationDate, bool Hybrid);

/// <summary>A decoded slice of one SACD track, as a temporary WAV file.</summary>
public sealed record SacdProbeSlice(int TrackNumber, string WavPath, double Seconds);

public sealed class DsdFolderAnalysis
{
    public string? AlbumArtist { get; set; }
    public string? AlbumTitle { get; set; }
    public string? AlbumYear { get; set; }
    public List<AudioStream> Streams { get; } = new();
}
