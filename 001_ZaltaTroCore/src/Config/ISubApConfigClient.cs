/*
 * Declares sub-AP calls, each addressed by an acSn string and, for single APs, an apMac string.
 * Writes return a nullable SubApCommandResult, and command state is read as SubApCommandStatus,
 * singly by commId or as a list per acSn.
 */
namespace ZaltaTro.Core.Config;

public interface ISubApConfigClient
{
    Task<SubApListResult?> GetSubApsAsync(string acSn);
    Task<SubApStats?> GetSubApStatsAsync(string acSn);
    Task<SubApWifiResult?> GetSubApWifiAsync(string acSn, string apMac, bool live = false);
    Task<SubApCommandResult?> PushSubApWifiAsync(string acSn, string apMac, SubApWifiPushRequest request);
    /// <summary>
    /// Revert takes a commId, the same string type GetCommandStatusAsync looks up.
    /// </summary>
    Task<SubApCommandResult?> RevertSubApWifiAsync(string acSn, string apMac, string commId);
    Task<SubApCommandStatus?> GetCommandStatusAsync(string commId);
    Task<IReadOnlyList<SubApCommandStatus>> GetAcCommandsAsync(string acSn, int limit = 50, int? status = null);
    Task<SubApCommandResult?> RenameSubApAsync(string acSn, string apMac, SubApRenameRequest request);
    Task<SubApCommandResult?> RebootSubApAsync(string acSn, string apMac);
    /// <summary>
    /// Batch form of RebootSubApAsync, returning one result for all listed MACs.
    /// </summary>
    Task<SubApCommandResult?> RebootSubApsBatchAsync(string acSn, IReadOnlyList<string> apMacs);
    Task<SubApCommandResult?> SetAcRebootScheduleAsync(string acSn, AcRebootScheduleRequest request);
    Task<SubApCommandResult?> RenameAcAsync(string acSn, AcRenameRequest request);
    Task<SubApCommandResult?> SetAcRemoteLoginAsync(string acSn, bool enable);
}
