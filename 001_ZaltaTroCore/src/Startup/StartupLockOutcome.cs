namespace ZaltaTro.Core.Startup;

/// <summary>
/// NotApplicable and Disabled both mean no lock was tried, and are kept apart from a lock that
/// failed.
/// </summary>
public enum StartupLockOutcome
{
    NotApplicable,
    Disabled,
    Locked,
    Failed,
}
