namespace ZaltaTro.Core.Portal;

/// <summary>
/// Konfigurasi RADIUS. Setiap field boleh null.
/// </summary>
public record RadiusConfig(
    string? Server,
    int? Port,
    string? Secret,
    string? NasIp,
    string? NasId,
    int? Timeout);
