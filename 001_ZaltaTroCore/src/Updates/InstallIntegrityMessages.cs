/*
 * Maps an install integrity state to a launch failure reason, and that reason to an operator
 * message in Traditional Chinese. The quarantine check and the message both go through ReasonFor,
 * so a change to that mapping changes all three results.
 */
namespace ZaltaTro.Core.Updates;

public static class InstallIntegrityMessages
{
    /// <summary>
    /// A missing directory and a missing executable both map to the quarantine reason. Consistent,
    /// and any other state, map to None.
    /// </summary>
    public static LaunchFailureReason ReasonFor(InstallIntegrityState state) => state switch
    {
        InstallIntegrityState.CurrentDirectoryMissing => LaunchFailureReason.ExecutableMissingLikelyQuarantined,
        InstallIntegrityState.AppExecutableMissing => LaunchFailureReason.ExecutableMissingLikelyQuarantined,
        InstallIntegrityState.VersionMismatch => LaunchFailureReason.VersionMismatch,
        _ => LaunchFailureReason.None,
    };

    public static bool LikelyAntivirusQuarantine(InstallIntegrityState state) =>
        ReasonFor(state) == LaunchFailureReason.ExecutableMissingLikelyQuarantined;

    /// <summary>
    /// Returns null when no message applies, for example Consistent, so callers must handle null
    /// before showing anything.
    /// </summary>
    public static string? DescribeForOperator(InstallIntegrityState state) => ReasonFor(state) switch
    {
        LaunchFailureReason.ExecutableMissingLikelyQuarantined =>
            "FenvoRix Companion 的主程式檔案不存在，無法啟動。最常見的原因是防毒軟體（例如 AVG）誤判並將它移入隔離區。請開啟防毒軟體的隔離區／保護記錄，還原 ZaltaTro 的檔案並將安裝資料夾加入白名單（排除項目），然後重新啟動；若隔離區沒有相關項目，請重新安裝。",
        LaunchFailureReason.VersionMismatch =>
            "FenvoRix Companion 的安裝檔案版本不一致，可能是更新未完成。請重新啟動；若仍無法啟動，請重新安裝。",
        _ => null,
    };
}
