using System.Diagnostics;
using System.Text;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Preview;

namespace LosslessExtract.Core.Services.Core;

/// <summary>
/// Auditions what the user selected: mpv plays the chapter's audio (one mpv process per chapter, driven through its
/// JSON IPC), and for sources with a picture <see cref="VideoPreview"/> shows it on the plate in step with mpv's
/// clock. Positions are seconds into the chapter.
/// </summary>
public sealed class PlaybackService : IDisposable
{
    private readonly object _gate = new();
    private readonly Stopwatch _sinceTimeUpdate = Stopwatch.StartNew();
    private MpvSession? _mpv;
    private Source? _current;
    private double _origin;
    private double _timePos;
    private bool _paused;
    // Until mpv reports its first position the clock holds still: mpv takes a moment to start its audio.
    private bool _clockRunning;
    private bool? _libmmbd;

    public PlaybackService(VideoPreviewService videoPreview) => VideoPreview = videoPreview;

    public VideoPreviewService VideoPreview { get; }

    public string MpvPath { get; set; } = BundledTool.Find("mpv");

    /// <summary>mpv's --ao (audio output driver); null leaves mpv's choice.</summary>
    public string? AudioOutput { get; set; }

    public MediaFile? CurrentFile { get; private set; }
    public int? CurrentChapterIndex { get; private set; }
    public int? CurrentTitleNumber { get; private set; }
    public AudioStream? CurrentStreamInfo { get; private set; }

    /// <summary>Seconds into the chapter (or menu) that is playing.</summary>
    public double CurrentPosition { get; private set; }

    /// <summary>Length of the chapter that is playing, 0 when unknown.</summary>
    public double CurrentDuration { get; private set; }

    public bool IsPlaying { get; private set; }
    public bool IsInDiscMenu { get; private set; }

    /// <summary>Playing, paused, menu or stopped changed.</summary>
    public event Action? StateChanged;

    public event Action<double>? PositionChanged;

    /// <summary>The chapter played to its end (not stopped, not replaced).</summary>
    public event Action? ChapterEnded;

    /// <summary>
    /// Plays one chapter or track. The fields that apply depend on the source: sectors for DVD, clip fields for
    /// Blu-ray, the CD table of contents for audio CDs, times otherwise. <paramref name="naturalEnd"/> marks a
    /// continuation into the next chapter, so the plate keeps its picture while the next one starts.
    /// </summary>
    public async Task PlayChapterAsync(MediaFile file, int chapterIndex, int titleNumber, AudioStream? stream,
        double startTime, double duration, uint firstSector = 0, uint lastSector = 0, string? clipId = null,
        double? clipPlaylistOffset = null, double? clipDuration = null, string? clipRef = null, bool naturalEnd = false)
    {
        var source = Resolve(file, chapterIndex, titleNumber, stream, startTime, duration, firstSector, lastSector,
            clipId, clipPlaylistOffset, clipDuration, clipRef);
        if (source is null)
        {
            Stop();
            return;
        }

        CurrentFile = file;
        CurrentChapterIndex = chapterIndex;
        CurrentTitleNumber = titleNumber;
        CurrentStreamInfo = stream;
        await StartAsync(source, menu: false, keepPicture: naturalEnd);
    }

    public void SeekTo(double seconds)
    {
        var mpv = _mpv;
        if (mpv is null) return;
        var target = _origin + Math.Max(0, seconds);
        SetTime(target);
        _ = mpv.SendAsync("seek", target, "absolute+exact");
        // The picture starts again from the new place; past the chapter's end mpv ends it anyway.
        double? remaining = _current?.Length is { } length ? _origin + length - target : null;
        if (_current is { FfmpegInput: { } input } && !IsInDiscMenu && remaining is null or > 0)
            _ = VideoPreview.ShowAsync(input, target, remaining, Clock);
    }

    public void TogglePause()
    {
        if (_mpv is { } mpv) _ = mpv.SendAsync("cycle", "pause");
    }

