using System.Text;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// RC4 stream cipher. Pure byte arithmetic, so it is unit-testable.
/// </summary>
/// <remarks>
/// RC4 is a stream cipher: encrypt and decrypt are the same keystream XOR.
/// </remarks>
internal static class Rc4Cipher
{
    /// <summary>
    /// Applies the RC4 keystream for <paramref name="key" /> to <paramref name="data" />.
    /// </summary>
    internal static byte[] Transform(byte[] key, byte[] data)
    {
        // An empty key would make the modulo by key length below divide by zero, so it is rejected
        // up front.
        if (key is null || key.Length == 0)
        {
            throw new ArgumentException("RC4 key must not be null or empty.", nameof(key));
        }

        ArgumentNullException.ThrowIfNull(data);

        // Key-scheduling algorithm (KSA).
        var s = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            s[i] = (byte)i;
        }

        int j = 0;
        for (int i = 0; i < 256; i++)
        {
            // Masking with 0xFF keeps j in 0-255. Key bytes repeat cyclically when the key is
            // shorter than 256.
            j = (j + s[i] + key[i % key.Length]) & 0xFF;
            (s[i], s[j]) = (s[j], s[i]);
        }

        // Pseudo-random generation algorithm (PRGA).
        var output = new byte[data.Length];
        // The state is rebuilt on every call, so transforming the output again with the same key
        // returns the original data.
        int p = 0;
        int q = 0;
        for (int n = 0; n < data.Length; n++)
        {
            p = (p + 1) & 0xFF;
            q = (q + s[p]) & 0xFF;
            (s[p], s[q]) = (s[q], s[p]);

            byte keystreamByte = s[(s[p] + s[q]) & 0xFF];
            output[n] = (byte)(data[n] ^ keystreamByte);
        }

        return output;
    }

    /// <summary>
    /// Convenience: keystream-transform a UTF-8 string and return lowercase hex.
    /// </summary>
    internal static string EncryptToHex(string key, string plaintext)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(plaintext);

        byte[] keyBytes = Encoding.UTF8.GetBytes(key);
        byte[] data = Encoding.UTF8.GetBytes(plaintext);
        byte[] cipher = Transform(keyBytes, data);
        // Convert.ToHexString emits uppercase. Each UTF-8 byte becomes two hex characters, so "é"
        // yields four.
        return Convert.ToHexString(cipher).ToLowerInvariant();
    }
}
