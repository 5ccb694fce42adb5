using System.Net;

namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Pings every host of a CIDR range so that the operating system's ARP cache fills with the hosts
/// that answer; the cache is then read with an <see cref="IArpCacheReader"/>.
/// </summary>
public sealed class PingSweeper : IPingSweeper
{
    private readonly IPinger _pinger;

    public PingSweeper(IPinger? pinger = null)
    {
        _pinger = pinger ?? new SystemPinger();
    }

    public async Task SweepAsync(string cidr, int maxConcurrent = 254, CancellationToken cancellationToken = default)
    {
        var hosts = IpRangeParser.Parse(cidr);
        if (hosts.Count > 65536)
        {
            throw new ArgumentException($"{cidr} holds {hosts.Count} hosts -- refusing to sweep wider than a /16.", nameof(cidr));
        }

        using var gate = new SemaphoreSlim(Math.Max(1, maxConcurrent));
        var pings = new List<Task>(hosts.Count);
        foreach (var host in hosts)
        {
            await gate.WaitAsync(cancellationToken);
            pings.Add(Task.Run(async () =>
            {
                try
                {
                    await _pinger.PingAsync(host);
                }
                finally
                {
                    gate.Release();
                }
            }, CancellationToken.None));
        }
        // Every ping started is awaited before the gate is disposed.
        await Task.WhenAll(pings);
    }
}
