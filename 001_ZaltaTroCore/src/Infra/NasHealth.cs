using ZaltaTro.Core.Sites;

namespace ZaltaTro.Core.Infra;

/// <summary>
/// Health evaluation of a <c>repertoire.nas</c> device — the NAS analogue of
/// <see cref="NodeHealth"/>: it does NOT trust <c>DeviceHealth.Health</c>
/// (<c>NasDataService</c> hardcodes it to a generic "reachable" on every device), it evaluates
/// the backend-native disk and volume states exactly as stored, never translated to an
/// approximate vocabulary.
/// </summary>
public static class NasHealth
{
    private const string Good = "good";
    private const string Warning = "warning";
    private const string Error = "error";
    private const string Unknown = "unknown";
    private const string Testing = "testing";

    // repertoire.nas's pinned vocabulary for a volume's RaidStatus / Status.
    private const string VolumeNormal = "normal";
    private const string VolumeDegraded = "degraded";
    private const string VolumeCrashed = "crashed";
    private const string VolumeReadOnly = "read_only";

    private static readonly string[] NotMeasuredMarkers = ["placeholder", "stub"];

    /// <summary>
    /// <c>true</c> when <paramref name="pollSource"/> is live NAS telemetry. Same shape as
    /// <see cref="NodeHealth.IsMeasured"/>: case-insensitive, trailing-colon presence, using
    /// the shared marker vocabulary (``placeholder``, ``stub``).
    /// </summary>
    public static bool IsMeasured(string? pollSource)
    {
        // Null, empty or whitespace never counts as measured.
        if (string.IsNullOrWhiteSpace(pollSource))
            return false;

        var raw = pollSource.Trim();
        foreach (var marker in NotMeasuredMarkers)
        {
            // The marker must be the whole value or be followed by a colon: "stub" and
            // "Placeholder:demo" are unmeasured, while "stubby" counts as measured.
            if (string.Equals(raw, marker, StringComparison.OrdinalIgnoreCase) ||
                raw.StartsWith(marker + ":", StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>
    /// One disk's health, from its backend-native states exactly as polled: error in either
    /// of <c>Status</c>/<c>SmartStatus</c> → Danger; warning in either → Warning; a SMART
    /// test in progress → Neutral; a genuine healthy reading → Success; anything else →
    /// Neutral ("unreported") — never <see cref="SiteHealthPillTone.Warning"/>: an
    /// unrecognised string is missing data, not a confirmed fault. Reads
    /// the raw <see cref="NasDisk"/> fields directly — <c>NasDataService</c> hardcodes
    /// <c>DeviceHealth.Health</c> to <c>"reachable"</c> on every device (no real wire key
    /// surfaced it), so a rollup keyed off that label would be a vacuous Success with no
    /// measurement. Error and warning are checked before the testing state, so a testing
    /// disk only reads as Neutral when nothing worse is reported — a caution, not a fault.
    /// </summary>
    public static NasSignal EvaluateDisk(NasDisk disk)
    {
        ArgumentNullException.ThrowIfNull(disk);

        // Falls back to the slot number, then to a plain "disk", so every reason still has a
        // prefix.
        var label = disk.Name ?? (disk.Slot is { } s ? $"slot {s}" : "disk");
        var status = Normalise(disk.Status);
        var smart = Normalise(disk.SmartStatus);

        // Error is checked before warning, so a disk with status warning and smart error reads
        // Danger, and the reason names whichever field holds the error, status first.
        if (status == Error || smart == Error)
        {
            var which = status == Error ? "status" : "smart_status";
            return new NasSignal(SiteHealthPillTone.Danger, $"{label}: {which} reports error");
        }
        if (status == Warning || smart == Warning)
        {
            var which = status == Warning ? "status" : "smart_status";
            return new NasSignal(SiteHealthPillTone.Warning, $"{label}: {which} reports warning");
        }
        if (smart == Testing)
            return new NasSignal(SiteHealthPillTone.Neutral, $"{label}: SMART test in progress");
        // A missing SmartStatus does not block Success, but a present, unrecognised one does and
        // falls through to Neutral.
        if (status == Good && (smart == Good || disk.SmartStatus is null))
            return new NasSignal(SiteHealthPillTone.Success, $"{label}: good");

        // Status is shown in preference to SmartStatus, and the raw untrimmed text is shown rather
        // than the normalised value.
        var reported = disk.Status ?? disk.SmartStatus ?? "(absent)";
        return new NasSignal(SiteHealthPillTone.Neutral,
            $"{label}: status not recognised ({reported})");
    }

    /// <summary>
    /// One volume's health, from its backend-native states: crashed in either
    /// <c>RaidStatus</c>/<c>Status</c> → Danger; degraded in either → Warning (surfacing
    /// <c>RebuildProgressPct</c> when present); read_only → Warning; normal →
    /// Success; anything else → Neutral ("unreported") — never Warning.
    /// See <see cref="EvaluateDisk"/> for why this reads the raw state, not
    /// <c>DeviceHealth.Health</c>.
    /// </summary>
    public static NasSignal EvaluateVolume(NasVolume volume)
    {
        ArgumentNullException.ThrowIfNull(volume);

        var raid = Normalise(volume.RaidStatus);
        var status = Normalise(volume.Status);

        // The order is crashed, degraded, read-only, normal, so one field reading crashed
        // outweighs the other reading normal.
        if (raid == VolumeCrashed || status == VolumeCrashed)
            return new NasSignal(SiteHealthPillTone.Danger, $"{volume.Name}: volume crashed");
        if (raid == VolumeDegraded || status == VolumeDegraded)
        {
            // "0.#" keeps at most one decimal, so 42.35 shows as "rebuilding 42.4%" and 50 as
            // "rebuilding 50%".
            var rebuild = volume.RebuildProgressPct is { } pct ? $" (rebuilding {pct:0.#}%)" : string.Empty;
            return new NasSignal(SiteHealthPillTone.Warning, $"{volume.Name}: RAID degraded{rebuild}");
        }
        if (raid == VolumeReadOnly || status == VolumeReadOnly)
            return new NasSignal(SiteHealthPillTone.Warning, $"{volume.Name}: volume is read-only");
        if (raid == VolumeNormal || status == VolumeNormal)
            return new NasSignal(SiteHealthPillTone.Success, $"{volume.Name}: normal");

        var reported = volume.RaidStatus ?? volume.Status ?? "(absent)";
        return new NasSignal(SiteHealthPillTone.Neutral,
            $"{volume.Name}: status not recognised ({reported})");
    }

    /// <summary>
    /// Health of a NAS device — same shape as <see cref="NodeHealth.Evaluate(NodeRig, ZaltaTro.Core.Sites.SiteHealthMetric?)"/>:
    /// the worst verdict plus counts of every non-healthy component. Worst band wins,
    /// ties keep the earliest evaluated (disks first, then volumes, in the
    /// order the backend emitted them). An unmeasured device is <see cref="SiteHealthPillTone.Neutral"/>
    /// with the prefix the backend itself gave, never inferred from a payload alone.
    /// </summary>
    public static NasHealthRollup Evaluate(NasDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // A null collection is treated as empty, so the counts below never dereference null.
        var disks = device.Disks ?? Array.Empty<NasDisk>();
        var volumes = device.Volumes ?? Array.Empty<NasVolume>();

        if (!IsMeasured(device.PollSource))
        {
            // A null PollSource gets its own wording, so a backend that says nothing is not
            // reported as an explicit placeholder.
            var prefix = device.PollSource is null ? "no poll_source: this backend does not report whether it measured" : $"not measured ({device.PollSource})";
            return new NasHealthRollup(SiteHealthPillTone.Neutral,
                prefix, disks.Count, 0, 0, 0, 0, 0, 0, Measured: false);
        }

        var diskSignals = disks.Select(EvaluateDisk).ToArray();
        var volumeSignals = volumes.Select(EvaluateVolume).ToArray();
        // Counts Danger disks; it feeds DisksError below.
        var testing = diskSignals.Count(s => s.Tone == SiteHealthPillTone.Danger);
        var warningDisks = diskSignals.Count(s => s.Tone == SiteHealthPillTone.Warning);
        // EvaluateDisk labels a testing disk "<label>: SMART test in progress" (Neutral);
        // count those separately rather than burying them in the generic Neutral bucket
        // below, which only ever meant "genuinely unrecognised".
        var diskTesting = diskSignals.Count(s => s.Reason.Contains("SMART test", StringComparison.Ordinal));
        // A SMART-testing disk is Neutral too, so it is subtracted here to leave only unrecognised
        // disks in this count.
        var unknown = diskSignals.Count(s => s.Tone == SiteHealthPillTone.Neutral) - diskTesting;
        // These two counts match on the reason text EvaluateVolume builds ("RAID degraded",
        // "volume crashed"), so changing that wording changes these counts.
        var degraded = volumeSignals.Count(s => s.Reason.Contains(VolumeDegraded, StringComparison.Ordinal));
        var crashed = volumeSignals.Count(s => s.Reason.Contains(VolumeCrashed, StringComparison.Ordinal));

        var all = diskSignals.Concat(volumeSignals).ToArray();
        // With nothing measured there is no signal to rank, and First() would throw on an empty
        // array.
        if (all.Length == 0)
        {
            return new NasHealthRollup(SiteHealthPillTone.Neutral,
                "measured, but the poll returned no disks or volumes",
                DisksTotal: 0, DisksError: 0, DisksWarning: 0, DisksTesting: 0, DisksUnknown: 0,
                VolumesDegraded: 0, VolumesCrashed: 0, Measured: true);
        }

        // OrderByDescending is a stable sort, so among signals of equal rank the first in the
        // concatenated array wins; disks come before volumes, each in backend order.
        var worst = all.OrderByDescending(s => Rank(s.Tone)).First();
        return new NasHealthRollup(worst.Tone, worst.Reason,
            DisksTotal: disks.Count,
            DisksError: testing,
            DisksWarning: warningDisks,
            DisksTesting: diskTesting,
            DisksUnknown: Math.Max(0, unknown),
            VolumesDegraded: degraded,
            VolumesCrashed: crashed,
            Measured: true);
    }

    /// <summary>
    /// Runway from the data <c>repertoire.nas</c> already emits (<c>volume.FreeBytes</c>,
    /// <c>volume.UsedBytes</c>) plus a <paramref name="gbPerDay"/> the host computed
    /// <b>outside</b> this method. No free space reported, or no growth rate → the estimate
    /// stays null ("no honest estimate", never a fabricated number); a non-positive
    /// <paramref name="gbPerDay"/> is treated the same way.
    /// </summary>
    public static NasRunway EvaluateRunway(NasVolume volume, double? gbPerDay)
    {
        ArgumentNullException.ThrowIfNull(volume);

        var freeGb = ToGb(volume.FreeBytes);
        var usedGb = ToGb(volume.UsedBytes);

        // A missing free size, a missing rate, or a rate of zero or below leaves DaysRemaining
        // null and avoids dividing by zero.
        if (freeGb is not { } free || gbPerDay is not { } rate || rate <= 0)
            return new NasRunway(freeGb, usedGb, gbPerDay, null);

        // Days remaining equals free GB divided by GB per day. For example, 500 GB free at 25
        // GB/day gives 20 days.
        return new NasRunway(freeGb, usedGb, rate, free / rate);
    }

    /// <summary>
    /// Divides by 1024 three times, so 1,073,741,824 bytes gives 1.0. Null stays null.
    /// </summary>
    private static double? ToGb(double? bytes) =>
        bytes is { } b ? b / 1024d / 1024d / 1024d : null;

    /// <summary>
    /// Whitespace-only becomes null, and other values are trimmed and lowercased so " Good "
    /// matches "good".
    /// </summary>
    private static string? Normalise(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? null : raw.Trim().ToLowerInvariant();

    /// <summary>
    /// Success ranks lowest at 0, so any Neutral, Warning or Danger signal outranks it when
    /// choosing the worst.
    /// </summary>
    private static int Rank(SiteHealthPillTone tone) => tone switch
    {
        SiteHealthPillTone.Danger => 3,
        SiteHealthPillTone.Warning => 2,
        SiteHealthPillTone.Neutral => 1,
        _ => 0,
    };
}

/// <summary>
/// Worst-band health plus counts of every degraded disk/volume.
/// When <see cref="Measured"/> is false, <paramref name="Worst"/> is
/// <see cref="SiteHealthPillTone.Neutral"/> with the backend's own
/// <c>not measured (&lt;poll_source&gt;)</c> prefix — every count except
/// <see cref="DisksTotal"/> reads 0 and must be ignored until the device is measured.
/// </summary>
public record NasHealthRollup(
    SiteHealthPillTone Worst,
    string Reason,
    int DisksTotal,
    int DisksError,
    int DisksWarning,
    int DisksTesting,
    int DisksUnknown,
    int VolumesDegraded,
    int VolumesCrashed,
    bool Measured);

/// <summary>
/// A volume's free/used space in GB plus the days-until-full estimate:
/// free/(GB-per-day) only when both exist — never invented. A null
/// <see cref="DaysRemaining"/> means "no honest estimate".
/// </summary>
public record NasRunway(double? FreeGb, double? UsedGb, double? GbPerDay, double? DaysRemaining);
