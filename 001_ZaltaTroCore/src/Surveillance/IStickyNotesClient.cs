namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// A remote sticky-note client.
/// </summary>
public interface IStickyNotesClient
{
    /// <summary>
    /// Lists every note on the device across the team.
    /// </summary>
    Task<IReadOnlyList<StickyNote>> GetNotesAsync(int deviceId);

    /// <summary>
    /// Returns the note as stored by the service; throws StickyNoteException on a non-success
    /// status or a response that is not JSON.
    /// </summary>
    Task<StickyNote> CreateNoteAsync(int deviceId, StickyNoteCreate request);

    /// <summary>
    /// Edits a note in place — including changing <see cref="StickyNote.Category"/>.
    /// </summary>
    Task<StickyNote> UpdateNoteAsync(int deviceId, int noteId, StickyNoteUpdate request);

    /// <summary>
    /// Completes without a value; any non-success status throws StickyNoteException.
    /// </summary>
    Task DeleteNoteAsync(int deviceId, int noteId);
}
