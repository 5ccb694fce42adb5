// Replacement for part of Lextm.SharpSnmpLib, written here because no registry here serves that
// library: the SNMPv3 USM authentication providers (RFC 3414): none, HMAC-MD5-96 and
// HMAC-SHA-96, with the password-to-key and key localization of RFC 3414 A.2.
using System.Security.Cryptography;

namespace Lextm.SharpSnmpLib.Security;

public interface IAuthenticationProvider
{
    /// <summary>Bytes the msgAuthenticationParameters field holds (0 when not authenticating).</summary>
    int DigestLength { get; }

    /// <summary>The password turned into a key localized to the engine (RFC 3414 A.2).</summary>
    byte[] PasswordToKey(byte[] password, byte[] engineId);

    /// <summary>The truncated HMAC of the whole message, computed with its digest field zeroed.</summary>
    byte[] ComputeHash(byte[] message, byte[] engineId);
}

public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
{
    public static DefaultAuthenticationProvider Instance { get; } = new();

    private DefaultAuthenticationProvider()
    {
    }

    public int DigestLength => 0;

    public byte[] PasswordToKey(byte[] password, byte[] engineId) => Array.Empty<byte>();

    public byte[] ComputeHash(byte[] message, byte[] engineId) => Array.Empty<byte>();
}

public abstract class HashAuthenticationProvider : IAuthenticationProvider
{
    private readonly byte[] _phrase;
    private readonly Dictionary<string, byte[]> _localizedKeys = new(StringComparer.Ordinal);

    protected HashAuthenticationProvider(OctetString phrase)
    {
        ArgumentNullException.ThrowIfNull(phrase);
        _phrase = phrase.GetRaw();
    }

    public int DigestLength => 12;

    protected abstract byte[] Hash(byte[] data);

    protected abstract byte[] Hmac(byte[] key, byte[] data);

    public byte[] PasswordToKey(byte[] password, byte[] engineId)
    {
        if (password.Length == 0)
        {
            throw new ArgumentException("An SNMPv3 password cannot be empty.", nameof(password));
        }
        // Ku: the hash of the password repeated over 1 MB.
        var expanded = new byte[1048576];
        for (var i = 0; i < expanded.Length; i++)
        {
            expanded[i] = password[i % password.Length];
        }
        var ku = Hash(expanded);
        // Kul: the hash of Ku, the engine id and Ku again.
        return Hash(ku.Concat(engineId).Concat(ku).ToArray());
    }

    public byte[] ComputeHash(byte[] message, byte[] engineId)
    {
        var cacheKey = Convert.ToHexString(engineId);
        byte[]? key;
        lock (_localizedKeys)
        {
            if (!_localizedKeys.TryGetValue(cacheKey, out key))
            {
                key = PasswordToKey(_phrase, engineId);
                _localizedKeys[cacheKey] = key;
            }
        }
        return Hmac(key, message).Take(DigestLength).ToArray();
    }
}

public sealed class MD5AuthenticationProvider : HashAuthenticationProvider
{
    public MD5AuthenticationProvider(OctetString phrase) : base(phrase)
    {
    }

    protected override byte[] Hash(byte[] data) => MD5.HashData(data);

    protected override byte[] Hmac(byte[] key, byte[] data) => HMACMD5.HashData(key, data);
}

public sealed class SHA1AuthenticationProvider : HashAuthenticationProvider
{
    public SHA1AuthenticationProvider(OctetString phrase) : base(phrase)
    {
    }

    protected override byte[] Hash(byte[] data) => SHA1.HashData(data);

    protected override byte[] Hmac(byte[] key, byte[] data) => HMACSHA1.HashData(key, data);
}
