namespace ZaltaTro.Core.Adoption;

/// <summary>
/// Why an auto-adopt candidate was flagged instead of trusted.
/// </summary>
public enum TrustConflictReason
{
    /// <summary>Advertised MAC OUI does not match site MAC prefix.</summary>
    MacOuiMismatch,

    /// <summary>SN already exists on another device for the same owner.</summary>
    DuplicateSnCandidate,
}

/// <summary>
/// The outcome of checking an auto-adopt candidate's trust signals.
/// </summary>
public enum TrustSignalVerdict
{
    Trusted,
    Conflict,
}

/// <summary>
/// File-backed queue of conflicts awaiting a decision; writes report failure through error.
/// </summary>
public interface IAutoAdoptTrustConflictStore
{
    string FilePath { get; }

    bool TryAdd(TrustConflictRecord record, out string? error);

    IReadOnlyList<TrustConflictRecord> ReadPending();

    bool TryRemove(Guid id, out string? error);
}
