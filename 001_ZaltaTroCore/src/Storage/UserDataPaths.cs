namespace ZaltaTro.Core.Storage;

/// <summary>
/// The per-user data folder of the companion: companion.db, preferences, logs and the other
/// stores live under <see cref="Root"/> (<c>{LocalApplicationData}/ZaltaTro</c>).
/// </summary>
public static class UserDataPaths
{
    /// <summary>The per-user data folder. It is not created here; writers create what they need.</summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZaltaTro");

    /// <summary>A path under <see cref="Root"/>, e.g. <c>Combine("logs", "app.log")</c>.</summary>
    public static string Combine(params string[] parts)
        => Path.Combine([Root, .. parts]);
}
