/*
 * Handles the main view's sidebar: selection checkboxes for areas, titles and chapters, expand
 * chevrons, probes that start when mono and upsampled badges load, a flyout explaining an
 * upsampled finding, and a grip that resizes the sidebar. Handlers find their data through the
 * sender's Tag, or by walking up parents to an element whose DataContext is a MediaFile. Probe
 * handlers await a ViewModel method and then call NotifyFileToolbarAggregates so the file's
 * toolbar totals reflect the result. The three grip handlers share the drag state: press sets it,
 * move reads it, and release clears it and persists the width.
 */
using LosslessExtract.ViewModels;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Preview;
using LosslessExtract.Core.Services.Shared;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace LosslessExtract.Views;

public sealed partial class MainView : UserControl, IVideoFrameSink
{
    private void AreaCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds an area key. "2CH" matches only streams whose Area is "2CH". Any other key
        // matches every stream with a non-empty Area other than "2CH", so one checkbox covers all
        // multichannel areas. Streams with an empty Area are never touched.
        if (!(sender is CheckBox checkBox) || !(checkBox.Tag is string areaKey))
        {
            return;
        }

        // Climbs the visual tree from the checkbox's parent, skipping non-FrameworkElements. The
        // first MediaFile DataContext found is the only file changed, because of the break below.
        // If none is found, nothing changes.
        for (DependencyObject parent = checkBox.Parent; parent != null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (!(parent is FrameworkElement element) || !(element.DataContext is MediaFile mediaFile))
            {
                continue;
            }

            bool isChecked = checkBox.IsChecked == true;
            foreach (AudioStream stream in mediaFile.AvailableStreams)
            {
                if ((areaKey == "2CH" && stream.Area == "2CH") || (areaKey != "2CH" && !string.IsNullOrEmpty(stream.Area) && stream.Area != "2CH"))
                {
                    stream.IsSelected = isChecked;
                }
            }

            // SACD display items are not assigned a value here; they are only told to raise their
            // selection-changed notification after the stream flags above are set.
            foreach (SACDTrackDisplayItem sacdItem in mediaFile.SACDTrackDisplayItems)
            {
                if ((areaKey == "2CH" && sacdItem.Area == "2CH") || (areaKey != "2CH" && !string.IsNullOrEmpty(sacdItem.Area) && sacdItem.Area != "2CH"))
                {
                    sacdItem.RaiseIsSelectedChanged();
                }
            }

            // Runs after every matching flag is set, so it sees the area's final state in one
            // pass.
            UpdateSelectedStreamIndices(mediaFile);
            break;
        }
    }

    private void TitleChevronButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is TitleDisplayItem titleViewModel)
        {
            titleViewModel.IsExpanded = !titleViewModel.IsExpanded;
        }
    }

    private void TitleCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is CheckBox checkBox) || !(checkBox.Tag is TitleDisplayItem titleViewModel))
        {
            return;
        }

        // IsChecked is nullable, and only true counts as selected, so an indeterminate state
        // deselects the title.
        titleViewModel.IsSelected = checkBox.IsChecked == true;
    }

    private void ChapterCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // Acts only while the file has at least one selected chapter. It makes sure the chapter's
        // title has an audio stream to extract with.
        if (sender is CheckBox { Tag: ChapterDisplayItem chapterVM } && chapterVM.ParentFile.SelectedChapters.Count > 0)
        {
            List<AudioStream> streamsForTitle = chapterVM.ParentFile.AvailableStreams.Where((AudioStream s) => s.TitleNumber == chapterVM.TitleNumber).ToList();
            // Any on an empty list is false, so the Count check is what prevents indexing an empty
            // list. For example, if title 3 has streams at indices 5 and 6, and neither is flagged
            // nor listed in SelectedStreamIndices, the stream at index 5 (first in list order)
            // becomes selected.
            if (!streamsForTitle.Any((AudioStream s) => s.IsSelected || chapterVM.ParentFile.SelectedStreamIndices.Contains(s.Index)) && streamsForTitle.Count > 0)
            {
                streamsForTitle[0].IsSelected = true;
                UpdateSelectedStreamIndices(chapterVM.ParentFile);
            }
        }
    }

    private void StreamChevronButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is StreamDisplayItem streamViewModel)
        {
            streamViewModel.IsExpanded = !streamViewModel.IsExpanded;
        }
    }

    private async void VideoTSMonoBadge_Loaded(object sender, RoutedEventArgs e)
    {
        if (!(sender is Border border) || !(border.Tag is TitleDisplayItem titleVM) || ViewModel == null)
        {
            return;
        }

        // A title badge probes only its first stream; a title with no streams does nothing.
        AudioStream stream = titleVM.FirstStream;
        if (stream != null)
        {
            // The file's toolbar totals are refreshed once the probe's result is known.
            await ViewModel.ProbeVideoTSMonoIfNeededAsync(titleVM.ParentFile, stream);
            ViewModel.NotifyFileToolbarAggregates(titleVM.ParentFile);
        }
    }

    private async void TitleStreamMonoBadge_Loaded(object sender, RoutedEventArgs e)
    {
        if (!(sender is Border border) || !(border.Tag is StreamDisplayItem streamVM) || ViewModel == null)
        {
            return;
        }

        await ViewModel.ProbeVideoTSMonoIfNeededAsync(streamVM.ParentFile, streamVM.Stream);
        ViewModel.NotifyFileToolbarAggregates(streamVM.ParentFile);
    }

    private void LoadDVDVideoMenuItem_Click(object sender, RoutedEventArgs e)
    {
        object tag = (sender as FrameworkElement)?.Tag;
        if (tag is MediaFile file && ViewModel != null)
        {
            // Not awaited, so the click handler returns while loading continues.
            ViewModel.LoadDVDVideoContentAsync(file);
        }
    }

    /// <summary>
    /// Allows 60% of the view's current width, but never less than 380 and never more than
    /// SidebarAbsoluteMaxWidth. For example, a width of 1000 gives 600, and a width of 500 gives
    /// 300, raised to 380.
    /// </summary>
    private double SidebarMaxWidth() => Math.Min(SidebarAbsoluteMaxWidth, Math.Max(380.0, ActualWidth * 0.6));

    private void SetSidebarWidth(double width)
    {
        SidebarColumn.Width = new GridLength(width);
        ContentSidebarColumn.Width = new GridLength(width);
        // Both columns get the same width so they stay aligned. The grip strip is centred on the
        // boundary: with width 300 and a strip 8 wide, the left margin is 300 + 0.5 − 4 = 296.5.
        SidebarGripStrip.Margin = new Thickness(width + 0.5 - SidebarGripStrip.Width / 2.0, 0.0, 0.0, 0.0);
    }

    private void SidebarGrip_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Without pointer capture no drag starts. Capture keeps move and release events arriving
        // at the grip while the pointer is outside it.
        if (!(sender is UIElement element) || !element.CapturePointer(e.Pointer))
        {
            return;
        }

        _sidebarDragging = true;
        // The position is taken relative to this view so press and move coordinates are
        // comparable.
        _sidebarDragStartX = e.GetCurrentPoint(this).Position.X;
        _sidebarDragStartWidth = SidebarColumn.Width.Value;
        e.Handled = true;
    }

    private void SidebarGrip_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_sidebarDragging)
        {
            double pointerX = e.GetCurrentPoint(this).Position.X;
            // The new width is the start width plus the pointer's travel. For example, starting at
            // 320 and moving 70 left gives 250, raised to SidebarMinWidth if that is larger. The
            // maximum is recomputed on each move from the current view width.
            double width = Math.Clamp(_sidebarDragStartWidth + (pointerX - _sidebarDragStartX), SidebarMinWidth, SidebarMaxWidth());
            SetSidebarWidth(width);
            e.Handled = true;
        }
    }

    private void SidebarGrip_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_sidebarDragging)
        {
            _sidebarDragging = false;
            (sender as UIElement)?.ReleasePointerCaptures();
            // The width is saved only on release, not on every move.
            SettingsManager.Instance.SidebarWidth = SidebarColumn.Width.Value;
            e.Handled = true;
        }
    }

    private async void UpsampledBadge_Loaded(object sender, RoutedEventArgs e)
    {
        if (!(sender is FrameworkElement { Tag: var tag } element) || ViewModel == null)
        {
            return;
        }

        // Stream and title badges probe a single stream. The title case breaks instead of
        // returning, but then exits at the MediaFile check below because its tag is not a
        // MediaFile.
        switch (tag)
        {
            case StreamDisplayItem streamDisplayItem:
                await ViewModel.ProbeUpsampledIfNeededAsync(streamDisplayItem.ParentFile, streamDisplayItem.Stream, delegate
                {
                    ViewModel.NotifyFileToolbarAggregates(streamDisplayItem.ParentFile);
                });
                return;
            case TitleDisplayItem titleVM:
            {
                AudioStream firstStream = titleVM.FirstStream;
                if (firstStream != null)
                {
                    await ViewModel.ProbeUpsampledIfNeededAsync(titleVM.ParentFile, firstStream, delegate
                    {
                        ViewModel.NotifyFileToolbarAggregates(titleVM.ParentFile);
                    });
                }

                break;
            }
        }

        if (!(tag is MediaFile file))
        {
            return;
        }

        string header = element.Name;
        // Area header badges are told apart by element name: only "AreaHeader6CH" probes the first
        // 6CH stream, and every other name probes the first 2CH stream.
        bool wantsMulti = header == "AreaHeader6CH";
        AudioStream areaStream = (wantsMulti ? file.FirstStream6CH : file.FirstStream2CH);
        if (areaStream != null)
        {
            await ViewModel.ProbeUpsampledIfNeededAsync(file, areaStream, delegate
            {
                ViewModel.NotifyFileToolbarAggregates(file);
            });
            return;
        }

        // Self-removing handler: when the area's first stream doesn't exist yet, wait for
        // IsProcessingInfo to turn false, then probe once if the area has a stream, and detach.
        PropertyChangedEventHandler armed = null;
        armed = delegate(object _, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "IsProcessingInfo" && !file.IsProcessingInfo)
            {
                AudioStream stream = (wantsMulti ? file.FirstStream6CH : file.FirstStream2CH);
                if (stream != null)
                {
                    // The returned task is discarded, since an event handler delegate cannot await
                    // it.
                    _ = ViewModel.ProbeUpsampledIfNeededAsync(file, stream, delegate
                    {
                        ViewModel.NotifyFileToolbarAggregates(file);
                    });
                }
                // The handler detaches only when IsProcessingInfo changes to false. Other property
                // changes leave it attached, and it probes at most once.
                file.PropertyChanged -= armed;
            }
        };
        file.PropertyChanged += armed;
    }

    private void UpsampledBadge_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is FrameworkElement { Tag: var tag }))
        {
            return;
        }

        UpsampledDetector.Finding finding;
        AudioStream stream;
        MediaFile file;
        // Stream and title badges carry their finding on the display item. Any other tag goes to
        // the area resolver, which expects the area key string.
        switch (tag)
        {
            case StreamDisplayItem streamDisplayItem:
                (finding, stream, file) = (streamDisplayItem.UpsampledFinding, streamDisplayItem.Stream, streamDisplayItem.ParentFile);
                break;
            case TitleDisplayItem titleVM:
                (finding, stream, file) = (titleVM.UpsampledFinding, titleVM.FirstStream, titleVM.ParentFile);
                break;
            default:
                (finding, stream, file) = ResolveAreaBadgeFinding((FrameworkElement)sender);
                break;
        }

        // The flyout opens only for an existing finding that says the stream is upsampled.
        if (finding == null || stream == null || !finding.IsUpsampled)
        {
            return;
        }

        // If there is no owning file, the finding is not treated as a community one.
        bool isCommunity = file?.UpsampledFindingIsCommunity(stream) ?? false;
        Flyout flyout = new Flyout
        {
            Content = BuildUpsampledPopover(finding, stream, isCommunity)
        };
        flyout.Placement = FlyoutPlacementMode.Bottom;
        // The presenter's padding is zero and its minimum width is 0, so the popover sets its own
        // spacing, with its width capped at 400.
        Style style = new Style(typeof(FlyoutPresenter));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0.0)));
        style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 0.0));
        style.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 400.0));
        flyout.FlyoutPresenterStyle = style;
        flyout.ShowAt((FrameworkElement)sender);
    }

    /// <summary>
    /// Resolves the finding for a 2CH/6CH area badge from its area tag, together with the
    /// corresponding first stream and the owning file.
    /// </summary>
    private static (UpsampledDetector.Finding finding, AudioStream stream, MediaFile file) ResolveAreaBadgeFinding(FrameworkElement element)
    {
        if (!(element.Tag is string areaKey))
        {
            return (null, null, null);
        }

        MediaFile file = GetFileForAreaBadge(element);
        if (file == null)
        {
            return (null, null, null);
        }

        // Only "2CH" selects the stereo stream; any other key string selects the first 6CH stream.
        AudioStream stream = ((areaKey == "2CH") ? file.FirstStream2CH : file.FirstStream6CH);
        if (stream == null)
        {
            return (null, null, null);
        }

        return (file.EffectiveUpsampledFinding(stream), stream, file);
    }

    /// <summary>
    /// Walks up the logical parents of the badge until an element whose
    /// <c>DataContext</c> is a <see cref="MediaFile"/> is found.
    /// </summary>
    private static MediaFile GetFileForAreaBadge(FrameworkElement element)
    {
        DependencyObject current = element;
        while (current != null)
        {
            // Stops and returns null at the first ancestor that is not a FrameworkElement, instead
            // of skipping it. It follows logical Parent, not the visual tree walked in
            // AreaCheckBox_Click.
            if (!(current is FrameworkElement fe))
            {
                return null;
            }

            if (fe.DataContext is MediaFile file)
            {
                return file;
            }

            current = fe.Parent;
        }

        return null;
    }
}
