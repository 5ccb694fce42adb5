namespace ZaltaTro.Core.WindowLayout;

/// <summary>Position and state of a single window, persisted across runs.</summary>
public record WindowPlacement(
    string WindowKey,
    double Left,
    double Top,
    double Width,
    double Height,
    int ScreenIndex,
    string WindowState);

/// <summary>All recorded window placements, serialized as one JSON document.</summary>
public record WindowLayoutSnapshot(List<WindowPlacement> Windows);
