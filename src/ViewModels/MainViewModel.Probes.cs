/*
 * Probes disc audio streams for dual-mono and upsampling verdicts, and attaches a disc's VIDEO_TS
 * content to the file list. Verdicts are read from ChapterMetadataManager.Shared, keyed by the
 * mount point (or file path when there is none) plus a stream key. After a probe they are written
 * back there and into the file's per-stream dictionaries. ProbeUpsampledIfNeededAsync filters out
 * streams that cannot qualify, starts a community lookup, then routes by disc kind to the BDMV,
 * DVD-Audio, SACD or whole-file probe. Each of those probes stores its result through
 * StoreOutcome, except SACD, which stores per area. LoadDVDVideoContentAsync finds VIDEO_TS
 * through KnownVideoTSPath, mounting an ISO if needed.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.Storage.Pickers;
using WinRT.Interop;
using System.Globalization;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Core;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Network;
using LosslessExtract.Core.Services.Metadata;
using LosslessExtract.Core.Services.Optical;
using LosslessExtract.Core.Services.Shared;
using LosslessExtract.Disc;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Parsers;

using CommunityToolkit.Mvvm.ComponentModel;

namespace LosslessExtract.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Checks whether a stereo VIDEO_TS stream is dual mono by extracting 60s from the first chapter of its title,
    /// caching the verdict per disc and stream so later scans reuse it.
    /// </summary>
    public async Task ProbeVideoTSMonoIfNeededAsync(MediaFile file, AudioStream stream)
    {
        // The dual-mono check applies only to stereo VIDEO_TS streams that have no in-memory
        // verdict yet.
        if (!file.IsVideoTS || stream.Channels != 2 || file.MonoByStreamIndex.ContainsKey(stream.Index)) return;
        var streamKey = $"stream_{stream.Index}";
        // The same lookup key is used when the probed verdict is stored below, so a later scan
        // finds it.
        var lookupPath = !string.IsNullOrEmpty(file.MountPoint) ? file.MountPoint : file.FilePath;
        var loaded = ChapterMetadataManager.Shared.GetMonoStream(lookupPath, streamKey);
        if (loaded != null) { file.MonoByStreamIndex[stream.Index] = loaded.Value; return; }
        // The snippet comes from the first chapter of the stream's own title, so a missing title
        // number or an empty chapter list means no probe.
        if (stream.TitleNumber is not int n || !file.TitleChapters.TryGetValue(n, out var chapters) || chapters.Count == 0) return;
        // A GUID in the name keeps concurrent probes from writing to the same temporary file.
        var tempWav = Path.Combine(Path.GetTempPath(), $"mono_probe_{Guid.NewGuid()}.wav");
        try
        {
            await _dvdVideoExtractor.ExtractSnippetAsync(file.FilePath, stream, chapters[0], 60, tempWav);
            var probed = await _ffmpegService.DetectMonoAsync(tempWav, "a:0");
            // A null result leaves both caches unset, so the stream is probed again on a later
            // scan.
            if (probed == null) return;
            ChapterMetadataManager.Shared.SetMonoStream(probed.Value, lookupPath, streamKey);
            file.MonoByStreamIndex[stream.Index] = probed.Value;
        }
        finally { try { File.Delete(tempWav); } catch { } }
    }

    /// <summary>
    /// Returns null for an ISO that is not mounted; unlike LoadDVDVideoContentAsync, it never
    /// mounts one.
    /// </summary>
    private string? KnownVideoTSPath(MediaFile file)
    {
        if (Path.GetExtension(file.FilePath).Equals(".iso", StringComparison.OrdinalIgnoreCase))
        {
            var drive = !string.IsNullOrEmpty(file.MountPoint) ? file.MountPoint : _isoMountService.GetMountedDriveLetter(file.FilePath);
            return drive != null ? Path.Combine(drive, "VIDEO_TS") : null;
        }
        // For a folder path such as D:\Disc\AUDIO_TS\ the trimmed name is AUDIO_TS, so the disc
        // root becomes D:\Disc and the result is D:\Disc\VIDEO_TS. Any other folder is taken as
        // the disc root itself.
        var folder = file.FilePath.TrimEnd('\\');
        var discRoot = Path.GetFileName(folder).Equals("AUDIO_TS", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(folder)! : file.FilePath;
        return Path.Combine(discRoot, "VIDEO_TS");
    }

    public async Task LoadDVDVideoContentAsync(MediaFile parent)
    {
        // Only DVD-Audio (AUDIO_TS) entries can have companion VIDEO_TS content.
        if (!parent.IsAudioTS) return;
        var path = KnownVideoTSPath(parent);
        // Mounting happens only when the ISO had no known mount point and no mounted drive letter.
        if (path == null && Path.GetExtension(parent.FilePath).Equals(".iso", StringComparison.OrdinalIgnoreCase))
        {
            var mount = await _isoMountService.MountIsoAsync(parent.FilePath);
            if (!string.IsNullOrEmpty(mount)) path = Path.Combine(mount, "VIDEO_TS");
        }
        // A VIDEO_TS folder without VIDEO_TS.IFO is treated as having no video content.
        if (path == null || !File.Exists(Path.Combine(path, "VIDEO_TS.IFO")))
        {
            AppendLog($"⚠️ No VIDEO_TS content found for {parent.Name}\n");
            return;
        }
        // Paths are compared case-insensitively with trailing separators trimmed, so an already
        // listed VIDEO_TS is not added twice.
        if (Files.Any(f => string.Equals(Path.TrimEndingDirectorySeparator(f.FilePath), Path.TrimEndingDirectorySeparator(path), StringComparison.OrdinalIgnoreCase))) return;
        // Growth in the count shows that AddFileAsync appended an entry, which is taken to be the
        // last item.
        int countBefore = Files.Count;
        await AddFileAsync(path, true, true);
        if (Files.Count > countBefore)
        {
            int parentIndex = Files.IndexOf(parent);
            // Moves the new last entry to just after its parent. Example: parent at 2 and count 6
            // moves index 5 to 3. With the parent at 4 and count 6 the entry is already adjacent,
            // so nothing moves.
            if (parentIndex >= 0 && parentIndex + 1 < Files.Count - 1) Files.Move(Files.Count - 1, parentIndex + 1);
        }
    }

    /// <summary>
    /// Probes a high-resolution lossless stream for upsampling when the badge setting is on and no verdict exists yet,
    /// routing to the probe that fits the source format.
    /// </summary>
    public async Task ProbeUpsampledIfNeededAsync(MediaFile file, AudioStream stream, System.Action refreshBadge)
    {
        if (!SettingsManager.Instance.ShowUpsampledBadge) return;
        if (file.UpsampledByStreamIndex.ContainsKey(stream.Index)) return;
        // The sample rate is parsed invariantly. "96000" passes, while "48000" or an unparsable
        // value ends the probe.
        if (!double.TryParse(stream.SampleRate?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var rateHz) || rateHz < 88200) return;
        if (file.IsEncrypted) return;
        if (stream.IsLossyCodec) return;
        // Matroska files are excluded from upsampling probes.
        if (Path.GetExtension(file.FilePath).Equals(".mkv", StringComparison.OrdinalIgnoreCase)) return;

        // The mount point is preferred over the file path, as in the dual-mono probe, so both
        // verdict kinds share a disc key.
        var streamKey = stream.UpsampleKey;
        var lookupPath = !string.IsNullOrEmpty(file.MountPoint) ? file.MountPoint : file.FilePath;
        var isSACD = file.IsSACD || file.IsNetworkSACD;
        // The community lookup starts before the cache check so it runs alongside whichever path
        // follows.
        var lookupTask = LookupCommunityUpsampledIfNeededAsync(file);

        var cached = ChapterMetadataManager.Shared.GetUpsampledStream(lookupPath, streamKey, isSACD);
        if (cached != null)
        {
            // A cached verdict is used unless the community cache has confirmed this disc has no entry.
            var cachedDiscID = ChapterMetadataManager.Shared.ResolveDiscID(file);
            if (cachedDiscID == null || !_communityEntryAbsent.Contains(cachedDiscID))
            {
                file.UpsampledByStreamIndex[stream.Index] = cached;
                if (cachedDiscID != null)
                {
                    // Records, per disc ID, which stream indices got their verdict from the local
                    // cache.
                    if (!_communityCacheLoadedStreams.TryGetValue(cachedDiscID, out var streams))
                        _communityCacheLoadedStreams[cachedDiscID] = streams = new HashSet<int>();
                    streams.Add(stream.Index);
                }
                refreshBadge();
                await lookupTask.ConfigureAwait(false);
                return;
            }
        }

        // DSD folders are probed as a whole and return here, without awaiting the lookup task or
        // scheduling a community submit.
        if (file.IsDsdFolder) { await ProbeDsdFolderUpsampledAsync(file, lookupPath, refreshBadge).ConfigureAwait(false); return; }
        if (isSACD)
            await ProbeSACDUpsampledAsync(file, stream, streamKey, lookupPath, refreshBadge).ConfigureAwait(false);
        else if (file.IsAudioCD)
        {
            // Audio CDs get no local probe; only the community lookup is awaited.
            await lookupTask.ConfigureAwait(false);
            return;
        }
        else if (file.IsBDMV) await ProbeBDMVUpsampledAsync(file, stream, streamKey, lookupPath, refreshBadge).ConfigureAwait(false);
        else if (file.IsAudioTS) await ProbeAudioTSUpsampledAsync(file, stream, streamKey, lookupPath, refreshBadge).ConfigureAwait(false);
        else if (file.IsVideoTS)
        {
            await lookupTask.ConfigureAwait(false);
            return;
        }
        else StoreOutcome(await UpsampledProbeService.Shared.ProbeAsync(file.FilePath, null).ConfigureAwait(false), file, stream, streamKey, lookupPath, isSACD, refreshBadge);
        await lookupTask.ConfigureAwait(false);
        // Submission is scheduled only after one of the probe paths above has run.
        ScheduleCommunitySubmit(file);
    }

    // Only a probe that produced a finding is stored; otherwise the slot stays open for a later scan.
    static void StoreOutcome(UpsampledProbeService.ProbeOutcome outcome, MediaFile file, AudioStream stream, string streamKey, string lookupPath, bool isSACD, System.Action refreshBadge)
    {
        if (outcome.Finding == null) return;
        // The in-memory and persistent caches are both updated before the badge is refreshed.
        file.UpsampledByStreamIndex[stream.Index] = outcome.Finding;
        ChapterMetadataManager.Shared.SetUpsampledStream(outcome.Finding, lookupPath, streamKey, isSACD);
        refreshBadge();
    }

    private async Task ProbeBDMVUpsampledAsync(MediaFile file, AudioStream stream, string streamKey, string lookupPath, System.Action refreshBadge)
    {
        // Without a source clip path there is nothing to sample.
        if (string.IsNullOrEmpty(stream.SourceM2TSPath)) return;
        var m2tsPath = stream.SourceM2TSPath;
        var siblings = file.AvailableStreams.Where(s => s.SourceM2TSPath == m2tsPath).ToList();
        var ordinal = Math.Max(0, siblings.FindIndex(s => s.Index == stream.Index));
        double.TryParse(stream.SampleRate?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var rateHz);
        // Gives the dominant codec family among the file's streams that come from the given clip.
        string? ClipCodecFamily(string clipPath) => UpsampledProbeService.DominantCodecFamily(file.AvailableStreams.Where(s => s.SourceM2TSPath == clipPath));
        var windows = BdmvTrackWindows(file, stream);
        UpsampledProbeService.ProbeOutcome outcome;
        if (windows is { Count: > 0 })
        {
            var sourceDir = Path.GetDirectoryName(m2tsPath)!;
            var pathByClip = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var tracks = new List<UpsampledProbeService.TrackWindow>();
            // A null clip ID means the window lies in the stream's own clip; otherwise the clip is
            // a sibling .m2ts in the same folder.
            foreach (var (clipId, trackOffset, duration) in windows)
            {
                var clipPath = clipId != null ? Path.Combine(sourceDir, clipId + ".m2ts") : m2tsPath;
                // Each clip's family is worked out once and reused. Windows whose clip file is
                // missing or has no family are dropped.
                if (!pathByClip.ContainsKey(clipPath))
                {
                    if (!File.Exists(clipPath)) continue;
                    var clipFamily = ClipCodecFamily(clipPath);
                    if (clipFamily == null) continue;
                    pathByClip[clipPath] = clipFamily;
                }
                tracks.Add(new UpsampledProbeService.TrackWindow(clipPath, pathByClip[clipPath], trackOffset, duration));
            }
            // If every window was dropped, no verdict is stored and the stream stays open for a
            // later scan.
            if (tracks.Count == 0) return;
            outcome = await UpsampledProbeService.Shared.ProbeAsync(tracks).ConfigureAwait(false);
        }
        else
        {
            // No authored titles: fall back to whole-m2ts sampling.
            var givenFamily = ClipCodecFamily(m2tsPath);
            if (givenFamily == null) return;
            outcome = await UpsampledProbeService.Shared.ProbeAsync(m2tsPath, givenFamily).ConfigureAwait(false);
        }
        StoreOutcome(outcome, file, stream, streamKey, lookupPath, false, refreshBadge);
    }

    /// <summary>
    /// Chapter windows for the title owning this stream: a window of up to 4s centred in each chapter longer than 8s,
    /// thinned to six evenly spaced windows. Returns null when the title has no chapters.
    /// </summary>
    private static List<(string? ClipId, double TrackOffset, double Duration)>? BdmvTrackWindows(MediaFile file, AudioStream stream)
    {
        List<ChapterInfo>? chapters = null;
        // Chapters of the stream's own title are preferred; otherwise the disc-level chapter list
        // is used.
        if (stream.TitleIndex is int titleIndex && file.BdmvChaptersByTitle.TryGetValue(titleIndex, out var titleChapters))
            chapters = titleChapters;
        chapters ??= file.BdmvChapters;
        if (chapters == null || chapters.Count == 0) return null;
        var windows = new List<(string? ClipId, double TrackOffset, double Duration)>();
        foreach (var c in chapters)
        {
            var chapterDuration = c.EndTime - c.StartTime;
            // Chapters of 8s or less are skipped, so every window that is kept lasts exactly 4s,
            // since half of a longer chapter always exceeds 4.
            if (chapterDuration <= 8) continue;
            // Converts playlist time to clip time. Example: start 100, playlist offset 90, in-time
            // 5 gives offset 15.
            double trackOffset = c.StartTime - (c.ClipPlaylistOffset ?? 0) + (c.ClipInTime ?? 0);
            if (trackOffset < 0) continue;
            var duration = Math.Min(4.0, chapterDuration * 0.5);
            // Centres the window. A 10s chapter at clip offset 15 gives a window starting at 15 +
            // (10 - 4) / 2 = 18.
            windows.Add((c.ClipId, trackOffset + (chapterDuration - duration) / 2, duration));
        }
        if (windows.Count <= 6) return windows;
        // Picks six evenly spaced windows; with 14 windows the indices are 0, 2, 4, 7, 9 and 11.
        return Enumerable.Range(0, 6).Select(i => windows[(i * windows.Count) / 6]).ToList();
    }

    /// <summary>
    /// Probes DVD-Audio PCM from up to eight evenly spaced chapters of the stream's title, reading up to 6,000 sectors
    /// from the middle of each chapter out of the titleset's AOB files.
    /// </summary>
    private async Task ProbeAudioTSUpsampledAsync(MediaFile file, AudioStream stream, string streamKey, string lookupPath, System.Action refreshBadge)
    {
        if (stream.TitleNumber is not int titleNumber) return;
        if (!file.TitleChapters.TryGetValue(titleNumber, out var chapters) || chapters.Count == 0) return;
        if (stream.TitlesetNumber is not int titlesetNumber) return;
        // AOB files are searched under the mount point when present, else the file path.
        var aobFiles = DVDAudioExtractor.FindTitlesetAOBFiles(!string.IsNullOrEmpty(file.MountPoint) ? file.MountPoint : file.FilePath, titlesetNumber);
        if (aobFiles.Count == 0) return;
        var fileRanges = _dvdAudioExtractor.CalculateAOBFileSectorRanges(aobFiles);
        if (fileRanges.Count == 0) return;
        var ordered = chapters.OrderBy(c => c.FirstSector).ToList();
        // Up to eight chapters in sector order are sampled at index i*count/8, spreading the picks
        // across the title.
        var sampled = ordered.Count <= 8 ? ordered : Enumerable.Range(0, 8).Select(i => ordered[(i * ordered.Count) / 8]).ToList();
        var blocks = new List<byte[]>();
        foreach (var chapter in sampled)
        {
            // Chapters whose last sector is not past their first are skipped.
            if (chapter.LastSector <= chapter.FirstSector) continue;
            var sectorSpan = chapter.LastSector - chapter.FirstSector + 1;
            var take = Math.Min(sectorSpan, 6000u);
            // Centres the read. First sector 1000 and last 20999 give a span of 20000, a take of
            // 6000 and a slice of 8000 to 13999.
            var startSector = chapter.FirstSector + (sectorSpan - take) / 2;
            var slice = new LosslessExtract.Core.Parsers.DVDIFOParser.ChapterInfo { ChapterNumber = chapter.ChapterNumber ?? 0, FirstSector = startSector, LastSector = startSector + take - 1 };
            using var ms = new MemoryStream();
            // The slice may cross file boundaries, so it maps to one inclusive byte range per AOB
            // file.
            foreach (var (path, rangeStart, rangeEnd) in _dvdAudioExtractor.MapChapterToAOBFiles(slice, fileRanges))
            {
                try
                {
                    using var fs = File.OpenRead(path);
                    fs.Seek(rangeStart, SeekOrigin.Begin);
                    // Ranges are inclusive, hence the +1.
                    var bytes = (int)(rangeEnd - rangeStart + 1);
                    var buffer = new byte[bytes];
                    // Only the bytes actually read are written, so a short read yields a shorter
                    // block.
                    var n = fs.Read(buffer, 0, bytes);
                    ms.Write(buffer, 0, n);
                }
                catch { }
            }
            // Blocks of 1,000,000 bytes or less are discarded as too small to judge.
            if (ms.Length > 1_000_000) blocks.Add(ms.ToArray());
        }
        if (blocks.Count == 0) return;
        StoreOutcome(await UpsampledProbeService.Shared.ProbeRawTrackBlocksAsync(blocks, aobFiles[0]).ConfigureAwait(false), file, stream, streamKey, lookupPath, false, refreshBadge);
    }

    /// <summary>
    /// Probes each SACD area that has no stored verdict yet, using the area's lowest-index stream as its representative,
    /// inside the shared probe queue.
    /// </summary>
    private async Task ProbeSACDUpsampledAsync(MediaFile file, AudioStream stream, string streamKey, string lookupPath, System.Action refreshBadge)
    {
        // Network SACDs reach this method from the router but are not probed here.
        if (file.IsNetworkSACD || stream.TrackNumber == null) return;
        // Streams are grouped by area, and each group's lowest-index stream stands in for the
        // area, together with the area's track count.
        var areas = file.AvailableStreams
            .Where(s => s.Area != null)
            .GroupBy(s => s.Area!)
            .Select(g =>
            {
                var first = g.OrderBy(s => s.Index).First();
                return (Rep: first, TotalTracks: g.Count());
            }).ToList();
        if (areas.Count == 0) return;
        // The whole batch runs inside the shared probe queue, with areas probed concurrently
        // within it.
        await UpsampledProbeService.Shared.QueuedAsync<object?>(async () =>
        {
            var pending = new List<Task>();
            foreach (var (rep, totalTracks) in areas)
            {
                var areaKey = rep.UpsampleKey;
                // Areas that already have a stored verdict under their representative's key are
                // skipped.
                if (ChapterMetadataManager.Shared.GetUpsampledStream(lookupPath, areaKey, true) != null) continue;
                pending.Add(ProbeSACDAreaAsync(file, rep, totalTracks, areaKey, lookupPath, refreshBadge));
            }
            await Task.WhenAll(pending).ConfigureAwait(false);
            return null;
        }).ConfigureAwait(false);
    }

    private async Task ProbeSACDAreaAsync(MediaFile file, AudioStream first, int totalTracks, string streamKey, string lookupPath, System.Action refreshBadge)
    {
        // Areas with more than two channels are probed with the surround-downmix flag set.
        var probeSurroundDownmix = first.Channels > 2;
        // The extractor provides the area's probe slices to ProbeSACDAreaSlicesAsync, which
        // returns the per-track findings that StoreAreaVerdict combines with the area's track
        // count.
        var perTrack = await _sacdExtractor.WithSACDAreaProbeSlicesAsync<List<(double, UpsampledDetector.Finding)>>(file.FilePath, probeSurroundDownmix, 180, 18, 0.5, ProbeSACDAreaSlicesAsync).ConfigureAwait(false);
        StoreAreaVerdict(file, first, totalTracks, perTrack, streamKey, lookupPath, refreshBadge);
    }
}
