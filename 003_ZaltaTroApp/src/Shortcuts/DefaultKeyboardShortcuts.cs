/*
 * Builds the default keyboard shortcut set from a fixed list of six bindings, each pairing two
 * numbers, whose second value is always 3, with one shortcut command.
 */
namespace ZaltaTro.App.Shortcuts;

using System.Collections.Generic;
using ZaltaTro.Core.Shortcuts;

public static class DefaultKeyboardShortcuts
{
    public static KeyboardShortcutSet Create()
    {
        // Each call builds a new list and a new set instead of returning a shared instance.
        return new KeyboardShortcutSet(new List<KeyboardShortcutBinding>
        {
            new KeyboardShortcutBinding(35, 3, ShortcutCommand.NavigateDashboard),
            new KeyboardShortcutBinding(36, 3, ShortcutCommand.NavigateCameraWall),
            new KeyboardShortcutBinding(37, 3, ShortcutCommand.NavigateNvr),
            new KeyboardShortcutBinding(38, 3, ShortcutCommand.NavigateAlertInbox),
            new KeyboardShortcutBinding(47, 3, ShortcutCommand.OpenDiscoveryWindow),
            new KeyboardShortcutBinding(55, 3, ShortcutCommand.CameraWallCycleSplitMode)
        });
    }
}
