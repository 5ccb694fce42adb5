// Replacement for part of Lextm.SharpSnmpLib, written here because no registry here serves that
// library: SNMPv3 engine discovery (RFC 3414 4): an unauthenticated, reportable request with no
// engine id, which the agent answers with a report carrying its engine id, boots and time.
using System.Net;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

public sealed class Discovery
{
    private readonly DiscoveryRequest _request;

    internal Discovery(int messageId, int requestId, int maxMessageSize, SnmpType type) =>
        _request = new DiscoveryRequest(messageId, requestId, maxMessageSize, type);

    public ReportMessage GetResponse(int timeout, IPEndPoint receiver)
    {
        var answer = (DecodedMessage)Transport.Exchange(_request, timeout, receiver);
        if (answer.Pdu().TypeCode != SnmpType.ReportPdu)
        {
            throw new InvalidOperationException($"Discovery was answered with {answer.Pdu().TypeCode}, not a report.");
        }
        return new ReportMessage(answer);
    }

    private sealed class DiscoveryRequest : ISnmpMessage
    {
        private readonly Pdu _pdu;
        private readonly byte[] _bytes;

        public DiscoveryRequest(int messageId, int requestId, int maxMessageSize, SnmpType type)
        {
            MessageId = messageId;
            Parameters = SecurityParameters.Empty(OctetString.Empty);
            Privacy = new DefaultPrivacyProvider(DefaultAuthenticationProvider.Instance);
            _pdu = new Pdu(type, requestId, 0, 0, new List<Variable>());
            _bytes = MessageCodec.EncodeV3(messageId, maxMessageSize, Parameters, OctetString.Empty, _pdu, Privacy);
        }

        public VersionCode Version => VersionCode.V3;
        public int MessageId { get; }
        public SecurityParameters Parameters { get; }
        public IPrivacyProvider Privacy { get; }
        public ISnmpPdu Pdu() => _pdu;
        public byte[] ToBytes() => (byte[])_bytes.Clone();
    }
}
