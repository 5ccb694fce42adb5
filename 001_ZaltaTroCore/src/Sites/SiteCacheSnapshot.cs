using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Sites;

/// <summary>
/// Snapshot of the cached sites shown in the Sites view, held as one immutable record.
///
/// <para><b>Current vs held</b> — <see cref="Freshness"/> plus
/// <see cref="LastSuccessfulRefreshUtc"/> let the view tell a saved snapshot apart from a
/// current one. No network state rides on the snapshot.</para>
/// </summary>
public sealed record SiteCacheSnapshot(
    SiteCacheFreshness Freshness,
    IReadOnlyList<Site> Sites,
    DateTimeOffset? LastSuccessfulRefreshUtc,
    string? FailureSummary)
{
    /// <summary>True only when <see cref="Freshness"/> == <see cref="SiteCacheFreshness.Live"/>.</summary>
    public bool IsCurrent => Freshness == SiteCacheFreshness.Live;

    /// <summary>True when <see cref="Freshness"/> is anything other than
    /// <see cref="SiteCacheFreshness.NoData"/>.</summary>
    public bool HasData => Freshness != SiteCacheFreshness.NoData;
}
