using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ZaltaTro.Core.Auth;

/// <summary>
/// PKCE (RFC 7636) pair for the Google sign-in: a random verifier and its S256 challenge.
/// </summary>
public static class PkceGenerator
{
    public static (string Verifier, string Challenge) Generate()
    {
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return (verifier, challenge);
    }

    internal static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>
/// The random OAuth <c>state</c> value the callback must echo back unchanged.
/// </summary>
public static class OAuthStateGenerator
{
    public static string Generate() => PkceGenerator.Base64Url(RandomNumberGenerator.GetBytes(16));
}

/// <summary>
/// The Google authorization URL for the code flow with PKCE and a loopback redirect.
/// </summary>
public static class GoogleAuthUrlBuilder
{
    private const string AuthorizationEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";

    public static string Build(string clientId, string redirectUri, string codeChallenge, string state)
    {
        var query = new Dictionary<string, string>
        {
            ["client_id"] = clientId,
            ["redirect_uri"] = redirectUri,
            ["response_type"] = "code",
            ["scope"] = "openid email profile",
            ["code_challenge"] = codeChallenge,
            ["code_challenge_method"] = "S256",
            ["state"] = state,
        };
        return AuthorizationEndpoint + "?" + string.Join("&",
            query.Select(kv => $"{kv.Key}={Uri.EscapeDataString(kv.Value)}"));
    }
}

/// <summary>
/// Listens on a free 127.0.0.1 port for the browser's redirect back from Google and reads
/// <c>code</c>, <c>state</c> and <c>error</c> from it. The error is "timeout" when no callback
/// arrives in time.
/// </summary>
public sealed class LoopbackCodeListener : IDisposable
{
    private readonly TcpListener _listener;

    public LoopbackCodeListener()
    {
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        RedirectUri = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
    }

    public string RedirectUri { get; }

    public async Task<(string? Code, string? State, string? Error)> WaitForCallbackAsync(TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            while (true)
            {
                using var client = await _listener.AcceptTcpClientAsync(cts.Token);
                using var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII, leaveOpen: true);
                // Request line: GET /?code=...&state=... HTTP/1.1
                var requestLine = await reader.ReadLineAsync(cts.Token);
                var parts = requestLine?.Split(' ');
                var query = parts is { Length: >= 2 } ? ParseQuery(parts[1]) : new Dictionary<string, string>();
                query.TryGetValue("code", out var code);
                query.TryGetValue("state", out var state);
                query.TryGetValue("error", out var error);

                // Browsers also ask for /favicon.ico; only a request carrying code or error ends
                // the wait.
                var done = code is not null || error is not null;
                var html = done
                    ? "<html><body>Sign-in complete. You can close this window and return to the app.</body></html>"
                    : "<html><body></body></html>";
                var bytes = Encoding.UTF8.GetBytes(html);
                var header = $"HTTP/1.1 {(done ? "200 OK" : "404 Not Found")}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(header), cts.Token);
                await stream.WriteAsync(bytes, cts.Token);
                if (done)
                    return (code, state, error);
            }
        }
        catch (OperationCanceledException)
        {
            return (null, null, "timeout");
        }
    }

    private static Dictionary<string, string> ParseQuery(string target)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var q = target.IndexOf('?');
        if (q < 0)
            return result;
        foreach (var pair in target[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            var value = eq < 0 ? string.Empty : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
            result[key] = value;
        }
        return result;
    }

    public void Dispose() => _listener.Stop();
}
