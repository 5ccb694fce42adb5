/*
 * Immutable record for one device: id, name, IP and status are required, and every other field may
 * be left out and defaults to null.
 */
namespace ZaltaTro.Core.Infra;

/// <summary>
/// Records compare by value over every field, so two copies differing only in LastPolled are
/// unequal.
/// </summary>
public record InfraDevice(
    int Id, string Name, string Ip, string Status,
    string? RawStatus = null,
    double? TotalLoadAmps = null, double? TotalPowerWatts = null,
    int? ActiveConnections = null,
    int? BackendUp = null, int? BackendTotal = null,
    string? Wan1Status = null, string? Wan2Status = null,
    string? HealthSummary = null,
    string? PowerState = null,
    int? ActiveCalls = null,
    int? RegisteredExtensions = null,
    string? Vendor = null,
    double? RequestsPerSec = null,
    double? CpuPercent = null,
    double? MemPercent = null,
    string? LastPolled = null);
