/*
 * Keeps a failed-launch counter and a last known good version as JSON on disk, so they last across
 * process restarts. RecordLaunchAttempt raises the counter and RecordLaunchHealthy resets it to
 * zero. Attempts with no healthy call between them therefore add up.
 */
using System.IO;
using System.Text.Json;
using ZaltaTro.Core.Storage;

namespace ZaltaTro.Core.Updates;

public sealed class LaunchHealthTracker
{
    private readonly string _statePath;

    public LaunchHealthTracker(string statePath)
    {
        _statePath = statePath;
    }

    /// <summary>
    /// Creates the user data folder first so that later writes have a directory.
    /// </summary>
    public static LaunchHealthTracker CreateDefault()
    {
        var root = UserDataPaths.Root;
        Directory.CreateDirectory(root);
        return new LaunchHealthTracker(Path.Combine(root, "launch-health.json"));
    }

    public int RecordLaunchAttempt()
    {
        var state = ReadState();
        // A read-modify-write with no locking: a stored 2 becomes 3, and 3 is returned.
        state = state with { ConsecutiveFailedLaunches = state.ConsecutiveFailedLaunches + 1 };
        WriteState(state);
        return state.ConsecutiveFailedLaunches;
    }

    public void RecordLaunchHealthy(string currentVersion)
    {
        // Replaces the whole state and records this version as last known good.
        var state = new LaunchHealthState(0, currentVersion);
        WriteState(state);
    }

    public int GetConsecutiveFailedLaunches()
    {
        var state = ReadState();
        return state.ConsecutiveFailedLaunches;
    }

    /// <summary>
    /// A missing file, an unreadable file, bad JSON or a literal JSON null all give a zero state,
    /// so corruption resets the counter instead of throwing.
    /// </summary>
    private LaunchHealthState ReadState()
    {
        try
        {
            if (!File.Exists(_statePath))
            {
                return new LaunchHealthState(0, null);
            }

            var json = File.ReadAllText(_statePath);
            return JsonSerializer.Deserialize<LaunchHealthState>(json) ?? new LaunchHealthState(0, null);
        }
        catch
        {
            return new LaunchHealthState(0, null);
        }
    }

    /// <summary>
    /// Write failures are swallowed. The file then keeps its old count while RecordLaunchAttempt
    /// still returns the incremented one.
    /// </summary>
    private void WriteState(LaunchHealthState state)
    {
        try
        {
            var json = JsonSerializer.Serialize(state);
            File.WriteAllText(_statePath, json);
        }
        catch
        {
        }
    }

    private sealed record LaunchHealthState(int ConsecutiveFailedLaunches, string? LastKnownGoodVersion);
}
