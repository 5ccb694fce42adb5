/*
 * Start takes exe path, arguments and exit callback, returning bool; Stop is separate.
 */
namespace ZaltaTro.Core.Recording;

public interface IProcessRunner
{
    bool Start(string exePath, string arguments, Action onExit);
    void Stop();
}
