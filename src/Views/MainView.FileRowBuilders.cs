using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Preview;
using Microsoft.UI.Text;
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

    private TextBlock CreateFileSizeText()
    {
        var text = new TextBlock();
        text.SetBinding(TextBlock.TextProperty, CreateRowBinding(nameof(MediaFile.FileSizeString)));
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

    /// <summary>
    /// True-peak pill of an SACD area; <paramref name="readoutPath"/> is
    /// TruePeakReadout2CH or TruePeakReadout6CH.
    /// </summary>
    private Border CreateTruePeakPill(string readoutPath)
    {
        var pill = new Border();
        // PillBackground and PillForeground hold hex strings, so both go through
        // HexToBrushConverter before reaching a brush property.
        pill.SetBinding(Border.BackgroundProperty, CreateRowBinding($"{readoutPath}.{nameof(SacdTruePeakReadout.PillBackground)}", "HexToBrushConverter"));
        pill.SetBinding(ToolTipService.ToolTipProperty, CreateRowBinding($"{readoutPath}.{nameof(SacdTruePeakReadout.PillToolTip)}"));
        return pill;
    }

    private TextBlock CreateTruePeakPillText(string readoutPath)
    {
        var text = new TextBlock();
        text.SetBinding(TextBlock.TextProperty, CreateRowBinding($"{readoutPath}.{nameof(SacdTruePeakReadout.PillText)}"));
        text.SetBinding(TextBlock.ForegroundProperty, CreateRowBinding($"{readoutPath}.{nameof(SacdTruePeakReadout.PillForeground)}", "HexToBrushConverter"));
        return text;
    }

    private TextBlock CreateSelectedExtractableCountText()
    {
        var text = new TextBlock();
        // Selected and total extractable counts are separate text blocks so they can sit side by side
        // on one line.
        BindingOperations.SetBinding(text, TextBlock.TextProperty, CreateRowBinding(nameof(MediaFile.SelectedExtractableCount)));
        return text;
    }

    private TextBlock CreateTotalExtractableCountText()
    {
        var text = new TextBlock();
        BindingOperations.SetBinding(text, TextBlock.TextProperty, CreateRowBinding(nameof(MediaFile.TotalExtractableCount)));
        return text;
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

    /// <summary>
    /// A source row comes up: the builders above make their parts and put them in the row's host panels, and
    /// DiscItemTemplateBindings binds the parts the template names after its properties. All of them bind to the
    /// row's MediaFile through its data context, so they follow it.
    /// </summary>
    private void FileRow_Loaded(object sender, RoutedEventArgs e)
    {
        var row = (FrameworkElement)sender;
        Panel Host(string name) => (Panel)row.FindName(name);
        var info = Host("RowInfoHost");
        // A row loaded again (moved in the list) keeps the parts it has.
        if (info.Children.Count > 0) return;

        var title = Host("RowTitleHost");
        var name = CreateDisplayNameText();
        name.FontWeight = FontWeights.SemiBold;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.SetBinding(ToolTipService.ToolTipProperty, CreateRowBinding(nameof(MediaFile.FilePath)));
        title.Children.Insert(0, name);
        var accurateRip = CreateAccurateRipBadge();
        accurateRip.Child = new TextBlock { Text = "AccurateRip", FontSize = 10, FontWeight = FontWeights.Bold };
        title.Children.Add(accurateRip);

        info.Children.Add(CreateFileExtensionText());
        info.Children.Add(CreateFileSizeText());
        var of = CreateSelectionCountText();
        of.Text = "of";
        var selected = CreateSelectedExtractableCountText();
        var total = CreateTotalExtractableCountText();
        // The figures take the colour of the "of" between them, which follows whether anything is selected.
        foreach (var figure in new[] { selected, total })
            figure.SetBinding(TextBlock.ForegroundProperty, new Binding { Source = of, Path = new PropertyPath(nameof(TextBlock.Foreground)) });
        info.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, Children = { selected, of, total } });

        Host("RowErrorHost").Children.Add(CreateAnalysisErrorText());

        // Saved tags open the tag search for this source, where they show.
        var tags = CreateSavedAlbumTagsButton();
        tags.Content = "\uE8EC";
        tags.SetBinding(TagProperty, new Binding());
        tags.Click += AiMetadataSearchFromContextMenu_Click;
        ToolTipService.SetToolTip(tags, "Tags saved for this disc");
        var artwork = CreateSavedArtworkBorder();
        artwork.CornerRadius = new CornerRadius(3);
        var image = CreateSavedArtworkImage();
        image.Width = image.Height = 24;
        artwork.Child = image;
        ToolTipService.SetToolTip(artwork, "Artwork saved for this disc");
        Host("RowSavedHost").Children.Add(tags);
        Host("RowSavedHost").Children.Add(artwork);

        foreach (var (host, readout) in new[] { ("TruePeakPill2ChHost", nameof(MediaFile.TruePeakReadout2CH)), ("TruePeakPill6ChHost", nameof(MediaFile.TruePeakReadout6CH)) })
        {
            var pill = CreateTruePeakPill(readout);
            pill.Padding = new Thickness(6, 1, 6, 1);
            pill.CornerRadius = new CornerRadius(8);
            var text = CreateTruePeakPillText(readout);
            text.FontSize = 11;
            text.FontWeight = FontWeights.SemiBold;
            pill.Child = text;
            Host(host).Children.Add(pill);
        }

        var gapless = CreateGaplessCheckBox();
        gapless.Content = "Gapless";
        gapless.MinWidth = 0;
        Host("GaplessPanel").Children.Add(gapless);

        // The template names its parts after the binder's properties; the gapless box has no name in it.
        var bindings = new DiscItemTemplateBindings(this) { GaplessToggle = gapless };
        foreach (var part in typeof(DiscItemTemplateBindings).GetProperties())
        {
            if (row.FindName(part.Name) is { } element && part.PropertyType.IsInstanceOfType(element))
                part.SetValue(bindings, element);
        }
        bindings.Apply();
    }

    private async void BackupButton_Click(object sender, RoutedEventArgs e)
    {
        // As with a row's eject button, nothing starts while an extraction or backup runs.
        if (sender is Button { Tag: MediaFile file } && ViewModel is { IsExtracting: false, IsBackingUp: false } viewModel)
            await viewModel.BackUpDiscAsync(file);
    }
}
