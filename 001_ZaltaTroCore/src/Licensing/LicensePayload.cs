using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Licensing;

/// <summary>
/// The signed JSON payload of an <c>AC1.</c> token (see <see cref="LicenseTokenVerifier"/>), with
/// the same fields as <see cref="LicenseToken"/>.
/// </summary>
public sealed record LicensePayload(
    [property: JsonPropertyName("site_id")] long SiteId,
    [property: JsonPropertyName("site_name")] string? SiteName,
    [property: JsonPropertyName("issued_at")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("features")] IReadOnlyList<string>? Features,
    [property: JsonPropertyName("token_version")] int TokenVersion);
