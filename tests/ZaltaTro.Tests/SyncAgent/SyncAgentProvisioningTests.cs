/*
 * Checks that provisioning builds the agent's credential bundle from the session token, the
 * cloud's device and camera inventories, and the local credential store, and saves it so another
 * store instance over the same file can load it. The service token already in the bundle is passed
 * to the validate delegate first. Because that delegate refuses it, the mint delegate supplies a
 * new one.
 */
using ZaltaTro.App;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.SyncAgent.Credentials;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.SyncAgent;

public class SyncAgentProvisioningTests : IDisposable
{
    private readonly TempDir _dir = new("provision-");

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Provisioning_writes_the_bundle_the_agent_loads()
    {
        // Inventory: camera 1 and access point 2 on site 7, camera 4 on site 8, plus camera 6 from
        // the camera list, which carries no site_id.
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/devices", """
                [{"id":1,"name":"cam","mac":"m1","ip":"10.0.0.5","status":"online","device_type":"camera_xai","site_id":7},
                 {"id":2,"name":"ap","mac":"m2","ip":"10.0.0.6","status":"online","device_type":"wifi_ap","site_id":7},
                 {"id":4,"name":"other site","mac":"m4","ip":"10.0.0.8","status":"online","device_type":"camera_xai","site_id":8}]
                """)
            .OnJson("GET", "/api/cameras", """[{"id":6,"name":"old cam","ip":"10.0.0.9","device_type":"camera_older","status":"online"}]""");
        var api = cloud.Client();
        var local = new InMemoryLocalDeviceCredentialStore();
        // Credentials exist for five ids, including 5, which no inventory lists.
        foreach (var id in new[] { 1, 2, 4, 5, 6 })
            local.SaveCredential(id, "admin", $"pw{id}");
        var agentStore = new SyncAgentCredentialStore(new MaskingProtector(), _dir["bundle.bin"]);
        // The previous bundle's service token "revoked" is what the validate delegate must
        // receive.
        await agentStore.SaveAsync(new SyncAgentCredentialBundle("old-session", [], 7, ServiceApiToken: "revoked"));
        var validated = new List<string>();

        await SyncAgentProvisioning.ProvisionAsync(
            "session-jwt", new CameraClient(api), new DeviceListClient(api), local, agentStore, 7,
            validateToken: (token, _) => { validated.Add(token); return Task.FromResult(false); },
            mintToken: _ => Task.FromResult<string?>("minted-service-token"));

        // Read back through a separate store instance over the same file with the same protector.
        var bundle = await new SyncAgentCredentialStore(new MaskingProtector(), _dir["bundle.bin"]).LoadAsync();
        Assert.NotNull(bundle);
        // Validation ran exactly once, on the old service token.
        Assert.Equal(["revoked"], validated);
        // The API token becomes the new session token; the old bundle's "old-session" is replaced.
        Assert.Equal("session-jwt", bundle.ApiToken);
        Assert.Equal("minted-service-token", bundle.ServiceApiToken);
        // Site 7 comes from the argument; camera 6 is kept even though its row has no site.
        Assert.Equal(7, bundle.SiteId);
        // wifi_ap carries no credential, 4 is another site's, 5 is in no inventory.
        Assert.Equal([new SyncAgentDeviceCredential(1, "admin", "pw1"), new SyncAgentDeviceCredential(6, "admin", "pw6")], bundle.DeviceCredentials);
    }
}
