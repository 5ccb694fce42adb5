namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// One operational note ("Sticky") attached to a device-tree node:
/// body, category and pinned flag. Anchored to a device by <c>DeviceId</c>.
/// </summary>
/// <param name="Id">Server sticky id.</param>
/// <param name="DeviceId">The anchored device.</param>
/// <param name="AuthorUserId">Author's user id.</param>
/// <param name="AuthorEmail">Author's email.</param>
/// <param name="Body">The note text.</param>
/// <param name="Category">Free-text category label.</param>
/// <param name="Pinned">Whether the note is pinned.</param>
/// <param name="CreatedAt">Creation timestamp.</param>
/// <param name="UpdatedAt">Last-edit timestamp.</param>
public record StickyNote(
    int Id,
    int DeviceId,
    int? AuthorUserId,
    string? AuthorEmail,
    string Body,
    string Category,
    bool Pinned,
    string CreatedAt,
    string UpdatedAt);

/// <summary>Create-body for a sticky note: body and category.</summary>
public record StickyNoteCreate(string Body, string Category);
