namespace ZaltaTro.Core.Surveillance;

/// <summary>The connected device's CGI <c>GetMachineInfo</c> fields the screen displays.</summary>
public record NvrCgiDeviceInfo(
    string? Name,
    string? MacAddr,
    string? Ip,
    string? Version,
    string? Serial,
    string? DeviceId);

/// <summary>The connected device's CGI <c>GetNetworkConfig</c> fields (read-only).</summary>
public record NvrCgiNetworkConfig(
    string? Ip,
    string? Submask,
    string? Gateway,
    string? OnDhcp,
    string? Ip6,
    string? Submask6,
    string? Gateway6,
    string? DhcpMode,
    string? DhcpFixedTime,
    string? Hostname);

/// <summary>One local device account (an NVR account, not a camera/ONVIF user).</summary>
public record NvrCgiUserInfo(string? Id, string? Name, string? GroupId, string? Used);

/// <summary>
/// Outcome of a state-changing CGI call. <see cref="Code"/> is the firmware result code;
/// <c>0</c> is success, anything else is the firmware-reported failure — surfaced to the
/// user rather than swallowed.
/// </summary>
public record NvrCgiOperationResult(bool Success, int Code, string? Error);
