/*
 * Feeds canned HTTP replies to the services for MusicBrainz, Discogs, Apple Music and the Cover
 * Art Archive, and checks the albums, tracks, images and errors built from them. WebReplies pairs
 * a piece of a request URL with a status and a body, hands out clients that answer from those
 * pairs, and records the requests made. TagServiceWith builds a TagService whose lookup services
 * all draw on the same replies, so one set of replies serves search, details and artwork alike.
 */
using System.Net;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Identification;
using LosslessExtract.Core.Services.Metadata;

namespace LosslessExtract.Core.Tests;

public class TagSearchTests
{
    private static TagService TagServiceWith(WebReplies replies) =>
        new(replies.Client(), new MusicBrainzService(replies.Client()), new DiscogsService(replies.Client()),
            new AppleMusicService(replies.Client()));

    [Fact]
    public async Task MusicBrainzSearchReplyBecomesResults()
    {
        var replies = new WebReplies(("/ws/2/release/?query=", HttpStatusCode.OK, """
            {"created":"2024-01-01T00:00:00.000Z","count":1,"offset":0,"releases":[
              {"id":"b84ee12a-09ef-421b-82de-0441a926375b","score":100,"title":"Kind of Blue","status":"Official",
               "date":"1997-03-25","country":"US","barcode":"074646493525",
               "artist-credit":[{"name":"Miles Davis","joinphrase":" & ","artist":{"id":"561d854a","name":"Miles Davis"}},
                                {"name":"John Coltrane","artist":{"id":"b625448e","name":"John Coltrane"}}],
               "media":[{"format":"CD","disc-count":1,"track-count":5},{"format":"CD","track-count":1}],"track-count":6}]}
            """));
        var tags = TagServiceWith(replies);

        await tags.SearchAlbumAsync("Miles Davis", "Kind of Blue");

        var album = Assert.Single(tags.SearchResults);
        // The two credits are joined by the first one's joinphrase, and the two media, both of
        // format CD, are shown as 2×CD.
        Assert.Equal(("b84ee12a-09ef-421b-82de-0441a926375b", TagSource.MusicBrainz, "Kind of Blue", "Miles Davis & John Coltrane", "1997-03-25", "2×CD"),
            (album.Id, album.Source, album.Title, album.Artist, album.ReleaseDate, album.Format));
        // The search goes out as a quoted field query, artist and release joined by AND,
        // percent-encoded into the URL.
        Assert.Contains("artist%3A%22Miles%20Davis%22%20AND%20release%3A%22Kind%20of%20Blue%22",
            replies.Requests[0].request.RequestUri!.AbsoluteUri);
    }

    [Fact]
    public async Task MusicBrainzReleaseTakesTheMediumOfTheChapterCount()
    {
        var replies = new WebReplies(("/ws/2/release/r1?", HttpStatusCode.OK, """
            {"id":"r1","title":"Live","date":"2001","artist-credit":[{"name":"Band","joinphrase":""}],
             "genres":[{"name":"jazz","count":2},{"name":"hard bop","count":5}],
             "media":[{"position":1,"format":"CD","tracks":[{"position":1,"title":"A"},{"position":2,"title":"B"}]},
                      {"position":2,"format":"CD","tracks":[{"position":1,"title":"C"},{"position":2,"title":"D"},{"position":3,"title":"E"}]}]}
            """));
        var tags = TagServiceWith(replies);

        // Only the second medium has three tracks, so with a preferred count of 3 its tracks C, D
        // and E are taken, keeping their own positions 1 to 3.
        await tags.FetchAlbumDetailsAsync("r1", preferredTrackCount: 3);
        Assert.Equal(new[] { "C", "D", "E" }, tags.SelectedAlbum!.Tracks!.Select(t => t.Title));
        Assert.Equal(new[] { 1, 2, 3 }, tags.SelectedAlbum.Tracks!.Select(t => t.Position));
        // The genre with the higher count, 5 against 2, wins and comes back in title case.
        Assert.Equal("Hard Bop", tags.SelectedAlbum.Genre);

        // With no medium of that length the whole release is numbered straight through.
        await tags.FetchAlbumDetailsAsync("r1", preferredTrackCount: 4);
        Assert.Equal(new[] { "A", "B", "C", "D", "E" }, tags.SelectedAlbum!.Tracks!.Select(t => t.Title));
    }

    [Fact]
    public async Task MusicBrainzBusyReplyRaisesBusyException()
    {
        var tags = TagServiceWith(new WebReplies(("/ws/2/", HttpStatusCode.ServiceUnavailable,
            """{"error":"Your requests are exceeding the allowable rate limit."}""")));

        // A 503 reply to a barcode search becomes MusicBrainzBusyException.
        await Assert.ThrowsAsync<MusicBrainzBusyException>(() => tags.SearchAlbumByBarcodeAsync("074646493525"));
    }

