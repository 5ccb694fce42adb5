using System.Net;
using System.Net.Sockets;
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
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerRequest, string, (int Status, string Body)> _answer;
    private readonly (string User, string Password)? _account;
    private readonly List<(string Method, string PathAndQuery, string Body)> _requests = new();

    public LoopbackHttpDevice(Func<HttpListenerRequest, string, (int Status, string Body)> answer, (string User, string Password)? digestAccount = null)
    {
        _answer = answer;
        _account = digestAccount;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://{Address}/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    /// <summary>host:port, as a device's address.</summary>
    public string Address { get; }

    /// <summary>The requests answered by the test's function (authorized ones only).</summary>
    public IReadOnlyList<(string Method, string PathAndQuery, string Body)> Requests
    {
        get { lock (_requests) return _requests.ToList(); }
    }

    public void Dispose() => _listener.Close();

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }

            var request = context.Request;
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            var response = context.Response;
            var (status, text) = (401, "");
            if (_account is null || Authorized(request))
            {
                lock (_requests) _requests.Add((request.HttpMethod, request.Url!.PathAndQuery, body));
                (status, text) = _answer(request, body);
            }
            else
            {
                response.AddHeader("WWW-Authenticate", $"Digest realm=\"{Realm}\", qop=\"auth\", nonce=\"{Nonce}\", opaque=\"op1\"");
            }
            var bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
            response.Close();
        }
    }

    private bool Authorized(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"];
        if (header is null || !header.StartsWith("Digest ", StringComparison.Ordinal))
            return false;
        var f = Regex.Matches(header, "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]+))")
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
        var ha1 = Md5($"{_account!.Value.User}:{Realm}:{_account.Value.Password}");
        var ha2 = Md5($"{request.HttpMethod}:{f.GetValueOrDefault("uri")}");
        return f.GetValueOrDefault("username") == _account.Value.User
               && f.GetValueOrDefault("uri") == request.RawUrl
               && f.GetValueOrDefault("opaque") == "op1"
               && f.GetValueOrDefault("response") == Md5($"{ha1}:{Nonce}:{f.GetValueOrDefault("nc")}:{f.GetValueOrDefault("cnonce")}:auth:{ha2}");
    }

    private static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
}
