/*
 * Checks that every cloud client in the Calls table turns a refused call into its own exception
 * type. Each table entry pairs a label with the HTTP method and path the fake cloud must answer, a
 * lambda that makes one call through a new client over the given FenvoRixApiClient, and the
 * expected exception type. The theory runs once per label. It first has the route answer 409 with
 * a JSON detail, then registers the same route again with a 502 HTML page. Both exceptions are
 * then checked for type, for the status read by reflection, and for their message.
 */
using System.Net;
using System.Text.Json;
using ZaltaTro.Core;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.Fiber;
using ZaltaTro.Core.Gateway;
using ZaltaTro.Core.Infra;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Config;

/// <summary>
/// Every cloud client of the device-configuration and infrastructure tabs turns a refused call
/// into its own exception carrying the HTTP status, with the server's detail text when the body
/// has one and its own message naming the status otherwise.
/// </summary>
public class ClientErrorMappingTests
{
    /// <summary>
    /// The method and path must be the route the lambda actually requests, or the scripted error
    /// would not be the answer it gets. Paths carry no query string: the baseline compare call adds
    /// from_id and to_id, and FirmwareTests registers its jobs route the same way. Exception types
    /// need not be unique, since "gateway" and "site vpn" both expect GatewayException. The
    /// infrastructure client builds its route from the "ups" segment passed to its constructor,
    /// giving /api/ups/5.
    /// </summary>
    private static readonly Dictionary<string, (string Method, string Path, Func<FenvoRixApiClient, Task> Call, Type Exception)> Calls = new()
    {
        ["switch config"] = ("GET", "/api/switch-config/5/stp", api => new SwitchConfigClient(api).GetStpAsync(5), typeof(SwitchConfigException)),
        ["switch list"] = ("GET", "/api/switches", api => new SwitchListClient(api).GetSwitchesAsync(), typeof(SwitchListException)),
        ["vlan"] = ("POST", "/api/vlan-config/5/vlans", api => new VlanConfigClient(api).CreateVlanAsync(5, new ZaltaTro.Core.Config.VlanCreate(10)), typeof(VlanConfigException)),
        ["ap config"] = ("GET", "/api/device-config/5/wifi", api => new ApConfigClient(api).GetConfigAsync(5, "wifi"), typeof(ApConfigException)),
        ["ap by mac"] = ("PUT", "/api/devices/aa/config/mesh", api => new ApConfigMacClient(api).UpdateMeshAsync("aa", new MeshUpdate(Enabled: true)), typeof(ApConfigMacException)),
        ["sub-ap"] = ("POST", "/api/subap-config/AC1/aps/m1/reboot", api => new SubApConfigClient(api).RebootSubApAsync("AC1", "m1"), typeof(SubApConfigException)),
        ["wifi template"] = ("DELETE", "/api/wifi-templates/3", api => new WifiTemplateClient(api).DeleteTemplateAsync(3), typeof(WifiTemplateException)),
        ["config template"] = ("DELETE", "/api/config-templates/m1", api => new ConfigTemplateClient(api).DeleteAsync("m1"), typeof(ConfigTemplateException)),
        ["config backup"] = ("POST", "/api/config-mgmt/configs/5/backup", api => new ConfigMgmtClient(api).BackupAsync(5), typeof(ConfigMgmtException)),
        ["baseline"] = ("GET", "/api/baseline/compare", api => new BaselineClient(api).CompareAsync(1, 2), typeof(BaselineException)),
        ["device groups"] = ("DELETE", "/api/device-groups/4", api => new DeviceGroupsClient(api).DeleteGroupAsync(4), typeof(DeviceGroupsException)),
        ["firmware"] = ("POST", "/api/firmware/upgrade", api => new FirmwareClient(api).UpgradeAsync(5, "2.0"), typeof(FirmwareException)),
        ["qr import"] = ("POST", "/api/config-mgmt/configs/import", api => new QrConfigImportClient(api).ImportAsync(new QrConfigPayload(5, "")), typeof(QrConfigImportException)),
        ["router"] = ("DELETE", "/api/routers/5", api => new RouterClient(api).DeleteAsync(5), typeof(RouterException)),
        ["wlc"] = ("DELETE", "/api/wlc/5", api => new WlcClient(api).DeleteAsync(5), typeof(WlcException)),
        ["kvm"] = ("DELETE", "/api/kvm/5", api => new KvmClient(api).DeleteAsync(5), typeof(KvmException)),
        ["nas"] = ("GET", "/api/power/nas-status", api => new NasClient(api).GetDevicesAsync(), typeof(NasException)),
        ["power"] = ("DELETE", "/api/power/devices/5", api => new PowerManagementClient(api).DeleteDeviceAsync(5), typeof(PowerManagementException)),
        ["env sensor"] = ("DELETE", "/api/env-sensors/5", api => new EnvSensorClient(api).DeleteAsync(5), typeof(EnvSensorException)),
        ["infra device"] = ("DELETE", "/api/ups/5", api => new InfraDeviceClient(api, "ups").DeleteAsync("UPS", 5), typeof(InfraDeviceException)),
        ["gateway"] = ("DELETE", "/api/sites/5", api => new GatewayClient(api).DeleteSiteAsync(5), typeof(GatewayException)),
        ["site vpn"] = ("DELETE", "/api/vpn/sites/5/connect", api => new ZaltaTro.Core.Gateway.VpnClient(api).DisconnectAsync(5), typeof(GatewayException)),
        ["pon"] = ("POST", "/api/pon/5/write-memory", api => new PonClient(api).WriteMemoryAsync(5), typeof(PonException)),
        ["onu assignment"] = ("GET", "/api/onu-profiles", api => new OnuAssignmentClient(api).GetProfilesAsync(), typeof(OnuAssignmentException)),
        ["pon speed test"] = ("GET", "/api/xadmin/speedtest/targets", api => new PonSpeedTestClient(api).GetTargetsAsync(), typeof(PonSpeedTestException)),
        ["fiber health"] = ("GET", "/api/onu/fiber-health", api => new FiberHealthClient(api).GetHealthAsync(), typeof(FiberHealthException)),
    };