    public void Stop()
    {
        MpvSession? mpv;
        lock (_gate)
        {
            mpv = _mpv;
            _mpv = null;
            _current = null;
        }
        mpv?.Dispose();
        VideoPreview.Stop();
        var changed = IsPlaying || IsInDiscMenu || CurrentFile != null;
        CurrentFile = null;
        CurrentChapterIndex = null;
        CurrentTitleNumber = null;
        CurrentStreamInfo = null;
        CurrentPosition = 0;
        CurrentDuration = 0;
        IsPlaying = false;
        IsInDiscMenu = false;
        _paused = false;
        if (changed) StateChanged?.Invoke();
    }

    /// <summary>Whether the disc has a menu this player can show: DVD menus (mpv plays no Blu-ray menus).</summary>
    public static bool HasOpenableDiscMenu(MediaFile file) => MenuVob(file, null) is not null;

    /// <summary>Whether the title set that is playing has its own menu (a DVD-Video's root menu).</summary>
    public bool HasPopupMenu => CurrentFile is { } file && CurrentStreamInfo?.TitlesetNumber is int set
                                && MenuVob(file, set) is not null;

    /// <summary>
    /// Plays the disc's menu (its background video and music, looping) on the plate; with <paramref name="popup"/>
    /// the menu of the title set that is playing instead of the disc's top menu.
    /// </summary>
    public void ShowDiscMenu(MediaFile file, bool popup = false)
    {
        var set = popup ? CurrentStreamInfo?.TitlesetNumber : null;
        if (popup && set is null || MenuVob(file, set) is not { } vob) return;
        CurrentFile = file;
        CurrentChapterIndex = null;
        CurrentTitleNumber = null;
        _ = StartAsync(new Source(vob, [], 0, null, vob), menu: true, keepPicture: false);
    }

    /// <summary>
    /// An AACS-protected Blu-ray would be decrypted for mpv by MakeMKV's libmmbd when that is what is installed.
    /// </summary>
    public bool WouldPlayThroughLibmmbd(MediaFile file)
        => file.IsBDMV && Directory.Exists(Path.Combine(DiscRoot(file), "AACS")) && (_libmmbd ??= IsLibmmbdPresent());

    /// <summary>
    /// True when the AACS library mpv would load is MakeMKV's libmmbd (installed as, or standing in for, libaacs).
    /// It decrypts Blu-rays through its own process and skips data, so playback is not sample-accurate.
    /// </summary>
    private bool IsLibmmbdPresent()
    {
        var dirs = new List<string?> { Path.GetDirectoryName(Path.GetFullPath(MpvPath)) };
        dirs.AddRange(AACSService.LibraryDirectories());

        foreach (var dir in dirs.Where(d => !string.IsNullOrWhiteSpace(d) && Directory.Exists(d)).Distinct())
        {
            foreach (var lib in Directory.EnumerateFiles(dir!, OperatingSystem.IsWindows() ? "lib*.dll" : "lib*.so*"))
            {
                var name = Path.GetFileName(lib);
                if (name.StartsWith("libmmbd", StringComparison.OrdinalIgnoreCase))
                    return true;
                // libaacs.so.0 -> libmmbd.so.0 is how libmmbd is put in libaacs's place.
                if (name.StartsWith("libaacs", StringComparison.OrdinalIgnoreCase)
                    && new FileInfo(lib).ResolveLinkTarget(false)?.Name.StartsWith("libmmbd", StringComparison.OrdinalIgnoreCase) == true)
                    return true;
            }
        }
        return false;
    }

    public void Dispose() => Stop();

    /// <summary>What mpv and ffmpeg open, and the window of it that the chapter covers.</summary>
    private sealed record Source(string MpvInput, string[] MpvOptions, double Start, double? Length, string? FfmpegInput);

