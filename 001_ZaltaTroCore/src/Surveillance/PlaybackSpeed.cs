namespace ZaltaTro.Core.Surveillance;

/// <summary>The playback speed steps of the recording players and how a speed reads.</summary>
public static class PlaybackSpeed
{
    public static readonly IReadOnlyList<double> Steps = [0.25, 0.5, 1.0, 2.0, 4.0, 8.0];

    /// <summary>"1×", "0.5×", "2×".</summary>
    public static string Label(double speed) =>
        speed.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "×";

    /// <summary>The next step below <paramref name="current"/>; the slowest step stays.</summary>
    public static double Slower(double current) =>
        Steps.LastOrDefault(s => s < current - 1e-9, Steps[0]);

    /// <summary>The next step above <paramref name="current"/>; the fastest step stays.</summary>
    public static double Faster(double current) =>
        Steps.FirstOrDefault(s => s > current + 1e-9, Steps[^1]);
}
