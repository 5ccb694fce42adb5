namespace ZaltaTro.Core.Fleet;

/// <summary>
/// What one poll should try for a device, described without touching IO: the
/// driver candidates in order, whether a credential is needed and its defaults,
/// and whether the candidate set is speculative.
/// </summary>
public sealed record LocalPollPlan(
    IReadOnlyList<string> DriverKeys,
    bool RequiresCredential,
    string DefaultUsername,
    string DefaultPassword,
    bool IsSpeculative);
