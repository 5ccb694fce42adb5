namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// OutOfFile differs from Seek: the follower is dropped rather than re-aimed.
/// </summary>
public enum SyncFollowerAction
{
    /// <summary>The follower is inside its file — or could not be evaluated — and continues undisturbed.</summary>
    InSync,

    /// <summary>The follower is outside its file mid-span and must be re-aimed.</summary>
    Seek,

    /// <summary>The master sits in no-file time past the follower's end; it is dropped, never parked.</summary>
    OutOfFile,
}
