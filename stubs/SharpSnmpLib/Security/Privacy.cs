// Replacement for part of Lextm.SharpSnmpLib, written here because no registry here serves that
// library: the SNMPv3 USM privacy providers: none, CBC-DES (RFC 3414 8.1) and CFB128-AES-128
// (RFC 3826), each carrying the authentication provider it is used with.
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Lextm.SharpSnmpLib.Security;

public interface IPrivacyProvider
{
    IAuthenticationProvider AuthenticationProvider { get; }

    /// <summary>False for the provider that sends the scoped PDU in the clear.</summary>
    bool Encrypts { get; }

    /// <summary>Encrypts a scoped PDU; <paramref name="privacyParameters"/> gets the salt to send.</summary>
    byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters);

    byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters);
}

public sealed class DefaultPrivacyProvider : IPrivacyProvider
{
    public DefaultPrivacyProvider(IAuthenticationProvider auth) =>
        AuthenticationProvider = auth ?? throw new ArgumentNullException(nameof(auth));

    public IAuthenticationProvider AuthenticationProvider { get; }

    public bool Encrypts => false;

    public byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters)
    {
        privacyParameters = Array.Empty<byte>();
        return scopedPdu;
    }

    public byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters) => encrypted;
}

public abstract class KeyedPrivacyProvider : IPrivacyProvider
{
    private readonly byte[] _phrase;
    private readonly Dictionary<string, byte[]> _localizedKeys = new(StringComparer.Ordinal);
    private long _salt = RandomNumberGenerator.GetInt32(int.MaxValue);

    protected KeyedPrivacyProvider(OctetString phrase, IAuthenticationProvider auth)
    {
        ArgumentNullException.ThrowIfNull(phrase);
        AuthenticationProvider = auth ?? throw new ArgumentNullException(nameof(auth));
        if (auth is DefaultAuthenticationProvider)
        {
            throw new ArgumentException("Privacy needs an authentication protocol.", nameof(auth));
        }
        _phrase = phrase.GetRaw();
    }

    public IAuthenticationProvider AuthenticationProvider { get; }

    public bool Encrypts => true;

    /// <summary>The privacy password localized with the authentication protocol's hash.</summary>
    protected byte[] LocalizedKey(byte[] engineId)
    {
        var cacheKey = Convert.ToHexString(engineId);
        lock (_localizedKeys)
        {
            if (!_localizedKeys.TryGetValue(cacheKey, out var key))
            {
                key = AuthenticationProvider.PasswordToKey(_phrase, engineId);
                _localizedKeys[cacheKey] = key;
            }
            return key;
        }
    }

    protected long NextSalt() => Interlocked.Increment(ref _salt);

    public abstract byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters);

    public abstract byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters);
}

public sealed class DESPrivacyProvider : KeyedPrivacyProvider
{
    public DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth)
    {
    }

    public override byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters)
    {
        // The salt is the engine boots followed by a local counter.
        privacyParameters = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(privacyParameters, engineBoots);
        BinaryPrimitives.WriteInt32BigEndian(privacyParameters.AsSpan(4), (int)NextSalt());
        var padded = new byte[(scopedPdu.Length + 7) / 8 * 8];
        scopedPdu.CopyTo(padded, 0);
        using var des = CreateDes(engineId, privacyParameters, out var iv);
        return des.EncryptCbc(padded, iv, PaddingMode.None);
    }

    public override byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters)
    {
        if (privacyParameters.Length != 8 || encrypted.Length % 8 != 0)
        {
            throw new CryptographicException("Invalid DES-encrypted scoped PDU.");
        }
        using var des = CreateDes(engineId, privacyParameters, out var iv);
        return des.DecryptCbc(encrypted, iv, PaddingMode.None);
    }

    private DES CreateDes(byte[] engineId, byte[] salt, out byte[] iv)
    {
        var key = LocalizedKey(engineId);
        // The first 8 key bytes are the DES key, the next 8 the pre-IV that the salt is XORed into.
        iv = new byte[8];
        for (var i = 0; i < 8; i++)
        {
            iv[i] = (byte)(key[8 + i] ^ salt[i]);
        }
        var des = DES.Create();
        des.Key = key.Take(8).ToArray();
        return des;
    }
}

public sealed class AESPrivacyProvider : KeyedPrivacyProvider
{
    public AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : base(phrase, auth)
    {
    }

    public override byte[] Encrypt(byte[] scopedPdu, byte[] engineId, int engineBoots, int engineTime, out byte[] privacyParameters)
    {
        privacyParameters = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(privacyParameters, NextSalt());
        return Cfb(scopedPdu, engineId, engineBoots, engineTime, privacyParameters, encrypt: true);
    }

    public override byte[] Decrypt(byte[] encrypted, byte[] engineId, int engineBoots, int engineTime, byte[] privacyParameters)
    {
        if (privacyParameters.Length != 8)
        {
            throw new CryptographicException("Invalid AES privacy parameters.");
        }
        return Cfb(encrypted, engineId, engineBoots, engineTime, privacyParameters, encrypt: false);
    }

    /// <summary>CFB with a 128-bit segment: the IV is boots, time and the 64-bit salt.</summary>
    private byte[] Cfb(byte[] input, byte[] engineId, int engineBoots, int engineTime, byte[] salt, bool encrypt)
    {
        var iv = new byte[16];
        BinaryPrimitives.WriteInt32BigEndian(iv, engineBoots);
        BinaryPrimitives.WriteInt32BigEndian(iv.AsSpan(4), engineTime);
        salt.CopyTo(iv, 8);
        using var aes = Aes.Create();
        aes.Key = LocalizedKey(engineId).Take(16).ToArray();
        var output = new byte[input.Length];
        for (var offset = 0; offset < input.Length; offset += 16)
        {
            var keyStream = aes.EncryptEcb(iv, PaddingMode.None);
            var count = Math.Min(16, input.Length - offset);
            for (var i = 0; i < count; i++)
            {
                output[offset + i] = (byte)(input[offset + i] ^ keyStream[i]);
            }
            // The next block's register is this block's ciphertext.
            iv = (encrypt ? output : input).AsSpan(offset, count).ToArray();
            if (count < 16)
            {
                break;
            }
        }
        return output;
    }
}
