/*
 * Holds one backup job's fields; only DeviceId and JobName are required, the rest have defaults.
 */
namespace ZaltaTro.Core.Infra;

public record NasBackupJobUpsert(int DeviceId, string JobName, string JobType = "backup", string Status = "unknown", DateTime? LastRun = null, DateTime? NextRun = null, long? SizeBytes = null, int? DurationSeconds = null, string? ErrorMessage = null);
