using System.Text.Json.Serialization;
namespace ZaltaTro.Core.Surveillance;
/// <summary>
/// An NVR/DVR device as returned by the proxy. HasAuthKey says whether an auth
/// key exists without carrying the key itself; treat the auth key as a secret
/// and do not log it.
/// </summary>
public record NvrDevice(
    int Id,
    string Name,
    string Sn,
    string? Status,
    int? CloudPort,
    string? DeviceCode,
    bool HasAuthKey,
    string? DriverType);

/// <summary>Raised when the proxy rejects a request.</summary>
public class NvrException : Exception
{
    /// <summary>
    /// This is set once in the constructor and is read-only afterwards. It carries whatever status
    /// the thrower passed in, so callers can branch on it without parsing Message.
    /// </summary>
    public int StatusCode { get; }
    /// <summary>
    /// The message goes to Exception.Message. Keep the device auth key out of it, because exception
    /// messages often end up in logs.
    /// </summary>
    public NvrException(int statusCode, string message) : base(message)
        => StatusCode = statusCode;
}

/// <summary>
/// Raised when the proxy returns a response whose body is missing the fields
/// we need. Distinct from <see cref="NvrException"/> because the proxy itself
/// succeeded, so the recovery hint differs.
/// </summary>
public sealed class NvrResponseFormatException : NvrException
{
    /// <summary>
    /// Because this derives from NvrException, a catch for NvrException also catches format errors.
    /// Put the catch for this type first when the two need different handling. Its StatusCode is
    /// the status of a call the proxy itself accepted.
    /// </summary>
    public NvrResponseFormatException(int statusCode, string message)
        : base(statusCode, message) { }
}

/// <summary>
/// Result of linking to an existing NVR or creating a new one. Carries what
/// is needed to save the device locally: cloud port, auth key, and the setup
/// destination and port.
/// </summary>
public record NvrRegistrationResult(
    int Id,
    string Name,
    string Sn,
    int CloudPort,
    string AuthKey,
    string SetupDestination,
    int SetupPort);

/// <summary>
/// Result of syncing the channels reported by the device onto local rows
/// (created / updated / linked / skipped / cleaned).
/// </summary>
public record NvrSyncChannelsResult(
    int ChannelsFound,
    int Created,
    int Updated,
    int Linked,
    int Skipped,
    int Cleaned);

/// <summary>
/// Device identity. Every field may be null.
/// </summary>
public record NvrDeviceInfo(
    string? DeviceName,
    string? Model,
    string? SerialNumber,
    string? FirmwareVersion,
    string? HardwareVersion,
    int? VideoInputChannelCount,
    string? Mac);

/// <summary>
/// Device clock and DST flag. <see cref="LocalTime"/> is kept exactly as
/// supplied, so the caller should not assume UTC.
/// </summary>
public record NvrTime(
    string? LocalTime,
    string? TimeZone,
    bool? DstEnabled);
