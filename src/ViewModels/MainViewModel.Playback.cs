using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Preview;
using LosslessExtract.Views;

namespace LosslessExtract.ViewModels;

public partial class MainViewModel
{
    private readonly PlaybackService _playbackService;

    /// <summary>The plate's picture source; the view registers itself as its frame sink.</summary>
    public VideoPreviewService VideoPreviewService => _playbackService.VideoPreview;

    /// <summary>
    /// A video disc goes on to its next chapter or menu: no picture is up for a moment, but one is coming, so the plate
    /// stays (in full screen, too).
    /// </summary>
    [ObservableProperty]
    private bool _platePictureOnItsWay;

    public string TimeRemainingFormatted => IsInDiscMenu || MaxDuration <= 0
        ? ""
        : "-" + TimeSpan.FromSeconds(Math.Max(0, MaxDuration - CurrentTime)).ToString(@"m\:ss");

    partial void OnCurrentTimeChanged(double value) => OnPropertyChanged(nameof(TimeRemainingFormatted));

    partial void OnMaxDurationChanged(double value) => OnPropertyChanged(nameof(TimeRemainingFormatted));

    /// <summary>
    /// The chapter the transport is on, as its source and the key the cue editor and extraction keep its cue time
    /// under; null when no chapter is current.
    /// </summary>
    public (MediaFile File, string Key)? CurrentCueChapter
    {
        get
        {
            if (_playbackService is not { CurrentFile: { } file, CurrentChapterIndex: int chapter }) return null;
            // The editor numbers a CD's tracks from 1 and an SACD's from 0.
            if (file.IsAudioCD || file.IsSACD) return (file, $"track_{(file.IsSACD ? chapter - 1 : chapter)}");
            if (file.IsAudioTS || file.IsVideoTS) return (file, $"title_{_playbackService.CurrentTitleNumber}_chapter_{chapter}");
            if (file.IsBDMV) return (file, $"title_{_playbackService.CurrentStreamInfo?.TitleIndex}_chapter_{chapter}");
            // An MKV's chapter is keyed by its own 0-based number, among the chapters the editor lists: the selected ones, else all.
            var listed = file.SelectedMkvChapters.Select(ParseKey).OfType<(int A, int B)>().Select(k => k.B).ToList();
            if (listed.Count > 0 && !listed.Contains(chapter)) return null;
            return (file, $"chapter_{chapter - 1}");
        }
    }

    /// <summary>Called once by the constructor: the player's state drives the transport and the plate bar.</summary>
    private void InitializePlayback()
    {
        // The player reports from its own threads; the bound properties change on the UI thread.
        _playbackService.StateChanged += () => OnUiThread(SyncPlaybackState);
        _playbackService.PositionChanged += position => OnUiThread(() => CurrentTime = position);
        _playbackService.ChapterEnded += () => OnUiThread(() => _ = ContinueAfterChapterAsync());
    }

    private void OnUiThread(Action action)
    {
        if (_dispatcherQueue is null || _dispatcherQueue.HasThreadAccess || !_dispatcherQueue.TryEnqueue(() => action()))
            action();
    }

    private void SyncPlaybackState()
    {
        IsPlaying = _playbackService.IsPlaying;
        IsInDiscMenu = _playbackService.IsInDiscMenu;
        MaxDuration = _playbackService.CurrentDuration;
        CurrentTime = _playbackService.CurrentPosition;
        if (IsPlaying || IsInDiscMenu) PlatePictureOnItsWay = false;

        // The current chapter's row shows as playing (also paused, or between two chapters); other rows are cleared.
        foreach (var file in Files)
        {
            file.MarkPlaying(file == _playbackService.CurrentFile ? _playbackService.CurrentChapterIndex : null,
                _playbackService.CurrentTitleNumber, _playbackService.CurrentStreamInfo?.Index);
            file.IsDiscMenuUp = IsInDiscMenu && file == _playbackService.CurrentFile;
        }

        // The remote stays while a chapter of the disc is current, also in the pause between two chapters.
        PlateDisc? disc = _playbackService.CurrentFile switch
        {
            { IsVideoTS: true } => PlateDisc.VideoDvd,
            { IsAudioTS: true } => PlateDisc.AudioDvd,
            { IsBDMV: true } => PlateDisc.BluRay,
            _ => null,
        };
        PlateControls = disc is { } d
            ? new PlateControls(d, IsPlaying || IsInDiscMenu, _playbackService.HasPopupMenu)
            : null;
    }

