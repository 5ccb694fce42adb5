using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.SyncAgent.Polling;

/// <summary>
/// Polls one device locally through the driver its plan names, as the app's device list polls
/// it: nvr over ONVIF, camera_xai and camera_older over their CGI clients, switch / cgi_switch and
/// router over theirs, and the unauthenticated probe for the rest.
/// </summary>
public sealed class LocalDevicePoller
{
    private readonly INvrCgiPollClient _nvrCgiPollClient;
    private readonly ICameraOlderCgiPollClient _cameraOlderCgiPollClient;
    private readonly IOnvifDeviceClient _onvifDeviceClient;
    private readonly ISwitchCgiPollClient _switchCgiPollClient;
    private readonly IRouterCgiPollClient _routerCgiPollClient;
    private readonly IDeviceCgiProbe _deviceCgiProbe;

    public LocalDevicePoller(
        INvrCgiPollClient nvrCgiPollClient,
        ICameraOlderCgiPollClient cameraOlderCgiPollClient,
        IOnvifDeviceClient onvifDeviceClient,
        ISwitchCgiPollClient switchCgiPollClient,
        IRouterCgiPollClient routerCgiPollClient,
        IDeviceCgiProbe deviceCgiProbe)
    {
        _nvrCgiPollClient = nvrCgiPollClient;
        _cameraOlderCgiPollClient = cameraOlderCgiPollClient;
        _onvifDeviceClient = onvifDeviceClient;
        _switchCgiPollClient = switchCgiPollClient;
        _routerCgiPollClient = routerCgiPollClient;
        _deviceCgiProbe = deviceCgiProbe;
    }

    /// <summary>
    /// Returns the driver's short detail (firmware, model, name). Attempt failures surface as
    /// <see cref="LocalPollExecutor"/> throws them. Every branch but the probe needs
    /// <paramref name="credential"/>, which the caller fills for plans that require one.
    /// </summary>
    public Task<string> PollAsync(FleetDevice device, LocalPollPlan plan, DeviceCredential? credential, CancellationToken cancellationToken = default) =>
        LocalPollExecutor.PollAsync(plan, async (driverKey, pollToken) =>
        {
            if (driverKey == "nvr")
            {
                var info = await _onvifDeviceClient.GetDeviceInformationAsync($"http://{device.Ip}/onvif/device_service", credential!.Username, credential.Password, pollToken);
                return info.FirmwareVersion ?? info.Model ?? "";
            }
            else if (driverKey == "camera_xai")
            {
                var info = await _nvrCgiPollClient.GetDeviceInfoAsync(device.Ip, credential!.Username, credential.Password, pollToken);
                return info.Version ?? "";
            }
            else if (driverKey == "camera_older")
            {
                var info = await _cameraOlderCgiPollClient.GetDeviceInfoAsync(device.Ip, credential!.Username, credential.Password, pollToken);
                return info.Oem;
            }
            else if (driverKey is "switch" or "cgi_switch")
            {
                var sysInfo = await _switchCgiPollClient.GetSysInfoAsync(device.Ip, credential!.Username, credential.Password, pollToken);
                return sysInfo.TryGetProperty("data", out var data) && data.TryGetProperty("sysName", out var sysName) ? sysName.GetString() ?? "" : "";
            }
            else if (driverKey == "router")
            {
                var sysInfo = await _routerCgiPollClient.GetSystemInfoAsync(device.Ip, credential!.Password, pollToken);
                return sysInfo.TryGetProperty("model", out var model) ? model.GetString() ?? "" : "";
            }
            else
            {
                // No answer from the probe counts as an attempt failure, like any unreachable device.
                var probe = await _deviceCgiProbe.ProbeAsync(device.Ip, device.Mac)
                    ?? throw new InvalidOperationException($"no response from the probe at {device.Ip}");
                return probe.Model;
            }
        }, cancellationToken);
}
