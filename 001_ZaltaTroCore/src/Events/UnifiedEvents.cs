/*
 * Immutable records: an event that keeps both a nullable parsed timestamp and its raw text, and a
 * filter whose criteria all default to null.
 */
namespace ZaltaTro.Core.Events;

public record UnifiedEvent(
    string Source,
    int? DeviceId,
    string DeviceName,
    string DeviceIp,
    string EventType,
    string Detail,
    DateTime? TimestampUtc,
    string RawTimestamp);

public record UnifiedEventFilter(
    string? DeviceText = null,
    string? TypeText = null,
    DateTime? SinceUtc = null);
