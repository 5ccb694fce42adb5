using System.Net;
using System.Net.Sockets;

namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Finds EMS servers by a TCP connect sweep of the local subnets on the EMS port.
/// </summary>
public static class FenvorixEmsDiscovery
{
    private const int MaxConcurrentConnects = 128;

    /// <summary>
    /// Sweeps every subnet that <see cref="LocalSubnetDetector"/> reports.
    /// </summary>
    public static Task<IReadOnlyList<string>> ScanAsync(int port, int timeoutMs) =>
        ScanAsync(LocalSubnetDetector.DetectLocalSubnetCidrs(), port, timeoutMs);

    /// <summary>
    /// Returns the hosts that accepted a connection on <paramref name="port"/> within
    /// <paramref name="timeoutMs"/>, in sweep order. A refused or silent host is left out.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ScanAsync(IEnumerable<string> cidrs, int port, int timeoutMs)
    {
        var hosts = cidrs.SelectMany(IpRangeParser.Parse).Distinct().ToList();
        var open = new bool[hosts.Count];
        using var gate = new SemaphoreSlim(MaxConcurrentConnects);
        var attempts = hosts.Select(async (host, index) =>
        {
            await gate.WaitAsync();
            try
            {
                open[index] = await AcceptsAsync(host, port, timeoutMs);
            }
            finally
            {
                gate.Release();
            }
        }).ToList();
        await Task.WhenAll(attempts);
        return hosts.Where((_, index) => open[index]).ToList();
    }

    private static async Task<bool> AcceptsAsync(string host, int port, int timeoutMs)
    {
        using var client = new TcpClient(AddressFamily.InterNetwork);
        using var timeout = new CancellationTokenSource(timeoutMs);
        try
        {
            await client.ConnectAsync(IPAddress.Parse(host), port, timeout.Token);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return false;
        }
    }
}
