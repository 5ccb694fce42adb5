namespace ZaltaTro.Core.Shortcuts;

/// <summary>
/// Pure, immutable operations on a <see cref="KeyboardShortcutSet"/>. Every operation returns a
/// new set instead of mutating the input, so callers can rely on the original remaining
/// untouched.
/// </summary>
public static class KeyboardShortcutOperations
{
    /// <summary>
    /// Assigns <paramref name="key"/>+<paramref name="modifiers"/> to <paramref name="command"/>.
    /// Collision rule (newest wins):
    /// - Any existing binding on this exact chord is dropped first, REGARDLESS of which command
    ///   it belongs to — so this chord ends up pointing at <paramref name="command"/> only, even
    ///   if it used to point at a different command.
    /// - Any OTHER existing binding for <paramref name="command"/> (a different chord) is also
    ///   dropped — so each command ends up with at most the one chord just assigned to it.
    /// <paramref name="set"/> is not modified.
    /// </summary>
    /// <param name="set">The current bindings.</param>
    /// <param name="key">Normalized key value to bind.</param>
    /// <param name="modifiers">Modifier flags to bind.</param>
    /// <param name="command">The command to assign the chord to.</param>
    /// <returns>A new set with the chord assigned to <paramref name="command"/>.</returns>
    public static KeyboardShortcutSet Assign(KeyboardShortcutSet set, int key, int modifiers, ShortcutCommand command)
    {
        ArgumentNullException.ThrowIfNull(set);

        // Both filters run before the add, so a stale binding on the same chord or for the same
        // command can never shadow the new one.
        var withoutCommand = set.Bindings
            .Where(b => b.Command != command)
            .Where(b => b.Key != key || b.Modifiers != modifiers)
            .ToList();
        // Appending last keeps survivors in their stored order; the new binding is the only one
        // for this chord, so its position does not change Lookup.
        withoutCommand.Add(new KeyboardShortcutBinding(key, modifiers, command));
        return new KeyboardShortcutSet(withoutCommand);
    }

    /// <summary>
    /// Removes every binding for <paramref name="command"/>. <paramref name="set"/> is not
    /// modified.
    /// </summary>
    /// <param name="set">The current bindings.</param>
    /// <param name="command">The command whose bindings to remove.</param>
    /// <returns>A new set without any binding for <paramref name="command"/>.</returns>
    public static KeyboardShortcutSet Unassign(KeyboardShortcutSet set, ShortcutCommand command)
    {
        ArgumentNullException.ThrowIfNull(set);
        // Removing a command that has no binding still returns a new set equal in content to the
        // input.
        return new KeyboardShortcutSet(set.Bindings.Where(b => b.Command != command).ToList());
    }

    /// <summary>
    /// The command a key+modifiers chord is bound to, or null when no binding matches it.
    /// </summary>
    /// <param name="set">The current bindings.</param>
    /// <param name="key">Normalized key value.</param>
    /// <param name="modifiers">Modifier flags.</param>
    /// <returns>The matching bound command, or null.</returns>
    public static ShortcutCommand? Lookup(KeyboardShortcutSet set, int key, int modifiers)
    {
        ArgumentNullException.ThrowIfNull(set);
        // The first match in stored order wins. Sets built through Assign hold one binding per
        // chord, but a loaded file may hold duplicates.
        foreach (var b in set.Bindings)
        {
            if (b.Key == key && b.Modifiers == modifiers)
            {
                return b.Command;
            }
        }

        return null;
    }

    /// <summary>
    /// The (first) binding configured for <paramref name="command"/>, or null when the command
    /// has no binding configured.
    /// </summary>
    /// <param name="set">The current bindings.</param>
    /// <param name="command">The command to look up.</param>
    /// <returns>The command's binding, or null.</returns>
    public static KeyboardShortcutBinding? Find(KeyboardShortcutSet set, ShortcutCommand command)
    {
        ArgumentNullException.ThrowIfNull(set);
        // Only the first binding is returned; Assign leaves at most one per command, though a
        // loaded file may hold more.
        return set.Bindings.FirstOrDefault(b => b.Command == command);
    }
}
