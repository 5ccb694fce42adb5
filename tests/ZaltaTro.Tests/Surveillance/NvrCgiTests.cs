/*
 * Runs NvrCgiPollClient against LoopbackNvrCgi, a loopback HTTP fake of an NVR's CGI that checks
 * Digest credentials against its own password table. The fake keeps network settings, passwords
 * and a reboot count as public state for the assertions. Each request is authorized first; the
 * path and action then pick a handler. Reads render XML from the current state, and writes update
 * it and answer with one of several result-code elements. Because authorization reads the same
 * Passwords table that modifyUser writes, a password change applies to later requests.
 */
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Surveillance;

/// <summary>
/// An NVR's HTTP CGI on 127.0.0.1 behind Digest (qop=auth), holding its network settings and
/// accounts: reads answer with attributes under &lt;root&gt;, writes with a result code.
/// </summary>
internal sealed class LoopbackNvrCgi : IDisposable
{
    /// <summary>
    /// This is a fixed nonce; DigestCheck.Verify checks each response against it and the opaque
    /// value op.
    /// </summary>
    private const string Nonce = "a1b2c3";
    private readonly LoopbackHttp _http;
    public readonly Dictionary<string, string> Network = new() { ["ip"] = "192.168.1.50", ["submask"] = "255.255.255.0", ["gateway"] = "192.168.1.1", ["on_dhcp"] = "0" };
    public readonly Dictionary<string, string> Passwords = new() { ["admin"] = "pw1", ["default"] = "def" };
    public int Reboots;

    public LoopbackNvrCgi(bool offerChallenge = true)
    {
        _http = new LoopbackHttp((request, body) =>
        {
            // Without offerChallenge a 401 carries no WWW-Authenticate header, which the last test
            // expects the client to report as DigestChallengeMissingException.
            if (!Authorized(request))
                return new Reply(401, "", Headers: offerChallenge
                    ? new() { ["WWW-Authenticate"] = $"Digest realm=\"nvr\", qop=\"auth,auth-int\", nonce=\"{Nonce}\", opaque=\"op\"" }
                    : null);
            var query = request.QueryString;
            // Handlers are chosen by path and action together. reboot.cgi ignores the action, and
            // any unknown pair gets 404.
            return (request.Url!.AbsolutePath, query["action"]) switch
            {
                ("/cgi-bin/magicBox.cgi", "getDeviceType") => new Reply(200, "<root name=\"NVR-16\" mac_addr=\"00:12:34:56:78:9a\" ip=\"127.0.0.1\" version=\"V4.0\" serial=\"SN16\" device_id=\"d16\"/>"),
                ("/cgi-bin/configManager.cgi", "getConfig") => new Reply(200,
                    new XElement("root", new XElement("network", Network.Select(kv => new XAttribute(kv.Key, kv.Value)))).ToString()),
                ("/cgi-bin/configManager.cgi", "setConfig") => SetNetwork(XElement.Parse(query["data"]!).Element("network")!),
                ("/cgi-bin/userManager.cgi", "getUserInfo") => new Reply(200, "<root><users><user id=\"0\" name=\"admin\" group_id=\"1\" used=\"1\"/><user id=\"1\" name=\"default\" group_id=\"2\" used=\"0\"/></users></root>"),
                ("/cgi-bin/userManager.cgi", "modifyUser") => ModifyUser(XElement.Parse(body).Element("user")!),
                ("/cgi-bin/reboot.cgi", _) => new Reply(200, $"<root><code>{Interlocked.Increment(ref Reboots) * 0}</code></root>"),
                _ => new Reply(404, ""),
            };
        });
    }

    public string Address => _http.Address;
    public IReadOnlyList<LoopbackHttp.Request> Requests => _http.Requests;

    public void Dispose() => _http.Dispose();

