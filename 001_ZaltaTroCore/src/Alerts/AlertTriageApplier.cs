using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaTro.Core.Alerts;

/// <summary>Joins triage annotations and SLA state onto the live alert inbox. Annotation is
/// purely additive: the total item count and every prior field pass through unchanged — nothing
/// ranks, filters, or rescores.</summary>
public static class AlertTriageApplier
{
    /// <summary>Enriches every <see cref="AlertInboxItem"/> with its triage annotation (null owner +
    /// <see cref="AlertTriagePriority.Normal"/> when none is recorded) and its computed SLA state,
    /// evaluated against <paramref name="now"/> — the caller's clock, passed per call rather than
    /// read at gather time.</summary>
    public static IReadOnlyList<AlertInboxItem> Apply(
        IEnumerable<AlertInboxItem> items, AlertTriageSet set, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(set);

        // ToDictionary throws on duplicate keys, so a set holding two entries with the same key
        // makes Apply throw instead of picking one.
        var byKey = set.Entries.ToDictionary(e => e.Key, e => e);
        var annotated = new List<AlertInboxItem>();
        foreach (var item in items)
        {
            byKey.TryGetValue(AlertTriageKey.For(item), out var entry);
            // Priority is normalised again here because a hand-edited file can carry any string,
            // and AlertSla and Rank expect the lowercase wire form.
            var priority = AlertTriagePriority.Normalize(entry?.Priority);
            var sla = AlertSla.Evaluate(item.CreatedAt, item.Acknowledged, item.Cleared, item.AcknowledgedAt, priority, now);
            // Only the triage and SLA fields are replaced; every other field is copied through by
            // the with expression, and the item count and order match the input.
            annotated.Add(item with
            {
                TriageOwner = entry?.Owner,
                TriagePriority = priority,
                SlaState = sla.State,
                SlaText = AlertSla.Describe(sla),
            });
        }

        return annotated;
    }
}
