using System.Runtime.InteropServices;

namespace ZaltaTro.Core.Startup;

/// <summary>
/// <see cref="IWorkstationLocker"/> over user32's <c>LockWorkStation</c>.
/// </summary>
public sealed class Win32WorkstationLocker : IWorkstationLocker
{
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool LockWorkStation();

    /// <summary>False when the lock was refused or the platform has no workstation lock.</summary>
    public bool Lock() => OperatingSystem.IsWindows() && LockWorkStation();
}
