namespace ZaltaTro.Core.Vpn;

/// <summary>
/// Injectable DNS-resolution seam used by host probes (e.g. AUTO on-prem
/// detection) so unit tests can drive them without depending on
/// <see cref="System.Net.Dns.GetHostAddressesAsync(string, CancellationToken)"/>.
/// </summary>
public interface IDnsResolver
{
    /// <summary>
    /// Returns a list so callers can handle names that resolve to several addresses or none.
    /// </summary>
    Task<IReadOnlyList<System.Net.IPAddress>> ResolveAsync(string hostname, CancellationToken ct = default);
}
