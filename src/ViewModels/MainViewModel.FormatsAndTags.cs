/*
 * Covers three jobs for the main view model: checking DSD folder areas for upsampled content and
 * storing a verdict per area, choosing default output formats for a source and its streams, and
 * writing album tags and then renaming the output files. The probe queues its work through the
 * shared probe service, measures each area's tracks, and hands the readings to StoreAreaVerdict,
 * which records the result both on the file and in the shared metadata manager before refreshing
 * the badge. Format seeding runs from InitializeStreamFormats through ResolveSeededFormat, which
 * asks ParseDefaultFormatSetting for saved preferences. Tag writing numbers files within each
 * directory, tags them all, and only then renames them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Metadata;
using LosslessExtract.Core.Services.Shared;
using Microsoft.UI.Xaml;

namespace LosslessExtract.ViewModels;

public partial class MainViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Probes each area that has no stored result under lookupPath and its upsample key. Areas
    /// without source paths are dropped before any work is queued, so a file with no such areas
    /// returns at once.
    /// </summary>
    private async Task ProbeDsdFolderUpsampledAsync(MediaFile file, string lookupPath, Action refreshBadge)
    {
        // Each area keeps its lowest-index stream, whose key and index identify the area. Its
        // paths are ordered by track number, with a missing number sorting as 0, and empty paths
        // are removed.
        var areas = file.AvailableStreams.Where(s => s.Area != null).GroupBy(s => s.Area!)
            .Select(g => (first: g.OrderBy(s => s.Index).First(),
                          paths: g.OrderBy(s => s.TrackNumber ?? 0).Select(s => s.SourceM2TSPath)
                              .Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).ToList()))
            .Where(a => a.paths.Count > 0).ToList();
        if (areas.Count == 0) return;
        await UpsampledProbeService.Shared.QueuedAsync<object?>(async () =>
        {
            foreach (var area in areas)
            {
                var key = area.first.UpsampleKey;
                // An area that already has a stored verdict is skipped, so calling this again does
                // not probe it a second time.
                if (ChapterMetadataManager.Shared.GetUpsampledStream(lookupPath, key, true) != null) continue;
                // Results go into slots indexed by path position, so the parallel tasks need no
                // lock. A slot stays null when the probe gives no finding or no ContentStopsKHz.
                var measured = new (int index, double kHz, UpsampledDetector.Finding finding)?[area.paths.Count];
                // At most three tracks of one area are probed at once, while the areas themselves
                // are handled one after another.
                await System.Threading.Tasks.Parallel.ForEachAsync(
                    Enumerable.Range(0, area.paths.Count),
                    new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 3 },
                    async (i, _) =>
                    {
                        var outcome = await UpsampledProbeService.Shared.ProbeDsdUngatedAsync(area.paths[i]).ConfigureAwait(false);
                        if (outcome.Finding?.ContentStopsKHz is double kHz)
                            measured[i] = (i, kHz, outcome.Finding!);
                    }).ConfigureAwait(false);
                // Drops unmeasured tracks and keeps path order. With 5 paths of which 2 fail,
                // perTrack holds 3 entries while the planned count passed below stays 5.
                var perTrack = measured.Where(m => m.HasValue).Select(m => m!.Value)
                    .OrderBy(m => m.index).Select(m => (m.kHz, m.finding)).ToList();
                // The planned count, not the measured one, is passed, so tracks that could not be
                // measured count against the majority.
                StoreAreaVerdict(file, area.first, area.paths.Count, perTrack, key, lookupPath, refreshBadge);
            }
            return null;
        }).ConfigureAwait(false);
    }

    /// Classify one area from its per-track probe findings: a strict majority of
    /// flagged tracks marks it upsampled; the representative reading is the
    /// median flagged track's. Nothing is stored when `perTrack` is empty.
    private static void StoreAreaVerdict(MediaFile file, AudioStream first, int totalTracks,
                                         List<(double Khz, UpsampledDetector.Finding finding)> perTrack,
                                         string streamKey, string lookupPath, Action refreshBadge)
    {
        if (perTrack == null || perTrack.Count == 0) return;
        var flagged = perTrack.Where(t => UpsampledDetector.DsdTrackVotes(t.Khz, t.finding.CapturedFloorDB)).ToList();
        // The majority is taken against every planned track. With 5 planned, 3 flagged gives 6 > 5
        // and marks the area upsampled, while 2 flagged gives 4 and does not, even if only 2
        // tracks were measured.
        var majority = flagged.Count * 2 > totalTracks;
        var representative = majority
            ? flagged.OrderBy(v => v.Khz).ToList()[flagged.Count / 2].finding
            : new UpsampledDetector.Finding { IsUpsampled = false, Reason = "", NyquistKHz = 0 };
        representative.IsUpsampled = majority;
        representative.TracksMeasured = perTrack.Count;
        representative.TracksAffected = flagged.Count;
        representative.TracksPlanned = totalTracks;
        // Readings are numbered by position among measured tracks only, so when the second path
        // gave no reading, the third path is reported as Track 2.
        representative.TrackReadings = perTrack.Select((entry, position) => new UpsampledDetector.TrackReading
        {
            Track = position + 1, // file order
            ContentStopsKHz = entry.finding.ContentStopsKHz,
            AudioEndsKHz = entry.finding.AudioEndsKHz,
            CapturedFloorDB = entry.finding.CapturedFloorDB,
            BitGridFraction = null,
        }).ToList();
        // Keyed by the area's lowest stream index, the same stream chosen as its representative.
        file.UpsampledByStreamIndex[first.Index] = representative;
        // Stored under the same lookup path and key that the probe checks, which is what lets
        // later runs skip this area.
        ChapterMetadataManager.Shared.SetUpsampledStream(representative, lookupPath, streamKey, true);
        refreshBadge();
    }

    /// <summary>
    /// Seeds the default output format and the per-stream formats for a newly
    /// inspected source, keyed by stream index as the rows' pickers and extraction read them.
    /// </summary>
    private void InitializeStreamFormats(MediaFile mediaFile, DiscType discType)
    {
        // A format that is already chosen is kept, and only a missing one is seeded.
        if (mediaFile.SelectedOutputFormat == null)
        {
            mediaFile.SelectedOutputFormat = GetDefaultFormat(mediaFile);
        }

        // The whole dictionary is replaced, so entries for streams that are no longer listed do
        // not carry over.
        var formats = new Dictionary<int, OutputFormat>();
        foreach (var stream in mediaFile.AvailableStreams)
        {
            formats[stream.Index] = GetDefaultFormatForStream(mediaFile, stream);
        }
        mediaFile.StreamFormats = formats;
    }

    /// <summary>
    /// Returns null for an empty setting, "auto", an unknown name or a format this source does not
    /// allow, so callers can chain fallbacks with ??. Names are matched without regard to case.
    /// </summary>
    private static OutputFormat? ParseDefaultFormatSetting(string setting, params OutputFormat[] allowed)
    {
        if (string.IsNullOrEmpty(setting) || setting == "auto") return null;
        OutputFormat? format = setting.ToLowerInvariant() switch
        {
            "mka" => OutputFormat.MKA,
            "m4a" => OutputFormat.M4A,
            "flac" => OutputFormat.FLAC,
            "wav" => OutputFormat.WAV,
            "dsc" => OutputFormat.DSC,
            "dsf" => OutputFormat.DSF,
            "dff" => OutputFormat.DFF,
            "alac" => OutputFormat.ALAC,
            _ => null
        };
        // Saved preference must be valid for this stream: a setting naming a format
        // outside the allowed set falls back to auto.
        if (format == null || !allowed.Contains(format.Value)) return null;
        return format;
    }

    private static OutputFormat GetDefaultFormat(MediaFile file)
    {
        // No stream: the bucket is resolved from the source as a whole.
        return ResolveSeededFormat(null, file, null);
    }

    private static OutputFormat GetDefaultFormatForStream(MediaFile file, AudioStream stream)
    {
        // Per-stream bucket resolution from the stream's codec. DSD folders keep
        // their FLAC-or-ALAC set.
        return ResolveSeededFormat(stream.CodecName, file, stream);
    }

    /// <summary>
    /// Candidates are the stream's own available formats. Without a stream, they are the bucket's
    /// capable formats filtered by whether the source is an audio CD. The order of preference is
    /// the codec's setting, then the global default, then the bucket's automatic choice, then the
    /// first candidate.
    /// </summary>
    private static OutputFormat ResolveSeededFormat(string? codecName, MediaFile file, AudioStream? stream)
    {
        var bucket = CodecBuckets.Resolve(codecName, file);
        OutputFormat[] candidates;
        if (!file.IsDsdFolder)
        {
            IEnumerable<OutputFormat> set = stream != null
                ? file.GetAvailableFormats(stream)
                : CodecBuckets.FilterForSource(CodecBuckets.CapableFormats(bucket), file.IsAudioCD);
            candidates = set.ToArray();
        }
        else
        {
            candidates = new[] { OutputFormat.FLAC, OutputFormat.ALAC };
        }

        // The codec's own setting wins; else the Settings page's default output format, where this source offers it.
        var stored = ParseDefaultFormatSetting(
            SettingsManager.Instance.GetCodecDefaultFormat(CodecBuckets.SettingsKey(bucket)),
            candidates) ?? ParseDefaultFormatSetting(SettingsManager.Instance.DefaultOutputFormat, candidates);
        if (stored != null) return stored.Value;

        var autoDefault = CodecBuckets.AutoDefault(bucket);
        // When the bucket's automatic format is not among the candidates, the first candidate is
        // used instead.
        return candidates.Contains(autoDefault) ? autoDefault : candidates[0];
    }


    /// <summary>
    /// Applies album metadata tags to all output files.
    /// </summary>
    public async Task ApplyTagsToFilesAsync(AlbumMetadata? album, byte[]? artwork)
    {
        // Artwork alone is enough to continue. Titles, artist and year are then null, and no file
        // is renamed, because renames need a track title.
        if (album == null && (artwork == null || artwork.Length == 0))
        {
            AppendLog("⚠️ No album metadata or artwork available. Please search for an album or add artwork.\n");
            return;
        }

        // Parse year from release date
        int? year = null;
        if (album?.ReleaseDate != null)
        {
            // The year is the text before the first hyphen, so "1999-04-12" and "1999" both give
            // 1999. Text that does not parse leaves the year null.
            var parts = album.ReleaseDate.Split('-');
            if (parts.Length > 0 && int.TryParse(parts[0], out var parsedYear))
            {
                year = parsedYear;
            }
        }

        var outputDir = OutputDirectory;
        if (string.IsNullOrEmpty(outputDir) || !Directory.Exists(outputDir))
        {
            AppendLog("❌ Error: No output directory selected. Please select an output folder first.\n");
            return;
        }

        // Resolve the directories that hold this album's output files.
        var namePreset = SettingsManager.Instance.OutputNamingPreset;
        var discTemplate = OutputNaming.PresetTemplate(namePreset, SettingsManager.Instance.OutputNamingCustomTemplate);
        List<string>? extraMatchStems = null;
        // When a save target resolves, its mount folder name, file stem, name and display name
        // become extra names for matching output directories.
        var saveSource = ResolveSaveTagsTarget();
        if (saveSource != null)
        {
            extraMatchStems = new List<string>();
            if (!string.IsNullOrEmpty(saveSource.MountPoint))
                extraMatchStems.Add(Path.GetFileName(saveSource.MountPoint.TrimEnd('\\', '/')) ?? string.Empty);
            var saveSourceStem = Path.GetFileNameWithoutExtension(saveSource.FilePath);
            if (!string.IsNullOrEmpty(saveSourceStem)) extraMatchStems.Add(saveSourceStem);
            if (!string.IsNullOrEmpty(saveSource.Name)) extraMatchStems.Add(saveSource.Name);
            if (!string.IsNullOrEmpty(saveSource.DisplayName)) extraMatchStems.Add(saveSource.DisplayName);
        }
        var tagTargets = OutputNaming.TagTargetDirectories(outputDir, album?.Artist, album?.Title, year?.ToString(), discTemplate, extraMatchStems);
        var audioExtensions = new[] { ".m4a", ".mka", ".flac", ".dsf" };
        // Group per directory; track numbers restart per directory and
        // subfolders are not searched.
        var fileGroups = tagTargets.Where(Directory.Exists).Select(dir =>
                (IReadOnlyList<string>)Directory.GetFiles(dir)
                    .Where(f => audioExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f).ToList())
            .Where(list => list.Count > 0).ToList();
        if (fileGroups.Count == 0)
        {
            AppendLog("⚠️ No audio files found in output directory.\n");
            return;
        }

        var tracks = album?.Tracks ?? new List<TrackMetadata>();
        var totalFiles = fileGroups.Sum(g => g.Count);
        AppendLog($"📝 Writing tags to {totalFiles} file(s)...\n");

        // A new token source is created on each call. Cancellation is checked only between files,
        // so a file already being tagged finishes first.
        _tagWritingCancellationTokenSource = new System.Threading.CancellationTokenSource();
        var cancellationToken = _tagWritingCancellationTokenSource.Token;
        IsWritingTags = true;
        TagWritingProgress = 0;

        var completedCount = 0;
        var renameOperations = new List<(int trackNumber, string currentPath, string newTitle)>();

        // DSF files are tagged by the native DSF writer; other containers go
        // through ffmpeg.
        var everyFile = fileGroups.SelectMany(group => group.Select((path, index) => (number: index + 1, path))).ToList();
        try
        {
            foreach (var (trackNumber, filePath) in everyFile)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    AppendLog("⚠️ Tag writing cancelled.\n");
                    break;
                }

                // A file whose number matches no track Position gets a null title and is not
                // renamed.
                var track = tracks.FirstOrDefault(t => t.Position == trackNumber);
                var title = track?.Title;
                var artist = album?.Artist;
                var albumTitle = album?.Title;
                var albumArtist = album?.AlbumArtist ?? album?.Artist;

                var tags = new AudioTags(title, artist, albumTitle, albumArtist, trackNumber, year, artwork, album?.Genre);

                try
                {
                    if (Path.GetExtension(filePath).Equals(".dsf", StringComparison.OrdinalIgnoreCase))
                    {
                        // The DSF track total is the album's track count. When the album lists no
                        // tracks, it is the number of files across all directories.
                        var trackTotal = tracks.Count > 0 ? tracks.Count : totalFiles;
                        var tagged = await Task.Run(() => DsfTagService.TryTagDsf(filePath, title, artist, albumArtist, albumTitle, year?.ToString(), trackNumber, trackTotal, artwork, album?.Genre), cancellationToken);
                        if (!tagged)
                        {
                            AppendLog($"⚠️ Failed to write tags to {Path.GetFileName(filePath)}\n");
                        }
                        else if (track?.Title != null)
                        {
                            renameOperations.Add((trackNumber, filePath, track.Title));
                        }
                    }
                    else
                    {
                        // Captures the count before this file so ffmpeg's partial progress maps
                        // into this file's share of the bar. As the third of 4 files, a fraction
                        // of 0.5 gives (2 + 0.5) / 4 = 0.625.
                        var fileBase = completedCount;
                        var progress = new System.Progress<double>(fraction => TagWritingProgress = (fileBase + fraction) / totalFiles);
                        await _ffmpegService.WriteTagsAsync(filePath, tags, default, progress);
                        if (track?.Title != null)
                        {
                            renameOperations.Add((trackNumber, filePath, track.Title));
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppendLog($"⚠️ Failed to write tags to {Path.GetFileName(filePath)}: {ex.Message}\n");
                }

                // The count rises even when tagging failed, so the final message reports files
                // attempted rather than files succeeded.
                completedCount++;
                TagWritingProgress = (double)completedCount / totalFiles;
            }

            // Rename files to include track number and title (per directory)
            foreach (var (trackNumber, filePath, newTitle) in renameOperations)
            {
                if (!string.IsNullOrEmpty(newTitle))
                {
                    var sanitizedTitle = SanitizeFileName(newTitle);
                    var extension = Path.GetExtension(filePath);
                    var directory = Path.GetDirectoryName(filePath) ?? outputDir;
                    // Track 3 becomes "03" and track 12 stays "12".
                    var trackPrefix = trackNumber.ToString("D2");
                    var newFileName = $"{trackPrefix} - {sanitizedTitle}{extension}";
                    var newPath = Path.Combine(directory, newFileName);

                    // Handle name conflicts
                    var counter = 1;
                    // Appends " (1)", " (2)" and so on until a free name is found. A file that
                    // already has the target name is left where it is.
                    while (File.Exists(newPath) && newPath != filePath)
                    {
                        newFileName = $"{trackPrefix} - {sanitizedTitle} ({counter}){extension}";
                        newPath = Path.Combine(directory, newFileName);
                        counter++;
                    }

                    if (newPath != filePath)
                    {
                        try
                        {
                            File.Move(filePath, newPath);
                        }
                        catch (Exception ex)
                        {
                            AppendLog($"⚠️ Failed to rename {Path.GetFileName(filePath)}: {ex.Message}\n");
                        }
                    }
                }
            }

            AppendLog($"✅ Tags written to {completedCount} file(s)\n");
        }
        finally
        {
            // Runs on cancellation and on exceptions too, and sets progress to full in every case.
            IsWritingTags = false;
            TagWritingProgress = 1;
        }
    }

}
