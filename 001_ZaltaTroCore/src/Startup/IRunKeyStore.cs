/*
 * String values keyed by name with get, set and remove; Get may return null.
 */
namespace ZaltaTro.Core.Startup;

public interface IRunKeyStore
{
    string? Get(string name);
    void Set(string name, string value);
    void Remove(string name);
}
