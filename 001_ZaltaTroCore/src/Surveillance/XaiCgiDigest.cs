using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Thrown when an XAI CGI device answers 401 without offering a Digest challenge, so there is
/// nothing to answer with the stored credential. Carries status 401, so a caller that treats an
/// Unauthorized <see cref="HttpRequestException"/> as "credential rejected" treats this alike.
/// </summary>
public class DigestChallengeMissingException : HttpRequestException
{
    public DigestChallengeMissingException(string message) : base(message, null, HttpStatusCode.Unauthorized) { }
}

/// <summary>
/// HTTP Digest auth (RFC 7616 / RFC 2617, MD5 and MD5-sess) for the XAI device CGI. A request is
/// first sent without credentials; a 401 carrying a Digest challenge is answered once with the
/// computed response. The caller owns the returned response and checks its status: a second 401
/// (wrong credential) comes back as is.
/// </summary>
public static class XaiCgiDigest
{
    public static Task<HttpResponseMessage> GetAsync(
        HttpClient httpClient,
        string deviceIp,
        string pathAndQuery,
        string username,
        string password,
        CancellationToken cancellationToken = default) =>
        SendAsync(httpClient, HttpMethod.Get, deviceIp, pathAndQuery, null, username, password, cancellationToken);

    /// <summary>
    /// The same exchange for any method; <paramref name="content"/> builds the body afresh for
    /// each of the two sends, since a sent body cannot be sent again.
    /// </summary>
    public static async Task<HttpResponseMessage> SendAsync(
        HttpClient httpClient,
        HttpMethod method,
        string deviceIp,
        string pathAndQuery,
        Func<HttpContent>? content,
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        var uri = new Uri($"http://{deviceIp}{pathAndQuery}");
        HttpResponseMessage first;
        using (var probe = new HttpRequestMessage(method, uri) { Content = content?.Invoke() })
            first = await httpClient.SendAsync(probe, cancellationToken);
        if (first.StatusCode != HttpStatusCode.Unauthorized)
            return first;

        var challenge = first.Headers.WwwAuthenticate
            .FirstOrDefault(h => string.Equals(h.Scheme, "Digest", StringComparison.OrdinalIgnoreCase));
        first.Dispose();
        if (challenge?.Parameter is null)
            throw new DigestChallengeMissingException($"{deviceIp} answered 401 without a Digest challenge.");

        var authorization = BuildAuthorization(
            ParseChallenge(challenge.Parameter), method.Method, uri.PathAndQuery, username, password, NewClientNonce());
        using var request = new HttpRequestMessage(method, uri) { Content = content?.Invoke() };
        request.Headers.Authorization = new AuthenticationHeaderValue("Digest", authorization);
        return await httpClient.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Builds the credentials part of the Authorization header (everything after "Digest ").
    /// With a qop offering "auth" the response is MD5(HA1:nonce:nc:cnonce:qop:HA2); without qop
    /// it is the RFC 2069 form MD5(HA1:nonce:HA2). MD5-sess folds nonce and cnonce into HA1.
    /// </summary>
    internal static string BuildAuthorization(
        IReadOnlyDictionary<string, string> challenge,
        string method,
        string digestUri,
        string username,
        string password,
        string cnonce)
    {
        var realm = challenge.GetValueOrDefault("realm") ?? string.Empty;
        var nonce = challenge.GetValueOrDefault("nonce")
            ?? throw new DigestChallengeMissingException("Digest challenge has no nonce.");
        var algorithm = challenge.GetValueOrDefault("algorithm") ?? "MD5";
        var sess = algorithm.Equals("MD5-sess", StringComparison.OrdinalIgnoreCase);
        if (!sess && !algorithm.Equals("MD5", StringComparison.OrdinalIgnoreCase))
            throw new DigestChallengeMissingException($"Digest algorithm '{algorithm}' is not supported.");

        var qopOffered = challenge.GetValueOrDefault("qop");
        var useQop = qopOffered is not null && qopOffered
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Any(q => q.Equals("auth", StringComparison.OrdinalIgnoreCase));
        const string nc = "00000001";

        var ha1 = Md5Hex($"{username}:{realm}:{password}");
        if (sess)
            ha1 = Md5Hex($"{ha1}:{nonce}:{cnonce}");
        var ha2 = Md5Hex($"{method}:{digestUri}");
        var response = useQop
            ? Md5Hex($"{ha1}:{nonce}:{nc}:{cnonce}:auth:{ha2}")
            : Md5Hex($"{ha1}:{nonce}:{ha2}");

        var sb = new StringBuilder();
        sb.Append($"username=\"{Quote(username)}\", realm=\"{Quote(realm)}\", nonce=\"{Quote(nonce)}\", uri=\"{Quote(digestUri)}\"");
        sb.Append($", algorithm={algorithm}, response=\"{response}\"");
        if (challenge.TryGetValue("opaque", out var opaque))
            sb.Append($", opaque=\"{Quote(opaque)}\"");
        if (useQop)
            sb.Append($", qop=auth, nc={nc}, cnonce=\"{cnonce}\"");
        return sb.ToString();
    }

    /// <summary>
    /// Splits a challenge's auth-params (<c>realm="x", nonce="y", qop="auth,auth-int"</c>) into a
    /// name → value map. Quoted values may hold commas and backslash-escaped characters; names
    /// compare ignoring case.
    /// </summary>
    internal static Dictionary<string, string> ParseChallenge(string parameter)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var i = 0;
        while (i < parameter.Length)
        {
            while (i < parameter.Length && (parameter[i] == ',' || char.IsWhiteSpace(parameter[i]))) i++;
            var nameStart = i;
            while (i < parameter.Length && parameter[i] != '=' && parameter[i] != ',') i++;
            var name = parameter[nameStart..i].Trim();
            if (i >= parameter.Length || parameter[i] != '=')
                continue;
            i++;
            while (i < parameter.Length && char.IsWhiteSpace(parameter[i])) i++;
            var value = new StringBuilder();
            if (i < parameter.Length && parameter[i] == '"')
            {
                i++;
                while (i < parameter.Length && parameter[i] != '"')
                {
                    if (parameter[i] == '\\' && i + 1 < parameter.Length) i++;
                    value.Append(parameter[i++]);
                }
                i++;
            }
            else
            {
                while (i < parameter.Length && parameter[i] != ',') value.Append(parameter[i++]);
            }
            if (name.Length > 0)
                result[name] = value.ToString().Trim();
        }
        return result;
    }

    private static string NewClientNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    private static string Md5Hex(string text) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    private static string Quote(string value) => value.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
