using System.Net;

namespace ZaltaTro.Core.Vpn;

/// <summary>
/// Production <see cref="IDnsResolver"/> backed by the operating system's own
/// resolver (<c>Dns.GetHostAddressesAsync</c>, which uses the machine's
/// configured DNS servers -- not necessarily the VPN's WireGuard-resolved DNS
/// server, which is deliberately ignored entirely per
/// <c>WireGuardPeerConfig</c>'s own doc comment: the companion never tunnels
/// outer WireGuard transport traffic through the tunnel it is building).
/// </summary>
public sealed class SystemDnsResolver : IDnsResolver
{
    public async Task<IReadOnlyList<IPAddress>> ResolveAsync(string hostname, CancellationToken ct = default)
    {
        // Each call goes to the OS resolver, so the answer may come from its cache. Failures such
        // as an unknown host surface as exceptions, which the monitor catches and logs.
        return await Dns.GetHostAddressesAsync(hostname, ct);
    }
}
