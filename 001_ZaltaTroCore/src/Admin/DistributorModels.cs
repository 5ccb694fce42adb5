/*
 * Declares the client contracts for managing distributors and resellers, including binding devices
 * to a reseller, listing and unbinding them, and updating the contract on one bound device.
 */
namespace ZaltaTro.Core.Admin;

public interface IDistributorClient
{
    Task<Distributor> CreateDistributorAsync(DistributorCreate distributor);
    Task<IReadOnlyList<Distributor>> ListDistributorsAsync();
    /// <summary>
    /// Takes the desired active state as a parameter, so a call sets the flag rather than flipping
    /// it.
    /// </summary>
    Task ToggleDistributorAsync(int distributorId, bool isActive);
}

public interface IResellerClient
{
    Task<Reseller> CreateResellerAsync(ResellerCreate reseller);
    Task<IReadOnlyList<Reseller>> ListResellersAsync();
    Task UpdateResellerAsync(int resellerId, ResellerUpdate update);
    Task ToggleResellerAsync(int resellerId, bool isActive);
    Task BindDeviceAsync(int resellerId, DeviceBindingCreate binding);
    Task UnbindDeviceAsync(int resellerId, int deviceId);
    Task<IReadOnlyList<DeviceBinding>> ListResellerDevicesAsync(int resellerId);
    Task UpdateContractAsync(int resellerId, int deviceId, ContractUpdate update);
    /// <summary>
    /// Takes many device ids in one call and answers with a list of results instead of a single
    /// outcome.
    /// </summary>
    Task<IReadOnlyList<BulkBindResult>> BulkBindDevicesAsync(int resellerId, IReadOnlyList<int> deviceIds);
}