    [Fact]
    public async Task CoverArtIndexListsEveryImageAndAMissingReleaseListsNone()
    {
        var replies = new WebReplies(("coverartarchive.org/release/r1", HttpStatusCode.OK, """
            {"images":[{"id":1001,"front":false,"back":true,"types":["Back"],"comment":"","approved":true,
                        "image":"http://coverartarchive.org/release/r1/1001.jpg",
                        "thumbnails":{"250":"http://x/1001-250.jpg","500":"http://x/1001-500.jpg","small":"s","large":"l"}},
                       {"id":"1002","front":true,"types":["Front","Booklet"],"image":"http://coverartarchive.org/release/r1/1002.png",
                        "thumbnails":{"small":"http://x/1002-250.jpg","large":"http://x/1002-500.jpg"}}],
             "release":"https://musicbrainz.org/release/r1"}
            """));
        var musicBrainz = new MusicBrainzService(replies.Client());

        // The index accepts an image id given as a number or as a string, and thumbnails keyed
        // either 250/500 or small/large.
        var images = await musicBrainz.FetchCoverArtIndexAsync("r1");

        Assert.Equal(2, images.Count);
        // The second image is the front one; its types are joined with a comma and a space.
        Assert.Equal(new CoverArtImage("1002", true, "http://x/1002-250.jpg", "http://x/1002-500.jpg",
            "http://coverartarchive.org/release/r1/1002.png", "Front, Booklet"), images[1]);
        // Where both key styles are present, the 250 thumbnail is taken rather than small.
        Assert.Equal("http://x/1001-250.jpg", images[0].ThumbnailUrl);
        // r2 has no canned reply, and the index comes back empty instead of throwing.
        Assert.Empty(await musicBrainz.FetchCoverArtIndexAsync("r2"));
    }

    [Fact]
    public async Task ReleaseWithoutCoverPutsBackTheSourcesOwnArtwork()
    {
        var tags = TagServiceWith(new WebReplies(("/release/r1/front-500", HttpStatusCode.OK, "cover of r1")));
        var own = new byte[] { 0xFF, 0xD8, 0xFF };
        tags.AlbumArtwork = own;

        // r1 gets the cover body; for r2 nothing comes back, and AlbumArtwork is again the very
        // array set at the start.
        Assert.NotNull(await tags.FetchArtworkAsync("r1"));
        Assert.Null(await tags.FetchArtworkAsync("r2"));
        Assert.Same(own, tags.AlbumArtwork);
    }

    [Fact]
    public async Task DiscogsSearchAndReleaseRepliesBecomeAlbums()
    {
        var replies = new WebReplies(
            ("/database/search?type=release&barcode=5099749", HttpStatusCode.OK, """
                {"pagination":{"page":1,"pages":1,"per_page":25,"items":1},"results":[
                  {"id":249504,"type":"release","title":"Air (2) - Moon Safari","year":"1998","country":"France",
                   "format":["CD","Album"],"genre":["Electronic"],"barcode":["5099749"],
                   "thumb":"https://i.discogs.com/t.jpg","cover_image":"https://i.discogs.com/c.jpg"}]}
                """),
            ("/releases/249504", HttpStatusCode.OK, """
                {"id":249504,"title":"Moon Safari","year":1998,"released":"1998-01-16",
                 "artists":[{"name":"Air (2)","anv":"","join":"&","id":1},{"name":"Beck","anv":"","join":"","id":2}],
                 "genres":["Electronic"],"formats":[{"name":"CD","qty":"1","descriptions":["Album"]}],
                 "tracklist":[{"position":"","type_":"heading","title":"Side A"},
                              {"position":"1","type_":"track","title":"La Femme D'Argent","duration":"7:11"},
                              {"position":"2","type_":"track","title":"Sexy Boy","duration":"4:58"}],
                 "images":[{"type":"secondary","uri":"https://i.discogs.com/b.jpg","uri150":"https://i.discogs.com/b150.jpg"},
                           {"type":"primary","uri":"https://i.discogs.com/f.jpg","uri150":"https://i.discogs.com/f150.jpg"}]}
                """));
        var discogs = new DiscogsService(replies.Client());

        // The barcode search finds one release; its title string splits into artist and album at
        // the dash, with the parenthesised number dropped from the artist.
        var hit = Assert.Single(await discogs.SearchByBarcodeAsync("5099749"));
        var (album, images) = await discogs.FetchReleaseAsync(hit.Id);

        Assert.Equal(("249504", TagSource.Discogs, "Moon Safari", "Air", "1998"), (hit.Id, hit.Source, hit.Title, hit.Artist, hit.ReleaseDate));
        // The release's artists are joined by their join text spaced out, the full release date
        // replaces the search's year, and the format is the format's name.
        Assert.Equal(("Air & Beck", "1998-01-16", "CD"), (album.Artist, album.ReleaseDate, album.Format));
        // The heading entry in the tracklist is skipped, and track positions are read as numbers.
        Assert.Equal(new[] { (1, "La Femme D'Argent"), (2, "Sexy Boy") }, album.Tracks!.Select(t => (t.Position, t.Title!)));
        // The image typed primary is the front, and its full-size URI also becomes the album's
        // cover.
        Assert.Equal("https://i.discogs.com/f.jpg", images.Single(i => i.IsFront).LargeUrl);
        Assert.Equal("https://i.discogs.com/f.jpg", album.CoverArtUrl);
    }