    private async Task StartAsync(Source source, bool menu, bool keepPicture)
    {
        var args = new List<string> { "--vo=null", "--vid=no", "--sid=no", "--keep-open=no" };
        if (AudioOutput is { } ao) args.Add("--ao=" + ao);
        if (source.Start > 0) args.Add("--start=" + OutputTarget.Seconds(source.Start));
        if (source.Length is > 0) args.Add("--length=" + OutputTarget.Seconds(source.Length.Value));
        if (menu) args.Add("--loop-file=inf");
        args.AddRange(source.MpvOptions);
        args.Add("--");
        args.Add(source.MpvInput);

        MpvSession? old;
        lock (_gate)
        {
            old = _mpv;
            _mpv = null;
            _current = source;
        }
        old?.Dispose();
        if (!keepPicture) VideoPreview.Stop();

        _origin = source.Start;
        _paused = false;
        _clockRunning = false;
        SetTime(source.Start);
        CurrentDuration = source.Length ?? 0;

        MpvSession mpv;
        try
        {
            mpv = await MpvSession.StartAsync(MpvPath, args);
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or System.ComponentModel.Win32Exception)
        {
            Stop();
            return;
        }

        lock (_gate)
        {
            if (!ReferenceEquals(_current, source))
            {
                // Another chapter or Stop came in while this one was starting.
                mpv.Dispose();
                return;
            }
            _mpv = mpv;
        }

        mpv.TimeChanged += t =>
        {
            if (!ReferenceEquals(_mpv, mpv)) return;
            SetTime(t);
            _clockRunning = true;
            PositionChanged?.Invoke(CurrentPosition);
        };
        mpv.PauseChanged += p =>
        {
            if (!ReferenceEquals(_mpv, mpv)) return;
            SetTime(_timePos);
            _paused = p;
            StateChanged?.Invoke();
        };
        mpv.Ended += natural =>
        {
            lock (_gate)
            {
                if (!ReferenceEquals(_mpv, mpv)) return;
                if (natural && !IsInDiscMenu) _mpv = null;
            }
            if (natural && !IsInDiscMenu)
            {
                // The chapter is over but stays current (and its last picture up), so the listener can go on to
                // the next one from here; it calls Stop when nothing follows.
                mpv.Dispose();
                IsPlaying = false;
                StateChanged?.Invoke();
                ChapterEnded?.Invoke();
            }
            else
            {
                Stop();
            }
        };

        IsPlaying = !menu;
        IsInDiscMenu = menu;
        StateChanged?.Invoke();
        await mpv.RunAsync();

        if (source.FfmpegInput is { } input)
            await VideoPreview.ShowAsync(input, source.Start, source.Length, menu ? null : Clock, loop: menu,
                allSubtitles: menu);
    }

    private void SetTime(double t)
    {
        _timePos = t;
        _sinceTimeUpdate.Restart();
        CurrentPosition = Math.Max(0, t - _origin);
    }

    /// <summary>mpv's position, carried forward between its reports so the picture moves smoothly.</summary>
    private double Clock() => _paused || !_clockRunning ? _timePos : _timePos + _sinceTimeUpdate.Elapsed.TotalSeconds;

    private Source? Resolve(MediaFile file, int chapterIndex, int titleNumber, AudioStream? stream, double startTime,
        double duration, uint firstSector, uint lastSector, string? clipId, double? clipPlaylistOffset,
        double? clipDuration, string? clipRef)
    {
        var root = DiscRoot(file);
        double? length = duration > 0 ? duration : null;

        if (file.IsAudioCD)
        {
            // Tracks play from the disc by their place in the table of contents; mpv's cdda time starts at the
            // first track.
            var tracks = file.CdTracks;
            var track = tracks?.FirstOrDefault(t => t.TrackNumber == chapterIndex);
            if (tracks is null || track is null) return null;
            var first = tracks.Where(t => t.TrackNumber > 0).Select(t => t.StartLBA).DefaultIfEmpty(0).Min();
            var device = OperatingSystem.IsWindows() ? file.FilePath.TrimEnd('\\', '/') : file.FilePath;
            return new Source("cdda://", ["--cdrom-device=" + device], Math.Max(0, (track.StartLBA - first) / 75.0),
                track.Duration > 0 ? track.Duration : null, null);
        }

        if (file.IsSACD)
        {
            // DSD folders hold one file per track; mpv (through ffmpeg) plays DSF and DFF. An SACD image's DSD
            // stream is not something mpv can open.
            if (!file.IsDsdFolder || !Directory.Exists(file.FilePath)) return null;
            var path = DsdFolder.Files(file.FilePath).ElementAtOrDefault(chapterIndex - 1);
            return path is null ? null : new Source(path, [], 0, null, null);
        }

        if (file.IsBDMV)
        {
            // The chapter is played from its clip file: chapter marks are playlist times, the clip starts at
            // clipPlaylistOffset in the playlist.
            var streamDir = Path.Combine(root, "BDMV", "STREAM");
            var clip = new[]
            {
                clipRef, clipRef is null ? null : Path.Combine(streamDir, clipRef),
                clipId is null ? null : Path.Combine(streamDir, clipId + ".m2ts"), stream?.SourceM2TSPath,
            }.FirstOrDefault(File.Exists);
            if (clip is null) return null;
            var inClip = Math.Max(0, startTime - (clipPlaylistOffset ?? 0));
            if (clipDuration is > 0 && length is { } l) length = Math.Min(l, clipDuration.Value - inClip);
            return new Source(clip, AudioTrackOption(file, stream), inClip, length, clip);
        }

        if (file.IsVideoTS || file.IsAudioTS)
        {
            // DVD chapters are sector ranges of their title set's VOB (DVD-Video) or AOB (DVD-Audio) files.
            var video = file.IsVideoTS;
            var set = stream?.TitlesetNumber ?? 1;
            var parts = SectorFiles.TitlesetFiles(Path.Combine(root, video ? "VIDEO_TS" : "AUDIO_TS"), video ? "VTS" : "ATS", set,
                video ? "VOB" : "AOB");
            if (parts.Count == 0) return null;
            var segments = lastSector > firstSector
                ? SectorFiles.Map(firstSector, lastSector, SectorFiles.Ranges(parts)).Select(s => (s.Path, s.StartByte, s.EndByte + 1)).ToList()
                : parts.Select(p => (p, 0L, new FileInfo(p).Length)).ToList();
            if (segments.Count == 0) return null;
            var start = lastSector > firstSector ? 0 : startTime;
            return new Source(MpvInput(segments), AudioTrackOption(file, stream), start, length,
                video ? FfmpegInput(segments) : null);
        }

        // MKV and other files: the chapter is a time window of the file.
        if (!File.Exists(file.FilePath)) return null;
        return new Source(file.FilePath, AudioTrackOption(file, stream), startTime, length, file.FilePath);
    }

