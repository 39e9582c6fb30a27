using System.IO;
using CommunityToolkit.Mvvm.Input;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Parsers;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Metadata;
using LosslessExtract.Core.Services.Optical;
using LosslessExtract.Disc.Media;
using LosslessExtract.Disc.Ripping;
using LosslessExtract.Views;

namespace LosslessExtract.ViewModels;

/// <summary>
/// Adding folders and DSD files, removing sources, and the extraction run: every selected track, chapter or
/// title of every source is written to the output folder in its chosen format.
/// </summary>
public partial class MainViewModel
{
    private readonly FFmpegService _ffmpegService;
    private readonly MKVExtractor _mkvExtractor;
    private readonly SACDExtractor _sacdExtractor;
    private readonly DVDAudioExtractor _dvdAudioExtractor;
    private readonly DVDVideoExtractor _dvdVideoExtractor;
    private readonly BlurayExtractor _blurayExtractor;
    private readonly CDExtractor _cdExtractor;
    private readonly IsoMountService _isoMountService;
    private readonly DiscAnalyzer _discAnalyzer;

    private CancellationTokenSource? _extractionCts;
    // The overwrite prompt's "always" choice, kept for the rest of the session.
    private OverwriteMode? _overwriteMode;

    /// <summary>Asks what to do with an output file that already exists (set by the view).</summary>
    public Func<string, Task<(OverwriteDialogResult Result, OverwriteMode? AlwaysMode)>>? ShowOverwriteDialog { get; set; }

    /// <summary>Asks how to go on when the drive's read offset is not known; true goes on (set by the view).</summary>
    public Func<CdOffsetDialogRequest, Task<bool>>? ShowCdOffsetDialog { get; set; }

    public bool IsAnyProgressActive => IsExtracting || IsBackingUp || IsWritingTags;
    public bool ShowProgressPercent => IsExtracting && !IsExtractionIndeterminate;
    public bool ShowExtractionCounter => IsExtracting && ExtractionItemTotal > 1;
    public string ExtractionCounterText => $"{ExtractionItemNumber} of {ExtractionItemTotal}";
    public bool HasCompletedFiles => Files.Any(f => f.IsExtracted);

