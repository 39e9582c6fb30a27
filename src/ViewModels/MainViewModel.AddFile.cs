using System.IO;
using Microsoft.UI.Dispatching;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.UI.Input;
using LosslessExtract.Services;
using Microsoft.UI.Xaml.Controls.Primitives;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Metadata;
using LosslessExtract.Core.Services.Optical;
using LosslessExtract.Core.Services.Shared;

namespace LosslessExtract.ViewModels;

public partial class MainViewModel : ObservableObject
{
    #region Playback

    private async Task PlayChapterInternalAsync(MediaFile file, SelectedChapterInfo info)
    {
        // Playback stops here when BlockLibmmbdPlaybackAsync reports true, before any stream is
        // resolved.
        if (await BlockLibmmbdPlaybackAsync(file)) return;

        // Determine the correct audio stream to use for mapping/delay
        // when clicking a chapter face for a specific stream (like SACD, MKV, or multi-stream discs).
        AudioStream? stream = null;

        if (file.IsSACD && info.StreamIndex.HasValue)
        {
            // A StreamIndex that matches no stream falls back to the first stream rather than
            // leaving the chapter unplayable.
            stream = file.AvailableStreams.FirstOrDefault(s => s.Index == info.StreamIndex.Value)
                  ?? file.AvailableStreams.FirstOrDefault();
        }
        else if (file.IsAudioTS || file.IsVideoTS)
        {
            // DVD-Audio and DVD-Video chapters are keyed by title, so the stream is matched on
            // TitleNumber instead of Index.
            stream = file.AvailableStreams.FirstOrDefault(s => s.TitleNumber == info.TitleNumber)
                  ?? file.AvailableStreams.FirstOrDefault();
        }
        else if (file.IsBDMV || file.MkvChapters != null)
        {
            // Without a StreamIndex, Blu-ray and MKV chapters leave stream null here and take the
            // first-stream fallback below.
            if (info.StreamIndex.HasValue)
            {
                stream = file.AvailableStreams.FirstOrDefault(s => s.Index == info.StreamIndex.Value)
                      ?? file.AvailableStreams.FirstOrDefault();
            }
        }

        // Fallback to the first stream if no specific stream was resolved
        stream ??= file.AvailableStreams.FirstOrDefault();

        // A file with no streams at all has nothing to map or delay against, so the click does
        // nothing; a CD has no streams and plays its tracks from the table of contents.
        if (stream == null && !file.IsAudioCD) return;

        // All chapter, sector and clip fields pass through unchanged; the service decides which of
        // them apply to this disc type.
        await _playbackService.PlayChapterAsync(
            file,
            chapterIndex: info.ChapterIndex,
            titleNumber: info.TitleNumber,
            stream: stream,
            startTime: info.StartTime,
            duration: info.Duration,
            firstSector: info.FirstSector,
            lastSector: info.LastSector,
            clipId: info.ClipId,
            clipPlaylistOffset: info.ClipPlaylistOffset,
            clipDuration: info.ClipDuration,
            clipRef: info.ClipRef);
    }

    /// <summary>
    /// Seeks to the specified offset (in seconds) of the current playback.
    /// </summary>
    public void SeekTo(double seconds)
    {
        _playbackService.SeekTo(seconds);
    }

    #endregion

    #region File Operations

    // Normalize a source path before it's added or compared so the same disc always
    // yields the same path string regardless of how the user dropped or picked it:
    // the path is folded up to the disc root and any trailing separator is removed.
    private static string CanonicalSourcePath(string path)
    {
        // For example, "D:\VIDEO_TS\" and "D:\VIDEO_TS" both end without the trailing separator,
        // so string comparison treats them as one source.
        return Path.TrimEndingDirectorySeparator(DiscIDGenerator.NormalizeToDiscRoot(path));
    }

