using System.Text.Json;

namespace ZaltaTro.Core.Config;

/// <summary>
/// Request body for the firmware's remote-login toggle.
/// </summary>
/// <param name="Enable">
/// <c>true</c> arms the remote-login gate.
/// </param>
public record AcRemoteLoginRequest(bool Enable);
