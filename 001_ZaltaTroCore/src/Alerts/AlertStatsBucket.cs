namespace ZaltaTro.Core.Alerts;

/// <summary>
/// Per-time-bucket alert counts by severity.
/// BucketStartUtc anchors the start of the bucket.
/// </summary>
public record AlertStatsBucket(
    System.DateTimeOffset BucketStartUtc,
    int Total,
    int Critical,
    int High,
    int Warning,
    int Other);
