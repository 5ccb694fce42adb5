/*
 * Plain data records for discovered devices and backup job entries.
 */
namespace ZaltaTro.Core.Infra;

public record NasDiscoveredDevice(string Ip,string Vendor,int? Port,string Model);
/// <summary>
/// Unlike NasBackupJobUpsert, times here are strings, and Id, CreatedAt and UpdatedAt are added.
/// </summary>
public record NasBackupJobEntry(int Id,int DeviceId,string JobName,string JobType,string Status,string? LastRun,string? NextRun,long? SizeBytes,int? DurationSeconds,string? ErrorMessage,string CreatedAt,string UpdatedAt);
