using CommunityToolkit.Mvvm.Input;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Identification;
using LosslessExtract.Core.Services.Metadata;

namespace LosslessExtract.ViewModels;

// The tag dialog's view-model side (target source, apply to source with its track-count prompt)
// and the AcoustID identify flow's entry point and helpers.
public partial class MainViewModel
{
    private readonly TagService _tagService;
    private readonly MusicBrainzService _musicBrainzService;
    private readonly AcoustIDService _acoustIdService;

    // An apply to source waiting for the user to confirm a track-count mismatch.
    private ChapterKeySet? _pendingMismatchKeySet;
    private MediaFile? _pendingMismatchFile;
    private AlbumMetadata? _pendingMismatchAlbum;
    private byte[]? _pendingMismatchArtwork;

    private CancellationTokenSource? _tagWritingCancellationTokenSource;

    /// <summary>The source the tag dialog applies to; null picks the most recently added one.</summary>
    public Guid? SaveTagsTargetFileId { get; set; }

    /// <summary>The apply waiting for confirmation: its source, the album's track count and the
    /// chapter group the titles would go to.</summary>
    public (MediaFile file, int albumCount, ChapterKeySet keySet)? PendingMismatch =>
        _pendingMismatchFile is { } file && _pendingMismatchAlbum is { } album && _pendingMismatchKeySet is { } keySet
            ? (file, album.Tracks.Count, keySet)
            : null;

    /// <summary>Called as the tag dialog opens. An apply prompt left over from an earlier dialog is
    /// dropped, and the last confirmation line is cleared unless the dialog is the one reopened
    /// after a mismatch prompt.</summary>
    public void PrepareTagPanel(bool preserveConfirmation)
    {
        if (!preserveConfirmation)
        {
            CancelPendingMismatch();
            SaveTagsConfirmation = null;
        }
    }

    /// <summary>
    /// Points the tag dialog at the source it was opened for (null: the folder, so the most recent
    /// source) and, when no search was typed yet, seeds the search with what that source already
    /// knows of its album.
    /// </summary>
    public void PrepareTagPanelOpen(MediaFile? file)
    {
        SaveTagsTargetFileId = file?.Id;
        if (file is null || !string.IsNullOrWhiteSpace(_tagService.LastSearchArtist)
                         || !string.IsNullOrWhiteSpace(_tagService.LastSearchAlbum))
        {
            return;
        }
        var manager = ChapterMetadataManager.Shared;
        var discId = file.IsAudioCD ? file.CdDiscID : manager.ResolveDiscID(file);
        if (!string.IsNullOrEmpty(discId))
        {
            _tagService.LastSearchArtist = manager.GetAlbumArtistWithDiscID(discId) ?? file.CdArtist ?? string.Empty;
            _tagService.LastSearchAlbum = manager.GetAlbumTitleWithDiscID(discId) ?? file.CdAlbumTitle ?? string.Empty;
        }
    }

    /// <summary>The source "Apply to Source" and "Save Tags" work on: the one picked in the tag dialog,
    /// else the most recently added.</summary>
    private MediaFile? ResolveSaveTagsTarget() =>
        Files.FirstOrDefault(f => f.Id == SaveTagsTargetFileId) ?? Files.LastOrDefault();

    /// <summary>
    /// Saves the album (fields, track titles in order, artwork) into the target source's metadata.
    /// When the album's track count differs from the group's chapter count the save waits in
    /// PendingMismatch for <see cref="SaveTagsConfirmed"/> or <see cref="CancelPendingMismatch"/>.
    /// The outcome is written to SaveTagsConfirmation.
    /// </summary>
    public SaveTagsToSourceResult SaveTagsToSource(AlbumMetadata? album, ChapterKeySet? keySet, string scopeNote)
    {
        var target = ResolveSaveTagsTarget();
        if (album is null || target is null)
        {
            SaveTagsConfirmation = album is null
                ? "Nothing to apply: enter an artist or an album"
                : "Nothing to apply to: add a source first";
            return SaveTagsToSourceResult.Failed;
        }

        // A source without chapter groups takes the album fields and artwork only.
        keySet ??= new ChapterKeySet(target.Name, Array.Empty<string>(), null);
        _pendingMismatchFile = target;
        _pendingMismatchAlbum = album;
        _pendingMismatchKeySet = keySet;
        _pendingMismatchArtwork = ResolveApplyArtwork(target);
        if (album.Tracks.Count > 0 && keySet.Keys.Count > 0 && album.Tracks.Count != keySet.Keys.Count)
        {
            return SaveTagsToSourceResult.NeedsConfirmation;
        }

        SaveTagsConfirmed();
        if (SaveTagsConfirmation?.StartsWith("Applied", StringComparison.Ordinal) != true)
        {
            return SaveTagsToSourceResult.Failed;
        }
        SaveTagsConfirmation += scopeNote;
        return SaveTagsToSourceResult.Applied;
    }

