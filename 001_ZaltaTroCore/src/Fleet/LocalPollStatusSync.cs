namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Syncs a local-poll result up to the cloud. The poll itself is purely local; the
/// push is a convenience to the cloud, never a gate on the local value.
///
/// <para>Pure: zero IO — the transport is the <c>pushToCloud</c> callback.</para>
/// </summary>
public static class LocalPollStatusSync
{
    /// <summary>
    /// Attempts the push once and classifies the outcome.
    /// </summary>
    public static async Task<LocalPollCloudPushResult> PushStatusAsync(
        Func<Task> pushToCloud)
    {
        // A null callback throws here rather than being classed as deferred, since
        // ArgumentNullException is not an attempt failure.
        ArgumentNullException.ThrowIfNull(pushToCloud);

        try
        {
            // Pushed once only; retry is left to a later cycle.
            await pushToCloud().ConfigureAwait(false);
            // Exceptions other than attempt failures still propagate to the caller instead of
            // becoming a result.
            return LocalPollCloudPushResult.Synced;
        }
        catch (Exception ex) when (LocalPollExecutor.IsAttemptFailure(ex))
        {
            // A failed push is deferred: the local row still holds the value and the
            // caller may retry on a later cycle.
            return LocalPollCloudPushResult.DeferredCloudUnreachable;
        }
    }
}
