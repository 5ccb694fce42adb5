/*
 * Checks the hub failover monitor, which resolves the hub name on each check, compares the address
 * set with a baseline, and reconnects the tunnel when the set changes. Also checks the parser that
 * reads the endpoint host from a WireGuard config's Peer section.
 */
using System.Net;
using ZaltaTro.Core.Vpn;

namespace ZaltaTro.Tests.Vpn;

public class HubFailoverTests
{
    /// <summary>
    /// Returns the scripted answers in order, one per call; a call beyond the list would index past
    /// its end.
    /// </summary>
    private sealed class ScriptedDns(params Func<IReadOnlyList<IPAddress>>[] answers) : IDnsResolver
    {
        private int _next;
        public Task<IReadOnlyList<IPAddress>> ResolveAsync(string hostname, CancellationToken ct = default) =>
            Task.FromResult(answers[_next++]());
    }

    /// <summary>
    /// FailNext makes a single attempt throw, then clears itself, so the next attempt succeeds.
    /// </summary>
    private sealed class CountingReconnector : IHubTunnelReconnector
    {
        public int Attempts;
        public bool FailNext;
        public Task ReconnectAsync(CancellationToken ct = default)
        {
            Attempts++;
            if (FailNext) { FailNext = false; throw new InvalidOperationException("adapter busy"); }
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Wraps parsed addresses in a delegate so each scripted answer is built when it is consumed.
    /// </summary>
    private static Func<IReadOnlyList<IPAddress>> Addresses(params string[] ips) => () => ips.Select(IPAddress.Parse).ToList();

    [Fact]
    public async Task Hub_address_change_reconnects_once_keeping_the_baseline_through_failures_and_the_cooldown()
    {
        var dns = new ScriptedDns(
            Addresses("203.0.113.7", "198.51.100.2"),
            Addresses("198.51.100.2", "203.0.113.7"),
            () => throw new System.Net.Sockets.SocketException(11001),
            Addresses(),
            Addresses("198.51.100.2"),
            Addresses("198.51.100.2"),
            Addresses("192.0.2.9"));
        var reconnector = new CountingReconnector { FailNext = true };
        var log = new List<string>();
        using var monitor = new HubEndpointFailoverMonitor("hub.example.test", dns, reconnector,
            Timeout.InfiniteTimeSpan, TimeSpan.FromHours(1), log.Add);

        var outcomes = new List<bool>();
        // Seven checks use up exactly the seven scripted DNS answers.
        for (var i = 0; i < 7; i++)
            outcomes.Add(await monitor.CheckAndReconcileAsync());

        // seed, same set in another order, lookup failure, empty answer, change with a failed
        // reconnect, the same change reconnected, a further change inside the cooldown.
        Assert.Equal([false, false, false, false, false, true, false], outcomes);
        // Two attempts: the fifth check's reconnect throws and the sixth succeeds on the same
        // change, so a failed reconnect does not take up the new address set as the baseline.
        Assert.Equal(2, reconnector.Attempts);
        // The reconnect exception's message is written to the log, not thrown out of the check.
        Assert.Contains(log, l => l.Contains("adapter busy"));
        Assert.Contains(log, l => l.Contains("suppressing"));
    }

    /// <summary>
    /// Rows: CRLF endings with the port removed; an IPv6 host keeps its brackets; an empty Endpoint
    /// value is skipped for a later one with no port; a config with no Peer section gives null.
    /// </summary>
    [Theory]
    [InlineData("[Peer]\r\nPublicKey = k\r\nEndpoint = vpn.example.test:51820\r\n", "vpn.example.test")]
    [InlineData("[Peer]\nEndpoint=[fd00::1]:51820\n", "[fd00::1]")]
    [InlineData("[Peer]\nendpoint =\nEndpoint = 203.0.113.7\n", "203.0.113.7")]
    [InlineData("[Interface]\nAddress = 10.8.0.2/32\n", null)]
    public void Endpoint_host_is_read_from_the_peer_section(string conf, string? host)
    {
        Assert.Equal(host, WireGuardConfigParser.TryGetEndpointHost(conf));
    }
}
