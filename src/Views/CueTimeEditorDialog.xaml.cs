/*
 * Builds and runs a dialog that edits the CUE start time of each track or chapter of a media
 * source without touching its audio. The constructor fixes the storage identity first: the disc ID
 * for an audio CD, otherwise the path plus the SACD flag. BuildRows then turns the selected tracks
 * or chapters into authored rows with cumulative starts, applies stored overrides and appends
 * stored user tracks, and RenderRows builds one grid per row. Edits, splits, deletes, resets and
 * CUE imports change only the in-memory _rows list, which is re-sorted by start and re-rendered
 * after structural changes. ApplyButton_Click is the one method that writes overrides, user tracks
 * and the import flag back to ChapterMetadataManager. The static CueTimeText and StoreCueTime
 * helpers build a hidden editor, so an inline box shows and saves what the dialog would.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Metadata;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Windows.Storage.Pickers;

namespace LosslessExtract.Views
{
    /// <summary>
    /// An editing surface for a source's CUE markers only — one editable
    /// start-time per track or chapter, with the source's own authored time
    /// kept as the reset target. Nothing here ever moves a single sample:
    /// only the stored markers change.
    ///
    /// All times — the authored anchors, the editable fields, and every
    /// saved marker — snap to the CUE format's 75 Hz grid (1/75 s).
    /// </summary>
    public sealed partial class CueTimeEditorDialog : Page
    {
        // 75 Hz CUE frame rate — every time in this editor is quantized to it.
        private const double FrameRate = 75.0;
        // Half a CUE frame (1/150 s): positions that land within it of their
        // own quantized value, or of a neighbor, are treated as the same.
        private const double Epsilon = 0.0066666666666666671;
        /// <summary>
        /// The source being edited; BuildRows reads its tracks, chapters, selections and paths.
        /// </summary>
        private readonly MediaFile _file;
        /// <summary>
        /// Scope under which user tracks and the imported flag are stored: "cd",
        /// "area_&lt;area&gt;", "title_&lt;n&gt;" or "default". It stays null when a DVD-audio or
        /// Blu-ray selection yields no chapters, or when another source has no chapters of its own;
        /// then AppendUserRows and the user-track and import-flag writes in Apply are skipped.
        /// </summary>
        private string? _userContext;
        /// <summary>
        /// Set only by ShowDialogAsync; editors made by the static helpers leave it null, so their
        /// Hide calls do nothing.
        /// </summary>
        private ContentDialog? _hostDialog;
        /// <summary>
        /// True while the rows come from a CUE import rather than the source's own markers.
        /// BuildRows loads it from storage, an import sets it, Reset All clears it and Apply saves
        /// it.
        /// </summary>
        private bool _isImported;
        // Resolve identity once, in the constructor, so a save or an import
        // always targets the source this dialog was opened for.
        // Audio CD — keyed by the disc ID.
        // Everything else — keyed by the file's own path (+ its own IsSACD flag).
        private readonly string? _identityDiscID;
        private readonly string? _identityPath;
        private readonly bool _identityIsSACD;

        // All tracks/chapters, plus the tracks added by a split or an import.
        private readonly List<Row> _rows = new();
        // Snapshot of the unimported template rows, restored by Reset All
        // while a CUE import is active.
        private readonly List<Row> _authoredTemplate = new();
        /// <summary>
        /// InitializeComponent runs first because BuildRows writes CaptionText and RenderRows fills
        /// RowsHost. The identity fields are set before BuildRows because LoadStoredOverrides, the
        /// import check and AppendUserRows all read them.
        /// </summary>
        private CueTimeEditorDialog(MediaFile file)
        {
            InitializeComponent();
            _file = file;
            if (file.IsAudioCD)
            {
                _identityDiscID = file.CdDiscID;
            }
            else
            {
                _identityPath = file.FilePath;
                _identityIsSACD = file.IsSACD;
            }
            BuildRows();
            RenderRows();
        }

        /// <summary>
        /// Shows the editor for <paramref name="file"/> inside a ContentDialog.
        /// Only Apply writes anything; Cancel discards the session.
        /// </summary>
        public static async Task ShowDialogAsync(MediaFile file)
        {
            // Without a window root there is nowhere to host the dialog, so nothing is shown and
            // nothing is saved.
            if (App.Current?.MainWindow?.Content?.XamlRoot is not { } xamlRoot) return;

            var editor = new CueTimeEditorDialog(file);
            var dialog = new ContentDialog
            {
                Content = editor,
                XamlRoot = xamlRoot,
                Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 35, 33, 29)),
            };
            // Override the default ContentDialog padding and size limits.
            dialog.Resources["ContentDialogPadding"] = new Thickness(0);
            // Width and height caps for this dialog only, set on its own resources.
            dialog.Resources["ContentDialogMaxWidth"] = 760.0;
            dialog.Resources["ContentDialogMaxHeight"] = 800.0;
            // Handing the editor its host lets Apply and Cancel close the dialog.
            editor._hostDialog = dialog;
            // Completes when the dialog closes; if the user chose Apply, the save has already
            // happened by then.
            await dialog.ShowAsync();
        }

        /// <summary>
        /// The inline cue-time box beside the transport: the time this editor shows for the row of
        /// <paramref name="key"/>, or null when it lists no such row.
        /// </summary>
        public static string? CueTimeText(MediaFile file, string key) =>
            new CueTimeEditorDialog(file)._rows.FirstOrDefault(r => r.Key == key) is { } row ? FormatTime(row.CurrentStart) : null;

        /// <summary>
        /// Stores a time typed in the inline box as that row's cue override, as Apply stores an edited
        /// row; a text that is no time, or a row the editor does not list, changes nothing.
        /// </summary>
        public static void StoreCueTime(MediaFile file, string key, string text)
        {
            // A full editor is built so that the row list, stored overrides, user tracks and
            // import state match what the dialog would show. While an import is active, the
            // authored keys are not in _rows, so such a key finds no row and nothing changes.
            var editor = new CueTimeEditorDialog(file);
            if (editor._rows.FirstOrDefault(r => r.Key == key) is not { } row || ParseTime(text) is not double seconds) return;
            row.CurrentStart = Quantize(seconds);
            // Runs the same save path as Apply, which also rewrites every other authored row's
            // override, the user-track list and the import flag from the state just loaded. With
            // no host dialog, the final Hide is skipped.
            editor.ApplyButton_Click(editor, new RoutedEventArgs());
        }

        /// <summary>
        /// Picks one branch by source kind. Each branch adds authored rows in play order, with a
        /// start equal to the sum of the durations before it rather than the source's own
        /// timestamp; the Blu-ray branch is the exception. Afterwards the import flag for the
        /// chosen context is read and stored user tracks are appended.
        /// </summary>
        private void BuildRows()
        {
            // Loaded once and passed to every AddRow, so a stored edit replaces the authored start
            // of the row with the same key.
            var overrides = LoadStoredOverrides();

            if (_file.IsAudioCD)
            {
                // An empty selection lists every track.
                var audibleTracks = _file.CdTracks
                    .Where(t => _file.SelectedTracks.Count == 0 || _file.SelectedTracks.Contains(t.TrackNumber))
                    .OrderBy(t => t.TrackNumber)
                    .ToList();
                this._userContext = "cd";
                // For example, tracks of 180.0 s and 240.5 s give starts of 0 and 180.0, and a
                // third track would start at 420.5.
                double offset = 0;
                foreach (var track in audibleTracks)
                {
                    // With a disc ID, the title comes from stored metadata, with text such as
                    // "Track 05" as the fallback; without one, the track's own display title is
                    // used.
                    string title = string.IsNullOrEmpty(this._file.CdDiscID)
                        ? track.DisplayTitle
                        : ChapterMetadataManager.Shared.GetDisplayTitleWithDiscID(
                            this._file.CdDiscID, track.TrackNumber, $"Track {track.TrackNumber:D2}");
                    AddRow($"track_{track.TrackNumber}", title, offset, track.Duration, overrides);
                    offset += track.Duration;
                }
            }
            else if (_file.IsSACD)
            {
                var sacdStreams = this._file.AvailableStreams
                    .Where(s => this._file.SelectedStreamIndices.Count == 0 || this._file.SelectedStreamIndices.Contains(s.Index))
                    .ToList();
                // The "2CH" area wins when any selected stream has it; otherwise the first
                // selected stream's area is used, so only one area's tracks become rows.
                var sacdPriorityArea = sacdStreams.Any(s => s.Area == "2CH")
                    ? "2CH"
                    : sacdStreams.FirstOrDefault()?.Area;
                // Tracks without a number sort by stream index + 1.
                var filteredSacdTracks = sacdStreams
                    .Where(s => s.Area == sacdPriorityArea)
                    .OrderBy(s => s.TrackNumber ?? s.Index + 1)
                    .ToList();

                // If no area was found, the context falls back on the first track's channel count:
                // 2 gives "area_2CH", and anything else, including no tracks at all, gives
                // "area_MCH".
                this._userContext = $"area_{sacdPriorityArea ?? (filteredSacdTracks.FirstOrDefault()?.Channels == 2 ? "2CH" : "MCH")}";
                double offset = 0;
                for (int i = 0; i < filteredSacdTracks.Count; i++)
                {
                    var sacdTrack = filteredSacdTracks[i];
                    // A missing duration counts as 0, so that row and the next one start at the
                    // same time.
                    double duration = sacdTrack.Duration ?? 0;
                    int trackNumberValue = sacdTrack.TrackNumber ?? (i + 1);
                    string title = ChapterMetadataManager.Shared.GetDisplayTitleForTrack(
                        this._file.FilePath, trackNumberValue, sacdTrack.Title, true);
                    // Keys are zero-based: track number 3 is stored as "track_2".
                    AddRow($"track_{trackNumberValue - 1}", title, offset, duration, overrides);
                    offset += duration;
                }
            }
            else if (_file.IsAudioTS)
            {
                // A wholly selected title contributes all of its chapters.
                var selectedDvdChapters = new List<(int TitleNumber, ChapterInfo Chapter)>();
                foreach (var titleNumber in _file.SelectedTitles)
                {
                    if (_file.TitleChapters.TryGetValue(titleNumber, out var chaps))
                    {
                        selectedDvdChapters.AddRange(chaps.Select(c => (titleNumber, c)));
                    }
                }
                // Keys have the form "title:chapter". A key whose title is already wholly selected
                // is skipped so the chapter is not listed twice, and malformed keys are ignored.
                foreach (var key in _file.SelectedChapters)
                {
                    var parts = key.Split(':');
                    if (parts.Length == 2 && int.TryParse(parts[0], out var titleNum) && int.TryParse(parts[1], out var chapNum))
                    {
                        if (_file.SelectedTitles.Contains(titleNum))
                        {
                            continue;
                        }
                        if (_file.TitleChapters.TryGetValue(titleNum, out var chaps))
                        {
                            var matched = chaps.FirstOrDefault(ch => (ch.ChapterNumber ?? ch.Index + 1) == chapNum);
                            if (matched != null)
                            {
                                selectedDvdChapters.Add((titleNum, matched));
                            }
                        }
                    }
                }
                // Sorting by title, then chapter number, puts the rows in playback order across
                // titles.
                selectedDvdChapters = selectedDvdChapters
                    .OrderBy(x => x.TitleNumber)
                    .ThenBy(x => x.Chapter.ChapterNumber ?? x.Chapter.Index + 1)
                    .ToList();
                // The context names only the first listed title, even when several titles are
                // selected.
                this._userContext = selectedDvdChapters.Count > 0 ? $"title_{selectedDvdChapters[0].TitleNumber}" : null;
                // Display titles are looked up under the mount point when one is set, else under
                // the file path; the storage identity stays _identityPath either way.
                string dvdIdentityPath = !string.IsNullOrEmpty(this._file.MountPoint)
                    ? this._file.MountPoint
                    : this._file.FilePath;
                double offset = 0;
                foreach (var (titleNum, chapter) in selectedDvdChapters)
                {
                    int chapNum = chapter.ChapterNumber ?? chapter.Index + 1;
                    // Offsets run on across titles: each row starts where the previous row's
                    // duration ended.
                    double duration = chapter.EndTime - chapter.StartTime;
                    string title = ChapterMetadataManager.Shared.GetDisplayTitle(
                        dvdIdentityPath, titleNum, chapNum, null, null);
                    AddRow($"title_{titleNum}_chapter_{chapNum}", title, offset, duration, overrides);
                    offset += duration;
                }
            }
            else if (_file.IsBDMV)
            {
                var selectedBdmvChapters = new List<(int TitleIndex, ChapterInfo Chapter)>();
                // SelectedBdmvStreams holds title indices directly.
                foreach (var titleIndex in _file.SelectedBdmvStreams)
                {
                    if (_file.BdmvChaptersByTitle.TryGetValue(titleIndex, out var chaps))
                    {
                        selectedBdmvChapters.AddRange(chaps.Select(c => (titleIndex, c)));
                    }
                }
                foreach (var key in _file.SelectedBdmvChapters)
                {
                    // Chapter keys have the form "stream:chapter", and the stream index is mapped
                    // to its title through AvailableStreams. Keys whose stream has no title, or
                    // whose title is wholly selected, are skipped.
                    var parts = key.Split(':');
                    if (parts.Length == 2 && int.TryParse(parts[0], out var streamIndex) && int.TryParse(parts[1], out var chapNumber))
                    {
                        var stream = _file.AvailableStreams.FirstOrDefault(s => s.Index == streamIndex);
                        if (stream?.TitleIndex == null || _file.SelectedBdmvStreams.Contains(stream.TitleIndex.Value))
                        {
                            continue;
                        }
                        if (_file.BdmvChaptersByTitle.TryGetValue(stream.TitleIndex.Value, out var chaps))
                        {
                            var matched = chaps.FirstOrDefault(c => (c.ChapterNumber ?? c.Index + 1) == chapNumber);
                            if (matched != null)
                            {
                                selectedBdmvChapters.Add((stream.TitleIndex.Value, matched));
                            }
                        }
                    }
                }
                selectedBdmvChapters = selectedBdmvChapters
                    .OrderBy(x => x.TitleIndex)
                    .ThenBy(x => x.Chapter.ChapterNumber ?? x.Chapter.Index + 1)
                    .ToList();
                // With no chapters, the method ends here: _userContext stays null, the import flag
                // stays false, no user rows are appended and the caption is not set.
                if (selectedBdmvChapters.Count == 0) return;
                this._userContext = $"title_{selectedBdmvChapters[0].TitleIndex}";
                // Blu-ray chapter times are absolute within the title, so they are made relative
                // to the title's first selected chapter. For example, chapters starting at 120.0 s
                // and 185.5 s become 0 and 65.5. A later title follows on from where the rows
                // before it end, as the DVD rows do.
                double bdmvGlobalStartTime = selectedBdmvChapters[0].Chapter.StartTime, bdmvEnd = 0;
                int bdmvTitle = selectedBdmvChapters[0].TitleIndex;
                foreach (var (titleIndex, chapter) in selectedBdmvChapters)
                {
                    // On a new title, the base shifts so that its first chapter starts at bdmvEnd.
                    // For example, if the previous title ended at 300 s and this title's first
                    // chapter starts at 50 s, the base becomes -250 and the row starts at 300.
                    if (titleIndex != bdmvTitle) (bdmvTitle, bdmvGlobalStartTime) = (titleIndex, chapter.StartTime - bdmvEnd);
                    int chapNum = chapter.Index + 1;
                    double duration = chapter.EndTime - chapter.StartTime;
                    string title = ChapterMetadataManager.Shared.GetDisplayTitle(
                        _file.FilePath, titleIndex, chapNum, chapter.Title);
                    AddRow($"title_{titleIndex}_chapter_{chapNum}", title,
                        chapter.StartTime - bdmvGlobalStartTime, duration, overrides);
                    // Relative end of this chapter, which the next title's first row starts from.
                    bdmvEnd = chapter.EndTime - bdmvGlobalStartTime;
                }
            }
            else
            {
                // Any other source — the file's own chapters, when it has any.
                var mkvChapters = this._file.MkvChapters;
                if (mkvChapters != null && mkvChapters.Count > 0)
                {
                    // Keys look like "x:n" and only n is used; an empty set means every chapter.
                    var selectedNumbers = this._file.SelectedMkvChapters
                        .Select(k => k.Split(':'))
                        .Where(p => p.Length == 2 && int.TryParse(p[1], out _))
                        .Select(p => int.Parse(p[1]))
                        .ToHashSet();
                    // Chapters are sorted by start time, but row starts are still summed from
                    // durations, so any gap between chapters is dropped.
                    var filteredMkvChapters = mkvChapters
                        .Where(c => selectedNumbers.Count == 0 || selectedNumbers.Contains(c.ChapterNumber ?? c.Index + 1))
                        .OrderBy(c => c.StartTime)
                        .ToList();
                    this._userContext = "default";
                    double offset = 0;
                    for (int i = 0; i < filteredMkvChapters.Count; i++)
                    {
                        var chap = filteredMkvChapters[i];
                        double duration = chap.EndTime - chap.StartTime;
                        // The key and the metadata lookup use the chapter's own 0-based number, as
                        // the rows store its title, so they follow the chapter whatever is selected.
                        int number = (chap.ChapterNumber ?? chap.Index + 1) - 1;
                        string title = ChapterMetadataManager.Shared.GetDisplayTitle(
                            this._file.FilePath, number, chap.Title, false);
                        AddRow($"chapter_{number}", title, offset, duration, overrides);
                        offset += duration;
                    }
                }
            }

            // The imported flag is read per identity and context; with no context, nothing counts
            // as imported.
            _isImported = _userContext != null && (_identityDiscID != null
                ? ChapterMetadataManager.Shared.IsCueSheetImportedWithDiscID(_identityDiscID, _userContext)
                : _identityPath != null && ChapterMetadataManager.Shared.IsCueSheetImported(
                    _identityPath, _userContext, _identityIsSACD));
            if (_isImported)
            {
                // The authored rows are parked in the template so Reset All can restore them. The
                // imported markers themselves come back as stored user tracks in AppendUserRows.
                _authoredTemplate.AddRange(_rows);
                _rows.Clear();
            }

            // This runs after the move above, so under an import only user rows remain in _rows.
            AppendUserRows();
            RefreshImportedCaption();
        }

        /// <summary>
        /// Called after every change to _isImported, so the caption matches the current mode.
        /// </summary>
        private void RefreshImportedCaption()
        {
            CaptionText.Text = _isImported
                ? "Using an imported CUE sheet — the disc's own chapters are not used. Reset All restores them. The audio itself is not changed."
                : "Adjusts only the CUE sheet markers — the audio itself is not changed. Times snap to the CUE format's 1/75 s grid.";
        }

        private async void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            var window = App.Current?.MainWindow;
            if (window == null) return;

            var picker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.ComputerFolder,
                FileTypeFilter = { ".cue" }
            };
            // In a desktop app the picker must be tied to the main window's handle before it can
            // show.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
            var file = await picker.PickSingleFileAsync();
            // Cancelling the picker leaves everything as it was.
            if (file == null) return;
            try
            {
                // Parsing comes before any row is touched, so a CueParseException leaves the rows
                // and the template unchanged.
                var parsed = CueSheetParser.ParseFile(file.Path);
                // The authored rows are saved only on the first import. A second import keeps the
                // template from the first, and added tracks are never kept: they are cleared with
                // the rest of _rows.
                if (!_isImported) _authoredTemplate.AddRange(_rows.Where(r => !r.IsUser));
                _rows.Clear();
                foreach (var p in parsed)
                {
                    // Negative starts clamp to 0 before snapping to the grid.
                    var marker = Quantize(Math.Max(0, p.Start));
                    // Imported markers become user rows with no key and no duration, so Apply
                    // stores them as user tracks rather than as overrides.
                    _rows.Add(new Row
                    {
                        Key = "", Title = p.Title, IsUser = true, Order = _rows.Count,
                        AuthoredStart = marker, CurrentStart = marker, Duration = 0,
                    });
                }
                _isImported = true;
                ImportErrorText.Visibility = Visibility.Collapsed;
                RefreshImportedCaption();
                SortRows();
                RenderRows();
            }
            catch (CueSheetParser.CueParseException ex)
            {
                // The parser's message is shown in the dialog, and the rows stay as they were.
                ImportErrorText.Text = ex.Message;
                ImportErrorText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Adds the stored user tracks for the current context. Each stored start becomes both the
        /// authored and the current value, so these rows never count as edited.
        /// </summary>
        private void AppendUserRows()
        {
            if (_userContext == null) return;
            IReadOnlyList<UserCueTrack> userTracks = this._identityDiscID != null
                ? ChapterMetadataManager.Shared.GetUserCueTracksWithDiscID(this._identityDiscID, this._userContext)
                : _identityPath != null
                    ? ChapterMetadataManager.Shared.GetUserCueTracks(this._identityPath, this._userContext, this._identityIsSACD)
                    : new List<UserCueTrack>();
            foreach (var track in userTracks)
            {
                _rows.Add(new Row
                {
                    Key = "", Title = track.Title ?? string.Empty, IsUser = true, Order = _rows.Count,
                    AuthoredStart = Quantize(track.StartSeconds), CurrentStart = Quantize(track.StartSeconds), Duration = 0,
                });
            }
            // Sorting interleaves the user tracks with the authored rows by start time.
            SortRows();
        }

        /// <summary>
        /// Only authored rows carry durations, so under an import this is 0 and the last row can
        /// never be split.
        /// </summary>
        private double TotalAuthoredDuration() => _rows.Where(r => !r.IsUser).Sum(r => r.Duration);

        /// <summary>
        /// Ties on start put authored rows first, because false sorts before true, and then fall
        /// back to Order. For example, an authored row and an added track both at 60.0 s list the
        /// authored row first.
        /// </summary>
        private void SortRows() => _rows.Sort((a, b) =>
        {
            int byStart = a.CurrentStart.CompareTo(b.CurrentStart);
            if (byStart != 0) return byStart;
            int byUser = a.IsUser.CompareTo(b.IsUser);
            if (byUser != 0) return byUser;
            return a.Order.CompareTo(b.Order);
        });

        /// <summary>
        /// Returns stored start overrides keyed by row key, or an empty map when the source has no
        /// identity.
        /// </summary>
        private IReadOnlyDictionary<string, double> LoadStoredOverrides()
        {
            if (_identityDiscID != null)
                return ChapterMetadataManager.Shared.GetCueTimeOverridesWithDiscID(_identityDiscID);
            if (_identityPath != null)
                return ChapterMetadataManager.Shared.GetCueTimeOverrides(_identityPath, _identityIsSACD);
            return new Dictionary<string, double>();
        }

        /// <summary>
        /// Order records the insertion position for tie-breaking. A stored override for the key
        /// becomes the current start, and both the authored and current values are snapped to the
        /// grid.
        /// </summary>
        private void AddRow(string key, string title, double authoredStart, double duration,
            IReadOnlyDictionary<string, double> overrides)
        {
            _rows.Add(new Row
            {
                Key = key, Title = title, Order = _rows.Count,
                AuthoredStart = Quantize(authoredStart), Duration = duration,
                CurrentStart = Quantize(overrides.TryGetValue(key, out var start) ? start : authoredStart),
            });
        }

        /// <summary>
        /// Rebuilds every row's controls from scratch and stores the start box, title box and reset
        /// button on the Row, so RefreshRowVisuals and the handlers can reach them. It must run
        /// after any change to which rows exist or in what order. The columns are number, title,
        /// start, duration, split, and reset or delete.
        /// </summary>
        private void RenderRows()
        {
            RowsHost.Children.Clear();
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                var grid = new Grid
                {
                    ColumnSpacing = 8,
                    Padding = new Thickness(4, 3, 4, 3),
                };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });

                // The number is the row's position after sorting, not a track number.
                var numberText = new TextBlock
                {
                    Text = (i + 1).ToString(), FontSize = 12,
                    Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 153, 153, 153)),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(numberText, 0);
                grid.Children.Add(numberText);

                if (row.IsUser)
                {
                    // An added or imported track — editable title.
                    var titleInput = new TextBox
                    {
                        Text = row.Title, FontSize = 12, Height = 28,
                        PlaceholderText = "Track title", VerticalAlignment = VerticalAlignment.Center,
                        Tag = row,
                    };
                    // Title edits go straight into the Row, so Apply picks them up without a
                    // separate commit.
                    titleInput.TextChanged += (s, _) =>
                    {
                        if (s is TextBox tb && tb.Tag is Row r) r.Title = tb.Text;
                    };
                    row.TitleBox = titleInput;
                    Grid.SetColumn(titleInput, 1);
                    grid.Children.Add(titleInput);
                }
                else
                {
                    var titleText = new TextBlock
                    {
                        Text = row.Title, FontSize = 12,
                        Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 204, 204, 204)),
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    };
                    Grid.SetColumn(titleText, 1);
                    grid.Children.Add(titleText);
                }

                var startBox = new TextBox
                {
                    Text = FormatTime(row.CurrentStart), FontSize = 12,
                    FontFamily = new FontFamily("Consolas"),
                    Height = 28, VerticalAlignment = VerticalAlignment.Center,
                    Tag = row
                };
                // Pressing Enter and leaving the box both commit the typed time.
                startBox.LostFocus += StartBox_LostFocus;
                startBox.KeyDown += StartBox_KeyDown;
                row.StartBox = startBox;
                Grid.SetColumn(startBox, 2);
                grid.Children.Add(startBox);

                // The row's authored duration, for reference (monospaced to
                // match the editable start field). An added or imported track
                // has no authored duration, so it shows nothing.
                var originalText = new TextBlock
                {
                    Text = row.IsUser ? "" : FormatTime(row.Duration), FontSize = 12,
                    FontFamily = new FontFamily("Consolas"),
                    Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 153, 153, 153)),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(originalText, 3);
                grid.Children.Add(originalText);

                var splitButton = new Button
                {
                    Content = new FontIcon { Glyph = "\uE8C8", FontSize = 12 },
                    Width = 28, Height = 28, Padding = new Thickness(0),
                    Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                    Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 153, 153, 153)),
                    BorderThickness = new Thickness(0),
                    Tag = row,
                };
                ToolTipService.SetToolTip(splitButton, "Split: add a track after this one");
                splitButton.Click += RowSplitButton_Click;
                // A split lands on the quantized midpoint between this row's
                // start and the next one's; it is only possible when that
                // point lies after this row's start.
                double regionEnd = i + 1 < _rows.Count ? _rows[i + 1].CurrentStart : TotalAuthoredDuration();
                double midpoint = Quantize((row.CurrentStart + regionEnd) / 2.0);
                splitButton.IsEnabled = midpoint > row.CurrentStart;
                Grid.SetColumn(splitButton, 4);
                grid.Children.Add(splitButton);

                // Added tracks get a delete button; authored rows get a reset button in the same
                // column instead.
                if (row.IsUser)
                {
                    var deleteButton = new Button
                    {
                        Content = new FontIcon { Glyph = "\uE74D", FontSize = 12 },
                        Width = 28, Height = 28, Padding = new Thickness(0),
                        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                        Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 255, 69, 58)),
                        BorderThickness = new Thickness(0),
                        Tag = row,
                    };
                    ToolTipService.SetToolTip(deleteButton, "Remove this added track");
                    deleteButton.Click += RowDeleteButton_Click;
                    Grid.SetColumn(deleteButton, 5);
                    grid.Children.Add(deleteButton);
                }
                else
                {
                    var resetButton = new Button
                    {
                        Content = new FontIcon { Glyph = "\uE7A7", FontSize = 12 },
                        Width = 28, Height = 28, Padding = new Thickness(0),
                        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                        Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 153, 153, 153)),
                        BorderThickness = new Thickness(0),
                        Tag = row,
                    };
                    ToolTipService.SetToolTip(resetButton, "Reset to original time");
                    resetButton.Click += RowResetButton_Click;
                    // Kept on the row so RefreshRowVisuals can show it only while the start
                    // differs from the authored one.
                    row.ResetButton = resetButton;
                    Grid.SetColumn(resetButton, 5);
                    grid.Children.Add(resetButton);
                }

                RowsHost.Children.Add(grid);
            }
            // Applies text, colour and reset visibility to the freshly built controls.
            RefreshRowVisuals();
        }

        /// <summary>
        /// Rewrites every start box from CurrentStart, turns a start orange when it is earlier than
        /// the row above by more than Epsilon, and shows the reset button only on an edited
        /// authored row. RenderRows must have run first so that StartBox is set.
        /// </summary>
        private void RefreshRowVisuals()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                row.StartBox!.Text = FormatTime(row.CurrentStart);
                // Right after SortRows this cannot hold; it can arise after a per-row reset, which
                // changes a start without re-sorting.
                bool outOfOrder = i > 0 && row.CurrentStart < _rows[i - 1].CurrentStart - Epsilon;
                row.StartBox.Foreground = outOfOrder
                    ? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 255, 149, 0))
                    : new SolidColorBrush(Microsoft.UI.Colors.White);
                if (row.ResetButton != null)
                {
                    row.ResetButton.Visibility = Math.Abs(row.CurrentStart - row.AuthoredStart) > Epsilon
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
            }
        }

        /// <summary>Snaps a second value to the CUE grid.</summary>
        private static double Quantize(double seconds) => Math.Round(seconds * FrameRate) / FrameRate;

        /// <summary>
        /// Negative input shows as 0 and milliseconds are truncated. For example, 3723.5 gives
        /// "1:02:03.500" and a snapped 10.01333 gives "0:00:10.013"; whole hours are not capped at
        /// 24.
        /// </summary>
        private static string FormatTime(double seconds)
        {
            if (seconds < 0) seconds = 0;
            var ts = TimeSpan.FromSeconds(seconds);
            return $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}.{ts.Milliseconds:D3}";
        }

        /// <summary>
        /// Accepts "s", "m:s" or "h:m:s", with a comma or a dot as the decimal mark. Only the
        /// seconds part may have a fraction, minutes are not capped at 59, and a negative part or
        /// more than three parts gives null. For example, "1:02:03,5" gives 3600 + 120 + 3.5 =
        /// 3723.5, and "90:00" gives 5400.
        /// </summary>
        private static double? ParseTime(string input)
        {
            input = input.Trim().Replace(',', '.');
            if (input.Length == 0) return null;
            var parts = input.Split(':');
            if (parts.Length > 3) return null;

            double hours = 0, minutes = 0;
            if (!double.TryParse(parts[^1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double seconds)) return null;
            if (seconds < 0) return null;
            if (parts.Length >= 2 && (!double.TryParse(parts[^2], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out minutes) || minutes < 0)) return null;
            if (parts.Length == 3 && (!double.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out hours) || hours < 0)) return null;
            // A time is shown through a TimeSpan, so one too large for it (or no number at all,
            // such as "NaN" or "Infinity") is no time.
            double total = hours * 3600 + minutes * 60 + seconds;
            return total < TimeSpan.MaxValue.TotalSeconds - 1 ? total : null;
        }

        private void StartBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Marking Enter as handled keeps it from being processed further after the commit.
            if (e.Key == Windows.System.VirtualKey.Enter && sender is TextBox box)
            {
                CommitStartBox(box);
                e.Handled = true;
            }
        }

        private void StartBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox box) CommitStartBox(box);
        }

        /// <summary>
        /// A valid time is clamped at 0 and snapped, then the list is re-sorted and rebuilt. The
        /// row may move to a new position, and the box passed in is replaced by a new one.
        /// </summary>
        private void CommitStartBox(TextBox box)
        {
            if (box.Tag is not Row row) return;
            double? parsed = ParseTime(box.Text);
            if (parsed == null)
            {
                RefreshRowVisuals(); // bad parse: revert to whatever was already there
                return;
            }
            row.CurrentStart = Quantize(Math.Max(0, parsed.Value));
            SortRows();
            RenderRows();
        }

        /// <summary>
        /// Only this row's start changes and the list is not re-sorted, so a reset row can sit out
        /// of order, shown in orange, until the next commit or rebuild.
        /// </summary>
        private void RowResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not Row row) return;
            row.CurrentStart = row.AuthoredStart;
            RefreshRowVisuals();
        }

        /// <summary>
        /// Under an import, the authored template comes back first. Then every added track is
        /// removed and every authored start returns to its authored value; nothing is stored until
        /// Apply.
        /// </summary>
        private void ResetAllButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isImported)
            {
                _isImported = false;
                _rows.Clear();
                _rows.AddRange(_authoredTemplate);
                _authoredTemplate.Clear();
                RefreshImportedCaption();
            }
            _rows.RemoveAll(r => r.IsUser);
            foreach (var row in _rows) row.CurrentStart = row.AuthoredStart;
            SortRows();
            RenderRows();
        }

        /// <summary>
        /// Adds a user track at the same snapped midpoint the render step used to enable the
        /// button, copying this row's title. It returns without change when that point is not after
        /// this row's start.
        /// </summary>
        private void RowSplitButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not Row row) return;
            int rowIndex = _rows.IndexOf(row);
            if (rowIndex < 0) return;
            double regionEnd = rowIndex + 1 < _rows.Count
                ? _rows[rowIndex + 1].CurrentStart
                : TotalAuthoredDuration();
            double split = Quantize((row.CurrentStart + regionEnd) / 2);
            if (split <= row.CurrentStart) return;

            _rows.Add(new Row
            {
                Key = "", Title = row.Title, IsUser = true, Order = _rows.Count,
                AuthoredStart = split, CurrentStart = split, Duration = 0,
            });
            SortRows();
            RenderRows();
        }

        /// <summary>
        /// Removing a row keeps the rest sorted, so a rebuild is enough; the removal is stored only
        /// by Apply.
        /// </summary>
        private void RowDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not Row row) return;
            _rows.Remove(row);
            RenderRows();
        }

        /// <summary>
        /// Closes without saving; every edit lived only in _rows and the template.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _hostDialog?.Hide();
        }

        /// <summary>
        /// Writes in this order: clear the overrides of parked authored keys, store or clear each
        /// listed authored row's override, replace the stored user tracks, then store the import
        /// flag.
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // While an import is active, clear any stored overrides of the
            // source's own authored markers.
            if (_isImported)
            {
                // Under an import, _rows holds no authored rows, so this loop is what removes
                // their old overrides.
                foreach (var row in _authoredTemplate)
                {
                    if (_identityDiscID != null)
                        ChapterMetadataManager.Shared.SetCueTimeOverrideWithDiscID(null, _identityDiscID, row.Key, null);
                    else if (_identityPath != null)
                        ChapterMetadataManager.Shared.SetCueTimeOverride(null, _identityPath, row.Key, _identityIsSACD);
                }
            }

            // Authored rows: store the edited value, or clear the key when unedited.
            foreach (var row in _rows.Where(r => !r.IsUser))
            {
                // A start within half a frame of the authored one stores null, which clears the
                // key instead of saving the authored time.
                double? value = Math.Abs(row.CurrentStart - row.AuthoredStart) > Epsilon ? row.CurrentStart : null;
                if (_identityDiscID != null)
                    ChapterMetadataManager.Shared.SetCueTimeOverrideWithDiscID(value, _identityDiscID, row.Key, null);
                else if (_identityPath != null)
                    ChapterMetadataManager.Shared.SetCueTimeOverride(value, _identityPath, row.Key, _identityIsSACD);
            }
            // The whole user-track list for the context is replaced, with an empty list when every
            // added track was removed.
            if (_userContext != null)
            {
                // Blank titles are stored as null and the rest are trimmed; the starts are already
                // on the grid.
                var userTracks = _rows.Where(r => r.IsUser)
                    .Select(r => new UserCueTrack
                    {
                        Title = string.IsNullOrWhiteSpace(r.Title) ? null : r.Title.Trim(),
                        StartSeconds = r.CurrentStart,
                    })
                    .ToList();
                if (_identityDiscID != null)
                    ChapterMetadataManager.Shared.SetUserCueTracksWithDiscID(userTracks, _identityDiscID, _userContext);
                else if (_identityPath != null)
                    ChapterMetadataManager.Shared.SetUserCueTracks(userTracks, _identityPath, _userContext, _identityIsSACD);
            }

            // Storing false here is what ends an earlier import after Reset All.
            if (_userContext != null)
            {
                if (_identityDiscID != null)
                    ChapterMetadataManager.Shared.SetCueSheetImportedWithDiscID(_isImported, _identityDiscID, _userContext);
                else if (_identityPath != null)
                    ChapterMetadataManager.Shared.SetCueSheetImported(_isImported, _identityPath, _userContext, _identityIsSACD);
            }

            _hostDialog?.Hide();
        }

        /// <summary>
        /// One line of the editor: an authored track or chapter, or a user-added or imported track.
        /// </summary>
        private sealed class Row
        {
            /// <summary>
            /// Override key for an authored row; it is empty for user rows, which are stored as a
            /// list instead.
            /// </summary>
            public required string Key;
            public required string Title;
            /// <summary>
            /// Reset target, already snapped to the grid.
            /// </summary>
            public double AuthoredStart;
            /// <summary>
            /// Authored length in seconds; 0 for user rows.
            /// </summary>
            public double Duration;
            public double CurrentStart;
            public TextBox? StartBox;
            public Button? ResetButton;
            public bool IsUser;
            /// <summary>
            /// Insertion index, used only to break ties in SortRows.
            /// </summary>
            public int Order;
            public TextBox? TitleBox;
        }
    }
}
