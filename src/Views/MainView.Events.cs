/*
 * Handles the main view's pointer, drag-and-drop and button events and forwards most of them to
 * the view model or to TagService. The artwork handlers read and write the album picture held in
 * TagService, then refresh the image, the removal command, the full-size overlay or the save
 * picker. The track, checkbox and paste handlers find the owning MediaFile, either from the
 * sender's Tag or by climbing the visual tree to the nearest element whose DataContext is a
 * MediaFile. They then update that file's selection sets or build per-chapter write closures for
 * the tracklist paste dialog. Shared state is the lazily cached _tagService and
 * _artworkFullSizeData, which holds the bytes shown in the full-size overlay.
 */
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Metadata;
using LosslessExtract.ViewModels;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;

namespace LosslessExtract.Views;

public sealed partial class MainView
{
    /// <summary>
    /// Resolves TagService from the app's service lookup on first use and caches it in _tagService,
    /// so every handler in this class reads and writes the same artwork state.
    /// </summary>
    private TagService TagService => _tagService ??= App.GetService<TagService>();

    // MARK: - Artwork Drop

    private async void UpdateArtworkDisplay()
    {
        // The pattern both rejects null and rejects a zero-length array; an empty array takes the
        // else branch and clears the image exactly as if there were no artwork.
        if (TagService.AlbumArtwork is { Length: > 0 } bytes)
        {
            // BitmapImage needs a random-access stream, so the artwork bytes are wrapped in a
            // MemoryStream; `using var` disposes it at the end of the block, after the awaited
            // decode has finished.
            var bitmap = new BitmapImage();
            using var stream = new System.IO.MemoryStream(bytes);
            await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
            ArtworkImage.Source = bitmap;
            // Only the disc's own embedded picture offers "Remove artwork"; a custom or
            // album-identification image replaces on drop / Identify Album instead.
            ArtworkTab.Flow.RemovalCommand = TagService.ArtworkIsUserSet ? null : RemoveArtworkCommand;
        }
        else
        {
            // With no artwork, the image is cleared and the removal command is dropped, so the tab
            // offers nothing to remove.
            ArtworkImage.Source = null;
            ArtworkTab.Flow.RemovalCommand = null;
        }
    }

