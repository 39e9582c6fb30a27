using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using LosslessExtract.Core.Models;
using LosslessExtract.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace LosslessExtract.Views;

/// <summary>
/// Handlers that MainView.xaml names for its toolbar, the track rows and the root grid.
/// </summary>
public sealed partial class MainView
{
    private ICommand? _removeArtworkCommand;

    // The source and cue key of the chapter the inline cue-time box was opened for.
    private (MediaFile File, string Key)? _cueTimeChapter;

    /// <summary>
    /// Handed to the Artwork tab while the shown picture is the disc's own, so its menu can offer
    /// removal.
    /// </summary>
    private ICommand RemoveArtworkCommand => _removeArtworkCommand ??= new RelayCommand(() => RemoveArtwork_Click(this, new RoutedEventArgs()));

    private async void EditTagsButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null || sender is not FrameworkElement { Tag: TitleStreamDisplayItem item })
            return;

        // Tag search is licensed, as it is from a source's context menu.
        if (!ViewModel.IsLicensed)
        {
            ViewModel.ShowingLicenseRequiredAlert = true;
            return;
        }

        ViewModel.PrepareTagPanelOpen(item.ParentFile);
        await new TagSearchDialog { XamlRoot = XamlRoot }.ShowAsync();
    }

    // A row template can't x:Bind to the view model, so its play button hands the row over from here.
    private void PlayRowButton_Click(object sender, RoutedEventArgs e)
    {
        switch ((sender as FrameworkElement)?.DataContext)
        {
            case ChapterDisplayItem chapter: ViewModel?.PlayChapterCommand.Execute(chapter); break;
            case TitleStreamDisplayItem track: ViewModel?.PlayTrackCommand.Execute(track); break;
        }
    }

    // The grip captures the pointer and handles its own drag; these catch the moves, releases and
    // capture losses that reach the root instead, so a drag never stays stuck on.
    private void MainView_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_sidebarDragging)
            SidebarGrip_PointerMoved(SidebarGripStrip, e);
    }

    private void MainView_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_sidebarDragging)
            SidebarGrip_PointerReleased(SidebarGripStrip, e);
    }

    private void MainView_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        if (_sidebarDragging)
            SidebarGrip_PointerReleased(SidebarGripStrip, e);
    }

    /// <summary>
    /// A press outside the inline cue-time editor closes it and keeps what was typed.
    /// </summary>
    private void MainViewRootGrid_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        for (var element = e.OriginalSource as DependencyObject; element != null; element = VisualTreeHelper.GetParent(element))
        {
            if (element == CueTimeEditFlyout)
                return;
        }
        CloseCueTimeEdit();
    }

    // Enter, and a press the root grid never sees (a button takes the focus first), keep the typed time too.
    private void CueTimeEditTextBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter)
            return;
        e.Handled = true;
        CloseCueTimeEdit();
    }

    // The box's own context menu takes the focus while open and hands it back when it closes (Paste lands in the box).
    private void CueTimeEditTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (CueTimeEditTextBox.ContextFlyout is not { IsOpen: true })
            CloseCueTimeEdit();
    }

    private void CloseCueTimeEdit()
    {
        if (CueTimeEditFlyout.Visibility != Visibility.Visible)
            return;
        if (_cueTimeChapter is { } chapter)
            CueTimeEditorDialog.StoreCueTime(chapter.File, chapter.Key, CueTimeEditTextBox.Text);
        CueTimeEditFlyout.Visibility = Visibility.Collapsed;
    }

    private async void EjectButton_Click(object sender, RoutedEventArgs e)
    {
        // As with a row's eject button, nothing is ejected while an extraction or backup runs.
        if (ViewModel == null || ViewModel.IsExtracting || ViewModel.IsBackingUp)
            return;

        // The toolbar belongs to no single row, so every disc that can be ejected is.
        foreach (var file in ViewModel.Files.Where(f => f.IsEjectableDisc).ToList())
            await ViewModel.EjectDiscCommand.ExecuteAsync(file);
    }

    // The spectrum and scan-history buttons carry the view model's menus as their context flyouts;
    // a click opens the same menu.
    private void SpectrumMenuButton_Click(object sender, RoutedEventArgs e) => ShowContextFlyout(sender);

    private void SourceButton_Click(object sender, RoutedEventArgs e) => ShowContextFlyout(sender);

    private static void ShowContextFlyout(object sender)
    {
        if (sender is FrameworkElement { ContextFlyout: { } flyout } element)
            flyout.ShowAt(element);
    }

    private void SelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        // In a stream row the button selects that stream's chapters; on the toolbar, everything.
        if (sender is FrameworkElement { Tag: StreamDisplayItem item })
        {
            foreach (var chapter in item.ChapterItems)
                chapter.IsSelected = true;
            item.Stream.IsSelected = true;
            UpdateSelectedStreamIndices(item.ParentFile);
            return;
        }

        SetAllTracksSelected(true);
    }

    private void DeselectAllButton_Click(object sender, RoutedEventArgs e) => SetAllTracksSelected(false);

    /// <summary>
    /// Ticks or clears every track of every source, the way each row's own checkboxes do:
    /// streams (and so titles and SACD areas) through their streams, title chapters one by one,
    /// CD tracks through the file's track set.
    /// </summary>
    private void SetAllTracksSelected(bool selected)
    {
        if (ViewModel == null)
            return;

        foreach (var file in ViewModel.Files)
        {
            foreach (var stream in file.AvailableStreams)
                stream.IsSelected = selected;
            foreach (var title in file.TitleDisplayItems)
            {
                foreach (var chapter in title.ChapterItems)
                    chapter.IsSelected = selected;
            }
            foreach (var sacdItem in file.SACDTrackDisplayItems)
                sacdItem.RaiseIsSelectedChanged();
            file.SelectedTracks = selected ? file.CdTracks.Select(t => t.TrackNumber).ToHashSet() : new HashSet<int>();
            UpdateSelectedStreamIndices(file);
        }
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e) => SettingsMenuItem_Click(sender, e);

    /// <summary>
    /// The sources kept for quick return are the recent ones; the button lists them to reopen.
    /// </summary>
    private void FavoritesButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement button)
            return;

        var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        var entries = RecentFilesService.Instance.Entries;
        if (entries.Count == 0)
            menu.Items.Add(new MenuFlyoutItem { Text = "No Recent Items", IsEnabled = false });
        foreach (var (path, name) in entries)
        {
            var item = new MenuFlyoutItem { Text = name };
            item.Click += async (_, _) => await OpenRecentEntryAsync(path);
            menu.Items.Add(item);
        }
        menu.ShowAt(button);
    }

    private void BackupModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The picker lists the modes in order, so the index is the mode; writing back only a real
        // change keeps the one-way binding's own update from echoing.
        if (sender is ComboBox { SelectedIndex: >= 0 } comboBox && ViewModel is { } vm
            && vm.BackupModeChoice != comboBox.SelectedIndex)
        {
            vm.BackupModeChoice = comboBox.SelectedIndex;
        }
    }
}
