namespace ZaltaTro.Core.Surveillance;

/// <summary>One camera's network change in a batch: where it is now and the address it should take.</summary>
public record NvrCgiNetworkChangeRequest(
    string DeviceIp,
    string Username,
    string Password,
    string NewIp,
    string NewSubmask,
    string NewGateway,
    string OnDhcp = "0");

/// <summary>One camera's password change in a batch: the signed-in credential, the account to change and its new password.</summary>
public record NvrCgiPasswordChangeRequest(
    string DeviceIp,
    string Username,
    string Password,
    string TargetUserId,
    string NewPassword);

/// <summary>
/// One host's outcome in a batch. <paramref name="ResultCode"/> is the firmware code when the
/// device answered. <paramref name="ConnectivityUnknown"/> marks a change that was sent but
/// whose reply never came, as happens when a new address cuts the connection: the change may
/// well have taken, so the caller verifies it instead of reporting a failure.
/// </summary>
public record NvrCgiBatchItemResult(
    string DeviceIp,
    bool Success,
    string Detail,
    int? ResultCode,
    TimeSpan Duration,
    bool ConnectivityUnknown = false);
