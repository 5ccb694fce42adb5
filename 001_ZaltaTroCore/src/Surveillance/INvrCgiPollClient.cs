namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// HTTP GoAhead CGI client for NVR-ES XmEye P2P channels.
/// Mirrors the v1.13.1 router_mikrotik.py polling pattern.
///
/// Stateless on purpose: each call carries host+credentials, opens a one-shot
/// HttpClient, and disposes it after the call. CgiPollOrchestrator owns the
/// scheduling; this client owns the wire format and parsers.
/// Caller supplies a CancellationToken (typically with a 5s timeout) — the
/// client passes it through to HttpClient.GetAsync / PostAsync.
/// </summary>
public interface INvrCgiPollClient
{
    /// <summary>GET /cgi-bin/magicBox.cgi?action=getDeviceType — model + version.</summary>
    Task<NvrCgiDeviceInfo> GetDeviceInfoAsync(
        string deviceIp, string username, string password,
        CancellationToken cancellationToken = default);

    /// <summary>GET /cgi-bin/configManager.cgi?action=getConfig&amp;name=Network — the reply's XML attributes parsed to IP/Mask/Gateway/DHCP.</summary>
    Task<NvrCgiNetworkConfig> GetNetworkConfigAsync(
        string deviceIp, string username, string password,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// PUT Eth0 IP/Mask/Gateway and (optionally) DHCP via setConfig. Caller is
    /// responsible for causing the device to restart afterwards (recovery path:
    /// factory_reset + dhcpLease + change_ip + UI hint) — the device needs the
    /// reboot to actually adopt the new address, so reflect that in the UI.
    /// </summary>
    Task<NvrCgiOperationResult> SetNetworkConfigAsync(
        string deviceIp, string username, string password,
        string newIp, string newSubmask, string newGateway,
        string onDhcp = "0",
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Batch variant — apply network changes to multiple cameras and report
    /// per-host outcomes. Designed for VpIp Network Conflict mode where N
    /// cameras need DHCP:"1" set simultaneously. Operations are sequential
    /// (one HTTP per host, no parallelism) so the route + NIC + ARP gets a
    /// clean slate per device, and per-host failures don't abort the batch.
    /// Each result row carries Success + Message + ResultCode + Duration so
    /// the operator gets immediate proof of which devices took.
    /// </summary>
    Task<IReadOnlyList<NvrCgiBatchItemResult>> SetNetworkConfigBatchAsync(
        IEnumerable<NvrCgiNetworkChangeRequest> requests,
        CancellationToken cancellationToken = default);

    /// <summary>GET /cgi-bin/reboot.cgi — triggers factory_restart + dhcpLease3 on the device per v1.13.1 storage_sync.py.</summary>
    Task RebootAsync(
        string deviceIp, string username, string password,
        CancellationToken cancellationToken = default);

    /// <summary>GET /cgi-bin/userManager.cgi?action=getUserInfo — returns one entry per Name.N for each configured user.</summary>
    Task<IReadOnlyList<NvrCgiUserInfo>> GetUserInfoAsync(
        string deviceIp, string username, string password,
        CancellationToken cancellationToken = default);

    /// <summary>POST /cgi-bin/userManager.cgi?action=modifyUser — sets the target user's password (the device hashes with its internal salt).</summary>
    Task<NvrCgiOperationResult> SetUserPasswordAsync(
        string deviceIp, string username, string password,
        string targetUserId, string newPassword,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Batch variant — change password (and optionally username) for the
    /// Default or Admin user across multiple cameras. Operations are
    /// sequential, per-host failures don't abort the batch, per-row
    /// outcomes carry signal-first diagnostics so the operator knows
    /// immediately which devices took and which rejected.
    /// </summary>
    Task<IReadOnlyList<NvrCgiBatchItemResult>> SetUserPasswordBatchAsync(
        IEnumerable<NvrCgiPasswordChangeRequest> requests,
        CancellationToken cancellationToken = default);
}
