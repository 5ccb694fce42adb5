// Replacement for part of Lextm.SharpSnmpLib, written here because no registry here serves that
// library: the one-call GET for v1/v2c, v3 discovery, and the message / request id counters.
using System.Net;
using System.Security.Cryptography;

namespace Lextm.SharpSnmpLib.Messaging;

public static class Messenger
{
    private static int _messageId = RandomNumberGenerator.GetInt32(1, int.MaxValue / 2);
    private static int _requestId = RandomNumberGenerator.GetInt32(1, int.MaxValue / 2);

    /// <summary>The largest UDP payload over IPv4.</summary>
    public const int MaxMessageSize = 0xFFE3;

    public static int NextMessageId => NextId(ref _messageId);

    public static int NextRequestId => NextId(ref _requestId);

    private static int NextId(ref int counter)
    {
        var next = Interlocked.Increment(ref counter);
        if (next > 0)
        {
            return next;
        }
        Interlocked.CompareExchange(ref counter, 1, next);
        return NextId(ref counter);
    }

    /// <summary>
    /// GETs the variables with a v1/v2c community and returns the bindings of the answer. Throws
    /// TimeoutException without an answer in time, and InvalidOperationException when the agent
    /// answers with an error status.
    /// </summary>
    public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
    {
        var request = new GetRequestMessage(NextRequestId, version, community, variables);
        var pdu = request.GetResponse(timeout, endpoint).Pdu();
        if (pdu.ErrorStatus.ToInt32() != 0)
        {
            throw new InvalidOperationException(
                $"The agent answered with error status {pdu.ErrorStatus.ToInt32()} at index {pdu.ErrorIndex.ToInt32()}.");
        }
        return pdu.Variables;
    }

    public static Discovery GetNextDiscovery(SnmpType type) => new(NextMessageId, NextRequestId, MaxMessageSize, type);
}
