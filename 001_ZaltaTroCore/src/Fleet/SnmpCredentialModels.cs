using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Wire-level SNMP credential row. Holds community strings and SNMPv3
/// settings for a single device.
/// </summary>
public record SnmpCredential(
    int DeviceId,
    string Version,
    string CommunityRo,
    string CommunityRw,
    string V3Username,
    string V3AuthProtocol,
    string V3SecurityLevel,
    string V3ContextEngineId,
    int Port,
    int PollInterval,
    bool Enabled,
    string? DeviceName = null,
    string? DeviceIp = null,
    string? CreatedAt = null,
    string? UpdatedAt = null);

/// <summary>
/// Fleet envelope for a list of SNMP credentials, with the success/error
/// discriminator shape (Success + ErrorMessage).
/// </summary>
public record SnmpCredentialsResult(
    IReadOnlyList<SnmpCredential> Credentials,
    int Total,
    bool Success = true,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Builds a failed result rather than an empty success: Success is always false, Total is 0 and
    /// Credentials is a shared empty array, never null, so callers can enumerate it without a null
    /// check. Callers must test Success to tell a fetch error apart from a fleet that simply has no
    /// credentials.
    /// </summary>
    public static SnmpCredentialsResult Empty(string errorMessage) =>
        new(Array.Empty<SnmpCredential>(), Total: 0, Success: false, ErrorMessage: errorMessage);
}

/// <summary>
/// Write request shape for a device's SNMP credentials.
/// </summary>
public record SnmpCredentialWrite(
    int DeviceId,
    string Version,
    string? CommunityRo,
    string? CommunityRw,
    string? V3Username,
    string? V3AuthProtocol,
    string? V3AuthPassword,
    string? V3PrivProtocol,
    string? V3PrivPassword,
    string V3SecurityLevel,
    string? V3ContextEngineId,
    int Port,
    int PollInterval,
    bool Enabled);
