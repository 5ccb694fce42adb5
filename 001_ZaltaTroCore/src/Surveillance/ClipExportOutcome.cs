/*
 * Six outcomes of a clip export; default value is Written.
 */
namespace ZaltaTro.Core.Surveillance;

public enum ClipExportOutcome
{
    Written,
    NoUrl,
    Truncated,
    Unverifiable,
    DestinationExists,
    Failed,
}