    /// <summary>
    /// Every drag is accepted as a copy whatever it carries; only payloads with storage items get
    /// the caption and glyph, and whether a file is actually an image is checked only on drop.
    /// </summary>
    private void ArtworkTab_DragOver(object sender, Microsoft.UI.Xaml.DragEventArgs e)
    {
        e.AcceptedOperation = DataPackageOperation.Copy;
        if (e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            e.DragUIOverride.Caption = "Drop to set artwork";
            e.DragUIOverride.IsCaptionVisible = true;
            e.DragUIOverride.IsGlyphVisible = true;
        }

        // Keep the empty-state canvas reflecting the drop target.
        ArtworkPlaceholderIcon.Source = new BitmapImage(new Uri("ms-appx:///Assets/Icons/photo_fill.png"));
        ArtworkPlaceholderTitle.Text = "Drop artwork here";
        // A 2-pixel border and a fill in the same color at alpha 20 of 255 highlight the drop
        // zone; DragLeave resets the thickness and the fill.
        ArtworkDropBorder.BorderThickness = new Microsoft.UI.Xaml.Thickness(2);
        ArtworkDropBorder.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 120, 212));
        ArtworkDropBorder.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(20, 0, 120, 212));
    }

    /// <summary>
    /// Restores the empty-state icon and title and hides the border by setting its thickness to
    /// zero; the brush set during DragOver stays but draws nothing at zero thickness.
    /// </summary>
    private void ArtworkTab_DragLeave(object sender, Microsoft.UI.Xaml.DragEventArgs e)
    {
        ArtworkPlaceholderIcon.Source = new BitmapImage(new Uri("ms-appx:///Assets/Icons/photo.png"));
        ArtworkPlaceholderTitle.Text = "No artwork loaded";
        ArtworkDropBorder.BorderThickness = new Microsoft.UI.Xaml.Thickness(0);
        ArtworkDropBorder.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
    }

    private async void ArtworkTab_Drop(object sender, Microsoft.UI.Xaml.DragEventArgs e)
    {
        // Drops without storage items, such as plain text, are ignored.
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;

        var items = await e.DataView.GetStorageItemsAsync();
        // The lookup compares lowercased extensions, so "Cover.JPG" and "notes.txt" dropped
        // together select Cover.JPG, because ".JPG" lowers to ".jpg"; folders are skipped by
        // OfType<StorageFile>.
        var imageExts = new HashSet<string> { ".jpg", ".jpeg", ".png" };

        var imageFile = items.OfType<Windows.Storage.StorageFile>()
            .FirstOrDefault(f => imageExts.Contains(System.IO.Path.GetExtension(f.Name).ToLowerInvariant()));

        // No qualifying image among the dropped items means the drop is silently ignored.
        if (imageFile == null) return;

        var buffer = await Windows.Storage.FileIO.ReadBufferAsync(imageFile);
        // The PNG flag is taken from FileType with a case-insensitive comparison, so "Cover.PNG"
        // counts as PNG; of ImageConverter's result pair, only the converted bytes are kept.
        bool isPNG = imageFile.FileType.Equals(".png", StringComparison.OrdinalIgnoreCase);
        var (convertedBytes, _) = ImageConverter.ConvertForID3(buffer.ToArray(), isPNG);
        // The converted bytes, not the raw file contents, become the dropped artwork.
        await AttachDroppedArtworkAsync(convertedBytes);
    }

    // MARK: - Artwork Context Menu

    private void ArtworkImage_RightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
    {
    }

    private async void SaveArtwork_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var artwork = TagService.AlbumArtwork;
        // Without artwork, or with an empty array, the Save item does nothing.
        if (artwork is not { Length: > 0 }) return;
        await SaveArtworkBytesAsync(artwork);
    }

    /// <summary>
    /// Shared by the context-menu Save and the full-size overlay's Save. In a desktop WinUI app, a
    /// FileSavePicker must be tied to a window handle before it is shown, hence the main window's
    /// HWND.
    /// </summary>
    private async Task SaveArtworkBytesAsync(byte[] artwork)
    {
        var picker = new Windows.Storage.Pickers.FileSavePicker();
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.Current.MainWindow);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

        picker.SuggestedFileName = "artwork";
        // The picker offers only the .jpg extension; the bytes are written as they are, without
        // re-encoding.
        picker.FileTypeChoices.Add("JPEG Image", new List<string> { ".jpg" });

        var file = await picker.PickSaveFileAsync();
        // A null file means the user cancelled the picker, so nothing is written.
        if (file != null)
        {
            var buffer = artwork.AsBuffer();
            await Windows.Storage.FileIO.WriteBufferAsync(file, buffer);
        }
    }

    // MARK: - Artwork Double-Tap

    private async void ArtworkImage_DoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        // Decodes the artwork the same way as UpdateArtworkDisplay, but into the overlay image.
        // The same array is kept in _artworkFullSizeData, so the overlay's Save writes the bytes
        // being shown rather than re-reading TagService.
        if (TagService.AlbumArtwork is { Length: > 0 } bytes)
        {
            var bitmap = new BitmapImage();
            using var stream = new System.IO.MemoryStream(bytes);
            await bitmap.SetSourceAsync(stream.AsRandomAccessStream());
            ArtworkFullSizeImage.Source = bitmap;
            _artworkFullSizeData = bytes;
            ArtworkFullSizeOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
    }

    private async void ArtworkFullSizeSave_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Once Done has cleared the field, this Save does nothing.
        if (_artworkFullSizeData != null)
            await SaveArtworkBytesAsync(_artworkFullSizeData);
    }

    private void ArtworkFullSizeDone_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Hides the overlay and releases both the decoded image and the byte reference, so a later
        // double-tap decodes afresh.
        ArtworkFullSizeOverlay.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        ArtworkFullSizeImage.Source = null;
        _artworkFullSizeData = null;
    }

    // MARK: - Remove Artwork

    private void RemoveArtwork_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The bytes and the user-set flag are cleared before UpdateArtworkDisplay runs, so the
        // refresh sees no artwork, clears the image and removes the removal command.
        TagService.AlbumArtwork = null;
        TagService.ClearUserArtworkFlag();
        UpdateArtworkDisplay();
        ViewModel?.AppendLog("🗑️ Artwork removed\n");
    }

    // MARK: - Extract Button

    private async void ExtractButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The Extract button is a toggle: while any progress is active it cancels the running
        // operation, otherwise it starts extraction.
        if (ViewModel == null) return;

        if (ViewModel.IsAnyProgressActive)
        {
            ViewModel.CancelCurrentOperation();
        }
        else
        {
            await ViewModel.ExtractAsync();
        }
    }

    // MARK: - Track Action Buttons

    private void ExpandButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Row buttons carry their MediaFile in Tag; any other sender or Tag type is ignored.
        if (sender is Microsoft.UI.Xaml.Controls.Button btn && btn.Tag is MediaFile file)
        {
            file.IsExpanded = !file.IsExpanded;
        }
    }

    private void RemoveFileButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is Microsoft.UI.Xaml.Controls.Button btn && btn.Tag is MediaFile file)
        {
            ViewModel?.RemoveFileCommand.Execute(file);
        }
    }

    private void EjectDiscButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is Microsoft.UI.Xaml.Controls.Button btn && btn.Tag is MediaFile file)
        {
            // Ejecting is refused while an extraction or backup is running; the command's task is
            // started and the handler returns at once.
            if (ViewModel != null && (ViewModel.IsExtracting || ViewModel.IsBackingUp)) return;
            ViewModel?.EjectDiscCommand.ExecuteAsync(file);
        }
    }

    private async void DiscMenuButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is Microsoft.UI.Xaml.Controls.Button btn && btn.Tag is MediaFile file)
        {
            // When ViewModel is null, the coalesce yields a completed task, so the await finishes
            // immediately.
            await (ViewModel?.ToggleDiscMenuAsync(file) ?? Task.CompletedTask);
        }
    }

    private void FingerprintButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is Microsoft.UI.Xaml.Controls.Button btn && btn.Tag is MediaFile file)
        {
            // The same guard as Eject: no album identification while extracting or backing up.
            if (ViewModel != null && (ViewModel.IsExtracting || ViewModel.IsBackingUp)) return;
            ViewModel?.IdentifyAlbumCommand.ExecuteAsync(file);
        }
    }

    /// <summary>
    /// The community-tags button opens a dropdown: "Get tags" reads, "Submit tags" contributes back,
    /// so reading and contributing are distinct, obviously-intentional actions.
    /// </summary>
    private void CommunityButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is not Microsoft.UI.Xaml.Controls.Button button) return;
        // A new flyout is built on every click, so the items reflect the file's current state, and
        // it opens under the button's left edge.
        var menu = new MenuFlyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft };

        try
        {
            var file = button.Tag as MediaFile;
            var model = ViewModel?.BuildCommunityMenu(file);
            // A missing view model, a missing file, no menu model or an unsupported source all
            // collapse into one disabled explanatory item.
            if (ViewModel == null || file == null || model is not { IsSupportedSource: true })
            {
                menu.Items.Add(new MenuFlyoutItem { Text = "Community tags cover Blu-ray, DVD-Audio and SACD only", IsEnabled = false });
            }
            else
            {
                var get = new MenuFlyoutItem { Text = "Get community tags" };
                // The click lambdas capture this file, so each item acts on the row the menu was
                // opened from.
                get.Click += (_, _) => ViewModel.GetCommunityTagsCommand.ExecuteAsync(file);
                menu.Items.Add(get);

                if (model.CanSubmit)
                {
                    var submit = new MenuFlyoutItem { Text = "Submit tags" };
                    submit.Click += (_, _) => ViewModel.SubmitCommunityTagsCommand.ExecuteAsync(file);
                    menu.Items.Add(submit);
                }
                else
                {
                    // When submission isn't allowed, the item stays visible but disabled, with the
                    // model's reason appended to its text.
                    menu.Items.Add(new MenuFlyoutItem { Text = "Submit tags — " + model.SubmitDisabledReason, IsEnabled = false });
                }
            }
        }
        catch (Exception ex)
        {
            // Never let a menu-building failure malfunction the UI.
            System.Diagnostics.Debug.WriteLine("Community menu failed: " + ex.Message);
            // Clearing first removes any items added before the exception, so the menu shows only
            // the single unavailable entry.
            menu.Items.Clear();
            menu.Items.Add(new MenuFlyoutItem { Text = "Community tags are unavailable", IsEnabled = false });
        }

        menu.ShowAt(button);
    }

    /// <summary>Ask before Submit overwrites existing titles.</summary>
    private static Task<MainViewModel.CommunityReplaceChoice> ConfirmCommunityReplaceAsync(int existingTitles)
        => CommunityReplaceDialog.ShowDialogAsync(existingTitles);

    /// <summary>True when the user chooses "Submit anyway"; the Cancel primary is the default.</summary>
    private async Task<bool> ConfirmCommunityMismatchAsync(string fileName, string playlistLabel, int localChapters, int entryTitles)
    {
        // Cancel is the primary and default button, so pressing Enter or closing the dialog yields
        // Primary or None. Only the secondary "Submit anyway" returns true; chapter counts are
        // worded by ChapterCountFormatter.
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = "Pick the disc's main movie playlist",
            Content = fileName + " is selected as " + playlistLabel + ", which has " + ChapterCountFormatter.Format(localChapters) +
                ".\nUnchecking streams changes which playlist the program selects, not the chapters " +
                "playing in the app. Selecting the disc's own main movie playlist gives accurate " +
                "timestamps.\n\nSubmit the titles for " + ChapterCountFormatter.Format(entryTitles) + " anyway?",
            PrimaryButtonText = "Cancel",
            SecondaryButtonText = "Submit anyway",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
            XamlRoot = this.XamlRoot
        };
        return await dialog.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Secondary;
    }

    // MARK: - Stream Selection (CheckBox events)

    /// <summary>
    /// Set each checkbox's IsChecked from MediaFile state when it loads.
    /// </summary>
    private void StreamCheckBox_Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Climbs from the checkbox's parent to the first element whose DataContext is a MediaFile
        // and checks the box when that file's SelectedStreamIndices holds the stream's Index. If
        // no such element is found, IsChecked is left as the template set it.
        if (sender is not Microsoft.UI.Xaml.Controls.CheckBox checkBox || checkBox.Tag is not AudioStream stream) return;
        for (var element = checkBox.Parent; element != null; element = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element))
        {
            if (element is not Microsoft.UI.Xaml.FrameworkElement fe) continue;
            if (fe.DataContext is not MediaFile file) continue;
            checkBox.IsChecked = file.SelectedStreamIndices.Contains(stream.Index);
            return;
        }
    }

    /// <summary>
    /// The stream list is one shared template, so the Tag type identifies which list the
    /// row came from: a StreamDisplayItem toggles a whole title/playlist group, an AudioStream
    /// toggles a single track.
    /// </summary>
    private void StreamCheckBox_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is not Microsoft.UI.Xaml.Controls.CheckBox checkBox) return;

        if (checkBox.Tag is StreamDisplayItem displayItem)
        {
            // The new state is the inverse of the model's IsSelected flag, not the checkbox's own
            // IsChecked, so the display item stays the authority for group selection.
            var selecting = !displayItem.IsSelected;

            // Group toggle: mirror every underlying chapter into SelectedMkvChapters
            // and force the chapter cache to rebuild.
            if (displayItem.ParentFile.MkvChapters != null)
            {
                foreach (var chapter in displayItem.ParentFile.MkvChapters)
                {
                    // Chapter ids are "stream:chapter"; a chapter without a number uses Index + 1.
                    // For example, stream 3 and the first chapter (Index 0) with no number give
                    // "3:1".
                    var chapterNumber = chapter.ChapterNumber ?? chapter.Index + 1;
                    var id = $"{displayItem.StreamIndex}:{chapterNumber}";
                    if (selecting)
                        displayItem.ParentFile.SelectedMkvChapters.Add(id);
                    else
                        displayItem.ParentFile.SelectedMkvChapters.Remove(id);
                }

                // The list is set to null and then back to the same list, so two assignments are
                // made.
                var chapters = displayItem.ParentFile.MkvChapters;
                displayItem.ParentFile.MkvChapters = null;
                displayItem.ParentFile.MkvChapters = chapters;
                // Only after the chapter set changes is the selection count notified; if
                // MkvChapters is null, only the group's IsSelected flips.
                displayItem.ParentFile.NotifySelectionCountChanged();
            }

            displayItem.IsSelected = selecting;
            return;
        }

        // By the time Click fires, the checkbox has already toggled, so IsChecked is the state the
        // user just chose.
        if (checkBox.Tag is AudioStream stream)
        {
            // Update SelectedStreamIndices directly.
            for (var element = checkBox.Parent; element != null; element = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element))
            {
                if (element is not Microsoft.UI.Xaml.FrameworkElement fe) continue;
                if (fe.DataContext is not MediaFile file) continue;

                // Only the nearest MediaFile is updated; the break stops the climb there.
                if (checkBox.IsChecked == true)
                {
                    file.SelectedStreamIndices.Add(stream.Index);
                }
                else
                {
                    file.SelectedStreamIndices.Remove(stream.Index);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Expand/collapse the 2CH or 6CH track panel.
    /// </summary>
    private void AreaChevronButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The Tag names the area. "2CH" notifies Is2CHExpanded and any other tag notifies
        // Is6CHExpanded, after the tag is toggled in ExpandedAreas, so bindings re-read the right
        // flag.
        if (sender is not Microsoft.UI.Xaml.Controls.Button btn || btn.Tag is not string areaTag) return;
        for (var element = btn.Parent; element != null; element = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element))
        {
            if (element is not Microsoft.UI.Xaml.FrameworkElement fe) continue;
            if (fe.DataContext is not MediaFile file) continue;

            if (file.ExpandedAreas.Contains(areaTag))
                file.ExpandedAreas.Remove(areaTag);
            else
                file.ExpandedAreas.Add(areaTag);
            file.RaisePropertyChanged(areaTag == "2CH" ? "Is2CHExpanded" : "Is6CHExpanded");
            break;
        }
    }

    // MARK: - Multi-Track Selection Mode

    /// <summary>
    /// Tapping a track row toggles its selection.
    /// </summary>
    private void TrackRow_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        // Only rows tagged with an AudioStream respond; the tap changes the stream's flag and
        // nothing else here.
        if (sender is not Microsoft.UI.Xaml.FrameworkElement fe || fe.Tag is not AudioStream stream) return;
        // Toggle via IsSelected setter (single source of truth)
        stream.IsSelected = !stream.IsSelected;
    }

    /// <summary>
    /// Checkbox Click handler — updates SelectedStreamIndices so CheckBox and tap both work.
    /// </summary>
    private void TrackCheckBox_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is not Microsoft.UI.Xaml.Controls.CheckBox cb) return;
        if (cb.Tag is not AudioStream stream) return;
        if (ViewModel == null) return;

        // Find the MediaFile that owns this stream
        var file = ViewModel.Files.FirstOrDefault(f => f.AvailableStreams.Contains(stream));
        if (file == null) return;

        // Schedule the sync so it runs after the current event handling.
        DispatcherQueue.TryEnqueue(() => UpdateSelectedStreamIndices(file));
    }

    /// <summary>
    /// Rebuilds the index set from each stream's IsSelected flag and assigns a new HashSet rather
    /// than editing the old one. For example, streams with indices 1, 2 and 3, where 1 and 3 are
    /// selected, give {1, 3}.
    /// </summary>
    private void UpdateSelectedStreamIndices(MediaFile file)
    {
        var newIndices = new HashSet<int>();
        foreach (var stream in file.AvailableStreams)
        {
            if (stream.IsSelected)
                newIndices.Add(stream.Index);
        }
        file.SelectedStreamIndices = newIndices;
    }

    // MARK: - Chapter Paste Actions

    /// <summary>
    /// Paste button under an MKV title stream's chapter list in the Tracks tab:
    /// the stream key pairs with each chapter's own number.
    /// </summary>
    private async void PasteTracklistButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Builds one TracklistChapter per chapter row. Each Write closure captures the file, the
        // metadata path, the chapter number and the title stream key, so the dialog can store
        // pasted titles later without knowing how they are keyed.
        if (sender is not Microsoft.UI.Xaml.Controls.Button button || button.Tag is not StreamDisplayItem itemDisplay) return;

        var file = itemDisplay.ParentFile;
        var cmm = ChapterMetadataManager.Shared;
        var writes = new List<TracklistChapter>();
        var streamKey = itemDisplay.Stream.TitleStreamKey;
        // A mounted Blu-ray image is keyed by its mount point, where the rows look its titles up.
        var metadataPath = !string.IsNullOrEmpty(file.MountPoint) ? file.MountPoint : file.FilePath;
        foreach (var chapter in itemDisplay.ChapterItems)
        {
            var captured = chapter;
            // Same fallback as the checkbox ids: no ChapterNumber means Index + 1.
            var chapterNum = captured.Chapter.ChapterNumber ?? captured.Chapter.Index + 1;
            writes.Add(new TracklistChapter
            {
                CurrentTitle = captured.DisplayName,
                Write = title =>
                {
                    // Blu-ray folders with a known title index are keyed by title index and
                    // chapter number. Everything else gets a zero-based chapter position plus the
                    // SACD flag; chapter number 4 becomes position 3.
                    if (file.IsBDMV && captured.TitleIndex.HasValue)
                        cmm.SetUserTitle(title, metadataPath, captured.TitleIndex.Value, chapterNum, streamKey);
                    else
                        cmm.SetUserTitle(title, metadataPath, chapterNum - 1, file.IsSACD, streamKey);
                }
            });
        }
        // With no chapters there is nothing to paste, so no dialog opens.
        if (writes.Count == 0) return;

        await TracklistPasteDialog.ShowDialogAsync(new TracklistTarget
        {
            File = file,
            GroupLabel = $"{itemDisplay.DisplayName} — {writes.Count} chapters",
            Chapters = writes
        });
    }

    /// <summary>
    /// Paste button under a DVD/Blu-ray title's expanded chapter list in the Tracks tab.
    /// </summary>
    private async void PasteTracklistTitleButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // DVD and Blu-ray titles are keyed by title number and chapter number under the mount
        // point, or under the file path when nothing is mounted.
        if (sender is not Microsoft.UI.Xaml.Controls.Button button || button.Tag is not TitleDisplayItem titleItem) return;

        var file = titleItem.ParentFile;
        var cmm = ChapterMetadataManager.Shared;
        var writes = new List<TracklistChapter>();
        var metadataPath = !string.IsNullOrEmpty(file.MountPoint) ? file.MountPoint : file.FilePath;
        foreach (var chapter in titleItem.ChapterItems)
        {
            var captured = chapter;
            var chapterNum = captured.Chapter.ChapterNumber ?? captured.Chapter.Index + 1;
            writes.Add(new TracklistChapter
            {
                CurrentTitle = captured.DisplayName,
                Write = t => cmm.SetUserTitle(t, metadataPath, captured.TitleNumber, chapterNum)
            });
        }
        if (writes.Count == 0) return;

        await TracklistPasteDialog.ShowDialogAsync(new TracklistTarget
        {
            File = file,
            GroupLabel = $"Title {titleItem.TitleNumber} — {writes.Count} chapters",
            Chapters = writes
        });
    }

    /// <summary>
    /// Paste button atop a SACD 2CH/6CH track list, pasted top-to-bottom in track order.
    /// </summary>
    private async void PasteTracklistSacdButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is not Microsoft.UI.Xaml.Controls.Button button || button.Tag is not string areaTag) return;

        // The button's Tag holds the area string, so the owning file is found by climbing the
        // visual tree instead.
        var file = FindParentMediaFile(sender as Microsoft.UI.Xaml.FrameworkElement);
        if (file == null) return;

        var cmm = ChapterMetadataManager.Shared;
        // "2CH" picks the stereo list; any other tag picks the 6CH list.
        var areaItems = areaTag == "2CH" ? file.SACDTrackDisplayItems2CH : file.SACDTrackDisplayItems6CH;
        var writes = new List<TracklistChapter>();
        foreach (var track in areaItems)
        {
            var captured = track;
            // Index is the fallback when the stream has no track number
            var trackNumber = captured.Stream.TrackNumber ?? captured.Stream.Index;
            writes.Add(new TracklistChapter
            {
                CurrentTitle = captured.Title,
                Write = t => cmm.SetUserTitleForTrack(t, file.FilePath, trackNumber, isSACD: true)
            });
        }
        if (writes.Count == 0) return;

        await TracklistPasteDialog.ShowDialogAsync(new TracklistTarget
        {
            File = file,
            GroupLabel = $"{areaTag} area — {writes.Count} tracks",
            Chapters = writes
        });
    }

    /// <summary>
    /// Paste button atop a CD file's own track list (titles keyed by disc ID + track).
    /// </summary>
    private async void PasteTracklistCdButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var file = FindParentMediaFile(sender as Microsoft.UI.Xaml.FrameworkElement);
        // CD titles are keyed by disc ID, so a file without one offers no paste.
        if (file == null || string.IsNullOrEmpty(file.CdDiscID)) return;

        var cmm = ChapterMetadataManager.Shared;
        var discID = file.CdDiscID;
        var writes = new List<TracklistChapter>();
        foreach (var track in file.CDTrackDisplayItems)
        {
            var captured = track;
            writes.Add(new TracklistChapter
            {
                CurrentTitle = captured.DisplayTitle,
                Write = t => cmm.SetUserTitleWithDiscID(t, discID, captured.Track.TrackNumber)
            });
        }
        if (writes.Count == 0) return;

        await TracklistPasteDialog.ShowDialogAsync(new TracklistTarget
        {
            File = file,
            GroupLabel = $"{writes.Count} tracks",
            Chapters = writes
        });
    }

    /// <summary>
    /// Unlike the checkbox loops, which start at Parent, this climb tests the starting element
    /// itself first. A null start, or no MediaFile anywhere up the tree, returns null.
    /// </summary>
    private static MediaFile? FindParentMediaFile(Microsoft.UI.Xaml.FrameworkElement? start)
    {
        for (Microsoft.UI.Xaml.DependencyObject? element = start; element != null; element = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(element))
        {
            if (element is Microsoft.UI.Xaml.FrameworkElement { DataContext: MediaFile file })
                return file;
        }
        return null;
    }
}
