/*
 * Turns a disc ID into a server address and maps HTTP answers onto the result records. Each
 * request builds its URI through BaseAddress and DiscUri. FetchAsync keeps "no entry" (no
 * document, no error) apart from failure (an error text). FetchUpsampledAsync narrows that result
 * to Found, Absent or Unknown. Both submit methods end in PostAsync, which checks the credentials
 * gate, then the address, then sends the document and reads the reply's status and error.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace LosslessExtract.Core.Services.Community;

/// <summary>
/// Client of the community metadata server. GET {base}discs/{id} returns a disc's entry (404: none);
/// POST {base}discs/{id} submits titles, POST {base}discs/{id}/upsampled submits measurements.
/// A submission reply is {"status":"published"|"queued"}; a refusal is a 4xx with {"error":"..."}.
/// </summary>
public sealed class CommunityMetadataService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, matching the
    /// server's JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public CommunityMetadataService(HttpClient http) => _http = http;

    // A base address set on the client (tests, or a caller's own configuration) wins over the setting.
    private Uri? BaseAddress()
    {
        if (_http.BaseAddress != null) return _http.BaseAddress;
        var configured = SettingsManager.Instance.CommunityServerBaseAddress;
        // A blank address is no server: "/" alone would read as a file:/// address where paths start with "/".
        return !string.IsNullOrWhiteSpace(configured) && Uri.TryCreate(configured?.TrimEnd('/') + "/", UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>
    /// The ID is escaped, so "sacd-a/b" is sent as "sacd-a%2Fb" and cannot add a path segment; the
    /// suffix is appended as given. The result is null when no server is set.
    /// </summary>
    private Uri? DiscUri(string discId, string? suffix = null)
        => BaseAddress() is { } b ? new Uri(b, "discs/" + Uri.EscapeDataString(discId) + suffix) : null;

    public async Task<CommunityFetchResult> FetchAsync(string discId, CancellationToken cancellationToken = default)
    {
        if (DiscUri(discId) is not { } uri)
            return new CommunityFetchResult(null, "No community server is set.");
        try
        {
            using var response = await _http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            // A 404 yields neither a document nor an error, so callers can tell "no entry" apart
            // from a failure.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new CommunityFetchResult(null, null);
            if (!response.IsSuccessStatusCode)
                return new CommunityFetchResult(null, $"The community server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
            // The document is null when the body is the JSON literal null.
            var document = await response.Content.ReadFromJsonAsync<CommunityMetadataDocument>(Json, cancellationToken).ConfigureAwait(false);
            return document == null
                ? new CommunityFetchResult(null, "The community server sent an empty reply.")
                : new CommunityFetchResult(document, null);
        }
        catch (JsonException)
        {
            return new CommunityFetchResult(null, "The community server sent a reply that could not be read.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // The filter covers both exception types only while the caller's token is not
            // cancelled, so a timeout is reported here but the caller's own cancellation
            // propagates.
            return new CommunityFetchResult(null, "Could not reach the community server: " + ex.Message);
        }
    }

    public async Task<UpsampledLookupOutcome> FetchUpsampledAsync(string discId, CancellationToken cancellationToken = default)
    {
        var result = await FetchAsync(discId, cancellationToken).ConfigureAwait(false);
        // Any error, including a missing server address, gives Unknown, never Absent.
        if (result.Error != null)
            return new UpsampledLookupOutcome.Unknown();
        // An entry without measurements says as much about upsampling as no entry at all.
        return result.Document?.Upsampled is { Streams.Count: > 0 } section
            ? new UpsampledLookupOutcome.Found(section)
            : new UpsampledLookupOutcome.Absent();
    }

    public Task<CommunitySubmitOutcome> SubmitAsync(CommunityMetadataDocument document, ICommunityCredentials credentials,
                                                    CancellationToken cancellationToken = default)
        => PostAsync(DiscUri(document.DiscId), document, credentials, credentials.SubmitterKey, cancellationToken);

    /// <summary>Measurements are shared anonymously: the gate applies, but no submitter key is sent.</summary>
    public Task<CommunitySubmitOutcome> SubmitUpsampledAsync(string discId, CommunityUpsampledSection section,
                                                             CommunityMetadataDocument document, ICommunityCredentials credentials,
                                                             CancellationToken cancellationToken = default)
    {
        // This changes the caller's document before it is posted.
        document.Upsampled = section;
        return PostAsync(DiscUri(discId, "/upsampled"), document, credentials, null, cancellationToken);
    }

    private async Task<CommunitySubmitOutcome> PostAsync(Uri? uri, CommunityMetadataDocument document, ICommunityCredentials credentials,
                                                         string? submitterKey, CancellationToken cancellationToken)
    {
        // The gate comes before the address check, so an unlicensed caller gets Refused even when
        // no server is set.
        if (!credentials.MayAttemptSubmission)
            return new CommunitySubmitOutcome.Refused("Submitting needs a licence or an active trial.");
        if (uri == null)
            return new CommunitySubmitOutcome.Failed("No community server is set.");
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = JsonContent.Create(document, options: Json) };
            // With a null key, as from SubmitUpsampledAsync, no X-Submitter header is sent.
            if (!string.IsNullOrEmpty(submitterKey))
                request.Headers.Add("X-Submitter", submitterKey);
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The reply is read before the status check because the success branch and both error
            // branches use it; an unreadable body gives null.
            var reply = await ReadReplyAsync(response, cancellationToken).ConfigureAwait(false);
            // A 202 means queued whatever the body says; any other success is queued only when the
            // status text is "queued" (any case), and otherwise Published, even with no body.
            if (response.IsSuccessStatusCode)
                return response.StatusCode == HttpStatusCode.Accepted || string.Equals(reply?.Status, "queued", StringComparison.OrdinalIgnoreCase)
                    ? new CommunitySubmitOutcome.Queued()
                    : new CommunitySubmitOutcome.Published();
            var code = (int)response.StatusCode;
            // Only 4xx is a refusal; 5xx and any other non-success code, such as a 3xx, count as
            // Failed.
            if (code is >= 400 and < 500)
                return new CommunitySubmitOutcome.Refused(reply?.Error ?? $"The community server refused the submission ({code}).");
            return new CommunitySubmitOutcome.Failed(reply?.Error ?? $"The community server failed ({code}). Try again later.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new CommunitySubmitOutcome.Failed("Could not reach the community server: " + ex.Message);
        }
    }

    private sealed record Reply(string? Status, string? Error);

    private static async Task<Reply?> ReadReplyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // NotSupportedException covers a body whose content type is not JSON, such as an HTML
        // error page.
        try { return await response.Content.ReadFromJsonAsync<Reply>(Json, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { return null; }
    }
}
