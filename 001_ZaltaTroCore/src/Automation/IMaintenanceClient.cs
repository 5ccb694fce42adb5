/*
 * Declares maintenance window create, snapshot read and delete by int window id; create and read
 * may return null.
 */
namespace ZaltaTro.Core.Automation;

public interface IMaintenanceClient
{
    Task<MaintenanceWindowCreateResult?> CreateAsync(MaintenanceWindowCreate window);

    Task<MaintenanceWindowsSnapshot?> GetWindowsAsync();

    Task DeleteAsync(int windowId);
}
