/*
 * CRUD for sticky notes scoped to a device; update and delete need both device id and note id.
 */
namespace ZaltaTro.Core.Surveillance;

public interface IStickyNotesClient
{
    Task<IReadOnlyList<StickyNote>> GetNotesAsync(int deviceId);
    Task<StickyNote> CreateNoteAsync(int deviceId, StickyNoteCreate request);
    Task<StickyNote> UpdateNoteAsync(int deviceId, int noteId, StickyNoteUpdate request);
    Task DeleteNoteAsync(int deviceId, int noteId);
}
