/*
 * Plays the alarm sound: a custom file when a non-blank path names an existing, loadable file,
 * otherwise the system Exclamation sound.
 */
using System.IO;
using System.Media;
using ZaltaTro.Core.AlarmSpotter;

namespace ZaltaTro.App.AlarmSpotter;

public sealed class WindowsAlertSoundPlayer : IAlertSoundPlayer
{
    public void PlayAlert(string? customSoundPath)
    {
        if (!string.IsNullOrWhiteSpace(customSoundPath) && TryPlayCustom(customSoundPath!))
        {
            return;
        }

        SystemSounds.Exclamation.Play();
    }

    private static bool TryPlayCustom(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;   // stale/moved file -> default
            var player = new SoundPlayer(path);
            // Load reads the file synchronously, so a read failure is caught below and falls back
            // to the default sound.
            player.Load();
            player.Play();   // fire-and-forget; does not block the UI thread
            return true;
        }
        catch (System.Exception)
        {
            return false;
        }
    }
}
