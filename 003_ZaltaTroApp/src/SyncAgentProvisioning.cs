using ZaltaTro.Core;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.SyncAgent.Credentials;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZaltaTro.App;

/// <summary>
/// Creates the service API token helpers used by SyncAgent provisioning: a validator that
/// checks a persisted token against the server and a minter that creates a new one from the
/// JWT session.
/// </summary>
public static class SyncAgentProvisioning
{
    internal const string ServiceTokenName = "FenvoRix SyncAgent Service";

    /// <summary>
    /// Writes the bundle the sync agent loads: the session's API token, the service token (the
    /// stored one while it still validates, else a freshly minted one), the site, and the stored
    /// credentials of the exportable devices (the site's devices and cameras with a local poll
    /// plan whose type carries a credential).
    /// </summary>
    public static async Task ProvisionAsync(
        string apiToken,
        ICameraClient cameraClient,
        IDeviceListClient deviceListClient,
        ILocalDeviceCredentialStore localCredentialStore,
        ISyncAgentCredentialStore agentCredentialStore,
        int? siteId,
        Func<string, CancellationToken, Task<bool>>? validateToken = null,
        Func<CancellationToken, Task<string?>>? mintToken = null,
        CancellationToken cancellationToken = default)
    {
        var existing = await agentCredentialStore.LoadAsync(cancellationToken);
        var serviceToken = existing?.ServiceApiToken;
        if (!string.IsNullOrWhiteSpace(serviceToken) && validateToken is not null
            && !await validateToken(serviceToken, cancellationToken))
        {
            serviceToken = null;
        }
        if (string.IsNullOrWhiteSpace(serviceToken) && mintToken is not null)
        {
            serviceToken = await mintToken(cancellationToken);
        }

        // Cameras listed by the camera endpoint are devices too; the device list's row wins when
        // both name the same id.
        var inventory = new List<FleetDevice>(await deviceListClient.GetAllDevicesAsync(bypassCache: true));
        inventory.AddRange((await cameraClient.GetCamerasAsync()).Select(c =>
            new FleetDevice(c.Id, c.Name, "", c.Ip, c.Status, c.Model, c.DeviceType)));
        if (siteId is int site)
        {
            inventory = inventory.Where(d => d.SiteId is null || d.SiteId == site).ToList();
        }

        var exportable = SyncAgentCredentialExport.SelectExportableDeviceIds(localCredentialStore.GetAllDeviceIds(), inventory);
        var deviceTypeById = new Dictionary<int, string>();
        foreach (var device in inventory)
        {
            if (device.DeviceType is not null)
                deviceTypeById.TryAdd(device.Id, device.DeviceType);
        }
        var carried = SyncAgentCredentialSelector.Select(exportable, localCredentialStore.LoadCredential, deviceTypeById);

        await agentCredentialStore.SaveAsync(
            new SyncAgentCredentialBundle(apiToken, carried, siteId, string.IsNullOrWhiteSpace(serviceToken) ? null : serviceToken),
            cancellationToken);
    }

    /// <summary>
    /// Returns a validator that reports whether the candidate token is accepted by the
    /// token usage endpoint.
    /// </summary>
    internal static Func<string, CancellationToken, Task<bool>> CreateServiceTokenValidator()
    {
        // Each call builds its own client and disposes it, so the validator holds no state between
        // checks.
        return async (candidate, ct) =>
        {
            using var http = new HttpClient();
            var api = new FenvoRixApiClient(http, () => ServerEndpoint.BaseUrl);
            api.SetBearerToken(candidate);
            // Any non-success status counts as rejected; network errors and cancellation surface
            // as exceptions.
            var response = await api.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/tokens/usage"), ct);
            return response.IsSuccessStatusCode;
        };
    }

    /// <summary>
    /// Returns a minter that creates a write-scoped service token from the JWT session,
    /// or null when the server refuses.
    /// </summary>
    internal static Func<CancellationToken, Task<string?>> CreateServiceTokenMinter(string jwtToken)
    {
        // The cancellation token is ignored because the token creation call takes none.
        return async _ =>
        {
            using var http = new HttpClient();
            var authClient = new AuthClient(new FenvoRixApiClient(http, () => ServerEndpoint.BaseUrl));
            var result = await authClient.CreateApiTokenAsync(jwtToken, "write", ServiceTokenName);
            // A refused request yields null rather than an exception, so callers must test for
            // null.
            return result.Success ? result.Token : null;
        };
    }
}
