using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Alerts;

/// <summary>The collection of per-alert triage annotations. Immutable; every mutation
/// returns a new set. Serialisable as-is (an object carrying an array of <see cref="AlertTriageEntry"/>).</summary>
public record AlertTriageSet(IReadOnlyList<AlertTriageEntry> Entries)
{
    /// <summary>An empty set — no triage has ever been recorded.</summary>
    public static AlertTriageSet Empty { get; } = new(Array.Empty<AlertTriageEntry>());
}
