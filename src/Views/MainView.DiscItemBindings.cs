/*
 * Passes decoded DVD-Video frames on to subscribers of DvdFrameReady, then hands each frame's BGRA
 * buffer and size to OnFrameReady. It also sets up the disc item template's data bindings in code.
 * The nested binder holds references to the template's elements and a converter owner. Apply then
 * binds each assigned element to a property path on that element's own data context. Callers must
 * assign the element properties before calling Apply, because Apply reads each one once and skips
 * any left null.
 */
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Preview;
using LosslessExtract.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Input;
using Windows.UI.WindowManagement;
using WinRT.Interop;

namespace LosslessExtract.Views;

public sealed partial class MainView : UserControl, IVideoFrameSink
{
    /// <summary>Raised for each decoded DVD-Video frame.</summary>
    public event EventHandler<DvdFrame>? DvdFrameReady;

    // Forwards decoded frames to the <see cref="DvdFrameReady"/> event and to the plate.
    private void Enqueue(DvdFrame frame) { DvdFrameReady?.Invoke(this, frame); OnFrameReady(frame.Bgra, frame.Width, frame.Height); }
    private void Enqueue(DvdSubtitleBitmap cue) { }

    /// <summary>Bindings of the disc item template, applied to its elements against the item's data context.</summary>
    private sealed class DiscItemTemplateBindings
    {
        /// <summary>
        /// These are resource keys, not type names. FindConverter looks them up first in the
        /// owner's resources and then in the application's, so each key must match a converter
        /// registered under the same name in one of those two dictionaries.
        /// </summary>
        private const string BoolToVisibility = "BoolToVisibilityConverter";
        private const string InverseBoolToVisibility = "InverseBoolToVisibilityConverter";
        private const string BoolToOpacity = "BoolToOpacityConverter";
        private const string InverseBool = "InverseBoolConverter";
        private const string HexToBrush = "HexToBrushConverter";
        private const string NullToVisibility = "NullToVisibilityConverter";
        private const string BoolToChevronGlyph = "BoolToChevronGlyphConverter";

        /// <summary>
        /// Only used as the first place to look up converters. It is not a binding target, and no
        /// binding here gives it as a source.
        /// </summary>
        private readonly FrameworkElement owner;

        public DiscItemTemplateBindings(FrameworkElement owner)
        {
            this.owner = owner;
        }

        // True peak readouts
        public UIElement? TruePeak2ChPanel { get; set; }
        public UIElement? TruePeak6ChPanel { get; set; }
        public TextBlock? TruePeak6ChAreaText { get; set; }
        public RangeBase? TruePeak6ChProgress { get; set; }
        public TextBlock? TruePeak6ChScanText { get; set; }
        public UIElement? TruePeak6ChGlyph { get; set; }
        public UIElement? TruePeak6ChWarning { get; set; }
        public TextBlock? TruePeak6ChSummaryText { get; set; }
        public UIElement? TruePeak6ChDoneIndicator { get; set; }
        public TextBlock? TruePeak2ChAreaText { get; set; }
        public RangeBase? TruePeak2ChProgress { get; set; }
        public TextBlock? TruePeak2ChScanText { get; set; }
        public UIElement? TruePeak2ChGlyph { get; set; }
        public UIElement? TruePeak2ChWarning { get; set; }
        public TextBlock? TruePeak2ChSummaryText { get; set; }
        public UIElement? TruePeak2ChDoneIndicator { get; set; }

        // Disc menu, gapless and backup controls
        public RadioButton? PrimaryModeRadio { get; set; }
        public RadioButton? SecondaryModeRadio { get; set; }
        public UIElement? DiscMenuButton { get; set; }
        public UIElement? DiscMenuOffIndicator { get; set; }
        public UIElement? DiscMenuOnIndicator { get; set; }
        public UIElement? GaplessPanel { get; set; }
        public UIElement? GaplessOptions { get; set; }
        public UIElement? GaplessIndicator { get; set; }
        public UIElement? BackupButton { get; set; }
        /// <summary>
        /// These three are bound as a pair of opposites: GaplessDependentControl is enabled when
        /// IsGapless is true, and both NonGapless controls are enabled when it is false. So when
        /// all are assigned, only one side is usable at a time.
        /// </summary>
        public Control? GaplessDependentControl { get; set; }
        public ToggleButton? GaplessToggle { get; set; }
        public Control? NonGaplessControl1 { get; set; }
        public Control? NonGaplessControl2 { get; set; }

