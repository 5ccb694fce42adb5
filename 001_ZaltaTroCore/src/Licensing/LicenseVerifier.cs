using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Licensing;

/// <summary>
/// Verifies signed tenant license tokens.
///
/// A token is <c>{base64url(payload-json)}.{base64url(signature)}</c>, signed with an
/// ECDSA P-256 / SHA-256 private key. This verifier parses that string, checks that the
/// signature over the exact payload bytes is valid under a trusted public key, then
/// confirms the token is still inside its validity window.
///
/// Verification is offline: it needs nothing but the public key.
///
/// DESIGN NOTES:
/// - Signature encoding is IEEE P1363 fixed-field concatenation of r||s (64 bytes).
/// - Base64url has no padding; decoding restores it. The signed input is the payload
///   segment's original bytes, never a re-serialization.
/// </summary>
public sealed class LicenseVerifier : ILicenseVerifier
{
    private readonly IReadOnlyList<ECDsa> _publicKeys;

    /// <summary>Verifier over a single P-256 public key in PEM (SubjectPublicKeyInfo) form.</summary>
    public LicenseVerifier(string publicKeyPem)
        : this(new[] { publicKeyPem })
    {
    }

    /// <summary>
    /// Verifier over an ordered set of trusted P-256 public keys (PEM). A token is valid
    /// if ANY key verifies it — that is how key rotation ships without breaking older
    /// deployments: trust the OLD and NEW keys concurrently, sign with the new one, then
    /// retire the old key (which invalidates its tokens) in a later release. The first
    /// match wins.
    /// </summary>
    public LicenseVerifier(IEnumerable<string> publicKeyPems)
    {
        // Blank entries are skipped, but if nothing usable remains the constructor throws. A
        // verifier with no keys could never accept a token.
        if (publicKeyPems == null) throw new ArgumentNullException(nameof(publicKeyPems));
        var keys = new List<ECDsa>();
        foreach (var pem in publicKeyPems)
        {
            if (string.IsNullOrWhiteSpace(pem)) continue;
            var ec = ECDsa.Create();
            ec.ImportFromPem(pem); // PEM (SubjectPublicKeyInfo), e.g. openssl ec -pubout
            keys.Add(ec);
        }
        if (keys.Count == 0)
            throw new ArgumentException("at least one public key PEM is required", nameof(publicKeyPems));
        _publicKeys = keys;
    }

    /// <summary>
    /// Verifies <paramref name="token"/> against the trusted keys, evaluated at
    /// <paramref name="now"/>. Returns a friendly <see cref="LicenseResult"/>.
    /// </summary>
    public LicenseResult Verify(string? token, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(token))
            return LicenseResult.Unlicensed("no_token");

        // Exactly one dot is required. A token with three segments, or with an empty segment, is
        // malformed before any decoding.
        var dot = token.Split('.');
        if (dot.Length != 2 || dot[0].Length == 0 || dot[1].Length == 0)
            return LicenseResult.Invalid("malformed_token");

        byte[] sig;
        try
        {
            sig = FromBase64Url(dot[1]);
        }
        catch (FormatException)
        {
            return LicenseResult.Invalid("bad_signature_encoding");
        }

        // Signed over the exact emitted payload-segment bytes.
        var signedData = System.Text.Encoding.ASCII.GetBytes(dot[0]);

        // Valid if ANY trusted key verifies (this is how multi-key rotation trust works).
        var sigOk = false;
        // This becomes true once any key returns false. If every key throws instead, the reason is
        // bad_signature rather than signature_mismatch.
        var mismatchOnly = false;
        foreach (var key in _publicKeys)
        {
            try
            {
                // The signature must be 64 raw bytes in r||s form, not DER. A DER-encoded
                // signature will not verify here.
                if (key.VerifyData(signedData, sig,
                        HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                {
                    sigOk = true;
                    break;
                }
                mismatchOnly = true;
            }
            catch (CryptographicException)
            {
            }
        }
        if (!sigOk)
            return LicenseResult.Invalid(mismatchOnly ? "signature_mismatch" : "bad_signature");

        LicenseToken token_;
        try
        {
            // The payload is parsed only after the signature checks out, so unsigned JSON is never
            // interpreted.
            token_ = ParsePayload(dot[0]);
        }
        catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is InvalidOperationException)
        {
            return LicenseResult.Invalid("bad_payload");
        }

        // The comparison is strict, so a token whose expiry equals now is still Valid.
        if (token_.ExpiresAt < now)
            return new LicenseResult(LicenseStatus.Expired, token_.ExpiresAt, "expired", token_.Features);

        return new LicenseResult(LicenseStatus.Valid, token_.ExpiresAt, "valid", token_.Features);
    }

    private static LicenseToken ParsePayload(string payloadSegment)
    {
        var json = Encoding.UTF8.GetString(FromBase64Url(payloadSegment));
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // site_id, issued_at and expires_at are required. site_name defaults to empty,
        // token_version to 1, and features to an empty list.
        var siteId = root.GetProperty("site_id").GetInt64();
        var siteName = root.TryGetProperty("site_name", out var sn) && sn.ValueKind == JsonValueKind.String
            ? sn.GetString() ?? string.Empty
            : string.Empty;
        var issuedAt = ReadTime(root, "issued_at");
        var expiresAt = ReadTime(root, "expires_at");
        var version = root.TryGetProperty("token_version", out var tv) && tv.ValueKind == JsonValueKind.Number
            ? tv.GetInt32()
            : 1;

        var features = new List<string>();
        if (root.TryGetProperty("features", out var f) && f.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in f.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String) features.Add(item.GetString()!);
        }

        return new LicenseToken(siteId, siteName, issuedAt, expiresAt, features, version);
    }

    // Times are RFC 3339 strings (or unix seconds); normalize to a UTC DateTimeOffset
    // so the expiry comparison is independent of the emitter's offset.
    private static DateTimeOffset ReadTime(JsonElement root, string name)
    {
        var el = root.GetProperty(name);
        // A string without an offset is taken as UTC. A number is read as unix seconds. Any other
        // JSON type throws.
        return el.ValueKind switch
        {
            JsonValueKind.String => DateTimeOffset.Parse(
                el.GetString()!, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
            JsonValueKind.Number => DateTimeOffset.FromUnixTimeSeconds(el.GetInt64()),
            _ => throw new InvalidOperationException($"{name} has unsupported type {el.ValueKind}")
        };
    }

    private static byte[] FromBase64Url(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        // Restores the stripped padding. The 64-byte signature encodes to 86 characters, and 86 %
        // 4 = 2 adds "==". A remainder of 1 can never come from whole bytes.
        switch (t.Length % 4)
        {
            case 2: t += "=="; break;
            case 3: t += "="; break;
            case 1: throw new FormatException("invalid base64url length");
        }
        return Convert.FromBase64String(t);
    }
}
