using LosslessExtract.Core.Models;
using LosslessExtract.Services;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Preview;
using LosslessExtract.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace LosslessExtract.Views;

public sealed partial class MainView : UserControl, IVideoFrameSink
{
    private void OnExtractClick(object sender, RoutedEventArgs e)
    {
        _ = ViewModel.StartExtractionAsync(this.XamlRoot);
    }

    /// <summary>
    /// Diagnostic: what did the audio format-stream scan resolve for this
    /// disc? Written through the same localized log path as every other
    /// user-facing log message.
    /// </summary>
    private void LogAudioStreamResolution(ExtractionResult result, MediaFile mediaFile)
    {
        // Suffix lengths include the leading separator: 5 strips a four-letter folder such as
        // "\BDMV", and 9 strips "\VIDEO_TS", so the log names the disc root.
        var discDirSuffix = 5;
        if (mediaFile.SourcePath.EndsWith("\\VIDEO_TS", StringComparison.OrdinalIgnoreCase))
            discDirSuffix = 9;

        // A null or empty per-title mix is logged with the localized "none" text instead of a
        // blank field.
        Log(AppText.Get("Main.AudioStreamResolveLog",
            mediaFile.SourcePath[0..^discDirSuffix],
            result.CurrentAudioStreamValue,
            result.TrackMappingSource,
            string.IsNullOrEmpty(result.PerTitleAudioMix) ? AppText.Get("Disc.NoPerTitleMix") : result.PerTitleAudioMix));
    }
}
