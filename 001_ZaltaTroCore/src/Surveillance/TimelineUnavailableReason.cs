/*
 * Reason a timeline is unavailable; default value is None.
 */
namespace ZaltaTro.Core.Surveillance;

public enum TimelineUnavailableReason
{
    None,
    DurationUnknown,
}
