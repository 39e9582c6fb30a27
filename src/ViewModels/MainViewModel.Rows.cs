using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Shared;

namespace LosslessExtract.ViewModels;

public partial class MainViewModel
{
    // Every row carries the one gapless choice, so its gapless controls follow it.
    partial void OnExtractAsGaplessChanged(bool value)
    {
        foreach (var file in Files) file.GaplessChosen = value;
    }

    /// <summary>
    /// A DVD title stream's row: reads the first half minute of the stream as extraction reads it (coded audio kept as
    /// it is, in MKA; PCM as WAV) for the row's bit rate and level bars. The read waits its turn in the shared probe
    /// queue, so the disc is read by one probe at a time.
    /// </summary>
    public async Task ProbeTitleStreamAsync(TitleStreamDisplayItem item)
    {
        var (file, stream) = (item.ParentFile, item.Stream);
        if (item.Sketch != null || file.IsEncrypted || stream.TitleNumber is not int title
            || !file.TitleChapters.TryGetValue(title, out var chapters) || chapters.Count == 0) return;
        var source = !string.IsNullOrEmpty(file.MountPoint) ? file.MountPoint! : file.FilePath;
        var format = stream.CodecName.StartsWith("pcm", StringComparison.OrdinalIgnoreCase) ? OutputFormat.WAV : OutputFormat.MKA;
        var snippet = Path.Combine(Path.GetTempPath(), $"stream_probe_{Guid.NewGuid():N}{OutputTarget.Extension(format)}");
        var sketch = await UpsampledProbeService.Shared.QueuedAsync(async () =>
        {
            try
            {
                var read = file.IsAudioTS
                    ? await _dvdAudioExtractor.ExtractAsync(source, stream, chapters.Select(IfoChapter).ToList(), format, snippet, null, default, 30)
                    : await _dvdVideoExtractor.ExtractAsync(source, stream, chapters, format, snippet, null, default, 30);
                return read.Success ? await _ffmpegService.SketchAsync(snippet, 22) : null;
            }
            finally { try { File.Delete(snippet); } catch (IOException) { } }
        });
        OnUiThread(() => item.Sketch = sketch);
    }

    /// <summary>The row's backup button: copies this disc's folders beside its audio now, behind the
    /// same licence check as extraction.</summary>
    public async Task BackUpDiscAsync(MediaFile file)
    {
        if (!await CheckLicensedOrAlertAsync())
            return;
        if (string.IsNullOrEmpty(OutputDirectory))
        {
            AppendLog("❌ Error: No output directory selected. Please select an output folder first.\n");
            return;
        }
        await BackUpExtractedDiscsAsync(file);
    }
}
