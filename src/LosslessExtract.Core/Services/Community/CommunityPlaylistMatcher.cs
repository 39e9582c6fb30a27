namespace LosslessExtract.Core.Services.Community;

/// <summary>
/// Pairs a source's chapter key sets with an entry's playlists. An equal chapter count pairs outright
/// (key sets of one disc that cover the same tracks may share a playlist); a set left over takes the
/// closest unused playlist, which the user must confirm.
/// </summary>
public static class CommunityPlaylistMatcher
{
    public sealed record PlaylistMatch(int? PayloadIndex, bool NeedsConfirmation);

    public static List<PlaylistMatch> Match(IReadOnlyList<int> chapterCounts, IReadOnlyList<CommunityPlaylist> playlists)
    {
        // A playlist whose titles disagree with its own count is malformed and never matched.
        var usable = Enumerable.Range(0, playlists.Count)
            .Where(i => playlists[i].Titles.Count > 0 && playlists[i].Titles.Count == playlists[i].ChapterCount).ToList();
        var used = new HashSet<int>();
        var matches = new PlaylistMatch?[chapterCounts.Count];

        for (int s = 0; s < chapterCounts.Count; s++)
        {
            var equal = usable.Where(i => playlists[i].ChapterCount == chapterCounts[s]).ToList();
            if (equal.Count == 0) continue;
            // An unused equal playlist first, so two 12-chapter sets take two 12-title playlists in order.
            var pick = equal.FirstOrDefault(i => !used.Contains(i), equal[0]);
            used.Add(pick);
            matches[s] = new PlaylistMatch(pick, false);
        }
        for (int s = 0; s < chapterCounts.Count; s++)
        {
            if (matches[s] != null) continue;
            var closest = usable.Where(i => !used.Contains(i))
                .OrderBy(i => Math.Abs(playlists[i].ChapterCount - chapterCounts[s])).ThenBy(i => i)
                .Select(i => (int?)i).FirstOrDefault();
            if (closest is int c) used.Add(c);
            matches[s] = new PlaylistMatch(closest, closest != null);
        }
        return matches.Select(m => m!).ToList();
    }

    /// <summary>
    /// Existing titles the pairings would overwrite: keys that hold a stored title and would get a
    /// different one. Each key counts once even when two sets share it.
    /// </summary>
    public static int CountDisplacedTitles(IReadOnlyList<IReadOnlyList<string>> keySets, IReadOnlyList<PlaylistMatch> matches,
                                           IReadOnlyList<CommunityPlaylist> playlists, Func<string, string?> storedTitle)
    {
        var displaced = new HashSet<string>();
        for (int s = 0; s < keySets.Count && s < matches.Count; s++)
        {
            if (matches[s].PayloadIndex is not int p) continue;
            var titles = playlists[p].Titles;
            for (int i = 0; i < keySets[s].Count && i < titles.Count; i++)
            {
                var incoming = titles[i];
                // An untransmittable title arrives as an empty slot, not as a replacement title.
                if (!CommunityTitleRules.IsTransmittableTitle(incoming)) continue;
                var existing = storedTitle(keySets[s][i]);
                if (!string.IsNullOrWhiteSpace(existing) && !string.Equals(existing.Trim(), incoming.Trim(), StringComparison.Ordinal))
                    displaced.Add(keySets[s][i]);
            }
        }
        return displaced.Count;
    }
}
