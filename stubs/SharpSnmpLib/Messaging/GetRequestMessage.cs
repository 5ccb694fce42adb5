// Replacement for part of Lextm.SharpSnmpLib, written here because no registry here serves that
// library: a GET request, v1/v2c with a community or v3 with a USM user whose engine id, boots
// and time come from a discovery report.
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

public sealed class GetRequestMessage : ISnmpMessage
{
    private readonly Pdu _pdu;
    private readonly byte[] _bytes;

    /// <summary>A v1 or v2c GET.</summary>
    public GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
    {
        if (version == VersionCode.V3)
        {
            throw new ArgumentException("A community GET is v1 or v2c only.", nameof(version));
        }
        ArgumentNullException.ThrowIfNull(community);
        Version = version;
        MessageId = requestId;
        Parameters = SecurityParameters.Empty(community);
        Privacy = new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);
        _pdu = new Pdu(SnmpType.GetRequestPdu, requestId, 0, 0, variables.ToList());
        _bytes = MessageCodec.EncodeCommunity(version, community, _pdu);
    }

    /// <summary>A v3 GET for <paramref name="userName"/>, addressed to the engine that sent <paramref name="report"/>.</summary>
    public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables,
        IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
    {
        if (version != VersionCode.V3)
        {
            throw new ArgumentException("A USM GET is v3 only.", nameof(version));
        }
        ArgumentNullException.ThrowIfNull(userName);
        ArgumentNullException.ThrowIfNull(privacy);
        ArgumentNullException.ThrowIfNull(report);
        Version = version;
        MessageId = messageId;
        Privacy = privacy;
        var engine = report.Parameters;
        Parameters = new SecurityParameters(engine.EngineId, engine.EngineBoots, engine.EngineTime, userName,
            OctetString.Empty, OctetString.Empty);
        _pdu = new Pdu(SnmpType.GetRequestPdu, requestId, 0, 0, variables.ToList());
        var contextEngineId = report is ReportMessage discovered && discovered.ContextEngineId.GetRaw().Length > 0
            ? discovered.ContextEngineId
            : engine.EngineId;
        _bytes = MessageCodec.EncodeV3(messageId, maxMessageSize, Parameters, contextEngineId, _pdu, privacy);
    }

    public VersionCode Version { get; }
    public int MessageId { get; }
    public SecurityParameters Parameters { get; }
    public IPrivacyProvider Privacy { get; }
    public ISnmpPdu Pdu() => _pdu;
    public byte[] ToBytes() => (byte[])_bytes.Clone();
}
