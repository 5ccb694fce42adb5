namespace ZaltaTro.Core.WindowLayout;

/// <summary>The bounds of a single physical screen.</summary>
public record ScreenBounds(double Left, double Top, double Width, double Height);

/// <summary>Resolves a saved window placement against the screens currently connected.</summary>
public static class WindowPlacementCalculator
{
    /// <summary>
    /// Returns <paramref name="saved"/> unchanged when it falls on one of
    /// <paramref name="availableScreens"/>; otherwise returns it moved to the
    /// primary screen with <c>ScreenIndex</c> reset to <c>0</c>.
    /// </summary>
    public static WindowPlacement Resolve(WindowPlacement saved, IReadOnlyList<ScreenBounds> availableScreens)
    {
        // With no screens reported there is nothing to test against or fall back to, so the saved
        // placement is kept as is.
        if (availableScreens.Count == 0)
        {
            return saved;
        }

        // Strict rectangle overlap: a window that only touches a screen edge does not count. For
        // example, Left 1920 with a screen spanning 0 to 1920 is off that screen.
        bool onAnyScreen = availableScreens.Any(screen =>
            saved.Left < screen.Left + screen.Width &&
            saved.Left + saved.Width > screen.Left &&
            saved.Top < screen.Top + screen.Height &&
            saved.Top + saved.Height > screen.Top);

        if (onAnyScreen)
        {
            return saved;
        }

        // The first screen is treated as the primary. Width, height and window state are kept, so
        // a large window may still extend past this screen's edges.
        ScreenBounds primary = availableScreens[0];
        return saved with
        {
            Left = primary.Left + DefaultNudge,
            Top = primary.Top + DefaultNudge,
            ScreenIndex = 0
        };
    }

    private const double DefaultNudge = 40;
}
