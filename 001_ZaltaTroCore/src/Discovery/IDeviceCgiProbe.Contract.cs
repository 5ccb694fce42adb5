/*
 * Declares a probe by IP with an optional MAC, returning a nullable ProbedDevice.
 */
namespace ZaltaTro.Core.Discovery;

public partial interface IDeviceCgiProbe
{
    Task<ProbedDevice?> ProbeAsync(string ip, string? mac);
}
