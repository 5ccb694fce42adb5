/*
 * Tests that discovery rows from several protocols merge into one row per device, that ARP hosts
 * no other source explains are counted, and that the adoption device type is chosen from the
 * sources first and the model second. The Row helper builds every input row, and the merger's
 * output is then checked field by field.
 */
using ZaltaTro.Core.Adoption;
using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Fleet;

namespace ZaltaTro.Tests.Shell;

public class DiscoveryScanTests
{
    /// <summary>
    /// Builds one discovery row. Its Vendor is the source protocol's name, and ip is forced
    /// non-null with ! so that mDNS and SSDP rows can be built without an address.
    /// </summary>
    private static UnifiedDeviceRow Row(string? ip, string? mac, string name, DiscoverySourceProtocol source,
        DeviceRowAction action = DeviceRowAction.None, object? adopt = null, object? register = null, string status = "") =>
        new()
        {
            Ip = ip!, Mac = mac, Name = name, Vendor = source.ToString(), Status = status, Sources = source,
            Action = action, AdoptPayload = adopt, RegisterPayload = register,
        };

    [Fact]
    public void Rows_of_one_device_merge_by_mac_or_ip_and_keep_the_strongest_action()
    {
        var adopt = new object();
        var register = new object();
        var ping = new[] { Row("10.0.0.5", "aa-bb-cc-00-00-01", "cam-lobby", DiscoverySourceProtocol.Ping, DeviceRowAction.Adopt, adopt, status: "Not adopted") };
        var onvif = new[] { Row("10.0.0.5", null, "10.0.0.5", DiscoverySourceProtocol.Onvif, DeviceRowAction.Register, register: register) };
        // Neither generic row has an IP or a MAC, so nothing can join them to another row and each
        // stays separate.
        var generic = new[] { Row(null, null, "printer._ipp", DiscoverySourceProtocol.Mdns), Row(null, null, "tv", DiscoverySourceProtocol.Ssdp) };
        // The ARP row writes its MAC in upper case with colons, while the ping row writes it in
        // lower case with dashes.
        var arp = new[] { Row("10.0.0.9", "AA:BB:CC:00:00:09", "10.0.0.9", DiscoverySourceProtocol.RawArp) };
        var snmp = new[] { Row("10.0.0.9", null, "core-sw", DiscoverySourceProtocol.Snmp) };

        var merged = UnifiedDiscoveryMerger.Merge(ping, onvif, generic, arp, snmp);

        // Four rows result: the camera from ping and ONVIF, the two generic rows, and the switch
        // from ARP and SNMP.
        Assert.Equal(4, merged.Count);
        var camera = merged[0];
        // The ping row's real name wins over the ONVIF row's name, which is only its IP, and the
        // MAC comes from the one row that had it.
        Assert.Equal(("10.0.0.5", "aa-bb-cc-00-00-01", "cam-lobby", "Not adopted"), (camera.Ip, camera.Mac, camera.Name, camera.Status));
        Assert.Equal(DiscoverySourceProtocol.Ping | DiscoverySourceProtocol.Onvif, camera.Sources);
        // Adopt is kept over Register, yet both payloads reach the merged row.
        Assert.Equal(DeviceRowAction.Adopt, camera.Action);
        Assert.Same(adopt, camera.AdoptPayload);
        Assert.Same(register, camera.RegisterPayload);
        // The SNMP name replaces the ARP row's IP-as-name; the test reads this row at index 3,
        // after the two generic rows.
        Assert.Equal(("core-sw", DiscoverySourceProtocol.RawArp | DiscoverySourceProtocol.Snmp), (merged[3].Name, merged[3].Sources));
    }

    [Fact]
    public void Unrecognized_hosts_are_arp_hosts_no_other_source_found()
    {
        var rows = UnifiedDiscoveryMerger.Merge(
            new[] { Row("10.0.0.5", "AA:BB:CC:00:00:01", "cam", DiscoverySourceProtocol.Ping) },
            new[] { Row("10.0.0.7", null, "10.0.0.7", DiscoverySourceProtocol.RawArp) });
        var arp = new[]
        {
            new ArpEntry("10.0.0.5", "aa-bb-cc-00-00-01"), // found by ping
            new ArpEntry("10.0.0.7", "AA:BB:CC:00:00:07"), // only the raw ARP row itself
            new ArpEntry("10.0.0.8", null),
            new ArpEntry("10.0.0.8", null),
        };

        // The expected 2 are .7, whose only row is raw ARP, and .8, whose two entries count once;
        // .5 is left out because the ping row already found it.
        Assert.Equal(2, UnifiedDiscoveryMerger.CountUnrecognizedHosts(arp, rows));
    }

    [Theory]
    [InlineData(DiscoverySourceProtocol.Ping | DiscoverySourceProtocol.Onvif, "X100", "camera")]
    [InlineData(DiscoverySourceProtocol.Ping, RouterDiscoveryProbe.GenericModel, "router")]
    [InlineData(DiscoverySourceProtocol.Ping, "WiFi-6 AP 1800", "wifi_ap")]
    [InlineData(DiscoverySourceProtocol.Ping, "Laptop", null)]
    public void Adoption_device_type_comes_from_the_sources_then_the_model(DiscoverySourceProtocol sources, string model, string? expected)
    {
        // An ONVIF source makes the row a camera whatever the model; without one, the model
        // decides, and a model that matches nothing gives null.
        Assert.Equal(expected, AdoptionDeviceTypeResolver.Resolve(sources) ?? RouterOrApDeviceType.Resolve(model));
    }
}
