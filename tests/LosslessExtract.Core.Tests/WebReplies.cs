using System.Net;

namespace LosslessExtract.Core.Tests;

/// <summary>Answers each request with the first reply whose key occurs in its address, as the
/// web services would, or with what the given function makes of it; the requests are kept for the test to inspect.</summary>
internal sealed class WebReplies : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, HttpResponseMessage> _reply;
    public List<(HttpRequestMessage request, string? body)> Requests { get; } = new();

    public WebReplies(params (string urlPart, HttpStatusCode status, string body)[] replies) : this(request =>
    {
        var url = request.RequestUri!.AbsoluteUri;
        foreach (var (part, status, body) in replies)
        {
            if (url.Contains(part, StringComparison.Ordinal))
            {
                return new HttpResponseMessage(status) { Content = new StringContent(body) };
            }
        }
        return new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("") };
    })
    {
    }

    public WebReplies(Func<HttpRequestMessage, HttpResponseMessage> reply) => _reply = reply;

    public HttpClient Client() => new(this);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(ct)));
        return _reply(request);
    }
}
