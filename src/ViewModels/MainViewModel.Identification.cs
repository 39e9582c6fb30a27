/*
 * Identifies an album from an audio sample and writes the matched track names, artist, album title
 * and cover art back as chapter or track metadata. Each Identify method (DVD-Audio AUDIO_TS, SACD,
 * audio CD) picks a first chapter or track and extracts a sample through
 * ExtractSampleForFingerprintingAsync. It then works out a sample duration and passes both to
 * FingerprintAndIdentifyAlbumAsync, and on a match hands the AlbumInfo to the matching
 * ApplyAlbumTo method. The Apply methods map album tracks to chapters or tracks by position and
 * write them through the shared ChapterMetadataManager. They then fetch cover art, refresh the
 * file's chapter display names and stamp LastUpdateTimestamp. Most failures end with a log line
 * and an early return.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Metadata;
using LosslessExtract.Core.Utilities;

namespace LosslessExtract.ViewModels
{
    public partial class MainViewModel
    {
        /// <summary>
        /// Runs the bundled ffmpeg.exe for the current architecture with the given arguments. It
        /// returns outputPath only when ffmpeg exits with code 0 and the file exists; otherwise it
        /// logs and returns null.
        /// </summary>
        private async Task<string?> RunFFmpegExtraction(string ffmpegArgs, string outputPath, CancellationToken cancellationToken)
        {
            using Process process = new()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(AppContext.BaseDirectory, "libs", "ffmpeg", PlatformHelper.GetArchitecture(), "ffmpeg.exe"),
                    Arguments = ffmpegArgs,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            process.Start();

            var errorOutput = new StringBuilder();
            process.ErrorDataReceived += (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    errorOutput.AppendLine(e.Data);
                }
            };
            // Starts asynchronous line reading of stderr so the ErrorDataReceived handler above
            // fires; this must come after Start.
            process.BeginErrorReadLine();

            try
            {
                // Cancelling the token raises OperationCanceledException here instead of
                // returning.
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // A cancelled extraction stops ffmpeg with it.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                // Rethrown so callers see a cancellation rather than a null result, which they
                // would treat as an ordinary failure.
                throw;
            }

            // A non-zero exit code counts as failure even if a partial output file was written.
            if (process.ExitCode != 0)
            {
                AppendLog("❌ Failed to extract sample: FFmpeg error\n");
                return null;
            }

            // An exit code of 0 alone is not trusted; the output file must also exist.
            if (!File.Exists(outputPath))
            {
                AppendLog("❌ Failed to extract audio sample\n");
                return null;
            }

            return outputPath;
        }

        /// <summary>
        /// The sample comes from the first selected chapter, and its real length is passed on as
        /// the duration.
        /// </summary>
        private async Task IdentifyAUDIOTSAlbumAsync(MediaFile file, CancellationToken cancellationToken)
        {
            // Takes the first key in the order OrderChapterKeys gives; an empty selection shows
            // the no-chapter alert.
            var firstChapterKey = OrderChapterKeys(file.SelectedChapters).FirstOrDefault();
            if (string.IsNullOrEmpty(firstChapterKey))
            {
                AppendLog("⚠\uFE0F No chapters selected for fingerprinting\n");
                ShowingNoChapterSelectedAlert = true;
                return;
            }

            // Keys have the form "title:chapter", so "2:5" gives title 2, chapter 5. A key with an
            // extra colon or a non-numeric part is rejected and nothing is fingerprinted.
            var parts = firstChapterKey.Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[0], out var titleNum) || !int.TryParse(parts[1], out var chapterNum))
            {
                AppendLog("⚠\uFE0F Invalid chapter selection format (expected titleNumber:chapterNumber)\n");
                return;
            }

            var samplePath = await ExtractSampleForFingerprintingAsync(file, null, titleNum, chapterNum, null, cancellationToken);
            if (samplePath == null)
            {
                return;
            }

            // 120 seconds is used when the title or chapter cannot be found in TitleChapters.
            var sampleDuration = 120;
            if (file.TitleChapters.TryGetValue(titleNum, out var chapters))
            {
                // Chapter numbers are 1-based and the list is 0-based, so chapter 5 reads index 4.
                // The duration is truncated, so 183.7 seconds becomes 183.
                var chapterIndex = chapterNum - 1;
                if (chapterIndex >= 0 && chapterIndex < chapters.Count)
                {
                    sampleDuration = (int)chapters[chapterIndex].Duration.TotalSeconds;
                }
            }

            var albumInfo = await FingerprintAndIdentifyAlbumAsync(samplePath, sampleDuration, cancellationToken);
            if (albumInfo == null)
            {
                return;
            }

            await ApplyAlbumToAUDIOTSAsync(file, albumInfo, cancellationToken);
        }

        private async Task IdentifySACDAlbumAsync(MediaFile file, CancellationToken cancellationToken)
        {
            // Uses the first selected stream in AvailableStreams order, not the lowest track
            // number.
            var firstTrack = file.AvailableStreams.FirstOrDefault(s => s.IsSelected);
            if (firstTrack == null)
            {
                AppendLog("⚠\uFE0F No SACD tracks selected for fingerprinting\n");
                ShowingNoChapterSelectedAlert = true;
                return;
            }

            var samplePath = await ExtractSampleForFingerprintingAsync(file, firstTrack.Index, null, null, null, cancellationToken);
            if (samplePath == null)
            {
                return;
            }

            // A missing stream duration falls back to 120 seconds; a known one is truncated to
            // whole seconds.
            var sampleDuration = (int)(firstTrack.Duration ?? 120d);

            var albumInfo = await FingerprintAndIdentifyAlbumAsync(samplePath, sampleDuration, cancellationToken);
            if (albumInfo == null)
            {
                return;
            }

            await ApplyAlbumToSACDAsync(file, albumInfo, cancellationToken);
        }

        private async Task IdentifyAudioCDAlbumAsync(MediaFile file, CancellationToken cancellationToken)
        {
            if (file.CdTracks == null || file.CdTracks.Count == 0)
            {
                AppendLog("⚠\uFE0F No CD tracks found\n");
                return;
            }

            // No stream, title or chapter is passed.
            var samplePath = await ExtractSampleForFingerprintingAsync(file, null, null, null, null, cancellationToken);
            if (samplePath == null)
            {
                return;
            }

            // Prefers the first track with a positive track number and falls back to the first
            // entry otherwise.
            var firstTrack = file.CdTracks.FirstOrDefault(t => t.TrackNumber > 0) ?? file.CdTracks[0];
            // CD audio runs at 75 sectors per second, so a track spanning 15000 sectors gives 200
            // seconds.
            var sampleDuration = (int)((firstTrack.EndSector - firstTrack.StartSector) / 75d);

            var albumInfo = await FingerprintAndIdentifyAlbumAsync(samplePath, sampleDuration, cancellationToken);
            if (albumInfo == null)
            {
                return;
            }

            await ApplyAlbumToAudioCDAsync(file, albumInfo, cancellationToken);
        }

        /// <summary>
        /// Writes track names to Blu-ray titles or MKV chapters. It first tries a per-title mapping
        /// driven by the selected chapter and otherwise falls back to a single chapter list.
        /// </summary>
        private async Task ApplyAlbumToBDMVOrMKVAsync(MediaFile file, AlbumInfo albumInfo, CancellationToken cancellationToken)
        {
            var chapterManager = ChapterMetadataManager.Shared;
            var hasMkvChapters = file.MkvChapters != null && file.MkvChapters.Count > 0;
            var appliedCount = 0;
            // Metadata is keyed by the mount point when one is set, else by the file path.
            var metadataPath = !string.IsNullOrEmpty(file.MountPoint) ? file.MountPoint : file.FilePath;

            if (file.IsBDMV && file.BdmvChaptersByTitle.Count > 0)
            {
                // Get reference chapter count from selected chapters
                int? referenceChapterCount = null;
                // The first selected key's prefix is a stream index. That stream's title, or title
                // 0 when it has none, supplies the reference chapter count.
                var firstSelected = file.SelectedBdmvChapters.FirstOrDefault();
                if (!string.IsNullOrEmpty(firstSelected))
                {
                    var parts = firstSelected.Split(':');
                    if (parts.Length == 2 && int.TryParse(parts[0], out var streamIndex))
                    {
                        var stream = file.AvailableStreams.FirstOrDefault(s => s.Index == streamIndex);
                        if (stream != null)
                        {
                            var streamTitleIndex = stream.TitleIndex ?? 0;
                            if (file.BdmvChaptersByTitle.TryGetValue(streamTitleIndex, out var referenceChapters))
                            {
                                referenceChapterCount = referenceChapters.Count;
                            }
                        }
                    }
                }

                if (referenceChapterCount != null)
                {
                    // Every title with the reference chapter count gets the same track names by
                    // position. With a reference of 12, titles 1 and 3 with 12 chapters each are
                    // named, and title 2 with 8 is listed as skipped.
                    var matchingTitles = file.BdmvChaptersByTitle
                        .Where(kvp => kvp.Value.Count == referenceChapterCount.Value)
                        .OrderBy(kvp => kvp.Key)
                        .ToList();
                    var skippedTitles = file.BdmvChaptersByTitle
                        .Where(kvp => kvp.Value.Count != referenceChapterCount.Value)
                        .ToList();

                    AppendLog($"📝 Applying track names to {matchingTitles.Count} title(s) with {referenceChapterCount} chapters...\n");

                    foreach (var (titleIndex, chapters) in matchingTitles)
                    {
                        // Stops at the shorter of the title's chapters and the album's tracks.
                        for (var chapterIndex = 0; chapterIndex < chapters.Count && chapterIndex < albumInfo.Tracks.Count; chapterIndex++)
                        {
                            var track = albumInfo.Tracks[chapterIndex];
                            // Chapter numbers passed here are 1-based.
                            await chapterManager.ApplyAcoustIDMetadataForTitleAsync(metadataPath, titleIndex, chapterIndex + 1, track.Title, albumInfo.Artist, albumInfo.Title);
                            appliedCount++;
                        }
                    }

                    var appliedTitles = string.Join(", ", matchingTitles.Select(kvp => kvp.Key.ToString()));
                    AppendLog($"✅ Applied {appliedCount} track names to title(s): {appliedTitles}\n");

                    if (skippedTitles.Count > 0)
                    {
                        var skippedList = string.Join(", ", skippedTitles.Select(kvp => $"title {kvp.Key} ({kvp.Value.Count} chapters)"));
                        AppendLog("⏭\uFE0F Skipped: " + skippedList + "\n");
                    }

                    await FetchAndApplyCoverArtAsync(albumInfo.ReleaseMBID, file);
                    file.RefreshChapterDisplayNames();
                    chapterManager.LastUpdateTimestamp = DateTime.Now;
                    // Returning here keeps the fallback below from writing names a second time.
                    return;
                }
            }

            // Reached when the file is not BDMV, has no BDMV chapters, or no reference count could
            // be found.
            AppendLog("📝 Applying track names to all chapters...\n");

            // MKV chapters take priority; otherwise the first BDMV title list in dictionary
            // enumeration order is used, or an empty list.
            var chapterList = hasMkvChapters
                ? file.MkvChapters!
                : (file.BdmvChaptersByTitle.Values.FirstOrDefault() ?? new List<ChapterInfo>());

            if (chapterList.Count == 0)
            {
                AppendLog("⚠\uFE0F No chapters found\n");
                return;
            }

            // A mismatch only warns; names are still applied up to the shorter count.
            if (chapterList.Count != albumInfo.Tracks.Count)
            {
                AppendLog($"⚠\uFE0F Track count mismatch: {chapterList.Count} chapters vs {albumInfo.Tracks.Count} tracks\n");
            }

            var tracksToApply = Math.Min(chapterList.Count, albumInfo.Tracks.Count);
            for (var i = 0; i < tracksToApply; i++)
            {
                var track = albumInfo.Tracks[i];
                // Unlike the per-title call above, this passes a 0-based chapter index.
                await chapterManager.ApplyAcoustIDMetadataAsync(metadataPath, i, track.Title, albumInfo.Artist, albumInfo.Title, file.IsSACD);
                appliedCount++;
            }

            AppendLog($"✅ Applied {appliedCount} track names\n");

            await FetchAndApplyCoverArtAsync(albumInfo.ReleaseMBID, file);
            file.RefreshChapterDisplayNames();
            chapterManager.LastUpdateTimestamp = DateTime.Now;
        }

        private async Task ApplyAlbumToAUDIOTSAsync(MediaFile file, AlbumInfo albumInfo, CancellationToken cancellationToken)
        {
            AppendLog("📝 Applying track names to DVD-Audio chapters...\n");

            var chapterManager = ChapterMetadataManager.Shared;

            // Collects distinct title numbers from the selected keys in order of first appearance
            // and drops malformed keys. All chapters of each title are named, not just the
            // selected ones.
            var titleNumbers = file.SelectedChapters
                .Select(key =>
                {
                    var parts = key.Split(':');
                    if (parts.Length != 2 || !int.TryParse(parts[0], out var title))
                    {
                        return (int?)null;
                    }
                    return title;
                })
                .Where(t => t.HasValue)
                .Select(t => t!.Value)
                .Distinct()
                .ToList();

            if (titleNumbers.Count == 0)
            {
                AppendLog("⚠\uFE0F No titles selected\n");
                return;
            }

            // trackIndex carries across titles, so album tracks continue from one title to the
            // next. If title 1 has 4 chapters, they take tracks 0 to 3 and title 2 starts at track
            // 4.
            var trackIndex = 0;
            foreach (var titleNum in titleNumbers)
            {
                if (!file.TitleChapters.TryGetValue(titleNum, out var chapters))
                {
                    continue;
                }

                foreach (var chapter in chapters)
                {
                    // Once the album runs out, this inner break repeats for every remaining title,
                    // so nothing further is written.
                    if (trackIndex >= albumInfo.Tracks.Count)
                    {
                        break;
                    }

                    var track = albumInfo.Tracks[trackIndex];
                    // Falls back to the 0-based Index plus one when the chapter has no explicit
                    // number.
                    var chapterNumber = chapter.ChapterNumber ?? chapter.Index + 1;
                    await chapterManager.ApplyAcoustIDMetadataForTitleAsync(file.MountPoint ?? file.FilePath, titleNum, chapterNumber, track.Title, albumInfo.Artist, albumInfo.Title);
                    trackIndex++;
                }
            }

            await FetchAndApplyCoverArtAsync(albumInfo.ReleaseMBID, file);

            // trackIndex equals the number of chapters written.
            AppendLog($"✅ Applied {trackIndex} track names\n");
            file.RefreshChapterDisplayNames();
            chapterManager.LastUpdateTimestamp = DateTime.Now;
        }

        private async Task ApplyAlbumToSACDAsync(MediaFile file, AlbumInfo albumInfo, CancellationToken cancellationToken)
        {
            AppendLog("📝 Applying track names to all tracks...\n");

            var chapterManager = ChapterMetadataManager.Shared;
            var appliedCount = 0;

            // Walks every available stream, selected or not, and uses its track number or else its
            // index as the 1-based album position.
            foreach (var stream in file.AvailableStreams)
            {
                var trackNumber = stream.TrackNumber ?? stream.Index;
                // Stream track 3 reads Tracks[2]; numbers of 0 or beyond the album length are
                // skipped.
                if (trackNumber > 0 && trackNumber <= albumInfo.Tracks.Count)
                {
                    var track = albumInfo.Tracks[trackNumber - 1];
                    await chapterManager.ApplyAcoustIDMetadataForSACDTrackAsync(file.FilePath, trackNumber, track.Title, albumInfo.Artist, albumInfo.Title);
                    appliedCount++;
                }
            }

            await FetchAndApplyCoverArtAsync(albumInfo.ReleaseMBID, file);

            AppendLog($"✅ Applied {appliedCount} track names\n");
            file.RefreshChapterDisplayNames();
            chapterManager.LastUpdateTimestamp = DateTime.Now;
        }

        private async Task ApplyAlbumToAudioCDAsync(MediaFile file, AlbumInfo albumInfo, CancellationToken cancellationToken)
        {
            AppendLog("📝 Applying track names to Audio CD...\n");

            var chapterManager = ChapterMetadataManager.Shared;
            // Only tracks with a positive track number are matched, in list order.
            var cdTracks = (file.CdTracks ?? new List<CDTrack>()).Where(t => t.TrackNumber > 0).ToList();

            if (cdTracks.Count != albumInfo.Tracks.Count)
            {
                AppendLog($"⚠\uFE0F Track count mismatch: {cdTracks.Count} tracks vs {albumInfo.Tracks.Count} album tracks\n");
            }

            var tracksToApply = Math.Min(cdTracks.Count, albumInfo.Tracks.Count);

            var discID = file.CdDiscID;
            // Without a disc ID no names or artwork are written, although the count warning above
            // may already be logged.
            if (string.IsNullOrEmpty(discID))
            {
                AppendLog("⚠\uFE0F No disc ID available for Audio CD\n");
                return;
            }

            for (var i = 0; i < tracksToApply; i++)
            {
                var cdTrack = cdTracks[i];
                var track = albumInfo.Tracks[i];
                // Names are stored against the disc ID and the CD's own track number, not the file
                // path.
                await chapterManager.ApplyAcoustIDMetadataWithDiscIDAsync(discID, cdTrack.TrackNumber, track.Title, albumInfo.Artist, albumInfo.Title);
            }

            await FetchAndApplyCoverArtAsync(albumInfo.ReleaseMBID, file);

            AppendLog($"✅ Applied {tracksToApply} track names\n");
            file.RefreshChapterDisplayNames();
            chapterManager.LastUpdateTimestamp = DateTime.Now;
        }

        /// <summary>
        /// Stores the release ID for the disc, then downloads and applies cover art. Any download
        /// error is logged rather than thrown, so track names already written stay in place.
        /// </summary>
        private async Task FetchAndApplyCoverArtAsync(string releaseMBID, MediaFile file)
        {
            // The release ID is stored only when both the disc ID and the release ID are
            // non-empty.
            if (!string.IsNullOrEmpty(file.DiscID) && !string.IsNullOrEmpty(releaseMBID))
            {
                ChapterMetadataManager.Shared.StoreMusicBrainzReleaseID(file.DiscID, releaseMBID, file.FilePath);
            }

            try
            {
                AppendLog("🎨 Fetching cover artwork...\n");
                // Called with a default token, so this download is not cancelled with the
                // identification.
                var artwork = await _musicBrainzService.FetchCoverArtAsync(releaseMBID, default);
                // A null or zero-length result is reported as no artwork being available.
                if (artwork != null && artwork.Length != 0)
                {
                    // The artwork goes to the tag service and the view model's ArtworkData before
                    // being saved for the source.
                    _tagService.SetUserArtwork(artwork);
                    ArtworkData = artwork;
                    // Stored for the source too, as the tag dialog puts back the source's stored artwork.
                    ChapterMetadataManager.Shared.SaveArtwork(artwork, file);
                    file.RefreshSavedTagIndicators();
                    AppendLog("✅ Cover artwork loaded\n");
                    return;
                }

                AppendLog("⚠\uFE0F No cover artwork available\n");
            }
            catch (Exception ex)
            {
                // Every exception from the fetch or save is reduced to a log line.
                AppendLog("⚠\uFE0F Failed to fetch artwork: " + ex.Message + "\n");
            }
        }
    }
}
