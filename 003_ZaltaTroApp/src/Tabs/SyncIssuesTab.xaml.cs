/*
 * Builds one list of unsynced items for a grid from three sources: failed sync-queue entries,
 * discovery-scan gaps and pending trust conflicts. LoadAsync rebuilds that list when the control
 * loads and when Refresh is clicked. The Retry and Dismiss handlers first read the SyncIssueRow
 * bound to the clicked button. They then branch on the row's kind, change the matching store,
 * rebuild the list with LoadAsync and finally invoke the refresh-badge callback. Each action
 * therefore shows its result from a fresh read of the stores, not from an edited copy of the old
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Diagnostics;
using ZaltaTro.Core.Adoption;
using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Sync;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Unsynced items -- failed queue entries, discovery-scan gaps (scanned devices the cloud doesn't
/// confirm) and pending trust conflicts.
///
/// <para><b>Retry</b> (queue entries only) pushes one entry back into the pending flow
/// (<see cref="ISyncStore.RetryAsync"/>). <b>Dismiss</b> removes a queue entry without retrying; on a
/// discovery-gap row it resets the persisted discovery state instead so the devices get rescanned.</para>
///
/// <para>Trust-conflict rows carry a <see cref="TrustConflictRecord"/> and get two actions instead:
/// "Confirm same device" enqueues a fresh adoption_intent built by
/// <see cref="AutoAdoptTrustConflict.BuildConfirmedAdoptionIntentPayloadJson"/> and removes the
/// conflict record only after a successful enqueue; "Treat as different" logs a
/// <c>trust_conflict_treated_as_different</c> event and removes the record without enqueueing
/// anything.</para>
/// </summary>
public partial class SyncIssuesTab : UserControl
{
    private readonly ISyncStore _syncStore;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Invoked after every completed action, once LoadAsync has rebuilt the grid, so the badge is
    /// updated after the stores have changed.
    /// </summary>
    private readonly Action _refreshBadge;
    private readonly DiscoverySyncStateStore _discoveryState;
    private readonly IAutoAdoptTrustConflictStore _trustConflictStore;

    /// <summary>
    /// Uses the default discovery-state store and a file-backed trust-conflict store. The
    /// five-argument overload lets callers supply their own stores.
    /// </summary>
    public SyncIssuesTab(ISyncStore syncStore, LocaleCatalog locale, Action refreshBadge)
        : this(syncStore, locale, refreshBadge, DiscoverySyncStateStore.CreateDefault(), new AutoAdoptTrustConflictFileStore())
    {
    }

    public SyncIssuesTab(ISyncStore syncStore, LocaleCatalog locale, Action refreshBadge, DiscoverySyncStateStore discoveryState)
        : this(syncStore, locale, refreshBadge, discoveryState, new AutoAdoptTrustConflictFileStore())
    {
    }

    public SyncIssuesTab(ISyncStore syncStore, LocaleCatalog locale, Action refreshBadge, DiscoverySyncStateStore discoveryState, IAutoAdoptTrustConflictStore trustConflictStore)
    {
        InitializeComponent();
        _syncStore = syncStore;
        _locale = locale;
        _refreshBadge = refreshBadge;
        _discoveryState = discoveryState;
        _trustConflictStore = trustConflictStore;
        // WPF can raise Loaded more than once, for example when the control is re-added to the
        // visual tree, and each time the list is rebuilt from the stores.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Passes the length of SyncEngine.BackoffSchedule as the argument, so changing that
        // schedule changes the value given to GetFailedAsync.
        var failed = await _syncStore.GetFailedAsync(SyncEngine.BackoffSchedule.Length);
        // Rows are ordered with queue failures first, then discovery gaps, then trust conflicts.
        var rows = failed.Select(ToRow).ToList();

        var gaps = DiscoverySyncGap.Evaluate(_discoveryState.TryLoad());
        rows.AddRange(gaps.Items.Select(ToRow));
        rows.AddRange(_trustConflictStore.ReadPending().Select(ToRow));

        IssuesGrid.ItemsSource = rows;
        // The empty-state text shows only when all three sources return nothing.
        EmptyStateText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The warning is written on every load for as long as the gap remains, including each
        // Refresh click.
        if (gaps.HasIssue)
        {
            AppLog.Log.Warn("SyncIssues",
                $"scanned {gaps.ScannedCount} device(s), only {gaps.SyncedCount} confirmed in cloud -- {gaps.Items.Count} not synced",
                null);
        }
    }

    private async void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        // Each button's Tag holds its row, so a sender without a SyncIssueRow tag is ignored.
        if (sender is not FrameworkElement { Tag: SyncIssueRow row }) return;
        // Gap rows are built with CanRetry false, and this guard also stops a click on one from
        // reaching RetryAsync with Guid.Empty.
        if (row.IsDiscoveryGap) return;

        // On a conflict row this button carries the confirm-same-device label and takes this
        // branch, not RetryAsync.
        var conflict = row.Conflict;
        if (conflict != null)
        {
            // The new entry gets a fresh ClientItemId and starts as pending with a RetryCount of
            // 0, so it goes through the normal queue as a new item.
            await _syncStore.EnqueueAsync(new SyncQueueItem
            {
                ClientItemId = Guid.NewGuid(),
                ItemType = "adoption_intent",
                PayloadJson = AutoAdoptTrustConflict.BuildConfirmedAdoptionIntentPayloadJson(
                    conflict.Sn, conflict.Mac, conflict.Ip, conflict.Model, conflict.DeviceType, conflict.SiteId),
                Status = "pending",
                CreatedAt = DateTime.UtcNow,
                SyncedAt = null,
                RetryCount = 0,
                LastError = null,
            });
            await _syncStore.LogActivityAsync(new ActivityLogEntry
            {
                ClientItemId = Guid.NewGuid(),
                EventType = "trust_conflict_confirmed_same_device",
                DetailJson = JsonSerializer.Serialize(new { sn = conflict.Sn, mac = conflict.Mac, reason = conflict.Reason.ToString() }),
                OccurredAt = DateTime.UtcNow,
                Synced = false,
            });
            // The return value and out value of TryRemove are discarded, and the grid is reloaded
            // regardless.
            _trustConflictStore.TryRemove(conflict.Id, out _);
            await LoadAsync();
            _refreshBadge();
            return;
        }

        // This is a plain queue entry, identified by its ClientItemId.
        await _syncStore.RetryAsync(row.ClientItemId);
        await LoadAsync();
        _refreshBadge();
    }

    private async void DismissButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: SyncIssueRow row }) return;

        if (row.IsDiscoveryGap)
        {
            // Saving an empty snapshot clears the scanned and synced lists (with nothing scanned,
            // the outcome names no gap). The next LoadAsync then finds no gaps until a new scan records devices.
            _discoveryState.Save(new DiscoveryScanSnapshot(
                DateTimeOffset.Now,
                null,
                Array.Empty<ScannedDeviceRef>(),
                Array.Empty<ScannedDeviceRef>(),
                DiscoverySyncOutcome.Synced,
                null));
            await LoadAsync();
            _refreshBadge();
            return;
        }

        // On a conflict row, Dismiss means treat as different: only an activity entry is logged,
        // and nothing goes to the sync queue.
        var conflict = row.Conflict;
        if (conflict != null)
        {
            await _syncStore.LogActivityAsync(new ActivityLogEntry
            {
                ClientItemId = Guid.NewGuid(),
                EventType = "trust_conflict_treated_as_different",
                DetailJson = JsonSerializer.Serialize(new { sn = conflict.Sn, mac = conflict.Mac, reason = conflict.Reason.ToString() }),
                OccurredAt = DateTime.UtcNow,
                Synced = false,
            });
            _trustConflictStore.TryRemove(conflict.Id, out _);
            await LoadAsync();
            _refreshBadge();
            return;
        }

        // This is reached only for queue-entry rows, because gap rows and conflict rows return
        // earlier.
        await _syncStore.DismissAsync(row.ClientItemId);
        await LoadAsync();
        _refreshBadge();
    }

    /// <summary>
    /// A LastError starting with "conflict: " is shown as the localized conflict reason and turns
    /// Retry off. For example, "conflict: x" gives the conflict text with CanRetry false, while
    /// "timeout" is shown as is with CanRetry true. A null LastError shows the unknown-reason text.
    /// The date uses the "g" short date and time format of the current culture.
    /// </summary>
    private SyncIssueRow ToRow(SyncQueueItem item)
    {
        var isConflict = item.LastError?.StartsWith("conflict: ") ?? false;
        var reason = isConflict
            ? _locale.Get("syncIssuesTab.conflictReason")
            : item.LastError ?? _locale.Get("syncIssuesTab.unknownReason");
        return new SyncIssueRow(
            item.ClientItemId,
            DescribeItem(item),
            reason,
            item.CreatedAt.ToLocalTime().ToString("g"),
            !isConflict,
            false,
            _locale.Get("syncIssuesTab.retry"),
            _locale.Get("syncIssuesTab.dismiss"),
            null);
    }

    /// <summary>
    /// The description falls back from Name to Mac to Ip, and then to the unknown-reason text. The
    /// row has Guid.Empty, no date, CanRetry false and IsDiscoveryGap true, which makes the click
    /// handlers take their gap branches.
    /// </summary>
    private SyncIssueRow ToRow(ZaltaTro.Core.Sync.DiscoverySyncGapItem gap)
    {
        var device = gap.Device;
        var description = device.Name ?? device.Mac ?? device.Ip ?? _locale.Get("syncIssuesTab.unknownReason");
        return new SyncIssueRow(
            Guid.Empty,
            description,
            GapReasonText(gap.Reason),
            string.Empty,
            false,
            true,
            _locale.Get("syncIssuesTab.retry"),
            _locale.Get("syncIssuesTab.dismiss"),
            null);
    }

    /// <summary>
    /// The row's id is the conflict's Id, and the two buttons get the confirm and
    /// treat-as-different labels. Passing the record as Conflict is what sends clicks into the
    /// conflict branches.
    /// </summary>
    private SyncIssueRow ToRow(TrustConflictRecord conflict)
    {
        return new SyncIssueRow(
            conflict.Id,
            conflict.Sn + " (" + conflict.Mac + ")",
            _locale.Get("syncIssuesTab.trustConflictReason"),
            conflict.CreatedAtUtc.ToLocalTime().ToString("g"),
            true,
            false,
            _locale.Get("syncIssuesTab.confirmSameDevice"),
            _locale.Get("syncIssuesTab.treatAsDifferent"),
            conflict);
    }

        /// <summary>
        /// Any reason other than PushFailed or NoSiteSelected is shown as the generic not-synced
        /// text.
        /// </summary>
        private string GapReasonText(DiscoverySyncGapReason reason) => reason switch
    {
        DiscoverySyncGapReason.PushFailed => _locale.Get("syncIssuesTab.gapReasonPushFailed"),
        DiscoverySyncGapReason.NoSiteSelected => _locale.Get("syncIssuesTab.gapReasonNoSite"),
        _ => _locale.Get("syncIssuesTab.gapReasonNotSynced"),
    };
        private static string DescribeItem(SyncQueueItem item)
    {
        if (item.ItemType != "adoption_intent") return item.ItemType;
        try
        {
            using var doc = JsonDocument.Parse(item.PayloadJson);
            var mac = doc.RootElement.TryGetProperty("mac", out var m) ? m.GetString() : null;
            var ip = doc.RootElement.TryGetProperty("ip", out var i) ? i.GetString() : null;
            return mac != null && ip != null ? $"{mac} ({ip})" : mac ?? ip ?? item.ItemType;
        }
        catch (JsonException) { return item.ItemType; }
    }

    /// <summary>
    /// One row in the issues grid. For discovery-gap rows <see cref="ClientItemId"/> is
    /// <see cref="Guid.Empty"/>; for trust-conflict rows <see cref="Conflict"/> is set and the two
    /// buttons act as confirm-same-device / treat-as-different.
    /// </summary>
    private sealed record SyncIssueRow(
        Guid ClientItemId,
        string Description,
        string DisplayReason,
        string CreatedAtDisplay,
        bool CanRetry,
        bool IsDiscoveryGap,
        string RetryButtonLabel,
        string DismissButtonLabel,
        TrustConflictRecord Conflict);
}
