/*
 * Holds an embedded PEM public key, its SHA-256 fingerprint and a second key slot with its own
 * fingerprint, and builds a LicenseVerifier from both key slots.
 */
namespace ZaltaTro.Core.Licensing
{
    public static class AldaTecLicenseKey
    {
        public const string PublicKeyPem =
            "-----BEGIN PUBLIC KEY-----\r\n"
            + "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEayFe1dsllZ7kK8OysIORJCA/SwtM\r\n"
            + "1uQ6zZAuMrbkyT4oxx2E1aZJwTg/k3yAfDQqNGzvbnmbw0NNVpTZJhLnMQ==\r\n"
            + "-----END PUBLIC KEY-----";

        /// <summary>
        /// Hex SHA-256 fingerprint paired with PublicKeyPem; nothing here compares the two.
        /// </summary>
        public const string PublicKeyFingerprintSha256 =
            "1dc1be07fb01b462cfbf0fa0de1d0565bf8edd56b1c412993dbdd1f17c9a8766";

        // Declared but empty: no rotation root published yet.
        public const string NextPublicKeyPem = "";

        public const string NextPublicKeyFingerprintSha256 = "";

        public static LicenseVerifier CreateVerifier()
        {
            // The current key goes first and the next-key slot second, and the slot is passed as
            // it stands.
            return new LicenseVerifier(new[] { PublicKeyPem, NextPublicKeyPem });
        }
    }
}