    /// <summary>
    /// Play starts the first selected chapter; while something plays (or a menu shows) the same button stops it.
    /// </summary>
    [RelayCommand]
    private async Task TogglePlaybackAsync()
    {
        if (IsPlaying || IsInDiscMenu)
        {
            _playbackService.Stop();
            return;
        }

        await PlayFirstSelectedChapterAsync();
        if (!_playbackService.IsPlaying && _playbackService.CurrentFile is null)
            ShowingNoChapterSelectedAlert = true;
    }

    /// <summary>Pauses or resumes what plays (the plate's space key and click).</summary>
    public void TogglePause() => _playbackService.TogglePause();

    public void StopPlayback() => _playbackService.Stop();

    /// <summary>The row's disc-menu chip and the plate's top-menu button: shows the menu, or leaves it.</summary>
    public async Task ToggleDiscMenuAsync(MediaFile file)
    {
        if (_playbackService.IsInDiscMenu && ReferenceEquals(_playbackService.CurrentFile, file))
        {
            _playbackService.Stop();
            return;
        }
        if (!PlaybackService.HasOpenableDiscMenu(file) || await BlockLibmmbdPlaybackAsync(file)) return;
        PlatePictureOnItsWay = true;
        _playbackService.ShowDiscMenu(file);
    }

    /// <summary>The plate's top-menu button: the disc's menu, also from a title set's menu.</summary>
    public void ShowTopMenu()
    {
        if (_playbackService.CurrentFile is not { } file || !PlaybackService.HasOpenableDiscMenu(file)) return;
        PlatePictureOnItsWay = true;
        _playbackService.ShowDiscMenu(file);
    }

    /// <summary>The plate's pop-up button: the menu of the title set that is playing.</summary>
    public void ShowPopupMenu()
    {
        if (_playbackService.CurrentFile is not { } file || !_playbackService.HasPopupMenu) return;
        PlatePictureOnItsWay = true;
        _playbackService.ShowDiscMenu(file, popup: true);
    }

    /// <summary>
    /// True (after telling the user why) when playing this disc would go through MakeMKV's libmmbd, whose decryption
    /// does not give sample-accurate audio; callers then leave playback alone.
    /// </summary>
    private async Task<bool> BlockLibmmbdPlaybackAsync(MediaFile file)
    {
        if (!_playbackService.WouldPlayThroughLibmmbd(file)) return false;
        await LibmmbdPlaybackDialog.ShowDialogAsync();
        return true;
    }

    /// <summary>
    /// A chapter played to its end: an audition goes on to the next selected chapter; a video disc played outside
    /// the selection goes on through its title (and then to its menu), as a disc player would; otherwise it stops.
    /// </summary>
    private async Task ContinueAfterChapterAsync()
    {
        if (_playbackService.CurrentFile is not { } file) return;
        var chapter = _playbackService.CurrentChapterIndex;
        var title = _playbackService.CurrentTitleNumber;
        var inSelection = GetAllSelectedChaptersOrdered(file)
            .Any(c => c.ChapterIndex == chapter && c.TitleNumber == title);

        PlatePictureOnItsWay = file.IsVideoTS || file.IsBDMV;
        if (inSelection)
            await PlayNextSelectedChapterAsync();
        else if (file.IsVideoTS || file.IsBDMV)
            await PlayNextChapterOfTitleAsync();

        if (!_playbackService.IsPlaying && !_playbackService.IsInDiscMenu)
        {
            PlatePictureOnItsWay = false;
            _playbackService.Stop();
        }
    }
}
