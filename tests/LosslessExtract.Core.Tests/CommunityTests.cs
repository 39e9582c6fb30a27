using System.Net;
using System.Text;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services.Community;
using LosslessExtract.Core.Services.Shared;

namespace LosslessExtract.Core.Tests;

public class CommunityTests
{
    private sealed class Credentials(bool may) : ICommunityCredentials
    {
        public bool MayAttemptSubmission => may;
        public string? SubmitterKey => "SERIAL-1";
    }

    private static (CommunityMetadataService, WebReplies) Service(HttpStatusCode status, string body)
    {
        var handler = new WebReplies(_ => new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        return (new CommunityMetadataService(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:9/api/") }), handler);
    }

    private static CommunityMetadataDocument Document() => new()
    {
        DiscId = "bd-0011", DiscType = "bluray",
        Playlists = [new CommunityPlaylist { ChapterCount = 2, Titles = ["Intro", "Finale"] }],
    };

    [Fact]
    public async Task FoundEntryIsReadWithItsTitlesAndMeasurements()
    {
        var (service, handler) = Service(HttpStatusCode.OK, """
            {"discId":"sacd-ab12","discType":"sacd","album":{"artist":"Ann","title":"Songs","releaseId":"5b11f4ce-a62d-471e-81fc-a69a8278c7da","releaseSource":"MusicBrainz"},
             "playlists":[{"chapterCount":2,"titles":["One","Two"]}],
             "upsampled":{"streams":[{"streamIndex":0,"reports":3,"upsampledReports":2,"nyquistKHz":44.1,"contentStopsKHz":22.0}]}}
            """);

        var result = await service.FetchAsync("sacd-ab12");
        var lookup = await service.FetchUpsampledAsync("sacd-ab12");

        Assert.Null(result.Error);
        Assert.Equal(["One", "Two"], result.Document!.Playlists[0].Titles);
        Assert.Equal(("5b11f4ce-a62d-471e-81fc-a69a8278c7da", TagSource.MusicBrainz), result.Document.Album!.ReleaseReference);
        var found = Assert.IsType<UpsampledLookupOutcome.Found>(lookup);
        Assert.Equal(22.0, found.Section.Streams[0].ContentStopsKHz);
        Assert.Equal("http://127.0.0.1:9/api/discs/sacd-ab12", handler.Requests[0].request.RequestUri!.ToString());
    }

    [Fact]
    public async Task MissingEntryIsAbsentNotAnError()
    {
        var (service, _) = Service(HttpStatusCode.NotFound, "{}");

        var result = await service.FetchAsync("bd-01");

        Assert.Null(result.Error);
        Assert.Null(result.Document);
        Assert.IsType<UpsampledLookupOutcome.Absent>(await service.FetchUpsampledAsync("bd-01"));
    }

    [Fact]
    public async Task ServerErrorIsUnknownForLookupsAndFailedForSubmissions()
    {
        var (service, _) = Service(HttpStatusCode.InternalServerError, "oops");

        Assert.NotNull((await service.FetchAsync("bd-01")).Error);
        Assert.IsType<UpsampledLookupOutcome.Unknown>(await service.FetchUpsampledAsync("bd-01"));
        Assert.IsType<CommunitySubmitOutcome.Failed>(await service.SubmitAsync(Document(), new Credentials(true)));
    }

    [Fact]
    public async Task SubmissionIsPublishedQueuedOrRefusedAsTheServerSays()
    {
        var (published, handler) = Service(HttpStatusCode.Created, """{"status":"published"}""");
        var (queued, _) = Service(HttpStatusCode.OK, """{"status":"queued"}""");
        var (refused, _) = Service(HttpStatusCode.Forbidden, """{"error":"This serial is not valid."}""");

        Assert.IsType<CommunitySubmitOutcome.Published>(await published.SubmitAsync(Document(), new Credentials(true)));
        Assert.IsType<CommunitySubmitOutcome.Queued>(await queued.SubmitAsync(Document(), new Credentials(true)));
        var no = Assert.IsType<CommunitySubmitOutcome.Refused>(await refused.SubmitAsync(Document(), new Credentials(true)));

        Assert.Equal("This serial is not valid.", no.Message);
        Assert.Equal(HttpMethod.Post, handler.Requests[0].request.Method);
        Assert.Equal("SERIAL-1", handler.Requests[0].request.Headers.GetValues("X-Submitter").Single());
    }

    [Fact]
    public async Task BlankServerAddressIsNoServer()
    {
        // The client has no base address of its own and the setting is left blank, its default.
        var handler = new WebReplies(_ => new HttpResponseMessage(HttpStatusCode.OK));
        var service = new CommunityMetadataService(new HttpClient(handler));

        Assert.Equal("No community server is set.", (await service.FetchAsync("sacd-ab12")).Error);
        Assert.IsType<UpsampledLookupOutcome.Unknown>(await service.FetchUpsampledAsync("sacd-ab12"));
        var submit = Assert.IsType<CommunitySubmitOutcome.Failed>(await service.SubmitAsync(Document(), new Credentials(true)));
        Assert.Equal("No community server is set.", submit.Message);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task NoSubmissionLeavesWithoutLicenceOrTrial()
    {
        var (service, handler) = Service(HttpStatusCode.Created, """{"status":"published"}""");

        Assert.IsType<CommunitySubmitOutcome.Refused>(await service.SubmitAsync(Document(), new Credentials(false)));
        Assert.IsType<CommunitySubmitOutcome.Refused>(await service.SubmitUpsampledAsync("bd-0011", new CommunityUpsampledSection(), Document(), new Credentials(false)));
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public void JudgeTakesTheMajorityOfReportsAndSendsOnlyMeasuredStreams()
    {
        var section = new CommunityUpsampledSection
        {
            Streams =
            [
                new() { StreamIndex = 1, Reports = 3, UpsampledReports = 2, NyquistKHz = 48, ContentStopsKHz = 24 },
                new() { StreamIndex = 2, Reports = 3, UpsampledReports = 1, NyquistKHz = 48, ContentStopsKHz = 40 },
                new() { StreamIndex = 3, Reports = 2, UpsampledReports = 1, NyquistKHz = 48 },
            ],
        };
        var findings = CommunityUpsampledJudge.Findings(section).ToDictionary(f => f.StreamIndex, f => f.Finding);

        Assert.True(findings[1].IsUpsampled);
        Assert.Equal(0.5, findings[1].BandwidthUsedFraction);
        Assert.False(findings[2].IsUpsampled);
        Assert.False(findings.ContainsKey(3)); // a tie says nothing

        var streams = new[] { new AudioStream { Index = 1, CodecName = "truehd", SampleRate = "96000" } };
        var measured = new Dictionary<int, UpsampledDetector.Finding>
        {
            [1] = new() { IsUpsampled = true, NyquistKHz = 48, ContentStopsKHz = 24.01 },
            [5] = new() { IsUpsampled = true, NyquistKHz = 48, ContentStopsKHz = 24 },   // stream gone
        };
        var built = CommunityUpsampledJudge.BuildSection(measured, streams)!;
        Assert.Equal(1, Assert.Single(built.Streams).StreamIndex);
        Assert.Null(CommunityUpsampledJudge.BuildSection(new Dictionary<int, UpsampledDetector.Finding> { [1] = new() { NyquistKHz = 48 } }, streams));
    }

    [Theory]
    [InlineData("Track 3", true, true)]
    [InlineData("Chapter 12", true, true)]
    [InlineData("untitled", true, true)]
    [InlineData("1999", true, false)]
    [InlineData("Track of the Cat", true, false)]
    [InlineData(@"C:\Users\ann\Music\01.flac", false, false)]
    [InlineData("Line\nbreak", false, false)]
    [InlineData("  ", false, true)]
    public void TitleRules(string title, bool transmittable, bool placeholder)
    {
        Assert.Equal(transmittable, CommunityTitleRules.IsTransmittableTitle(title));
        Assert.Equal(placeholder, CommunityTitleRules.IsPlaceholderTitle(title));
    }

    [Fact]
    public void ReleaseIdsMustBeFetchableFromTheirSource()
    {
        Assert.True(CommunityTitleRules.IsFetchableReleaseId("5b11f4ce-a62d-471e-81fc-a69a8278c7da", TagSource.MusicBrainz));
        Assert.False(CommunityTitleRules.IsFetchableReleaseId("12345", TagSource.MusicBrainz));
        Assert.True(CommunityTitleRules.IsFetchableReleaseId("12345", TagSource.Discogs));
        Assert.False(CommunityTitleRules.IsFetchableReleaseId("r12345", TagSource.Discogs));
    }

    [Fact]
    public void PlaylistsPairByCountAndLeftoversNeedConfirmation()
    {
        List<CommunityPlaylist> playlists =
        [
            new() { ChapterCount = 12, Titles = Enumerable.Range(1, 12).Select(i => $"Song {i}").ToList() },
            new() { ChapterCount = 3, Titles = ["A", "B", "C"] },
            new() { ChapterCount = 5, Titles = ["too", "few"] },   // malformed
        ];

        var matches = CommunityPlaylistMatcher.Match([12, 12, 4, 5], playlists);

        Assert.Equal(new CommunityPlaylistMatcher.PlaylistMatch(0, false), matches[0]);
        Assert.Equal(new CommunityPlaylistMatcher.PlaylistMatch(0, false), matches[1]); // same tracks, same playlist
        Assert.Equal(new CommunityPlaylistMatcher.PlaylistMatch(1, true), matches[2]);
        Assert.Equal(new CommunityPlaylistMatcher.PlaylistMatch(null, false), matches[3]);
    }

    [Fact]
    public void DisplacedTitlesCountEachDifferingStoredTitleOnce()
    {
        List<CommunityPlaylist> playlists = [new() { ChapterCount = 3, Titles = ["A", "B", "C"] }];
        var stored = new Dictionary<string, string> { ["1:1"] = "A", ["1:2"] = "Old B", ["1:3"] = "Old C" };
        IReadOnlyList<string> keys = ["1:1", "1:2", "1:3"];
        var matches = CommunityPlaylistMatcher.Match([3, 3], playlists);

        var displaced = CommunityPlaylistMatcher.CountDisplacedTitles([keys, keys], matches, playlists, k => stored.GetValueOrDefault(k));

        Assert.Equal(2, displaced);
    }

    [Fact]
    public void DiscIdsOfBluRaySacdAndDvdAudioAreTaken()
    {
        Assert.Equal("bluray", CommunityDiscId.DiscTypeFor("bd-0a1b"));
        Assert.Equal("sacd", CommunityDiscId.DiscTypeFor("sacd-0a1b"));
        Assert.Equal("dvdaudio", CommunityDiscId.DiscTypeFor("dvda-0a1b"));
        Assert.False(CommunityDiscId.IsSupported("dvd-0a1b"));
        Assert.False(CommunityDiscId.IsSupported("bd-"));
        Assert.False(CommunityDiscId.IsSupported(null));
    }

    [Fact]
    public void BlurayDiscNameComesFromTheEnglishMetaFile()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var dl = Directory.CreateDirectory(Path.Combine(root, "BDMV", "META", "DL")).FullName;
            const string xml = """<disclib xmlns="urn:BDA:bdmv;disclib" xmlns:di="urn:BDA:bdmv;discinfo"><di:discinfo><di:title><di:name>{0}</di:name></di:title></di:discinfo></disclib>""";
            File.WriteAllText(Path.Combine(dl, "bdmt_deu.xml"), string.Format(xml, "Konzert"));
            File.WriteAllText(Path.Combine(dl, "bdmt_eng.xml"), string.Format(xml, " Concert "));

            Assert.Equal("Concert", BdmtDiscName.Read(root));
            Assert.Null(BdmtDiscName.Read(Path.Combine(root, "nothing")));
        }
        finally { Directory.Delete(root, true); }
    }
}
