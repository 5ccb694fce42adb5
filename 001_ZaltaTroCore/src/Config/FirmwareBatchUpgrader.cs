namespace ZaltaTro.Core.Config;

/// <summary>One device in a batch upgrade.</summary>
public record FirmwareBatchTarget(int DeviceId, string TargetVersion);

/// <summary>Per-device outcome of a batch upgrade.</summary>
public enum FirmwareBatchOutcome
{
    /// <summary>The backend accepted the upgrade.</summary>
    Queued,

    /// <summary>The backend rejected it or a transport error occurred.</summary>
    Failed,

    /// <summary>Not attempted because too many consecutive failures stopped the batch.</summary>
    Skipped
}

public record FirmwareBatchItemResult(
    int DeviceId,
    FirmwareBatchOutcome Outcome,
    string Detail,
    string? JobStatus);

/// <summary>
/// Sequential, fault-tolerant batch firmware upgrader. Upgrades run one device at a
/// time, and it stops sending once too many consecutive upgrades have failed.
/// </summary>
public class FirmwareBatchUpgrader
{
    private readonly IFirmwareClient _firmware;
    public const int DefaultMaxConsecutiveFailures = 3;

    public FirmwareBatchUpgrader(IFirmwareClient firmware)
    {
        _firmware = firmware;
    }

    public async Task<IReadOnlyList<FirmwareBatchItemResult>> UpgradeBatchAsync(
        IReadOnlyCollection<FirmwareBatchTarget> targets,
        int maxConsecutiveFailures = DefaultMaxConsecutiveFailures,
        CancellationToken cancellationToken = default)
    {
        if (targets == null || targets.Count == 0)
            throw new ArgumentException("At least one target is required.", nameof(targets));
        // A limit below 1 is rejected. With 1, the first failure skips every remaining target.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxConsecutiveFailures, 1);
        // Each device must appear only once, so every device has a single outcome in the results.
        if (targets.Select(t => t.DeviceId).Distinct().Count() != targets.Count)
            throw new ArgumentException("Duplicate device ids in batch.", nameof(targets));
        if (targets.Any(t => string.IsNullOrWhiteSpace(t.TargetVersion)))
            throw new ArgumentException("Every target needs a firmware version.", nameof(targets));

        var results = new List<FirmwareBatchItemResult>();
        int consecutiveFailures = 0;

        foreach (var target in targets)
        {
            // Cancellation is checked only between devices, so an upgrade already sent is never
            // interrupted.
            cancellationToken.ThrowIfCancellationRequested();

            // Once the limit is reached every later target is reported as skipped, so the result
            // list always holds one entry per target, in input order.
            if (consecutiveFailures >= maxConsecutiveFailures)
            {
                results.Add(new FirmwareBatchItemResult(
                    target.DeviceId, FirmwareBatchOutcome.Skipped,
                    $"Not sent: {consecutiveFailures} consecutive failures stopped the batch.", null));
                continue;
            }

            try
            {
                await _firmware.UpgradeAsync(target.DeviceId, target.TargetVersion);
            }
            catch (Exception ex) when (ex is FirmwareException or HttpRequestException)
            {
                consecutiveFailures++;
                results.Add(new FirmwareBatchItemResult(
                    target.DeviceId, FirmwareBatchOutcome.Failed, ex.Message, null));
                continue;
            }

            // Any accepted upgrade resets the run, so only an unbroken streak of failures stops
            // the batch.
            consecutiveFailures = 0;

            // Accepted: enrich with the queued job's status
            string? jobStatus = await TryReadJobStatusAsync(target);
            results.Add(new FirmwareBatchItemResult(
                target.DeviceId, FirmwareBatchOutcome.Queued,
                $"Upgrade to {target.TargetVersion} queued.", jobStatus));
        }

        return results;
    }

    private async Task<string?> TryReadJobStatusAsync(FirmwareBatchTarget target)
    {
        try
        {
            var jobs = await _firmware.GetUpgradeJobsAsync(target.DeviceId);

            // Several jobs can match the device and version, so the highest id is taken. If none
            // match, the status is null.
            return jobs
                .Where(j => j.DeviceId == target.DeviceId && j.ToVersion == target.TargetVersion)
                .OrderByDescending(j => j.Id)
                .Select(j => j.Status)
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is FirmwareException or HttpRequestException)
        {
            // Status is informational; the queued result already stands
            return null;
        }
    }
}
