// Replacement for part of Lextm.SharpSnmpLib, written here because no registry here serves that
// library: the wire form of v1/v2c (community) and v3 (USM) messages: encoding with encryption
// and signing, and decoding with digest check and decryption.
using System.Security.Cryptography;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

/// <summary>A decoded message of any version.</summary>
internal sealed class DecodedMessage : ISnmpMessage
{
    private readonly Pdu _pdu;
    private readonly byte[] _bytes;

    public DecodedMessage(VersionCode version, int messageId, SecurityParameters parameters, OctetString contextEngineId,
        Pdu pdu, IPrivacyProvider privacy, byte[] bytes)
    {
        Version = version;
        MessageId = messageId;
        Parameters = parameters;
        ContextEngineId = contextEngineId;
        _pdu = pdu;
        Privacy = privacy;
        _bytes = bytes;
    }

    public VersionCode Version { get; }
    public int MessageId { get; }
    public SecurityParameters Parameters { get; }
    public OctetString ContextEngineId { get; }
    public IPrivacyProvider Privacy { get; }
    public ISnmpPdu Pdu() => _pdu;
    public byte[] ToBytes() => (byte[])_bytes.Clone();
}

internal static class MessageCodec
{
    private const byte FlagAuth = 0x01;
    private const byte FlagPriv = 0x02;
    private const byte FlagReportable = 0x04;
    private const int UserSecurityModel = 3;

    public static byte[] EncodeCommunity(VersionCode version, OctetString community, Pdu pdu) =>
        Ber.Sequence((byte)SnmpType.Sequence, new Integer32((int)version).ToBytes(), community.ToBytes(), pdu.ToBytes());

    public static byte[] EncodeV3(int messageId, int maxMessageSize, SecurityParameters parameters,
        OctetString contextEngineId, Pdu pdu, IPrivacyProvider privacy)
    {
        var auth = privacy.AuthenticationProvider;
        var engineId = parameters.EngineId.GetRaw();
        var boots = parameters.EngineBoots.ToInt32();
        var time = parameters.EngineTime.ToInt32();
        var flags = (byte)(FlagReportable | (auth.DigestLength > 0 ? FlagAuth : 0) | (privacy.Encrypts ? FlagPriv : 0));

        var scoped = Ber.Sequence((byte)SnmpType.Sequence, contextEngineId.ToBytes(), OctetString.Empty.ToBytes(), pdu.ToBytes());
        var privacyParameters = Array.Empty<byte>();
        var scopedField = privacy.Encrypts
            ? new OctetString(privacy.Encrypt(scoped, engineId, boots, time, out privacyParameters)).ToBytes()
            : scoped;

        var head = new Integer32(3).ToBytes();
        var global = Ber.Sequence((byte)SnmpType.Sequence, new Integer32(messageId).ToBytes(), new Integer32(maxMessageSize).ToBytes(),
            new OctetString(new[] { flags }).ToBytes(), new Integer32(UserSecurityModel).ToBytes());
        var beforeDigest = new[]
        {
            parameters.EngineId.ToBytes(), new Integer32(boots).ToBytes(), new Integer32(time).ToBytes(), parameters.UserName.ToBytes(),
        };
        var digest = new OctetString(new byte[auth.DigestLength]).ToBytes();
        var security = Ber.Sequence((byte)SnmpType.Sequence,
            beforeDigest.Append(digest).Append(new OctetString(privacyParameters).ToBytes()).ToArray());
        var securityField = new OctetString(security).ToBytes();
        var body = Ber.Sequence((byte)SnmpType.Sequence, head, global, securityField, scopedField);

        if (auth.DigestLength > 0)
        {
            // The digest is computed over the whole message with its own field zeroed, then put in place.
            var outerHeader = body.Length - (head.Length + global.Length + securityField.Length + scopedField.Length);
            var securityHeader = securityField.Length - security.Length;
            var sequenceHeader = security.Length - beforeDigest.Sum(p => p.Length) - digest.Length - new OctetString(privacyParameters).ToBytes().Length;
            var digestOffset = outerHeader + head.Length + global.Length + securityHeader + sequenceHeader
                + beforeDigest.Sum(p => p.Length) + (digest.Length - auth.DigestLength);
            auth.ComputeHash(body, engineId).CopyTo(body, digestOffset);
        }
        return body;
    }

