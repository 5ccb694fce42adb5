namespace ZaltaTro.Core.Shortcuts;

/// <summary>
/// One configured keyboard shortcut: a normalized key plus its modifier flags, bound to a
/// <see cref="ShortcutCommand"/>.
/// </summary>
/// <param name="Key">Normalized key value.</param>
/// <param name="Modifiers">Modifier flags.</param>
/// <param name="Command">The command this chord triggers.</param>
public record KeyboardShortcutBinding(int Key, int Modifiers, ShortcutCommand Command);

/// <summary>
/// The user's configured keyboard shortcuts: a list of <see cref="KeyboardShortcutBinding"/>
/// records. <see cref="KeyboardShortcutOperations.Assign"/> enforces the collision rule (the
/// newest assignment wins, see that method).
/// </summary>
/// <param name="Bindings">The bindings, in stored order (first match wins on a chord).</param>
public record KeyboardShortcutSet(IReadOnlyList<KeyboardShortcutBinding> Bindings)
{
    /// <summary>An empty set: no shortcuts configured.</summary>
    public static KeyboardShortcutSet Empty { get; } = new(Array.Empty<KeyboardShortcutBinding>());
}
