/*
 * Handles the main view's output-format combo boxes, the hamburger menu, the guided-tour teaching
 * tip, and a small markdown-to-inlines renderer. Each format handler turns the selected string
 * into an OutputFormat and assigns the owning MediaFile a fresh copy of StreamFormats with the
 * changed key. The tour asks AppTourService for the current launch and working stops, resolves
 * each stop to a rendered element, and opens the single TourTip. The tip's button and Closed
 * handlers then advance or end the tour and queue the next attempt. _openTourStop records the stop
 * on screen, and _tourHooked makes InitializeTour wire its events once.
 */
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Preview;
using LosslessExtract.Core.Utilities;
using LosslessExtract.Services;
using LosslessExtract.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.UI.Xaml.Markup;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Media.Editing;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace LosslessExtract.Views;

public sealed partial class MainView : UserControl, IVideoFrameSink
{
    /// <summary>
    /// The ComboBox Tag carries the stream row. With no selection, a non-string item or a different
    /// Tag type, the handler returns and changes nothing.
    /// </summary>
    private void StreamFormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox comboBox ||
            comboBox.SelectedItem is not string formatName ||
            comboBox.Tag is not StreamDisplayItem stream)
        {
            return;
        }

        var format = ParseFormatName(formatName);

        var parentFile = stream.ParentFile;
        // A new dictionary is built and assigned rather than mutating the existing one, so the
        // StreamFormats setter runs with a new instance. Entries for other keys are copied over,
        // and the indexer adds or overwrites only this stream's key.
        var updated = new Dictionary<int, OutputFormat>(parentFile.StreamFormats)
        {
            [stream.StreamIndex] = format
        };
        parentFile.StreamFormats = updated;

        // Runs after the file's map is replaced, so the row reads the new format when it raises
        // its change notification.
        stream.NotifyFormatChanged();
    }

    // Same shape as StreamFormatComboBox_SelectionChanged, but for the title-level
    // output format. Writes the chosen format into ParentFile.StreamFormats keyed
    // by FormatKey.
    private void TitleFormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox comboBox ||
            comboBox.SelectedItem is not string formatName ||
            comboBox.Tag is not TitleDisplayItem title)
        {
            return;
        }

        var format = ParseFormatName(formatName);

        var parentFile = title.ParentFile;
        var updated = new Dictionary<int, OutputFormat>(parentFile.StreamFormats)
        {
            [title.FormatKey] = format
        };
        parentFile.StreamFormats = updated;

        title.NotifyFormatChanged();
    }

    // Same shape as TitleFormatComboBox_SelectionChanged, but for the output format
    // of one stream inside an expanded title row, keyed by its own StreamIndex
    // rather than the title-level FormatKey.
    private void TitleStreamFormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox comboBox ||
            comboBox.SelectedItem is not string formatName ||
            comboBox.Tag is not TitleStreamDisplayItem stream)
        {
            return;
        }

        var format = ParseFormatName(formatName);

        var parentFile = stream.ParentFile;
        var updated = new Dictionary<int, OutputFormat>(parentFile.StreamFormats)
        {
            [stream.StreamIndex] = format
        };
        parentFile.StreamFormats = updated;

        stream.NotifyFormatChanged();
    }

    /// <summary>
    /// Case-insensitive, so "flac" and "Flac" both give FLAC. Any unrecognised name, including an
    /// empty string, falls back to FLAC instead of throwing.
    /// </summary>
    private static OutputFormat ParseFormatName(string formatName)
    {
        return formatName.ToUpperInvariant() switch
        {
            "DSF" => OutputFormat.DSF,
            "DFF" => OutputFormat.DFF,
            "FLAC" => OutputFormat.FLAC,
            "MKA" => OutputFormat.MKA,
            "M4A" => OutputFormat.M4A,
            "WAV" => OutputFormat.WAV,
            "DSC" => OutputFormat.DSC,
            "ALAC" => OutputFormat.ALAC,
            _ => OutputFormat.FLAC
        };
    }

    /// <summary>
    /// Here the Tag is an area name rather than a display item, and an empty area is ignored. One
    /// change applies a format to every stream of the file in that area.
    /// </summary>
    private void AreaFormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox comboBox ||
            comboBox.SelectedItem is not string formatName ||
            comboBox.Tag is not string area ||
            string.IsNullOrEmpty(area))
        {
            return;
        }

        var format = ParseFormatName(formatName);

        // Walk up the visual tree to find the containing MediaFile
        DependencyObject? current = comboBox.Parent;
        // Starts from the logical Parent, then climbs with VisualTreeHelper.GetParent until a
        // FrameworkElement whose DataContext is a MediaFile. If none is found, the loop ends at
        // the root and nothing is changed.
        while (current is not null)
        {
            if (current is FrameworkElement fe && fe.DataContext is MediaFile file)
            {
                // Apply to all streams in this area
                // The 2CH area covers stereo streams; any other area covers all non-2CH streams
                var updated = new Dictionary<int, OutputFormat>(file.StreamFormats);
                // For example, area "2CH" matches only streams whose Area is "2CH", while any
                // other area name such as "MCH" matches every stream with a non-empty Area other
                // than "2CH". Streams with a null or empty Area are never changed. Keys here are
                // stream.Index.
                foreach (var stream in file.AvailableStreams.Where(s =>
                    (area == "2CH" && s.Area == "2CH") ||  // Stereo: explicit 2CH area
                    (area != "2CH" && !string.IsNullOrEmpty(s.Area) && s.Area != "2CH")))  // Multichannel: any non-2CH area
                {
                    updated[stream.Index] = format;
                }
                file.StreamFormats = updated;
                // Stops at the nearest MediaFile ancestor, so an outer data context is never
                // updated as well.
                break;
            }
            current = VisualTreeHelper.GetParent(current);
        }
    }

    /// <summary>
    /// SelectedIndex is cast straight to SacdAlbumLevel, so the combo's item order must match the
    /// enum's numeric order. Index -1 (no selection) is rejected first.
    /// </summary>
    private void SacdAlbumLevelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox comboBox || comboBox.SelectedIndex < 0)
            return;

        if (ViewModel is not { } vm)
            return;

        var newLevel = (SacdAlbumLevel)comboBox.SelectedIndex;
        // Assigning only on a real change avoids a redundant property set when the combo is merely
        // synced to the view model's current value.
        if (vm.SacdAlbumLevel != newLevel)
        {
            vm.SacdAlbumLevel = newLevel;
        }
    }

    /// <summary>
    /// The submenu is rebuilt each time the menu opens, so it always shows the service's current
    /// entries.
    /// </summary>
    private void HamburgerMenu_Opening(object sender, object e) => PopulateOpenRecentMenu();

    /// <summary>
    /// Clears and refills OpenRecentSubMenu. It shows a disabled placeholder when the list is
    /// empty; otherwise it shows one item per entry followed by a separator and "Clear Menu".
    /// </summary>
    private void PopulateOpenRecentMenu()
    {
        var service = RecentFilesService.Instance;
        OpenRecentSubMenu.Items.Clear();

        var entries = service.Entries;
        if (entries.Count == 0)
        {
            OpenRecentSubMenu.Items.Add(new MenuFlyoutItem { Text = "No Recent Items", IsEnabled = false });
            return;
        }

        foreach (var (path, name) in entries)
        {
            // Each click handler captures its own entry's path, so every menu item opens the entry
            // it was built for.
            var entryPath = path;
            var item = new MenuFlyoutItem { Text = name };
            item.Click += async (_, _) => await OpenRecentEntryAsync(entryPath);
            OpenRecentSubMenu.Items.Add(item);
        }

        OpenRecentSubMenu.Items.Add(new MenuFlyoutSeparator());
        var clear = new MenuFlyoutItem { Text = "Clear Menu" };
        // Clearing does not rebuild the submenu at once; the empty state shows the next time the
        // menu opens.
        clear.Click += (_, _) => RecentFilesService.Instance.Clear();
        OpenRecentSubMenu.Items.Add(clear);
    }

    /// <summary>
    /// Directory.Exists decides folder versus file. A path that no longer exists at all is handed
    /// to AddFileAsync.
    /// </summary>
    private async System.Threading.Tasks.Task OpenRecentEntryAsync(string path)
    {
        if (ViewModel is null)
            return;
        if (Directory.Exists(path))
            await ViewModel.AddFolderAsync(path);
        else
            await ViewModel.AddFileAsync(path);
    }

    private LosslessExtract.Services.AppTourService TourService => LosslessExtract.Services.AppTourService.Instance;

    /// <summary>
    /// _tourHooked ensures repeated calls do not attach duplicate CollectionChanged and
    /// LayoutUpdated handlers.
    /// </summary>
    private void InitializeTour()
    {
        if (_tourHooked) return;
        _tourHooked = true;

        if (ViewModel is { })
        {
            // HasLoadedSource is only ever set to true here, never reset, so removing all files
            // later leaves it set.
            if (ViewModel.Files.Count > 0) TourService.HasLoadedSource = true;
            ViewModel.Files.CollectionChanged += (_, _) =>
            {
                if (ViewModel.Files.Count > 0) TourService.HasLoadedSource = true;
                TryShowTourTip();
            };
        }
        // Retry when the file list's geometry settles.
        FileListControl.LayoutUpdated += (_, _) => TryShowTourTip();
        // LayoutUpdated fires often, so TryShowTourTip relies on its early returns to stay cheap
        // when a tip is open or the tour is finished.
        TryShowTourTip();
    }

    private void TryShowTourTip()
    {
        // Returns when a tip is already showing or every stop has been seen.
        if (TourTip.IsOpen || TourService.AllSeen)
            return;

        // Never open while another popup is already open -- not just
        // TeachingTip's own IsOpen.
        if (XamlRoot is not { } root || VisualTreeHelper.GetOpenPopupsForXamlRoot(root).Count > 0)
            return;

        // Launch set first, then the working set; a stop whose target is
        // not rendered falls through to the next entry.
        foreach (var next in new TourStop?[]
                 { TourService.CurrentLaunchTip(), TourService.CurrentWorkingTip() })
        {
            // A null stop means that set has nothing left to show.
            if (next is not { } stop)
                continue;

            var target = ResolveTourTarget(stop);
            if (target is null)
                continue;

            // Only the first resolvable stop opens. A launch stop always takes priority over a
            // working stop when both can render.
            ShowTourTip(stop, target);
            return;
        }
    }

    /// <summary>
    /// Fills the shared TourTip from TourCopy, points it at the resolved element, and opens it.
    /// Callers must pass a non-null, rendered target.
    /// </summary>
    private void ShowTourTip(LosslessExtract.Services.TourStop stop, FrameworkElement target)
    {
        var (title, subtitle, asset, placement) = TourCopy(stop);
        TourTip.Title = title;
        TourTip.Subtitle = subtitle;
        // Small illustration icon, decoded at 40x40.
        TourTip.IconSource = new ImageIconSource
        {
            ImageSource = new BitmapImage(new Uri($"ms-appx:///Assets/TourIcons/{asset}"))
            {
                DecodePixelWidth = 40,
                DecodePixelHeight = 40
            }
        };
        TourTip.Target = target;
        TourTip.PreferredPlacement = placement;
        // The final stop reads "Done"; every other stop reads "Next". Both buttons lead to
        // TourService.Advance.
        TourTip.ActionButtonContent = LosslessExtract.Services.AppTourService.IsFinalStop(stop) ? "Done" : "Next";
        // A null CloseButtonContent hides the close button. TourTip_CloseButtonClick also tests
        // this value to choose between EndAll and Advance, so the two must stay in step.
        TourTip.CloseButtonContent = LosslessExtract.Services.AppTourService.IsWorkingStop(stop) &&
                                     !LosslessExtract.Services.AppTourService.IsFinalStop(stop)
            ? "End Tour"
            : null;

        // Recorded before opening so the button handlers know which stop to advance.
        _openTourStop = stop;
        TourTip.IsOpen = true;
    }

    /// <summary>
    /// Maps each stop to its title, subtitle, icon file under Assets/TourIcons and placement. Any
    /// stop not listed throws ArgumentOutOfRangeException, so a new TourStop value needs an entry
    /// here.
    /// </summary>
    private static (string Title, string Subtitle, string Asset, TeachingTipPlacementMode Placement)
        TourCopy(LosslessExtract.Services.TourStop stop) =>
        stop switch
        {
            LosslessExtract.Services.TourStop.AddSources => (
                "Add Your Discs",
                "Drag in MKV or DSF files, BDMV, AUDIO_TS or VIDEO_TS folders and ISOs, SACD ISOs, or an audio CD. Or click Open File.",
                "01-add-sources.png",
                TeachingTipPlacementMode.Bottom),
            LosslessExtract.Services.TourStop.NetworkSACD => (
                "Network SACD",
                "Extract SACDs straight from a compatible network Blu-ray player — no computer disc drive needed. Also in the app menu under Network SACD.",
                "02-network-sacd.png",
                TeachingTipPlacementMode.Bottom),
            LosslessExtract.Services.TourStop.Extract => (
                "Extract Losslessly",
                "When everything is selected, extract — audio is copied bit-perfect, never altered.",
                "03-extract.png",
                TeachingTipPlacementMode.Top),
            LosslessExtract.Services.TourStop.ExpandSource => (
                "Open Up Your Disc",
                "Click the triangle to see everything on the disc — titles, audio streams, and an output-format menu for each stream.",
                "04-expand-source.png",
                TeachingTipPlacementMode.Right),
            LosslessExtract.Services.TourStop.GaplessCue => (
                "Gapless & CUE",
                "Gapless extracts one continuous file. Add a CUE sheet for track marks, and fix mark times with the pencil — the audio itself is never touched.",
                "05-gapless-cue.png",
                TeachingTipPlacementMode.Right),
            LosslessExtract.Services.TourStop.Audition => (
                "Audition First",
                "Select a chapter and use the playback controls to hear it before you extract.",
                "06-audition.png",
                TeachingTipPlacementMode.Bottom),
            LosslessExtract.Services.TourStop.AcoustID => (
                "Identify with AcoustID",
                "Fingerprints the selected chapter's audio and names every track automatically — artwork included.",
                "07-acoustid.png",
                TeachingTipPlacementMode.Right),
            LosslessExtract.Services.TourStop.PasteTracklist => (
                "Paste a Tracklist",
                "Paste track names — one per line — onto this title's chapters instead of typing them one by one.",
                "08-paste-tracklist.png",
                TeachingTipPlacementMode.Right),
            LosslessExtract.Services.TourStop.TagSearch => (
                "Tag Your Album",
                "Search MusicBrainz for album metadata and cover art, and apply them to your extractions.",
                "09-tag-search.png",
                TeachingTipPlacementMode.Top),
            _ => throw new ArgumentOutOfRangeException(nameof(stop))
        };

    // Stop -> rendered anchor element; per-file stops search the first file row.
    // Null when not visibly rendered: caller skips the stop.
    private FrameworkElement? ResolveTourTarget(LosslessExtract.Services.TourStop stop)
    {
        // App-wide stops map to fixed named buttons. Per-file stops search the first file row by
        // element name, and PasteTracklist matches any Button whose name starts with that prefix.
        FrameworkElement? target = stop switch
        {
            LosslessExtract.Services.TourStop.AddSources => OpenFileDropZoneButton,
            LosslessExtract.Services.TourStop.NetworkSACD => NetworkSacdDropZoneButton,
            LosslessExtract.Services.TourStop.Extract => ExtractButton,
            LosslessExtract.Services.TourStop.Audition => PlayPauseButton,
            LosslessExtract.Services.TourStop.TagSearch => TagsButton,
            LosslessExtract.Services.TourStop.ExpandSource => FindInFirstFileRow(fe =>
                fe.Name == "RowExpandChevron"),
            LosslessExtract.Services.TourStop.GaplessCue => FindInFirstFileRow(fe =>
                fe.Name == "GaplessOptionPanel"),
            LosslessExtract.Services.TourStop.AcoustID => FindInFirstFileRow(fe =>
                fe.Name == "RowFingerprintButton"),
            LosslessExtract.Services.TourStop.PasteTracklist => FindInFirstFileRow(fe =>
                fe is Button && fe.Name.StartsWith("PasteTracklist", StringComparison.Ordinal)),
            _ => null
        };

        // Zero ActualWidth or ActualHeight means the element has not been laid out yet, so it is
        // treated as unrendered. For per-file stops the search below has already checked
        // visibility, so this check matters mainly for the fixed buttons.
        return target is { Visibility: Visibility.Visible, ActualWidth: > 0, ActualHeight: > 0 }
            ? target
            : null;
    }

    // First container of file 0, if realized.
    private FrameworkElement? FindInFirstFileRow(Func<FrameworkElement, bool> predicate)
    {
        // ContainerFromIndex returns null when the first item's container has not been realised
        // yet. The stop is then skipped until a later LayoutUpdated retry.
        if (FileListControl.Items.Count == 0)
            return null;

        var container = FileListControl.ContainerFromIndex(0);
        return container is null ? null : FindVisibleDescendant(container, predicate);
    }

    /// <summary>
    /// Depth-first and pre-order: the first visible, non-zero-sized match in child order wins.
    /// </summary>
    private static FrameworkElement? FindVisibleDescendant(
        DependencyObject root,
        Func<FrameworkElement, bool> predicate)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);

            // Skip collapsed branches entirely.
            if (child is UIElement element && element.Visibility != Visibility.Visible)
                continue;

            // A child that fails the size or predicate test is still descended into, because a
            // larger ancestor may be zero-sized while its content is not.
            if (child is FrameworkElement fe &&
                fe is { ActualWidth: > 0, ActualHeight: > 0 } &&
                predicate(fe))
            {
                return fe;
            }

            // Do not search inside a named match (e.g. the gapless panel's
            // children): the named element is the anchor.
            var nested = FindVisibleDescendant(child, predicate);
            if (nested is not null)
                return nested;
        }

        return null;
    }

    /// <summary>
    /// Clears _openTourStop before advancing, then closes the tip. The resulting Closed event
    /// queues the next stop.
    /// </summary>
    private void TourTip_ActionButtonClick(TeachingTip sender, object args)
    {
        var openStop = _openTourStop;
        _openTourStop = null;
        if (openStop is not null)
            TourService.Advance(openStop.Value);
        TourTip.IsOpen = false;
    }

    private void TourTip_CloseButtonClick(TeachingTip sender, object args)
    {
        var openStop = _openTourStop;
        _openTourStop = null;
        if (openStop is null)
            return;

        // CloseButtonContent is non-null only for working stops that are not final, as set in
        // ShowTourTip. Those stops end the whole tour; any other close counts as advancing past
        // the stop.
        if (TourTip.CloseButtonContent is not null)
            TourService.EndAll();     // the single, deliberate exit
        else
            TourService.Advance(openStop.Value);
    }

    /// <summary>
    /// Returns early if the tip has been reopened by the time Closed runs.
    /// </summary>
    private void TourTip_Closed(TeachingTip sender, TeachingTipClosedEventArgs args)
    {
        // Deferred so it never re-enters the Closed event.
        if (TourTip.IsOpen)
            return;

        _openTourStop = null;
        // TryEnqueue runs TryShowTourTip after this event handler returns, not inside it.
        DispatcherQueue.TryEnqueue(TryShowTourTip);
    }

    /// <summary>
    /// Restarts the tour from the menu. It re-marks a loaded source when files are already present,
    /// so stops that need a loaded file can show straight away.
    /// </summary>
    private void ShowAppTourMenuItem_Click(object sender, RoutedEventArgs e)
    {
        TourService.Replay();
        if (ViewModel is { } vm && vm.Files.Count > 0)
            TourService.HasLoadedSource = true;
        TryShowTourTip();
    }
    
    private async void AboutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await AboutDialog.ShowDialogAsync();
    }
    
    private async void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await SettingsDialog.ShowDialogAsync();
    }
    
    private async void LicenseMenuItem_Click(object sender, RoutedEventArgs e)
    {
        await LicenseDialog.ShowDialogAsync(false);
    }

    /// <summary>
    /// Lets the user pick a single .log file and opens the verification dialog for its path. A
    /// cancelled picker returns null, and then nothing is shown.
    /// </summary>
    private async void VerifyRipLogMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var filePicker = new FileOpenPicker();
        // A WinUI desktop app must tie a FileOpenPicker to its window handle before showing it;
        // the main window is assumed non-null.
        InitializeWithWindow.Initialize(filePicker, WindowNative.GetWindowHandle(App.Current.MainWindow!));
        filePicker.FileTypeFilter.Add(".log");

        var pickedFile = await filePicker.PickSingleFileAsync();
        if (pickedFile == null)
            return;

        await VerifyRipLogDialog.ShowForFileAsync(pickedFile.Path);
    }

    private async void NetworkSACDMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The dialog calls back with the ISO path it produced, and the file is added with the
        // network SACD flag. If there is no view model by then, the ISO is not added.
        await NetworkSACDDialog.ShowDialogAsync(async isoPath =>
        {
            if (ViewModel is not null)
            {
                await ViewModel.AddFileAsync(isoPath, isNetworkSACD: true);
            }
        });
    }
    
    private async void HelpMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var options = new LauncherOptions();
        // Opens the help guide with the system's default handler for the URI.
        await Launcher.LaunchUriAsync(new System.Uri("https://app-help.example/guide/"), options);
    }
    
    private async void UpdatesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // User-initiated check
        await UpdateService.Instance.CheckForUpdatesAsync(this.XamlRoot);
    }

    // Renders a small markdown subset (**bold**, *italic*, `code`, [text](url))
    // into InlineCollection children. Any other characters pass through literally.
    internal static void AppendMarkdownInlines(InlineCollection inlines, string text)
    {
        // Plain characters collect in literal and are emitted as one Run by Flush whenever a
        // formatted span starts, and once at the end.
        var literal = new StringBuilder();

        void Flush()
        {
            if (literal.Length == 0)
                return;
            inlines.Add(new Run { Text = literal.ToString() });
            literal.Clear();
        }

        for (var i = 0; i < text.Length; i++)
        {
            // **bold**
            if (text[i] == '*' && i + 1 < text.Length && text[i + 1] == '*')
            {
                var end = text.IndexOf("**", i + 2, StringComparison.Ordinal);
                // end must exceed i+2, so empty content like "****" is not bold. It then falls to
                // the italic check, which also fails, and the '*' is kept literally.
                if (end > i + 2)
                {
                    Flush();
                    inlines.Add(new Bold { Inlines = { new Run { Text = text[(i + 2)..end] } } });
                    i = end + 1;
                    continue;
                }
            }

            // *italic*
            if (text[i] == '*')
            {
                // An unclosed '*' or "**" is appended as a literal character. Markers inside a
                // bold or italic span are not parsed again, so spans do not nest.
                var end = text.IndexOf('*', i + 1);
                if (end > i + 1)
                {
                    Flush();
                    inlines.Add(new Italic { Inlines = { new Run { Text = text[(i + 1)..end] } } });
                    i = end;
                    continue;
                }
            }

            // `code`
            if (text[i] == '`')
            {
                // Text between backticks becomes a Run in Consolas; an unclosed backtick stays
                // literal.
                var end = text.IndexOf('`', i + 1);
                if (end > i + 1)
                {
                    Flush();
                    inlines.Add(new Run
                    {
                        Text = text[(i + 1)..end],
                        FontFamily = new FontFamily("Consolas")
                    });
                    i = end;
                    continue;
                }
            }

            // [text](url) -- https only
            if (text[i] == '[')
            {
                // The label must be non-empty, and "(" must follow "]" directly.
                var labelEnd = text.IndexOf(']', i + 1);
                if (labelEnd > i + 1 &&
                    labelEnd + 1 < text.Length && text[labelEnd + 1] == '(')
                {
                    var urlEnd = text.IndexOf(')', labelEnd + 2);
                    // The target must parse as an absolute URI with the https scheme. Anything
                    // else, such as an http or relative target, is left as literal text and parsed
                    // again one character at a time.
                    if (urlEnd > labelEnd + 2 &&
                        Uri.TryCreate(text[(labelEnd + 2)..urlEnd], UriKind.Absolute, out var uri) &&
                        uri.Scheme == Uri.UriSchemeHttps)
                    {
                        Flush();
                        inlines.Add(new Hyperlink
                        {
                            NavigateUri = uri,
                            Inlines = { new Run { Text = text[(i + 1)..labelEnd] } }
                        });
                        // Leaves i on the closing ')' so the loop's increment resumes just after
                        // the link.
                        i = urlEnd;
                        continue;
                    }
                }
            }

            literal.Append(text[i]);
        }

        // Emits any trailing plain text. An empty input adds no inlines.
        Flush();
    }

    private async void SupportMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Passes this view's XamlRoot so the dialog opens in the same window as the view.
        await SupportDialog.ShowDialogAsync(XamlRoot);
    }
}
