namespace ZaltaTro.Core.Infra;

/// <summary>Why a path could not be removed.</summary>
public enum LockedPathCause
{
    /// <summary>
    /// Zero value, meaning the path is not locked.
    /// </summary>
    None,
    PermissionInsufficient,
    InUseByProcess,
    AntivirusSuspected,
    Unknown,
}

/// <summary>What to do with a locked path.</summary>
public enum LockedPathDisposition
{
    /// <summary>
    /// Zero value, meaning no action is needed.
    /// </summary>
    NothingToDo,
    DeleteNow,
    /// <summary>
    /// Used when the path cannot be removed now and is to be deleted after a restart.
    /// </summary>
    ScheduleOnReboot,
}
