using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Preview;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using System.IO;
using WinRT.Interop;
using Windows.Foundation;

namespace LosslessExtract.Views;

/// <summary>
/// Main application view containing the media file list with its expandable disc,
/// stream and true-peak details.
/// </summary>
public sealed partial class MainView : UserControl, IVideoFrameSink
{
    /// <summary>
    /// Finds a converter in the view's resources, falling back to the application resources.
    /// </summary>
    private IValueConverter FindConverter(string key)
    {
        // Resources declared on this view win over application-level ones with the same key; only
        // when the view lacks the key is the application dictionary consulted.
        if (Resources.TryGetValue(key, out object converter))
        {
            return (IValueConverter)converter;
        }

        // The indexer on the application resources is used rather than TryGetValue, so a key
        // missing from both dictionaries fails here instead of silently leaving the binding
        // unconverted.
        return (IValueConverter)Application.Current.Resources[key];
    }

    /// <summary>
    /// Creates a binding against the media file row's data context.
    /// </summary>
    private Binding CreateRowBinding(string path, string converterKey = null, object fallbackValue = null, BindingMode mode = BindingMode.OneWay)
    {
        var binding = new Binding
        {
            Path = new PropertyPath(path),
            Mode = mode
        };

        // Null means no converter, so callers that need the raw value simply omit the key.
        if (converterKey != null)
        {
            binding.Converter = FindConverter(converterKey);
        }

        // A null fallback is skipped rather than assigned, so a null fallback can never be
        // requested through this helper; callers pass an empty string when text should blank out.
        if (fallbackValue != null)
        {
            binding.FallbackValue = fallbackValue;
        }

        return binding;
    }

    private CheckBox CreateGaplessCheckBox()
    {
        var checkBox = new CheckBox();
        // TwoWay so ticking the box writes ExtractAsGapless back to the view model; every other
        // binding in this view only reads.
        var binding = CreateRowBinding(nameof(ViewModel.ExtractAsGapless), mode: BindingMode.TwoWay);
        // Gapless is one choice for the whole extraction, so the source is the view model, not the row.
        binding.Source = ViewModel;
        checkBox.SetBinding(ToggleButton.IsCheckedProperty, binding);
        return checkBox;
    }

    private TextBlock CreateCdArtistText()
    {
        var text = new TextBlock();
        text.SetBinding(TextBlock.TextProperty, CreateRowBinding(nameof(MediaFile.CdArtist), fallbackValue: ""));
        return text;
    }

    private TextBlock CreateCdAlbumTitleText()
    {
        var text = new TextBlock();
        text.SetBinding(TextBlock.TextProperty, CreateRowBinding(nameof(MediaFile.CdAlbumTitle), fallbackValue: ""));
        return text;
    }

    /// <summary>
    /// Codec label of an SACD area's first stream; <paramref name="streamPath"/> is
    /// FirstStream2CH or FirstStream6CH.
    /// </summary>
    private TextBlock CreateAreaCodecText(string streamPath)
    {
        var text = new TextBlock();
        // The fallback shows when the path cannot resolve, for example when the area has no first
        // stream, so the cell reads DSD instead of staying empty.
        text.SetBinding(TextBlock.TextProperty, CreateRowBinding($"{streamPath}.{nameof(AudioStream.DisplayCodecNameWithRate)}", fallbackValue: "DSD"));
        return text;
    }

    private TextBlock CreateAreaSampleRateRun(string streamPath)
    {
        var run = new TextBlock();
        // A WinUI Run has no bindable Text, so the rate is a TextBlock of its own; the binding goes
        // through BindingOperations, as in the other count helpers.
        BindingOperations.SetBinding(run, TextBlock.TextProperty, CreateRowBinding($"{streamPath}.{nameof(AudioStream.FormattedSampleRate)}", fallbackValue: ""));
        return run;
    }

    private TextBlock CreateAnalysisErrorText()
    {
        var text = new TextBlock();
        text.SetBinding(TextBlock.TextProperty, CreateRowBinding(nameof(MediaFile.AnalysisError)));
        // The same property drives both the text and its visibility, so the block collapses while
        // AnalysisError is null and appears once an error is set.
        text.SetBinding(UIElement.VisibilityProperty, CreateRowBinding(nameof(MediaFile.AnalysisError), "NullToVisibilityConverter"));
        return text;
    }

    private TextBlock CreateFileExtensionText()
    {
        var text = new TextBlock();
        text.SetBinding(TextBlock.TextProperty, CreateRowBinding(nameof(MediaFile.FileExtension)));
        return text;
    }

    private TextBlock CreateSelectionCountText()
    {
        var text = new TextBlock();
        // Only the foreground is bound here; the colour follows whether the row has any selected
        // items.
        text.SetBinding(TextBlock.ForegroundProperty, CreateRowBinding(nameof(MediaFile.HasSelectedItems), "SelectedToColorConverter"));
        return text;
    }

    private Border CreateAccurateRipBadge()
    {
        var badge = new Border();
        badge.SetBinding(UIElement.VisibilityProperty, CreateRowBinding(nameof(MediaFile.ShowsAccurateRipBadge), "BoolToVisibilityConverter"));
        badge.SetBinding(ToolTipService.ToolTipProperty, CreateRowBinding(nameof(MediaFile.AccurateRipToolTip)));
        return badge;
    }

    private TextBlock CreateSelectedExtractableCountRun()
    {
        var run = new TextBlock();
        // Selected and total extractable counts are separate text blocks so they can sit side by side
        // on one line.
        BindingOperations.SetBinding(run, TextBlock.TextProperty, CreateRowBinding(nameof(MediaFile.SelectedExtractableCount)));
        return run;
    }

    private TextBlock CreateTotalExtractableCountRun()
    {
        var run = new TextBlock();
        BindingOperations.SetBinding(run, TextBlock.TextProperty, CreateRowBinding(nameof(MediaFile.TotalExtractableCount)));
        return run;
    }

    private TextBlock CreateDisplayNameText()
    {
        var text = new TextBlock();
        text.SetBinding(TextBlock.TextProperty, CreateRowBinding(nameof(MediaFile.DisplayName)));
        return text;
    }

    private Button CreateSavedAlbumTagsButton()
    {
        var button = new Button();
        button.SetBinding(UIElement.VisibilityProperty, CreateRowBinding(nameof(MediaFile.HasSavedAlbumTags), "BoolToVisibilityConverter"));
        return button;
    }

    private Border CreateSavedArtworkBorder()
    {
        var border = new Border();
        border.SetBinding(UIElement.VisibilityProperty, CreateRowBinding(nameof(MediaFile.HasSavedArtwork), "BoolToVisibilityConverter"));
        return border;
    }

    private Image CreateSavedArtworkImage()
    {
        var image = new Image();
        // The artwork is stored as raw bytes on the row and converted to an image source only at
        // binding time.
        image.SetBinding(Image.SourceProperty, CreateRowBinding(nameof(MediaFile.SavedArtworkBytes), "ByteArrayToImageConverter"));
        return image;
    }
}
