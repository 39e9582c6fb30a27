/*
 * Starts and steps through playback of the chapters or tracks the user has selected, for each kind
 * of source the view model holds: audio CD, IsAudioTS or IsVideoTS discs, BDMV, SACD and files
 * with MkvChapters. Selections are kept per file either as numeric sets or as string keys of the
 * form "a:b". OrderChapterKeys sorts those keys numerically, and GetAllSelectedChaptersOrdered
 * turns them into one flat list of SelectedChapterInfo. Skip forward and back find the playing
 * chapter in that list, using the file, title, chapter and stream read from _playbackService, then
 * play its neighbour through PlayChapterInternalAsync. PlayNextChapterOfTitleAsync instead walks
 * the current title's own chapter table, whether or not chapters are selected, and opens the disc
 * menu at its end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Core;

namespace LosslessExtract.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Walks Files in order and starts the first file that has a playable selection. Within a file
    /// the checks run audio CD, IsAudioTS/IsVideoTS, BDMV, SACD, then MKV, and the first branch
    /// that reaches PlayChapterAsync returns. A key that fails to parse, or a chapter or stream
    /// that is not found, drops through to the next branch and then the next file. If no selection
    /// resolves, nothing plays.
    /// </summary>
    private async Task PlayFirstSelectedChapterAsync()
    {
        foreach (var file in Files)
        {
            // Audio CD playback: use first selected track
            if (file.IsAudioCD && file.SelectedTracks.Count > 0)
            {
                // Sorting numerically makes the lowest selected track play first. Audio CD passes
                // title 1, no stream, and zero start, duration and sectors.
                var firstTrack = file.SelectedTracks.OrderBy(t => t).First();
                await _playbackService.PlayChapterAsync(file, firstTrack, 1, null, 0, 0, 0, 0);
                return;
            }

            // Try to play from the first selected chapter
            if ((file.IsAudioTS || file.IsVideoTS) && file.SelectedChapters.Count > 0)
            {
                // Keys here are "titleNum:chapterNum". The numeric ordering puts "2:3" before
                // "10:1", which a plain string sort would reverse.
                var firstChapterKey = OrderChapterKeys(file.SelectedChapters).First();
                var parts = firstChapterKey.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[0], out int titleNum) && int.TryParse(parts[1], out int chapterNum))
                {
                    if (file.TitleChapters.TryGetValue(titleNum, out var chapters))
                    {
                        var chapter = chapters.FirstOrDefault(c => c.ChapterNumber == chapterNum);
                        // Falls back to the file's first stream when no stream carries this title
                        // number, so playback can still start.
                        var titleStream = file.AvailableStreams.FirstOrDefault(s => s.TitleNumber == titleNum)
                                          ?? file.AvailableStreams.FirstOrDefault();
                        if (chapter != null && titleStream != null)
                        {
                            await _playbackService.PlayChapterAsync(
                                file,
                                chapterNum,
                                titleNum,
                                titleStream,
                                chapter.StartTime,
                                chapter.Duration.TotalSeconds,
                                chapter.FirstSector,
                                chapter.LastSector);
                            return;
                        }
                    }
                }
            }

            // BD-ROM playback: use first selected chapter
            // Key format: "StreamIndex:ChapterNumber"
            if (file.IsBDMV && file.SelectedBdmvChapters.Count > 0)
            {
                // When this returns true, the whole method stops without trying later branches or
                // files.
                if (await BlockLibmmbdPlaybackAsync(file))
                    return;

                var firstKey = OrderChapterKeys(file.SelectedBdmvChapters).First();
                var keyParts = firstKey.Split(':');
                if (keyParts.Length == 2 &&
                    int.TryParse(keyParts[0], out int streamIdx) &&
                    int.TryParse(keyParts[1], out int chapterNum))
                {
                    var stream = file.AvailableStreams.FirstOrDefault(s => s.Index == streamIdx);
                    if (stream != null)
                    {
                        // A stream without TitleIndex maps to title 0.
                        // GetAllSelectedChaptersOrdered uses the same default, so both paths read
                        // the same chapter table.
                        var titleNum = stream.TitleIndex ?? 0;
                        if (file.BdmvChaptersByTitle.TryGetValue(titleNum, out var bdChapters))
                        {
                            var chapter = bdChapters.FirstOrDefault(c => c.ChapterNumber == chapterNum);
                            if (chapter != null)
                            {
                                await _playbackService.PlayChapterAsync(
                                    file, chapterNum, titleNum, stream,
                                    chapter.StartTime, chapter.Duration.TotalSeconds, 0, 0,
                                    chapter.ClipId, chapter.ClipPlaylistOffset, chapter.ClipDuration,
                                    chapter.ClipRef);
                                return;
                            }
                        }
                    }
                }
            }

            // SACD playback: use first selected track
            if (file.IsSACD && file.SelectedStreamIndices.Count > 0)
            {
                var firstStreamIndex = file.SelectedStreamIndices.OrderBy(i => i).First();
                var stream = file.AvailableStreams.FirstOrDefault(s => s.Index == firstStreamIndex);
                if (stream != null)
                {
                    // Without a TrackNumber, the track number is the stream index plus one, e.g.
                    // stream index 0 plays as track 1.
                    var trackNumber = stream.TrackNumber ?? firstStreamIndex + 1;
                    var duration = stream.Duration ?? 0;

                    await _playbackService.PlayChapterAsync(
                        file,
                        trackNumber,
                        1, // SACD always uses title 1
                        stream,
                        0, // Start from beginning of track
                        duration,
                        0,
                        0);
                    return;
                }
            }

            // MKV playback: use first selected chapter
            if (file.MkvChapters != null && file.SelectedMkvChapters.Count > 0)
            {
                var firstKey = OrderChapterKeys(file.SelectedMkvChapters).First();
                var keyParts = firstKey.Split(':');
                // Only the chapter part of the key is parsed, and the file's first stream is
                // always passed as the title stream.
                if (keyParts.Length == 2 && int.TryParse(keyParts[1], out int chapterNum))
                {
                    var chapter = file.MkvChapters.FirstOrDefault(c => c.ChapterNumber == chapterNum);
                    var titleStream = file.AvailableStreams.FirstOrDefault();
                    if (chapter != null && titleStream != null)
                    {
                        await _playbackService.PlayChapterAsync(
                            file,
                            chapterNum,
                            1, // MKV always uses title 1
                            titleStream,
                            chapter.StartTime,
                            chapter.Duration.TotalSeconds);
                        return;
                    }
                }
            }
        }
    }

    [RelayCommand]
    public async Task SkipBackwardAsync()
    {
        // More than 3 seconds into the chapter, back restarts it at position 0. Within the first 3
        // seconds, it moves to the previous selected chapter instead.
        if (_playbackService.CurrentPosition > 3) // If more than 3 seconds in, restart chapter
        {
            _playbackService.SeekTo(0);
        }
        else
        {
            await PlayPreviousSelectedChapterAsync();
        }
    }

    [RelayCommand]
    public async Task SkipForwardAsync()
    {
        await PlayNextSelectedChapterAsync();
    }

    /// <summary>
    /// Moves to the selected chapter after the current one in GetAllSelectedChaptersOrdered order,
    /// which can cross titles. Does nothing if nothing is playing, if the playing chapter is not in
    /// the selected list, or if it is the last entry.
    /// </summary>
    private async Task PlayNextSelectedChapterAsync()
    {
        var file = _playbackService.CurrentFile;
        var currentChapter = _playbackService.CurrentChapterIndex;
        var currentTitle = _playbackService.CurrentTitleNumber;
        var currentStreamIndex = _playbackService.CurrentStreamInfo?.Index;

        if (file == null || currentChapter == null) return;

        // Build ordered list of selected chapters
        var selectedChapters = GetAllSelectedChaptersOrdered(file);
        // A null StreamIndex (audio CD and IsAudioTS/IsVideoTS entries) matches any stream, so
        // those entries are found by title and chapter alone. SACD, BDMV and MKV entries must also
        // equal the playing stream's Index.
        var currentIndex = selectedChapters.FindIndex(c =>
            c.ChapterIndex == currentChapter &&
            c.TitleNumber == currentTitle &&
            (c.StreamIndex == null || c.StreamIndex == currentStreamIndex)
        );

        // At the last entry the skip is ignored; there is no wrap-around to the first.
        if (currentIndex >= 0 && currentIndex < selectedChapters.Count - 1)
        {
            var next = selectedChapters[currentIndex + 1];
            await PlayChapterInternalAsync(file, next);
        }
    }

    /// <summary>Skip to next chapter within the current title only (no cross-title).</summary>
    private async Task PlayNextChapterOfTitleAsync()
    {
        var file = _playbackService.CurrentFile;
        if (file == null) return;

        // BD-ROM: skip within current title only (no cross-title on menu commands)
        if (file.IsBDMV)
        {
            var stream = _playbackService.CurrentStreamInfo;
            // Needs both a TitleIndex on the current stream and a current chapter. If either is
            // missing, control falls through to the title-number path below.
            if (stream?.TitleIndex is int titleNum && _playbackService.CurrentChapterIndex is int bdChapter)
            {
                // Takes the smallest chapter number above the current one, so gaps in numbering
                // are stepped over. It is null when the title has no chapter table.
                var nextChapter = file.BdmvChaptersByTitle.TryGetValue(titleNum, out var bdCh)
                    ? bdCh.Where(c => c.ChapterNumber > bdChapter).OrderBy(c => c.ChapterNumber).FirstOrDefault()
                    : null;
                // When no later chapter exists, the disc menu is shown only if HasOpenableDiscMenu
                // allows it; otherwise playback is left unchanged.
                if (nextChapter?.ChapterNumber is int nextNum)
                    await _playbackService.PlayChapterAsync(file, nextNum, titleNum, stream,
                        nextChapter.StartTime, nextChapter.Duration.TotalSeconds, 0, 0,
                        nextChapter.ClipId, nextChapter.ClipPlaylistOffset, nextChapter.ClipDuration,
                        nextChapter.ClipRef, naturalEnd: true);
                else if (PlaybackService.HasOpenableDiscMenu(file))
                    _playbackService.ShowDiscMenu(file);
                return;
            }
        }

        // DVD: skip within current title only (no cross-title on menu commands)
        if (_playbackService.CurrentTitleNumber is not int titleNum2 || _playbackService.CurrentChapterIndex is not int chapter) return;
        var titleStream = _playbackService.CurrentStreamInfo;
        if (titleStream is null) return;
        // Titles are looked up in TitleChapters, so a source with no entry for the current title
        // has no next chapter here.
        if (!file.TitleChapters.TryGetValue(titleNum2, out var chapters)) return;

        // Uses the same next-higher-chapter rule as the BDMV branch, with the chapter's sector
        // range passed along.
        var next = chapters.Where(c => c.ChapterNumber > chapter).OrderBy(c => c.ChapterNumber).FirstOrDefault();
        if (next?.ChapterNumber is int nextChapterNum)
            await _playbackService.PlayChapterAsync(file, nextChapterNum, titleNum2, titleStream,
                next.StartTime, next.Duration.TotalSeconds, next.FirstSector, next.LastSector, naturalEnd: true);
        else if (PlaybackService.HasOpenableDiscMenu(file))
            _playbackService.ShowDiscMenu(file);
    }


    /// <summary>
    /// Mirrors PlayNextSelectedChapterAsync. The test currentIndex &gt; 0 also rejects -1, so a
    /// playing chapter that is not selected leads nowhere, and the first entry does not wrap.
    /// </summary>
    private async Task PlayPreviousSelectedChapterAsync()
    {
        var file = _playbackService.CurrentFile;
        var currentChapter = _playbackService.CurrentChapterIndex;
        var currentTitle = _playbackService.CurrentTitleNumber;
        var currentStreamIndex = _playbackService.CurrentStreamInfo?.Index;

        if (file == null || currentChapter == null) return;

        // Build ordered list of selected chapters
        var selectedChapters = GetAllSelectedChaptersOrdered(file);
        var currentIndex = selectedChapters.FindIndex(c =>
            c.ChapterIndex == currentChapter &&
            c.TitleNumber == currentTitle &&
            (c.StreamIndex == null || c.StreamIndex == currentStreamIndex)
        );

        if (currentIndex > 0)
        {
            var prev = selectedChapters[currentIndex - 1];
            await PlayChapterInternalAsync(file, prev);
        }
    }

    /// <summary>
    /// Sorts chapter dictionary keys ("streamIdx:chapterNum" for BD, "titleNum:chapterNum" for DVD)
    /// numerically by both components rather than lexicographically.
    /// </summary>
    private static IOrderedEnumerable<string> OrderChapterKeys(IEnumerable<string> keys)
        => keys.OrderBy(k =>
        {
            // Packs both numbers into one long: the first in the high 32 bits, the second as uint
            // in the low 32. For example, "1:5" becomes (1 << 32) | 5, which sorts before "2:0" at
            // 2 << 32. Malformed keys get long.MaxValue, so they sort last in their original
            // relative order, because OrderBy is stable.
            var parts = k.Split(':');
            return parts.Length == 2 && int.TryParse(parts[0], out int a) && int.TryParse(parts[1], out int b)
                ? ((long)a << 32 | (uint)b)
                : long.MaxValue;
        });

    /// <summary>
    /// Builds the ordered list that skip forward and back navigate. Only one source kind is used
    /// per file, tested as audio CD, IsAudioTS/IsVideoTS, SACD, BDMV, then MKV; BDMV and SACD come
    /// in the reverse order from PlayFirstSelectedChapterAsync. Keys whose chapter or title cannot
    /// be found are left out, so skipping passes over them. The list is empty when nothing
    /// resolves.
    /// </summary>
    private List<SelectedChapterInfo> GetAllSelectedChaptersOrdered(MediaFile file)
    {
        var result = new List<SelectedChapterInfo>();

        if (file.IsAudioCD)
        {
            foreach (var trackNum in file.SelectedTracks.OrderBy(t => t))
            {
                // Entries carry title 1 and no StreamIndex, matching the title number audio CD
                // playback is started with.
                result.Add(new SelectedChapterInfo
                {
                    TitleNumber = 1,
                    ChapterIndex = trackNum,
                    StartTime = 0,
                    Duration = 0
                });
            }
        }
        else if (file.IsAudioTS || file.IsVideoTS)
        {
            // Each key resolves through TitleChapters exactly as in PlayFirstSelectedChapterAsync,
            // so the chapter first played is also found in this list.
            foreach (var key in OrderChapterKeys(file.SelectedChapters))
            {
                var parts = key.Split(':');
                if (parts.Length == 2 &&
                    int.TryParse(parts[0], out int titleNum) &&
                    int.TryParse(parts[1], out int chapterNum))
                {
                    if (file.TitleChapters.TryGetValue(titleNum, out var chapters))
                    {
                        var chapter = chapters.FirstOrDefault(c => c.ChapterNumber == chapterNum);
                        if (chapter != null)
                        {
                            result.Add(new SelectedChapterInfo
                            {
                                TitleNumber = titleNum,
                                ChapterIndex = chapterNum,
                                StartTime = chapter.StartTime,
                                Duration = chapter.Duration.TotalSeconds,
                                FirstSector = chapter.FirstSector,
                                LastSector = chapter.LastSector
                            });
                        }
                    }
                }
            }
        }
        else if (file.IsSACD)
        {
            // SACD: use track numbers from AvailableStreams
            foreach (var streamIndex in file.SelectedStreamIndices.OrderBy(i => i))
            {
                // Streams not present in AvailableStreams are skipped, which shortens the
                // navigable list without reporting anything.
                var stream = file.AvailableStreams.FirstOrDefault(s => s.Index == streamIndex);
                if (stream != null)
                {
                    // Uses the same track-number fallback as PlayFirstSelectedChapterAsync, so the
                    // chapter index stored here equals the one the playing track was started with.
                    var trackNumber = stream.TrackNumber ?? streamIndex + 1;
                    result.Add(new SelectedChapterInfo
                    {
                        TitleNumber = 1, // SACD doesn't have titles like DVD
                        ChapterIndex = trackNumber,
                        StartTime = 0,
                        Duration = stream.Duration ?? 0,
                        StreamIndex = streamIndex
                    });
                }
            }
        }
        else if (file.IsBDMV)
        {
            foreach (var key in OrderChapterKeys(file.SelectedBdmvChapters))
            {
                var parts = key.Split(':');
                if (parts.Length == 2 &&
                    int.TryParse(parts[0], out int streamIdx) &&
                    int.TryParse(parts[1], out int chapterNum))
                {
                    // An unknown stream index, or a stream without TitleIndex, resolves to title
                    // 0, as when starting playback.
                    var titleNum = file.AvailableStreams.FirstOrDefault(s => s.Index == streamIdx)?.TitleIndex ?? 0;
                    if (file.BdmvChaptersByTitle.TryGetValue(titleNum, out var bdChapters))
                    {
                        var chapter = bdChapters.FirstOrDefault(c => c.ChapterNumber == chapterNum);
                        if (chapter != null)
                        {
                            result.Add(new SelectedChapterInfo
                            {
                                TitleNumber = titleNum,
                                ChapterIndex = chapterNum,
                                StartTime = chapter.StartTime,
                                Duration = chapter.Duration.TotalSeconds,
                                ClipId = chapter.ClipId,
                                ClipRef = chapter.ClipRef,
                                ClipPlaylistOffset = chapter.ClipPlaylistOffset,
                                ClipDuration = chapter.ClipDuration,
                                StreamIndex = streamIdx
                            });
                        }
                    }
                }
            }
        }
        else if (file.MkvChapters != null)
        {
            // Here both parts of the MKV key must parse. The first part is stored as StreamIndex,
            // so the skip lookup compares it with the playing stream's Index.
            foreach (var key in OrderChapterKeys(file.SelectedMkvChapters))
            {
                var parts = key.Split(':');
                if (parts.Length == 2 &&
                    int.TryParse(parts[0], out int streamIndex) &&
                    int.TryParse(parts[1], out int chapterNum))
                {
                    // MKV chapters are matched only by ChapterNumber across the single MkvChapters
                    // list, since MKV entries always use title 1.
                    var chapter = file.MkvChapters.FirstOrDefault(c => c.ChapterNumber == chapterNum);
                    if (chapter != null)
                    {
                        result.Add(new SelectedChapterInfo
                        {
                            TitleNumber = 1, // MKV doesn't have titles like DVD
                            ChapterIndex = chapterNum,
                            StartTime = chapter.StartTime,
                            Duration = chapter.Duration.TotalSeconds,
                            StreamIndex = streamIndex
                        });
                    }
                }
            }
        }

        return result;
    }
}
