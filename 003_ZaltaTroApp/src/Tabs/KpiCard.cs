using ZaltaTro.Core.Infra;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Describes a single KPI tile on the infrastructure dashboard: a human-readable
/// <paramref name="Label"/> and a <paramref name="Compute"/> function that derives the
/// displayed value from a snapshot of <see cref="InfraDevice"/>s.
/// </summary>
public record KpiCardSpec(string Label, Func<IReadOnlyList<InfraDevice>, string> Compute);

/// <summary>
/// WPF-bound view model for a single infrastructure dashboard KPI tile: a
/// human-readable <paramref name="Label"/> and its current <paramref name="Value"/>
/// rendered as a string.
/// </summary>
public record KpiCardViewModel(string Label, string Value);
