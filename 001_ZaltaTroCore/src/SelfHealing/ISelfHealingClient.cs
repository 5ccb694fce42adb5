/*
 * Async self-healing contract: reads of logs, stats, pending actions, adoption events and recovery
 * backups, per-device actions returning HealingActionResult, and rule management. Log,
 * pending-action and adoption-event reads default to 50 rows, and pending actions take an optional
 * device filter.
 */
namespace ZaltaTro.Core.SelfHealing;

public interface ISelfHealingClient
{
    Task<HealingLogsResult> GetLogsAsync(int limit = 50);
    Task<HealingStats> GetStatsAsync();
    Task<PendingActionsResult> GetPendingActionsAsync(int? deviceId = null, int limit = 50);
    Task<IReadOnlyList<RecoveryConfigBackup>> GetRecoveryBackupsAsync(int deviceId);
    Task<RecoveryBackupResult> CreateRecoveryBackupAsync(int deviceId);
    Task<HealingActionResult> AdoptDeviceAsync(int deviceId);
    Task<AdoptionEventsResult> GetAdoptionEventsAsync(int limit = 50);
    /// <summary>
    /// PoE restart is addressed by switch id and port, not device id; the reason string has a
    /// default when omitted.
    /// </summary>
    Task<HealingActionResult> PoeRestartAsync(int switchId, int port, string reason = "Manual PoE restart");
    Task<HealingActionResult> DeviceRebootAsync(int deviceId, string reason = "Manual device reboot");
    Task<HealingActionResult> AutoHealAsync(int deviceId);
    /// <summary>
    /// VPN reconnect is addressed by tunnel name and remote IP rather than a device id.
    /// </summary>
    Task<HealingActionResult> VpnReconnectAsync(string tunnelName, string remoteIp, string reason = "Auto VPN reconnect");
    Task<HealingActionResult> ConfigRestoreAsync(int deviceId, string reason = "Config auto-restore");
    Task<HealingActionResult> CameraRecoveryAsync(int deviceId);

    Task<SelfHealingRulesResult> GetRulesAsync();
    Task<SelfHealingRuleActionResult> CreateRuleAsync(SelfHealingRuleWrite rule);
    Task<SelfHealingRuleActionResult> UpdateRuleAsync(int ruleId, SelfHealingRuleWrite rule);
    Task<SelfHealingRuleActionResult> DeleteRuleAsync(int ruleId);
    Task<SimulateHealResult> SimulateAsync();
    Task<IReadOnlyList<HealableDevice>> GetHealableDevicesAsync();
    Task<IReadOnlyList<HealingSwitch>> GetSwitchesAsync();
}
