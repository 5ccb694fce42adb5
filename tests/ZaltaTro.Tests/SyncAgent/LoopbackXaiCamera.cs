using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.SyncAgent;

/// <summary>
/// A camera_xai device on 127.0.0.1 for the agent's tests: its CGI behind HTTP Digest (RFC 2069
/// form, checked against the one account it has), answering the device-type read and the reboot.
/// </summary>
internal sealed class LoopbackXaiCamera : IDisposable
{
    private const string Realm = "xai";
    private const string Nonce = "5f1c0d3e";
    private readonly LoopbackHttp _http;
    private int _reboots;

    public LoopbackXaiCamera(string username, string password)
    {
        _http = new LoopbackHttp((request, _) =>
        {
            if (!DigestCheck.Verify(request, Realm, Nonce, user => user == username ? password : null, opaque: null, qop: false))
                return new Reply(401, "", Headers: new() { ["WWW-Authenticate"] = $"Digest realm=\"{Realm}\", nonce=\"{Nonce}\"" });
            switch (request.Url.AbsolutePath)
            {
                case "/cgi-bin/magicBox.cgi":
                    return new Reply(200, "<root name=\"cam-1\" mac_addr=\"00:11:22:33:44:55\" ip=\"127.0.0.1\" version=\"V5.2.1\" serial=\"SN1\" device_id=\"d1\"/>");
                case "/cgi-bin/reboot.cgi":
                    Interlocked.Increment(ref _reboots);
                    return new Reply(200, "<root><code>0</code></root>");
                default:
                    return new Reply(404, "");
            }
        });
    }

    /// <summary>host:port, as a device row's ip.</summary>
    public string Address => _http.Address;

    public int Reboots => Volatile.Read(ref _reboots);

    public void Dispose() => _http.Dispose();
}

/// <summary>The test's own data protector (DPAPI is Windows'): a reversible byte mask.</summary>
internal sealed class MaskingProtector : ZaltaTro.SyncAgent.Credentials.IDataProtector
{
    public byte[] Protect(byte[] plaintext) => plaintext.Select(b => (byte)(b ^ 0x5A)).ToArray();
    public byte[] Unprotect(byte[] ciphertext) => Protect(ciphertext);
}
