namespace ZaltaTro.Core.Infra;

// The infra device kinds that differ only by their URL family prefix (/api/v1/{kind}).
// One client, one shared set of typed models — the kind is chosen by the caller.
// KVM keeps its own IKvmClient.
public interface IInfraDeviceClient
{
    /// <summary>
    /// kind is the URL family segment, giving /api/v1/{kind}.
    /// </summary>
    Task<IReadOnlyList<InfraDevice>> GetListAsync(string kind);
    Task<int> AddAsync(string kind, InfraDeviceCreate device);
    Task<InfraDevice> PollAsync(string kind, int id);
    Task DeleteAsync(string kind, int id);
}

/// <summary>
/// KVM keeps its own routes and models, separate from IInfraDeviceClient.
/// </summary>
public interface IKvmClient
{
    Task<IReadOnlyList<KvmDevice>> GetKvmDevicesAsync();
    Task<int> AddKvmDeviceAsync(KvmDeviceCreate device);
    Task<KvmStatus> PollAsync(int id);
    Task DeleteAsync(int id);
}
