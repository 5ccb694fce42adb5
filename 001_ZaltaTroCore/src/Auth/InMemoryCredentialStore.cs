/*
 * Keeps the session token, site ID and VPN client ID in plain fields for the life of the instance;
 * each Clear sets its value back to null, which Load then returns.
 */
namespace ZaltaTro.Core.Auth;

public class InMemoryCredentialStore : ICredentialStore
{
    private string? _token;
    private int? _siteId;
    private int? _vpnClientId;

    public void SaveToken(string token) => _token = token;
    public string? LoadToken() => _token;
    public void ClearToken() => _token = null;
    public void SaveSiteId(int siteId) => _siteId = siteId;
    public int? LoadSiteId() => _siteId;
    public void ClearSiteId() => _siteId = null;
    public void SaveVpnClientId(int clientId) => _vpnClientId = clientId;
    public int? LoadVpnClientId() => _vpnClientId;
    public void ClearVpnClientId() => _vpnClientId = null;
}
