using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaltaTro.Tests.SyncAgent;

/// <summary>
/// A camera_xai device on 127.0.0.1 for the agent's tests: its CGI behind HTTP Digest (RFC 2069
/// form, checked against the one account it has), answering the device-type read and the reboot.
/// </summary>
internal sealed class LoopbackXaiCamera : IDisposable
{
    private const string Realm = "xai";
    private const string Nonce = "5f1c0d3e";
    private readonly HttpListener _listener = new();
    private readonly string _username;
    private readonly string _password;
    private int _reboots;

    public LoopbackXaiCamera(string username, string password)
    {
        _username = username;
        _password = password;
        Address = "127.0.0.1:" + FreePort();
        _listener.Prefixes.Add($"http://{Address}/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    /// <summary>host:port, as a device row's ip.</summary>
    public string Address { get; }

    public int Reboots => Volatile.Read(ref _reboots);

    /// <summary>A loopback port nothing listens on.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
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
            var response = context.Response;
            var body = "";
            if (!Authorized(request))
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", $"Digest realm=\"{Realm}\", nonce=\"{Nonce}\"");
            }
            else if (request.Url!.AbsolutePath == "/cgi-bin/magicBox.cgi")
            {
                body = "<root name=\"cam-1\" mac_addr=\"00:11:22:33:44:55\" ip=\"127.0.0.1\" version=\"V5.2.1\" serial=\"SN1\" device_id=\"d1\"/>";
            }
            else if (request.Url.AbsolutePath == "/cgi-bin/reboot.cgi")
            {
                Interlocked.Increment(ref _reboots);
                body = "<root><code>0</code></root>";
            }
            else
            {
                response.StatusCode = 404;
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            response.ContentType = "application/xml";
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
        var fields = Regex.Matches(header, "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]+))")
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
        var ha1 = Md5($"{_username}:{Realm}:{_password}");
        var ha2 = Md5($"{request.HttpMethod}:{fields.GetValueOrDefault("uri")}");
        return fields.GetValueOrDefault("username") == _username
               && fields.GetValueOrDefault("response") == Md5($"{ha1}:{Nonce}:{ha2}");
    }

    private static string Md5(string text) =>
        Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
}

/// <summary>The test's own data protector (DPAPI is Windows'): a reversible byte mask.</summary>
internal sealed class MaskingProtector : ZaltaTro.SyncAgent.Credentials.IDataProtector
{
    public byte[] Protect(byte[] plaintext) => plaintext.Select(b => (byte)(b ^ 0x5A)).ToArray();
    public byte[] Unprotect(byte[] ciphertext) => Protect(ciphertext);
}
