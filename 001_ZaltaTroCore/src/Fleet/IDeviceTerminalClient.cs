namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Device terminal command execution.
///   POST /api/v1/devices/{id}/terminal
///   Body : { "command": "<cmd string>" }
/// </summary>
public interface IDeviceTerminalClient
{
    /// <summary>
    /// The command string is sent verbatim; the response carries its output.
    /// </summary>
    Task<CommandResponse> ExecuteAsync(int deviceId, string command);
}
