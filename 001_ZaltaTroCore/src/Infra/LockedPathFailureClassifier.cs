using System.IO;

namespace ZaltaTro.Core.Infra;

/// <summary>
/// Pure classifier turning a Win32 error + process attribution into an actionable
/// <see cref="LockedPathCause"/>. Stateless and side-effect-free — the caller gathers
/// the error code and the lock-holder signal; this only decides.
/// </summary>
public static class LockedPathFailureClassifier
{
    /// <summary>ERROR_ACCESS_DENIED.</summary>
    public const int ErrorAccessDenied = 5;

    /// <summary>ERROR_SHARING_VIOLATION — another process has the file open and forbids sharing.</summary>
    public const int ErrorSharingViolation = 32;

    /// <summary>ERROR_LOCK_VIOLATION — a region of the file is locked by another process.</summary>
    public const int ErrorLockViolation = 33;

    /// <summary>
    /// Classify a failed delete/write. <paramref name="aProcessHoldsHandle"/> tells
    /// whether a process holding the file could be attributed.
    /// </summary>
    public static LockedPathCause Classify(int win32Error, bool aProcessHoldsHandle)
    {
        // A zero code means there is nothing to classify, and it is also what Win32ErrorFrom
        // returns for non-Win32 exceptions.
        if (win32Error == 0) return LockedPathCause.None;

        // Access denied is checked before the lock codes and never looks at the holder flag.
        if (win32Error == ErrorAccessDenied) return LockedPathCause.PermissionInsufficient;

        if (win32Error is ErrorSharingViolation or ErrorLockViolation)
        {
            // A sharing/lock violation with an attributed holder is a genuine
            // "file in use". Without one, antivirus is suspected of holding the file.
            return aProcessHoldsHandle
                ? LockedPathCause.InUseByProcess
                : LockedPathCause.AntivirusSuspected;
        }

        // Any other nonzero code still counts as actionable, because IsActionable excludes only
        // None.
        return LockedPathCause.Unknown;
    }

    /// <summary>
    /// Recover a Win32 error code from an exception, if it carries one. <c>File.Delete</c>
    /// and friends surface the code in the low 16 bits of the HRESULT with the
    /// <c>FACILITY_WIN32</c> (0x8007) high word.
    /// </summary>
    public static int Win32ErrorFrom(Exception exception)
    {
        // Example: an HRESULT of 0x80070020 has the 0x8007 high word and yields 32, a sharing
        // violation. Any other facility yields 0.
        var hResult = exception.HResult;
        return (hResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)
            ? hResult & 0xFFFF
            : 0;
    }

    /// <summary>Whether the cause is something the operator can act on (vs. nothing/benign).</summary>
    public static bool IsActionable(LockedPathCause cause)
        => cause is not LockedPathCause.None;

    /// <summary>
    /// Traditional-Chinese, actionable guidance per cause — shown to the operator
    /// instead of a bare "檔案遭鎖定".
    /// </summary>
    public static string? DescribeForOperator(LockedPathCause cause) => cause switch
    {
        LockedPathCause.PermissionInsufficient =>
            "無法刪除安裝資料夾中的檔案：權限不足。請以系統管理員身分執行後重試。",
        LockedPathCause.InUseByProcess =>
            "無法刪除安裝資料夾中的檔案：檔案正被其他程式佔用。請關閉 FenvoRix Companion 的所有視窗與背景程序後重試。",
        LockedPathCause.AntivirusSuspected =>
            "無法刪除安裝資料夾中的檔案：檔案被鎖定但找不到佔用它的程式，可能是防毒軟體（例如 AVG）正在掃描或已將它隔離。請將 FenvoRix Companion 的安裝資料夾加入防毒白名單（排除項目）後重試。",
        LockedPathCause.Unknown =>
            "無法刪除安裝資料夾中的檔案，原因不明。請重新開機後重試；若仍失敗請重新安裝。",
        _ => null,
    };
}