        // Lists and formats
        public ItemsRepeater? StreamList { get; set; }
        public ItemsRepeater? CdTrackList { get; set; }
        public Selector? CdFormatSelector { get; set; }
        public Selector? MultichannelFormatSelector { get; set; }
        public Selector? StereoFormatSelector { get; set; }

        // CD details
        public TextBlock? CdArtistText { get; set; }
        public UIElement? CdArtistSeparator { get; set; }
        public TextBlock? CdAlbumTitleText { get; set; }
        public UIElement? HdcdBadge { get; set; }
        public ItemsRepeater? TitleList { get; set; }

        // SACD areas
        public UIElement? StereoAreaPanel { get; set; }
        public UIElement? MultichannelAreaPanel { get; set; }
        public ItemsRepeater? MultichannelTrackList { get; set; }
        public TextBlock? MultichannelAreaLabelText { get; set; }
        public TextBlock? MultichannelCodecText { get; set; }
        public UIElement? MultichannelUpsampledBadge { get; set; }
        public TextBlock? MultichannelSampleRateRun { get; set; }
        public FontIcon? MultichannelChevron { get; set; }
        public ItemsRepeater? StereoTrackList { get; set; }
        public TextBlock? StereoCodecText { get; set; }
        public UIElement? StereoUpsampledBadge { get; set; }
        public TextBlock? StereoSampleRateRun { get; set; }
        public FontIcon? StereoChevron { get; set; }

        // Status
        public UIElement? AudioTsBadge { get; set; }
        public Image? FileIcon { get; set; }
        public UIElement? CompletionCheckmark { get; set; }
        public ProgressRing? BusyRing { get; set; }
        public UIElement? EjectButton { get; set; }

