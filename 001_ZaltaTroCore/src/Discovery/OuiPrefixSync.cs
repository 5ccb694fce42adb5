using System.Text.Json;

namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Refreshes <see cref="OuiFilter"/> from an <see cref="IAldaTecOuiSource"/> before a scan.
/// </summary>
public static class OuiPrefixSync
{
    /// <summary>
    /// Returns true when the server's list was applied. An offline or failing source keeps the
    /// prefixes already known, so a scan still runs on the last list.
    /// </summary>
    public static async Task<bool> SyncAsync(IAldaTecOuiSource source, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        try
        {
            var prefixes = await source.FetchPrefixesAsync(cancellationToken);
            OuiFilter.SetPrefixes(prefixes);
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
            || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return false;
        }
    }
}
