using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// The device answered 401 without offering HTTP Digest, so the Digest exchange cannot go on.
/// Carries status 401, so callers that treat an Unauthorized <see cref="HttpRequestException"/>
/// as "credentials rejected" treat this the same way.
/// </summary>
public class DigestChallengeMissingException : HttpRequestException
{
    public DigestChallengeMissingException(string deviceIp)
        : base($"Device at {deviceIp} answered 401 without a Digest challenge.", null, HttpStatusCode.Unauthorized)
    {
    }
}

/// <summary>
/// HTTP Digest (RFC 7616, MD5) for the camera/NVR LAN CGIs, shared by every CGI client. The
/// request goes out once without credentials; a 401 carrying a Digest challenge is answered by
/// sending it again with the computed Authorization header.
/// </summary>
public static class XaiCgiDigest
{
    /// <summary>GET <paramref name="pathAndQuery"/> on <c>http://deviceIp</c> with Digest auth.</summary>
    public static Task<HttpResponseMessage> GetAsync(HttpClient httpClient, string deviceIp, string pathAndQuery,
        string username, string password, CancellationToken cancellationToken = default) =>
        SendAsync(httpClient, HttpMethod.Get, deviceIp, pathAndQuery, null, username, password, cancellationToken);

    /// <summary>
    /// Sends one request with Digest auth. <paramref name="content"/> builds the body afresh for
    /// each attempt, since a sent body cannot be sent twice. The caller owns the response; any
    /// status other than the challenge is returned as it came.
    /// </summary>
    /// <exception cref="DigestChallengeMissingException">The device answered 401 with no Digest challenge.</exception>
    public static async Task<HttpResponseMessage> SendAsync(HttpClient httpClient, HttpMethod method, string deviceIp,
        string pathAndQuery, Func<HttpContent>? content, string username, string password,
        CancellationToken cancellationToken = default)
    {
        var uri = new Uri($"http://{deviceIp}{pathAndQuery}");
        using (var probe = new HttpRequestMessage(method, uri) { Content = content?.Invoke() })
        {
            var first = await httpClient.SendAsync(probe, cancellationToken);
            if (first.StatusCode != HttpStatusCode.Unauthorized)
            {
                return first;
            }

            var challenge = first.Headers.WwwAuthenticate
                .FirstOrDefault(h => string.Equals(h.Scheme, "Digest", StringComparison.OrdinalIgnoreCase));
            first.Dispose();
            if (string.IsNullOrEmpty(challenge?.Parameter))
            {
                throw new DigestChallengeMissingException(deviceIp);
            }

            using var authed = new HttpRequestMessage(method, uri) { Content = content?.Invoke() };
            authed.Headers.Authorization = new AuthenticationHeaderValue("Digest",
                BuildAuthorization(challenge.Parameter, method.Method, uri.PathAndQuery, username, password));
            return await httpClient.SendAsync(authed, cancellationToken);
        }
    }

    /// <summary>
    /// The Authorization parameters answering <paramref name="challenge"/> (the WWW-Authenticate
    /// parameters after "Digest"). With <c>qop=auth</c> offered, a fresh client nonce is used and
    /// the nonce count is 1, since every request starts its own exchange.
    /// </summary>
    public static string BuildAuthorization(string challenge, string method, string digestUri, string username,
        string password, string? clientNonce = null)
    {
        var fields = ParseChallenge(challenge);
        fields.TryGetValue("realm", out var realm);
        fields.TryGetValue("nonce", out var nonce);
        fields.TryGetValue("opaque", out var opaque);
        fields.TryGetValue("algorithm", out var algorithm);
        var qopOffered = fields.TryGetValue("qop", out var qopList)
            && qopList.Split(',').Any(q => q.Trim().Equals("auth", StringComparison.OrdinalIgnoreCase));

        var ha1 = Md5Hex($"{username}:{realm}:{password}");
        var ha2 = Md5Hex($"{method}:{digestUri}");
        var sb = new StringBuilder();
        sb.Append($"username=\"{username}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{digestUri}\"");
        if (qopOffered)
        {
            var cnonce = clientNonce ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            const string nc = "00000001";
            sb.Append($", qop=auth, nc={nc}, cnonce=\"{cnonce}\", response=\"{Md5Hex($"{ha1}:{nonce}:{nc}:{cnonce}:auth:{ha2}")}\"");
        }
        else
        {
            sb.Append($", response=\"{Md5Hex($"{ha1}:{nonce}:{ha2}")}\"");
        }
        if (!string.IsNullOrEmpty(opaque)) sb.Append($", opaque=\"{opaque}\"");
        if (!string.IsNullOrEmpty(algorithm)) sb.Append($", algorithm={algorithm}");
        return sb.ToString();
    }

    /// <summary>Splits <c>key="value", key=value</c> pairs; commas inside quotes stay in the value.</summary>
    private static Dictionary<string, string> ParseChallenge(string challenge)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var i = 0;
        while (i < challenge.Length)
        {
            while (i < challenge.Length && (challenge[i] == ',' || char.IsWhiteSpace(challenge[i]))) i++;
            var eq = challenge.IndexOf('=', i);
            if (eq < 0) break;
            var key = challenge[i..eq].Trim();
            i = eq + 1;
            string value;
            if (i < challenge.Length && challenge[i] == '"')
            {
                var close = challenge.IndexOf('"', i + 1);
                if (close < 0) close = challenge.Length;
                value = challenge[(i + 1)..close];
                i = close + 1;
            }
            else
            {
                var comma = challenge.IndexOf(',', i);
                if (comma < 0) comma = challenge.Length;
                value = challenge[i..comma].Trim();
                i = comma;
            }
            fields[key] = value;
        }
        return fields;
    }

    private static string Md5Hex(string text) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
