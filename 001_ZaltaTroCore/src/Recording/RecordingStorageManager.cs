namespace ZaltaTro.Core.Recording;

/// <summary>
/// Enforces a per-camera on-disk storage cap on recorded footage by deleting the
/// oldest segment files until the total size of the camera's recording directory
/// is at or under the cap. This protects the host drive from being filled by the
/// continuous <see cref="RtspSegmentRecorder"/> capture.
/// </summary>
public class RecordingStorageManager
{
    private readonly IFileDeleter _fileDeleter;

    /// <summary>
    /// Creates a <see cref="RecordingStorageManager"/> with an optional file-deleter
    /// strategy. Defaults to the real <see cref="System.IO.File"/>-backed deleter
    /// for production use.
    /// </summary>
    public RecordingStorageManager(IFileDeleter? fileDeleter = null)
    {
        _fileDeleter = fileDeleter ?? new FileDeleter();
    }

    /// <summary>
    /// Deletes the oldest segment files in <paramref name="cameraDirectory"/> until
    /// their combined size is at or under <paramref name="capBytes"/>, returning the
    /// number of files deleted.
    ///
    /// Ordering is deterministic: files are ordered ascending by path string
    /// (ordinal comparison) so segments with a lexicographically smaller path are
    /// considered "oldest" first. Since segment file names embed the camera id and
    /// a timestamp (see <see cref="RtspSegmentRecorder"/>), lexicographic path
    /// order matches chronological order. This avoids relying on file system clock
    /// or last-write-time semantics.
    /// </summary>
    public Task<int> EnforceCapAsync(string cameraDirectory, long capBytes, CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(cameraDirectory))
            return Task.FromResult(0);

        // Ordinal order makes the delete sequence the same on every host; with the camera id as a
        // common prefix, the embedded timestamp decides which file goes first.
        var files = Directory.GetFiles(cameraDirectory)
            .OrderBy(path => path, StringComparer.Ordinal)
            .Select(path => new FileInfo(path))
            .ToList();

        // The total covers every file in the directory, not only segments, so a stray file counts
        // against the cap and can be deleted once it sorts early.
        var totalBytes = files.Sum(f => f.Length);

        var deletedCount = 0;
        // Stops as soon as the running total is at or under the cap; a cap of zero or below
        // deletes every file, and an empty directory deletes none.
        for (var i = 0; totalBytes > capBytes && i < files.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var file = files[i];
            try
            {
                _fileDeleter.Delete(file.FullName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Files removed before this failure stay removed, so a caller sees the exception
                // without the count of files already deleted.
                throw new RecordingStorageException(
                    $"Failed to delete over-cap recording segment '{file.FullName}' while enforcing storage cap on '{cameraDirectory}'. " +
                    "Disk may be genuinely full or the file is locked/permission-denied.", ex);
            }

            // The length was read when the list was built, so a segment still being written may
            // have grown since; the total is an estimate.
            totalBytes -= file.Length;
            deletedCount++;
        }

        return Task.FromResult(deletedCount);
    }
}
