/*
 * Single Lock call reporting its outcome as a bool.
 */
namespace ZaltaTro.Core.Startup;

public interface IWorkstationLocker
{
    /// <summary>Call <c>LockWorkStation</c>.</summary>
    bool Lock();
}
