/*
 * Shows one DVD chapter under its title row. Selection is stored in the parent file's
 * SelectedChapters as "title:chapter" strings, so the row holds no selection flag. A change
 * notifies this row, then the owning title row, then the file's counts. The displayed name comes
 * from the shared metadata store under a title-and-chapter key. It falls back to the chapter's own
 * title, then to "Chapter N".
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LosslessExtract.Core.Services.Metadata;

namespace LosslessExtract.Core.Models;

/// <summary>Row of one DVD chapter; selected as "title:chapter" in MediaFile.SelectedChapters.</summary>
public partial class ChapterDisplayItem : ObservableObject
{
    private readonly TitleDisplayItem _title;

    public ChapterDisplayItem(TitleDisplayItem title, ChapterInfo chapter)
    {
        _title = title;
        Chapter = chapter;
    }

    public MediaFile ParentFile => _title.ParentFile;
    public int TitleNumber => _title.TitleNumber;
    public ChapterInfo Chapter { get; }
    /// <summary>
    /// A chapter without a number counts as its zero-based Index plus one. For example, Index 2
    /// becomes chapter 3, and in title 1 its key is "1:3".
    /// </summary>
    private int ChapterNumber => Chapter.ChapterNumber ?? Chapter.Index + 1;
    private string SelectionKey => $"{TitleNumber}:{ChapterNumber}";

    [ObservableProperty]
    private bool _isPlaying;

    [ObservableProperty]
    private bool _isEnabled = true;

    public bool IsSelected
    {
        get => ParentFile.SelectedChapters.Contains(SelectionKey);
        set
        {
            if (value ? !ParentFile.SelectedChapters.Add(SelectionKey) : !ParentFile.SelectedChapters.Remove(SelectionKey)) return;
            OnPropertyChanged();
            // The owning title row is told to re-read its IsSelected after every real change to
            // this chapter's selection.
            _title.RaiseIsSelectedChanged();
            ParentFile.NotifySelectionCountChanged();
        }
    }

    /// <summary>
    /// FormatNumber pads to two invariant digits, so chapter 3 shows as "03".
    /// </summary>
    public string DisplayNumber => MediaFile.FormatNumber(ChapterNumber);
    public string DisplayName => ChapterMetadataManager.Shared.DisplayTitleFor(ParentFile,
        ChapterMetadataManager.TitleChapterKey(TitleNumber, ChapterNumber), Chapter.Title, $"Chapter {ChapterNumber}");
    public string Title => DisplayName;
    public string FormattedDuration => Chapter.FormattedDuration;

    /// <summary>
    /// The edit key uses the same title and chapter numbers as the selection key, for example
    /// "audioTS_1_3".
    /// </summary>
    public ChapterEditInfo EditInfo => new()
    {
        EditKey = $"audioTS_{TitleNumber}_{ChapterNumber}",
        File = ParentFile,
        CurrentTitle = DisplayName
    };

    internal void RefreshNames()
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(EditInfo));
    }
}
