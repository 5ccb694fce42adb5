/*
 * Plays an alert sound, given an optional path to a custom sound.
 */
namespace ZaltaTro.Core.AlarmSpotter;

public interface IAlertSoundPlayer
{
    void PlayAlert(string? customSoundPath);
}