    /// <summary>
    /// Each key becomes its own theory case, so a failing client shows up by its label rather than
    /// as one combined failure.
    /// </summary>
    public static TheoryData<string> Clients => new(Calls.Keys);

    [Theory]
    [MemberData(nameof(Clients))]
    public async Task Refused_call_throws_the_clients_exception_with_status_and_reason(string client)
    {
        var (method, path, call, exceptionType) = Calls[client];
        // The 409 body carries a JSON "detail" string, which the client is expected to use as its
        // whole message.
        var cloud = new FakeCloud().OnJson(method, path, """{"detail":"site is read-only"}""", HttpStatusCode.Conflict);

        // ThrowsAnyAsync<Exception> accepts any derived type, so the exact client exception is
        // checked afterwards with IsAssignableFrom, which also allows a subclass.
        var withDetail = await Assert.ThrowsAnyAsync<Exception>(() => call(cloud.Client()));
        // Registering the same method and path again makes later calls get the new answer, as
        // FirmwareTests also relies on. The HTML body has no detail to read, so this exercises the
        // client's own fallback message.
        cloud.On(method, path, (_, _) => new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>bad gateway</html>") });
        // A fresh client is taken from the fake cloud for the second call rather than reusing the
        // first one.
        var withoutDetail = await Assert.ThrowsAnyAsync<Exception>(() => call(cloud.Client()));

        Assert.IsAssignableFrom(exceptionType, withDetail);
        Assert.IsAssignableFrom(exceptionType, withoutDetail);
        // The message must equal the detail text exactly, with no status prefix or other wording
        // added.
        Assert.Equal((409, "site is read-only"), (StatusOf(withDetail), withDetail.Message));
        Assert.Equal(502, StatusOf(withoutDetail));
        // The message without a detail only has to contain the status number; the rest of its
        // wording is left to each client.
        Assert.Contains("502", withoutDetail.Message);
    }

    /// <summary>
    /// The exception types share no base type here that exposes the status, so it is read by
    /// reflection. This throws if a type has no StatusCode property. The (int) unboxing also needs
    /// the property to be exactly int, so an enum or long would fail the cast.
    /// </summary>
    private static int StatusOf(Exception ex) => (int)ex.GetType().GetProperty("StatusCode")!.GetValue(ex)!;
}
