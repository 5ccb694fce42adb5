/*
 * Hub client for SNMP network management, keyed mostly by device id. It covers system, port, PoE
 * and traffic reads, and alarm, trap and syslog handling. It also covers per-device SNMP
 * credentials, connectivity tests and scans, and traffic and port history. Report generation,
 * healing rules and alarm templates complete it.
 */
using ZaltaTro.Core.Discovery;

namespace ZaltaTro.Core.Fleet;

public interface INmsClient
{
    Task<SnmpSystemInfo> GetSystemAsync(int deviceId);
    Task<IReadOnlyList<SnmpPort>> GetPortsAsync(int deviceId);
    Task<IReadOnlyList<SnmpPortTraffic>> GetTrafficAsync(int deviceId);
    Task<SnmpPoeStatus> GetPoeAsync(int deviceId);
    /// <summary>
    /// Alarms and traps take optional device-id and severity-string filters; syslog below takes
    /// severity as an int instead.
    /// </summary>
    Task<AlarmsResult> GetAlarmsAsync(int? deviceId = null, string? severity = null);
    /// <summary>
    /// Acknowledging or clearing an alarm reports its outcome as a FaultActionResult rather than
    /// throwing.
    /// </summary>
    Task<FaultActionResult> AcknowledgeAlarmAsync(int alarmId);
    Task<FaultActionResult> ClearAlarmAsync(int alarmId);
    Task<TrapsResult> GetTrapsAsync(int? deviceId = null, string? severity = null);
    Task<TrapStats> GetTrapStatsAsync();
    Task<FaultActionResult> AcknowledgeTrapAsync(int trapId);
    Task<FaultActionResult> DeleteTrapAsync(int trapId);
    Task<SyslogResult> GetSyslogAsync(int? deviceId = null, int? severity = null, string? search = null);
    Task<SnmpCredentialsResult> GetCredentialsAsync();
    /// <summary>
    /// Credentials are stored and deleted per device id, not per credential id.
    /// </summary>
    Task<SnmpCredential> GetCredentialAsync(int deviceId);
    Task<FaultActionResult> SaveCredentialAsync(SnmpCredentialWrite credential);
    Task<FaultActionResult> DeleteCredentialAsync(int deviceId);
    // Test connection / discover / scan carry SNMP credentials in their request body;
    // callers should hold them only for the duration of the call.
    Task<SnmpTestConnectionResult> TestConnectionAsync(SnmpConnectivityParams connectivity);
    Task<SnmpDiscoverResult> DiscoverAsync(SnmpConnectivityParams connectivity);
    /// <summary>
    /// The only call in this interface that takes a CancellationToken, and the only one that takes
    /// an IP range.
    /// </summary>
    Task<SnmpScanResult> ScanAsync(string ipRange, SnmpConnectivityParams connectivity, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both history reads cover the last 24 hours unless told otherwise.
    /// </summary>
    Task<TrafficHistoryResult> GetTrafficHistoryAsync(int deviceId, int hours = 24);
    Task<PortStatusHistoryResult> GetPortStatusHistoryAsync(int deviceId, int hours = 24);
    Task<DashboardStatsResult> GetDashboardStatsAsync();
    Task<TopTalkersResult> GetTopTalkersAsync(int limit = 10);
    /// <summary>
    /// The device id is nullable yet has no default, so callers must pass null explicitly;
    /// resolution defaults to "auto".
    /// </summary>
    Task<TrafficAnalysisHistoryResult> GetTrafficAnalysisHistoryAsync(int? deviceId, int hours = 24, string resolution = "auto");
    Task<PerformanceReportBlob> GenerateReportAsync(PerformanceReportParams parameters);
    Task<SavedReportsResult> GetSavedReportsAsync();
    /// <summary>
    /// Saved reports are addressed by file name for both download and delete.
    /// </summary>
    Task<PerformanceReportBlob> DownloadReportAsync(string filename);
    Task<FaultActionResult> DeleteReportAsync(string filename);
    Task<HealingRulesResult> GetHealingRulesAsync();
    Task<HealingRuleActionResult> CreateHealingRuleAsync(HealingRuleWrite rule);
    Task<HealingRuleActionResult> UpdateHealingRuleAsync(int ruleId, HealingRuleWrite rule);
    Task<HealingRuleActionResult> DeleteHealingRuleAsync(int ruleId);
    /// <summary>
    /// Takes only the rule id, with no target state.
    /// </summary>
    Task<HealingRuleActionResult> ToggleHealingRuleAsync(int ruleId);
    Task<AlarmTemplatesResult> GetAlarmTemplatesAsync();
    /// <summary>
    /// Templates are picked by an int index, not by an id like the healing rules above.
    /// </summary>
    Task<ApplyTemplateResult> ApplyAlarmTemplateAsync(int index);
}
