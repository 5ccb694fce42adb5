/*
 * Describes one network interface as text fields plus a list of IP addresses.
 */
namespace ZaltaTro.Core.Diagnostics;

public record NicSnapshot(
    string Name,
    string Description,
    string Type,
    string Status,
    string MacAddress,
    string Speed,
    IReadOnlyList<string> IpAddresses);
