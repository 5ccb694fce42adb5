namespace ZaltaTro.Core.AlarmSpotter;

/// <summary>
/// Pure decision: whether an alert should play its local alarm sound.
/// </summary>
public static class AlertSoundDecision
{
    /// <summary>Decides whether an alert sound should play: true only when the alert is not muted.</summary>
    public static bool ShouldPlay(bool muted) => !muted;
}
