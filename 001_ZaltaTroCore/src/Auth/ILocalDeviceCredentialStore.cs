/*
 * Saves, loads and clears a username and password per device id, and lists the stored device ids;
 * a load may return null.
 */
namespace ZaltaTro.Core.Auth;

public interface ILocalDeviceCredentialStore
{
    void SaveCredential(int deviceId, string username, string password);
    DeviceCredential? LoadCredential(int deviceId);
    void ClearCredential(int deviceId);
    IReadOnlyList<int> GetAllDeviceIds();
}