    /// <summary>mpv numbers audio tracks from 1 in file order, as the row lists them.</summary>
    private static string[] AudioTrackOption(MediaFile file, AudioStream? stream)
    {
        var position = stream is null ? -1 : file.AvailableStreams.IndexOf(stream);
        return position >= 0 && !file.IsVideoTS && !file.IsAudioTS ? ["--aid=" + (position + 1)] : [];
    }

    private static string DiscRoot(MediaFile file)
    {
        var root = !string.IsNullOrEmpty(file.MountPoint) ? file.MountPoint! : file.FilePath;
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(root));
        return name.Equals("VIDEO_TS", StringComparison.OrdinalIgnoreCase)
               || name.Equals("AUDIO_TS", StringComparison.OrdinalIgnoreCase)
               || name.Equals("BDMV", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root)) ?? root
            : root;
    }

    /// <summary>VIDEO_TS.VOB / AUDIO_TS.VOB hold the disc's menus, VTS_nn_0.VOB a title set's.</summary>
    private static string? MenuVob(MediaFile file, int? titleSet)
    {
        if (!file.IsVideoTS && !(file.IsAudioTS && file.HasDiscMenu && titleSet is null)) return null;
        var folder = file.IsVideoTS ? "VIDEO_TS" : "AUDIO_TS";
        var vob = Path.Combine(DiscRoot(file), folder, titleSet is int set ? $"VTS_{set:D2}_0.VOB" : folder + ".VOB");
        return File.Exists(vob) ? vob : null;
    }

    private static string MpvInput(List<(string Path, long From, long To)> segments)
    {
        string Piece((string Path, long From, long To) s) => $"slice://{s.From}-{s.To}@{s.Path}";
        if (segments.Count == 1) return Piece(segments[0]);
        // An EDL joins the pieces; %n% gives each name's length so paths may hold commas or semicolons.
        var edl = new StringBuilder("edl://");
        foreach (var s in segments)
        {
            var piece = Piece(s);
            edl.Append('%').Append(Encoding.UTF8.GetByteCount(piece)).Append('%').Append(piece).Append(';');
        }
        return edl.ToString();
    }

    private static string FfmpegInput(List<(string Path, long From, long To)> segments)
    {
        string Piece((string Path, long From, long To) s) => $"subfile,,start,{s.From},end,{s.To},,:{s.Path}";
        return segments.Count == 1 ? Piece(segments[0]) : "concat:" + string.Join('|', segments.Select(Piece));
    }
}