    private Reply SetNetwork(XElement network)
    {
        // An ip attribute that does not parse is refused with retval 3 and an error text before
        // any setting changes.
        if (!IPAddress.TryParse((string?)network.Attribute("ip"), out _))
            return new Reply(200, "<root><retval>3</retval><error>Invalid IP</error></root>");
        // Every attribute sent is stored, on_dhcp included, and keys that were not sent keep their
        // old values.
        foreach (var attribute in network.Attributes())
            Network[attribute.Name.LocalName] = attribute.Value;
        return new Reply(200, "<root><code>0</code></root>");
    }

    private Reply ModifyUser(XElement user)
    {
        // Only id "0" maps to admin; every other id changes the default account.
        var name = (string)user.Attribute("id")! == "0" ? "admin" : "default";
        Passwords[name] = (string)user.Attribute("password")!;
        return new Reply(200, "<root><rsp_code>0</rsp_code></root>");
    }

    private bool Authorized(LoopbackHttp.Request request) =>
        DigestCheck.Verify(request, "nvr", Nonce, user => Passwords.GetValueOrDefault(user), "op", qop: true);
}

public class NvrCgiTests
{
    [Fact]
    public async Task The_device_list_polls_an_nvr_over_cgi_and_writes_its_network_and_passwords()
    {
        using var nvr = new LoopbackNvrCgi();
        // The 8 s timeout bounds each call, so a hang fails the test instead of stalling it.
        var client = new NvrCgiPollClient(new HttpClient { Timeout = TimeSpan.FromSeconds(8) });

        var info = await client.GetDeviceInfoAsync(nvr.Address, "admin", "pw1");
        var before = await client.GetNetworkConfigAsync(nvr.Address, "admin", "pw1");
        var write = await client.SetNetworkConfigAsync(nvr.Address, "admin", "pw1", "192.168.1.60", "255.255.0.0", "192.168.1.254");
        var after = await client.GetNetworkConfigAsync(nvr.Address, "admin", "pw1");
        var users = await client.GetUserInfoAsync(nvr.Address, "admin", "pw1");
        // The second change uses a wrong password and must fail with 401 in its detail without
        // stopping the batch. The new password contains & and <, so the XML body must escape it
        // for the fake's XElement.Parse to store it intact.
        var passwords = await client.SetUserPasswordBatchAsync([
            new NvrCgiPasswordChangeRequest(nvr.Address, "admin", "pw1", "1", "N3w&<pass>"),
            new NvrCgiPasswordChangeRequest(nvr.Address, "admin", "wrong", "0", "x")]);
        await client.RebootAsync(nvr.Address, "admin", "pw1");

        Assert.Equal(new NvrCgiDeviceInfo("NVR-16", "00:12:34:56:78:9a", "127.0.0.1", "V4.0", "SN16", "d16"), info);
        Assert.Equal(("192.168.1.50", "0"), (before.Ip, before.OnDhcp));
        Assert.Equal(new NvrCgiOperationResult(true, 0, null), write);
        Assert.Equal(("192.168.1.60", "255.255.0.0", "192.168.1.254"), (after.Ip, after.Submask, after.Gateway));
        Assert.Equal(new[] { ("0", "admin", "1"), ("1", "default", "2") }, users.Select(u => (u.Id!, u.Name!, u.GroupId!)));
        Assert.True(passwords[0].Success, passwords[0].Detail);
        Assert.Equal(0, passwords[0].ResultCode);
        Assert.False(passwords[1].Success);
        Assert.Contains("401", passwords[1].Detail);
        Assert.Equal("N3w&<pass>", nvr.Passwords["default"]);
        // admin keeps pw1 because the only successful change targeted id 1.
        Assert.Equal("pw1", nvr.Passwords["admin"]);
        Assert.Equal(1, nvr.Reboots);
        // The new password went in the POST body, never in a URL.
        Assert.DoesNotContain(nvr.Requests, r => r.PathAndQuery.Contains("N3w"));
    }

