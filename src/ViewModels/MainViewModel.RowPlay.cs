using CommunityToolkit.Mvvm.Input;
using LosslessExtract.Core.Models;

namespace LosslessExtract.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// A title's stream row: plays the title from its first chapter (a DVD-Video goes on through the title); pressed
    /// while that title plays, stops it.
    /// </summary>
    [RelayCommand]
    private Task PlayTrackAsync(TitleStreamDisplayItem item)
    {
        var title = item.Stream.TitleNumber ?? 1;
        var first = item.ParentFile.TitleChapters.TryGetValue(title, out var chapters)
            ? chapters.MinBy(c => c.ChapterNumber ?? c.Index + 1)
            : null;
        return PlayRowAsync(item.ParentFile, first is null
            ? new SelectedChapterInfo { TitleNumber = title, ChapterIndex = 1, Duration = item.Stream.Duration ?? 0 }
            : ChapterToPlay(title, first), wholeTitle: true);
    }

    /// <summary>A chapter row: plays that chapter; pressed while it plays, stops it.</summary>
    [RelayCommand]
    private Task PlayChapterAsync(ChapterDisplayItem item)
        => PlayRowAsync(item.ParentFile, ChapterToPlay(item.TitleNumber, item.Chapter), wholeTitle: false);

    // As GetAllSelectedChaptersOrdered resolves a selected DVD chapter.
    private static SelectedChapterInfo ChapterToPlay(int titleNumber, ChapterInfo chapter) => new()
    {
        TitleNumber = titleNumber,
        ChapterIndex = chapter.ChapterNumber ?? chapter.Index + 1,
        StartTime = chapter.StartTime,
        Duration = chapter.Duration.TotalSeconds,
        FirstSector = chapter.FirstSector,
        LastSector = chapter.LastSector
    };

    private async Task PlayRowAsync(MediaFile file, SelectedChapterInfo info, bool wholeTitle)
    {
        if (_playbackService.IsPlaying && ReferenceEquals(_playbackService.CurrentFile, file)
            && _playbackService.CurrentTitleNumber == info.TitleNumber
            && (wholeTitle || _playbackService.CurrentChapterIndex == info.ChapterIndex))
        {
            _playbackService.Stop();
            return;
        }

        await PlayChapterInternalAsync(file, info);
    }
}
