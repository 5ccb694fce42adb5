using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// One plain TCP connect, raced across the common device ports. ICMP is not used.
///
/// An active refusal counts as reachable (the host exists); an explicit no-route
/// error counts as unreachable; timeouts and other socket errors are indeterminate
/// and never yield an offline verdict.
/// </summary>
public sealed class TcpReachabilityProbe : IDeviceReachabilityProbe
{
    /// <summary>554 = RTSP (IP cameras); 80/8080 = web UI; 443 = HTTPS.</summary>
    public static readonly IReadOnlyList<int> DefaultPorts = [80, 443, 554, 8080];

    /// <summary>Shared default.</summary>
    public static readonly TcpReachabilityProbe Default = new();

    private readonly IReadOnlyList<int> _ports;

    /// <summary>
    /// A null or empty list falls back to the defaults, so a probe always has at least one port to
    /// try.
    /// </summary>
    public TcpReachabilityProbe(IReadOnlyList<int>? ports = null) =>
        _ports = ports is { Count: > 0 } ? ports : DefaultPorts;

    public async Task<ReachabilityResult> ProbeAsync(string ip, CancellationToken cancellationToken)
    {
        if (!IPAddress.TryParse(ip, out var address))
            // A hostname or blank target is not a network finding - never let it
            // become an "offline" verdict.
            return ReachabilityResult.Indeterminate($"not an IP address: '{ip}'");

        // All port attempts start at once and share the caller's token, so one cancellation stops
        // every one of them.
        var attempts = _ports.Select(port => TryPortAsync(address, port, cancellationToken)).ToList();

        // Race every port, but keep waiting until one port is reachable or all have
        // failed. A single failing port must not make the probe abandon the others.
        bool sawDefiniteNoPath = false;
        string? firstDetail = null;
        // Removing each finished task before the next WhenAny keeps a completed task from being
        // returned again in an endless loop.
        while (attempts.Count > 0)
        {
            var completed = await Task.WhenAny(attempts).ConfigureAwait(false);
            attempts.Remove(completed);
            var outcome = await completed.ConfigureAwait(false);
            // The detail kept is from the first attempt to finish, not from the one that set the
            // verdict.
            firstDetail ??= outcome.Detail;
            // Returning early leaves the other attempts running until their sockets connect, fail
            // or are cancelled.
            if (outcome.Verdict == ReachabilityVerdict.Reachable) return outcome;
            if (outcome.Verdict == ReachabilityVerdict.Unreachable)
                sawDefiniteNoPath = true;
        }

        // One no-route answer from any port is enough for Unreachable, as long as no port
        // answered.
        return sawDefiniteNoPath
            ? ReachabilityResult.Unreachable("NO_ROUTE", firstDetail)
            : ReachabilityResult.Indeterminate(firstDetail ?? "all probe ports timed out");
    }

    private static async Task<ReachabilityResult> TryPortAsync(IPAddress address, int port, CancellationToken cancellationToken)
    {
        using var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            var endpoint = new IPEndPoint(address, port);
            // Without a cancellable token this waits for the OS connect timeout; the token is the
            // only timeout this probe applies.
            await socket.ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
            return ReachabilityResult.Reachable($"tcp/{port} open");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a timeout and stays Indeterminate, even if the caller
            // cancelled for another reason.
            return ReachabilityResult.Indeterminate($"tcp/{port} timed out");
        }
        catch (SocketException ex)
        {
            switch (ex.SocketErrorCode)
            {
                // An active refusal is a strong signal a host exists: the network
                // path is fine and nothing is listening on this port.
                case SocketError.ConnectionRefused:
                    return ReachabilityResult.Reachable($"tcp/{port} refused (host present)");

                // No route / unreachable host is the one path to an actionable
                // OFFLINE verdict.
                case SocketError.AddressNotAvailable:
                case SocketError.NetworkDown:
                case SocketError.NetworkUnreachable:
                case SocketError.HostUnreachable:
                case SocketError.HostNotFound:
                    return ReachabilityResult.Unreachable("NO_ROUTE", $"tcp/{port} {ex.SocketErrorCode}");

                default:
                    // Any other socket error says nothing about the host.
                    // Never a false "offline".
                    return ReachabilityResult.Indeterminate($"tcp/{port} {ex.SocketErrorCode}");
            }
        }
        catch (Exception ex)
        {
            // Any other failure, such as an address family the host cannot open a socket for,
            // stays Indeterminate.
            return ReachabilityResult.Indeterminate($"tcp/{port} probe error: {ex.GetType().Name}");
        }
    }
}
