using System.IO;
using System.Windows;
using ZaltaTro.Core.Storage;
using ZaltaTro.Core.WindowLayout;

namespace ZaltaTro.App.WindowLayout;

/// <summary>
/// The screens the app can place windows on, and the main window's placement across runs
/// (kept in <c>window-layout.json</c> under the user data folder).
/// </summary>
public static class WindowLayoutController
{
    private const string MainWindowKey = "MainShellWindow";

    private static readonly WindowLayoutStore Store = new(UserDataPaths.Combine("window-layout.json"));

    /// <summary>
    /// The attached screens in WPF units (device-independent pixels), the primary screen first,
    /// so index 0 is where a window with nowhere else to go lands.
    /// </summary>
    public static IReadOnlyList<ScreenBounds> CurrentScreens()
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        var primary = System.Windows.Forms.Screen.PrimaryScreen;
        // Screen reports device pixels; the ratio of WPF's primary-screen width to its pixel width
        // is the system DPI scale.
        double scale = primary is { Bounds.Width: > 0 } ? SystemParameters.PrimaryScreenWidth / primary.Bounds.Width : 1.0;
        return screens
            .OrderByDescending(screen => screen.Primary)
            .Select(screen => new ScreenBounds(
                screen.Bounds.Left * scale,
                screen.Bounds.Top * scale,
                screen.Bounds.Width * scale,
                screen.Bounds.Height * scale))
            .ToList();
    }

    /// <summary>
    /// Puts the main window back where it was last closed (moved onto the primary screen when that
    /// spot is no longer on any screen) and records its placement again when it closes.
    /// </summary>
    public static void RestoreMainWindowLayout(Window window)
    {
        WindowPlacement? saved = TryLoad()?.Windows?.FirstOrDefault(w => w.WindowKey == MainWindowKey);
        if (saved is not null)
        {
            WindowPlacement placement = WindowPlacementCalculator.Resolve(saved, CurrentScreens());
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = placement.Left;
            window.Top = placement.Top;
            window.Width = placement.Width;
            window.Height = placement.Height;
            // A window closed while minimized comes back in its normal state.
            if (Enum.TryParse(placement.WindowState, out WindowState state) && state != WindowState.Minimized)
            {
                window.WindowState = state;
            }
        }

        window.Closing += (_, _) => SaveMainWindowLayout(window);
    }

    private static void SaveMainWindowLayout(Window window)
    {
        // RestoreBounds holds the normal-state rectangle while the window is maximized or minimized.
        Rect bounds = window.WindowState == WindowState.Normal
            ? new Rect(window.Left, window.Top, window.Width, window.Height)
            : window.RestoreBounds;
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        var screens = CurrentScreens();
        Point centre = new(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
        int screenIndex = Math.Max(0, screens.ToList().FindIndex(s =>
            centre.X >= s.Left && centre.X < s.Left + s.Width && centre.Y >= s.Top && centre.Y < s.Top + s.Height));

        var placement = new WindowPlacement(MainWindowKey, bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            screenIndex, window.WindowState.ToString());
        var windows = TryLoad()?.Windows?.Where(w => w.WindowKey != MainWindowKey).ToList() ?? new List<WindowPlacement>();
        windows.Add(placement);
        try
        {
            Store.Save(new WindowLayoutSnapshot(windows));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Losing the placement only costs the user a default-sized window next time.
        }
    }

    private static WindowLayoutSnapshot? TryLoad()
    {
        try
        {
            return Store.Load();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
