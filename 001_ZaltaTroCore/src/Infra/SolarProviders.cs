using System.Text.Json;

namespace ZaltaTro.Core.Infra;

/// <summary>Single solar array / string slot read from the inverter.</summary>
public record SolarArrayEntry(
    string Name,
    string Model,
    int? PanelsCount,
    double CurrentWatts,
    double TodayKwh,
    int? MpptEfficiency,
    string MpptStatus,
    double? PvInputWatts);

/// <summary>Hourly generation point (hour label + kWh).</summary>
public record SolarGenerationPoint(string Hour, double Kwh);

/// <summary>Combined grid, backup, battery and solar snapshot.</summary>
public record BatterySolarResult(
    string GridStatus,
    string UpsBackupRemaining,
    IReadOnlyList<BatteryEntry> Batteries,
    IReadOnlyList<SolarArrayEntry> SolarArrays,
    IReadOnlyList<SolarGenerationPoint> GenerationByHour,
    bool IsDemo);

/// <summary>Energy cost row for a single device.</summary>
public record EnergyCostEntry(
    int DeviceId,
    string Name,
    string Model,
    string Status,
    double LatestKwh,
    double Rate,
    string Currency,
    double TodayKwh,
    double MonthKwh,
    double TodayCost,
    double MonthCost,
    string LastUpdated,
    string Note);
