using System.Collections.Concurrent;
using System.Text.Json;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Shared;

namespace LosslessExtract.Core.Services.Metadata;

/// <summary>
/// The user's metadata per disc: chapter/track titles, album fields, artwork, the release it was matched to,
/// cue-time overrides and added cue tracks, CD facts, and the mono/upsampled verdict caches. Everything is keyed
/// by disc ID (DiscIDGenerator for a path, the TOC disc ID for a CD), so it follows the disc, not the drive.
/// Kept as metadata.json (and artwork/&lt;discId&gt;.jpg|png) in the local application-data folder.
///
/// Title keys: "track_{n}" (CD and SACD tracks), "title_{t}_chapter_{c}" (DVD titles, Blu-ray title indices),
/// "chapter_{i}" (MKV chapters, 0-based).
/// </summary>
public partial class ChapterMetadataManager
{
    private static readonly Lazy<ChapterMetadataManager> _shared = new(() => new ChapterMetadataManager(SettingsManager.AppDataFolder));
    public static ChapterMetadataManager Shared => _shared.Value;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _storePath;
    private readonly string _artworkFolder;
    private readonly object _lock = new();
    private readonly Dictionary<string, DiscRecord> _discs;
    // Path → disc ID, invalidated when the path's write time changes (another disc in the drive).
    private readonly ConcurrentDictionary<string, string> _discIdCache = new();

    /// <summary>When titles were last changed in bulk (identification, paste); views compare it to refresh.</summary>
    public DateTime LastUpdateTimestamp { get; set; }

    public ChapterMetadataManager(string folder)
    {
        _storePath = Path.Combine(folder, "metadata.json");
        _artworkFolder = Path.Combine(folder, "artwork");
        _discs = Load(_storePath);
    }

    /// <summary>Everything stored for one disc.</summary>
    private sealed class DiscRecord
    {
        public string? SourcePath { get; set; }
        public Dictionary<string, string> Titles { get; set; } = new();
        public AlbumFields Album { get; set; } = new();
        /// <summary>Album fields of groups (SACD area, DVD title...) whose fields are their own.</summary>
        public Dictionary<string, AlbumFields> Groups { get; set; } = new();
        public HashSet<string> OwnGroups { get; set; } = new();
        public string? ReleaseId { get; set; }
        public TagSource ReleaseSource { get; set; }
        public Dictionary<string, double> CueTimes { get; set; } = new();
        public Dictionary<string, List<UserCueTrack>> UserCueTracks { get; set; } = new();
        public HashSet<string> CueSheetImported { get; set; } = new();
        public bool? CdIsHDCD { get; set; }
        public Dictionary<string, bool> Mono { get; set; } = new();
        // Kept as raw JSON: a verdict written by another version that no longer reads is dropped on its
        // own instead of making the whole store unreadable.
        public Dictionary<string, JsonElement> Upsampled { get; set; } = new();
    }

    private sealed class AlbumFields
    {
        public string? Artist { get; set; }
        public string? Title { get; set; }
        public string? Year { get; set; }
        public string? AlbumArtist { get; set; }
        public string? Genre { get; set; }
        public bool IsEmpty => string.IsNullOrEmpty(Artist) && string.IsNullOrEmpty(Title) && string.IsNullOrEmpty(Year)
            && string.IsNullOrEmpty(AlbumArtist) && string.IsNullOrEmpty(Genre);
    }