        /// <summary>
        /// Every binding is one-way unless stated otherwise, so the elements follow the data
        /// context and never write back. Calling Apply again sets each binding anew on the same
        /// property, replacing the previous one rather than adding a second.
        /// </summary>
        public void Apply()
        {
            // The whole 2CH and 6CH panels show or hide on their readout's IsVisible. The bindings
            // below then choose which parts inside a visible panel appear.
            Bind(TruePeak2ChPanel, UIElement.VisibilityProperty, "TruePeakReadout2CH.IsVisible", BoolToVisibility);
            Bind(TruePeak6ChPanel, UIElement.VisibilityProperty, "TruePeakReadout6CH.IsVisible", BoolToVisibility);

            // The area name is shown only when HasTwoTruePeakReadouts is true. With a single
            // readout the label stays hidden, since there is no second area to tell apart.
            Bind(TruePeak6ChAreaText, TextBlock.TextProperty, "TruePeakReadout6CH.Area");
            Bind(TruePeak6ChAreaText, UIElement.VisibilityProperty, "HasTwoTruePeakReadouts", BoolToVisibility);
            // No converter is used, so Fraction goes in as-is and must fit the Minimum to Maximum
            // range the template gives this control.
            Bind(TruePeak6ChProgress, RangeBase.ValueProperty, "TruePeakReadout6CH.Fraction");
            // The progress bar and scan text appear while IsScanning is true. The summary and done
            // indicator below appear on IsDone instead, so the scanning and finished parts switch
            // on separate flags.
            Bind(TruePeak6ChProgress, UIElement.VisibilityProperty, "TruePeakReadout6CH.IsScanning", BoolToVisibility);
            Bind(TruePeak6ChScanText, TextBlock.TextProperty, "TruePeakReadout6CH.ScanText");
            Bind(TruePeak6ChScanText, UIElement.VisibilityProperty, "TruePeakReadout6CH.IsScanning", BoolToVisibility);
            Bind(TruePeak6ChGlyph, UIElement.VisibilityProperty, "TruePeakReadout6CH.ShowsGlyph", BoolToVisibility);
            Bind(TruePeak6ChWarning, UIElement.VisibilityProperty, "TruePeakReadout6CH.ShowsWarning", BoolToVisibility);
            Bind(TruePeak6ChSummaryText, TextBlock.TextProperty, "TruePeakReadout6CH.Summary");
            // SummaryForeground is a hex colour string that HexToBrush turns into a brush. This
            // lets the summary colour change with the readout's result.
            Bind(TruePeak6ChSummaryText, TextBlock.ForegroundProperty, "TruePeakReadout6CH.SummaryForeground", HexToBrush);
            Bind(TruePeak6ChSummaryText, UIElement.VisibilityProperty, "TruePeakReadout6CH.IsDone", BoolToVisibility);
            Bind(TruePeak6ChDoneIndicator, UIElement.VisibilityProperty, "TruePeakReadout6CH.IsDone", BoolToVisibility);

            // These mirror the 6CH block property for property, so a change to one readout's
            // bindings usually needs the same change in the other.
            Bind(TruePeak2ChAreaText, TextBlock.TextProperty, "TruePeakReadout2CH.Area");
            Bind(TruePeak2ChAreaText, UIElement.VisibilityProperty, "HasTwoTruePeakReadouts", BoolToVisibility);
            Bind(TruePeak2ChProgress, RangeBase.ValueProperty, "TruePeakReadout2CH.Fraction");
            Bind(TruePeak2ChProgress, UIElement.VisibilityProperty, "TruePeakReadout2CH.IsScanning", BoolToVisibility);
            Bind(TruePeak2ChScanText, TextBlock.TextProperty, "TruePeakReadout2CH.ScanText");
            Bind(TruePeak2ChScanText, UIElement.VisibilityProperty, "TruePeakReadout2CH.IsScanning", BoolToVisibility);
            Bind(TruePeak2ChGlyph, UIElement.VisibilityProperty, "TruePeakReadout2CH.ShowsGlyph", BoolToVisibility);
            Bind(TruePeak2ChWarning, UIElement.VisibilityProperty, "TruePeakReadout2CH.ShowsWarning", BoolToVisibility);
            Bind(TruePeak2ChSummaryText, TextBlock.TextProperty, "TruePeakReadout2CH.Summary");
            Bind(TruePeak2ChSummaryText, TextBlock.ForegroundProperty, "TruePeakReadout2CH.SummaryForeground", HexToBrush);
            Bind(TruePeak2ChSummaryText, UIElement.VisibilityProperty, "TruePeakReadout2CH.IsDone", BoolToVisibility);
            Bind(TruePeak2ChDoneIndicator, UIElement.VisibilityProperty, "TruePeakReadout2CH.IsDone", BoolToVisibility);

            // Each item's radio pair gets a group name equal to the item's Name. Radios in
            // different items then stay separate instead of unchecking one another, while two
            // items with the same Name would share a group. OneTime means a later change to Name
            // is not followed.
            Bind(PrimaryModeRadio, RadioButton.GroupNameProperty, "Name", mode: BindingMode.OneTime);
            Bind(SecondaryModeRadio, RadioButton.GroupNameProperty, "Name", mode: BindingMode.OneTime);

            // The off and on indicators read the same flag through opposite converters, so only
            // one of them is visible at a time.
            Bind(DiscMenuButton, UIElement.VisibilityProperty, "ShowsDiscMenuButton", BoolToVisibility);
            Bind(DiscMenuOffIndicator, UIElement.VisibilityProperty, "IsDiscMenuUp", InverseBoolToVisibility);
            Bind(DiscMenuOnIndicator, UIElement.VisibilityProperty, "IsDiscMenuUp", BoolToVisibility);

            // When gapless is not possible, the panel is only dimmed through opacity and stays in
            // the layout. The toggle itself is disabled through IsEnabled.
            Bind(GaplessPanel, UIElement.OpacityProperty, "CanGapless", BoolToOpacity);
            Bind(GaplessToggle, Control.IsEnabledProperty, "CanGapless");
            Bind(GaplessOptions, UIElement.OpacityProperty, "IsGapless", BoolToOpacity);
            Bind(GaplessIndicator, UIElement.VisibilityProperty, "IsGapless", BoolToVisibility);
            Bind(GaplessDependentControl, Control.IsEnabledProperty, "IsGapless");
            // The toggle's check is the view model's ExtractAsGapless, bound both ways by
            // CreateGaplessCheckBox; binding it to the row's IsGapless here would replace that.
            Bind(NonGaplessControl1, Control.IsEnabledProperty, "IsGapless", InverseBool);
            Bind(NonGaplessControl2, Control.IsEnabledProperty, "IsGapless", InverseBool);
            Bind(BackupButton, UIElement.VisibilityProperty, "ShowsBackupButton", BoolToVisibility);

            // Each list takes its collection straight from the item. Whether rows update in place
            // depends on what kind of collection the item provides.
            Bind(StreamList, ItemsRepeater.ItemsSourceProperty, "StreamDisplayItems");
            Bind(CdTrackList, ItemsRepeater.ItemsSourceProperty, "CDTrackDisplayItems");

            // All three selectors share the item's AvailableFormatNames, so an index chosen in one
            // means the same format in the others.
            Bind(CdFormatSelector, ItemsControl.ItemsSourceProperty, "AvailableFormatNames");
            Bind(MultichannelFormatSelector, ItemsControl.ItemsSourceProperty, "AvailableFormatNames");
            Bind(StereoFormatSelector, ItemsControl.ItemsSourceProperty, "AvailableFormatNames");
            // All three selectors show one SelectedFormatIndex, the file-wide format; their
            // SelectionChanged handlers store a choice, and the file-wide one's shows in the
            // others. Their ItemsSource bindings are applied first, so the index targets a filled
            // list.
            Bind(CdFormatSelector, Selector.SelectedIndexProperty, "SelectedFormatIndex");
            Bind(MultichannelFormatSelector, Selector.SelectedIndexProperty, "SelectedFormatIndex");
            Bind(StereoFormatSelector, Selector.SelectedIndexProperty, "SelectedFormatIndex");

            // The artist text and its separator both collapse on a null CdArtist, so the separator
            // never shows without an artist next to it.
            Bind(CdArtistText, TextBlock.TextProperty, "CdArtist");
            Bind(CdArtistText, UIElement.VisibilityProperty, "CdArtist", NullToVisibility);
            Bind(CdArtistSeparator, UIElement.VisibilityProperty, "CdArtist", NullToVisibility);
            Bind(CdAlbumTitleText, TextBlock.TextProperty, "CdAlbumTitle");
            Bind(CdAlbumTitleText, UIElement.VisibilityProperty, "CdAlbumTitle", NullToVisibility);
            Bind(HdcdBadge, UIElement.VisibilityProperty, "CdIsHDCD", BoolToVisibility);
            Bind(TitleList, ItemsRepeater.ItemsSourceProperty, "TitleDisplayItems");

            // The stereo and multichannel panels are shown separately by Has2CHArea and
            // Has6CHArea, so a disc may show either one, both, or neither.
            Bind(StereoAreaPanel, UIElement.VisibilityProperty, "Has2CHArea", BoolToVisibility);
            Bind(MultichannelAreaPanel, UIElement.VisibilityProperty, "Has6CHArea", BoolToVisibility);

            // The track list's visibility and the chevron glyph read the same Is6CHExpanded flag,
            // so the chevron always matches whether the list is open.
            Bind(MultichannelTrackList, ItemsRepeater.ItemsSourceProperty, "SACDTrackDisplayItems6CH");
            Bind(MultichannelTrackList, UIElement.VisibilityProperty, "Is6CHExpanded", BoolToVisibility);
            Bind(MultichannelChevron, FontIcon.GlyphProperty, "Is6CHExpanded", BoolToChevronGlyph);
            Bind(MultichannelAreaLabelText, TextBlock.TextProperty, "MultichannelAreaLabel");
            // Both texts go through FirstStream6CH. While that is null the path cannot resolve,
            // and neither text gets a value from it.
            Bind(MultichannelCodecText, TextBlock.TextProperty, "FirstStream6CH.DisplayCodecNameWithRate");
            Bind(MultichannelUpsampledBadge, UIElement.VisibilityProperty, "ShowsUpsampledBadge6CH", BoolToVisibility);
            Bind(MultichannelSampleRateRun, TextBlock.TextProperty, "FirstStream6CH.FormattedSampleRate");

            // This is the stereo twin of the multichannel block above: the list, expander flag and
            // chevron all use the 2CH properties.
            Bind(StereoTrackList, ItemsRepeater.ItemsSourceProperty, "SACDTrackDisplayItems2CH");
            Bind(StereoTrackList, UIElement.VisibilityProperty, "Is2CHExpanded", BoolToVisibility);
            Bind(StereoChevron, FontIcon.GlyphProperty, "Is2CHExpanded", BoolToChevronGlyph);
            Bind(StereoCodecText, TextBlock.TextProperty, "FirstStream2CH.DisplayCodecNameWithRate");
            Bind(StereoUpsampledBadge, UIElement.VisibilityProperty, "ShowsUpsampledBadge2CH", BoolToVisibility);
            Bind(StereoSampleRateRun, TextBlock.TextProperty, "FirstStream2CH.FormattedSampleRate");

            Bind(AudioTsBadge, UIElement.VisibilityProperty, "IsAudioTS", BoolToVisibility);
            // No converter is given, so the raw FileIconPath value is handed to Image.Source.
            Bind(FileIcon, Image.SourceProperty, "FileIconPath");
            Bind(CompletionCheckmark, UIElement.VisibilityProperty, "ShowCompletionCheckmark", BoolToVisibility);
            // IsActive and Visibility both follow IsBusy, so the ring stops animating whenever it
            // is hidden.
            Bind(BusyRing, ProgressRing.IsActiveProperty, "IsBusy");
            Bind(BusyRing, UIElement.VisibilityProperty, "IsBusy", BoolToVisibility);
            Bind(EjectButton, UIElement.VisibilityProperty, "IsEjectableDisc", BoolToVisibility);
        }

