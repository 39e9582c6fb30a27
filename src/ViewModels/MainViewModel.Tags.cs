using System.Globalization;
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

    /// <summary>Called as the tag dialog opens. Its log goes to the console, an apply prompt left
    /// over from an earlier dialog is dropped, and the last confirmation line is cleared unless the
    /// dialog is the one reopened after a mismatch prompt.</summary>
    public void PrepareTagPanel(bool preserveConfirmation)
    {
        _tagService.Log = AppendLog;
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

    /// <summary>A track title made safe as a file name: characters Windows forbids become "_", and
    /// trailing dots and spaces, which Windows drops silently, are cut.</summary>
    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToHashSet();
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        return safe.Length == 0 ? "_" : safe;
    }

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
    /// Cuts the start of one chapter or track to a 44.1 kHz stereo WAV for fingerprinting: a stream
    /// of a file (from the chapter start), an SACD or Blu-ray track file, a DVD-Video chapter, a
    /// DVD-Audio chapter read from its AOB sectors, or a CD's first track read off the drive. Null, with the reason logged, when there is none.
    /// </summary>
    private async Task<string?> ExtractSampleForFingerprintingAsync(MediaFile file, int? streamIndex, int? titleNum,
        int? chapterNum, double? startTime, CancellationToken cancellationToken)
    {
        var sample = Path.Combine(Path.GetTempPath(), $"acoustid-{Guid.NewGuid():N}.wav");
        var output = $"-t {FingerprintSampleSeconds} -vn -sn -ac 2 -ar 44100 -c:a pcm_s16le -y \"{sample}\"";
        var root = !string.IsNullOrEmpty(file.MountPoint) ? file.MountPoint : file.FilePath;
        string? input = null;
        string? scratch = null;

        if (file.IsAudioCD)
        {
            if (await ReadCdSampleAsync(file, sample, cancellationToken))
            {
                return sample;
            }
            File.Delete(sample);
            return null;
        }
        if (titleNum is int title && chapterNum is int chapter)
        {
            if (file.IsVideoTS)
            {
                // ffmpeg's DVD-Video reader follows the title's program chain to the chapter.
                input = $"-f dvdvideo -title {title} -chapter_start {chapter} -chapter_end {chapter} -i \"{root}\" -map 0:a:0";
            }
            else
            {
                scratch = Path.Combine(Path.GetTempPath(), $"acoustid-{Guid.NewGuid():N}.aob");
                if (!await CopyDvdAudioChapterAsync(file, root, title, chapter, scratch, cancellationToken))
                {
                    AppendLog($"⚠️ Could not read title {title}, chapter {chapter} from the disc\n");
                    return null;
                }
                input = $"-i \"{scratch}\" -map 0:a:0";
            }
        }
        else if (streamIndex is int index && file.AvailableStreams.FirstOrDefault(s => s.Index == index) is { } stream)
        {
            // SACD and Blu-ray tracks live in files of their own; other sources carry the stream.
            var seek = startTime is > 0 ? $"-ss {startTime.Value.ToString("0.###", CultureInfo.InvariantCulture)} " : "";
            input = !string.IsNullOrEmpty(stream.SourceM2TSPath)
                ? $"-i \"{stream.SourceM2TSPath}\" -map 0:a:0"
                : $"{seek}-i \"{file.FilePath}\" -map 0:{index}";
        }
        else if (file.AvailableStreams.FirstOrDefault() is { } first)
        {
            input = !string.IsNullOrEmpty(first.SourceM2TSPath)
                ? $"-i \"{first.SourceM2TSPath}\" -map 0:a:0"
                : $"-i \"{file.FilePath}\" -map 0:a:0";
        }

        if (input is null)
        {
            AppendLog("⚠️ Nothing to fingerprint in this source\n");
            return null;
        }
        try
        {
            AppendLog("🎧 Extracting a sample for fingerprinting...\n");
            return await RunFFmpegExtraction($"-hide_banner -nostdin {input} {output}", sample, cancellationToken);
        }
        finally
        {
            if (scratch is not null && File.Exists(scratch))
            {
                File.Delete(scratch);
            }
        }
    }

    /// <summary>Reads the opening of the CD's first track straight off the drive into a WAV: CD-DA
    /// sectors already are 44.1 kHz 16-bit stereo PCM.</summary>
    private async Task<bool> ReadCdSampleAsync(MediaFile file, string destination, CancellationToken cancellationToken)
    {
        var track = file.CdTracks.FirstOrDefault(t => t.TrackNumber > 0);
        if (track is null || file.FilePath.Length < 2 || file.FilePath[1] != ':')
        {
            AppendLog("⚠️ No CD track to read\n");
            return false;
        }
        const int sectorBytes = 2352, sectorsPerRead = 26;
        var sectors = (int)Math.Min(track.EndLBA - track.StartLBA + 1, FingerprintSampleSeconds * 75L);
        return await Task.Run(() =>
        {
            using var device = _cdRawDeviceFactory.Open(file.FilePath[..2]);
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

    /// <summary>Copies the opening sectors of a DVD-Audio chapter (enough for the sample at the
    /// highest stereo LPCM rate) out of its titleset's AOB files.</summary>
    private async Task<bool> CopyDvdAudioChapterAsync(MediaFile file, string root, int title, int chapterNumber,
        string destination, CancellationToken cancellationToken)
    {
        var stream = file.AvailableStreams.FirstOrDefault(s => s.TitleNumber == title);
        var chapter = file.TitleChapters.TryGetValue(title, out var chapters)
            ? chapters.FirstOrDefault(c => (c.ChapterNumber ?? c.Index + 1) == chapterNumber)
            : null;
        if (stream?.TitlesetNumber is not int titleset || chapter is null || chapter.LastSector < chapter.FirstSector)
        {
            return false;
        }
        var aobFiles = DVDAudioExtractor.FindTitlesetAOBFiles(root, titleset);
        var ranges = _dvdAudioExtractor.CalculateAOBFileSectorRanges(aobFiles);
        // 120 s of 24-bit 192 kHz stereo LPCM is about 67,500 sectors of 2048 bytes.
        var take = Math.Min(chapter.LastSector - chapter.FirstSector + 1, 68_000u);
        var slice = new LosslessExtract.Core.Parsers.DVDIFOParser.ChapterInfo
        {
            ChapterNumber = chapterNumber, FirstSector = chapter.FirstSector, LastSector = chapter.FirstSector + take - 1
        };
        await using var output = File.Create(destination);
        foreach (var (path, rangeStart, rangeEnd) in _dvdAudioExtractor.MapChapterToAOBFiles(slice, ranges))
        {
            await using var aob = File.OpenRead(path);
            aob.Seek((long)rangeStart, SeekOrigin.Begin);
            var remaining = (long)(rangeEnd - rangeStart + 1);
            var buffer = new byte[1 << 20];
            int read;
            while (remaining > 0 && (read = await aob.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), cancellationToken)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                remaining -= read;
            }
        }
        return output.Length > 0;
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
