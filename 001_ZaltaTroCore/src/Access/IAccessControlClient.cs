namespace ZaltaTro.Core.Access;

/// <summary>
/// Access control operations: doors, persons, entry logs, alerts and door cameras.
/// </summary>
public interface IAccessControlClient
{
    /// <summary>
    /// All doors visible to the caller.
    /// </summary>
    Task<IReadOnlyList<AccessDoor>> GetDoorsAsync();
    Task<IReadOnlyList<AccessPerson>> GetPersonsAsync();

    /// <param name="limit">Maximum number of log entries to return.</param>
    Task<IReadOnlyList<AccessLog>> GetLogsAsync(int? doorId = null, int limit = 50);

    /// <param name="resolved">null = all; <c>false</c> = active; <c>true</c> = resolved.</param>
    Task<IReadOnlyList<AccessAlert>> GetAlertsAsync(int limit = 20, bool? resolved = null);

    /// <summary>
    /// Create and delete doors, and open or close them on demand.
    /// </summary>
    Task<AccessCreateResult> CreateDoorAsync(DoorCreate door);
    Task<DoorActionResult> DeleteDoorAsync(int doorId);
    Task<DoorActionResult> OpenDoorAsync(int doorId);
    Task<DoorActionResult> CloseDoorAsync(int doorId);
    Task<AccessCreateResult> CreatePersonAsync(PersonCreate person);
    /// <summary>
    /// hours sets the token's validity window and defaults to a day.
    /// </summary>
    Task<PersonQrResult> GenerateQrAsync(int personId, int hours = 24);

    /// <summary>Pass <c>null</c> to unbind.</summary>
    Task<DoorActionResult> BindDoorCameraAsync(int doorId, int? cameraDeviceId);

    /// <summary>Raw snapshot bytes for a path returned in <see cref="AccessLog.SnapshotPath"/>.</summary>
    Task<byte[]> GetSnapshotAsync(string snapshotPath);
}
