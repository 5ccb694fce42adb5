namespace ZaltaTro.Core.Recording;

/// <summary>
/// Copies a closed recording segment to the NAS backup root (a mounted share or UNC path).
/// The copy is written under a temporary name and renamed when complete, so a backup that
/// breaks off half way never stands on the NAS under the segment's own name.
/// </summary>
public class NasBackupWriter
{
    /// <summary>
    /// Copies <paramref name="sourcePath"/> to <paramref name="nasRelativePath"/> (with '/'
    /// separators) under <paramref name="nasRootDirectory"/>, creating folders as needed and
    /// replacing an earlier copy. IO failures propagate to the caller.
    /// </summary>
    public async Task CopyAsync(string sourcePath, string nasRootDirectory, string nasRelativePath, CancellationToken cancellationToken = default)
    {
        var destination = Path.Combine(nasRootDirectory, nasRelativePath.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var partial = destination + ".partial";
        try
        {
            // The source is opened shared so a reader elsewhere (the detection pipeline) is not
            // locked out while the copy runs.
            await using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, useAsync: true))
            await using (var target = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                await source.CopyToAsync(target, cancellationToken);
            }

            File.Move(partial, destination, overwrite: true);
        }
        catch
        {
            if (File.Exists(partial))
            {
                File.Delete(partial);
            }
            throw;
        }
    }
}
