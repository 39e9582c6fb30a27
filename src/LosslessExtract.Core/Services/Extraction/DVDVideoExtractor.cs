using System.Globalization;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Parsers;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Disc.Media;

namespace LosslessExtract.Core.Services.Extraction;

/// <summary>
/// DVD-Video (VIDEO_TS): titles, their audio streams and chapters from the IFOs; extraction feeds the chapter's
/// sectors of the title VOBs to ffmpeg as a program stream and keeps the chosen audio substream.
/// </summary>
public class DVDVideoExtractor
{
    private readonly FFmpegService _ffmpeg;
    private readonly IsoMountService _isoMount;

    public DVDVideoExtractor(FFmpegService ffmpeg, IsoMountService isoMount)
    {
        _ffmpeg = ffmpeg;
        _isoMount = isoMount;
    }

    /// <summary>Drive the last analysed image was mounted on; null for folders.</summary>
    public string? MountPoint { get; private set; }

    /// <summary>Chapters of each title of the last analysed disc, keyed by title number.</summary>
    public Dictionary<int, List<ChapterInfo>> ParsedTitleChapters { get; private set; } = new();

    public async Task<List<AudioStream>> AnalyzeAsync(string sourcePath)
    {
        MountPoint = await _isoMount.MountIfImageAsync(sourcePath);
        var (streams, chapters) = Analyze(DiscAnalyzer.StructureFolder(MountPoint ?? sourcePath, "VIDEO_TS"));
        ParsedTitleChapters = chapters;
        return streams;
    }

    /// <summary>One stream per audio stream of each title; titles without audio or shorter than a second are left out.</summary>
    public static (List<AudioStream> Streams, Dictionary<int, List<ChapterInfo>> Chapters) Analyze(string videoTsFolder)
    {
        var streams = new List<AudioStream>();
        var chapters = new Dictionary<int, List<ChapterInfo>>();
        foreach (var title in DVDIFOParser.ParseVideoTs(videoTsFolder))
        {
            if (title.Audio.Count == 0 || title.Duration < 1) continue;
            chapters[title.TitleNumber] = title.Chapters.Select((c, i) => new ChapterInfo
            {
                Index = i,
                ChapterNumber = c.ChapterNumber,
                Title = $"Chapter {c.ChapterNumber}",
                StartTime = c.StartTime,
                EndTime = c.EndTime,
                FirstSector = c.FirstSector,
                LastSector = c.LastSector,
            }).ToList();
            foreach (var a in title.Audio)
                streams.Add(new AudioStream
                {
                    Index = streams.Count,
                    Title = $"Title {title.TitleNumber}" + (a.Language != null ? $" ({a.Language})" : ""),
                    TitleNumber = title.TitleNumber,
                    TitlesetNumber = title.TitlesetNumber,
                    TitleStreamKey = $"title_{title.TitleNumber}_0x{a.StreamId:x2}",
                    Duration = title.Duration,
                    Channels = a.Channels,
                    SampleRate = a.SampleRate.ToString(CultureInfo.InvariantCulture),
                    BitDepth = a.BitDepth > 0 ? a.BitDepth.ToString(CultureInfo.InvariantCulture) : null,
                    CodecName = a.Codec,
                });
        }
        return (streams, chapters);
    }

    /// <summary>Extracts a stream over the given chapters (in order) of its title.</summary>
    public async Task<ExtractionResult> ExtractAsync(string sourcePath, AudioStream stream, IReadOnlyList<ChapterInfo> chapters, OutputFormat format,
        string outputPath, IProgress<double>? progress, CancellationToken cancellationToken, double? maxSeconds = null)
    {
        var videoTs = DiscAnalyzer.StructureFolder(await _isoMount.MountIfImageAsync(sourcePath) ?? sourcePath, "VIDEO_TS");
        var vobs = SectorFiles.TitlesetFiles(videoTs, "VTS", stream.TitlesetNumber ?? 0, "VOB");
        if (vobs.Count == 0) return ExtractionResult.Failed($"No title VOBs for titleset {stream.TitlesetNumber}.");
        var ranges = SectorFiles.Ranges(vobs);
        var spans = chapters.Select(c => ((long)c.FirstSector, (long)c.LastSector)).ToList();
        var duration = maxSeconds ?? chapters.Sum(c => c.EndTime - c.StartTime);
        return await OutputTarget.ExtractAsync(_ffmpeg, new[] { "-f", "mpeg", "-i", "pipe:0" }, $"0:i:{StreamId(stream)}", null, duration,
            format, stream, outputPath, progress, cancellationToken,
            (stdin, ct) => SectorFiles.CopyAsync(spans, ranges, stdin, ct));
    }

    /// <summary>A short WAV of a stream from the start of a chapter, for checks on the decoded audio.</summary>
    public Task<ExtractionResult> ExtractSnippetAsync(string sourcePath, AudioStream stream, ChapterInfo chapter, int seconds, string wavPath) =>
        ExtractAsync(sourcePath, stream, new[] { chapter }, OutputFormat.WAV, wavPath, null, default, seconds);

    // The substream id was kept in the stream's key ("title_3_0x80").
    private static string StreamId(AudioStream stream) => stream.TitleStreamKey?.Split('_').LastOrDefault() ?? "0x80";
}
