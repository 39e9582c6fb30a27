using System.Net;

namespace LosslessExtract.Core.Tests;

/// <summary>Answers each request with the first reply whose key occurs in its address, as the
/// web services would; the requests are kept for the test to inspect.</summary>
internal sealed class WebReplies : HttpMessageHandler
{
    private readonly (string urlPart, HttpStatusCode status, string body)[] _replies;
    public List<(HttpRequestMessage request, string? body)> Requests { get; } = new();

    public WebReplies(params (string urlPart, HttpStatusCode status, string body)[] replies) => _replies = replies;

    public HttpClient Client() => new(this);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(ct)));
        var url = request.RequestUri!.AbsoluteUri;
        foreach (var (part, status, body) in _replies)
        {
            if (url.Contains(part, StringComparison.Ordinal))
            {
                return new HttpResponseMessage(status) { Content = new StringContent(body) };
            }
        }
        return new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("") };
    }
}
