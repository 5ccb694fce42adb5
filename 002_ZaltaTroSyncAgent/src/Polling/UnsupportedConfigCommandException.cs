namespace ZaltaTro.SyncAgent.Polling;

/// <summary>
/// Thrown when the device type is known but the requested <c>tab_or_action</c>
/// has no implementation in the current companion version.
/// </summary>
public class UnsupportedConfigCommandException : Exception
{
    /// <summary>
    /// Both overloads use the same message prefix and key=value layout; the detail overload only
    /// appends a parenthesized suffix.
    /// </summary>
    public UnsupportedConfigCommandException(string deviceType, string tabOrAction)
        : base($"unsupported tab_or_action: device_type={deviceType}, tab_or_action={tabOrAction}") { }

    public UnsupportedConfigCommandException(string deviceType, string tabOrAction, string detail)
        : base($"unsupported tab_or_action: device_type={deviceType}, tab_or_action={tabOrAction} ({detail})") { }
}
