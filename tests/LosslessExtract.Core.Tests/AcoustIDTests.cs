/*
 * Checks AcoustIDService against canned web replies. A fingerprinted WAV is looked up, and the
 * release that the 0.97 result's recordings share is resolved through MusicBrainzService for
 * artist, title and tracks. A second test checks two cases: an error reply surfaces as an
 * HttpRequestException with the service's own message, and an empty result list gives null.
 */
using System.Net;
using LosslessExtract.Core.Services.Identification;

namespace LosslessExtract.Core.Tests;

public class AcoustIDTests
{
    [Fact]
    public async Task AFingerprintedSampleResolvesToTheReleaseItsRecordingsShare()
    {
        var dir = MediaTools.TempDir();
        var sample = Path.Combine(dir, "sample.wav");
        // A 12 s sine at 523 Hz gives the service real audio to fingerprint.
        MediaTools.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=523:duration=12", "-ar", "44100", sample);
        // Each entry ties a request path to the status and JSON it gets; of the 0.97 result's
        // recordings only album-1 appears in both release lists, and it is the only release these
        // replies serve.
        var replies = new WebReplies(
            ("/v2/lookup", HttpStatusCode.OK, """
                {"status":"ok","results":[
                  {"id":"low","score":0.41,"recordings":[{"id":"rec-x","releases":[{"id":"other"}]}]},
                  {"id":"9ff43b6a","score":0.97,"recordings":[
                    {"id":"rec-1","releases":[{"id":"single"},{"id":"album-1"}]},
                    {"id":"rec-2","releases":[{"id":"album-1"},{"id":"compilation"}]}]}]}
                """),
            ("/ws/2/release/album-1?", HttpStatusCode.OK, """
                {"id":"album-1","title":"Tones","artist-credit":[{"name":"Oscillator","joinphrase":""}],
                 "media":[{"position":1,"format":"CD","tracks":[{"position":1,"title":"C5"},{"position":2,"title":"A4"}]}]}
                """));
        // Both services read from clients over the same replies, so the MusicBrainz release
        // request is answered from this set too.
        var acoustId = new AcoustIDService(replies.Client(), new MusicBrainzService(replies.Client()));

        // trackSeconds is 245 while the sample lasts 12 s, so finding duration=245 in the form
        // shows the given length is what is sent.
        var album = await acoustId.IdentifyAsync(sample, trackSeconds: 245);

        Assert.NotNull(album);
        Assert.Equal(("Oscillator", "Tones", "album-1"), (album.Artist, album.Title, album.ReleaseMBID));
        Assert.Equal(new[] { "C5", "A4" }, album.Tracks.Select(t => t.Title));
        // The first recorded request is the lookup, and its body holds the posted form fields.
        var form = replies.Requests[0].body!;
        Assert.Contains("duration=245", form);
        // The fingerprint goes as at least 20 URL-safe base64 characters.
        Assert.Matches("fingerprint=[A-Za-z0-9_-]{20,}", form);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task AnAcoustIDErrorReplyIsReportedAndNoMatchIsNull()
    {
        var refused = new WebReplies(("/v2/lookup", HttpStatusCode.BadRequest,
            """{"status":"error","error":{"code":4,"message":"invalid API key"}}"""));
        // A 400 reply with an error object must throw, carrying the service's message text.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() =>
            new AcoustIDService(refused.Client(), new MusicBrainzService(refused.Client())).LookupAsync("AQAA", 200));
        Assert.Contains("invalid API key", error.Message);

        var empty = new WebReplies(("/v2/lookup", HttpStatusCode.OK, """{"status":"ok","results":[]}"""));
        // An ok reply with no results is no match, which gives null instead of an exception.
        Assert.Null(await new AcoustIDService(empty.Client(), new MusicBrainzService(empty.Client())).LookupAsync("AQAA", 200));
    }
}
