using System.Text.Json;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Answers of the ONVIF Device service read from one NVR channel.
///
/// <para>
/// This is what the device service says it is, read from
/// <c>tds:GetDeviceInformationResponse</c>. This type owns only the shape of the
/// parsed reply.
/// </para>
/// </summary>
/// <param name="Manufacturer">the manufacturer as reported</param>
/// <param name="Model">the model as reported</param>
/// <param name="FirmwareVersion">the device's own firmware string</param>
/// <param name="SerialNumber">the serial number as reported</param>
/// <param name="HardwareId">the device's own hardware token</param>
public record OnvifDeviceInfo(
    string Manufacturer,
    string Model,
    string FirmwareVersion,
    string SerialNumber,
    string HardwareId);

/// <summary>
/// The device's wall-clock as the device itself reports it, read from
/// <c>tds:GetSystemDateAndTimeResponse</c>.
/// </summary>
/// <param name="DateTimeType">how the device set its clock, <c>NTP</c> or <c>Manual</c></param>
/// <param name="DaylightSavings">the device's own DST flag</param>
/// <param name="TimeZoneTz">the device's TZ string as configured</param>
/// <param name="UtcDateTime">the time exactly as the device reported it; no offset is applied</param>
public record OnvifSystemDateTime(
    string DateTimeType,
    bool DaylightSavings,
    string TimeZoneTz,
    DateTime UtcDateTime);
