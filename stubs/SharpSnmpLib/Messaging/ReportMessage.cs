// Replacement for part of Lextm.SharpSnmpLib, written here because no registry here serves that
// library: a v3 report, as the answer to a discovery; its parameters name the agent's engine.
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

public sealed class ReportMessage : ISnmpMessage
{
    private readonly DecodedMessage _message;

    internal ReportMessage(DecodedMessage message) => _message = message;

    public VersionCode Version => _message.Version;
    public int MessageId => _message.MessageId;
    public SecurityParameters Parameters => _message.Parameters;
    public IPrivacyProvider Privacy => _message.Privacy;
    public ISnmpPdu Pdu() => _message.Pdu();
    public byte[] ToBytes() => _message.ToBytes();

    internal OctetString ContextEngineId => _message.ContextEngineId;
}
