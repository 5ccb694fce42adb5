/*
 * Immutable records describe NAS vendor model catalogs, discovery scan results and feature
 * capabilities, and an exception carries a numeric status code alongside its message.
 */
namespace ZaltaTro.Core.Infra;

/// <summary>
/// Count is stored as given and is not checked against the length of Models.
/// </summary>
public record NasVendorModels(int Count, IReadOnlyList<string> Models, string? ApiLibrary, int? ApiPort, string? SnmpEnterpriseOid);

public record NasModels(NasVendorModels Qnap, NasVendorModels Synology);

public record NasDiscoveredNasDevice(string Ip, string? Vendor, string? Model, int? Port);

/// <summary>
/// Found is also stored as given rather than derived from Devices.
/// </summary>
public record NasDiscoveryResult(int SiteId, IReadOnlyList<string> ScannedSubnets, int Found, IReadOnlyList<NasDiscoveredNasDevice> Devices, string? Note);

public record NasIntegrationCapability(string? Library, string Auth, string Protocol);

public record NasCapabilities(
    IReadOnlyList<string> Monitoring,
    IReadOnlyList<string> Storage,
    IReadOnlyList<string> Alerts,
    IReadOnlyList<string> Discovery,
    IReadOnlyList<string> Backup,
    IReadOnlyDictionary<string, NasIntegrationCapability> Integration,
    IReadOnlyList<string> ComingSoon);

public class NasException : Exception
{
    /// <summary>
    /// StatusCode is set only here and cannot change afterwards.
    /// </summary>
    public NasException(int statusCode, string message) : base(message) => StatusCode = statusCode;
    public int StatusCode { get; }
}