    [Fact]
    public async Task DiscogsRefusalCarriesItsMessage()
    {
        var discogs = new DiscogsService(new WebReplies(("/database/search", HttpStatusCode.Unauthorized,
            """{"message": "You must authenticate to access this resource."}""")).Client());

        // The message field of the 401 reply ends up in the exception message.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => discogs.SearchReleasesAsync("Air", "Moon Safari"));
        Assert.Contains("You must authenticate", error.Message);
    }

    [Fact]
    public async Task AppleSearchAndLookupRepliesBecomeAlbums()
    {
        var art = "https://is1-ssl.mzstatic.com/image/thumb/Music/v4/aa/cover.jpg/100x100bb.jpg";
        var replies = new WebReplies(
            ("/search?term=Daft%20Punk%20Alive", HttpStatusCode.OK, $$"""
                {"resultCount":1,"results":[{"wrapperType":"collection","collectionType":"Album","collectionId":1440,
                 "artistName":"Daft Punk","collectionName":"Alive 2007","artworkUrl100":"{{art}}","trackCount":3,
                 "releaseDate":"2007-11-19T08:00:00Z","primaryGenreName":"Electronic"}]}
                """),
            ("/lookup?id=1440", HttpStatusCode.OK, $$"""
                {"resultCount":4,"results":[
                 {"wrapperType":"collection","collectionId":1440,"artistName":"Daft Punk","collectionName":"Alive 2007",
                  "artworkUrl100":"{{art}}","releaseDate":"2007-11-19T08:00:00Z","primaryGenreName":"Electronic"},
                 {"wrapperType":"track","kind":"song","trackName":"Encore","discNumber":2,"discCount":2,"trackNumber":1},
                 {"wrapperType":"track","kind":"song","trackName":"Robot Rock","discNumber":1,"discCount":2,"trackNumber":2},
                 {"wrapperType":"track","kind":"song","trackName":"Touch It","discNumber":1,"discCount":2,"trackNumber":1}]}
                """));
        var apple = new AppleMusicService(replies.Client());

        var hit = Assert.Single(await apple.SearchAlbumsAsync("Daft Punk", "Alive"));
        // No preferred track count is given, so every track of the album is kept.
        var (album, images) = await apple.FetchAlbumAsync(hit.Id, preferredTrackCount: null);

        // Only the date part of the release timestamp is kept.
        Assert.Equal(("1440", TagSource.AppleMusic, "Alive 2007", "Daft Punk", "2007-11-19", "Electronic"),
            (hit.Id, hit.Source, hit.Title, hit.Artist, hit.ReleaseDate, hit.Genre));
        // Tracks are ordered by disc number and then track number, not in the order the reply
        // lists them.
        Assert.Equal(new[] { "Touch It", "Robot Rock", "Encore" }, album.Tracks!.Select(t => t.Title));
        // The artwork URL's 100x100bb size token is swapped for 3000x3000bb to ask for a larger
        // image.
        Assert.Equal(art.Replace("100x100bb", "3000x3000bb"), Assert.Single(images).OriginalUrl);
    }

    [Fact]
    public async Task AppleErrorReplyCarriesItsMessage()
    {
        var apple = new AppleMusicService(new WebReplies(("/lookup", HttpStatusCode.BadRequest,
            """{"errorMessage":"Invalid value(s) for key(s): [id]","queryParameters":{"id":"x"}}""")).Client());

        // The errorMessage field of the 400 reply becomes part of the exception message.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => apple.FetchAlbumAsync("x", null));
        Assert.Contains("Invalid value(s) for key(s)", error.Message);
    }
}
