namespace ZaltaTro.Core.Shortcuts;

/// <summary>
/// Typed identifier for each recognised keyboard shortcut. Consumers map the
/// enum value to a concrete handler (navigation, dialog raise, etc.) at the
/// UI layer so this contract has no dependency on WPF command infrastructure.
/// </summary>
public enum ShortcutCommand
{
    /// <summary>
    /// Declaration order is not tied to any key binding; the mapping lives in the UI layer.
    /// </summary>
    NavigateDashboard,
    NavigateCameraWall,
    NavigateNvr,
    NavigateAlertInbox,
    OpenDiscoveryWindow,
    /// <summary>Cycles the Camera Wall grid split: 1×1 → 2×2 → 3×3 → 4×4.</summary>
    CameraWallCycleSplitMode,
}
