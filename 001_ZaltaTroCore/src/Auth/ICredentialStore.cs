namespace ZaltaTro.Core.Auth;

/// <summary>
/// Bearer-token persistence. Distinct from <see cref="ILocalDeviceCredentialStore"/>,
/// which stores credentials *of the devices we manage* — that's a different sensitivity
/// level and a different lifecycle, so they don't share an interface.
/// </summary>
public interface ICredentialStore
{
    void SaveToken(string token);
    string? LoadToken();
    void ClearToken();

    /// <summary>Remember which site this identity belongs to.</summary>
    void SaveSiteId(int siteId);
    /// <summary>
    /// Null when nothing is stored.
    /// </summary>
    int? LoadSiteId();
    void ClearSiteId();

    /// <summary>Remember the VPN client this identity acts for.</summary>
    void SaveVpnClientId(int clientId);
    int? LoadVpnClientId();
    void ClearVpnClientId();
}
