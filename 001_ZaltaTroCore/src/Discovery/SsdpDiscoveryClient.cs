using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Sends one SSDP M-SEARCH (ssdp:all) to the UPnP multicast group and collects the unicast
/// replies until the timeout ends.
/// </summary>
public sealed class SsdpDiscoveryClient : ISsdpDiscoveryClient
{
    public static readonly IPEndPoint MulticastEndpoint = new(IPAddress.Parse("239.255.255.250"), 1900);

    private readonly IPEndPoint _searchEndpoint;

    /// <summary>
    /// The search goes to the UPnP multicast group unless another endpoint is given.
    /// </summary>
    public SsdpDiscoveryClient(IPEndPoint? searchEndpoint = null)
    {
        _searchEndpoint = searchEndpoint ?? MulticastEndpoint;
    }

    public async Task<IReadOnlyList<SsdpDiscoveredDevice>> DiscoverAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        // MX tells responders to spread their answers over that many seconds, kept inside the window.
        var mx = Math.Clamp((int)timeout.TotalSeconds - 1, 1, 5);
        var search = Encoding.ASCII.GetBytes(
            "M-SEARCH * HTTP/1.1\r\n" +
            $"HOST: {MulticastEndpoint}\r\n" +
            "MAN: \"ssdp:discover\"\r\n" +
            $"MX: {mx}\r\n" +
            "ST: ssdp:all\r\n\r\n");
        await udp.SendAsync(search, _searchEndpoint, cancellationToken);

        var devices = new List<SsdpDiscoveredDevice>();
        var seen = new HashSet<(string, string)>();
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(timeout);
        while (true)
        {
            UdpReceiveResult received;
            try
            {
                received = await udp.ReceiveAsync(window.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The listening window ended.
                break;
            }
            catch (SocketException)
            {
                // An ICMP error for the search (no responder on that port) ends nothing: keep
                // listening until the window ends.
                continue;
            }

            var device = Parse(Encoding.UTF8.GetString(received.Buffer));
            // A responder answers once per service, so the same location and target are kept once.
            if (device is not null && seen.Add((device.Location, device.SearchTarget)))
            {
                devices.Add(device);
            }
        }
        return devices;
    }

    /// <summary>
    /// Reads an HTTP-over-UDP search reply (or NOTIFY); header names match without case. A reply
    /// without LOCATION is not a device.
    /// </summary>
    internal static SsdpDiscoveredDevice? Parse(string message)
    {
        var lines = message.Split("\r\n");
        if (lines.Length == 0
            || !(lines[0].StartsWith("HTTP/1.1 200", StringComparison.OrdinalIgnoreCase)
                 || lines[0].StartsWith("NOTIFY ", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
            {
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }
        if (!headers.TryGetValue("LOCATION", out var location) || string.IsNullOrEmpty(location))
        {
            return null;
        }
        // A search reply names its target in ST, a NOTIFY in NT.
        var target = headers.GetValueOrDefault("ST") ?? headers.GetValueOrDefault("NT") ?? "";
        return new SsdpDiscoveredDevice(location, target, headers.GetValueOrDefault("SERVER") ?? "");
    }
}
