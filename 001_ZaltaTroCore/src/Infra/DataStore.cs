/*
 * Declares immutable positional records that hold energy totals, PoE port readings, power metric
 * readings and per-device PoE summaries; they carry data only, with no behaviour, and compare by
 * value.
 */
using Microsoft.Data.Sqlite;
namespace ZaltaTro.Core.Infra;
public record EnergySummaryResult(
    int TotalDevices,
    double TodayKwhTotal,
    double MonthKwhTotal,
    double EstimatedMonthCost,
    string Currency,
    string Note);
public record PoeHistoryEntry(
    string Port,
    double? Watt,
    double? CurrentMa,
    double? Voltage,
    string RecordedAt);
public record PowerMetricEntry(
    string MetricKey,
    double? Value,
    string? Unit,
    string RecordedAt);
public record PoeSummaryEntry(
    int DeviceId,
    string DeviceName,
    double TotalWatts,
    int PortCount,
    string LastUpdated);
/// <summary>
/// Unlike PoeHistoryEntry, Watt here cannot be null, so a missing reading must be resolved to a
/// number before an entry is built.
/// </summary>
public record PoeBudgetPort(
    string Port,
    double Watt,
    double? CurrentMa,
    double? Voltage,
    string RecordedAt,
    string Status);
