using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Metadata;
using LosslessExtract.Core.Services.Preview;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.System;

namespace LosslessExtract.Views
{
    public sealed partial class MainView : UserControl, IVideoFrameSink
    {
        #region Inline Chapter Name Editing Tool

        /// <summary>
        /// Selects every track on the disc. The new set is built from CdTracks and assigned whole,
        /// and a HashSet drops any repeated track number.
        /// </summary>
        private void CDSelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null)
            {
                var file = btn.Tag as MediaFile;
                if (file != null)
                {
                    var tracks = new HashSet<int>();
                    foreach (var track in file.CdTracks) tracks.Add(track.TrackNumber);
                    file.SelectedTracks = tracks;
                }
            }
        }

        /// <summary>
        /// Clears the selection by assigning a fresh empty set rather than emptying the existing
        /// one.
        /// </summary>
        private void CDDeselectAllButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null)
            {
                var file = btn.Tag as MediaFile;
                if (file != null)
                {
                    file.SelectedTracks = new HashSet<int>();
                }
            }
        }

        /// <summary>
        /// Handle double-tap on chapter name TextBlock to start editing.
        /// </summary>
        private void ChapterName_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            if (sender is not TextBlock textBlock) return;

            // Read the edit key from the TextBlock's Tag property
            var editInfo = textBlock.Tag as ChapterEditInfo;
            if (editInfo == null) return;

            StartChapterEdit(textBlock, editInfo);
        }

        /// <summary>
        /// Handle double-tap on CD Album Artist to start editing.
        /// </summary>
        private void CdArtist_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            if (sender is not TextBlock textBlock) return;
            var file = textBlock.Tag as MediaFile;
            if (file == null) return;

            string discId = file.CdDiscID;
            // Album and artist names are stored per disc ID, so a disc without one cannot be
            // edited here.
            if (string.IsNullOrEmpty(discId)) return;

            // Lookup order is the user's saved name for this disc, then the name read from the
            // disc, then an empty string.
            string currentTitle = ChapterMetadataManager.Shared.GetAlbumArtistWithDiscID(discId) ?? file.CdArtist ?? "";

            var editInfo = new ChapterEditInfo
            {
                EditKey = $"cd_artist_{file.Id}",
                File = file,
                CurrentTitle = currentTitle
            };

            StartChapterEdit(textBlock, editInfo);
        }

        /// <summary>
        /// Handle double-tap on CD Album Title to start editing.
        /// </summary>
        private void CdAlbum_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            if (sender is not TextBlock textBlock) return;
            var file = textBlock.Tag as MediaFile;
            if (file == null) return;

            string discId = file.CdDiscID;
            if (string.IsNullOrEmpty(discId)) return;

            // Same lookup order as the artist: the saved album title, then the disc's title, then
            // an empty string.
            string currentTitle = ChapterMetadataManager.Shared.GetAlbumTitleWithDiscID(discId) ?? file.CdAlbumTitle ?? "";

            var editInfo = new ChapterEditInfo
            {
                EditKey = $"cd_album_{file.Id}",
                File = file,
                CurrentTitle = currentTitle
            };

            StartChapterEdit(textBlock, editInfo);
        }

        /// <summary>
        /// Start editing a chapter name TextBlock.
        /// </summary>
        private void StartChapterEdit(TextBlock textBlock, ChapterEditInfo editInfo)
        {
            // Cancel any existing edit
            CancelChapterEdit();

            _editingChapterKey = editInfo.EditKey;
            _editingFile = editInfo.File;
            _editingTextBlock = textBlock;

            // Create a TextBox to replace the TextBlock
            var editBox = new TextBox
            {
                Text = textBlock.Text,
                FontSize = textBlock.FontSize,
                Padding = new Thickness(2),
                MinWidth = 100,
                MaxWidth = 300,
                Height = 24,
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(0)
            };

            editBox.KeyDown += EditBox_KeyDown;
            editBox.LostFocus += EditBox_LostFocus;

            _activeEditBox = editBox;

            // Replace TextBlock with TextBox in the parent container
            if (textBlock.Parent is Grid parentGrid)
            {
                int column = Grid.GetColumn(textBlock);
                // The TextBlock is collapsed rather than removed, so CleanupEditBox can find it
                // again as the collapsed TextBlock in the same parent and show it.
                textBlock.Visibility = Visibility.Collapsed;
                // Placing the TextBox in the TextBlock's column puts it in the same Grid cell the
                // hidden label occupied.
                Grid.SetColumn(editBox, column);
                parentGrid.Children.Add(editBox);
                editBox.Focus(FocusState.Programmatic);
                editBox.SelectAll();
            }
            else if (textBlock.Parent is StackPanel parentStack)
            {
                int index = parentStack.Children.IndexOf(textBlock);
                textBlock.Visibility = Visibility.Collapsed;
                // Inserting right after the hidden TextBlock keeps the box at the label's position
                // in the stack.
                parentStack.Children.Insert(index + 1, editBox);
                editBox.Focus(FocusState.Programmatic);
                editBox.SelectAll();
            }
        }

        /// <summary>
        /// Handle key presses in the inline edit TextBox.
        /// </summary>
        private void EditBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter)
            {
                // Capture edit state before save (which clears fields)
                var editingKey = _editingChapterKey;
                var editingFile = _editingFile;

                // Save and apply the new name
                SaveChapterEdit();
                e.Handled = true;

                // Advance to next editable row
                if (!string.IsNullOrEmpty(editingKey) && editingFile != null)
                {
                    AdvanceToNextEdit(editingKey, editingFile);
                }
            }
            else if (e.Key == VirtualKey.Escape)
            {
                // Cancel edit
                CancelChapterEdit();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handle focus loss from the inline edit TextBox.
        /// </summary>
        private void EditBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Cleanup clears _activeEditBox, so this saves only while an edit is still open.
            if (_activeEditBox != null)
            {
                SaveChapterEdit();
            }
        }

        /// <summary>
        /// Save the edited chapter name and update metadata.
        /// </summary>
        private void SaveChapterEdit()
        {
            // A half-set edit state is discarded instead of saved.
            if (_activeEditBox == null || _editingFile == null || string.IsNullOrEmpty(_editingChapterKey))
            {
                CancelChapterEdit();
                return;
            }

            string newTitle = _activeEditBox.Text?.Trim();
            // An empty or whitespace-only entry cancels, so the previous name stays in place.
            if (string.IsNullOrEmpty(newTitle))
            {
                CancelChapterEdit();
                return;
            }

            // Parse the edit key
            var parts = _editingChapterKey.Split('_');
            // The first underscore-separated part of the key picks the media kind. The remaining
            // parts carry numbers whose positions differ by kind.
            string editType = parts[0]; // "cd", "audioTS", "chapter", "sacd", "bdmv" or "mkv"

            // The mount point is preferred; a plain file falls back to its own path.
            string mountPath = !string.IsNullOrEmpty(_editingFile.MountPoint)
                ? _editingFile.MountPoint
                : _editingFile.FilePath;

            string discId = _editingFile.DiscID;
            if (string.IsNullOrEmpty(discId))
            {
                // With no stored disc ID, one is derived from the path. The SACD flag is passed to
                // the generator.
                discId = Core.Services.Metadata.DiscIDGenerator.GenerateDiscID(mountPath,
                    _editingFile.IsSACD || _editingFile.IsNetworkSACD);
            }

            // For audio CDs, CdDiscID replaces any other ID. This keeps saved names under the same
            // ID that the double-tap handlers read back with GetAlbumTitleWithDiscID and
            // GetAlbumArtistWithDiscID.
            if (_editingFile.IsAudioCD && !string.IsNullOrEmpty(_editingFile.CdDiscID))
                discId = _editingFile.CdDiscID;

            if (string.IsNullOrEmpty(discId))
            {
                CancelChapterEdit();
                return;
            }

            switch (editType)
            {
                case "cd":
                    // Audio CD: key format "cd_album", "cd_artist" or "cd_..._{trackNumber}"
                    if (parts.Length >= 2 && parts[1] == "album")
                    {
                        ChapterMetadataManager.Shared.SetAlbumTitleWithDiscID(newTitle, discId);
                        _editingFile.CdAlbumTitle = newTitle;
                    }
                    else if (parts.Length >= 2 && parts[1] == "artist")
                    {
                        ChapterMetadataManager.Shared.SetAlbumArtistWithDiscID(newTitle, discId);
                        _editingFile.CdArtist = newTitle;
                    }
                    else if (parts.Length >= 4 && int.TryParse(parts[3], out int cdTrackNumber))
                    {
                        ChapterMetadataManager.Shared.SetUserTitleWithDiscID(
                            newTitle, discId, cdTrackNumber);
                    }
                    break;
                case "audioTS":
                    if (parts.Length < 3 || !int.TryParse(parts[1], out int titleNumber) ||
                        !int.TryParse(parts[2], out int chapterNumber)) break;
                    ChapterMetadataManager.Shared.SetUserTitleWithDiscID(
                        newTitle, discId,
                        $"title_{titleNumber}_chapter_{chapterNumber}",
                        mountPath, null);
                    break;

                case "chapter":
                    if (parts.Length < 2 || !int.TryParse(parts[1], out int chapterNum)) break;
                    ChapterMetadataManager.Shared.SetUserTitleWithDiscID(
                        newTitle, discId, $"chapter_{chapterNum}",
                        mountPath, null);
                    break;

                case "sacd":
                    // SACD track: key format "sacd_{trackNumber}"
                    if (parts.Length < 2 || !int.TryParse(parts[1], out int sacdTrackNum)) break;
                    ChapterMetadataManager.Shared.SetUserTitleWithDiscID(
                        newTitle, discId, $"track_{sacdTrackNum}",
                        mountPath, null);
                    break;

                case "bdmv":
                    // BDMV stream chapter: key format "bdmv_{streamIndex}_{chapterNumber}"
                    if (parts.Length < 3 || !int.TryParse(parts[1], out int streamIdx) ||
                        !int.TryParse(parts[2], out int bdmvChapterNum)) break;

                    // Find the stream's TitleStreamKey (stable index from source playlist)
                    var bdmvStream = _editingFile.AvailableStreams.FirstOrDefault(s => s.Index == streamIdx);
                    if (bdmvStream?.TitleIndex == null) break;
                    ChapterMetadataManager.Shared.SetUserTitleWithDiscID(
                        newTitle, discId,
                        $"title_{bdmvStream.TitleIndex.Value}_chapter_{bdmvChapterNum}",
                        mountPath, bdmvStream.TitleStreamKey);
                    break;

                case "mkv":
                    // MKV stream chapter: key format "mkv_{streamIndex}_{chapterNumber}"
                    if (parts.Length < 3 || !int.TryParse(parts[1], out int mkvStreamIdx) ||
                        !int.TryParse(parts[2], out int mkvChapterNum)) break;

                    // Find the stream's TitleStreamKey
                    var mkvStream = _editingFile.AvailableStreams.FirstOrDefault(s => s.Index == mkvStreamIdx);
                    ChapterMetadataManager.Shared.SetUserTitleWithDiscID(
                        newTitle, discId,
                        $"chapter_{mkvChapterNum - 1}", // MKV chapter numbers are displayed 1-based, storage is 0-based
                        mountPath,
                        mkvStream?.TitleStreamKey);
                    break;

                default:
                    if (parts.Length >= 4 && int.TryParse(parts[3], out int trackNum))
                        ChapterMetadataManager.Shared.SetUserTitleWithDiscID(newTitle, discId, trackNum);
                    break;
            }

            // Store the new title to apply in cleanup
            _newTitleToApply = newTitle;

            // Refresh displayed chapter names so the edited name appears without a full refresh
            var editedFile = _editingFile;

            // Cancel/cleanup the edit and restore TextBlock with new title
            CleanupEditBox();

            editedFile?.RefreshChapterDisplayNamesInPlace();
        }

        /// <summary>
        /// Cancel the current edit without saving.
        /// </summary>
        private void CancelChapterEdit()
        {
            // Clearing the pending title first means cleanup only reveals the old text and never
            // writes a new one.
            _newTitleToApply = null;
            CleanupEditBox();
        }

        /// <summary>
        /// Clean up the edit TextBox and restore the TextBlock.
        /// </summary>
        private void CleanupEditBox()
        {
            // A second call does nothing, so calling Save and then Cancel, or Cancel twice, is
            // harmless.
            if (_activeEditBox == null) return;

            // Handlers are detached before the box leaves the tree. Removing a focused box can
            // raise LostFocus, and that would otherwise re-enter SaveChapterEdit partway through
            // cleanup.
            _activeEditBox.KeyDown -= EditBox_KeyDown;
            _activeEditBox.LostFocus -= EditBox_LostFocus;

            // Find and remove the edit box from the parent container
            if (_activeEditBox.Parent is Grid parentGrid)
            {
                parentGrid.Children.Remove(_activeEditBox);

                // Restore the original TextBlock to visible
                foreach (var child in parentGrid.Children)
                {
                    // The label to restore is recognised as the first collapsed TextBlock in the
                    // parent.
                    if (child is TextBlock tb && tb.Visibility == Visibility.Collapsed)
                    {
                        // Update text to the new name and show it
                        if (!string.IsNullOrEmpty(_newTitleToApply))
                        {
                            tb.Text = _newTitleToApply;
                        }
                        tb.Visibility = Visibility.Visible;
                        break;
                    }
                }
            }
            else if (_activeEditBox.Parent is StackPanel parentStack)
            {
                parentStack.Children.Remove(_activeEditBox);

                // Restore the original TextBlock to visible
                foreach (var child in parentStack.Children)
                {
                    if (child is TextBlock tb && tb.Visibility == Visibility.Collapsed)
                    {
                        // Update text to the new name and show it
                        if (!string.IsNullOrEmpty(_newTitleToApply))
                        {
                            tb.Text = _newTitleToApply;
                        }
                        tb.Visibility = Visibility.Visible;
                        break;
                    }
                }
            }

            // Every edit field is reset together, so the next StartChapterEdit begins from an
            // empty state.
            _activeEditBox = null;
            _editingChapterKey = null;
            _editingFile = null;
            _editingTextBlock = null;
            _newTitleToApply = null;
        }

        #endregion

        #region Edit Advance
        /// <summary>
        /// Advance the edit focus to the next editable chapter/track row
        /// after pressing Enter on the current one.
        /// </summary>
        private void AdvanceToNextEdit(string currentKey, MediaFile file)
        {
            // At the last row no next item exists, and the edit simply ends.
            var nextEditInfo = GetNextEditInfo(currentKey, file);
            if (nextEditInfo == null) return;

            // Defer so the XAML collection has fully updated
            DispatcherQueue.TryEnqueue(() =>
            {
                // Special case: CD artist → album transition (different XAML elements)
                if (currentKey.StartsWith("cd_artist_") && nextEditInfo.EditKey.StartsWith("cd_album_"))
                {
                    // The album TextBlock's Tag is a MediaFile, not a ChapterEditInfo, so it needs
                    // its own structural search rather than a key match.
                    var albumTextBlock = FindCdAlbumTextBlock(this, file);
                    if (albumTextBlock != null)
                        StartChapterEdit(albumTextBlock, nextEditInfo);
                    return;
                }

                var next = FindTextBlockByEditKey(this, nextEditInfo.EditKey);
                if (next != null)
                    StartChapterEdit(next, nextEditInfo);
            });
        }

        /// <summary>
        /// Determine the next editable chapter/track after the given key.
        /// </summary>
        private ChapterEditInfo GetNextEditInfo(string currentKey, MediaFile file)
        {
            // The key is parsed the same way as in SaveChapterEdit, so both methods must agree on
            // its layout for every kind.
            var parts = currentKey.Split('_');
            string editType = parts[0];

            switch (editType)
            {
                case "cd":
                    // Audio CD tracks
                    if (parts.Length >= 2 && (parts[1] == "album" || parts[1] == "artist"))
                    {
                        // From CD artist to CD album (artist pinned at top of XAML, album in per-track rows)
                        if (parts[1] == "artist")
                        {
                            // Artist advances to album. The album sits elsewhere in the template,
                            // and the edit is built here with the same title fallback that
                            // CdAlbum_DoubleTapped uses.
                            string disc = file.CdDiscID;
                            if (string.IsNullOrEmpty(disc)) return null;
                            string albumTitle = ChapterMetadataManager.Shared.GetAlbumTitleWithDiscID(disc)
                                ?? file.CdAlbumTitle
                                ?? "";
                            return new ChapterEditInfo
                            {
                                EditKey = $"cd_album_{file.Id}",
                                File = file,
                                CurrentTitle = albumTitle
                            };
                        }
                        // album is the last in the CD item block — nothing to advance to
                        return null;
                    }
                    if (parts.Length >= 4 && int.TryParse(parts[3], out int cdTrackNum))
                    {
                        var cdItems = file.CDTrackDisplayItems;
                        // The next row is chosen by list position, not by track number + 1, so
                        // gaps in numbering are stepped over. For example, tracks 3, 5, 6 go 3 →
                        // 5.
                        int cdIdx = cdItems.FindIndex(t => t.Track.TrackNumber == cdTrackNum);
                        if (cdIdx >= 0 && cdIdx + 1 < cdItems.Count)
                            return cdItems[cdIdx + 1].EditInfo;
                    }
                    break;

                case "audioTS":
                    if (parts.Length < 3 || !int.TryParse(parts[1], out int titleNum) ||
                        !int.TryParse(parts[2], out int chapterNum)) break;

                    // Find the title's display item by title number in the flat TitleDisplayItems list
                    var titleItem = file.TitleDisplayItems.FirstOrDefault(t => t.TitleNumber == titleNum);
                    if (titleItem == null) break;

                    // Find the chapter within the title
                    var chapterItems = titleItem.ChapterItems;
                    // Chapters advance only within the same title; the last chapter of a title
                    // does not move on to the next title.
                    int chapterIdx = chapterItems.FindIndex(c => c.Chapter.ChapterNumber == chapterNum);
                    if (chapterIdx >= 0 && chapterIdx + 1 < chapterItems.Count)
                        return chapterItems[chapterIdx + 1].EditInfo;
                    break;

                case "mkv":
                    if (parts.Length < 3 || !int.TryParse(parts[1], out int mkvStreamIdx) ||
                        !int.TryParse(parts[2], out int mkvChapterNum)) break;

                    var mkvStream = file.StreamDisplayItems.FirstOrDefault(s => s.StreamIndex == mkvStreamIdx);
                    if (mkvStream == null) break;
                    var mkvChapters = mkvStream.ChapterItems;
                    // Chapters are matched by displayed 1-based number: ChapterNumber if set, else
                    // Index + 1. So Index 2 with no ChapterNumber matches key chapter 3.
                    // SaveChapterEdit stores that same mkv chapter as "chapter_2".
                    int mkvIdx = mkvChapters.FindIndex(c =>
                        (c.Chapter.ChapterNumber ?? (c.Chapter.Index + 1)) == mkvChapterNum);
                    if (mkvIdx >= 0 && mkvIdx + 1 < mkvChapters.Count)
                        return mkvChapters[mkvIdx + 1].EditInfo;
                    break;

                case "bdmv":
                    if (parts.Length < 3 || !int.TryParse(parts[1], out int bdmvStreamIdx) ||
                        !int.TryParse(parts[2], out int bdmvChapterNum)) break;

                    var bdmvStream = file.StreamDisplayItems.FirstOrDefault(s => s.StreamIndex == bdmvStreamIdx);
                    if (bdmvStream == null) break;
                    var bdmvChapters = bdmvStream.ChapterItems;
                    int bdmvIdx = bdmvChapters.FindIndex(c =>
                        (c.Chapter.ChapterNumber ?? (c.Chapter.Index + 1)) == bdmvChapterNum);
                    if (bdmvIdx >= 0 && bdmvIdx + 1 < bdmvChapters.Count)
                        return bdmvChapters[bdmvIdx + 1].EditInfo;
                    break;

                case "sacd":
                    // SACD track: key = "sacd_{trackNumber}"
                    // SACD items use Stream.TrackNumber (not chapter.ChapterNumber)
                    if (parts.Length < 2 || !int.TryParse(parts[1], out int sacdTrackNum)) break;

                    // Search the album-specific track lists (2CH/6CH based on layer),
                    // NOT TrackDisplayItems which pre-combines both layers by track number
                    var ch2Items = file.SACDTrackDisplayItems2CH;
                    var ch6Items = file.SACDTrackDisplayItems6CH;
                    // The 2CH list is searched first. A track number present in both layers
                    // therefore advances within the 2CH list, and the 6CH list is used only when
                    // the number is absent from 2CH or is its last entry.
                    int sacdIdx = ch2Items.FindIndex(t => (t.Stream.TrackNumber ?? t.Stream.Index) == sacdTrackNum);
                    if (sacdIdx >= 0 && sacdIdx + 1 < ch2Items.Count)
                    {
                        var nextSacdItem = ch2Items[sacdIdx + 1];
                        // TrackNumber falls back to the stream Index, the same rule used in the
                        // match above. This keeps the new "sacd_{n}" key findable on the next
                        // Enter.
                        int nextTrackNum = nextSacdItem.Stream.TrackNumber ?? nextSacdItem.Stream.Index;
                        string nextTitle = nextSacdItem.Title;
                        return new ChapterEditInfo
                        {
                            EditKey = $"sacd_{nextTrackNum}",
                            File = file,
                            CurrentTitle = nextTitle
                        };
                    }

                    int sacdIdx6 = ch6Items.FindIndex(t => (t.Stream.TrackNumber ?? t.Stream.Index) == sacdTrackNum);
                    if (sacdIdx6 >= 0 && sacdIdx6 + 1 < ch6Items.Count)
                    {
                        var nextSacdItem = ch6Items[sacdIdx6 + 1];
                        int nextTrackNum = nextSacdItem.Stream.TrackNumber ?? nextSacdItem.Stream.Index;
                        string nextTitle = nextSacdItem.Title;
                        return new ChapterEditInfo
                        {
                            EditKey = $"sacd_{nextTrackNum}",
                            File = file,
                            CurrentTitle = nextTitle
                        };
                    }
                    break;
            }

            return null;
        }

        /// <summary>
        /// Recursively search the visual tree for a TextBlock whose Tag matches the given edit key.
        /// </summary>
        private static TextBlock FindTextBlockByEditKey(DependencyObject root, string editKey)
        {
            // The tree is searched depth-first, and the first TextBlock in tree order whose key
            // matches is returned.
            int childCount = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);

                if (child is TextBlock tb && tb.Tag is ChapterEditInfo info && info.EditKey == editKey)
                    return tb;

                var found = FindTextBlockByEditKey(child, editKey);
                if (found != null) return found;
            }

            return null;
        }

        /// <summary>
        /// Find the CD Album Title TextBlock within the Audio CD artist/album/track item template.
        /// The album TextBlock has Tag = MediaFile (not ChapterEditInfo), so it can't be found
        /// by FindTextBlockByEditKey.
        /// </summary>
        private static TextBlock FindCdAlbumTextBlock(DependencyObject root, MediaFile file)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);

                // Look for a StackPanel whose first child TextBlock has Tag = this file
                if (child is StackPanel sp && sp.Orientation == Orientation.Horizontal && sp.Children.Count >= 3)
                {
                    // Files are compared by Id, so rows of other discs in the same list are
                    // skipped.
                    if (sp.Children[0] is TextBlock firstTb && firstTb.Tag is MediaFile firstFile && firstFile.Id == file.Id)
                    {
                        // Check that the second child is the "•" separator
                        if (sp.Children[1] is TextBlock sepTb && sepTb.Text == "•")
                        {
                            // Third child should be the album TextBlock with Tag = MediaFile
                            if (sp.Children[2] is TextBlock albumTb && albumTb.Tag is MediaFile albumFile &&
                                albumFile.Id == file.Id)
                            {
                                return albumTb;
                            }
                        }
                    }
                }

                // Recursively search children
                var found = FindCdAlbumTextBlock(child, file);
                if (found != null) return found;
            }

            return null;
        }
        #endregion

    }
}
