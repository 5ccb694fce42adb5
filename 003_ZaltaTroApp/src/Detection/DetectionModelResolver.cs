using System.IO;

namespace ZaltaTro.App.Detection;

/// <summary>Picks the object-detection model file the detection pipeline loads.</summary>
public static class DetectionModelResolver
{
    /// <summary>
    /// The user's own model (in the user data "models" folder) wins over the copy bundled with the
    /// app; null when neither file exists, in which case the caller runs without a detector.
    /// Each outcome is written to <paramref name="log"/> as (tag, message).
    /// </summary>
    public static string? Resolve(string userPath, string bundledPath, Action<string, string> log)
    {
        const string Tag = "DetectionModel";
        if (File.Exists(userPath))
        {
            log(Tag, $"using user model '{userPath}'");
            return userPath;
        }

        if (File.Exists(bundledPath))
        {
            log(Tag, $"using bundled model '{bundledPath}'");
            return bundledPath;
        }

        log(Tag, $"no model found (looked for '{userPath}' and '{bundledPath}'); object detection is off");
        return null;
    }
}
