namespace ZaltaTro.Core.Fleet;

public interface IM2MClient
{
    /// <summary>
    /// M2M devices are addressed by serial number throughout this interface.
    /// </summary>
    Task<IReadOnlyList<M2MDevice>> GetDevicesAsync();
    Task AddDeviceAsync(M2MDeviceCreate device);
    Task RemoveDeviceAsync(string sn);
    /// <summary>Read device parameters, optionally limited to <paramref name="categories"/>.</summary>
    Task<M2MParams> GetParamsAsync(string sn, IEnumerable<string>? categories = null);
    /// <summary>
    /// Only the keys present in updates are sent for change.
    /// </summary>
    Task SetParamsAsync(string sn, Dictionary<string, object> updates);

    // M2M system-info & connected-user/sub-device listings.
    Task<M2MDeviceDetail> GetDeviceAsync(string sn);
    Task<IReadOnlyList<M2MConnectedUser>> GetUsersAsync(string sn);
    Task<IReadOnlyList<M2MSubDevice>> GetSubDevicesAsync(string sn);

    // A typed command to a single device, and a batch of device commands.
    Task SendCommandAsync(string sn, M2MCommandRequest command);
    /// <summary>
    /// The commands run as one batch, and a single result covers all of them.
    /// </summary>
    Task<M2MExecutionResult> ExecuteAsync(string sn, IReadOnlyList<string> commands);

    // Write sub-verbs — firmware, JDM and redirect settings.
    Task UpgradeFirmwareAsync(string sn, M2MFirmwareRequest firmware);
    /// <summary>
    /// Pushes JDM settings to the device.
    /// </summary>
    Task PushJdmAsync(string sn, M2MJdmRequest jdm);
    Task RedirectAsync(string sn, M2MRedirectRequest redirect);

    // Clears the device's reset alarm flag.
    Task AcknowledgeResetAsync(string sn);
}
