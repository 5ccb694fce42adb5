/*
 * Saves the outcome of update checks and download progress to an indented JSON file, by default
 * under the user data paths. Each Record method writes a full UpdateStatus; RecordFailure and
 * RecordDownloadProgress first Load the stored status and carry over the fields they don't set, so
 * a failed check keeps the last known version and availability. Load returns a default status
 * instead of throwing when the file is missing, unreadable or invalid.
 */
using System.Text.Json;
using ZaltaTro.Core.Storage;

namespace ZaltaTro.Core.Updates;

public sealed class UpdateStatusStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    private readonly string _filePath;

    public UpdateStatusStore() : this(DefaultFilePath()) { }

    public UpdateStatusStore(string filePath)
    {
        _filePath = filePath;
    }

    public void RecordSuccess(string currentVersion, string latestKnownVersion, bool updateAvailable)
    {
        // Overwrites every field, clearing any earlier failure reason and resetting download
        // progress to null.
        Save(new UpdateStatus(
            CurrentVersion: currentVersion,
            LatestKnownVersion: latestKnownVersion,
            UpdateAvailable: updateAvailable,
            LastCheckedAtUtc: DateTimeOffset.UtcNow,
            LastCheckSucceeded: true,
            LastFailureReason: null,
            DownloadProgressPercent: null));
    }

    public void RecordFailure(string currentVersion, string failureReason)
    {
        var existing = Load();
        Save(new UpdateStatus(
            CurrentVersion: currentVersion,
            LatestKnownVersion: existing.LatestKnownVersion,
            UpdateAvailable: existing.UpdateAvailable,
            LastCheckedAtUtc: DateTimeOffset.UtcNow,
            LastCheckSucceeded: false,
            LastFailureReason: failureReason,
            DownloadProgressPercent: existing.DownloadProgressPercent));
    }

    public void RecordDownloadProgress(string currentVersion, int percent)
    {
        var existing = Load();
        // Keeps the previous check time and result, since progress is not a check; percent is
        // stored without a range check.
        Save(new UpdateStatus(
            CurrentVersion: currentVersion,
            LatestKnownVersion: existing.LatestKnownVersion,
            UpdateAvailable: existing.UpdateAvailable,
            LastCheckedAtUtc: existing.LastCheckedAtUtc,
            LastCheckSucceeded: existing.LastCheckSucceeded,
            LastFailureReason: existing.LastFailureReason,
            DownloadProgressPercent: percent));
    }

    public UpdateStatus Load()
    {
        if (!File.Exists(_filePath))
        {
            // The default has UpdateAvailable false while every other field is null.
            return new UpdateStatus(null, null, false, null, null, null, null);
        }

        try
        {
            var json = File.ReadAllText(_filePath);
            // Default options match the property names that Save writes; a file holding just null
            // deserializes to null and takes the fallback.
            var status = JsonSerializer.Deserialize<UpdateStatus>(json);
            return status ?? new UpdateStatus(null, null, false, null, null, null, null);
        }
        catch
        {
            // Any read or parse error, including a corrupt file, is swallowed here.
            return new UpdateStatus(null, null, false, null, null, null, null);
        }
    }

    private void Save(UpdateStatus status)
    {
        var dir = Path.GetDirectoryName(_filePath);
        // A bare file name has an empty directory part, so no folder is created and the path
        // resolves against the current directory.
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        var json = JsonSerializer.Serialize(status, SerializerOptions);
        // Replaces the whole file; write errors are not caught and reach the caller of the Record
        // method.
        File.WriteAllText(_filePath, json);
    }

    private static string DefaultFilePath() =>
        UserDataPaths.Combine("update-status.json");
}

public sealed record UpdateStatus(
    string? CurrentVersion,
    string? LatestKnownVersion,
    bool? UpdateAvailable,
    DateTimeOffset? LastCheckedAtUtc,
    bool? LastCheckSucceeded,
    string? LastFailureReason,
    int? DownloadProgressPercent);