    private static Dictionary<string, DiscRecord> Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, DiscRecord>>(File.ReadAllText(path), JsonOptions) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable store is set aside rather than overwritten, so the user's titles can be recovered.
            try { File.Move(path, path + ".damaged", overwrite: true); } catch (IOException) { }
        }
        return new();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_storePath)!);
        var temp = _storePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_discs, JsonOptions));
        File.Move(temp, _storePath, overwrite: true);
    }

    private T Read<T>(string? discId, Func<DiscRecord, T> read, T fallback)
    {
        if (string.IsNullOrEmpty(discId)) return fallback;
        lock (_lock)
            return _discs.TryGetValue(discId, out var record) ? read(record) : fallback;
    }

    private void Write(string? discId, Action<DiscRecord> write, string? sourcePath = null)
    {
        if (string.IsNullOrEmpty(discId)) return;
        lock (_lock)
        {
            if (!_discs.TryGetValue(discId, out var record))
                _discs[discId] = record = new DiscRecord();
            if (!string.IsNullOrEmpty(sourcePath)) record.SourcePath = sourcePath;
            write(record);
            Save();
        }
    }

    /// <summary>The disc ID of a path, cached while the path is unchanged.</summary>
    private string? IdOf(string? path, bool isSACD)
    {
        if (string.IsNullOrEmpty(path)) return null;
        var stamp = Directory.Exists(path) ? Directory.GetLastWriteTimeUtc(path).Ticks
            : File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0;
        var id = _discIdCache.GetOrAdd($"{path}|{isSACD}|{stamp}", _ => DiscIDGenerator.GenerateDiscID(path, isSACD));
        return id.Length == 0 ? null : id;
    }

    /// <summary>The ID everything of this source is stored under: the CD's TOC ID, else its content ID.</summary>
    public string? ResolveDiscID(MediaFile file)
    {
        if (file.IsAudioCD) return string.IsNullOrEmpty(file.CdDiscID) ? null : file.CdDiscID;
        if (!string.IsNullOrEmpty(file.DiscID)) return file.DiscID;
        return IdOf(!string.IsNullOrEmpty(file.MountPoint) ? file.MountPoint : file.FilePath, file.IsSACD || file.IsNetworkSACD);
    }

    #region Titles

    internal static string TrackKey(int track) => $"track_{track}";
    internal static string TitleChapterKey(int title, int chapter) => $"title_{title}_chapter_{chapter}";
    internal static string ChapterKey(int index) => $"chapter_{index}";

    public string? StoredTitle(string? discId, string key) =>
        Read(discId, r => r.Titles.TryGetValue(key, out var t) ? t : null, null);

    private static string Pick(string? stored, string? own, string fallback) =>
        !string.IsNullOrWhiteSpace(stored) ? stored! : !string.IsNullOrWhiteSpace(own) ? own! : fallback;

    /// <summary>The name a row of a loaded source shows: the stored title, else the disc's own, else the fallback.</summary>
    internal string DisplayTitleFor(MediaFile file, string key, string? own, string fallback) =>
        Pick(StoredTitle(ResolveDiscID(file), key), own, fallback);

    // A Blu-ray or MKV chapter belongs to its title, which every audio stream of that title shares, so the
    // stream key the callers pass does not narrow where a title is stored.

    /// <summary>DVD title chapter, or Blu-ray title index and chapter number.</summary>
    public string GetDisplayTitle(string path, int titleNumber, int chapterNumber, string? chapterTitle, string? streamKey = null) =>
        Pick(StoredTitle(IdOf(path, false), TitleChapterKey(titleNumber, chapterNumber)), chapterTitle, $"Chapter {chapterNumber}");

    /// <summary>MKV (or other single-title) chapter by 0-based index.</summary>
    public string GetDisplayTitle(string path, int index, string? chapterTitle, bool isSACD, string? streamKey = null) =>
        Pick(StoredTitle(IdOf(path, isSACD), ChapterKey(index)), chapterTitle, $"Chapter {index + 1}");

    public string GetDisplayTitleForTrack(string path, int trackNumber, string? title, bool isSACD) =>
        Pick(StoredTitle(IdOf(path, isSACD), TrackKey(trackNumber)), title, $"Track {trackNumber:D2}");

    public string GetDisplayTitleWithDiscID(string discId, int trackNumber, string fallback) =>
        Pick(StoredTitle(discId, TrackKey(trackNumber)), null, fallback);

    /// <summary>Stores a title; a blank one removes it, so the disc's own name shows again.</summary>
    public void SetUserTitleWithDiscID(string title, string discId, string key, string? sourcePath, string? streamKey)
    {
        Write(discId, r =>
        {
            if (string.IsNullOrWhiteSpace(title)) r.Titles.Remove(key);
            else r.Titles[key] = title.Trim();
        }, sourcePath);
    }

    public void SetUserTitleWithDiscID(string title, string discId, int trackNumber) =>
        SetUserTitleWithDiscID(title, discId, TrackKey(trackNumber), null, null);

    /// <summary>Blu-ray: title index and chapter number.</summary>
    public void SetUserTitle(string title, string path, int titleIndex, int chapterNumber, string? streamKey) =>
        SetUserTitleWithDiscID(title, IdOf(path, false) ?? "", TitleChapterKey(titleIndex, chapterNumber), path, streamKey);

    /// <summary>MKV: 0-based chapter index.</summary>
    public void SetUserTitle(string title, string path, int chapterIndex, bool isSACD, string? streamKey) =>
        SetUserTitleWithDiscID(title, IdOf(path, isSACD) ?? "", ChapterKey(chapterIndex), path, streamKey);

    /// <summary>DVD: title number and chapter number.</summary>
    public void SetUserTitle(string title, string path, int titleNumber, int chapterNumber) =>
        SetUserTitleWithDiscID(title, IdOf(path, false) ?? "", TitleChapterKey(titleNumber, chapterNumber), path, null);

    public void SetUserTitleForTrack(string title, string path, int trackNumber, bool isSACD) =>
        SetUserTitleWithDiscID(title, IdOf(path, isSACD) ?? "", TrackKey(trackNumber), path, null);

    #endregion

    #region Album fields

    // Group fields apply only while the group is marked as having its own; otherwise the disc's fields do.
    private AlbumFields? FieldsFor(DiscRecord r, string? groupContext) =>
        groupContext != null && r.OwnGroups.Contains(groupContext) && r.Groups.TryGetValue(groupContext, out var g) ? g : r.Album;

    private string? AlbumField(string? discId, string? groupContext, Func<AlbumFields, string?> field) =>
        Read(discId, r => FieldsFor(r, groupContext) is { } f ? field(f) : null, null) is { Length: > 0 } v ? v : null;

    public string? GetAlbumArtistWithDiscID(string discId) => AlbumField(discId, null, f => f.Artist);
    public string? GetAlbumTitleWithDiscID(string discId) => AlbumField(discId, null, f => f.Title);
    public string? GetAlbumYearWithDiscID(string discId) => AlbumField(discId, null, f => f.Year);
    public string? GetAlbumArtistTagWithDiscID(string discId) => AlbumField(discId, null, f => f.AlbumArtist);
    public string? GetAlbumGenreWithDiscID(string discId) => AlbumField(discId, null, f => f.Genre);

    public string? GetAlbumArtist(string path, bool isSACD, string? groupContext) => AlbumField(IdOf(path, isSACD), groupContext, f => f.Artist);
    public string? GetAlbumTitle(string path, bool isSACD, string? groupContext) => AlbumField(IdOf(path, isSACD), groupContext, f => f.Title);
    public string? GetAlbumYear(string path, bool isSACD, string? groupContext) => AlbumField(IdOf(path, isSACD), groupContext, f => f.Year);
    public string? GetAlbumArtistTag(string path, bool isSACD, string? groupContext) => AlbumField(IdOf(path, isSACD), groupContext, f => f.AlbumArtist);
    public string? GetAlbumGenre(string path, bool isSACD, string? groupContext) => AlbumField(IdOf(path, isSACD), groupContext, f => f.Genre);
    public string? GetAlbumArtist(MediaFile file, string? groupContext) => AlbumField(ResolveDiscID(file), groupContext, f => f.Artist);

    public void SetAlbumArtistWithDiscID(string artist, string discId) => Write(discId, r => r.Album.Artist = artist.Trim());
    public void SetAlbumTitleWithDiscID(string title, string discId) => Write(discId, r => r.Album.Title = title.Trim());

    /// <summary>Genre read from the disc; a genre the user already has stays.</summary>
    public void SetAlbumGenreIfEmptyWithDiscID(string genre, string discId) =>
        Write(discId, r => { if (string.IsNullOrEmpty(r.Album.Genre)) r.Album.Genre = genre; });

    /// <summary>Whether a group (e.g. an SACD area holding another album) keeps album fields of its own.</summary>
    public bool AlbumFieldsAreOwn(MediaFile file, string? context) =>
        context != null && Read(ResolveDiscID(file), r => r.OwnGroups.Contains(context), false);

    public void SetAlbumFieldsOwn(bool own, MediaFile file, string? context)
    {
        if (context == null) return;
        Write(ResolveDiscID(file), r =>
        {
            if (own) r.OwnGroups.Add(context);
            else r.OwnGroups.Remove(context);
        });
    }

    public bool HasSavedAlbumTags(MediaFile file) =>
        Read(ResolveDiscID(file), r => !r.Album.IsEmpty || r.Titles.Count > 0 || r.Groups.Values.Any(g => !g.IsEmpty), false);

    /// <summary>
    /// Saves a release to a source: album fields (to the group when it has its own), then track titles to the
    /// key set's keys in order, then artwork. Returns how many titles were written.
    /// </summary>
    /// <exception cref="ArgumentException">The artwork is not a JPEG or PNG image.</exception>
    /// <exception cref="InvalidOperationException">The source has no disc ID to save under.</exception>
    public int SaveAlbumTagsConfirmed(MediaFile file, AlbumMetadata album, byte[]? artwork, ChapterKeySet keySet, string? groupContext)
    {
        if (artwork != null && XMLMetadataManager.DetectImageExtension(artwork) == null)
            throw new ArgumentException("Artwork must be a JPEG or PNG image.", nameof(artwork));
        var discId = ResolveDiscID(file) ?? throw new InvalidOperationException("This source has no disc ID.");
        var written = 0;
        Write(discId, r =>
        {
            var fields = r.Album;
            if (groupContext != null && r.OwnGroups.Contains(groupContext))
            {
                if (!r.Groups.TryGetValue(groupContext, out fields))
                    r.Groups[groupContext] = fields = new AlbumFields();
            }
            if (!string.IsNullOrWhiteSpace(album.Artist)) fields.Artist = album.Artist;
            if (!string.IsNullOrWhiteSpace(album.Title)) fields.Title = album.Title;
            if (!string.IsNullOrWhiteSpace(album.ReleaseDate)) fields.Year = album.ReleaseDate!.Length >= 4 ? album.ReleaseDate[..4] : album.ReleaseDate;
            if (!string.IsNullOrWhiteSpace(album.AlbumArtist)) fields.AlbumArtist = album.AlbumArtist;
            if (!string.IsNullOrWhiteSpace(album.Genre)) fields.Genre = album.Genre;
            for (var i = 0; i < keySet.Keys.Count; i++)
            {
                // Tracks are matched by position; an empty title leaves that chapter's name alone.
                var track = album.Tracks.FirstOrDefault(t => t.Position == i + 1);
                if (string.IsNullOrWhiteSpace(track?.Title)) continue;
                r.Titles[keySet.Keys[i]] = track.Title!.Trim();
                written++;
            }
            if (!string.IsNullOrEmpty(album.Id))
            {
                r.ReleaseId = album.Id;
                r.ReleaseSource = album.Source;
            }
        }, file.FilePath);
        if (artwork != null) SaveArtworkUnder(discId, artwork);
        LastUpdateTimestamp = DateTime.Now;
        return written;
    }

    #endregion

    #region Key sets

    public sealed class ChapterGroup
    {
        public ChapterGroup(ChapterKeySet keySet, IReadOnlyList<string> displayTitles)
        {
            KeySet = keySet;
            DisplayTitles = displayTitles;
        }

        public ChapterKeySet KeySet { get; }
        public IReadOnlyList<string> DisplayTitles { get; }
    }

    /// <summary>The title groups of a source, each with its keys in play order.</summary>
    public List<ChapterKeySet> ChapterKeySets(MediaFile file) => ChapterGroups(file).Select(g => g.KeySet).ToList();

    /// <summary>The title groups of a source with the names each key shows now.</summary>
    public List<ChapterGroup> ChapterGroups(MediaFile file)
    {
        var discId = ResolveDiscID(file);
        var groups = new List<ChapterGroup>();
        void Add(string label, string? context, IEnumerable<(string key, string fallback)> rows)
        {
            var list = rows.ToList();
            if (list.Count == 0) return;
            groups.Add(new ChapterGroup(new ChapterKeySet(label, list.Select(r => r.key).ToList(), context),
                list.Select(r => Pick(StoredTitle(discId, r.key), null, r.fallback)).ToList()));
        }

        // Chapters are numbered from 1 where the source does not number them; an untitled one is "Chapter n".
        IEnumerable<(string, string)> Chapters(IEnumerable<ChapterInfo> chapters, Func<int, string> key) => chapters.Select(c =>
        {
            var n = c.ChapterNumber ?? c.Index + 1;
            return (key(n), Pick(null, c.Title, $"Chapter {n}"));
        });

        if (file.IsAudioCD)
        {
            Add("Tracks", null, file.CdTracks.Where(t => t.TrackNumber > 0).OrderBy(t => t.TrackNumber)
                .Select(t => (TrackKey(t.TrackNumber), t.DisplayTitle)));
        }
        else if (file.IsSACD)
        {
            foreach (var area in file.AvailableStreams.GroupBy(s => s.Area ?? "2CH").OrderBy(g => g.Key == "2CH" ? 0 : 1))
            {
                Add(area.Key == "2CH" ? "Stereo area" : "Multichannel area", $"area_{area.Key}",
                    area.OrderBy(s => s.TrackNumber ?? s.Index).Select(s =>
                    {
                        var n = s.TrackNumber ?? s.Index;
                        return (TrackKey(n), Pick(null, s.Title, $"Track {n:D2}"));
                    }));
            }
        }
        else if (file.IsAudioTS || file.IsVideoTS)
        {
            foreach (var (title, chapters) in file.TitleChapters.OrderBy(t => t.Key))
            {
                Add($"Title {title}", $"title_{title}", Chapters(chapters, n => TitleChapterKey(title, n)));
            }
        }
        else if (file.IsBDMV)
        {
            var titles = file.AvailableStreams.Where(s => s.TitleIndex.HasValue).Select(s => s.TitleIndex!.Value).Distinct().OrderBy(t => t);
            foreach (var title in titles)
            {
                if (!file.BdmvChaptersByTitle.TryGetValue(title, out var chapters)) continue;
                Add($"Playlist {title}", $"title_{title}", Chapters(chapters, n => TitleChapterKey(title, n)));
            }
        }
        else if (file.MkvChapters is { Count: > 0 } mkv)
        {
            Add("Chapters", "default", Chapters(mkv, n => ChapterKey(n - 1)));
        }
        return groups;
    }

    #endregion

    #region Artwork and release

    /// <exception cref="ArgumentException">Not a JPEG or PNG image.</exception>
    public void SaveArtwork(byte[] artwork, MediaFile file)
    {
        if (XMLMetadataManager.DetectImageExtension(artwork) == null)
            throw new ArgumentException("Artwork must be a JPEG or PNG image.", nameof(artwork));
        if (ResolveDiscID(file) is { } discId)
            SaveArtworkUnder(discId, artwork);
    }

    private void SaveArtworkUnder(string discId, byte[] artwork)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(_artworkFolder);
            foreach (var old in ArtworkFiles(discId)) File.Delete(old);
            File.WriteAllBytes(Path.Combine(_artworkFolder, discId + XMLMetadataManager.DetectImageExtension(artwork)), artwork);
        }
    }

    private IEnumerable<string> ArtworkFiles(string discId) =>
        new[] { ".jpg", ".png" }.Select(ext => Path.Combine(_artworkFolder, discId + ext)).Where(File.Exists).ToList();

    public byte[]? GetArtwork(MediaFile file)
    {
        if (ResolveDiscID(file) is not { } discId) return null;
        lock (_lock)
            return ArtworkFiles(discId).FirstOrDefault() is { } path ? File.ReadAllBytes(path) : null;
    }

    /// <summary>The release this disc was matched to, for fetching its cover again.</summary>
    public (string, TagSource)? GetReleaseReference(string? discId) =>
        Read<(string, TagSource)?>(discId, r => string.IsNullOrEmpty(r.ReleaseId) ? null : (r.ReleaseId!, r.ReleaseSource), null);

    public void StoreMusicBrainzReleaseID(string discId, string releaseId, string sourcePath) =>
        Write(discId, r =>
        {
            r.ReleaseId = releaseId;
            r.ReleaseSource = TagSource.MusicBrainz;
        }, sourcePath);

    #endregion

    #region Identification results

    // A lookup of the disc itself fills gaps only: titles and album fields the user has are kept.
    public Task ApplyMusicBrainzMetadataWithDiscIDAsync(string discId, int trackNumber, string? title, string? artist, string? album)
    {
        Write(discId, r =>
        {
            if (!string.IsNullOrWhiteSpace(title) && !r.Titles.ContainsKey(TrackKey(trackNumber))) r.Titles[TrackKey(trackNumber)] = title!;
            if (string.IsNullOrEmpty(r.Album.Artist) && !string.IsNullOrWhiteSpace(artist)) r.Album.Artist = artist;
            if (string.IsNullOrEmpty(r.Album.Title) && !string.IsNullOrWhiteSpace(album)) r.Album.Title = album;
        });
        return Task.CompletedTask;
    }

    // An AcoustID match is the user asking to identify: its names replace what was there.
    private void ApplyIdentified(string? discId, string key, string? title, string? artist, string? album, string? sourcePath)
    {
        Write(discId, r =>
        {
            if (!string.IsNullOrWhiteSpace(title)) r.Titles[key] = title!;
            if (!string.IsNullOrWhiteSpace(artist)) r.Album.Artist = artist;
            if (!string.IsNullOrWhiteSpace(album)) r.Album.Title = album;
        }, sourcePath);
    }

    /// <summary>DVD title chapter (1-based).</summary>
    public Task ApplyAcoustIDMetadataForTitleAsync(string path, int titleNumber, int chapterNumber, string? title, string? artist, string? album)
    {
        ApplyIdentified(IdOf(path, false), TitleChapterKey(titleNumber, chapterNumber), title, artist, album, path);
        return Task.CompletedTask;
    }

    /// <summary>Chapter by 0-based index (MKV, Blu-ray without titles).</summary>
    public Task ApplyAcoustIDMetadataAsync(string path, int index, string? title, string? artist, string? album, bool isSACD)
    {
        ApplyIdentified(IdOf(path, isSACD), ChapterKey(index), title, artist, album, path);
        return Task.CompletedTask;
    }

    public Task ApplyAcoustIDMetadataForSACDTrackAsync(string path, int trackNumber, string? title, string? artist, string? album)
    {
        ApplyIdentified(IdOf(path, true), TrackKey(trackNumber), title, artist, album, path);
        return Task.CompletedTask;
    }

    public Task ApplyAcoustIDMetadataWithDiscIDAsync(string discId, int trackNumber, string? title, string? artist, string? album)
    {
        ApplyIdentified(discId, TrackKey(trackNumber), title, artist, album, null);
        return Task.CompletedTask;
    }

    #endregion

    #region Cue times and user tracks

    public IReadOnlyDictionary<string, double> GetCueTimeOverridesWithDiscID(string discId) =>
        Read<IReadOnlyDictionary<string, double>>(discId, r => new Dictionary<string, double>(r.CueTimes), new Dictionary<string, double>());

    public IReadOnlyDictionary<string, double> GetCueTimeOverrides(string path, bool isSACD) =>
        GetCueTimeOverridesWithDiscID(IdOf(path, isSACD) ?? "");

    /// <summary>A null value removes the override, so the disc's own mark applies again.</summary>
    public void SetCueTimeOverrideWithDiscID(double? seconds, string discId, string key, string? sourcePath) =>
        Write(discId, r =>
        {
            if (seconds is double s) r.CueTimes[key] = s;
            else r.CueTimes.Remove(key);
        }, sourcePath);

    public void SetCueTimeOverride(double? seconds, string path, string key, bool isSACD) =>
        SetCueTimeOverrideWithDiscID(seconds, IdOf(path, isSACD) ?? "", key, path);

    public IReadOnlyList<UserCueTrack> GetUserCueTracksWithDiscID(string discId, string context) =>
        Read<IReadOnlyList<UserCueTrack>>(discId, r => r.UserCueTracks.TryGetValue(context, out var list)
            ? list.Select(t => new UserCueTrack { Title = t.Title, StartSeconds = t.StartSeconds }).ToList()
            : new List<UserCueTrack>(), new List<UserCueTrack>());

    public IReadOnlyList<UserCueTrack> GetUserCueTracks(string path, string context, bool isSACD) =>
        GetUserCueTracksWithDiscID(IdOf(path, isSACD) ?? "", context);

    public void SetUserCueTracksWithDiscID(List<UserCueTrack> tracks, string discId, string context) =>
        Write(discId, r =>
        {
            if (tracks.Count == 0) r.UserCueTracks.Remove(context);
            else r.UserCueTracks[context] = tracks.OrderBy(t => t.StartSeconds).ToList();
        });

    public void SetUserCueTracks(List<UserCueTrack> tracks, string path, string context, bool isSACD) =>
        SetUserCueTracksWithDiscID(tracks, IdOf(path, isSACD) ?? "", context);

    /// <summary>Whether an imported .cue replaces the disc's own marks in this context.</summary>
    public bool IsCueSheetImportedWithDiscID(string discId, string context) =>
        Read(discId, r => r.CueSheetImported.Contains(context), false);

    public bool IsCueSheetImported(string path, string context, bool isSACD) =>
        IsCueSheetImportedWithDiscID(IdOf(path, isSACD) ?? "", context);

    public void SetCueSheetImportedWithDiscID(bool imported, string discId, string context) =>
        Write(discId, r =>
        {
            if (imported) r.CueSheetImported.Add(context);
            else r.CueSheetImported.Remove(context);
        });

    public void SetCueSheetImported(bool imported, string path, string context, bool isSACD) =>
        SetCueSheetImportedWithDiscID(imported, IdOf(path, isSACD) ?? "", context);

    #endregion

    #region Probe caches

    public bool? GetCdIsHDCDWithDiscID(string discId) => Read(discId, r => r.CdIsHDCD, null);
    public void SetCdIsHDCDWithDiscID(bool isHDCD, string discId) => Write(discId, r => r.CdIsHDCD = isHDCD);

    public bool? GetMonoStream(string path, string streamKey) =>
        Read<bool?>(IdOf(path, false), r => r.Mono.TryGetValue(streamKey, out var m) ? m : null, null);

    public void SetMonoStream(bool isMono, string path, string streamKey) =>
        Write(IdOf(path, false), r => r.Mono[streamKey] = isMono, path);

    public UpsampledDetector.Finding? GetUpsampledStream(string path, string streamKey, bool isSACD) =>
        Read(IdOf(path, isSACD), r =>
        {
            if (!r.Upsampled.TryGetValue(streamKey, out var json)) return null;
            try { return json.Deserialize<UpsampledDetector.Finding>(JsonOptions); }
            catch (JsonException) { return null; }
        }, null);

    public void SetUpsampledStream(UpsampledDetector.Finding finding, string path, string streamKey, bool isSACD) =>
        Write(IdOf(path, isSACD), r => r.Upsampled[streamKey] = JsonSerializer.SerializeToElement(finding, JsonOptions), path);

    /// <summary>Forgets every upsampled verdict of a disc so its streams are probed again.</summary>
    public void ClearUpsampledStreams(string path, bool isSACD) =>
        Write(IdOf(path, isSACD), r => r.Upsampled.Clear());

    #endregion
}
