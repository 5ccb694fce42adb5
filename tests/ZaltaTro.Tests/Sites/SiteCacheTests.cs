/*
 * Tests SiteCache over a SitesClient answered by FakeCloud. The first read fetches the site list
 * once and later reads are served from the cache. Refreshes raise SitesChanged with the names of
 * added, removed and changed sites, and a failed refresh falls back to the last sites held, or to
 * no data when nothing was ever fetched.
 */
using System.Net;
using ZaltaTro.Core.Sites;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Sites;

/// <summary>The shell's shared site list: one read, refreshes that report what changed, last-known data on failure.</summary>
public class SiteCacheTests
{
    /// <summary>
    /// Serializes one site in the API's snake_case shape; only the id, the name and device_count
    /// vary between calls.
    /// </summary>
    private static string SiteJson(int id, string name, int devices) =>
        System.Text.Json.JsonSerializer.Serialize(new { id, name, location = (string?)null, status = "ok", health = new { device_count = devices, online_count = 1, online_pct = 50 } });

    [Fact]
    public async Task Sites_are_read_once_and_refreshes_report_added_removed_and_changed_sites()
    {
        var sites = new[] { SiteJson(1, "HQ", 2), SiteJson(2, "Depot", 4) };
        // The lambda reads the sites variable at request time, so reassigning it later changes
        // what the next fetch returns.
        var cloud = new FakeCloud().On("GET", "/api/sites", (_, _) => FakeCloud.Json("[" + string.Join(",", sites) + "]"));
        var cache = new SiteCache(new SitesClient(cloud.Client()));
        var changes = new List<SiteCacheChangedEventArgs>();
        cache.SitesChanged += changes.Add;

        Assert.Equal(new[] { "HQ", "Depot" }, (await cache.GetSitesAsync()).Select(s => s.Name));
        await cache.GetSitesAsync();
        // The second GetSitesAsync is answered from the cache, so only one request reaches the
        // fake.
        Assert.Single(cloud.Requests);

        // This refresh returns the same data as the first read and must raise no event, so the
        // load at 90 and the forced refresh at 96 are the only two changes.
        await cache.RefreshAsync();
        sites = new[] { SiteJson(1, "HQ", 3), SiteJson(3, "Annex", 0) };
        var snapshot = await cache.GetSnapshotAsync(forceRefresh: true);

        Assert.Equal((SiteCacheFreshness.Live, 2), (snapshot.Freshness, snapshot.Sites.Count));
        Assert.Equal(2, changes.Count);
        Assert.Equal(new[] { "HQ", "Depot" }, changes[0].AddedSiteNames);
        // HQ's device count goes from 2 to 3, so HQ is reported as changed; Depot is removed,
        // Annex is added, and two sites remain.
        Assert.Equal(("Annex", "Depot", "HQ", 2), (string.Join(",", changes[1].AddedSiteNames), string.Join(",", changes[1].RemovedSiteNames),
            string.Join(",", changes[1].ChangedSiteNames), changes[1].SiteCount));
    }

    [Fact]
    public async Task A_failed_refresh_keeps_the_held_sites_as_last_known_and_without_any_there_is_no_data()
    {
        var failing = true;
        var cloud = new FakeCloud().On("GET", "/api/sites", (_, _) => failing
            ? FakeCloud.Json("{}", HttpStatusCode.BadGateway)
            : FakeCloud.Json("[" + SiteJson(1, "HQ", 2) + "]"));
        var cache = new SiteCache(new SitesClient(cloud.Client()));

        var empty = await cache.GetSnapshotAsync();
        // The very first fetch fails with nothing held, so the snapshot reports NoData and no
        // sites.
        Assert.Equal((SiteCacheFreshness.NoData, false), (empty.Freshness, empty.HasData));

        failing = false;
        await cache.GetSitesAsync();
        failing = true;
        var lastKnown = await cache.GetSnapshotAsync(forceRefresh: true);

        // After one success, a failed forced refresh keeps HQ as LastKnown, records a summary that
        // starts with the exception type, and keeps the time of the last success.
        Assert.Equal((SiteCacheFreshness.LastKnown, "HQ"), (lastKnown.Freshness, lastKnown.Sites.Single().Name));
        Assert.StartsWith("HttpRequestException", lastKnown.FailureSummary);
        Assert.NotNull(lastKnown.LastSuccessfulRefreshUtc);
    }
}
