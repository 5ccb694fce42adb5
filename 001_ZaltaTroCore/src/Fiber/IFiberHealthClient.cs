/*
 * Contract for reading the fiber health entries as one list.
 */
namespace ZaltaTro.Core.Fiber;

public interface IFiberHealthClient
{
    Task<IReadOnlyList<FiberHealthEntry>> GetHealthAsync();
}
