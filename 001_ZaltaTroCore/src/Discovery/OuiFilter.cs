namespace ZaltaTro.Core.Discovery;

/// <summary>
/// Tells vendor hardware by the MAC's OUI prefix. Starts with the prefix the code itself knows
/// (00:4F:4E, the access points) and takes the server's list through <see cref="OuiPrefixSync"/>.
/// </summary>
public static class OuiFilter
{
    private static readonly string[] BuiltInPrefixes = { "004F4E" };

    private static volatile HashSet<string> _prefixes = new(BuiltInPrefixes, StringComparer.Ordinal);

    /// <summary>
    /// True when the MAC starts with a known prefix. Separators and case are ignored, so
    /// "00-4f-4e-12-34-56" and "004F4E123456" both match; a null or blank MAC never does.
    /// </summary>
    public static bool IsAldaTecDevice(string? mac)
    {
        var hex = Normalize(mac);
        if (hex.Length < 6)
        {
            return false;
        }
        var prefixes = _prefixes;
        // Prefixes may be longer than an OUI (MA-M / MA-S blocks), so every stored length is tried.
        return prefixes.Any(prefix => hex.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// Replaces the synced prefixes; the built-in ones always stay. Entries too short to be an
    /// OUI are dropped. Returns how many prefixes are now known.
    /// </summary>
    public static int SetPrefixes(IEnumerable<string> prefixes)
    {
        var next = new HashSet<string>(BuiltInPrefixes, StringComparer.Ordinal);
        foreach (var prefix in prefixes)
        {
            var hex = Normalize(prefix);
            if (hex.Length >= 6)
            {
                next.Add(hex);
            }
        }
        _prefixes = next;
        return next.Count;
    }

    private static string Normalize(string? value) =>
        value is null
            ? ""
            : new string(value.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());
}
