namespace ZaltaTro.SyncAgent.Credentials;

/// <summary>
/// Serialized as JSON by the credential store. ServiceApiToken defaults to null so older files
/// still deserialize.
/// </summary>
public record SyncAgentCredentialBundle(
    string ApiToken,
    IReadOnlyList<SyncAgentDeviceCredential> DeviceCredentials,
    int? SiteId = null,
    // Optional service bearer; bundles stored without this field
    // deserialize with it set to null.
    string? ServiceApiToken = null
);

/// <summary>
/// Password is stored in plaintext inside the JSON before protection.
/// </summary>
public record SyncAgentDeviceCredential(int DeviceId, string Username, string Password);
