namespace ZaltaTro.Core.Surveillance;

/// <summary>Create-body for a sticky note: body and category.</summary>
public record StickyNoteCreate(string Body, string Category);
