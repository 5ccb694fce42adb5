/*
 * Declares the operations the self-healing tab calls: stats and log reads, one method per recovery
 * action returning HealingActionResult, backup and adoption queries, rule create, update, delete
 * and list, a simulate call, and the picker lists of devices and switches. Filter parameters
 * default to null and are then left out of the request. Reason parameters default to a fixed
 * string sent with the action.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZaltaTro.Core.SelfHealing;

public interface ISelfHealingClient
{
    Task<HealingStats> GetStatsAsync();
    /// <summary>
    /// Passing any of status, actionType or deviceId can yield a failed result on a legacy backend,
    /// even before the logs are requested.
    /// </summary>
    Task<HealingLogsResult> GetLogsAsync(
        int? limit = null,
        string? status = null,
        string? actionType = null,
        string? deviceId = null);
    Task<HealingActionResult> PoeRestartAsync(
        string switchId,
        int port,
        string reason = "Manual PoE restart");
    Task<HealingActionResult> RouterRebootAsync(
        string deviceId,
        string reason = "Router VPN link down");
    Task<HealingActionResult> CameraRestreamAsync(
        string deviceId,
        string streamId,
        string reason = "Camera stream unhealthy");
    Task<HealingActionResult> VpnReconnectAsync(
        string tunnelName,
        string remoteIp,
        string reason = "Auto VPN reconnect");
    Task<HealingActionResult> DeviceRebootAsync(
        string deviceId,
        string reason = "Manual device reboot");
    Task<HealingActionResult> AutoHealAsync(
        string deviceId,
        string reason = "Manual auto-heal");
    Task<HealingActionResult> ConfigRestoreAsync(
        string deviceId,
        string reason = "Manual config restore");
    Task<HealingActionResult> CameraRecoveryAsync(
        string deviceId,
        string streamId = "main",
        string reason = "Manual camera-recovery diagnostics");
    Task<IReadOnlyList<RecoveryConfigBackup>> GetRecoveryBackupsAsync(
        string? deviceId = null,
        int? limit = null);
    Task<RecoveryBackupResult> CreateRecoveryBackupAsync(
        string deviceId,
        string reason = "Manual recovery backup");
    Task<AdoptionEventsResult> GetAdoptionEventsAsync(
        int? limit = null,
        string? deviceId = null);
    Task<HealingActionResult> AdoptDeviceAsync(
        string deviceId,
        string reason = "Manual re-adoption");
    Task<SelfHealingRulesResult> GetRulesAsync(bool? enabledOnly = null);
    Task<SelfHealingRuleActionResult> CreateRuleAsync(SelfHealingRuleWrite rule);
    /// <summary>
    /// ruleId is the integer id from the rules list, while device and switch ids are strings.
    /// </summary>
    Task<SelfHealingRuleActionResult> UpdateRuleAsync(int ruleId, SelfHealingRuleWrite rule);
    Task<SelfHealingRuleActionResult> DeleteRuleAsync(int ruleId);
    Task<SimulateHealResult> SimulateAsync();
    Task<IReadOnlyList<HealableDevice>> GetHealableDevicesAsync();
    Task<IReadOnlyList<HealingSwitch>> GetSwitchesAsync();
}
