using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Metadata;

namespace LosslessExtract.Core.Tests;

public sealed class MetadataStoreTests : IDisposable
{
    /// <summary>
    /// A GUID makes each test's folder unique, so parallel runs and leftovers don't collide.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"le-store-{Guid.NewGuid():N}");
    private string StoreFolder => Path.Combine(_root, "appdata");

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    // A DVD-Audio disc folder: what identifies it is its AUDIO_TS navigation files.
    private string MakeDvdAudioDisc(string name, byte fill)
    {
        var disc = Path.Combine(_root, name);
        Directory.CreateDirectory(Path.Combine(disc, "AUDIO_TS"));
        // The fill bytes are what set two discs apart. A copy with the same bytes gets the same
        // ID, a different fill a different one.
        File.WriteAllBytes(Path.Combine(disc, "AUDIO_TS", "AUDIO_TS.IFO"), Enumerable.Repeat(fill, 2048).ToArray());
        File.WriteAllBytes(Path.Combine(disc, "AUDIO_TS", "ATS_01_0.IFO"), Enumerable.Repeat((byte)(fill + 1), 4096).ToArray());
        return disc;
    }

    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0x00, 0xFF, 0xD9];

    [Fact]
    public void TitlesCueTimesAndArtworkComeBackAfterTheStoreIsLoadedAgain()
    {
        var disc = MakeDvdAudioDisc("KindOfBlue", 0x11);
        var file = MediaFile.FromPath(disc, isDVD: true);
        var store = new ChapterMetadataManager(StoreFolder);

        // As the paste dialog, the cue editor and the artwork drop write them.
        store.SetUserTitle("So What", disc, 1, 1);
        store.SetUserTitle("Freddie Freeloader", disc, 1, 2);
        store.SetCueTimeOverride(562.48, disc, "title_1_chapter_2", false);
        store.SetUserCueTracks(new List<UserCueTrack> { new() { Title = "Hidden coda", StartSeconds = 1300 } }, disc, "title_1", false);
        store.SaveArtwork(Jpeg, file);

        // A second manager on the same folder shows the values were persisted, not just held in
        // memory.
        var reloaded = new ChapterMetadataManager(StoreFolder);
        Assert.Equal("Freddie Freeloader", reloaded.GetDisplayTitle(disc, 1, 2, null, null));
        // A chapter with no stored title falls back to "Chapter n".
        Assert.Equal("Chapter 3", reloaded.GetDisplayTitle(disc, 1, 3, null, null));
        Assert.Equal(562.48, reloaded.GetCueTimeOverrides(disc, false)["title_1_chapter_2"]);
        Assert.Equal("Hidden coda", Assert.Single(reloaded.GetUserCueTracks(disc, "title_1", false)).Title);
        Assert.Equal(Jpeg, reloaded.GetArtwork(file));

        // A null cue time removes the override again.
        reloaded.SetCueTimeOverride(null, disc, "title_1_chapter_2", false);
        // It is loaded once more so the removal itself is shown to be persisted.
        Assert.Empty(new ChapterMetadataManager(StoreFolder).GetCueTimeOverrides(disc, false));
    }

    [Fact]
    public void SavedReleaseNamesTracksByPositionAndRejectsWhatItCannotStore()
    {
        var store = new ChapterMetadataManager(StoreFolder);
        var cd = MediaFile.FromPath("D:\\", isAudioCD: true);
        cd.CdDiscID = "lB2Ykxlv8vPbxIl9wQ2VjC7o2nk-";
        // Three tracks of one disc give a single chapter key set.
        cd.CdTracks = Enumerable.Range(1, 3).Select(n => new CDTrack { TrackNumber = n, Duration = 180 }).ToList();
        var keySet = Assert.Single(store.ChapterKeySets(cd));
        var album = new AlbumMetadata
        {
            Id = "f5093c06-23e3-404f-aeaa-40f72885ee3a",
            Artist = "Miles Davis",
            Title = "Kind of Blue",
            ReleaseDate = "1959-08-17",
            Tracks = [new(1, "So What"), new(2, ""), new(3, "Blue in Green")],
        };

        // Bytes that are not an image are rejected. With real artwork the return of 2 matches the
        // two non-empty titles, and track 2's empty title shows as "Track 02".
        Assert.Throws<ArgumentException>(() => store.SaveAlbumTagsConfirmed(cd, album, [1, 2, 3], keySet, null));
        Assert.Equal(2, store.SaveAlbumTagsConfirmed(cd, album, Jpeg, keySet, null));

        Assert.Equal(new[] { "So What", "Track 02", "Blue in Green" }, Assert.Single(store.ChapterGroups(cd)).DisplayTitles);
        // The year is the leading part of the release date "1959-08-17".
        Assert.Equal("1959", store.GetAlbumYearWithDiscID(cd.CdDiscID));
        Assert.Equal(("f5093c06-23e3-404f-aeaa-40f72885ee3a", TagSource.MusicBrainz), store.GetReleaseReference(cd.CdDiscID));
        Assert.True(store.HasSavedAlbumTags(cd));

        var unreadDisc = MediaFile.FromPath("E:\\", isAudioCD: true);
        // A CD with no disc ID has nothing to key the saved tags on.
        Assert.Throws<InvalidOperationException>(() => store.SaveAlbumTagsConfirmed(unreadDisc, album, null, keySet, null));
    }

    [Fact]
    public void SameDiscReachedByTwoPathsHasOneDiscID()
    {
        var disc = MakeDvdAudioDisc("Original", 0x21);
        var copy = Path.Combine(_root, "Copy of the disc");
        Directory.CreateDirectory(Path.Combine(copy, "AUDIO_TS"));
        // Only the AUDIO_TS files are copied, with identical bytes, so the ID cannot depend on the
        // folder's path or name.
        foreach (var f in Directory.GetFiles(Path.Combine(disc, "AUDIO_TS")))
            File.Copy(f, Path.Combine(copy, "AUDIO_TS", Path.GetFileName(f)));
        var other = MakeDvdAudioDisc("Another", 0x31);

        var id = DiscIDGenerator.GenerateDiscID(disc, false);
        Assert.StartsWith("dvda-", id);
        Assert.Equal(id, DiscIDGenerator.GenerateDiscID(copy, false));
        // A pick inside the disc structure folds up to the disc root.
        Assert.Equal(id, DiscIDGenerator.GenerateDiscID(Path.Combine(copy, "AUDIO_TS") + Path.DirectorySeparatorChar, false));
        Assert.NotEqual(id, DiscIDGenerator.GenerateDiscID(other, false));
    }
}
