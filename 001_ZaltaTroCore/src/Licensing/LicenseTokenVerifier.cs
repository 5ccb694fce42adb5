/*
 * Checks AC1.payload.signature tokens and maps each outcome to a LicenseResult rather than
 * throwing. The steps run in order: a blank token is Unlicensed, and a bad prefix or part count is
 * Invalid. Both parts are then base64url-decoded, and the ECDSA SHA-256 signature is verified.
 * Only after that is the payload JSON parsed. A failed step returns Invalid at once.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Licensing;

/// <summary>
/// Verifies Audit Viewer / Installer license tokens.
/// </summary>
public static class LicenseTokenVerifier
{
    // Placeholder: bundled ECDSA P-256 public key (SubjectPublicKeyInfo DER).
    static readonly byte[] PublicKeyDer = Array.Empty<byte>();

    public static LicenseResult Verify(string? token, DateTimeOffset now, UnlicensedPolicy unlicensedPolicy)
    {
        // Grace is set only under GraceAllowWithBanner, so Deny gives Unlicensed without grace.
        if (string.IsNullOrWhiteSpace(token))
            return new LicenseResult(LicenseStatus.Unlicensed, Grace: unlicensedPolicy is UnlicensedPolicy.GraceAllowWithBanner);

        if (!token.StartsWith("AC1.", StringComparison.Ordinal))
            return new LicenseResult(LicenseStatus.Invalid);

        var parts = token.Split('.');
        // AC1.a.b.c splits into four parts and AC1.a into two, so both are rejected.
        if (parts.Length != 3)
            return new LicenseResult(LicenseStatus.Invalid);

        byte[] payloadBytes;
        byte[] signature;
        try
        {
            payloadBytes = Base64UrlDecode(parts[1]);
            signature = Base64UrlDecode(parts[2]);
        }
        catch (FormatException)
        {
            return new LicenseResult(LicenseStatus.Invalid);
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(PublicKeyDer, out _);
            if (!ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256))
                return new LicenseResult(LicenseStatus.Invalid);
        }
        catch (CryptographicException)
        {
            return new LicenseResult(LicenseStatus.Invalid);
        }

        LicensePayload payload;
        try
        {
            var json = Encoding.UTF8.GetString(payloadBytes);
            // A JSON literal null deserializes to null; throwing here sends it to the same Invalid
            // branch.
            payload = JsonSerializer.Deserialize<LicensePayload>(json)
                ?? throw new JsonException("Null payload.");
        }
        catch (Exception e) when (e is JsonException or ArgumentException or NotSupportedException)
        {
            return new LicenseResult(LicenseStatus.Invalid);
        }

        return new LicenseResult(LicenseStatus.Valid, Payload: payload);
    }

    static byte[] Base64UrlDecode(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding: a 6-character segment gets "==" and a 7-character one gets "=". A
        // remainder of 1 can never be valid base64, so it throws, and Verify maps that to Invalid.
        switch (base64.Length % 4)
        {
            case 2: base64 += "=="; break;
            case 3: base64 += "="; break;
            case 1: throw new FormatException();
        }
        return Convert.FromBase64String(base64);
    }
}
