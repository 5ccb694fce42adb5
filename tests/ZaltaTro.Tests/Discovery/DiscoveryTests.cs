/*
 * Runs LAN device discovery end to end with no real network. An ArpSweeper subclass answers from a
 * fixed table, one loopback HTTP server plays every device by host and path, and loopback UDP
 * responders answer the mDNS, SSDP and WS-Discovery queries with hand-built packets. Each test
 * builds a DiscoveryService from these parts. It then checks which devices come back and, where it
 * matters, which hosts were never contacted. The helpers at the end build the DNS and SOAP bytes
 * the responders send and read the question name out of each query.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Discovery;

/// <summary>
/// LAN discovery over loopback: the devices answer on 127.0.0.x through one loopback HTTP server,
/// and the multicast protocols are sent to loopback UDP responders. The OUI filter is process-wide,
/// so every test that relies on it lives in this class.
/// </summary>
public class DiscoveryTests
{
    /// <summary>The LAN's ARP answers: the sweep's own host lookup (SendARP) is Windows-only.</summary>
    private sealed class LoopbackArpSweeper : ArpSweeper
    {
        /// <summary>
        /// Only these four hosts have a MAC, so every other address in a swept range resolves to
        /// null. The 00:4F:4E entries match the built-in vendor prefix (see the OUI theory below).
        /// 11:22:33 matches no prefix, and A4:CF:12 matches only after a prefix sync or SetPrefixes
        /// has added it.
        /// </summary>
        public static readonly Dictionary<string, string> Table = new()
        {
            ["127.0.0.2"] = "00:4F:4E:00:00:02",
            ["127.0.0.3"] = "00:4F:4E:00:00:03",
            ["127.0.0.4"] = "11:22:33:44:55:04",
            ["127.0.0.5"] = "A4:CF:12:00:00:05",
        };

        /// <summary>
        /// Replaces the platform lookup so the sweep runs anywhere; a miss yields a completed task
        /// holding null rather than an exception.
        /// </summary>
        protected override Task<ArpEntry?> ResolveHostAsync(IPAddress ip) =>
            Task.FromResult(Table.TryGetValue(ip.ToString(), out var mac) ? new ArpEntry(ip.ToString(), mac) : null);
    }

    /// <summary>.2 answers the sysinfo CGI, .3 is a LuCI router, .4 (not a vendor MAC) answers sys_dev, .5 answers nothing.</summary>
    private static (int, string) Devices(LoopbackHttp.Request r) => (r.Host, r.Method, r.Target) switch
    {
        ("127.0.0.2", "POST", "/cgi-bin/sysinfo") when r.Body == "opcode=1" => (200, """{"PRODUCTNAME":"AP-300","NAME":"lobby-ap","SERIALNO":"SN-2"}"""),
        ("127.0.0.3", "GET", "/cgi-bin/luci") => (403, "<html>LuCI - OpenWrt</html>"),
        ("127.0.0.4", "POST", "/cgi-bin/sys_dev") => (200, """{"PRODUCTNAME":"SW-8","NAME":"rack-switch","SN":"SN-4"}"""),
        _ => (404, "{}"),
    };

    /// <summary>The probe chain the discovery window builds.</summary>
    private static CompositeDeviceCgiProbe AppProbe(HttpClient http) => new(
        new DeviceCgiProbe(http), new FunnameActionDeviceCgiProbe(http), new SirivisionSwitchCgiProbe(http),
        new HydraHeaderProbe(http), new RouterDiscoveryProbe(http));

    [Fact]
    public async Task Lan_scan_syncs_oui_prefixes_then_probes_only_vendor_macs_of_the_arp_sweep()
    {
        // The prefix list mixes one valid entry with a blank string and a number; the sync still
        // reports success, and the fallback scan below shows A4-CF-12 took effect.
        var cloud = new FakeCloud().OnJson("GET", "/api/mac/oui-prefixes", """{"prefixes":["A4-CF-12"," ",7]}""");
        Assert.True(await OuiPrefixSync.SyncAsync(new ApiAldaTecOuiSource(cloud.Client())));
        using var lan = new LoopbackHttp(Devices);
        using var http = lan.RoutedClient();
        // The routed client sends each request for a 127.0.0.x host to the one loopback server,
        // which hands the host to Devices.
        var service = new DiscoveryService(new LoopbackArpSweeper(), AppProbe(http));
        var cidrs = new[] { "127.0.0.0/29" };

        // Sorting by IP makes the check independent of the order probes finish in; .3's 403 LuCI
        // page is enough for the router probe, which reports the generic model and an empty
        // serial.
        var found = (await service.DiscoverAsync(cidrs)).OrderBy(d => d.Ip).ToList();
        Assert.Equal(new[] { ("127.0.0.2", "AP-300", "SN-2"), ("127.0.0.3", RouterDiscoveryProbe.GenericModel, "") },
            found.Select(d => (d.Ip, d.Model, d.Sn)));
        // Checked against the server's request log, so it shows no probe reached .4 at all, not
        // merely that .4 was left out of the results.
        Assert.DoesNotContain(lan.Requests, r => r.Host == "127.0.0.4");

        // With the OUI fallback a silent vendor MAC is still listed; probing unknown OUIs finds .4.
        var withFallback = await service.DiscoverAsync(cidrs, includeMacOuiFallback: true);
        // .5 has a vendor MAC but answered no probe; with the fallback it is still listed and
        // flagged as identified by OUI only.
        Assert.Contains(withFallback, d => d is { Ip: "127.0.0.5", Mac: "A4:CF:12:00:00:05", IdentifiedByOuiOnly: true });
        // The second positional argument probes hosts whose MAC matches no prefix, so .4 answers
        // its sys_dev CGI; .5 is absent because the OUI fallback is off in this call.
        var everyHost = await service.DiscoverAsync(cidrs, true);
        Assert.Equal(new[] { "127.0.0.2", "127.0.0.3", "127.0.0.4" }, everyHost.Select(d => d.Ip).Order());
    }

    [Fact]
    public async Task Generic_scan_lists_mdns_services_and_ssdp_devices_classified()
    {
        // Answers by question name: the DNS-SD meta query lists two service types, and each type
        // query returns its instances. The IPP answer uses name compression, and the SMB reply is
        // followed by a three-byte datagram too short to be a DNS message. The expected result
        // still has exactly one entry per service type.
        using var mdns = new LoopbackUdp(query => QuestionName(query) switch
        {
            "_services._dns-sd._udp.local" => new[] { PtrAnswer("_services._dns-sd._udp.local", "_ipp._tcp.local"), PtrAnswer("_services._dns-sd._udp.local", "_smb._tcp.local") },
            "_ipp._tcp.local" => new[] { CompressedPtrAnswer("_ipp._tcp.local", "Office Printer") },
            "_smb._tcp.local" => new[] { PtrAnswer("_smb._tcp.local", "store._smb._tcp.local"), new byte[] { 0, 0, 0x84 } },
            _ => Array.Empty<byte[]>(),
        });
        // The same media server answer is sent twice, followed by a root-device answer with no
        // LOCATION; the expected result holds a single SSDP entry.
        var mediaServer = "HTTP/1.1 200 OK\r\nST: urn:schemas-upnp-org:device:MediaServer:1\r\nLOCATION: http://127.0.0.8:8200/desc.xml\r\nSERVER: MiniDLNA\r\n\r\n";
        // Only datagrams that begin with an M-SEARCH request line get answers.
        using var ssdp = new LoopbackUdp(search => Encoding.ASCII.GetString(search).StartsWith("M-SEARCH * HTTP/1.1")
            ? new[] { mediaServer, mediaServer, "HTTP/1.1 200 OK\r\nST: upnp:rootdevice\r\n\r\n" }.Select(Encoding.ASCII.GetBytes)
            : Array.Empty<byte[]>());
        var service = new DiscoveryService(new LoopbackArpSweeper(), AppProbe(new HttpClient()),
            new MdnsDiscoveryClient(mdns.Endpoint), new SsdpDiscoveryClient(ssdp.Endpoint));

        var found = await service.DiscoverGenericAsync(TimeSpan.FromMilliseconds(800));

        // Each _ipp service is a printer, while _smb services and the MiniDLNA media server are
        // both nas. An mDNS entry is named by its full instance name and described by its service
        // type. An SSDP entry is named by its LOCATION URL and described by its SERVER header.
        Assert.Equal(new[]
        {
            new GenericDiscoveredDevice("mdns", "printer", "Office Printer._ipp._tcp.local", "_ipp._tcp.local"),
            new GenericDiscoveredDevice("mdns", "nas", "store._smb._tcp.local", "_smb._tcp.local"),
            new GenericDiscoveredDevice("ssdp", "nas", "http://127.0.0.8:8200/desc.xml", "MiniDLNA"),
        }, found.OrderBy(d => d.Source).ThenBy(d => d.Name));
    }

    [Fact]
    public async Task Onvif_scan_lists_cameras_and_recorders_that_answer_the_probe_with_their_mac()
    {
        // The first two matches echo the probe's MessageID in RelatesTo; the third relates to a
        // different message and is expected to be ignored.
        using var onvif = new LoopbackUdp(probe =>
        {
            var messageId = Regex.Match(Encoding.UTF8.GetString(probe), "<a:MessageID>(.*?)</a:MessageID>").Groups[1].Value;
            return new[]
            {
                ProbeMatch(messageId, "dn:NetworkVideoTransmitter", "onvif://www.onvif.org/type/video_encoder", "http://127.0.0.2/onvif/device_service"),
                ProbeMatch(messageId, "dn:NetworkVideoTransmitter", "onvif://www.onvif.org/type/NVR", "urn:x http://127.0.0.7/onvif/device_service"),
                ProbeMatch("uuid:someone-else", "dn:NetworkVideoTransmitter", "", "http://127.0.0.9/onvif/device_service"),
            };
        });
        var service = new DiscoveryService(new LoopbackArpSweeper(), AppProbe(new HttpClient()), onvifClient: new OnvifWsDiscoveryClient(onvif.Endpoint));

        var found = await service.DiscoverOnvifAsync(TimeSpan.FromMilliseconds(800));

        // The NVR scope sets the third field to true. Its XAddrs lists a non-HTTP URI before the
        // HTTP one, and the HTTP address is the one kept. MACs come from the ARP table, so .2 gets
        // its entry and .7, which has none, gets null.
        Assert.Equal(new[]
        {
            new OnvifProbedDevice("http://127.0.0.2/onvif/device_service", "127.0.0.2", false, "00:4F:4E:00:00:02"),
            new OnvifProbedDevice("http://127.0.0.7/onvif/device_service", "127.0.0.7", true, null),
        }, found.OrderBy(d => d.Ip));
    }

    [Fact]
    public async Task Arp_cache_ping_and_ems_port_sweep_read_the_local_machine()
    {
        // Written in the column layout of the Linux /proc/net/arp table and read back through the
        // path given to ArpCacheReader.
        var arpFile = Path.GetTempFileName();
        await File.WriteAllTextAsync(arpFile,
            "IP address       HW type     Flags       HW address            Mask     Device\n" +
            "192.168.1.20     0x1         0x2         00:4f:4e:aa:bb:cc     *        eth0\n" +
            "192.168.1.21     0x1         0x0         00:00:00:00:00:00     *        eth0\n" +
            "192.168.1.22     0x1         0x2         a4-cf-12-00-00-01     *        eth0\n");
        try
        {
            // The row with flags 0x0 and an all-zero MAC is left out; kept MACs come back
            // upper-case and colon-separated whatever separators the file used.
            Assert.Equal(new[] { new ArpEntry("192.168.1.20", "00:4F:4E:AA:BB:CC"), new ArpEntry("192.168.1.22", "A4:CF:12:00:00:01") },
                await new ArpCacheReader(arpFile).ReadAsync());
        }
        finally
        {
            File.Delete(arpFile);
        }

        // Loopback is always present, so this checks the pinger rather than the network.
        Assert.True(await new SystemPinger().PingAsync("127.0.0.1"));

        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint once the
        // listener has started.
        var ems = new TcpListener(IPAddress.Loopback, 0);
        ems.Start();
        try
        {
            var port = ((IPEndPoint)ems.LocalEndpoint).Port;
            Assert.Equal(new[] { "127.0.0.1" }, await FenvorixEmsDiscovery.ScanAsync(new[] { "127.0.0.0/30" }, port, 1000));
        }
        finally
        {
            ems.Stop();
        }
    }

    /// <summary>
    /// Matching ignores case and separator style; a MAC shorter than a prefix and a null MAC are
    /// never vendor devices.
    /// </summary>
    [Theory]
    [InlineData("00-4f-4e-12-34-56", true)]
    [InlineData("11:22:33:44:55:66", false)]
    [InlineData("00:4F", false)]
    [InlineData(null, false)]
    public void Oui_filter_matches_the_built_in_prefix_whatever_the_separators(string? mac, bool vendor) =>
        Assert.Equal(vendor, OuiFilter.IsAldaTecDevice(mac));

    [Fact]
    public async Task A_failed_prefix_sync_keeps_the_last_list_and_a_sweep_wider_than_a_slash16_is_refused()
    {
        // Sets a known list first, because the filter is shared process-wide and other tests
        // change it.
        OuiFilter.SetPrefixes(new[] { "A4:CF:12" });
        var cloud = new FakeCloud().OnJson("GET", "/api/mac/oui-prefixes", "{}", HttpStatusCode.ServiceUnavailable);
        // A 503 makes the sync return false without clearing the list, so a MAC under A4:CF:12
        // still matches.
        Assert.False(await OuiPrefixSync.SyncAsync(new ApiAldaTecOuiSource(cloud.Client())));
        Assert.True(OuiFilter.IsAldaTecDevice("A4:CF:12:00:00:09"));

        // A /15 covers more addresses than a /16, so the sweep throws before resolving any host.
        await Assert.ThrowsAsync<ArgumentException>(() => new LoopbackArpSweeper().SweepAsync("10.0.0.0/15"));
    }

    /// <summary>
    /// Encodes a dotted name as DNS labels, each prefixed by its UTF-8 byte count and ending with a
    /// zero byte; "_ipp._tcp.local" becomes 4 _ipp 4 _tcp 5 local 0.
    /// </summary>
    private static byte[] DnsName(string name) =>
        name.Split('.').SelectMany(label => new[] { (byte)Encoding.UTF8.GetByteCount(label) }.Concat(Encoding.UTF8.GetBytes(label)))
            .Append((byte)0).ToArray();

    /// <summary>A response (QR, AA) holding one PTR answer.</summary>
    private static byte[] PtrAnswer(string name, string target)
    {
        // Twelve-byte header, all zero except the flag byte and the low byte of the answer count
        // (1); the question count stays 0, so the answer's name starts at offset 12.
        var header = new byte[12];
        header[2] = 0x84;
        header[7] = 1;
        var data = DnsName(target);
        // After the owner name come type 12 (PTR), class 1 (IN), a 32-bit TTL of 120 and a
        // two-byte data length, then the encoded target.
        return header.Concat(DnsName(name)).Concat(new byte[] { 0, 12, 0, 1, 0, 0, 0, 120, 0, (byte)data.Length }).Concat(data).ToArray();
    }

    /// <summary>As responders send it: the instance name ends in a pointer to the answer's own name.</summary>
    private static byte[] CompressedPtrAnswer(string serviceType, string instance)
    {
        // Builds a plain answer with the one-label target "x", whose data is then replaced by a
        // compressed one.
        var answer = PtrAnswer(serviceType, "x");
        var label = Encoding.UTF8.GetBytes(instance);
        var data = new[] { (byte)label.Length }.Concat(label).Concat(new byte[] { 0xC0, 12 }).ToArray();
        // [..^5] drops the old length (2 bytes) and the encoded "x" (3 bytes). The new data is the
        // instance label plus the pointer 0xC0 12, which refers back to the answer name at offset
        // 12. So "Office Printer" expands to "Office Printer._ipp._tcp.local".
        return answer[..^5].Concat(new byte[] { 0, (byte)data.Length }).Concat(data).ToArray();
    }

    /// <summary>
    /// Reads the first question's name assuming no compression: labels start right after the
    /// 12-byte header and stop at a zero length byte.
    /// </summary>
    private static string QuestionName(byte[] query)
    {
        var labels = new List<string>();
        // Each step skips the length byte plus the label; the label 4 _ipp moves i from 12 to 17.
        for (var i = 12; query[i] != 0; i += query[i] + 1)
            labels.Add(Encoding.UTF8.GetString(query, i + 1, query[i]));
        return string.Join(".", labels);
    }

    /// <summary>
    /// Builds a ProbeMatches envelope with one match; relatesTo fills the header's RelatesTo, and
    /// every string is concatenated as given, without XML escaping.
    /// </summary>
    private static byte[] ProbeMatch(string relatesTo, string types, string scopes, string xAddrs) => Encoding.UTF8.GetBytes(
        "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" " +
        "xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\"><s:Header><a:RelatesTo>" + relatesTo + "</a:RelatesTo></s:Header>" +
        "<s:Body><d:ProbeMatches><d:ProbeMatch><d:Types>" + types + "</d:Types><d:Scopes>" + scopes + "</d:Scopes><d:XAddrs>" + xAddrs +
        "</d:XAddrs></d:ProbeMatch></d:ProbeMatches></s:Body></s:Envelope>");
}
