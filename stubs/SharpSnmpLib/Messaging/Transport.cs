// Replacement for part of Lextm.SharpSnmpLib, written here because no registry here serves that
// library: one request/answer exchange over UDP, waiting for the answer with the request's id.
using System.Net;
using System.Net.Sockets;

namespace Lextm.SharpSnmpLib.Messaging;

internal static class Transport
{
    public static ISnmpMessage Exchange(ISnmpMessage request, int timeout, IPEndPoint receiver)
    {
        ArgumentNullException.ThrowIfNull(receiver);
        using var socket = new Socket(receiver.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(receiver.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
        socket.SendTo(request.ToBytes(), receiver);

        var deadline = Environment.TickCount64 + timeout;
        var buffer = new byte[65536];
        while (true)
        {
            var remaining = deadline - Environment.TickCount64;
            if (remaining <= 0)
            {
                throw new TimeoutException($"No SNMP answer from {receiver} within {timeout} ms.");
            }
            socket.ReceiveTimeout = (int)Math.Max(1, remaining);
            EndPoint from = new IPEndPoint(receiver.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            int count;
            try
            {
                count = socket.ReceiveFrom(buffer, ref from);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
            {
                throw new TimeoutException($"No SNMP answer from {receiver} within {timeout} ms.");
            }

            DecodedMessage answer;
            try
            {
                answer = MessageCodec.Decode(buffer.AsSpan(0, count).ToArray(), request.Privacy);
            }
            catch (FormatException)
            {
                // Not an SNMP message: keep waiting for the real answer.
                continue;
            }
            // Datagrams from elsewhere or answering an older request are dropped.
            if (answer.MessageId == request.MessageId && answer.Version == request.Version && from.Equals(receiver))
            {
                return answer;
            }
        }
    }
}
