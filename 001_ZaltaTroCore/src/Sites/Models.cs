namespace ZaltaTro.Core.Sites;

/// <summary>
/// Site detail DTO, including the view-totals fields (DeviceCount / OnlineCount / OnlinePct)
/// and edit-hint fields (Measurable / UnmeasurableReason).
/// </summary>
public record SiteDetail(
    int Id,
    string Name,
    string Location,
    string Status,
    bool Online,
    string? TemplateId,
    int? TemplateVersion,
    bool? IsSynced,
    string? Address,
    string? City,
    string? Country,
    string? Timezone,
    string? ContactName,
    string? ContactPhone,
    string? ContactEmail,
    string? LastSeen,
    string CreatedAt,
    int DeviceCount = 0,
    int OnlineCount = 0,
    int OnlinePct = 0,
    bool Measurable = true,
    string? UnmeasurableReason = null);

/// <summary>
/// Request body for creating a site. Name is required; all other fields are optional.
/// </summary>
public record SiteCreate(
    string Name,
    string Description = "",
    string? TemplateId = null,
    string? Address = "",
    string? City = "",
    string? Country = "",
    string? Timezone = "Asia/Taipei",
    string? ContactName = "",
    string? ContactPhone = "",
    string? ContactEmail = "")
{
}
