/*
 * Handles the community metadata database and the saving of tags after a mismatch prompt for the
 * selected source. Confirmed and cancelled mismatch saves share the four pending fields, which are
 * always cleared afterwards. Upsampled lookups run at most once per disc id. Local measurements
 * are submitted twelve seconds after the last change for that disc. Streams filled from the cached
 * community entry are tracked per disc, so they are neither sent back nor kept once the entry is
 * found to be gone. Fetched community playlists are paired by position with the source's chapter
 * key sets and saved set by set. A manual submit is blocked while one is in flight.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.Community;
using LosslessExtract.Core.Services.Extraction;
using LosslessExtract.Core.Services.Metadata;
using LosslessExtract.Core.Services.Shared;

namespace LosslessExtract.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Returns the tag service's current artwork to apply to target. It returns null when
    /// user-dragged artwork belongs to a different source. For example, a drag owned by source A
    /// gives null for target B, while a drag with no owner id, or owned by B, gives AlbumArtwork.
    /// </summary>
    private byte[]? ResolveApplyArtwork(MediaFile target)
    {
        // A drag that started on another source must not ride the selection over.
        if (_tagService.IsUserDraggedArtwork
            && _tagService.DraggedArtworkOwnerId is Guid ownerId
            && ownerId != target.Id)
        {
            return null;
        }
        return _tagService.AlbumArtwork;
    }

    public void SaveTagsConfirmed()
    {
        // The key set, file and album must all be present, or nothing is saved or cleared; the
        // artwork may be null.
        if (_pendingMismatchKeySet == null || _pendingMismatchFile == null || _pendingMismatchAlbum == null)
            return;

        var file = _pendingMismatchFile;
        var keySet = _pendingMismatchKeySet;
        try
        {
            // The returned count is shown to the user as the number of track titles written to
            // this key set.
            var count = ChapterMetadataManager.Shared
                .SaveAlbumTagsConfirmed(file, _pendingMismatchAlbum, _pendingMismatchArtwork, keySet, keySet.GroupContext);
            SaveTagsConfirmation = $"Applied to {file.Name} — {count} track title(s) to {keySet.Label}";
            RefreshFileMetadataDisplay(file);
        }
        catch (ArgumentException)
        {
            // Each exception type gets its own message; the general Exception handler must stay
            // last so these two are reached.
            SaveTagsConfirmation = "Could not save: artwork is not a JPEG or PNG image";
        }
        catch (InvalidOperationException)
        {
            SaveTagsConfirmation = "Could not save: unable to identify this source";
        }
        catch (Exception ex)
        {
            SaveTagsConfirmation = $"Could not save tags: {ex.Message}";
        }
        finally
        {
            // Runs on success and on failure, so a failed save also drops the pending request and
            // a second call returns at once.
            CancelPendingMismatch();
        }
    }

    /// <summary>
    /// After this, SaveTagsConfirmed returns immediately until new pending values are stored.
    /// </summary>
    public void CancelPendingMismatch()
    {
        _pendingMismatchKeySet = null;
        _pendingMismatchFile = null;
        _pendingMismatchAlbum = null;
        _pendingMismatchArtwork = null;
    }

    /// <summary>
    /// Loads the source's stored artwork into the panel and the tag service, and clears the user
    /// flag and the drag owner. This discards any dragged-in artwork and lets ResolveApplyArtwork
    /// return it for any target.
    /// </summary>
    private void BindArtworkPanelToSource(MediaFile file)
    {
        var artwork = ChapterMetadataManager.Shared.GetArtwork(file);
        ArtworkData = artwork;
        _tagService.AlbumArtwork = artwork;
        _tagService.ClearUserArtworkFlag();
        _tagService.DraggedArtworkOwnerId = null;
    }

    private static void RefreshFileMetadataDisplay(MediaFile file)
    {
        file.RefreshSavedTagIndicators();
        file.RefreshChapterDisplayNames();
    }

    // ---- Community metadata db (upsampled detection + opt-in submission) ----

    private async Task LookupCommunityUpsampledIfNeededAsync(MediaFile file)
    {
        // The lookup runs only when both the database setting and the badge setting are on.
        if (!SettingsManager.Instance.UseVerifyHiResDatabase || !SettingsManager.Instance.ShowUpsampledBadge)
            return;

        var discId = ChapterMetadataManager.Shared.ResolveDiscID(file);
        if (!CommunityDiscId.IsSupported(discId))
            return;
        // Add returns false for a disc that has already been claimed, so repeated calls do not
        // fetch again; the default branch below releases the claim so a later call can retry.
        if (!_communityLookupStarted.Add(discId))
            return;

        switch (await _communityService.FetchUpsampledAsync(discId))
        {
            case UpsampledLookupOutcome.Found found:
                // Each finding overwrites any earlier one for the same stream index, and the
                // badges are refreshed once afterwards.
                foreach (var (streamIndex, finding) in CommunityUpsampledJudge.Findings(found.Section))
                    file.CommunityUpsampledByStreamIndex[streamIndex] = finding;
                RefreshUpsampledBadgesEverywhere(file);
                break;
            case UpsampledLookupOutcome.Absent:
                // The entry is gone: drop what its cached version contributed.
                _communityEntryAbsent.Add(discId);
                await ReprobeCachedStreamsAsync(file, discId);
                break;
            // Any outcome other than Found or Absent lands here.
            default: // Unknown — make no claims, undo the claimed start.
                _communityLookupStarted.Remove(discId);
                break;
        }
    }

    /// <summary>
    /// Runs the refresh on the dispatcher queue when one exists, so chapter names and the
    /// FilesChanged handlers update on that queue; without one it runs inline on the calling
    /// thread.
    /// </summary>
    private void RefreshUpsampledBadgesEverywhere(MediaFile file)
    {
        void refresh()
        {
            file.RefreshChapterDisplayNames();
            FilesChanged?.Invoke(file);
        }

        if (_dispatcherQueue != null)
            _dispatcherQueue.TryEnqueue(() => refresh());
        else
            refresh();
    }

    // Streams loaded from the cached entry lose their badges and are probed
    // again locally.
    private async Task ReprobeCachedStreamsAsync(MediaFile file, string discId)
    {
        // Acts only on stream indices recorded as loaded from this disc's cached entry; with none
        // recorded, nothing changes.
        if (!_communityCacheLoadedStreams.TryGetValue(discId, out var cached) || cached.Count == 0)
            return;

        // The stored upsampled data is keyed by the mount point when set, otherwise by the file
        // path. Dropping the disc from the cache map means later submits treat re-probed results
        // as local measurements.
        ChapterMetadataManager.Shared.ClearUpsampledStreams(
            !string.IsNullOrEmpty(file.MountPoint) ? file.MountPoint : file.FilePath,
            file.IsSACD || file.IsNetworkSACD);
        _communityCacheLoadedStreams.Remove(discId);
        foreach (var index in cached)
        {
            // Indices with no matching stream in AvailableStreams lose their value without being
            // probed again; the probes run one after another.
            file.UpsampledByStreamIndex.Remove(index);
            var stream = file.AvailableStreams.FirstOrDefault(s => s.Index == index);
            if (stream != null)
                await ProbeUpsampledIfNeededAsync(file, stream, () => RefreshUpsampledBadgesEverywhere(file));
        }

        // Debounced → no-op when nothing is missing.
        ScheduleCommunitySubmit(file);
    }

    /// <summary>
    /// Automatic half of the contribution toggle: schedule a debounced
    /// submit whenever this session holds measurements the community
    /// db might lack.
    /// </summary>
    private void ScheduleCommunitySubmit(MediaFile file)
    {
        // Schedules a submit only when some measured stream index did not come from the cache. For
        // example, keys {1,2,3} with cached {1,2} leave {3}, so a submit is scheduled; keys {1,2}
        // schedule nothing.
        if (!SettingsManager.Instance.UseVerifyHiResDatabase)
            return;

        var discId = ChapterMetadataManager.Shared.ResolveDiscID(file);
        if (string.IsNullOrEmpty(discId))
            return;

        // Only measurements that did not come from the cached entry count.
        var cacheLoaded = _communityCacheLoadedStreams.TryGetValue(discId, out var loaded)
            ? loaded : new HashSet<int>();
        if (!file.UpsampledByStreamIndex.Keys.Except(cacheLoaded).Any())
            return;

        // The debounce keys by disc, mirroring the lookup's _communityLookupStarted.
        if (_communitySubmitDebounce.TryGetValue(discId, out var existing))
            existing.Cancel();
        // Storing a new source after cancelling the old one leaves only the newest delayed submit
        // alive for each disc; it is started without being awaited.
        var cancellation = new CancellationTokenSource();
        _communitySubmitDebounce[discId] = cancellation;
        _ = DebouncedSubmitAsync(file, cancellation.Token);
    }

    private async Task DebouncedSubmitAsync(MediaFile file, CancellationToken token)
    {
        // Cancellation during the twelve-second wait throws TaskCanceledException, which ends the
        // submit quietly.
        try { await Task.Delay(TimeSpan.FromSeconds(12), token); }
        catch (TaskCanceledException) { return; }
        if (token.IsCancellationRequested)
            return;
        await SubmitCommunityMeasurementsAsync(file);
    }

    private async Task SubmitCommunityMeasurementsAsync(MediaFile file)
    {
        // The disc id and the cached set are read again here, so the submit reflects the state at
        // the end of the delay.
        var discId = ChapterMetadataManager.Shared.ResolveDiscID(file);
        if (!CommunityDiscId.IsSupported(discId))
            return;
        // The disc kind decides what else is sent. "sacd" adds TOC facts and playlists, "bluray"
        // adds only the disc-level title, and other kinds send the upsampled section with an empty
        // album.
        var kind = CommunityDiscId.DiscTypeFor(discId);

        // Cache-loaded measurements are the community db's own data — they
        // are not echoed back.
        var cacheLoaded = _communityCacheLoadedStreams.TryGetValue(discId, out var loaded)
            ? loaded : new HashSet<int>();
        // For example, measurements {1: a, 2: b} with cached {2} become {1: a}.
        var measurements = file.UpsampledByStreamIndex
            .Where(kv => !cacheLoaded.Contains(kv.Key))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        var section = CommunityUpsampledJudge.BuildSection(measurements, file.AvailableStreams);
        // When BuildSection returns null, nothing is submitted.
        if (section == null)
            return;

        var album = new CommunityAlbum();
        var playlists = new List<CommunityPlaylist>();
        CommunityDisc? disc = null;

        if (kind == "sacd")
        {
            var facts = await _sacdExtractor.GetTocFactsAsync(file.FilePath);
            album.Artist = facts.Artist;
            album.Title = facts.Title;
            playlists = SacdTocPlaylists(file.AvailableStreams);
            disc = new CommunityDisc
            {
                CatalogNumber = facts.CatalogNumber,
                DiscCatalogNumber = facts.DiscCatalogNumber,
                CreationDate = facts.CreationDate,
                Hybrid = facts.Hybrid,
            };
        }
        else if (kind == "bluray")
        {
            // The Blu-ray's disc-level title serves as the album title.
            album.Title = BdmtDiscName.Read(!string.IsNullOrEmpty(file.MountPoint) ? file.MountPoint : file.FilePath);
        }

        // An empty album is sent as null, and Playlists stays an empty list unless the source is
        // an SACD.
        var document = new CommunityMetadataDocument
        {
            DiscId = discId,
            DiscType = kind,
            GeneratedBy = "LosslessExtract " + SubmissionVersion() + " (win)",
            Album = album.IsEmpty ? null : album,
            Playlists = playlists,
            Upsampled = section,
            Disc = disc,
        };
        // The outcome of the submit is not examined here.
        await _communityService.SubmitUpsampledAsync(discId, section, document, _communityCredentials);
    }

    /// <summary>
    /// Builds one playlist per non-empty Area, with areas in ordinal order. Titles are trimmed,
    /// null titles become empty, and tracks are ordered by track number with a missing number
    /// sorting as 0, so first. If any single title fails either rule, that whole area is left out,
    /// but the other areas are still sent.
    /// </summary>
    private static List<CommunityPlaylist> SacdTocPlaylists(IEnumerable<AudioStream> streams)
    {
        var playlists = new List<CommunityPlaylist>();
        foreach (var group in streams.Where(s => !string.IsNullOrEmpty(s.Area))
                     .GroupBy(s => s.Area!).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // No placeholder or untransmittable title ever leaves the client.
            var titles = group.OrderBy(s => s.TrackNumber ?? 0)
                .Select(s => (s.Title ?? string.Empty).Trim()).ToList();
            if (titles.Count == 0) continue;
            if (!titles.All(t => CommunityTitleRules.IsTransmittableTitle(t)
                                 && !CommunityTitleRules.IsPlaceholderTitle(t)))
                continue;

            playlists.Add(new CommunityPlaylist { ChapterCount = titles.Count, Titles = titles });
        }
        return playlists;
    }

    /// <summary>
    /// Asks the user about a community list whose chapter count disagrees with
    /// the source's. Both numbers go in.
    /// </summary>
    public Func<string, string, int, int, Task<bool>>? ConfirmCommunityMismatch { get; set; }

    /// <summary>
    /// Asks how to treat existing titles before a community paste that would
    /// cover them. Returns the <see cref="CommunityReplaceChoice"/>.
    /// </summary>
    public Func<int, Task<CommunityReplaceChoice>>? ConfirmCommunityReplace { get; set; }

    /// <summary>
    /// Reports the outcome of a community action to the user.
    /// </summary>
    public Func<string, string, Task>? ShowCommunityOutcome { get; set; }

    /// <summary>
    /// Returns a completed task when no handler is set, so callers can always await it.
    /// </summary>
    private Task CommunityOutcomeAsync(string title, string message)
        => ShowCommunityOutcome?.Invoke(title, message) ?? Task.CompletedTask;

    /// <summary>
    /// What the Community menu offers for a selection: the actions plus an
    /// optional inline explanation (disabled-state reason).
    /// </summary>
    public record CommunityMenuModel(bool IsSupportedSource, string? SubmitDisabledReason)
    {
        /// <summary>
        /// Submit is allowed only when the source is supported and no disabled reason is given.
        /// </summary>
        public bool CanSubmit => IsSupportedSource && SubmitDisabledReason == null;
    }

    public CommunityMenuModel BuildCommunityMenu(MediaFile? file)
    {
        // Supported sources are BDMV, AUDIO_TS, and SACD that is neither a DSD folder nor network
        // SACD. The checks then run in order and the first failure sets the reason; for example, a
        // submit in flight shows "Submitting…" even when the disc has no saved tags.
        if (file == null || (!file.IsBDMV && !file.IsAudioTS && !(file.IsSACD && !file.IsDsdFolder && !file.IsNetworkSACD)))
            return new CommunityMenuModel(false, null);
        if (_communitySubmitInFlight)
            return new CommunityMenuModel(true, "Submitting…");
        if (!_communityCredentials.MayAttemptSubmission)
            return new CommunityMenuModel(true, "Submitting needs a licence or an active trial");
        if (!ChapterMetadataManager.Shared.HasSavedAlbumTags(file))
            return new CommunityMenuModel(true, "Save tags for this disc first");
        return new CommunityMenuModel(true, null);
    }

    [RelayCommand]
    private async Task GetCommunityTagsAsync(MediaFile? file)
    {
        if (file == null || IsCommunityBusy)
            return;

        var discID = ChapterMetadataManager.Shared.ResolveDiscID(file);
        if (!CommunityDiscId.IsSupported(discID))
        {
            AppendLog("Community tags: could not identify this disc.\n");
            await CommunityOutcomeAsync("Could not get community tags", "This disc could not be identified.");
            return;
        }

        CommunityActivity = "Looking up community tags…";
        CommunityFetchResult result;
        // The finally block clears the activity text even when FetchAsync throws; the exception
        // still propagates.
        try { result = await _communityService.FetchAsync(discID); }
        finally { CommunityActivity = null; }

        // An error wins over the document; a null document without an error means no entry exists
        // yet.
        if (result.Error != null)
        {
            AppendLog("Community tags: " + result.Error + "\n");
            await CommunityOutcomeAsync("Could not get community tags", result.Error);
            return;
        }
        if (result.Document == null)
        {
            AppendLog("Community tags: no community metadata for this disc yet.\n");
            await CommunityOutcomeAsync("No community tags for this disc yet", "Nobody has submitted tags for it. If you tag it yourself you can submit it, and the next person with this disc gets it instantly.");
            return;
        }

        await ApplyCommunityDocumentAsync(file, discID, result.Document);
    }

    /// <summary>
    /// Applies a community document to a source: pastes playlists to the
    /// source's chapter key sets, confirms count mismatches, and saves per set.
    /// </summary>
    private async Task ApplyCommunityDocumentAsync(MediaFile file, string discID, CommunityMetadataDocument document)
    {
        // The order of the key sets matters: each match at position i is applied to keySets[i],
        // and Match receives each set's chapter count in that order.
        var keySets = ChapterMetadataManager.Shared.ChapterKeySets(file);
        if (keySets.Count == 0)
        {
            AppendLog("Community tags: this source has no chapters to name.\n");
            await CommunityOutcomeAsync("Nothing matched this disc", "This source has no chapters to name, so there was nothing to apply.");
            return;
        }

        var matches = CommunityPlaylistMatcher.Match(
            keySets.Select(s => s.Keys.Count).ToList(), document.Playlists);

        // One prompt per paste: count the existing titles the pairings below
        // would cover.
        var displaced = CommunityPlaylistMatcher.CountDisplacedTitles(
            keySets.Select(s => s.Keys).ToList(), matches, document.Playlists,
            key => ChapterMetadataManager.Shared.StoredTitle(discID, key));
        // Asks once only when existing stored titles would be covered and the user has not chosen
        // to always replace. With no prompt handler, the choice is Cancel and nothing is applied;
        // ReplaceAndStopAsking saves the setting so later pastes skip the prompt.
        if (displaced > 0 && !SettingsManager.Instance.CommunityReplaceExistingTitles)
        {
            var choice = ConfirmCommunityReplace != null
                ? await ConfirmCommunityReplace(displaced)
                : CommunityReplaceChoice.Cancel;
            if (choice == CommunityReplaceChoice.Cancel)
            {
                AppendLog($"Community tags: cancelled — {file.Name} keeps its {displaced} existing title(s).\n");
                return;
            }
            if (choice == CommunityReplaceChoice.ReplaceAndStopAsking)
                SettingsManager.Instance.CommunityReplaceExistingTitles = true;
        }

        int appliedTitles = 0, appliedSets = 0;
        for (int i = 0; i < matches.Count; i++)
        {
            var keySet = keySets[i];
            // A match with no payload index leaves that key set unchanged.
            if (matches[i].PayloadIndex is not int payloadIndex)
            {
                AppendLog($"Community tags: left {keySet.Label} alone — the entry has no playlist for it.\n");
                continue;
            }
            var playlist = document.Playlists[payloadIndex];
            // A mismatch that needs confirmation is skipped when there is no handler or the user
            // declines.
            if (matches[i].NeedsConfirmation
                && (ConfirmCommunityMismatch == null
                    || !await ConfirmCommunityMismatch(file.Name, keySet.Label, keySet.Keys.Count, playlist.Titles.Count)))
            {
                AppendLog($"Community tags: skipped {keySet.Label} — chapter counts differ " +
                          $"({keySet.Keys.Count} here, {playlist.Titles.Count} in the entry).\n");
                continue;
            }
            try
            {
                // No artwork and no group context are passed here, unlike SaveTagsConfirmed;
                // artwork is fetched after the loop instead.
                var count = ChapterMetadataManager.Shared.SaveAlbumTagsConfirmed(
                    file, BuildAlbumForApply(document, playlist), null, keySet, null);
                // Keeps the largest per-set count rather than a sum. For example, sets saving 10
                // and 12 titles log "12 title(s) across 2 playlist(s)".
                appliedTitles = Math.Max(appliedTitles, count);
                appliedSets++;
            }
            catch (Exception ex)
            {
                // A failure in one set is logged, and the loop goes on to the remaining sets.
                AppendLog($"Community tags: could not apply {keySet.Label} — {ex.Message}\n");
            }
        }

        // When no set was saved, the display is still refreshed but no artwork is fetched.
        if (appliedSets == 0)
        {
            AppendLog("Community tags: nothing was applied.\n");
            RefreshFileMetadataDisplay(file);
            await CommunityOutcomeAsync("Nothing matched this disc", "Someone has submitted tags for this disc, but none of the lists match the chapters your copy reports, so nothing was applied.");
            return;
        }
        AppendLog($"Community tags: applied {appliedTitles} title(s) across {appliedSets} playlist(s) to {file.Name}" +
                  (displaced > 0 ? $", replacing {displaced} existing title(s)" : "") + ".\n");
        await FetchCommunityArtworkAsync(file, document);
        RefreshFileMetadataDisplay(file);
    }

    /// <summary>
    /// Tracks are numbered 1-based by position. An untransmittable title becomes empty but keeps
    /// its slot, so the track count always equals the playlist's title count.
    /// </summary>
    private static AlbumMetadata BuildAlbumForApply(CommunityMetadataDocument document, CommunityPlaylist playlist)
    {
        var tracks = new List<TrackMetadata>(playlist.Titles.Count);
        for (int i = 0; i < playlist.Titles.Count; i++)
        {
            var raw = playlist.Titles[i];
            tracks.Add(new TrackMetadata(i + 1,
                CommunityTitleRules.IsTransmittableTitle(raw) ? raw : string.Empty));
        }
        // A stored id must actually be a fetchable release identifier.
        var ca = document.Album;
        var reference = ca?.ReleaseReference;
        // The release id and source are kept only when they form a fetchable pair; otherwise Id is
        // empty and Source is default.
        var canRef = reference is { } r && CommunityTitleRules.IsFetchableReleaseId(r.Item1, r.Item2);
        return new AlbumMetadata
        {
            Id = canRef ? reference!.Value.Item1 : string.Empty,
            Source = canRef ? reference!.Value.Item2 : default,
            Artist = CommunityTitleRules.IsTransmittableTitle(ca?.Artist) ? ca!.Artist : string.Empty,
            Title = CommunityTitleRules.IsTransmittableTitle(ca?.Title) ? ca!.Title : string.Empty,
            ReleaseDate = CommunityTitleRules.IsTransmittableTitle(ca?.Year) ? ca!.Year : null,
            Tracks = tracks,
        };
    }

    [RelayCommand]
    private async Task SubmitCommunityTagsAsync(MediaFile? file)
    {
        // _communitySubmitInFlight also drives the "Submitting…" reason in BuildCommunityMenu.
        if (file == null || IsCommunityBusy || _communitySubmitInFlight)
            return;

        var discID = ChapterMetadataManager.Shared.ResolveDiscID(file);
        if (!CommunityDiscId.IsSupported(discID))
        {
            AppendLog("Community tags: could not identify this disc.\n");
            await CommunityOutcomeAsync(SubmitFailedTitle, "This disc could not be identified.");
            return;
        }

        // The notes about abandoned content are logged before the exclusion check, so they appear
        // even when nothing is sent.
        var (document, exclusion, abandoned) = BuildCommunityDocument(file, discID);
        foreach (var note in abandoned)
            AppendLog(note);
        if (exclusion != null)
        {
            AppendLog("Community tags: not submitted — " + exclusion + "\n");
            await CommunityOutcomeAsync(SubmitFailedTitle,
                char.ToUpperInvariant(exclusion[0]) + exclusion[1..]);
            return;
        }
        if (document.Playlists.Count == 0)
        {
            AppendLog("Community tags: nothing to submit — save real track titles for this disc first.\n");
            await CommunityOutcomeAsync(SubmitFailedTitle, "Save real track titles for this disc first.");
            return;
        }

        // The flag is set before the await and cleared in finally, so repeat submits return early
        // while this one runs, and the flag is reset even if SubmitAsync throws.
        _communitySubmitInFlight = true;
        CommunityActivity = "Submitting tags…";
        CommunitySubmitOutcome outcome;
        try { outcome = await _communityService.SubmitAsync(document, _communityCredentials); }
        finally
        {
            CommunityActivity = null;
            _communitySubmitInFlight = false;
        }

        // An outcome that matches none of these cases produces no log entry or message.
        switch (outcome)
        {
            case CommunitySubmitOutcome.Published:
                AppendLog($"Community tags: submitted {document.Playlists.Count} playlist(s) for {file.Name}.\n");
                await CommunityOutcomeAsync("Tags submitted", "Your titles are live. The next person with this disc gets them instantly.");
                break;
            case CommunitySubmitOutcome.Queued:
                AppendLog("Community tags: this disc is pinned, so your tags were sent for review rather than published.\n");
                await CommunityOutcomeAsync("Tags sent for review", "This disc is verified, so your version was not published straight away. It goes for review first.");
                break;
            case CommunitySubmitOutcome.Refused r:
                AppendLog($"Community tags: {r.Message}\n");
                await CommunityOutcomeAsync(SubmitFailedTitle, r.Message);
                break;
            case CommunitySubmitOutcome.Failed f:
                AppendLog($"Community tags: {f.Message}\n");
                await CommunityOutcomeAsync(SubmitFailedTitle, f.Message);
                break;
        }
    }
}
