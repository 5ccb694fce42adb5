namespace ZaltaTro.Core.Adoption;

/// <summary>Pure trust/duplicate classification for a detected ZTP device --
/// no I/O, no HTTP, no clock.</summary>
public static class TrustSignalEvaluator
{
    /// <summary>Classifies a detected device from two signals the caller has
    /// already extracted: whether its MAC looks like a plausible OUI, and
    /// whether a prior claim for a different device already holds the same
    /// S/N.</summary>
    public static TrustSignalVerdict Evaluate(bool macIsPlausibleOui, bool hasCollidingCandidate)
    {
        // A colliding S/N is checked first -- it is the more specific signal.
        if (hasCollidingCandidate)
        {
            // Both signals present still yields Conflict; ReasonFor reports the S/N collision in
            // that case, matching this order.
            return TrustSignalVerdict.Conflict;
        }

        if (!macIsPlausibleOui)
        {
            return TrustSignalVerdict.Conflict;
        }

        return TrustSignalVerdict.Trusted;
    }

    /// <summary>Maps a <see cref="TrustSignalVerdict.Conflict"/> to which gate
    /// tripped -- <see cref="TrustConflictReason.DuplicateSnCandidate"/> (the S/N
    /// already points at a different device's claim) or
    /// <see cref="TrustConflictReason.MacOuiMismatch"/> (the MAC is not a
    /// plausible OUI). Throws if neither signal is present.</summary>
    public static TrustConflictReason ReasonFor(bool macIsPlausibleOui, bool hasCollidingCandidate)
    {
        // Must keep the same check order as Evaluate so a Conflict verdict always maps to the gate
        // that produced it.
        if (hasCollidingCandidate)
        {
            return TrustConflictReason.DuplicateSnCandidate;
        }
        if (!macIsPlausibleOui)
        {
            return TrustConflictReason.MacOuiMismatch;
        }
        // Reached only when Evaluate would have returned Trusted.
        throw new InvalidOperationException("ReasonFor called with no conflict signal present -- check Evaluate's verdict first.");
    }
}
