namespace ZaltaTro.Core.Admin;

/// <summary>
/// One row in the audit log.
/// </summary>
/// <remarks>
/// The `FriendlyAction` and `CreatedAtDisplay` properties surface the
/// dot-notation `Action` string mapped to a human label and the
/// `CreatedAt` timestamp reformatted for display.
/// </remarks>
public record AuditLogEntry(
    int Id,
    string UserEmail,
    string? UserRole,
    string? Action,
    string? Resource,
    int? ResourceId,
    string? Detail,
    string? IpAddress,
    string? CreatedAt,
    int? DeviceId)
{
    /// <summary>
    /// Convert the dot-notation Action (e.g. `device.commission`) into
    /// a short human label.
    /// </summary>
    public string FriendlyAction => AuditActionNames.ToFriendly(Action);

    /// <summary>
    /// Reformat the server's timestamp into a short local readable
    /// form (`2026-07-01 14:23:00`); the raw value, or an empty
    /// string, when it cannot be parsed.
    /// </summary>
    public string CreatedAtDisplay =>
        DateTimeOffset.TryParse(CreatedAt, out var parsed)
            ? parsed.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss")
            : (CreatedAt ?? "");
}
