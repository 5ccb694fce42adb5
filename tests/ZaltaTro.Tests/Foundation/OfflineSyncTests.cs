/*
 * Exercises the offline sync queue: a SQLite-backed store kept in a temporary directory, and a
 * sync engine that drains it through a fake cloud. Each test builds its engine over the shared
 * store and a connectivity fake that reports online unless the test flips it. The engine reads its
 * clock from the mutable _now field, so advancing _now is how a test steps past a backoff window.
 * The store test checks ordering, failure counting, retry, sync and dismissal directly. The engine
 * tests check which items are posted and acknowledged, and how unacknowledged or conflicting items
 * are held back.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZaltaTro.Core.Adoption;
using ZaltaTro.Core.Sync;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Foundation;

public class OfflineSyncTests : IDisposable
{
    /// <summary>
    /// Temporary directory holding the database file; _dir["sync.db"] names the file every store in
    /// this class opens, including the second store the round-trip test creates.
    /// </summary>
    private readonly TempDir _dir = new("zt-sync-");
    private readonly SqliteSyncStore _store;
    private readonly FakeConnectivityMonitor _connectivity = new() { CheckOnlineResult = true };
    /// <summary>
    /// Handed to every engine through a lambda, so each later change is seen by engines already
    /// built. Queue items' CreatedAt uses the real UTC clock, which this value does not affect.
    /// </summary>
    private DateTime _now = new(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    public OfflineSyncTests() => _store = new SqliteSyncStore(_dir["sync.db"]);

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, so pools are cleared first;
        // otherwise deleting the directory could fail.
        SqliteConnection.ClearAllPools();
        _dir.Dispose();
    }

    /// <summary>
    /// Builds a pending item with a fresh id. minutesAgo backdates CreatedAt so a test can control
    /// the order in which the store returns items.
    /// </summary>
    private static SyncQueueItem Item(string type, string payload, int minutesAgo = 0) => new()
    {
        ClientItemId = Guid.NewGuid(),
        ItemType = type,
        PayloadJson = payload,
        Status = "pending",
        CreatedAt = DateTime.UtcNow.AddMinutes(-minutesAgo),
    };

    private SyncEngine Engine(FakeCloud cloud)
    {
        var api = cloud.Client();
        // All three clients share one HttpClient from the fake, so cloud.Requests records every
        // call in order. "9.9.9" is the client version the sync body must carry, as the drain test
        // asserts.
        return new SyncEngine(_store, _connectivity, new AdoptWizardClient(api), new ClaimStatusClient(api), new CompanionSyncClient(api, "9.9.9"), () => _now);
    }

    /// <summary>Acknowledges every client_item_id the sync body carries, except those whose payload names a skipped MAC.</summary>
    private static FakeCloud CloudAcking(params string[] skippedMacs) => new FakeCloud().On("POST", "/api/companion/sync", (_, body) =>
    {
        // Every top-level array in the body is read as a list of queued items, whatever its key.
        // Elements without a mac are always acknowledged, and with no skipped MACs every element
        // is.
        using var doc = JsonDocument.Parse(body);
        var acked = doc.RootElement.EnumerateObject()
            .Where(p => p.Value.ValueKind == JsonValueKind.Array)
            .SelectMany(p => p.Value.EnumerateArray())
            .Where(e => !(e.TryGetProperty("mac", out var mac) && skippedMacs.Contains(mac.GetString())))
            .Select(e => e.GetProperty("client_item_id").GetString())
            .ToList();
        return FakeCloud.Json(JsonSerializer.Serialize(new { acked }));
    });

    [Fact]
    public async Task Sqlite_store_round_trips_items_through_failure_retry_and_sync()
    {
        // The newer item is enqueued first on purpose: the store must order pending items by
        // CreatedAt, not by insertion, so the older one comes back first.
        var older = Item("discovered_device", """{"mac":"AA:00:00:00:00:01"}""", minutesAgo: 5);
        var newer = Item("discovered_device", """{"mac":"AA:00:00:00:00:02"}""");
        await _store.EnqueueAsync(newer);
        await _store.EnqueueAsync(older);

        var pending = await _store.GetPendingAsync("discovered_device");
        Assert.Equal(new[] { older.ClientItemId, newer.ClientItemId }, pending.Select(i => i.ClientItemId));
        // Equality with the enqueued item checks the whole item survives storage. The next line
        // checks that the timestamp comes back as UTC rather than as an unspecified kind.
        Assert.Equal(older, pending[0]);
        Assert.Equal(DateTimeKind.Utc, pending[0].CreatedAt.Kind);

        // After two failures RetryCount is 2 and LastError keeps only the latest message.
        await _store.MarkFailedAsync(older.ClientItemId, "timeout");
        await _store.MarkFailedAsync(older.ClientItemId, "timeout again");
        var failed = Assert.Single(await _store.GetFailedAsync(2));
        Assert.Equal((2, "timeout again"), (failed.RetryCount, failed.LastError));
        // GetFailedAsync filters by retry count: 2 returns the item, 3 returns nothing.
        Assert.Empty(await _store.GetFailedAsync(3));
        // Failed items stay in the pending list for the engine, but not among pending item types.
        Assert.Equal(2, (await _store.GetPendingAsync("discovered_device")).Count);

        // RetryAsync puts the item back to pending with zero retries and no error, as asserted
        // below. MarkSyncedAsync then removes the newer item, leaving only this one.
        await _store.RetryAsync(older.ClientItemId);
        await _store.MarkSyncedAsync(newer.ClientItemId);
        var left = Assert.Single(await _store.GetPendingAsync("discovered_device"));
        Assert.Equal((older.ClientItemId, "pending", 0, (string?)null), (left.ClientItemId, left.Status, left.RetryCount, left.LastError));
        // The type is still listed because a pending item of that type remains.
        Assert.Equal(new[] { "discovered_device" }, await _store.GetPendingItemTypesAsync());

        await _store.DismissAsync(older.ClientItemId);
        Assert.Empty(await _store.GetPendingAsync("discovered_device"));
        // A second store opened on the same file also reports no pending types, so the state lives
        // in the database file and not in the store instance.
        Assert.Empty(await new SqliteSyncStore(_dir["sync.db"]).GetPendingItemTypesAsync());
    }

    [Fact]
    public async Task Engine_drains_the_queue_and_backs_off_on_unacknowledged_items()
    {
        // The two device items differ only in MAC and IP. The fake cloud withholds acknowledgement
        // for the second MAC. The clip item is of another type and must drain alongside them.
        var acked = Item("discovered_device", """{"mac":"AA:00:00:00:00:01","ip":"192.0.2.1"}""");
        var refused = Item("discovered_device", """{"mac":"AA:00:00:00:00:02","ip":"192.0.2.2"}""");
        var clip = Item("clip_metadata", """{"clip":"c1"}""");
        await _store.EnqueueAsync(acked);
        await _store.EnqueueAsync(refused);
        await _store.EnqueueAsync(clip);
        // The activity entry is also sent during the drain; afterwards none is reported as
        // unsynced.
        await _store.LogActivityAsync(new ActivityLogEntry { ClientItemId = Guid.NewGuid(), EventType = "scan", DetailJson = """{"n":2}""", OccurredAt = DateTime.UtcNow });
        var cloud = CloudAcking("AA:00:00:00:00:02");
        var engine = Engine(cloud);

        Assert.True(await engine.TryDrainAsync());

        Assert.Empty(await _store.GetUnsyncedActivityAsync(10));
        Assert.Empty(await _store.GetPendingAsync("clip_metadata"));
        var left = Assert.Single(await _store.GetPendingAsync("discovered_device"));
        // The refused item becomes failed with one retry. The acknowledged items, of both types,
        // leave the pending lists.
        Assert.Equal((refused.ClientItemId, "failed", 1), (left.ClientItemId, left.Status, left.RetryCount));
        var sent = cloud.Requests.Count;
        // The drain makes two requests in all, and the first one carries the engine's client
        // version.
        Assert.Equal(2, sent);
        Assert.Contains("\"client_version\":\"9.9.9\"", cloud.Requests[0].Body);

        // Inside the backoff the failed item is not sent again; after it, it is.
        await engine.RunSyncCycleAsync(CancellationToken.None);
        // A cycle at the same _now sends nothing, because the failed item is still inside its
        // backoff.
        Assert.Equal(sent, cloud.Requests.Count);
        // Advancing by the schedule's second entry makes the item due again. It is sent, refused a
        // second time, and its retry count rises to 2.
        _now += SyncEngine.BackoffSchedule[1];
        await engine.RunSyncCycleAsync(CancellationToken.None);
        Assert.Equal(sent + 1, cloud.Requests.Count);
        Assert.Equal(2, Assert.Single(await _store.GetPendingAsync("discovered_device")).RetryCount);

        // An engine started later (its backoff clock empty) sends it at once.
        await Engine(CloudAcking()).RunSyncCycleAsync(CancellationToken.None);
        // The new engine posts to a cloud that acknowledges everything, which clears the item even
        // though the store still held it as failed.
        Assert.Empty(await _store.GetPendingAsync("discovered_device"));
    }

    [Fact]
    public async Task Engine_sends_nothing_while_offline()
    {
        await _store.EnqueueAsync(Item("discovered_device", """{"mac":"AA:00:00:00:00:01"}"""));
        // With connectivity reporting offline, the cycle must neither call the cloud nor change
        // the queued item.
        _connectivity.CheckOnlineResult = false;
        var cloud = CloudAcking();

        await Engine(cloud).RunSyncCycleAsync(CancellationToken.None);

        Assert.Empty(cloud.Requests);
        Assert.Single(await _store.GetPendingAsync("discovered_device"));
    }

    [Fact]
    public async Task Engine_adopts_intents_and_leaves_conflicts_for_the_user()
    {
        // The three intents use three payload shapes: snake_case fields, camelCase fields with
        // serialNumber, and intent_-prefixed fields. The engine must accept each shape.
        var fromOnboarding = Item("adoption_intent", """{"mac":"AA:00:00:00:00:01","site_id":4,"ip":"192.0.2.1","device_type":"ap"}""");
        var fromDiscovery = Item("adoption_intent", """{"serialNumber":"AA:00:00:00:00:02","siteId":4,"localIpAddress":"192.0.2.2","forceAdopt":false}""");
        var takenElsewhere = Item("adoption_intent", """{"intent_mac":"AA:00:00:00:00:03","intent_site_id":4,"force":false}""");
        foreach (var item in new[] { fromOnboarding, fromDiscovery, takenElsewhere })
            await _store.EnqueueAsync(item);
        // Claim status reports MAC 03 as claimed by another owner. Adopt-wizard answers 409 for
        // any body naming MAC 02 and succeeds for everything else.
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/devices/claim-status", """
                {"results":{"AA:00:00:00:00:01":{"claimed":false},"AA:00:00:00:00:02":{"claimed":false},
                            "AA:00:00:00:00:03":{"claimed":true,"owned_by_you":false}}}
                """)
            .On("POST", "/api/devices/adopt-wizard", (_, body) => body.Contains("AA:00:00:00:00:02")
                ? FakeCloud.Json("""{"detail":"serial already adopted at another site"}""", HttpStatusCode.Conflict)
                : FakeCloud.Json("""{"device":{"id":7}}"""));
        var engine = Engine(cloud);
        var adoptedCounts = new List<int>();
        // AdoptionsSynced receives a count of adoptions. Only one of the three intents succeeds,
        // so the list ends up as a single 1.
        engine.AdoptionsSynced += adoptedCounts.Add;

        await engine.RunSyncCycleAsync(CancellationToken.None);

        Assert.Equal(new[] { 1 }, adoptedCounts);
        // The adopt request for MAC 01 carries site_id and device_type under snake_case names,
        // taken from the intent.
        var adoptBody = cloud.Requests.First(r => r.PathAndQuery == "/api/devices/adopt-wizard" && r.Body.Contains("AA:00:00:00:00:01")).Body;
        Assert.Contains("\"site_id\":4", adoptBody);
        Assert.Contains("\"device_type\":\"ap\"", adoptBody);
        var failed = (await _store.GetPendingAsync("adoption_intent")).ToDictionary(i => i.ClientItemId);
        Assert.Equal(2, failed.Count);
        // Both conflicts remain among the adoption intents with a "conflict: " prefix on
        // LastError. For the 409, the server's detail text follows the prefix.
        Assert.Equal("conflict: serial already adopted at another site", failed[fromDiscovery.ClientItemId].LastError);
        Assert.StartsWith("conflict: ", failed[takenElsewhere.ClientItemId].LastError);

        // Conflicts are never retried by themselves.
        var sent = cloud.Requests.Count;
        // Even a full day later no request goes out, so conflicts wait for the user instead of
        // being rescheduled.
        _now += TimeSpan.FromDays(1);
        await engine.RunSyncCycleAsync(CancellationToken.None);
        Assert.Equal(sent, cloud.Requests.Count);
    }
}
