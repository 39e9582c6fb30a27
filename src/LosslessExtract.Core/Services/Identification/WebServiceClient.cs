using System.Net;
using System.Reflection;
using System.Text.Json.Nodes;

namespace LosslessExtract.Core.Services.Identification;

/// <summary>What the metadata clients share: the User-Agent every one of these services asks
/// for, and reading a JSON reply.</summary>
internal static class WebServiceClient
{
    internal static readonly string UserAgent =
        $"LosslessExtract/{Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0"}";

    internal static HttpRequestMessage Get(string url)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd(UserAgent);
        return request;
    }

    /// <summary>Sends the request and parses the JSON body; a 404 gives null, other failures throw
    /// with the service's own message when its body carries one.</summary>
    internal static async Task<JsonNode?> SendForJsonAsync(HttpClient http, HttpRequestMessage request,
        CancellationToken ct, string service)
    {
        using var response = await http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        if (!response.IsSuccessStatusCode)
        {
            string? message = null;
            try
            {
                var node = JsonNode.Parse(body);
                // Discogs says {"message"}, AcoustID {"error": {"message"}}, MusicBrainz {"error"},
                // Apple {"errorMessage"}.
                message = Text(node?["message"]) ?? Text(node?["errorMessage"]) ?? Text((node?["error"] as JsonObject)?["message"])
                    ?? Text(node?["error"]);
            }
            catch (Exception)
            {
                // Not JSON: the status code alone is reported.
            }
            throw new HttpRequestException(
                $"{service} returned {(int)response.StatusCode} {response.ReasonPhrase}" +
                (string.IsNullOrEmpty(message) ? "" : $": {message}"), null, response.StatusCode);
        }
        return JsonNode.Parse(body);
    }

    /// <summary>A JSON string or number as text; null for anything else.</summary>
    internal static string? Text(JsonNode? node) => node is JsonValue value
        ? value.TryGetValue<string>(out var text) ? text : value.ToJsonString()
        : null;

    internal static string Trimmed(string baseUrl) => baseUrl.TrimEnd('/');

    internal static string? NullIfEmpty(string? text) => string.IsNullOrEmpty(text) ? null : text;
}
