namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Normalizes the optional free-text note attached to an export job (a clip label the
/// operator types before enqueueing).
/// </summary>
public static class ExportAnnotation
{
    /// <summary>
    /// Upper bound (characters) on a stored annotation — it is a display label, not a
    /// free-form document.
    /// </summary>
    public const int MaxLength = 200;

    /// <summary>
    /// Returns the storable form of <paramref name="raw"/>, or null when there is nothing to store.
    /// Collapses CR/LF/TAB to single spaces so the note stays on one line, trims surrounding
    /// whitespace, and caps the length. Whitespace-only input yields null.
    /// </summary>
    public static string? Normalize(string? raw)
    {
        // Null, empty and whitespace-only notes are all stored as null.
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // "\r\n" is replaced first, so a Windows line break becomes one space rather than two.
        var collapsed = raw
            .Replace("\r\n", " ")
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Replace('\t', ' ')
            .Trim();

        if (collapsed.Length == 0) return null;
        // Truncation happens after trimming, so the cut may leave a trailing space. Example: a
        // 250-character note keeps its first 200 characters.
        return collapsed.Length <= MaxLength ? collapsed : collapsed[..MaxLength];
    }
}
