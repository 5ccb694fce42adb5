namespace ZaltaTro.Core.Vpn;

/// <summary>
/// Represents the <c>clients</c> table written by the server-side Flask VPN
/// backend (<c>flask_server/app/vpn_utils.py</c>). <c>Id</c> is the peer's
/// last octet on the VPN subnet -- the server allocates it monotonically per
/// host, so a deleted client's id is never reused.
/// </summary>
public record VpnClient(int Id, string Name, string VpnAddress, string WgPublicKey, bool Enabled);
