using Microsoft.Win32;

namespace ZaltaTro.Core.Startup;

/// <summary>
/// <see cref="IRunKeyStore"/> over the current user's
/// <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Run</c> key.
/// </summary>
public sealed class RegistryRunKeyStore : IRunKeyStore
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public string? Get(string name)
    {
        // A missing key or a non-string value reads as null, which means off.
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        return key?.GetValue(name) as string;
    }

    public void Set(string name, string value)
    {
        // Opens the key, or creates it when absent.
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        key.SetValue(name, value, RegistryValueKind.String);
    }

    public void Remove(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // A missing key or value is not an error, so disabling twice is harmless.
        key?.DeleteValue(name, throwOnMissingValue: false);
    }
}