    // A source is a duplicate if its canonical path matches any file already added
    // (path-based, so it catches it even before that file finishes analyzing/Disc ID).
    // Disc-ID duplicates are caught separately in DropIfDuplicateDisc once a Disc ID exists.
    private bool IsSourceAlreadyLoaded(string path)
    {
        var canonical = CanonicalSourcePath(path);
        // Every loaded row is canonicalized again on each call, so cost grows with the number of
        // loaded files.
        return Files.Any(f => CanonicalSourcePath(f.FilePath)
            .Equals(canonical, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// recordRecent controls whether the path goes into the recent list, and autoExpand sets the
    /// row's initial IsExpanded once analysis finishes.
    /// isNetworkSACD marks an SACD image read from a network player (NetworkSACDDialog).
    /// </summary>
    public async Task AddFileAsync(string filePath, bool recordRecent = true, bool autoExpand = true, bool isNetworkSACD = false)
    {
        try
        {
            // Fold subfolder picks up to the disc root once, here, so every
            // downstream check and the stored path agree on it.
            filePath = CanonicalSourcePath(filePath);

            // A single .dsf file belongs to a folder-based album row.
            if (DsdFolder.IsFile(filePath))
            {
                // A lone .dsf file becomes its parent folder's row holding just that file, and the
                // regular duplicate check below is never reached for it.
                await AddDsdFolderRowAsync(Path.GetDirectoryName(filePath)!, new[] { filePath }, autoExpand);
                return;
            }
            // This is checked before the duplicate test because a DSD folder skips the
            // disc-structure checks further down.
            var isDsdFolder = Directory.Exists(filePath) && DsdFolder.IsFolder(filePath);

            // Already loaded? Don't add the duplicate.
            if (IsSourceAlreadyLoaded(filePath))
                return;

            MediaFile? mediaFile = null;

            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            // Only .mkv and .iso are accepted as plain files; every other non-directory path is
            // ignored without any error.
            var supportedDirectExtensions = new[] { ".mkv", ".iso" };
            var isDirectory = Directory.Exists(filePath);
            var isCdDirectory = false;
            if (isDirectory)
            {
                var folderName = Path.GetFileName(filePath);
                // The folder name comparison is exact and case-sensitive, while the
                // Directory.Exists checks follow the file system's case rules.
                isCdDirectory = folderName == "BDMV" || folderName == "AUDIO_TS" || folderName == "VIDEO_TS"
                    || Directory.Exists(Path.Combine(filePath, "BDMV"))
                    || Directory.Exists(Path.Combine(filePath, "AUDIO_TS"))
                    || Directory.Exists(Path.Combine(filePath, "VIDEO_TS"));
                // A folder that cannot be listed counts as not holding .cda files, so the path is
                // dropped below rather than raising an error.
                try {
                    if (!isCdDirectory)
                        isCdDirectory = Directory.GetFiles(filePath, "*.cda").Length > 0;
                } catch {}
            }
            if (!isDirectory && !supportedDirectExtensions.Contains(ext))
                return;
            // A folder is accepted only when it is a disc root, a disc subfolder, a CD folder
            // holding .cda files, or a DSD folder.
            if (isDirectory && !isCdDirectory && !isDsdFolder)
                return;

            var discType = await _discAnalyzer.DetectTypeAsync(filePath);
            // DSD folders are always treated as SACD, whatever the analyzer reported.
            if (isDsdFolder) discType = DiscType.SACD;

            var needsMount = false;

            mediaFile = discType switch
            {
                DiscType.SACD => MediaFile.FromPath(filePath, isSACD: true, isDsdFolder: isDsdFolder, isNetworkSACD: isNetworkSACD),
                DiscType.BluRay => MediaFile.FromPath(filePath, isBluRay: true),
                DiscType.DVD => MediaFile.FromPath(filePath, isDVD: true),
                DiscType.IsoDVD => MediaFile.FromPath(filePath, isDVDAudio: true),
                DiscType.AudioCD => MediaFile.FromPath(filePath, isAudioCD: true),
                _ => MediaFile.FromPath(filePath)
            };

            // Start each new row in its default output format.
            mediaFile.SelectedOutputFormat = GetDefaultFormat(mediaFile);

            // Check if this is an ISO file that needs mounting
            var isIso = ext == ".iso";
            // Only Blu-ray and DVD images are given the mounting label; a DVD-Audio image (IsoDVD)
            // is mounted later in the DVD branch without it.
            needsMount = isIso && (discType == DiscType.BluRay || discType == DiscType.DVD);

            // Mark as analyzing and add to the list immediately
            mediaFile.IsAnalyzing = true;
            if (needsMount)
            {
                mediaFile.Name = Path.GetFileNameWithoutExtension(filePath) + " (Mounting ISO...)";
            }

            // The row is added before analysis so the user sees it right away, and the finally
            // block relies on it being in the list.
            Files.Add(mediaFile);
            MarkEjectableAsync(mediaFile);
            // Audio CDs are kept out of the recent list.
            if (recordRecent && discType != DiscType.AudioCD)
                RecentFilesService.Instance.Record(filePath);

            // Perform analysis based on disc type
            var streams = new List<AudioStream>();

            switch (discType)
            {
                case DiscType.SACD:
                    if (mediaFile.IsDsdFolder)
                    {
                        // The DSD folder analysis is sent to the thread pool so the UI thread
                        // stays responsive while the folder is read.
                        var dsdAnalysis = await Task.Run(() => _sacdExtractor.AnalyzeDsdFolderAsync(filePath));
                        mediaFile.DsdAlbumArtist = dsdAnalysis.AlbumArtist;
                        mediaFile.DsdAlbumTitle = dsdAnalysis.AlbumTitle;
                        mediaFile.DsdAlbumYear = dsdAnalysis.AlbumYear;
                        streams = dsdAnalysis.Streams;
                    }
                    else
                    {
                        streams = await _sacdExtractor.AnalyzeAsync(filePath);
                    }
                    break;
                case DiscType.MKV:
                case DiscType.IsoMKV:
                    streams = await _mkvExtractor.AnalyzeAsync(filePath);
                    if (_mkvExtractor.ParsedChapters.Count > 0)
                    {
                        var allChapters = _mkvExtractor.ParsedChapters.ToList();
                        // Chapters of 2 seconds or less are dropped; if that leaves none, every
                        // chapter is kept so the file still shows chapter rows.
                        var validChapters = allChapters.Where(c => c.Duration.TotalSeconds > 2).ToList();
                        if (validChapters.Count > 0)
                        {
                            mediaFile.MkvChapters = validChapters;
                            AppendLog($"📖 Found {validChapters.Count} chapter(s) in MKV file\n");
                        }
                        else
                        {
                            mediaFile.MkvChapters = allChapters;
                        }
                    }
                    break;
                case DiscType.AudioCD:
                    var cdInfo = await _cdReadingService.ReadCDAsync(filePath);
                    if (cdInfo != null)
                    {
                        // The hidden track, when present, comes first, so CdTracks no longer lines
                        // up one-to-one with cdInfo.Tracks.
                        mediaFile.CdAudioSessionLeadOutLBA = cdInfo.AudioSessionLeadOutLBA;

                        // Include the hidden track, when there is one, ahead of the regular tracks.
                        var allCdTracks = cdInfo.HiddenTrack != null
                            ? new[] { cdInfo.HiddenTrack }.Concat(cdInfo.Tracks)
                            : cdInfo.Tracks.AsEnumerable();
                        mediaFile.CdTracks = allCdTracks.Select(t => new LosslessExtract.Core.Models.CDTrack
                        {
                            TrackNumber = t.Number,
                            Duration = t.Duration.TotalSeconds,
                            StartSector = t.StartSector,
                            EndSector = t.EndSector,
                            Title = t.Title,
                            Artist = t.Artist,
                            StartLBA = t.StartLBA,
                            EndLBA = t.EndLBA,
                            Session = t.Session,
                            Control = t.Control
                        }).ToList();

                        mediaFile.CdLeadOutSector = cdInfo.LeadOutSector;
                        mediaFile.CdArtist = cdInfo.AlbumArtist;
                        mediaFile.CdAlbumTitle = cdInfo.AlbumTitle;
                        mediaFile.CdDiscID = cdInfo.DiscID;

                        // Compute and cache the disc ID
                        mediaFile.GenerateAndCacheDiscID();

                        // Restore edited album artist/title from saved disc-keyed data
                        if (!string.IsNullOrEmpty(cdInfo.DiscID))
                        {
                            // Artist and title edits saved under this DiscID take precedence over
                            // what the disc itself reports.
                            var cachedArtist = ChapterMetadataManager.Shared.GetAlbumArtistWithDiscID(cdInfo.DiscID);
                            if (!string.IsNullOrEmpty(cachedArtist))
                            {
                                mediaFile.CdArtist = cachedArtist;
                            }
                            var cachedTitle = ChapterMetadataManager.Shared.GetAlbumTitleWithDiscID(cdInfo.DiscID);
                            if (!string.IsNullOrEmpty(cachedTitle))
                            {
                                mediaFile.CdAlbumTitle = cachedTitle;
                            }
                        }

                        // Initialize per-track default formats for CD tracks.
                        var cdFormats = new Dictionary<int, OutputFormat>();
                        foreach (var cdTrack in mediaFile.CdTracks)
                        {
                            // Every track starts at BestAvailable, keyed by track number, and this
                            // replaces any existing StreamFormats map.
                            cdFormats[cdTrack.TrackNumber] = OutputFormat.BestAvailable;
                        }
                        mediaFile.StreamFormats = cdFormats;

                        // Create a per-row artwork panel scoped to this CD's disc, then bind the
                        // shared TagService to it so dragging artwork in edits this disc alone.
                        BindArtworkPanelToSource(mediaFile);

                        // Use the cover art read with the disc and assign it to TagService for embedding during rip.
                        if (cdInfo.CoverArt != null)
                        {
                            // The cover is handed to the shared TagService and tagged with this
                            // row's Id, so it stays tied to this disc.
                            ArtworkData = cdInfo.CoverArt;
                            _tagService.SetUserArtwork(cdInfo.CoverArt);
                            _tagService.DraggedArtworkOwnerId = mediaFile.Id;
                            // Cache the cover for this disc.
                            try
                            {
                                ChapterMetadataManager.Shared.SaveArtwork(cdInfo.CoverArt, mediaFile);
                                mediaFile.RefreshSavedTagIndicators();
                            }
                            catch { /* best-effort cache write */ }
                        }

                        // Apply MusicBrainz metadata with the queried DiscID if available
                        if (!string.IsNullOrEmpty(cdInfo.DiscID))
                        {
                            var chapterManager = ChapterMetadataManager.Shared;
                            // Only cdInfo.Tracks is walked here, so the hidden track never
                            // receives MusicBrainz metadata.
                            foreach (var track in cdInfo.Tracks)
                            {
                                if (!string.IsNullOrEmpty(track.Title))
                                {
                                    await chapterManager.ApplyMusicBrainzMetadataWithDiscIDAsync(
                                        cdInfo.DiscID, track.Number, track.Title, cdInfo.AlbumArtist, cdInfo.AlbumTitle);
                                }
                            }

                            // Store genre for this disc
                            if (!string.IsNullOrEmpty(cdInfo.Genre))
                            {
                                // The genre is stored only if the disc has none yet, so an edited
                                // genre is preserved.
                                chapterManager.SetAlbumGenreIfEmptyWithDiscID(cdInfo.Genre, cdInfo.DiscID);
                            }
                        }

                        // Use the cached HDCD result for this disc, or probe for it in the background.
                        if (!string.IsNullOrEmpty(cdInfo.DiscID) && mediaFile.CdTracks.Count > 0)
                        {
                            // The cache holds a nullable result; null means no probe has been run
                            // for this disc yet, which starts a background probe without awaiting
                            // it.
                            var cachedIsHdcd = ChapterMetadataManager.Shared.GetCdIsHDCDWithDiscID(cdInfo.DiscID);
                            if (cachedIsHdcd is bool isHdcd)
                            {
                                mediaFile.CdIsHDCD = isHdcd;
                            }
                            else
                            {
                                ProbeCdForHDCDAsync(mediaFile, filePath, cdInfo.DiscID);
                            }
                        }

                        // Resolve the drive's read offset in the background so the rip finds it already cached.
                        _ = Task.Run(() => CDOffsetResolver.PrefetchAsync(_cdRawDeviceFactory, cdInfo.DriveLetter));

                        // AccurateRip lookup (optional).
                        if (SettingsManager.Instance.CdRipVerificationEnabled)
                        {
                            // FromDiscInfo may return null, and in that case the AccurateRip
                            // lookup is skipped.
                            var arToc = AccurateRipTOC.FromDiscInfo(cdInfo);
                            if (arToc != null)
                            {
                                // The lookup runs off the UI thread; the count is written back
                                // through the dispatcher because MediaFile drives bindings. Any
                                // result other than Found is ignored.
                                _ = Task.Run(async () =>
                                {
                                    var arResult = await AccurateRipService.LookupAsync(arToc);
                                    if (arResult is AccurateRipDiscStatus.Found found)
                                    {
                                        _dispatcherQueue?.TryEnqueue(() =>
                                        {
                                            mediaFile.AccurateRipPressings = found.Pressings.Count;
                                        });
                                    }
                                });
                            }
                        }
                    }
                    else
                    {
                        // A failed TOC read leaves an error on the row and no streams, but the row
                        // still goes through the shared steps after the switch.
                        mediaFile.AnalysisError = "Could not read this disc's table of contents from this drive. " +
                            "The Console has the drive's reply; another drive may work.";
                    }
                    break;
                case DiscType.BluRay:
                    var blurayAnalysis = await _blurayExtractor.AnalyzeWithChaptersAsync(filePath);
                    streams = blurayAnalysis.Streams;
                    // Save the mount point for ripping
                    if (!string.IsNullOrEmpty(_blurayExtractor.MountPoint))
                    {
                        // The mount point is saved only when the extractor reports one, so a
                        // folder source keeps MountPoint null and the AACS check below uses
                        // filePath.
                        mediaFile.MountPoint = _blurayExtractor.MountPoint;
                    }

                    // Check for AACS encryption
                    var bdmvPath = GetBDMVPath(mediaFile.MountPoint ?? filePath);
                    if (bdmvPath is not null && AACSService.Instance.IsEncrypted(bdmvPath))
                    {
                        mediaFile.IsEncrypted = true;
                    }

                    // Store per-title chapter names from BDMV
                    if (blurayAnalysis.ChaptersByTitle.Count > 0)
                    {
                        mediaFile.BdmvChaptersByTitle = blurayAnalysis.ChaptersByTitle;
                    }

                    // Store disc-menu info so the playlist chip can drive Menu Mode playback.
                    mediaFile.HasDiscMenu  = blurayAnalysis.DiscMenu?.HasMenu  ?? false;
                    mediaFile.DiscMenuIsBDJ = blurayAnalysis.DiscMenu?.IsBdj   ?? false;

                    break;
                case DiscType.DVD:
                case DiscType.IsoDVD:
                    var isoPath = filePath;
                    if (Path.GetExtension(filePath).Equals(".iso", StringComparison.OrdinalIgnoreCase))
                    {
                        var mountedPath = await _isoMountService.MountIsoAsync(filePath);
                        if (string.IsNullOrEmpty(mountedPath))
                        {
                            // A failed mount lands in the outer catch, which sets this message on
                            // the row that was already added.
                            throw new InvalidOperationException($"Failed to mount ISO: {filePath}");
                        }
                        mediaFile.MountPoint = mountedPath;
                        isoPath = mountedPath;
                    }

                    var isAudioTS = File.Exists(Path.Combine(isoPath, "AUDIO_TS", "AUDIO_TS.IFO"));
                    // An IsoDVD detection counts as VIDEO_TS, but AUDIO_TS takes precedence, so a
                    // disc that has both goes down the DVD-Audio path.
                    var isVideoTS = discType == DiscType.IsoDVD ||
                                     File.Exists(Path.Combine(isoPath, "VIDEO_TS", "VIDEO_TS.IFO")) ||
                                     Path.GetFileName(isoPath.TrimEnd('\\')).Equals("VIDEO_TS", StringComparison.OrdinalIgnoreCase);

                    if (!isAudioTS && !isVideoTS && Path.GetExtension(filePath).Equals(".iso", StringComparison.OrdinalIgnoreCase))
                    {
                        AppendLog("⚠️ No AUDIO_TS, VIDEO_TS, or BDMV folder found in mounted ISO\n");
                    }

                    if (isVideoTS && !isAudioTS)
                    {
                        mediaFile.IsAudioTS = false;
                        mediaFile.IsVideoTS = true;
                        // From here on the row is treated as IsoDVD, and InitializeStreamFormats
                        // below receives that corrected type.
                        discType = DiscType.IsoDVD;

                        // The original filePath is passed here, not the mounted path, so the
                        // extractor works from the same source path the user gave.
                        streams = await _dvdVideoExtractor.AnalyzeAsync(filePath);
                        if (!string.IsNullOrEmpty(_dvdVideoExtractor.MountPoint))
                        {
                            mediaFile.MountPoint = _dvdVideoExtractor.MountPoint;
                        }
                        // The chapter lists are copied so the row does not share them with the
                        // extractor.
                        mediaFile.TitleChapters = _dvdVideoExtractor.ParsedTitleChapters.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToList());
                        // The row's disc-menu chip shows when the player can open this disc's menu (VIDEO_TS.VOB).
                        mediaFile.HasDiscMenu = PlaybackService.HasOpenableDiscMenu(mediaFile);
                    }
                    else
                    {
                        await CheckDVDAudioEncryptionAsync(mediaFile, filePath);

                        streams = await _dvdAudioExtractor.AnalyzeAsync(filePath);
                        if (!string.IsNullOrEmpty(_dvdAudioExtractor.MountPoint))
                        {
                            mediaFile.MountPoint = _dvdAudioExtractor.MountPoint;
                        }

                        // Convert the parsed per-title chapters into chapter rows.
                        mediaFile.TitleChapters = _dvdAudioExtractor.ParsedTitleChapters.ToDictionary(
                            kvp => kvp.Key,
                            kvp => kvp.Value.Select(c => new ChapterInfo
                            {
                                Index = c.ChapterNumber - 1,
                                ChapterNumber = c.ChapterNumber,
                                StartTime = c.StartTime,
                                EndTime = c.EndTime,
                                Title = $"Chapter {c.ChapterNumber}",
                                FirstSector = c.FirstSector,
                                LastSector = c.LastSector,
                            }).ToList());

                        // Store disc-menu targets so the playlist chip can drive menu playback.
                        mediaFile.DvdaMenu = _dvdAudioExtractor.ParsedMenuTargets;
                        mediaFile.HasDiscMenu = mediaFile.DvdaMenu?.HasMenu ?? false;
                    }
                    break;
                default:
                    streams = await _ffmpegService.AnalyzeFileAsync(filePath);
                    break;
            }

            // Streams are assigned even when the list is empty, for example after a failed CD
            // read.
            mediaFile.AvailableStreams = streams;

            // Clean up name if it was ISO mounting
            if (needsMount && mediaFile.Name.Contains("(Mounting ISO...)"))
            {
                mediaFile.Name = Path.GetFileNameWithoutExtension(filePath);
            }

            // Generate and cache the disc ID if not already done
            mediaFile.GenerateAndCacheDiscID();

            // Drop this row if the same disc is already loaded under another path.
            if (DropIfDuplicateDisc(mediaFile)) return;

            mediaFile.IsExpanded = autoExpand;
            InitializeStreamFormats(mediaFile, discType);

            // Auto-expand the 2CH rows when 2CH is the only area the disc offers.
            if (mediaFile.IsSACD)
            {
                var trackAreas = streams.Select(s => s.Area).Where(a => !string.IsNullOrEmpty(a)).Distinct().ToList();
                // The 2CH area is auto-expanded only when it is the disc's single area; a disc
                // with multi-channel as well stays collapsed.
                if (trackAreas.Count == 1 && trackAreas[0] == "2CH")
                {
                    mediaFile.ExpandedAreas.Add("2CH");
                    mediaFile.RaisePropertyChanged(nameof(MediaFile.Is2CHExpanded));
                }

                // DSD folders list every area they hold expanded by default.
                if (mediaFile.IsDsdFolder)
                {
                    foreach (var area in trackAreas)
                        mediaFile.ExpandedAreas.Add(area == "2CH" ? "2CH" : "6CH");
                    mediaFile.RaisePropertyChanged(nameof(MediaFile.Is2CHExpanded));
                    mediaFile.RaisePropertyChanged(nameof(MediaFile.Is6CHExpanded));
                }

                // Each area's true peak is measured in the background, as the upsampled probe runs.
                _ = mediaFile.MeasureTruePeaksAsync(_sacdExtractor);
            }

            // Bind a per-row artwork panel to this disc, then fetch the cover of the release
            // this disc was matched to, if any.
            if (discType != DiscType.AudioCD && !string.IsNullOrEmpty(mediaFile.DiscID))
            {
                BindArtworkPanelToSource(mediaFile);
                var chapterManager = ChapterMetadataManager.Shared;
                if (chapterManager.GetReleaseReference(mediaFile.DiscID) is { } reference)
                {
                    try
                    {
                        // reference.Item1 and Item2 are passed on exactly as the metadata manager
                        // stored them.
                        var cover = await _tagService.FetchArtworkAsync(reference.Item1, reference.Item2);
                        if (cover != null)
                        {
                            ArtworkData = cover;
                            _tagService.SetUserArtwork(cover);
                            // Refresh the per-disc cache with the fetched cover.
                            chapterManager.SaveArtwork(cover, mediaFile);
                            mediaFile.RefreshSavedTagIndicators();
                        }
                    }
                    catch (Exception)
                    {
                        // Cover is optional.
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Show the error on the row, adding a row if the source never made it into the list.
            var errFile = Files.FirstOrDefault(f => f.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase));
            if (errFile != null)
            {
                errFile.AnalysisError = ex.Message;
                errFile.IsAnalyzing = false;
                errFile.Name = errFile.Name.Replace(" (Mounting ISO...)", "");
            }
            else
            {
                var errMf = MediaFile.FromPath(filePath);
                errMf.AnalysisError = ex.Message;
                errMf.IsAnalyzing = false;
                Files.Add(errMf);
                MarkEjectableAsync(errMf);
            }
        }
        finally
        {
            // The match here is an exact, case-sensitive comparison, unlike the case-insensitive
            // one in the catch block.
            var analyzedFile = Files.FirstOrDefault(f => f.FilePath == filePath);
            if (analyzedFile != null)
            {
                analyzedFile.IsAnalyzing = false;
                analyzedFile.RefreshSavedTagIndicators();
            }
        }
    }

    #endregion
}
