namespace ZaltaTro.Core.Recording;

/// <summary>
/// Raised when clip storage can't be set up (create + validate the folder) or
/// measured (scan + drive-space), so the GUI and headless layers render a
/// friendly message instead of a raw exception.
/// </summary>
public class RecordingStorageException : Exception
{
    /// <summary>
    /// The inner exception is kept so the raw IO cause is still available for logging behind the
    /// friendly message.
    /// </summary>
    public RecordingStorageException(string message, Exception innerException)
        : base(message, innerException) { }
}

/// <summary>
/// Seam over <c>System.IO.File.Delete</c> so cleanup can be faked cross-platform.
/// </summary>
public interface IFileDeleter
{
    /// <summary>
    /// Delete a file. Irreversible.
    /// </summary>
    void Delete(string path);
}

/// <summary>
/// Default <see cref="IFileDeleter"/> wrapping <c>File.Delete</c>
/// </summary>
public class FileDeleter : IFileDeleter
{
    /// <summary>
    /// File.Delete does nothing when the file is already gone, so repeated cleanup of the same path
    /// does not throw.
    /// </summary>
    public void Delete(string path) => File.Delete(path);
}
