using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZaltaTro.Core.Discovery;

/// <summary>
/// One-shot mDNS (RFC 6762) browsing: asks the link for its DNS-SD service types, then for the
/// instances of each type heard, and collects the PTR answers until the timeout ends.
/// </summary>
public sealed class MdnsDiscoveryClient : IMdnsDiscoveryClient
{
    public static readonly IPEndPoint MulticastEndpoint = new(IPAddress.Parse("224.0.0.251"), 5353);

    /// <summary>The DNS-SD name whose PTR answers list the service types (RFC 6763 9).</summary>
    private const string ServiceTypeEnumeration = "_services._dns-sd._udp.local";

    private const ushort TypePtr = 12;
    private const ushort ClassIn = 1;

    private readonly IPEndPoint _queryEndpoint;

    /// <summary>
    /// Queries go to the mDNS multicast group unless another endpoint is given.
    /// </summary>
    public MdnsDiscoveryClient(IPEndPoint? queryEndpoint = null)
    {
        _queryEndpoint = queryEndpoint ?? MulticastEndpoint;
    }

    public async Task<IReadOnlyList<MdnsDiscoveredDevice>> DiscoverAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // Sending from an ephemeral port makes this a one-shot query: responders answer by unicast.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        await udp.SendAsync(BuildPtrQuery(ServiceTypeEnumeration), _queryEndpoint, cancellationToken);

        var queriedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var devices = new List<MdnsDiscoveredDevice>();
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
                break;
            }
            catch (SocketException)
            {
                continue;
            }

            IReadOnlyList<(string Name, string Target)> pointers;
            try
            {
                pointers = ReadPtrRecords(received.Buffer);
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentOutOfRangeException or FormatException)
            {
                // A malformed packet is skipped; the rest of the window still counts.
                continue;
            }

            foreach (var (name, target) in pointers)
            {
                if (string.Equals(name, ServiceTypeEnumeration, StringComparison.OrdinalIgnoreCase))
                {
                    // A service type heard for the first time is asked for its instances.
                    if (queriedTypes.Add(target))
                    {
                        await udp.SendAsync(BuildPtrQuery(target), _queryEndpoint, cancellationToken);
                    }
                }
                else if (seen.Add((name.ToLowerInvariant(), target.ToLowerInvariant())))
                {
                    devices.Add(new MdnsDiscoveredDevice(name, target));
                }
            }
        }
        return devices;
    }

    internal static byte[] BuildPtrQuery(string name)
    {
        var message = new List<byte>(new byte[12]);
        // Header: id 0, standard query, one question.
        message[5] = 1;
        message.AddRange(EncodeName(name));
        message.AddRange(new byte[] { 0, (byte)TypePtr, 0, (byte)ClassIn });
        return message.ToArray();
    }

    private static IEnumerable<byte> EncodeName(string name)
    {
        foreach (var label in name.TrimEnd('.').Split('.'))
        {
            var bytes = Encoding.UTF8.GetBytes(label);
            if (bytes.Length is 0 or > 63)
            {
                throw new FormatException($"Invalid DNS label in {name}.");
            }
            yield return (byte)bytes.Length;
            foreach (var b in bytes)
            {
                yield return b;
            }
        }
        yield return 0;
    }

    /// <summary>
    /// Every PTR record of a response (answers and additional records), names without the
    /// trailing dot. Queries are ignored.
    /// </summary>
    internal static IReadOnlyList<(string Name, string Target)> ReadPtrRecords(byte[] packet)
    {
        var records = new List<(string, string)>();
        if (packet.Length < 12 || (packet[2] & 0x80) == 0)
        {
            return records;
        }
        var questions = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(4));
        var recordCount = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(6))
            + BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(8))
            + BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(10));
        var offset = 12;
        for (var i = 0; i < questions; i++)
        {
            ReadName(packet, ref offset);
            offset += 4;
        }
        for (var i = 0; i < recordCount; i++)
        {
            var name = ReadName(packet, ref offset);
            var type = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(offset));
            var length = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(offset + 8));
            var dataOffset = offset + 10;
            if (dataOffset + length > packet.Length)
            {
                throw new FormatException("DNS record runs past the end of the packet.");
            }
            if (type == TypePtr)
            {
                var targetOffset = dataOffset;
                records.Add((name, ReadName(packet, ref targetOffset)));
            }
            offset = dataOffset + length;
        }
        return records;
    }

    /// <summary>Reads a possibly compressed name and moves the offset past it.</summary>
    private static string ReadName(byte[] packet, ref int offset)
    {
        var labels = new List<string>();
        var position = offset;
        var jumped = false;
        for (var hops = 0; hops < 64; hops++)
        {
            var length = packet[position];
            if (length == 0)
            {
                if (!jumped)
                {
                    offset = position + 1;
                }
                return string.Join(".", labels);
            }
            if ((length & 0xC0) == 0xC0)
            {
                // A pointer to an earlier name (RFC 1035 4.1.4).
                var pointer = ((length & 0x3F) << 8) | packet[position + 1];
                if (!jumped)
                {
                    offset = position + 2;
                }
                jumped = true;
                position = pointer;
                continue;
            }
            labels.Add(Encoding.UTF8.GetString(packet, position + 1, length));
            position += 1 + length;
        }
        throw new FormatException("DNS name compression loops.");
    }
}
