namespace ZaltaTro.Core.Sites;

/// <summary>
/// Holds the last site list read through <see cref="ISitesClient"/>. A failed refresh keeps the
/// held list and reports it as last known; with nothing held the snapshot has no data.
/// </summary>
public sealed class SiteCache : ISiteCache
{
    private readonly ISitesClient _client;
    private readonly TimeProvider _clock;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private SiteCacheSnapshot _snapshot = new(SiteCacheFreshness.NoData, Array.Empty<Site>(), null, null);

    public SiteCache(ISitesClient client, TimeProvider? clock = null)
    {
        _client = client;
        _clock = clock ?? TimeProvider.System;
    }

    public event Action<SiteCacheChangedEventArgs>? SitesChanged;

    /// <summary>
    /// Reads the backend only while nothing is held yet.
    /// </summary>
    public async Task<IReadOnlyList<Site>> GetSitesAsync() => (await GetSnapshotAsync()).Sites;

    /// <summary>
    /// Always reads the backend; a failure returns the held list unchanged.
    /// </summary>
    public async Task<IReadOnlyList<Site>> RefreshAsync() => (await GetSnapshotAsync(forceRefresh: true)).Sites;

    public async Task<SiteCacheSnapshot> GetSnapshotAsync(bool forceRefresh = false)
    {
        var held = _snapshot;
        if (!forceRefresh && held.Freshness != SiteCacheFreshness.NoData)
        {
            return held;
        }

        await _refreshGate.WaitAsync();
        SiteCacheChangedEventArgs? change = null;
        try
        {
            held = _snapshot;
            try
            {
                var sites = await _client.GetSitesAsync();
                change = Diff(held.Sites, sites);
                _snapshot = new SiteCacheSnapshot(SiteCacheFreshness.Live, sites, _clock.GetUtcNow(), null);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException
                or InvalidOperationException or KeyNotFoundException)
            {
                // The held list stays; it is now last-known data, or there is still none.
                _snapshot = held with
                {
                    Freshness = held.Freshness == SiteCacheFreshness.NoData ? SiteCacheFreshness.NoData : SiteCacheFreshness.LastKnown,
                    FailureSummary = $"{ex.GetType().Name}: {ex.Message}",
                };
            }
        }
        finally
        {
            _refreshGate.Release();
        }

        // Raised outside the gate with scalar data only, so a handler cannot see a half-updated cache.
        if (change is not null)
        {
            SitesChanged?.Invoke(change);
        }
        return _snapshot;
    }

    /// <summary>
    /// Sites are matched by id. Returns null when nothing material changed; the first load of a
    /// list into an empty cache reports every site as added.
    /// </summary>
    private static SiteCacheChangedEventArgs? Diff(IReadOnlyList<Site> before, IReadOnlyList<Site> after)
    {
        var oldById = before.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
        var newIds = after.Select(s => s.Id).ToHashSet();
        var added = after.Where(s => !oldById.ContainsKey(s.Id)).Select(s => s.Name).ToList();
        var removed = before.Where(s => !newIds.Contains(s.Id)).Select(s => s.Name).ToList();
        var changed = after
            .Where(s => oldById.TryGetValue(s.Id, out var old) && IsMaterialChange(old, s))
            .Select(s => s.Name)
            .ToList();
        return added.Count == 0 && removed.Count == 0 && changed.Count == 0
            ? null
            : new SiteCacheChangedEventArgs(added, removed, changed, after.Count);
    }

    /// <summary>
    /// Name, device counts, site type (its template) and health; timestamps alone are not a change.
    /// </summary>
    private static bool IsMaterialChange(Site old, Site now) =>
        old.Name != now.Name
        || old.DeviceCount != now.DeviceCount
        || old.OnlineCount != now.OnlineCount
        || old.OnlinePct != now.OnlinePct
        || old.TemplateId != now.TemplateId
        || old.Status != now.Status
        || old.Online != now.Online;
}
