namespace ZaltaTro.Core.Surveillance;

/// <summary>NTP enabled flag, the configured server and sync interval.</summary>
public record NvrNtp(bool? NtpEnabled, string? NtpServer, int? SyncInterval);

/// <summary>
/// One physical disk's usage. <see cref="UsedPercent"/> is 0 when the total
/// size is not positive.
/// </summary>
public record NvrDisk(string? Name, double TotalGb, double UsedGb, string? Status)
{
    /// <summary>
    /// FreeGb is not clamped: if UsedGb exceeds TotalGb it goes negative, e.g. 500 total and 520
    /// used gives -20.
    /// </summary>
    public double FreeGb       => TotalGb - UsedGb;
    /// <summary>
    /// The guard also keeps a zero or negative total from dividing, so 0 is returned instead of
    /// infinity or NaN; 250 of 1000 GB gives 25.
    /// </summary>
    public double UsedPercent  => TotalGb > 0 ? (UsedGb / TotalGb) * 100.0 : 0;
}

/// <summary>
/// Disks keeps the order it was given in, and an empty list is allowed.
/// </summary>
public record NvrStorage(IReadOnlyList<NvrDisk> Disks);

/// <summary>
/// Subset of the recorder's capabilities. Each flag is nullable, so a
/// <c>null</c> means "unknown", not "false".
/// </summary>
public record NvrCapabilities(
    bool? Snapshot,
    bool? CloudUpgrade,
    bool? Redundancy,
    bool? AutoH265,
    bool? AutoAddDevice,
    bool? ShieldLinkage,
    int?  DiskCount,
    int?  AudioChannels);

/// <summary>
/// Camera image-tuning subset. Every field is nullable because a value may
/// not be reported.
/// </summary>
public record NvrImageSettings(
    int?  Brightness,
    int?  Contrast,
    int?  Saturation,
    int?  Sharpness,
    bool? Mirror,
    bool? Flip,
    bool? WdrEnabled,
    int?  WdrLevel);
