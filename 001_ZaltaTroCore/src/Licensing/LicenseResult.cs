using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Licensing;

/// <summary>Outcome of verifying a license token. A friendly blocking reason, not a crash.</summary>
/// <param name="Status">Whether the token grants entitlement.</param>
/// <param name="Reason">
/// A non-blocking, human-readable explanation (<c>no_token</c>, <c>malformed_token</c>,
/// <c>bad_signature_encoding</c>, <c>bad_signature</c>, <c>signature_mismatch</c>, <c>bad_payload</c>, <c>expired</c>, <c>valid</c>).
/// </param>
/// <param name="Features">
/// The license's entitlement codes, surfaced on every path so feature gates such as
/// <see cref="LicenseFeatures.DeviceManagement"/> can be checked without an HTTP hop.
/// Empty when the token yielded no entitlement.
/// </param>
public sealed record LicenseResult(
    LicenseStatus Status,
    DateTimeOffset? ExpiresAt,
    string? Reason,
    IReadOnlyList<string> Features)
{
    /// <summary>
    /// The form <see cref="LicenseTokenVerifier"/> returns: the status, whether the unlicensed
    /// grace applies, and the verified payload (its expiry and features fill the other fields).
    /// </summary>
    public LicenseResult(LicenseStatus Status, bool Grace = false, LicensePayload? Payload = null)
        : this(Status, Payload?.ExpiresAt, null, Payload?.Features ?? Array.Empty<string>())
    {
        // Inside this constructor the parameters shadow the properties, so the this. qualifier is
        // needed to assign them.
        this.Grace = Grace;
        this.Payload = Payload;
    }

    /// <summary>True when an unlicensed result runs under the grace policy.</summary>
    public bool Grace { get; init; }

    /// <summary>The verified token payload; null unless the token was valid.</summary>
    public LicensePayload? Payload { get; init; }

    /// <summary>Convenience: whether the license is entitled (valid and in window).</summary>
    public bool IsEntitled => Status == LicenseStatus.Valid;

    /// <summary>An unlicensed result (no token installed).</summary>
    public static LicenseResult Unlicensed(string? reason) =>
        new(LicenseStatus.Unlicensed, null, reason, Array.Empty<string>());

    /// <summary>A result for a present-but-bad token (malformed or invalid signature).</summary>
    public static LicenseResult Invalid(string? reason) =>
        new(LicenseStatus.Invalid, null, reason, Array.Empty<string>());
}
