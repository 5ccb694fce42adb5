namespace ZaltaTro.Core.Automation;

/// <summary>One row of the global AI event feed, with its device folded in.</summary>
public record AiEvent(
    int Id,
    int? DeviceId,
    string DeviceName,
    string EventType,
    int? ZoneId,
    string Label,
    string Detail,
    string SnapshotPath,
    int Acknowledged,
    string CreatedAt);
