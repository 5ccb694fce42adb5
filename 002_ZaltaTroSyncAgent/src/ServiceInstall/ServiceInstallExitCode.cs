/*
 * Installer exit codes: zero means success, and each other value names the failure.
 */
namespace ZaltaTro.SyncAgent.ServiceInstall;

public enum ServiceInstallExitCode
{
    Success = 0,
    NotWindows = 10,
    NotElevated = 11,
    PayloadSourceInvalid = 12,
    PayloadCopyFailed = 13,
    ServiceCreateFailed = 14,
    ServiceConfigureFailed = 15,
    ServiceStartFailed = 16,
    ServiceNotRunningAfterStart = 17,
    UnexpectedError = 19
}
