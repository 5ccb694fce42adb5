using System;

namespace ZaltaTro.Core.Alerts;

/// <summary>One alert's triage annotation: the <see cref="AlertTriageKey"/> it belongs to,
/// its owner (null = unassigned), its priority in wire form, and when it was last changed.</summary>
public record AlertTriageEntry(string Key, string? Owner, string Priority, DateTimeOffset UpdatedAt);
