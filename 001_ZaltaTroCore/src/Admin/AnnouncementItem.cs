namespace ZaltaTro.Core.Admin;

/// <summary>An admin announcement as read off `GET /api/announcements` --
/// title, optional body, a severity, and a pinned flag.</summary>
public record AnnouncementItem(
    int Id,
    string Title,
    string? Body,
    string Severity,
    bool Pinned,
    string? CreatedAt
);
