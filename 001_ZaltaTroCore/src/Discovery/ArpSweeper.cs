using System.Collections.Concurrent;
using System.Net;
using System.Runtime.InteropServices;

namespace ZaltaTro.Core.Discovery;

public class ArpSweeper : IArpSweeper
{
    public const int DefaultSweepConcurrency = 254;

    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern int SendARP(uint destIp, uint srcIp, byte[] macAddr, ref uint macAddrLen);

    public async Task<IReadOnlyList<ArpEntry>> SweepAsync(
        string cidr,
        int maxConcurrent = DefaultSweepConcurrency,
        CancellationToken cancellationToken = default)
    {
        var parts = cidr.Split('/');
        var addressBytes = IPAddress.Parse(parts[0]).GetAddressBytes();
        // A missing or unparsable prefix falls back to /24; out-of-range values are clamped to
        // 0..32.
        var prefix = parts.Length > 1 && int.TryParse(parts[1], out var parsedPrefix) ? Math.Clamp(parsedPrefix, 0, 32) : 24;
        var addressInt = (uint)addressBytes[0] << 24 | (uint)addressBytes[1] << 16 | (uint)addressBytes[2] << 8 | addressBytes[3];
        var hostBits = 32 - prefix;
        // Host count as ulong so /0 (2^32) fits: /24 gives 256, /16 gives 65536.
        var usableHostCount = hostBits == 32 ? 4294967296UL : 1UL << hostBits;
        // C# masks a uint shift count to five bits, so shifting by 32 would leave all ones; /0
        // needs an explicit zero mask.
        var mask = hostBits >= 32 ? 0u : uint.MaxValue << hostBits;
        var network = addressInt & mask;

        if (usableHostCount > 65536)
        {
            throw new ArgumentException($"CIDR prefix /{prefix} implies {usableHostCount} hosts -- refusing to sweep wider than a /16 (65536 hosts) at once.", nameof(cidr));
        }

        // /32 probes only the address and /31 both addresses; otherwise the network and broadcast
        // addresses are skipped, so /24 probes offsets 1..254.
        var (firstHostOffset, lastHostOffset) = usableHostCount switch
        {
            1UL => (0UL, 0UL),
            2UL => (0UL, 1UL),
            _ => (1UL, usableHostCount - 2UL),
        };

        var semaphore = new SemaphoreSlim(maxConcurrent);
        try
        {
            var tasks = new List<Task<ArpEntry?>>();
            for (var offset = firstHostOffset; offset <= lastHostOffset; offset++)
            {
                var hostIntBe = network + (uint)offset;
                var ipBytes = new byte[] { (byte)(hostIntBe >> 24), (byte)(hostIntBe >> 16), (byte)(hostIntBe >> 8), (byte)hostIntBe };
                var ip = new IPAddress(ipBytes);

                // Waiting before starting each task caps in-flight lookups at maxConcurrent; each
                // task releases its slot in its finally.
                await semaphore.WaitAsync(cancellationToken);
                // LongRunning because the default resolver blocks its thread inside SendARP.
                tasks.Add(Task.Factory.StartNew(
                    async () =>
                    {
                        try { return await ResolveHostAsync(ip); }
                        finally { semaphore.Release(); }
                    },
                    cancellationToken,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default).Unwrap());
            }

            var results = await Task.WhenAll(tasks);
            return results.Where(e => e is not null).Select(e => e!).ToList();
        }
        finally
        {
            semaphore.Dispose();
        }
    }

    public async Task<IReadOnlyList<ArpEntry>> SweepAsync(
        IEnumerable<string> cidrs,
        int maxConcurrent = DefaultSweepConcurrency,
        CancellationToken cancellationToken = default)
    {
        // One entry per MAC, case-insensitive. Entries without a MAC are all kept, after the
        // MAC-keyed ones.
        var byMac = new Dictionary<string, ArpEntry>(StringComparer.OrdinalIgnoreCase);
        var noMac = new List<ArpEntry>();

        foreach (var cidr in cidrs)
        {
            var entries = await SweepAsync(cidr, maxConcurrent, cancellationToken);
            foreach (var entry in entries)
            {
                if (string.IsNullOrEmpty(entry.Mac))
                {
                    noMac.Add(entry);
                }
                else
                {
                    byMac[entry.Mac!] = entry; // last-write-wins across CIDRs for the same device
                }
            }
        }

        return byMac.Values.Concat(noMac).ToList();
    }

    public async Task<string?> ResolveMacAsync(string ip)
    {
        var entry = await ResolveHostAsync(IPAddress.Parse(ip));
        return entry?.Mac;
    }

    protected virtual Task<ArpEntry?> ResolveHostAsync(IPAddress ip)
    {
        return Task.FromResult(ResolveMac(ip));
    }

    private static ArpEntry? ResolveMac(IPAddress ip)
    {
        // Reinterprets the network-order bytes as-is, so the uint keeps them in network order in
        // memory.
        var destIp = BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
        var macBytes = new byte[6];
        var macLen = (uint)macBytes.Length;

        // An all-zero MAC counts as unresolved, the same as a failed call.
        if (SendARP(destIp, 0, macBytes, ref macLen) != 0 || macLen == 0 || IsAllZeroMac(macBytes, (int)macLen))
        {
            return null;
        }

        var mac = string.Join(":", macBytes.Take((int)macLen).Select(b => b.ToString("X2")));
        return new ArpEntry(ip.ToString(), mac);
    }

    internal static bool IsAllZeroMac(byte[] macAddr, int length)
    {
        // A zero length is not treated as all-zero.
        if (length <= 0)
        {
            return false;
        }

        return macAddr.Take(length).All(b => b == 0);
    }
}
