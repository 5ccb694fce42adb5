namespace ZaltaTro.Core.Fleet;

public static class SidebarItemGates
{
    /// <summary>
    /// Only an explicit false blocks an item; a gate with no entry for it allows it. With no gates
    /// at all, every item is allowed.
    /// </summary>
    public static bool IsAllowedByAllGates<T>(T item, IReadOnlyList<IReadOnlyDictionary<T, bool>> gates) where T : notnull
    {
        foreach (var gate in gates)
        {
            if (gate.TryGetValue(item, out var allowed) && !allowed)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// How many of the members pass EVERY gate. Gates compose, so a member must pass
    /// each one -- the same rule the sidebar uses. A gate that does not mention a
    /// member lets it through.
    /// </summary>
    public static int CountAllowed<T>(IEnumerable<T> members, IReadOnlyList<IReadOnlyDictionary<T, bool>> gates) where T : notnull
    {
        // Duplicate members are each counted, since no deduplication happens here.
        var count = 0;
        foreach (var member in members)
        {
            if (IsAllowedByAllGates(member, gates))
            {
                count++;
            }
        }

        return count;
    }
}