    [Fact]
    public async Task A_network_batch_reports_each_host_and_tells_a_lost_reply_from_a_refused_one()
    {
        using var nvr = new LoopbackNvrCgi();
        // A device that takes the request and drops the connection, as one changing address does.
        var dropper = new TcpListener(IPAddress.Loopback, 0);
        dropper.Start();
        // Each accepted connection is held for 50 ms and then closed without a reply, so the
        // request goes out but no answer comes back.
        _ = Task.Run(async () => { while (true) { using var c = await dropper.AcceptTcpClientAsync(); await Task.Delay(50); } });
        var client = new NvrCgiPollClient(new HttpClient { Timeout = TimeSpan.FromSeconds(8) });
        var dropped = $"127.0.0.1:{((IPEndPoint)dropper.LocalEndpoint).Port}";
        // A free port with no listener refuses the connection outright.
        var refused = $"127.0.0.1:{Net.FreeTcpPort()}";

        var rows = await client.SetNetworkConfigBatchAsync([
            new NvrCgiNetworkChangeRequest(nvr.Address, "admin", "pw1", "0.0.0.0", "255.255.255.0", "192.168.1.1", "1"),
            new NvrCgiNetworkChangeRequest(nvr.Address, "admin", "pw1", "not-an-ip", "255.255.255.0", "192.168.1.1"),
            new NvrCgiNetworkChangeRequest(refused, "admin", "pw1", "10.0.0.2", "255.0.0.0", "10.0.0.1"),
            new NvrCgiNetworkChangeRequest(dropped, "admin", "pw1", "10.0.0.3", "255.0.0.0", "10.0.0.1")]);
        dropper.Stop();

        // Rows come back in request order, one per request, with failures reported in the row
        // rather than thrown.
        Assert.Equal(new[] { nvr.Address, nvr.Address, refused, dropped }, rows.Select(r => r.DeviceIp));
        Assert.Equal(new[] { true, false, false, false }, rows.Select(r => r.Success));
        Assert.Equal("1", nvr.Network["on_dhcp"]);
        Assert.Equal(3, rows[1].ResultCode);
        Assert.Contains("Rejected by device (code 3: Invalid IP", rows[1].Detail);
        // Only the dropped connection leaves connectivity unknown, since the request may have
        // reached the device. A refused connection is a plain failure with no result code.
        Assert.Equal(new[] { false, false, false, true }, rows.Select(r => r.ConnectivityUnknown));
        Assert.Null(rows[2].ResultCode);
    }

    [Fact]
    public async Task A_401_without_a_digest_challenge_is_its_own_credential_failure()
    {
        using var nvr = new LoopbackNvrCgi(offerChallenge: false);
        var client = new NvrCgiPollClient(new HttpClient());

        var ex = await Assert.ThrowsAsync<DigestChallengeMissingException>(() => client.GetDeviceInfoAsync(nvr.Address, "admin", "pw1"));

        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
        // A single request shows the client does not retry when no challenge is offered.
        Assert.Single(nvr.Requests);
    }

    [Theory]
    [InlineData("<root><code>0</code></root>", true, 0, null)]
    [InlineData("<root><retval> 5 </retval><error> busy </error></root>", false, 5, "busy")]
    [InlineData("<root><rsp_code>-1</rsp_code><error/></root>", false, -1, null)]
    public void A_write_reply_is_read_from_whichever_code_element_the_firmware_uses(string xml, bool success, int code, string? error)
    {
        Assert.Equal(new NvrCgiOperationResult(success, code, error), NvrCgiPollClient.ParseOperationResult(xml));
    }

    [Theory]
    [InlineData("<root><code>ok</code></root>", typeof(InvalidOperationException))]
    [InlineData("<html>Login</html>", typeof(InvalidOperationException))]
    [InlineData("code=0", typeof(System.Xml.XmlException))]
    public void A_write_reply_without_a_numeric_code_is_an_error(string body, Type expected)
    {
        Assert.IsType(expected, Record.Exception(() => NvrCgiPollClient.ParseOperationResult(body)));
    }
}
