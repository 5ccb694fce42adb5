using System;
using System.Linq;

namespace ZaltaTro.Core.Alerts;

/// <summary>The pure transitions over the triage set: upsert-one and prune-stale.
/// Time is always a parameter — nothing queries a real clock.</summary>
public static class AlertTriageOperations
{
    /// <summary>Returns a new set carrying <paramref name="key"/>'s annotation replaced/added with
    /// the given owner + priority. When the resulting annotation would be the zero value (no owner
    /// and <see cref="AlertTriagePriority.Normal"/>), the entry is removed instead.</summary>
    /// <param name="owner">The triage owner — whitespace is trimmed and blank/null becomes unassigned.</param>
    /// <param name="priority">The priority — normalised via <see cref="AlertTriagePriority.Normalize"/>
    /// (garbage input becomes <see cref="AlertTriagePriority.Normal"/>).</param>
    /// <param name="now">The instant stamped on <see cref="AlertTriageEntry.UpdatedAt"/> (ignored for
    /// a removal).</param>
    public static AlertTriageSet Upsert(
        AlertTriageSet set, string key, string? owner, string? priority, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(set);
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("A triage key must be non-blank.", nameof(key));
        }

        // "  ana " is stored as "ana"; a blank owner becomes null so it counts toward the
        // zero-value check below.
        var trimmedOwner = string.IsNullOrWhiteSpace(owner) ? null : owner.Trim();
        var normalizedPriority = AlertTriagePriority.Normalize(priority);
        var entries = set.Entries.ToList();
        // Keys are compared ordinally and case-sensitively, and only the first match is touched,
        // so the set is expected to hold at most one entry per key.
        var existingIndex = entries.FindIndex(e => e.Key == key);

        // The zero value (no owner, normal priority) is indistinguishable from "no record" — remove
        // the entry rather than persisting a no-op annotation.
        if (trimmedOwner is null && normalizedPriority == AlertTriagePriority.Normal)
        {
            // Clearing a key that has no entry still returns a fresh set equal to the input rather
            // than throwing.
            if (existingIndex >= 0)
            {
                entries.RemoveAt(existingIndex);
            }

            return new AlertTriageSet(entries);
        }

        var entry = new AlertTriageEntry(key, trimmedOwner, normalizedPriority, now);
        if (existingIndex >= 0)
        {
            // Replacing in place keeps the entry's position, so the saved file order stays stable
            // across edits.
            entries[existingIndex] = entry;
        }
        else
        {
            entries.Add(entry);
        }

        return new AlertTriageSet(entries);
    }

    /// <summary>Drops entries whose last <see cref="AlertTriageEntry.UpdatedAt"/> is older than
    /// <paramref name="retention"/> relative to <paramref name="now"/>. A pure function with no
    /// side effects of its own.</summary>
    public static AlertTriageSet Prune(AlertTriageSet set, DateTimeOffset now, TimeSpan retention)
    {
        ArgumentNullException.ThrowIfNull(set);
        // The boundary is inclusive: with a retention of 30 days, an entry updated exactly 30 days
        // ago is kept. An UpdatedAt later than now gives a negative age and is always kept.
        return new AlertTriageSet(set.Entries.Where(e => now - e.UpdatedAt <= retention).ToList());
    }

    /// <summary>The annotation recorded under <paramref name="key"/>, or null when none.</summary>
    public static AlertTriageEntry? Find(AlertTriageSet set, string key) =>
        set.Entries.FirstOrDefault(e => e.Key == key);
}
