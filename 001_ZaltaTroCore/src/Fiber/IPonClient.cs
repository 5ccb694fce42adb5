/*
 * Hub client for PON and OLT management. It covers ONU profile CRUD, assigning a profile to an
 * ONU, and optical power trends. It also has per-OLT reads and management-plane writes, each keyed
 * by the OLT's device id.
 */
namespace ZaltaTro.Core.Fiber;

public interface IPonClient
{
    Task<IReadOnlyList<OnuProfile>> GetProfilesAsync();
    Task<OnuProfile> GetProfileAsync(int id);
    Task<int> CreateProfileAsync(OnuProfileCreate profile);
    Task UpdateProfileAsync(int id, OnuProfileUpdate update);
    Task DeleteProfileAsync(int id);
    /// <summary>
    /// Identifies the ONU by serial string and the profile by id.
    /// </summary>
    Task<AssignResult> AssignProfileAsync(int profileId, string onuSn);
    /// <summary>
    /// Keyed by MAC rather than device id; the window defaults to 7 days.
    /// </summary>
    Task<IReadOnlyList<PowerTrendPoint>> GetPowerTrendAsync(string mac, int days = 7);
    Task<IReadOnlyList<OltMacTableEntry>> GetOltMacTableAsync(int deviceId);

    /// <summary>Read consolidated ARP table for one OLT.</summary>
    Task<IReadOnlyList<ArpTableEntry>> GetArpTableAsync(int deviceId);

    /// <summary>
    /// These per-OLT reads take only the device id and each return that OLT's own result type.
    /// </summary>
    Task<PonOpticalResult> GetPonOpticalAsync(int deviceId);
    Task<OnuOpticalInfoResult> GetOnuOpticalInfoAsync(int deviceId);
    Task<PonRangeResult> GetPonRangeAsync(int deviceId);
    Task<OnuTrafficStatsResult> GetOnuTrafficStatsAsync(int deviceId);
    Task<IReadOnlyList<GeOpticalEntry>> GetGeOpticalAsync(int deviceId);
    Task<RunningConfigResult> GetRunningConfigAsync(int deviceId);
    Task<IReadOnlyList<OltAlarmEvent>> GetAlarmsAsync(int deviceId);
    Task<DbaProfilesResult> GetDbaProfilesAsync(int deviceId);
    Task<SnmpInfoResult> GetSnmpInfoAsync(int deviceId);

    // Management-plane writes.
    Task<PonWriteResult> CreateVlanAsync(int deviceId, VlanCreate request);
    /// <summary>
    /// Every write returns a PonWriteResult instead of throwing a void task, so callers check the
    /// outcome.
    /// </summary>
    Task<PonWriteResult> DeleteVlanAsync(int deviceId, int vlanId);
    Task<PonWriteResult> UpdateVlanPortsAsync(int deviceId, int vlanId, VlanPortsUpdate request);
    Task<PonWriteResult> SetPortAdminAsync(int deviceId, PortAdminUpdate request);
    Task<PonWriteResult> SetOnuProfileAsync(int deviceId, OnuProfileSet request);
    Task<PonWriteResult> RebootOnuAsync(int deviceId, OnuReboot request);
    /// <summary>
    /// Takes no request body, only the OLT's device id.
    /// </summary>
    Task<PonWriteResult> WriteMemoryAsync(int deviceId);
}
