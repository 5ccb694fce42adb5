// Replacement for part of Lextm.SharpSnmpLib, written here because no registry here serves that
// library: the face of an SNMP message and its PDU, the v3 security parameters, and the
// GetResponse / Pdu extensions that send a request over UDP and read its answer.
using System.Net;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

public interface ISnmpPdu
{
    SnmpType TypeCode { get; }
    Integer32 RequestId { get; }
    Integer32 ErrorStatus { get; }
    Integer32 ErrorIndex { get; }
    IList<Variable> Variables { get; }
}

public interface ISnmpMessage
{
    VersionCode Version { get; }

    /// <summary>The v3 USM parameters; for v1/v2c the user name holds the community.</summary>
    SecurityParameters Parameters { get; }

    /// <summary>The v3 msgID; for v1/v2c the PDU's request id.</summary>
    int MessageId { get; }

    /// <summary>The provider that encrypts and signs this message (and reads its answer).</summary>
    IPrivacyProvider Privacy { get; }

    ISnmpPdu Pdu();

    byte[] ToBytes();
}

public sealed class SecurityParameters
{
    internal SecurityParameters(OctetString engineId, Integer32 engineBoots, Integer32 engineTime, OctetString userName,
        OctetString authenticationParameters, OctetString privacyParameters)
    {
        EngineId = engineId;
        EngineBoots = engineBoots;
        EngineTime = engineTime;
        UserName = userName;
        AuthenticationParameters = authenticationParameters;
        PrivacyParameters = privacyParameters;
    }

    public OctetString EngineId { get; }
    public Integer32 EngineBoots { get; }
    public Integer32 EngineTime { get; }
    public OctetString UserName { get; }
    public OctetString AuthenticationParameters { get; }
    public OctetString PrivacyParameters { get; }

    internal static SecurityParameters Empty(OctetString userName) =>
        new(OctetString.Empty, new Integer32(0), new Integer32(0), userName, OctetString.Empty, OctetString.Empty);
}

public static class SnmpMessageExtension
{
    /// <summary>
    /// Sends the request to <paramref name="receiver"/> and waits up to <paramref name="timeout"/>
    /// milliseconds for the answer carrying the same id. A v3 report (unknown user, wrong digest,
    /// message out of the time window...) is the agent refusing the request and throws.
    /// </summary>
    public static ISnmpMessage GetResponse(this ISnmpMessage request, int timeout, IPEndPoint receiver)
    {
        var response = Transport.Exchange(request, timeout, receiver);
        if (response.Pdu().TypeCode == SnmpType.ReportPdu)
        {
            var reported = response.Pdu().Variables.FirstOrDefault();
            throw new InvalidOperationException($"The agent refused the request with a report: {reported?.Id.ToString() ?? "no variable"}.");
        }
        return response;
    }
}
