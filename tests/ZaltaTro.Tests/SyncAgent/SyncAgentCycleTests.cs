/*
 * Runs one whole sync-agent cycle against an in-process cloud server and a loopback camera, then
 * checks that cycles refuse to run without usable tokens. The worker is built from a credential
 * bundle store and a machine server config, both written first. The cycle reports device
 * heartbeats, runs queued commands, posts their results and uploads requested clips. The
 * ServerEndpoint collection and ResetForTests in Dispose keep the shared endpoint setting from
 * carrying over into other tests.
 */
using ZaltaTro.CloudStandIn;
using ZaltaTro.Core;
using ZaltaTro.Core.Preferences;
using ZaltaTro.SyncAgent.Credentials;
using ZaltaTro.SyncAgent.Services;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.SyncAgent;

[Collection("ServerEndpoint")]
public class SyncAgentCycleTests : IDisposable
{
    /// <summary>
    /// Holds the bundle file, the server config and the clip segment for this test instance.
    /// </summary>
    private readonly TempDir _dir = new("sync-agent-");

    public void Dispose()
    {
        ServerEndpoint.ResetForTests();
        _dir.Dispose();
    }

    [Fact]
    public async Task One_cycle_polls_pushes_runs_reports_and_relays()
    {
        using var camera = new LoopbackXaiCamera("admin", "cam-secret");
        // Nothing listens on this port, so devices 2 and 3 must come out offline.
        var unreachable = "127.0.0.1:" + Net.FreeTcpPort();
        using var cloud = new CloudStandInServer(["service-token"]);
        cloud.AddDevice(new StandInDevice(1, "cam-1", "00:11:22:33:44:55", camera.Address, "camera_xai", SiteId: 7));
        cloud.AddDevice(new StandInDevice(2, "cam-2", "00:11:22:33:44:56", unreachable, "camera_xai", SiteId: 7));
        cloud.AddDevice(new StandInDevice(3, "nvr-1", "00:11:22:33:44:57", unreachable, "nvr", SiteId: 7));
        // Device 9 points at the working camera but belongs to site 8, while the bundle names site
        // 7; the heartbeat assertion lists only ids 1 to 3, so it gets no heartbeat.
        cloud.AddDevice(new StandInDevice(9, "elsewhere", "00:11:22:33:44:58", camera.Address, "camera_xai", SiteId: 8));
        // Three commands: a reboot the camera supports, an action camera_xai does not support, and
        // a reboot on the nvr device type.
        cloud.QueueCommand(new StandInCommand("c-reboot", 1, "camera_xai", "reboot"));
        cloud.QueueCommand(new StandInCommand("c-unknown-action", 1, "camera_xai", "set_frobnicate"));
        cloud.QueueCommand(new StandInCommand("c-nvr", 3, "nvr", "reboot"));
        var segment = _dir["cam-1_20261213_101500.mp4"];
        await File.WriteAllBytesAsync(segment, [0, 0, 0, 24, 0x66, 0x74, 0x79, 0x70]);
        // The relay request ties the clip id to the segment path and to cam-1's MAC.
        cloud.QueueRelayRequest(new StandInRelayRequest("clip-1", segment, "00:11:22:33:44:55"));
        cloud.Start();

        // The bundle is stored through the masking protector, so no Windows data protection is
        // needed.
        var bundleStore = new SyncAgentCredentialStore(new MaskingProtector(), _dir["bundle.bin"]);
        await bundleStore.SaveAsync(new SyncAgentCredentialBundle(
            "session-token", [new SyncAgentDeviceCredential(1, "admin", "cam-secret")], SiteId: 7, ServiceApiToken: "service-token"));
        var serverConfig = new MachineServerConfigStore(_dir["server.json"]);
        Assert.True(serverConfig.TryWrite(cloud.BaseUrl, out _));

        var ran = await SyncAgentWorker.Create(bundleStore, serverConfig, log: null).RunCycleAsync();

        Assert.True(ran);
        // Device 1 answered its Digest check, so it is online; 2 and 3 could not be reached.
        Assert.Equal([(1, "online"), (2, "offline"), (3, "offline")], cloud.Heartbeats.OrderBy(h => h.DeviceId));
        // Exactly one reboot reached the camera, so neither the unsupported action nor the nvr
        // command touched it.
        Assert.Equal(1, camera.Reboots);
        var results = cloud.Results.ToDictionary(r => r.CommandId);
        Assert.True(results["c-reboot"].Success);
        Assert.False(results["c-unknown-action"].Success);
        // Only the prefix is fixed for the camera_xai case, since that message goes on with text
        // in parentheses; the nvr message below is matched exactly.
        Assert.StartsWith("unsupported tab_or_action: device_type=camera_xai, tab_or_action=set_frobnicate (", results["c-unknown-action"].Message);
        Assert.False(results["c-nvr"].Success);
        Assert.Equal("unsupported tab_or_action: device_type=nvr, tab_or_action=reboot", results["c-nvr"].Message);
        // The uploaded clip bytes must equal the file on disk, unchanged.
        Assert.Equal(await File.ReadAllBytesAsync(segment), cloud.Uploads["clip-1"]);
    }

    [Fact]
    public async Task Cycle_waits_while_the_cloud_refuses_the_bundle_token()
    {
        // The cloud accepts only "service-token", so any other token is refused.
        using var cloud = new CloudStandInServer(["service-token"]);
        cloud.AddDevice(new StandInDevice(1, "cam-1", "00:11:22:33:44:55", "127.0.0.1:" + Net.FreeTcpPort(), "camera_xai"));
        cloud.Start();
        var bundleStore = new SyncAgentCredentialStore(new MaskingProtector(), _dir["bundle.bin"]);
        var serverConfig = new MachineServerConfigStore(_dir["server.json"]);
        serverConfig.TryWrite(cloud.BaseUrl, out _);
        var worker = SyncAgentWorker.Create(bundleStore, serverConfig, log: null);

        // Nothing provisioned yet, then a bundle without a service token whose API token the cloud refuses.
        Assert.False(await worker.RunCycleAsync());
        // This bundle has no service token and no device credentials, and its API token is not in
        // the cloud's accepted set.
        await bundleStore.SaveAsync(new SyncAgentCredentialBundle("expired-session", []));
        Assert.False(await worker.RunCycleAsync());

        // No heartbeat was sent, so neither refused cycle reached device reporting.
        Assert.Empty(cloud.Heartbeats);
    }
}
