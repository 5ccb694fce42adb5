namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Where the one-step camera-to-computer download saves, without asking.
/// </summary>
/// <remarks>
/// A folder the user has used before wins over the default, which is a folder
/// under the user's Videos folder.
/// </remarks>
public static class OneStepExportDestination
{
    /// <summary>The folder the save lands in by default.</summary>
    public static string DefaultFolder(string myVideosPath)
    {
        if (string.IsNullOrWhiteSpace(myVideosPath))
        {
            throw new ArgumentException("myVideosPath must not be empty.", nameof(myVideosPath));
        }
        return Path.Combine(myVideosPath, "FenvoRix Exports");
    }

    /// <summary>
    /// Choose the folder: the one the last export went to, else the default.
    /// </summary>
    /// <param name="lastUsedFolder">as persisted in settings, or empty on first run</param>
    /// <param name="myVideosPath">the Videos known folder</param>
    public static string ResolveFolder(string? lastUsedFolder, string myVideosPath)
    {
        // A saved folder is used as given, without checking that it still exists.
        if (!string.IsNullOrWhiteSpace(lastUsedFolder))
        {
            return lastUsedFolder;
        }
        return DefaultFolder(myVideosPath);
    }

    /// <summary>The full destination path for a device-offered file name.</summary>
    /// <param name="suggestedFileName">the name the device offered</param>
    public static string ResolvePath(string? lastUsedFolder, string myVideosPath, string suggestedFileName)
    {
        if (string.IsNullOrWhiteSpace(suggestedFileName))
        {
            throw new ArgumentException("suggestedFileName must not be empty.", nameof(suggestedFileName));
        }
        // Only the last path component is kept, so a device name such as "a/b/clip.mp4" saves as
        // "clip.mp4" inside the chosen folder and cannot point elsewhere.
        string fileName = Path.GetFileName(suggestedFileName.Trim());
        // A name that trims to nothing or ends in a separator, or is "." or "..", would resolve to
        // a folder rather than a file.
        if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
        {
            throw new ArgumentException("suggestedFileName must name a file.", nameof(suggestedFileName));
        }
        return Path.Combine(ResolveFolder(lastUsedFolder, myVideosPath), fileName);
    }
}
