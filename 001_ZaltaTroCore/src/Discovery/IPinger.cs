/*
 * Declares a single check of one IP string that returns only a bool.
 */
namespace ZaltaTro.Core.Discovery;

public interface IPinger
{
    Task<bool> PingAsync(string ip);
}
