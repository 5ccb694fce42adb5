/*
 * Reports whether any command-line argument begins, ignoring case, with one of four Velopack hook
 * flags treated as non-launching.
 */
namespace ZaltaTro.Core.Updates;

public static class VelopackLaunchClassifier
{
    private static readonly string[] NonLaunchingHookArgs =
    {
        "--veloapp-install",
        "--veloapp-update",
        "--veloapp-obsolete",
        "--veloapp-uninstall"
    };

    public static bool IsNonLaunchingHookInvocation(IReadOnlyList<string> args)
    {
        // A null list, and null entries inside it, are skipped rather than throwing.
        if (args is null) return false;

        foreach (var arg in args)
        {
            if (arg is null) continue;
            foreach (var hook in NonLaunchingHookArgs)
            {
                // Prefix matching also accepts flags with text appended after the hook name.
                if (arg.StartsWith(hook, StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }
}
