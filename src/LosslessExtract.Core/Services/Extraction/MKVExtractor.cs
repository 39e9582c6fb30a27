using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Core;

namespace LosslessExtract.Core.Services.Extraction;

/// <summary>Matroska (and other single files ffmpeg reads): audio streams, chapters, and extraction of a stream or chapter.</summary>
public class MKVExtractor
{
    private readonly FFmpegService _ffmpeg;

    public MKVExtractor(FFmpegService ffmpeg) => _ffmpeg = ffmpeg;

    /// <summary>Chapters of the last file analysed.</summary>
    public List<ChapterInfo> ParsedChapters { get; private set; } = new();

    public async Task<List<AudioStream>> AnalyzeAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var probe = await _ffmpeg.ProbeAsync(filePath, cancellationToken);
        ParsedChapters = probe.Chapters;
        return probe.AudioStreams;
    }

    /// <summary>Extracts an audio stream, whole or the span of one chapter.</summary>
    public Task<ExtractionResult> ExtractAsync(string filePath, AudioStream stream, ChapterInfo? chapter, OutputFormat format,
        string outputPath, IProgress<double>? progress, CancellationToken cancellationToken) =>
        OutputTarget.ExtractAsync(_ffmpeg, new[] { "-i", filePath }, $"0:a:{stream.Index}",
            chapter?.StartTime, chapter != null ? chapter.EndTime - chapter.StartTime : null,
            format, stream, outputPath, progress, cancellationToken);
}
