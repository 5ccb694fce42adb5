namespace ZaltaTro.Core.Shortcuts;

/// <summary>
/// Human-readable display names for <see cref="ShortcutCommand"/>.
/// </summary>
public static class ShortcutCommandNames
{
    /// <summary>
    /// The short, human-readable label for a command.
    /// </summary>
    /// <param name="command">The command to name.</param>
    /// <returns>Its display name; falls back to the enum member's own name for an unmapped value.</returns>
    public static string DisplayName(ShortcutCommand command) => command switch
    {
        ShortcutCommand.NavigateDashboard => "Go to Dashboard",
        ShortcutCommand.NavigateCameraWall => "Go to Camera Wall",
        ShortcutCommand.NavigateNvr => "Go to NVR",
        ShortcutCommand.NavigateAlertInbox => "Go to Alert Inbox",
        ShortcutCommand.OpenDiscoveryWindow => "Open Discovery",
        ShortcutCommand.CameraWallCycleSplitMode => "Camera Wall: cycle layout",
        _ => command.ToString(),
    };
}
