/*
 * Immutable site record holding identity, optional status metadata and device health counts, which
 * default to zero.
 */
namespace ZaltaTro.Core.Sites;

public record Site(
    int Id,
    string Name,
    string? Location,
    string? Status = null,
    bool Online = false,
    DateTime? UpdatedAt = null,
    string? TemplateId = null,
    bool? IsSynced = null,
    int DeviceCount = 0,
    int OnlineCount = 0,
    int OnlinePct = 0);
