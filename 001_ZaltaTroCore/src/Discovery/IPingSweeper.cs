/*
 * Declares a CIDR sweep that returns no results, defaulting to 254 concurrent.
 */
namespace ZaltaTro.Core.Discovery;

public interface IPingSweeper
{
    Task SweepAsync(string cidr, int maxConcurrent = 254, CancellationToken cancellationToken = default);
}
