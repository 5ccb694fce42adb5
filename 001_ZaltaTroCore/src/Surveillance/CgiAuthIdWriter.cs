/*
 * Sends NVR CGI write requests and turns each reply into a CgiWriteResult. A write first goes out
 * as a Digest GET through the shared poll client. Only a 401 or a missing Digest challenge moves
 * on to the auth.cgi login, which returns an authid. The write is then resent as a plain GET with
 * auth= in the query, and the session is logged out afterwards. Digest writes and authid writes go
 * through the same response mapping.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// SET transport for NVR CGI writes: Digest first, else the auth.cgi authid session exchange,
/// then the write is sent as a GET carrying the authid.
/// </summary>
public class CgiAuthIdWriter
{
    /// <summary>
    /// Logout uses its own timeout, not the caller's token, so a cancelled write still gets its
    /// cleanup request.
    /// </summary>
    private static readonly TimeSpan LogoutTimeout = TimeSpan.FromSeconds(5);
    private readonly NvrCgiPollClient digestClient;
    private readonly HttpClient httpClient;
    public CgiAuthIdWriter(HttpClient httpClient, NvrCgiPollClient digestClient)
    {
        this.httpClient = httpClient;
        this.digestClient = digestClient;
    }

    /// <summary>
    /// Sends one SET CGI request: Digest GET first; on a 401, falls back to the authid session and sends the write with auth=.
    /// The session is logged out afterwards.
    /// </summary>
    public async Task<CgiWriteResult> SendSetAsync(string deviceIp, string pathAndQuery, string username, string password, CancellationToken cancellationToken)
    {
        try
        {
            // Any exception other than an unauthorized one leaves the method without trying the
            // authid path.
            var digestBody = await digestClient.SendDigestGetAsync(deviceIp, pathAndQuery, username, password, cancellationToken);
            return EvaluateSetResponse(digestBody, "Digest", false);
        }
        catch (Exception ex) when (IsUnauthorized(ex)) { /* fall through to the session exchange */ }

        // The login itself goes over Digest, so a device that rejects Digest outright also fails
        // here with a login failure result.
        var (authId, authFailure) = await LoginAsync(deviceIp, username, password, cancellationToken);
        if (authId is null)
            return new CgiWriteResult(false, null, authFailure!, false);

        // This try starts only after a login succeeds, so logout runs only for a session that
        // exists.
        try
        {
            var authedPath = InsertAuth(pathAndQuery, authId);
            // Plain HttpClient GET with no Digest handshake; the authid in the query is the only
            // credential.
            using var response = await httpClient.GetAsync(new Uri($"http://{deviceIp}{authedPath}"), cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new CgiWriteResult(false, null, $"authid write failed (HTTP {(int)response.StatusCode}).", true);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            return EvaluateSetResponse(body, "authid", true);
        }
        finally
        {
            await LogoutAsync(deviceIp, authId);
        }
    }

    /// <summary>Maps a write response to a result: a malformed write response is a clean reject, never an exception. Digest and authid writes share this mapping.</summary>
    private static CgiWriteResult EvaluateSetResponse(string body, string via, bool usedAuthId)
    {
        // A parse failure yields a failed result that still carries the raw body, so callers can
        // inspect it.
        NvrCgiOperationResult write;
        try
        {
            write = NvrCgiPollClient.ParseOperationResult(body);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Xml.XmlException)
        {
            return new CgiWriteResult(false, body, $"{via} write returned an unreadable response.", usedAuthId);
        }
        if (write.Success)
            return new CgiWriteResult(true, body, via, usedAuthId);
        var detail = string.IsNullOrWhiteSpace(write.Error)
            ? $"{via} write rejected (code {write.Code})."
            : $"{via} write rejected (code {write.Code}: {write.Error}).";
        return new CgiWriteResult(false, body, detail, usedAuthId);
    }

    /// <summary>
    /// DigestChallengeMissingException counts as unauthorized, so a device that gives no challenge
    /// still gets the session fallback.
    /// </summary>
    private static bool IsUnauthorized(Exception ex) =>
        (ex is HttpRequestException http && http.StatusCode == HttpStatusCode.Unauthorized)
        || ex is DigestChallengeMissingException;

    /// <summary>Inserts auth=&lt;id&gt; as the first query parameter (the authid is escaped).</summary>
    private static string InsertAuth(string pathAndQuery, string authId)
    {
        var q = pathAndQuery.IndexOf('?');
        var auth = "auth=" + Uri.EscapeDataString(authId);
        // Example: "/cgi/set.cgi?ch=2" becomes "/cgi/set.cgi?auth=ID&ch=2", and "/cgi/set.cgi"
        // becomes "/cgi/set.cgi?auth=ID".
        return q < 0 ? $"{pathAndQuery}?{auth}" : pathAndQuery.Insert(q + 1, auth + "&");
    }

    private async Task<(string? AuthId, string? Failure)> LoginAsync(string deviceIp, string username, string password, CancellationToken ct)
    {
        try
        {
            // Convert.ToHexString gives uppercase hex of the MD5 of "username:password" in UTF-8.
            var encrypt = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes($"{username}:{password}")));
            var data = $"<?xml version='1.0'?><root><encrypt>{encrypt}</encrypt></root>";
            var path = $"/cgi/auth.cgi?act=auth&data={Uri.EscapeDataString(data)}";
            var body = await digestClient.SendDigestGetAsync(deviceIp, path, username, password, ct);
            var root = XDocument.Parse(body).Root;
            var authId = root?.Element("authid")?.Value;
            if (!string.IsNullOrWhiteSpace(authId))
                return (authId!.Trim(), null);
            var code = root?.Element("code")?.Value;
            // The device code is quoted only if it has 1 to 12 digits; anything else gives the
            // generic no-authid message.
            return (null, code is { Length: > 0 and <= 12 } && code.All(char.IsDigit)
                ? $"authid login rejected (code {code})."
                : "authid login returned no authid.");
        }
        catch (HttpRequestException http)
        {
            // A null StatusCode means the request failed before any HTTP response came back.
            return (null, http.StatusCode is { } status ? $"authid login failed (HTTP {(int)status})." : "authid login failed (no HTTP response).");
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Xml.XmlException)
        {
            return (null, "authid login failed (unreadable response).");
        }
    }

    private async Task LogoutAsync(string deviceIp, string authId)
    {
        using var cts = new CancellationTokenSource(LogoutTimeout);
        try
        {
            // The authid goes into the XML as it is, and the whole XML is then URL-escaped into
            // the query.
            var logoutData = $"<?xml version='1.0'?><root><authid>{authId}</authid></root>";
            // The response is disposed unread, and only HTTP and cancellation errors are
            // swallowed, so a failed logout never hides the write result.
            using var response = await httpClient.GetAsync(new Uri($"http://{deviceIp}/cgi/auth.cgi?act=auth_logout&data={Uri.EscapeDataString(logoutData)}"), cts.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        { } // cleanup only
    }
}
