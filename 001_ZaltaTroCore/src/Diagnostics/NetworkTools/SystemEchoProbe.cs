using System.Net.NetworkInformation;
using System.Text;

namespace ZaltaTro.Core.Diagnostics.NetworkTools;

/// <summary>
/// <see cref="IRawEchoProbe"/> over the system's ICMP echo (<see cref="Ping"/>).
/// </summary>
public sealed class SystemEchoProbe : IRawEchoProbe
{
    private static readonly byte[] Payload = Encoding.ASCII.GetBytes("abcdefghijklmnopqrstuvwabcdefghi");

    public async Task<EchoProbeReply> SendAsync(string target, int? ttl, int timeoutMs, CancellationToken ct)
    {
        using var ping = new Ping();
        PingOptions options = ttl is int t ? new PingOptions(t, dontFragment: true) : new PingOptions();
        try
        {
            PingReply reply = await ping.SendPingAsync(target, TimeSpan.FromMilliseconds(timeoutMs), Payload, options, ct);
            var sample = new RawPingStatusSample(reply.Status, reply.Address?.ToString() ?? string.Empty, reply.RoundtripTime);
            return ToReply(sample);
        }
        catch (PingException ex) when (ex.InnerException is not OperationCanceledException)
        {
            // Unknown host names and socket failures surface as PingException.
            return new EchoProbeReply(EchoProbeOutcome.Error, null, 0);
        }
    }

    /// <summary>Maps the raw status of a sample onto the probe's outcome.</summary>
    public static EchoProbeReply ToReply(RawPingStatusSample sample)
    {
        EchoProbeOutcome outcome = sample.Status switch
        {
            IPStatus.Success => EchoProbeOutcome.Success,
            IPStatus.TimedOut => EchoProbeOutcome.TimedOut,
            IPStatus.TtlExpired or IPStatus.TimeExceeded => EchoProbeOutcome.TtlExpired,
            IPStatus.DestinationHostUnreachable
                or IPStatus.DestinationNetworkUnreachable
                or IPStatus.DestinationPortUnreachable
                or IPStatus.DestinationProtocolUnreachable
                or IPStatus.DestinationUnreachable
                or IPStatus.BadRoute => EchoProbeOutcome.Unreachable,
            _ => EchoProbeOutcome.Error,
        };
        // An address of 0.0.0.0 (or none) means nobody answered.
        string? address = string.IsNullOrEmpty(sample.Address) || sample.Address is "0.0.0.0" or "::" ? null : sample.Address;
        return new EchoProbeReply(outcome, address, sample.RoundtripMs);
    }
}