    /// <summary>
    /// Decodes an answer; a v3 answer is checked and decrypted with <paramref name="privacy"/>, the
    /// provider of the request it answers.
    /// </summary>
    public static DecodedMessage Decode(byte[] bytes, IPrivacyProvider privacy)
    {
        var offset = 0;
        var outer = Ber.Expect(Ber.Read(bytes, ref offset, out var outerContent), (byte)SnmpType.Sequence);
        var content = outer.Content;
        var position = 0;
        var version = (VersionCode)(int)Ber.ReadSigned(Ber.Expect(Ber.Read(content, ref position), (byte)SnmpType.Integer32).Content);
        if (version is VersionCode.V1 or VersionCode.V2)
        {
            var community = new OctetString(Ber.Expect(Ber.Read(content, ref position), (byte)SnmpType.OctetString).Content);
            var pdu = Pdu.From(Ber.Read(content, ref position));
            return new DecodedMessage(version, pdu.RequestId.ToInt32(), SecurityParameters.Empty(community), OctetString.Empty, pdu,
                privacy, bytes);
        }
        if (version != VersionCode.V3)
        {
            throw new FormatException($"Unsupported SNMP version {(int)version}.");
        }

        var global = Ber.Children(Ber.Expect(Ber.Read(content, ref position), (byte)SnmpType.Sequence).Content);
        if (global.Count != 4)
        {
            throw new FormatException("Invalid v3 global data.");
        }
        var messageId = (int)Ber.ReadSigned(global[0].Content);
        var flags = global[2].Content.Length == 1 ? global[2].Content[0] : throw new FormatException("Invalid v3 flags.");

        var securityField = Ber.Expect(Ber.Read(content, ref position, out var securityFieldOffset), (byte)SnmpType.OctetString);
        var securityPosition = 0;
        var securitySequence = Ber.Expect(Ber.Read(securityField.Content, ref securityPosition, out var securitySequenceOffset),
            (byte)SnmpType.Sequence);
        var fields = securitySequence.Content;
        var fieldPosition = 0;
        var engineId = new OctetString(Ber.Read(fields, ref fieldPosition).Content);
        var boots = (int)Ber.ReadSigned(Ber.Read(fields, ref fieldPosition).Content);
        var time = (int)Ber.ReadSigned(Ber.Read(fields, ref fieldPosition).Content);
        var userName = new OctetString(Ber.Read(fields, ref fieldPosition).Content);
        var digest = Ber.Read(fields, ref fieldPosition, out var digestOffset).Content;
        var privacyParameters = Ber.Read(fields, ref fieldPosition).Content;
        var parameters = new SecurityParameters(engineId, new Integer32(boots), new Integer32(time), userName,
            new OctetString(digest), new OctetString(privacyParameters));

        if ((flags & FlagAuth) != 0)
        {
            var auth = privacy.AuthenticationProvider;
            if (auth.DigestLength == 0 || digest.Length != auth.DigestLength)
            {
                throw new CryptographicException("The answer is signed with an authentication the request did not use.");
            }
            var absoluteDigest = outerContent + securityFieldOffset + securitySequenceOffset + digestOffset;
            var zeroed = (byte[])bytes.Clone();
            Array.Clear(zeroed, absoluteDigest, digest.Length);
            if (!CryptographicOperations.FixedTimeEquals(auth.ComputeHash(zeroed, engineId.GetRaw()), digest))
            {
                throw new CryptographicException("The answer's digest does not match: wrong authentication password.");
            }
        }

        var scopedElement = Ber.Read(content, ref position);
        byte[] scopedBytes;
        if ((flags & FlagPriv) != 0)
        {
            if (!privacy.Encrypts)
            {
                throw new CryptographicException("The answer is encrypted but the request used no privacy.");
            }
            scopedBytes = privacy.Decrypt(Ber.Expect(scopedElement, (byte)SnmpType.OctetString).Content, engineId.GetRaw(), boots, time,
                privacyParameters);
        }
        else
        {
            scopedBytes = Ber.Encode(scopedElement.Tag, scopedElement.Content);
        }

        // Decrypted DES data may end in padding, so only the first element is read.
        var scopedPosition = 0;
        var scoped = Ber.Children(Ber.Expect(Ber.Read(scopedBytes, ref scopedPosition), (byte)SnmpType.Sequence).Content);
        if (scoped.Count != 3)
        {
            throw new FormatException("Invalid v3 scoped PDU.");
        }
        return new DecodedMessage(version, messageId, parameters, new OctetString(scoped[0].Content), Pdu.From(scoped[2]), privacy, bytes);
    }
}
