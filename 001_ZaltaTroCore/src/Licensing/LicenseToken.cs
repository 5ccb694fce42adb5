using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Licensing;

/// <summary>
/// A signed tenant license.
///
/// A license is a short string installed on this FenvoRix deployment:
///   {base64url(payload-json)}.{base64url(signature)}
/// where the payload is signed with an ECDSA P-256 private key and verified here with
/// the pinned public key. The payload binds the license to this deployment
/// (<c>SiteId</c>), grants entitlements (<c>Features</c>), and carries its validity
/// window (<c>IssuedAt</c>/<c>ExpiresAt</c>).
/// </summary>
/// <param name="SiteId">Site id this FenvoRix deployment is bound to.</param>
/// <param name="SiteName">Human-readable Site name for the installed banner.</param>
/// <param name="IssuedAt">When the license was signed.</param>
/// <param name="ExpiresAt">End of the validity window.</param>
/// <param name="Features">Entitlement codes.</param>
/// <param name="TokenVersion">Payload format version.</param>
public sealed record LicenseToken(
    long SiteId,
    string SiteName,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    IReadOnlyList<string> Features,
    int TokenVersion);
