/*
 * Holds device login credentials in a dictionary keyed by device ID, in memory only. Saving again
 * for the same ID replaces the entry; loading an unknown ID returns null and clearing one does
 * nothing.
 */
namespace ZaltaTro.Core.Auth;

public record DeviceCredential(string Username, string Password);

public class InMemoryLocalDeviceCredentialStore : ILocalDeviceCredentialStore
{
    private readonly Dictionary<int, DeviceCredential> _credentials = new();

    public void SaveCredential(int deviceId, string username, string password)
    {
        _credentials[deviceId] = new DeviceCredential(username, password);
    }

    public DeviceCredential? LoadCredential(int deviceId)
    {
        return _credentials.GetValueOrDefault(deviceId);
    }

    public void ClearCredential(int deviceId)
    {
        _credentials.Remove(deviceId);
    }

    public IReadOnlyList<int> GetAllDeviceIds()
    {
        return _credentials.Keys.ToList();
    }
}
