using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Fleet;

/// <summary>NMS / SNMP polling against Debian's snmpd on loopback.</summary>
public class SnmpTests : IClassFixture<Snmpd>
{
    private readonly Snmpd _agent;

    public SnmpTests(Snmpd agent) => _agent = agent;

    private SnmpConnectivityParams Connectivity(string? v3User = null, string authPassword = Snmpd.V3AuthPassword) => new(
        Ip: "", Port: _agent.Port, Version: v3User is null ? "v2c" : "v3", CommunityRo: "public",
        V3Username: v3User!, V3AuthProtocol: "SHA", V3AuthPassword: authPassword, V3PrivProtocol: "AES",
        V3PrivPassword: Snmpd.V3PrivPassword, V3SecurityLevel: "authPriv", V3ContextEngineId: "");

    [Fact]
    public async Task Nms_scan_finds_the_agent_over_v2c_and_confirms_v3_with_its_engine_id()
    {
        var v2 = Assert.Single((await SnmpScanner.ScanAsync("127.0.0.1", Connectivity())).Devices);
        Assert.Equal(("127.0.0.1", Snmpd.SysName, "v2c"), (v2.Ip, v2.SysName, v2.Version));

        var v3 = Assert.Single((await SnmpScanner.ScanAsync("127.0.0.1", Connectivity(Snmpd.V3User))).Devices);
        Assert.Equal("v3", v3.Version);
        Assert.Matches("^[0-9A-F]{10,}$", v3.EngineId);

        // A v3 password the agent refuses leaves the device reported, as v2c.
        var refused = Assert.Single((await SnmpScanner.ScanAsync("127.0.0.1", Connectivity(Snmpd.V3User, "wrongpass99"))).Devices);
        Assert.Equal("v2c", refused.Version);
        Assert.Null(refused.EngineId);
    }

    [Fact]
    public async Task Snmp_poll_client_reads_sysDescr_and_sysName_from_host_and_port()
    {
        var result = await new SnmpPollClient().GetSystemInfoAsync($"127.0.0.1:{_agent.Port}", "public");
        Assert.Equal((Snmpd.SysDescr, Snmpd.SysName), (result!.SysDescr, result.SysName));
    }

    [Fact]
    public async Task Scan_rows_answering_snmp_become_monitored_with_the_first_cloud_profile_that_answers()
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/snmp/credentials", """
            {"credentials":[
              {"device_id":1,"version":"v2c","community_ro":"wrong","enabled":true},
              {"device_id":2,"version":"v2c","community_ro":"public","enabled":true},
              {"device_id":3,"version":"v2c","community_ro":"public","enabled":false}],"total":3}
            """);
        // The profiles the discovery window builds from the tenant's enabled v2c credentials.
        var credentials = await new NmsClient(cloud.Client()).GetCredentialsAsync();
        var profiles = credentials.Credentials
            .Where(c => c.Enabled && c.Version == "v2c" && !string.IsNullOrEmpty(c.CommunityRo))
            .Select(c => new AutoSnmpMonitorCredentialProfile($"tenant-credential-device-{c.DeviceId}", "v2c", c.CommunityRo))
            .ToList();
        var rows = new[]
        {
            Row("127.0.0.1", "aa-bb-cc-00-00-01", DiscoverySourceProtocol.Snmp | DiscoverySourceProtocol.Ping),
            Row("127.0.0.1", "AA:BB:CC:00:00:01", DiscoverySourceProtocol.Snmp),
            Row("127.0.0.9", null, DiscoverySourceProtocol.Ping),
            Row("::1", null, DiscoverySourceProtocol.Snmp),
        };
        using var dir = new TempDir("zt-snmp-");
        var dbPath = dir["monitor.db"];
        try
        {
            var service = new AutoSnmpMonitorService(new SqliteAutoSnmpMonitorStore(dbPath), _agent.Port);

            var batch = await service.ProcessScanResultsAsync(rows, "10.0.0.0/24", profiles);

            Assert.Equal((1, 1), (batch.CandidatesConsidered, batch.NewlyActive));
            var device = Assert.Single(await new AutoSnmpMonitorService(new SqliteAutoSnmpMonitorStore(dbPath)).GetSnapshotAsync());
            Assert.Equal(("10.0.0.0/24|AA:BB:CC:00:00:01", "AA:BB:CC:00:00:01"), (device.DedupeKey, device.Mac));
            Assert.Equal((SnmpMonitoringStatus.Active, Snmpd.SysName, Snmpd.SysDescr, "tenant-credential-device-2", 1),
                (device.Status, device.SysName, device.SysDescr, device.CredentialProfileLabel, device.ConsecutiveSuccessfulPolls));
            Assert.StartsWith("1.3.6.1.4.1.8072.", device.SysObjectId);
            Assert.True(TimeSpan.TryParse(device.SysUpTime, out _));
            Assert.NotNull(device.LastSuccessfulSampleAtUtc);
        }
        finally
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        }
    }

    [Fact]
    public async Task Monitor_retry_over_v3_exclusion_and_a_missing_credential()
    {
        var service = new AutoSnmpMonitorService(new InMemoryAutoSnmpMonitorStore(), _agent.Port);
        var rows = new[] { Row("127.0.0.1", "AA:BB:CC:00:00:02", DiscoverySourceProtocol.Snmp) };

        var none = await service.ProcessScanResultsAsync(rows, "lan", Array.Empty<AutoSnmpMonitorCredentialProfile>());
        Assert.Equal(1, none.NeedsCredential);

        var v3 = new AutoSnmpMonitorCredentialProfile("v3", "v3", "", Snmpd.V3User, "SHA", Snmpd.V3AuthPassword, "AES", Snmpd.V3PrivPassword, "authPriv");
        var retried = await service.RetryAsync("lan|AA:BB:CC:00:00:02", new[] { v3 });
        Assert.Equal((SnmpMonitoringStatus.Active, Snmpd.SysName), (retried!.Status, retried.SysName));
        Assert.Null(await service.RetryAsync("lan|unknown", new[] { v3 }));

        await service.ExcludeAsync("lan|AA:BB:CC:00:00:02");
        var excluded = await service.ProcessScanResultsAsync(rows, "lan", new[] { v3 });
        Assert.Equal((1, 0), (excluded.Excluded, excluded.Updated.Count));
    }

    [Theory]
    [InlineData("10.0.0.0/16", "Too many IPs (65534)")]
    [InlineData("10.0.0.9-3", "Invalid IP range format")]
    [InlineData("10.0.0.0/23", "Too many IPs (510)")]
    [InlineData("10.0.0.300", "Invalid IP address")]
    public async Task Scan_refuses_ranges_it_cannot_or_will_not_sweep(string range, string message)
    {
        var result = await SnmpScanner.ScanAsync(range, Connectivity());
        Assert.False(result.Success);
        Assert.Contains(message, result.ErrorMessage);
    }

    private static UnifiedDeviceRow Row(string ip, string? mac, DiscoverySourceProtocol sources) => new()
    {
        Key = ip + mac, Name = ip, Ip = ip, Type = "switch", Vendor = "", Status = "online", SiteLabel = "",
        LastSeenDisplay = "", Mac = mac, Sources = sources,
    };
}