    partial void OnIsExtractingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsAnyProgressActive));
        OnPropertyChanged(nameof(ShowProgressPercent));
        OnPropertyChanged(nameof(ShowExtractionCounter));
    }

    partial void OnIsBackingUpChanged(bool value) => OnPropertyChanged(nameof(IsAnyProgressActive));
    partial void OnIsWritingTagsChanged(bool value) => OnPropertyChanged(nameof(IsAnyProgressActive));
    partial void OnExtractionItemNumberChanged(int value) => OnPropertyChanged(nameof(ExtractionCounterText));

    partial void OnExtractionItemTotalChanged(int value)
    {
        OnPropertyChanged(nameof(ExtractionCounterText));
        OnPropertyChanged(nameof(ShowExtractionCounter));
    }

    #region Adding and removing sources

    /// <summary>
    /// Adds a folder: a disc folder, DSD folder or CD folder becomes one row; any other folder is searched
    /// (one level of subfolders deep) for disc folders, MKV files and disc images.
    /// </summary>
    public async Task AddFolderAsync(string folderPath, bool expandOnAnalysis = true)
    {
        if (await _discAnalyzer.DetectTypeAsync(folderPath) != DiscType.Unknown)
        {
            await AddFileAsync(folderPath, true, expandOnAnalysis);
            return;
        }
        var sources = new List<string>();
        try
        {
            foreach (var dir in new[] { folderPath }.Concat(Directory.EnumerateDirectories(folderPath)))
            {
                if (dir != folderPath && DiscAnalyzer.DetectType(dir) != DiscType.Unknown) { sources.Add(dir); continue; }
                sources.AddRange(Directory.EnumerateFiles(dir)
                    .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".mkv" or ".iso")
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppendLog($"❌ Could not read {folderPath}: {ex.Message}\n");
            return;
        }
        if (sources.Count == 0)
        {
            AppendLog($"⚠️ No disc, MKV or disc image found in {folderPath}\n");
            return;
        }
        foreach (var source in sources)
            await AddFileAsync(source, true, expandOnAnalysis && sources.Count == 1);
    }

    /// <summary>A row for DSD files of one folder (a folder, or a lone .dsf added by itself).</summary>
    private async Task AddDsdFolderRowAsync(string folder, IEnumerable<string> files, bool autoExpand)
    {
        if (IsSourceAlreadyLoaded(folder)) return;
        var mediaFile = MediaFile.FromPath(folder, isSACD: true, isDsdFolder: true);
        mediaFile.IsAnalyzing = true;
        Files.Add(mediaFile);
        try
        {
            var analysis = await Task.Run(() => _sacdExtractor.AnalyzeDsdFilesAsync(files));
            mediaFile.DsdAlbumArtist = analysis.AlbumArtist;
            mediaFile.DsdAlbumTitle = analysis.AlbumTitle;
            mediaFile.DsdAlbumYear = analysis.AlbumYear;
            mediaFile.AvailableStreams = analysis.Streams;
            mediaFile.GenerateAndCacheDiscID();
            if (DropIfDuplicateDisc(mediaFile)) return;
            InitializeStreamFormats(mediaFile, DiscType.SACD);
            foreach (var area in analysis.Streams.Select(s => s.Area).Distinct())
                mediaFile.ExpandedAreas.Add(area == "2CH" ? "2CH" : "6CH");
            mediaFile.RaisePropertyChanged(nameof(MediaFile.Is2CHExpanded));
            mediaFile.RaisePropertyChanged(nameof(MediaFile.Is6CHExpanded));
            mediaFile.IsExpanded = autoExpand;
            _ = mediaFile.MeasureTruePeaksAsync(_sacdExtractor);
        }
        catch (Exception ex)
        {
            mediaFile.AnalysisError = ex.Message;
        }
        finally
        {
            mediaFile.IsAnalyzing = false;
            mediaFile.RefreshSavedTagIndicators();
        }
    }

    /// <summary>The BDMV folder of a disc root (or the path itself when it is one); null when there is none.</summary>
    private static string? GetBDMVPath(string root)
    {
        var bdmv = DiscAnalyzer.StructureFolder(root, "BDMV");
        return Directory.Exists(bdmv) ? bdmv : null;
    }

    /// <summary>Removes a row whose disc ID matches a row already loaded under another path.</summary>
    private bool DropIfDuplicateDisc(MediaFile mediaFile)
    {
        if (string.IsNullOrEmpty(mediaFile.DiscID)) return false;
        var other = Files.FirstOrDefault(f => !ReferenceEquals(f, mediaFile) && f.DiscID == mediaFile.DiscID);
        if (other == null) return false;
        Files.Remove(mediaFile);
        AppendLog($"ℹ️ {mediaFile.Name} is the same disc as {other.Name}, which is already loaded\n");
        return true;
    }

    /// <summary>
    /// Marks a DVD-Audio source as encrypted when its audio packs are scrambled (CPPM): the PES scrambling
    /// control bits of the first audio packets are set.
    /// </summary>
    private async Task CheckDVDAudioEncryptionAsync(MediaFile mediaFile, string path)
    {
        var root = !string.IsNullOrEmpty(mediaFile.MountPoint) ? mediaFile.MountPoint! : path;
        var aob = DVDAudioExtractor.FindTitlesetAOBFiles(root, 1).FirstOrDefault();
        if (aob == null) return;
        var sectors = new byte[16 * SectorFiles.SectorSize];
        int read;
        try
        {
            await using var fs = File.OpenRead(aob);
            read = await fs.ReadAtLeastAsync(sectors, sectors.Length, throwOnEndOfStream: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A protected disc in a drive that has not authenticated refuses the read itself.
            mediaFile.IsEncrypted = true;
            AppendLog($"🔒 {mediaFile.Name}: the audio could not be read ({ex.Message}); the disc is probably CPPM protected\n");
            return;
        }
        for (int s = 0; s + SectorFiles.SectorSize <= read; s += SectorFiles.SectorSize)
        {
            int p = s + 14 + (sectors[s + 13] & 7);
            if (sectors[p] == 0 && sectors[p + 1] == 0 && sectors[p + 2] == 1 && sectors[p + 3] == 0xBB)
                p += 6 + ((sectors[p + 4] << 8) | sectors[p + 5]);
            if (sectors[p + 3] != 0xBD) continue;
            if ((sectors[p + 6] & 0x30) != 0)
            {
                mediaFile.IsEncrypted = true;
                AppendLog($"🔒 {mediaFile.Name} is CPPM protected\n");
            }
            return;
        }
    }

    [RelayCommand]
    private void RemoveFile(MediaFile file)
    {
        // A source being extracted stays until its run ends.
        if (file.IsExtracting) return;
        Files.Remove(file);
        OnPropertyChanged(nameof(HasCompletedFiles));
    }

    [RelayCommand]
    private void ClearFiles()
    {
        if (IsExtracting) return;
        Files.Clear();
        OnPropertyChanged(nameof(HasCompletedFiles));
    }

    [RelayCommand]
    private void ClearCompletedFiles()
    {
        foreach (var file in Files.Where(f => f.IsExtracted && !f.IsExtracting).ToList())
            Files.Remove(file);
        OnPropertyChanged(nameof(HasCompletedFiles));
    }

    #endregion

    #region Extraction

    /// <summary>Stops the running extraction (or tag writing) after the current item's process is killed.</summary>
    public void CancelCurrentOperation()
    {
        _extractionCts?.Cancel();
        _tagWritingCancellationTokenSource?.Cancel();
    }

    /// <summary>Extracts every selected item of every loaded source into the output folder.</summary>
    public async Task ExtractAsync()
    {
        if (IsExtracting || !await CheckLicensedOrAlertAsync()) return;
        var sources = Files.Where(f => !f.IsAnalyzing && string.IsNullOrEmpty(f.AnalysisError) && f.HasSelectedItems).ToList();
        if (sources.Count == 0)
        {
            ShowingNoChapterSelectedAlert = true;
            return;
        }
        if (string.IsNullOrEmpty(OutputDirectory))
        {
            AppendLog("❌ Error: No output directory selected. Please select an output folder first.\n");
            return;
        }

        _extractionCts = new CancellationTokenSource();
        var token = _extractionCts.Token;
        IsExtracting = true;
        Progress = 0;
        ExtractionItemTotal = sources.Count;
        int total = 0;
        bool backUp = false;
        try
        {
            for (int i = 0; i < sources.Count; i++)
            {
                var file = sources[i];
                ExtractionItemNumber = i + 1;
                CurrentlyExtractingIndex = Files.IndexOf(file);
                file.IsExtracting = true;
                AppendLog($"▶️ Extracting {file.DisplayName}\n");
                ExtractFileResult result;
                try
                {
                    result = await ExtractFileAsync(file, OutputDirectory!, i, sources.Count, token);
                }
                finally
                {
                    file.IsExtracting = false;
                }
                if (result.OverwriteMode != null) _overwriteMode = result.OverwriteMode;
                total += result.ChaptersExtracted;
                file.IsExtracted = result.ChaptersExtracted > 0 && !result.Cancelled;
                if (result.Cancelled)
                {
                    AppendLog("⏹️ Extraction cancelled\n");
                    break;
                }
            }
            AppendLog($"✅ {total} file(s) written to {OutputDirectory}\n");
        }
        finally
        {
            IsExtracting = false;
            CurrentlyExtractingIndex = null;
            // A cancelled run copies nothing.
            backUp = IsCopyModeActive && !_extractionCts.IsCancellationRequested;
            _extractionCts.Dispose();
            _extractionCts = null;
            OnPropertyChanged(nameof(HasCompletedFiles));
        }
        if (backUp) await BackUpExtractedDiscsAsync();
    }

    /// <summary>
    /// One output file to write: its name and the extractor call that writes it. A gapless file also carries its
    /// track marks and the cue editor's context ("cd", "area_2CH", "title_3", "default") its stored cue tracks are under.
    /// </summary>
    private sealed record ExtractionItem(string Name, Func<string, IProgress<double>, CancellationToken, Task<ExtractionResult>> Run, OutputFormat Format, AudioStream? Stream,
        string? CueContext = null, IReadOnlyList<CueMark>? Marks = null);

    /// <summary>A track mark of a gapless file: the cue editor's key for it, its title and its start in the file (seconds).</summary>
    private sealed record CueMark(string Key, string Title, double Start);

    private async Task<ExtractFileResult> ExtractFileAsync(MediaFile file, string outputRoot, int sourceIndex, int sourceCount, CancellationToken token)
    {
        var result = new ExtractFileResult();
        List<ExtractionItem> items;
        try
        {
            items = await BuildItemsAsync(file, token);
        }
        catch (OperationCanceledException)
        {
            result.Cancelled = true;
            return result;
        }
        if (items.Count == 0)
        {
            result.Skipped = true;
            return result;
        }

        var folder = Path.Combine(outputRoot, AlbumFolder(file));
        for (int n = 0; n < items.Count; n++)
        {
            var item = items[n];
            var format = item.Stream != null ? OutputTarget.Effective(item.Format, item.Stream) : item.Format == OutputFormat.BestAvailable ? OutputFormat.FLAC : item.Format;
            var wanted = Path.Combine(folder, $"{n + 1:D2} - {SafeName(item.Name)}{OutputTarget.Extension(format)}");
            var target = OutputTarget.Resolve(wanted, _overwriteMode ?? result.OverwriteMode);
            if (target == null)
            {
                if (ShowOverwriteDialog == null) target = OutputTarget.NextFreeName(wanted);
                else
                {
                    var (choice, always) = await ShowOverwriteDialog(wanted);
                    if (always != null) result.OverwriteMode = always;
                    if (choice == OverwriteDialogResult.Cancel)
                    {
                        result.Cancelled = true;
                        return result;
                    }
                    target = choice == OverwriteDialogResult.Overwrite ? wanted : OutputTarget.NextFreeName(wanted);
                }
            }
            int done = n;
            var progress = new Progress<double>(p => Progress = 100.0 * (sourceIndex + (done + p) / items.Count) / sourceCount);
            var outcome = await item.Run(target, progress, token);
            if (outcome.Cancelled || token.IsCancellationRequested)
            {
                result.Cancelled = true;
                return result;
            }
            if (outcome.Success)
            {
                result.ChaptersExtracted++;
                AppendLog($"  ✓ {Path.GetFileName(target)}\n");
                var writesCue = GenerateCueSheet && item.Marks != null;
                // A copy keeps its packets' times until tagging re-muxes it to start at 0: its marks count from its first packet.
                var copyStart = writesCue && item.Stream is { } copied && format is OutputFormat.MKA or OutputFormat.M4A && OutputTarget.IsCopy(format, copied)
                    ? (await _ffmpegService.ProbeAsync(target)).AudioStreams.FirstOrDefault()?.StartTime ?? 0 : 0;
                await TagExtractedFileAsync(file, target, item.Name, n + 1, items.Count);
                if (writesCue) WriteCueSheet(file, item, target, copyStart);
            }
            else AppendLog($"  ❌ {Path.GetFileName(target)}: {outcome.Error}\n");
        }
        return result;
    }

    /// <summary>
    /// The album fields and cover stored for the source (read from the disc, searched, identified or dropped)
    /// go into each file the extraction writes, as "Save Tags" writes them into files already extracted.
    /// </summary>
    private async Task TagExtractedFileAsync(MediaFile file, string path, string title, int track, int total)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".flac" or ".m4a" or ".mka" or ".dsf")) return;
        var store = ChapterMetadataManager.Shared;
        var discId = store.ResolveDiscID(file);
        string? Stored(Func<string, string?> field) => discId is null ? null : field(discId);
        var artist = Stored(store.GetAlbumArtistWithDiscID) ?? (file.IsAudioCD ? file.CdArtist : file.DsdAlbumArtist);
        var album = Stored(store.GetAlbumTitleWithDiscID) ?? (file.IsAudioCD ? file.CdAlbumTitle : file.DsdAlbumTitle);
        var year = Stored(store.GetAlbumYearWithDiscID) ?? file.DsdAlbumYear;
        var albumArtist = Stored(store.GetAlbumArtistTagWithDiscID) ?? artist;
        var genre = Stored(store.GetAlbumGenreWithDiscID);
        var artwork = store.GetArtwork(file);
        try
        {
            if (extension == ".dsf")
                DsfTagService.TryTagDsf(path, title, artist, albumArtist, album, year, track, total, artwork, genre);
            else
                await _ffmpegService.WriteTagsAsync(path, new AudioTags(title, artist, album, albumArtist, track,
                    year is { Length: >= 4 } && int.TryParse(year[..4], out var y) ? y : null, artwork, genre), CancellationToken.None);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            AppendLog($"  ⚠️ {Path.GetFileName(path)}: tags not written ({ex.Message})\n");
        }
    }

    /// <summary>
    /// The .cue beside a gapless file holds the marks the cue editor shows for it: the file's own track starts (a copy's
    /// less its first packet's time, <paramref name="copyStart"/>) as the user moved them (none once a .cue was imported
    /// over them), with the user's split and imported tracks.
    /// </summary>
    private void WriteCueSheet(MediaFile file, ExtractionItem item, string target, double copyStart)
    {
        var store = ChapterMetadataManager.Shared;
        // The editor keys a CD by its disc ID and everything else by its path.
        var id = file.IsAudioCD ? file.CdDiscID ?? "" : null;
        var context = item.CueContext!;
        var overrides = id != null ? store.GetCueTimeOverridesWithDiscID(id) : store.GetCueTimeOverrides(file.FilePath, file.IsSACD);
        var imported = id != null ? store.IsCueSheetImportedWithDiscID(id, context) : store.IsCueSheetImported(file.FilePath, context, file.IsSACD);
        var user = id != null ? store.GetUserCueTracksWithDiscID(id, context) : store.GetUserCueTracks(file.FilePath, context, file.IsSACD);
        var tracks = item.Marks!.Where(_ => !imported)
            .Select(m => new CueSheetParser.CueTrack(overrides.TryGetValue(m.Key, out var start) ? start : m.Start - copyStart, m.Title))
            .Concat(user.Select(u => new CueSheetParser.CueTrack(u.StartSeconds, u.Title ?? "")))
            .OrderBy(t => t.Start).ToList();
        // A file with no chapters and no stored tracks has nothing to mark.
        if (tracks.Count == 0) return;
        var cue = Path.ChangeExtension(target, ".cue");
        try
        {
            File.WriteAllText(cue, CueSheetWriter.Write(Path.GetFileName(target), tracks));
            AppendLog($"  ✓ {Path.GetFileName(cue)}\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppendLog($"  ❌ {Path.GetFileName(cue)}: {ex.Message}\n");
        }
    }

    // The album folder the naming preset gives, from what is known of the album; else the source's name.
    private static string AlbumFolder(MediaFile file)
    {
        string? artist = file.IsAudioCD ? file.CdArtist : file.IsDsdFolder ? file.DsdAlbumArtist : null;
        string? album = file.IsAudioCD ? file.CdAlbumTitle : file.IsDsdFolder ? file.DsdAlbumTitle : null;
        string? year = file.IsDsdFolder ? file.DsdAlbumYear : null;
        if (!string.IsNullOrEmpty(file.DiscID))
        {
            artist ??= ChapterMetadataManager.Shared.GetAlbumArtistWithDiscID(file.DiscID);
            album ??= ChapterMetadataManager.Shared.GetAlbumTitleWithDiscID(file.DiscID);
            year ??= ChapterMetadataManager.Shared.GetAlbumYearWithDiscID(file.DiscID);
        }
        var template = OutputNaming.PresetTemplate(SettingsManager.Instance.OutputNamingPreset, SettingsManager.Instance.OutputNamingCustomTemplate);
        var named = string.IsNullOrEmpty(artist) && string.IsNullOrEmpty(album) ? "" : OutputNaming.Expand(template, artist, album, year);
        return named.Length > 0 ? named : SafeName(file.DisplayName);
    }

    private static string SafeName(string? name) => OutputNaming.Clean(name) is { Length: > 0 } clean ? clean : "Untitled";

    private static OutputFormat FormatFor(MediaFile file, int key) =>
        file.StreamFormats.TryGetValue(key, out var f) ? f : file.SelectedOutputFormat ?? OutputFormat.BestAvailable;

    // A DVD-Audio track as its extractor takes it.
    private static DVDIFOParser.ChapterInfo IfoChapter(ChapterInfo chapter) => new()
    {
        ChapterNumber = chapter.ChapterNumber ?? 0, StartTime = chapter.StartTime, EndTime = chapter.EndTime,
        FirstSector = chapter.FirstSector, LastSector = chapter.LastSector,
    };

    private static (int A, int B)? ParseKey(string key)
    {
        var parts = key.Split(':');
        return parts.Length == 2 && int.TryParse(parts[0], out var a) && int.TryParse(parts[1], out var b) ? (a, b) : null;
    }

    /// <summary>The selected items of a source, in disc order, each with the call that extracts it.</summary>
    private async Task<List<ExtractionItem>> BuildItemsAsync(MediaFile file, CancellationToken token)
    {
        var items = new List<ExtractionItem>();
        // A mounted image is read through its drive.
        var source = !string.IsNullOrEmpty(file.MountPoint) ? file.MountPoint! : file.FilePath;
        AudioStream? StreamAt(int index) => file.AvailableStreams.FirstOrDefault(s => s.Index == index);
        // Gapless writes a group's selected parts (a disc's tracks, a title's or a stream's chapters) as one file; else
        // each part is a file of its own. Only a gapless file has marks for a .cue.
        IEnumerable<List<T>> Runs<T>(List<T> parts) => ExtractAsGapless ? new[] { parts }.Where(r => r.Count > 0) : parts.Select(p => new List<T> { p });
        List<CueMark>? Marks(IEnumerable<CueMark> marks) => ExtractAsGapless ? marks.ToList() : null;

        if (file.IsAudioCD)
        {
            var offset = await ResolveCdOffsetAsync(file, token);
            if (offset == null) return items;
            var drive = Path.GetPathRoot(file.FilePath) ?? file.FilePath;
            int leadOut = (int)(file.CdAudioSessionLeadOutLBA ?? file.CdLeadOutSector ?? 0);
            string TrackName(int number) => file.CDTrackDisplayItems.FirstOrDefault(d => d.Track.TrackNumber == number)?.DisplayTitle ?? $"Track {number}";
            var tracks = file.SelectedTracks.OrderBy(t => t).Select(n => file.CdTracks.FirstOrDefault(t => t.TrackNumber == n)).OfType<CDTrack>().ToList();
            foreach (var run in Runs(tracks))
            {
                var (track, last, number) = (run[0], run[^1], run[0].TrackNumber);
                var name = run.Count > 1 ? file.DisplayName : TrackName(number);
                items.Add(new ExtractionItem(name, async (target, progress, ct) =>
                {
                    using var device = _cdRawDeviceFactory.Open(drive);
                    if (device == null) return ExtractionResult.Failed($"The drive {drive} could not be opened.");
                    return await _cdExtractor.ExtractTrackAsync(device.ReadAudio, (int)track.StartLBA, (int)last.EndLBA, leadOut, offset.Value,
                        FormatFor(file, number), target, progress, ct);
                }, FormatFor(file, number), null, "cd", Marks(run.Select(t => new CueMark($"track_{t.TrackNumber}", TrackName(t.TrackNumber), (t.StartLBA - track.StartLBA) / 75.0)))));
            }
        }
        else if (file.IsSACD)
        {
            string TrackName(AudioStream s) => file.SACDTrackDisplayItems.FirstOrDefault(d => d.Stream.Index == s.Index)?.Title ?? s.Title ?? $"Track {s.TrackNumber}";
            var streams = file.SelectedStreamIndices.OrderBy(i => StreamAt(i)?.TrackNumber ?? i).Select(StreamAt).OfType<AudioStream>().ToList();
            // Gapless joins each area's tracks; a DSD folder's tracks are files of their own and stay apart.
            var joined = ExtractAsGapless && streams.All(s => string.IsNullOrEmpty(s.SourceM2TSPath));
            var runs = joined ? streams.GroupBy(s => s.Area).Select(g => g.ToList()) : streams.Select(s => new List<AudioStream> { s });
            foreach (var run in runs)
            {
                var (stream, last) = (run[0], run[^1]);
                var name = run.Count > 1 ? $"{file.DisplayName} ({stream.Area})" : TrackName(stream);
                var format = FormatFor(file, stream.Index);
                items.Add(new ExtractionItem(name, (t, p, ct) => _sacdExtractor.ExtractTrackAsync(source, stream, format, t, p, ct, last), format, stream,
                    $"area_{stream.Area}", joined ? run.Select((s, k) => new CueMark($"track_{(s.TrackNumber ?? 1) - 1}", TrackName(s), run.Take(k).Sum(x => x.Duration ?? 0))).ToList() : null));
            }
        }
        else if (file.IsAudioTS || file.IsVideoTS)
        {
            var root = source;
            // Chapter keys are "title:chapter"; a title whose streams are ticked without chapters is taken whole.
            var keys = file.SelectedChapters.Select(ParseKey).OfType<(int A, int B)>().ToList();
            foreach (var titleStreams in file.AvailableStreams.Where(s => s.TitleNumber != null).GroupBy(s => s.TitleNumber!.Value).OrderBy(g => g.Key))
            {
                var title = titleStreams.Key;
                var chosen = titleStreams.Where(s => file.SelectedStreamIndices.Contains(s.Index)).ToList();
                var chapterNumbers = keys.Where(k => k.A == title).Select(k => k.B).OrderBy(c => c).ToList();
                if (chapterNumbers.Count == 0 && chosen.Count == 0) continue;
                if (chosen.Count == 0) chosen.Add(titleStreams.OrderBy(s => s.Index).First());
                if (!file.TitleChapters.TryGetValue(title, out var chapters)) continue;
                var picked = chapterNumbers.Count > 0 ? chapters.Where(c => chapterNumbers.Contains(c.ChapterNumber ?? 0)).ToList() : chapters;
                string ChapterName(ChapterInfo chapter) => file.TitleDisplayItems.FirstOrDefault(t => t.TitleNumber == title)?.ChapterItems
                    .FirstOrDefault(c => c.Chapter.ChapterNumber == chapter.ChapterNumber)?.DisplayName ?? chapter.Title ?? $"Chapter {chapter.ChapterNumber}";
                foreach (var stream in chosen)
                    foreach (var run in Runs(picked))
                    {
                        var name = run.Count > 1 ? $"Title {title}" : ChapterName(run[0]);
                        if (chosen.Count > 1) name += $" ({stream.Title})";
                        var format = FormatFor(file, stream.Index);
                        // The extractors join the given chapters in order, so each mark starts where the ones before it end.
                        var marks = Marks(run.Select((c, k) => new CueMark($"title_{title}_chapter_{c.ChapterNumber ?? c.Index + 1}", ChapterName(c),
                            run.Take(k).Sum(x => x.EndTime - x.StartTime))));
                        items.Add(new ExtractionItem(name, file.IsAudioTS
                            ? (t, p, ct) => _dvdAudioExtractor.ExtractAsync(root, stream, run.Select(IfoChapter).ToList(), format, t, p, ct)
                            : (t, p, ct) => _dvdVideoExtractor.ExtractAsync(root, stream, run, format, t, p, ct), format, stream, $"title_{title}", marks));
                    }
            }
        }
        else
        {
            // Blu-ray and MKV: "stream:chapter" keys for chapters, ticked streams for whole streams.
            var chapterKeys = (file.IsBDMV ? file.SelectedBdmvChapters : file.SelectedMkvChapters).Select(ParseKey).OfType<(int A, int B)>().ToList();
            foreach (var stream in file.AvailableStreams.OrderBy(s => s.Index))
            {
                var display = file.StreamDisplayItems.FirstOrDefault(d => d.StreamIndex == stream.Index);
                // The row's format picker keeps its choice under the stream's index, as it does for an MKV.
                var format = FormatFor(file, stream.Index);
                var chapterNumbers = chapterKeys.Where(k => k.A == stream.Index).Select(k => k.B).OrderBy(c => c).ToList();
                var chapters = file.IsBDMV
                    ? (stream.TitleIndex is int ti && file.BdmvChaptersByTitle.TryGetValue(ti, out var bd) ? bd : file.BdmvChapters ?? new())
                    : file.MkvChapters ?? new();
                string ChapterName(ChapterInfo chapter) => display?.ChapterItems.FirstOrDefault(c => c.Chapter.ChapterNumber == chapter.ChapterNumber)?.DisplayName
                    ?? chapter.Title ?? $"Chapter {chapter.ChapterNumber}";
                // Marks of chapters in a file cut from the given time (a whole stream from 0): a decoded file starts no earlier than
                // the stream's first sample (the .cue holds a chapter before it at the file's start); a copy's marks count from the
                // given time here, and from its first kept packet once it is written (ExtractFileAsync).
                List<CueMark>? MarksOf(List<ChapterInfo> run, double from) => Marks(run.Select(c => new CueMark(
                    file.IsBDMV ? $"title_{stream.TitleIndex}_chapter_{c.Index + 1}" : $"chapter_{(c.ChapterNumber ?? c.Index + 1) - 1}", ChapterName(c),
                    c.StartTime - (OutputTarget.IsCopy(format, stream) ? from : Math.Max(from, stream.StartTime)))));
                var context = file.IsBDMV ? $"title_{stream.TitleIndex}" : "default";
                var streamName = display?.DisplayName ?? stream.Title ?? $"Stream {stream.Index + 1}";
                if (chapterNumbers.Count == 0)
                {
                    if (!file.SelectedStreamIndices.Contains(stream.Index)) continue;
                    items.Add(new ExtractionItem(streamName, file.IsBDMV
                        ? (t, p, ct) => _blurayExtractor.ExtractAsync(source, stream, null, null, format, t, p, ct)
                        : (t, p, ct) => _mkvExtractor.ExtractAsync(source, stream, null, format, t, p, ct), format, stream, context, MarksOf(chapters, 0)));
                    continue;
                }
                foreach (var run in Runs(chapters.Where(c => chapterNumbers.Contains(c.ChapterNumber ?? 0)).ToList()))
                {
                    // A gapless run is the span from its first chapter's start to its last one's end.
                    var chapter = run.Count == 1 ? run[0] : new ChapterInfo { StartTime = run[0].StartTime, EndTime = run[^1].EndTime };
                    items.Add(new ExtractionItem(run.Count > 1 ? streamName : ChapterName(chapter), file.IsBDMV
                        ? (t, p, ct) => _blurayExtractor.ExtractAsync(source, stream, chapter.StartTime, chapter.EndTime - chapter.StartTime, format, t, p, ct)
                        : (t, p, ct) => _mkvExtractor.ExtractAsync(source, stream, chapter, format, t, p, ct), format, stream, context, MarksOf(run, chapter.StartTime)));
                }
            }
        }
        return items;
    }

    /// <summary>
    /// The drive's read offset for a CD rip. When it cannot be looked up, the user chooses between ripping
    /// without correction (offset 0) and not ripping this disc (null).
    /// </summary>
    private async Task<int?> ResolveCdOffsetAsync(MediaFile file, CancellationToken token)
    {
        var drive = Path.GetPathRoot(file.FilePath);
        CdOffsetDialogRequest request;
        try
        {
            if (await CDOffsetResolver.ResolveAsync(_cdRawDeviceFactory, drive, token) is int offset) return offset;
            request = new CdOffsetDialogRequest(CdOffsetDialogKind.DriveNotRecognized, "Rip Without Offset",
                "This drive is not in AccurateRip's list of drive read offsets, so its read offset cannot be corrected. " +
                "The rip will still be bit-exact to what the drive reads, but shifted by the drive's offset.");
        }
        catch (HttpRequestException)
        {
            request = new CdOffsetDialogRequest(CdOffsetDialogKind.InternetRequired, "Rip Without Offset",
                "The drive's read offset is looked up online, and the lookup failed. Connect to the internet and try again, " +
                "or rip without correcting the drive's offset.");
        }
        if (ShowCdOffsetDialog != null && await ShowCdOffsetDialog(request)) return 0;
        AppendLog($"⏭️ {file.DisplayName}: skipped, the drive's read offset is not known\n");
        return null;
    }

    #endregion
}
