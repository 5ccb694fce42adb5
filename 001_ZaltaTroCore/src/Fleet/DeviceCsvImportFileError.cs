namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Why <see cref="DeviceCsvImportParser.Parse"/> rejected the file before any per-row work.
/// Zero = no file-level problem.
/// </summary>
public enum DeviceCsvImportFileError
{
    /// <summary>
    /// Zero value, so a default-initialized result means no file-level problem.
    /// </summary>
    None,
    /// <summary>
    /// The file held no usable content.
    /// </summary>
    Empty,
    /// <summary>No recognizable MAC-like header at all.</summary>
    MissingMacColumn,
    /// <summary>More data rows than the row cap, counted before any value parsing/validation/per-row
    /// API call so an oversized file is rejected up front rather than validated.</summary>
    TooManyRows,
}
