using System.Net;
using System.Text;
using ZaltaTro.Core;

namespace ZaltaTro.Tests.Support;

/// <summary>
/// Answers the cloud API in tests: each route is "METHOD /path" (query ignored) mapped to a
/// function of the request. Every request is recorded with its body, so a test can check what
/// the client sent. Unrouted requests get 404.
/// </summary>
public sealed class FakeCloud : HttpMessageHandler
{
    private readonly Dictionary<string, Func<HttpRequestMessage, string, HttpResponseMessage>> _routes =
        new(StringComparer.OrdinalIgnoreCase);

    public List<(HttpMethod Method, string PathAndQuery, string Body, string? Authorization)> Requests { get; } = new();

    public FakeCloud On(string method, string path, Func<HttpRequestMessage, string, HttpResponseMessage> answer)
    {
        _routes[method.ToUpperInvariant() + " " + path] = answer;
        return this;
    }

    public FakeCloud OnJson(string method, string path, string json, HttpStatusCode status = HttpStatusCode.OK) =>
        On(method, path, (_, _) => Json(json, status));

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>A FenvoRixApiClient whose requests all reach this fake.</summary>
    public FenvoRixApiClient Client(string? bearerToken = "test-token")
    {
        var client = new FenvoRixApiClient(new HttpClient(this), "https://cloud.test");
        client.SetBearerToken(bearerToken);
        return client;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request.Method, request.RequestUri!.PathAndQuery, body, request.Headers.Authorization?.ToString()));
        var key = request.Method.Method.ToUpperInvariant() + " " + request.RequestUri!.AbsolutePath;
        return _routes.TryGetValue(key, out var answer)
            ? answer(request, body)
            : new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("{\"error\":\"not found\"}") };
    }
}
