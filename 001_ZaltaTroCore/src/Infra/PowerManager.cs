/*
 * Declares an exception that pairs a message with an integer status code, plus three immutable
 * records holding UPS, DC supply and battery readings as plain values.
 */
namespace ZaltaTro.Core.Infra;

public class PowerManagementException : Exception
{
    public PowerManagementException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}

/// <summary>
/// BatteryTempC, LastTestDate and LoadWatts are nullable, so a reading can be absent rather than
/// zero.
/// </summary>
public record UpsListEntry(
    string Name,
    string Model,
    double LoadPercent,
    int BatteryPercent,
    string Runtime,
    double VoltageInput,
    double VoltageOutput,
    string Status,
    int? BatteryTempC,
    string? LastTestDate,
    IReadOnlyList<string> Alarms,
    double? LoadWatts,
    string Source,
    string Mode);

public record DcPowerEntry(
    string Name,
    string Model,
    double OutputVoltage,
    double CurrentAmp,
    int ConnectedDevices,
    string Status,
    double PowerWatts,
    bool IsDemo);

public record BatteryEntry(
    string Name,
    string Capacity,
    int ChargePercent,
    string Health,
    int? TemperatureC,
    string State);
