namespace ZaltaTro.App;

/// <summary>
/// Maps a search result type to the top-level tab it should focus.
/// Pure (no UI types). Types without a matching tab resolve to <c>null</c>.
/// </summary>
public static class GlobalSearchRouting
{
    public const string DeviceListTabItemName = "DeviceListTabItem";
    public const string AlertInboxTabItemName = "AlertInboxTabItem";
    public const string AuditLogTabItemName = "AuditLogTabItem";
    public const string HelpCentreTabItemName = "HelpCentreTabItem";

    /// <summary>
    /// A null type gives null through the null-conditional operator. Trimming and lower-casing make
    /// " Devices " reach the device list. Only device and alert accept a plural, so "audits" or
    /// "knowledges" resolve to null.
    /// </summary>
    public static string? ResolveTargetTabItemName(string type) =>
        type?.Trim().ToLowerInvariant() switch
        {
            "device" or "devices" => DeviceListTabItemName,
            "alert" or "alerts" => AlertInboxTabItemName,
            "audit" => AuditLogTabItemName,
            "knowledge" => HelpCentreTabItemName,
            _ => null,
        };

    /// <summary>
    /// True for the help-centre article group ("knowledge"), compared
    /// case-insensitively after trimming.
    /// </summary>
    public static bool IsKnowledgeResult(string type) =>
        string.Equals(type?.Trim(), "knowledge", StringComparison.OrdinalIgnoreCase);
}
