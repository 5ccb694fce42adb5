/*
 * Lists the /24 ranges of this machine's active IPv4 addresses. Interfaces that are up and not
 * loopback are read with Ethernet and Wi-Fi ones first, so their ranges lead the list. Each
 * address is widened to its first three octets plus .0/24 whatever its real mask, and repeats are
 * dropped.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZaltaTro.Core.Discovery;

public static class LocalSubnetDetector
{
    private static readonly NetworkInterfaceType[] PhysicalTypes =
    {
        NetworkInterfaceType.Ethernet,
        NetworkInterfaceType.Wireless80211,
    };

    public static IReadOnlyList<string> DetectLocalSubnetCidrs()
    {
        var candidates = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .OrderByDescending(nic => PhysicalTypes.Contains(nic.NetworkInterfaceType));

        var cidrs = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var nic in candidates)
        {
            foreach (var addr in nic.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily == AddressFamily.InterNetwork &&
                    !IsPointToPoint(addr))
                {
                    var bytes = addr.Address.GetAddressBytes();
                    var cidr = $"{bytes[0]}.{bytes[1]}.{bytes[2]}.0/24";
                    if (seen.Add(cidr))
                    {
                        cidrs.Add(cidr);
                    }
                }
            }
        }

        // Callers get an exception rather than an empty list when no usable address exists.
        if (cidrs.Count == 0)
        {
            throw new InvalidOperationException("No active IPv4 network interface found.");
        }

        return cidrs;
    }

    /// <summary>
    /// Prefixes of 31 or 32 bits are skipped; where the platform can't report the prefix length,
    /// the address is kept.
    /// </summary>
    private static bool IsPointToPoint(UnicastIPAddressInformation addr)
    {
        try
        {
            return addr.PrefixLength >= 31;
        }
        catch (PlatformNotSupportedException)
        {
            return false;
        }
    }
}
