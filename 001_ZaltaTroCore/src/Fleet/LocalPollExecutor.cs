using System.Net.Http;
using System.Xml;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Executes a <see cref="LocalPollPlan"/>: each driver candidate is tried in order
/// until one succeeds. Only attempt failures move on to the next candidate.
///
/// <remarks>Pure: zero IO; the transport is supplied by the caller.</remarks>
/// </summary>
public static class LocalPollExecutor
{
    /// <summary>
    /// Exception types that mean "this attempt failed, another driver might still
    /// answer" rather than a programming error worth surfacing.
    /// </summary>
    public static bool IsAttemptFailure(Exception ex) =>
        ex is HttpRequestException or InvalidOperationException
        or TaskCanceledException or XmlException;

    /// <summary>
    /// Tries each driver candidate in plan order, one after another.
    /// </summary>
    /// <param name="plan">What to try.</param>
    /// <param name="pollOne">Seam: runs one candidate's driver and returns its raw
    /// result string. An attempt failure (see <see cref="IsAttemptFailure"/>) moves
    /// on to the next candidate.</param>
    public static async Task<string> PollAsync(
        LocalPollPlan plan,
        Func<string, CancellationToken, Task<string>> pollOne,
        CancellationToken cancellationToken = default)
    {
        // Both checks run before any candidate is tried, so a null plan or seam fails fast instead
        // of being reported as a driver failure.
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(pollOne);

        // An empty plan is a caller error; without this the loop would finish with no failures and
        // throw an empty aggregate message.
        if (plan.DriverKeys.Count == 0)
            throw new InvalidOperationException("Poll plan had no driver candidates.");

        var failures = new List<(string DriverKey, Exception Error)>();
        foreach (var driverKey in plan.DriverKeys)
        {
            try
            {
                // The first successful candidate ends the poll; later candidates are never tried.
                return await pollOne(driverKey, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsAttemptFailure(ex))
            {
                // Cancellation wins: if the caller cancelled, the candidate's failure is
                // noise and the caller needs the cancellation.
                if (cancellationToken.IsCancellationRequested)
                    throw;
                // Only attempt failures are collected; any other exception escapes at once and
                // skips the remaining candidates.
                failures.Add((driverKey, ex));
            }
        }

        // A single failure is rethrown as is, so callers still see its original type, such as
        // HttpRequestException.
        if (failures.Count == 1)
            throw failures[0].Error;

        // With two or more failures the original types are lost; the message lists each as "key:
        // message", for example "camera_xai: timeout; camera_older: 401".
        throw new InvalidOperationException(
            string.Join("; ", failures.Select(f => $"{f.DriverKey}: {f.Error.Message}")));
    }
}
