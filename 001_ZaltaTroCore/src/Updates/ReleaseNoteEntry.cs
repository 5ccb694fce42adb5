namespace ZaltaTro.Core.Updates;

/// <summary>
/// One pending release's notes, as read from the update manifest.
/// </summary>
public record ReleaseNoteEntry(
    string Version,
    string? Notes,
    IReadOnlyList<string> Tickets);
