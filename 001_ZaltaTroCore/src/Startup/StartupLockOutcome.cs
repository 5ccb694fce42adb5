namespace ZaltaTro.Core.Startup;

/// <summary>
/// NotConfigured, NotApplicable and Disabled all mean no lock was tried, and are kept apart from
/// a lock that failed.
/// </summary>
public enum StartupLockOutcome
{
    /// <summary>The lock option was never chosen.</summary>
    NotConfigured,
    NotApplicable,
    Disabled,
    Locked,
    Failed,
}