        /// <summary>
        /// The binding has no Source, so its path resolves against the target's DataContext, which
        /// for template elements is the item being shown. For example, "TruePeakReadout6CH.Area"
        /// reads that item's readout and then its Area.
        /// </summary>
        private void Bind(DependencyObject? target, DependencyProperty property, string path, string? converterKey = null, BindingMode mode = BindingMode.OneWay)
        {
            // Template elements that were never assigned are skipped, so a template may leave any
            // of these controls out.
            if (target is null) return;

            var binding = new Binding { Path = new PropertyPath(path), Mode = mode };
            // Without a key the value is passed through unchanged, as for text, ItemsSource and
            // SelectedIndex bindings.
            if (converterKey != null)
            {
                binding.Converter = FindConverter(converterKey);
            }
            // Setting a binding on a property that already has one replaces it. This is why the
            // existing two-way gapless check binding must not be overwritten here.
            BindingOperations.SetBinding(target, property, binding);
        }

        private IValueConverter FindConverter(string key)
        {
            // Only the owner's own dictionary is tried at this step, so a converter defined on an
            // ancestor between the owner and the application is not found here.
            if (owner.Resources.TryGetValue(key, out var local))
            {
                return (IValueConverter)local;
            }
            // The cast throws InvalidCastException if the resource under this key is not an
            // IValueConverter.
            return (IValueConverter)Application.Current.Resources[key];
        }
    }
}
