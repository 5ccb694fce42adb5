using ZaltaTro.Core.Dispatch;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// A single KPI card metric: a fixed label plus a computation over the work orders.
/// </summary>
public record WorkOrderKpiCardSpec(string Label, Func<IReadOnlyList<WorkOrder>, string> Compute);
