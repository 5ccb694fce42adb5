namespace ZaltaTro.Core.Fleet;

/// <summary>Normalization for <c>GET /fleet/mac-lookup?mac=</c>.</summary>
public static class MacLookupQuery
{
    /// <summary>Trim whitespace; empty/whitespace input yields null.</summary>
    public static string? Normalize(string? mac)
        => string.IsNullOrWhiteSpace(mac) ? null : mac.Trim();
}
