namespace ZaltaTro.Core.WindowLayout;

/// <summary>
/// One camera pane screen, one pinned camera view name.
/// </summary>
public record ScreenCameraGroupAssignment(int ScreenIndex, string ViewName);
