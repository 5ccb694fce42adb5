namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// One batch IP assignment: a row to change and its target values.
/// </summary>
public sealed record BatchIpRow(string DeviceId, string Name, string Mac, string CurrentIp,
    bool Selected, string NewIp, string Submask, string Gateway);