    /// <summary>A track title made safe as a file name the way extraction names its tracks, so a
    /// rename after tag writing lands on the name extraction would give.</summary>
    private static string SanitizeFileName(string name) => SafeName(name);

    /// <summary>
    /// The Identify Album button: fingerprints the first selected chapter or track of the source on
    /// AcoustID and names its tracks and cover from the release found.
    /// </summary>
    [RelayCommand]
    private async Task IdentifyAlbumAsync(MediaFile? file)
    {
        if (file is null || IsIdentifyingWithAcoustID)
        {
            return;
        }
        IsIdentifyingWithAcoustID = true;
        AcoustIDProgress = 0;
        try
        {
            AppendLog($"🎵 Identifying {file.Name} with AcoustID...\n");
            if (file.IsAudioCD)
            {
                await IdentifyAudioCDAlbumAsync(file, CancellationToken.None);
            }
            else if (file.IsSACD)
            {
                await IdentifySACDAlbumAsync(file, CancellationToken.None);
            }
            else if (file.IsAudioTS || file.IsVideoTS)
            {
                await IdentifyAUDIOTSAlbumAsync(file, CancellationToken.None);
            }
            else
            {
                await FingerprintSelectedChapterAsync(file, CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            AppendLog($"❌ Album identification failed: {ex.Message}\n");
        }
        finally
        {
            AcoustIDProgress = 1;
            IsIdentifyingWithAcoustID = false;
        }
    }

    // AcoustID compares whole recordings, but its fingerprints only use a track's first two minutes.
    private const int FingerprintSampleSeconds = 120;

    /// <summary>
    /// Decodes the start of one chapter or track to a WAV for fingerprinting, through the extractor
    /// of the source's kind: a CD's first track read off the drive, a DVD chapter, an SACD track, a
    /// Blu-ray or file stream from the chapter start. Null, with the reason logged, when there is none.
    /// </summary>
    private async Task<string?> ExtractSampleForFingerprintingAsync(MediaFile file, int? streamIndex, int? titleNum,
        int? chapterNum, double? startTime, CancellationToken cancellationToken)
    {
        var sample = Path.Combine(Path.GetTempPath(), $"acoustid-{Guid.NewGuid():N}.wav");
        var root = !string.IsNullOrEmpty(file.MountPoint) ? file.MountPoint : file.FilePath;
        if (file.IsAudioCD)
        {
            if (await ReadCdSampleAsync(file, sample, cancellationToken))
            {
                return sample;
            }
            File.Delete(sample);
            return null;
        }

        var stream = streamIndex is int index
            ? file.AvailableStreams.FirstOrDefault(s => s.Index == index)
            : titleNum is int t ? file.AvailableStreams.FirstOrDefault(s => s.TitleNumber == t) : null;
        ChapterInfo? chapter = titleNum is int title && file.TitleChapters.TryGetValue(title, out var chapters)
            ? chapters.FirstOrDefault(c => (c.ChapterNumber ?? c.Index + 1) == chapterNum)
            : null;
        if (stream is null || (titleNum is not null && chapter is null))
        {
            AppendLog("⚠️ Nothing to fingerprint in this selection\n");
            return null;
        }

        AppendLog("🎧 Extracting a sample for fingerprinting...\n");
        var start = startTime ?? 0;
        var result = file.IsVideoTS
            ? await _dvdVideoExtractor.ExtractSnippetAsync(root, stream, chapter!, FingerprintSampleSeconds, sample)
            : file.IsAudioTS
                ? await _dvdAudioExtractor.ExtractAsync(root, stream, new[] { DvdAudioSampleSlice(chapter!) },
                    OutputFormat.WAV, sample, null, cancellationToken)
                : file.IsSACD
                    ? await _sacdExtractor.ExtractTrackAsync(file.FilePath, stream, OutputFormat.WAV, sample, null, cancellationToken)
                    : file.IsBDMV
                        ? await _blurayExtractor.ExtractAsync(file.FilePath, stream, start, FingerprintSampleSeconds,
                            OutputFormat.WAV, sample, null, cancellationToken)
                        : await _mkvExtractor.ExtractAsync(file.FilePath, stream,
                            new ChapterInfo { StartTime = start, EndTime = start + FingerprintSampleSeconds },
                            OutputFormat.WAV, sample, null, cancellationToken);
        if (!result.Success)
        {
            AppendLog($"❌ Failed to extract sample: {result.Error ?? "cancelled"}\n");
            return null;
        }
        return result.OutputPath ?? sample;
    }

    /// <summary>The opening sectors of a DVD-Audio chapter: enough for the sample at the highest
    /// stereo LPCM rate (120 s of 24-bit 192 kHz is about 67,500 sectors of 2048 bytes).</summary>
    private static LosslessExtract.Core.Parsers.DVDIFOParser.ChapterInfo DvdAudioSampleSlice(ChapterInfo chapter) => new()
    {
        ChapterNumber = chapter.ChapterNumber ?? chapter.Index + 1,
        StartTime = chapter.StartTime,
        EndTime = Math.Min(chapter.EndTime, chapter.StartTime + FingerprintSampleSeconds),
        FirstSector = chapter.FirstSector,
        LastSector = chapter.FirstSector + Math.Min(chapter.LastSector - chapter.FirstSector, 67_999u)
    };

    /// <summary>Reads the opening of the CD's first track straight off the drive into a WAV: CD-DA
    /// sectors already are 44.1 kHz 16-bit stereo PCM.</summary>
    private async Task<bool> ReadCdSampleAsync(MediaFile file, string destination, CancellationToken cancellationToken)
    {
        var track = file.CdTracks.FirstOrDefault(t => t.TrackNumber > 0);
        if (track is null || DriveRoot(file) is not { } drive)
        {
            AppendLog("⚠️ No CD track to read\n");
            return false;
        }
        const int sectorBytes = 2352, sectorsPerRead = 26;
        var sectors = (int)Math.Min(track.EndLBA - track.StartLBA + 1, FingerprintSampleSeconds * 75L);
        return await Task.Run(() =>
        {
            using var device = _cdRawDeviceFactory.Open(drive);
            if (device is null)
            {
                AppendLog("⚠️ The CD drive could not be opened\n");
                return false;
            }
            using var output = new BinaryWriter(File.Create(destination));
            var dataBytes = sectors * sectorBytes;
            // A canonical 44-byte WAV header for 44.1 kHz, 16-bit, stereo PCM.
            output.Write("RIFF"u8); output.Write(36 + dataBytes); output.Write("WAVEfmt "u8);
            output.Write(16); output.Write((short)1); output.Write((short)2); output.Write(44100);
            output.Write(44100 * 4); output.Write((short)4); output.Write((short)16);
            output.Write("data"u8); output.Write(dataBytes);
            var buffer = new byte[sectorsPerRead * sectorBytes];
            for (var done = 0; done < sectors; done += sectorsPerRead)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var count = Math.Min(sectorsPerRead, sectors - done);
                if (!device.ReadAudio((int)track.StartLBA + done, count, buffer))
                {
                    AppendLog("⚠️ The CD could not be read\n");
                    return false;
                }
                output.Write(buffer, 0, count * sectorBytes);
            }
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Fingerprints the sample and identifies its album on AcoustID and MusicBrainz. The sample file
    /// is deleted afterwards. Null, with the "no album found" alert raised, when nothing matches.
    /// </summary>
    private async Task<AlbumInfo?> FingerprintAndIdentifyAlbumAsync(string samplePath, int trackSeconds,
        CancellationToken cancellationToken)
    {
        try
        {
            AcoustIDProgress = 0.33;
            AppendLog("🔍 Looking up the fingerprint on AcoustID...\n");
            var album = await _acoustIdService.IdentifyAsync(samplePath, trackSeconds, cancellationToken);
            AcoustIDProgress = 0.66;
            if (album is null || album.Tracks.Count == 0)
            {
                AppendLog("⚠️ No album found for this audio\n");
                ShowingAcoustIDNoResultsAlert = true;
                return null;
            }
            AppendLog($"✅ Identified: {album.Artist} – {album.Title} ({album.Tracks.Count} tracks)\n");
            return album;
        }
        catch (MusicBrainzBusyException ex)
        {
            AppendLog($"⚠️ {ex.Message}\n");
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            AppendLog($"❌ Fingerprint lookup failed: {ex.Message}\n");
            return null;
        }
        finally
        {
            File.Delete(samplePath);
        }
    }
}
