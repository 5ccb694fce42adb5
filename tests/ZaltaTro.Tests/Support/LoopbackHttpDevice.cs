using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaltaTro.Tests.Support;

/// <summary>
/// A device's own HTTP server on 127.0.0.1 for tests: every request is recorded and answered by
/// the test's function (status, body). With an account given, requests must carry HTTP Digest
/// (qop=auth) for it, else they get a 401 Digest challenge.
/// </summary>
public sealed class LoopbackHttpDevice : IDisposable
{
    private const string Realm = "device";
    private const string Nonce = "9a3c1e77";
    private const string Opaque = "op1";
    private readonly LoopbackHttp _http;
    private readonly List<(string Method, string PathAndQuery, string Body)> _requests = new();

    public LoopbackHttpDevice(Func<LoopbackHttp.Request, string, (int Status, string Body)> answer, (string User, string Password)? digestAccount = null)
    {
        _http = new LoopbackHttp((request, body) =>
        {
            if (digestAccount is { } account
                && !DigestCheck.Verify(request, Realm, Nonce, user => user == account.User ? account.Password : null, Opaque, qop: true))
            {
                return new Reply(401, "", "text/plain", new() { ["WWW-Authenticate"] = $"Digest realm=\"{Realm}\", qop=\"auth\", nonce=\"{Nonce}\", opaque=\"{Opaque}\"" });
            }
            lock (_requests) _requests.Add((request.Method, request.PathAndQuery, body));
            var (status, text) = answer(request, body);
            return new Reply(status, text, "text/plain");
        });
    }

    /// <summary>host:port, as a device's address.</summary>
    public string Address => _http.Address;

    /// <summary>The requests answered by the test's function (authorized ones only).</summary>
    public IReadOnlyList<(string Method, string PathAndQuery, string Body)> Requests
    {
        get { lock (_requests) return _requests.ToList(); }
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>The server's side of HTTP Digest (RFC 2617 with qop=auth, or RFC 2069 without), as the loopback devices check it.</summary>
public static class DigestCheck
{
    /// <summary>
    /// True when the request's Digest answer is right for the account <paramref name="passwordOf"/>
    /// knows (null: no such user). With qop the uri must be the request's and the nc/cnonce form
    /// is used; with an opaque it must come back unchanged.
    /// </summary>
    public static bool Verify(LoopbackHttp.Request request, string realm, string nonce, Func<string, string?> passwordOf, string? opaque, bool qop)
    {
        var header = request.Headers["Authorization"];
        if (header is null || !header.StartsWith("Digest ", StringComparison.Ordinal))
            return false;
        var f = Regex.Matches(header, "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]+))")
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
        if (qop && f.GetValueOrDefault("uri") != request.RawUrl) return false;
        if (opaque is not null && f.GetValueOrDefault("opaque") != opaque) return false;
        if (passwordOf(f.GetValueOrDefault("username") ?? "") is not { } password) return false;
        var ha1 = Md5($"{f["username"]}:{realm}:{password}");
        var ha2 = Md5($"{request.HttpMethod}:{f.GetValueOrDefault("uri")}");
        var expected = qop
            ? Md5($"{ha1}:{nonce}:{f.GetValueOrDefault("nc")}:{f.GetValueOrDefault("cnonce")}:auth:{ha2}")
            : Md5($"{ha1}:{nonce}:{ha2}");
        return f.GetValueOrDefault("response") == expected;
    }

    private static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
}
