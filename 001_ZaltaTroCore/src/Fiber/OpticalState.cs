/*
 * Immutable records for per-port optical readings, running config, OLT alarm events and DBA
 * profiles, with measurements held as text.
 */
namespace ZaltaTro.Core.Fiber;

public record GeOpticalEntry(
    string Port,
    string Temperature,
    string Voltage,
    string TxBias,
    string TxPower,
    string RxPower);

public record RunningConfigResult(string Config);

public record OltAlarmEvent(
    string Timestamp,
    string Level,
    string Type,
    string Message);

/// <summary>
/// Wraps the DBA profile list in one result object.
/// </summary>
public record DbaProfilesResult(IReadOnlyList<DbaProfile> Dba);

public record DbaProfile(
    int Id,
    string Name,
    string Type,
    string Fixed,
    string Assured,
    string Maximum);
