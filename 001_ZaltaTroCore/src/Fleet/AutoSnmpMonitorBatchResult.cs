/*
 * Bundles integer counts of candidates by outcome with the list of updated auto-monitored device
 * records.
 */
namespace ZaltaTro.Core.Fleet;

public sealed record AutoSnmpMonitorBatchResult(
    int CandidatesConsidered,
    int NewlyActive,
    int StillVerifying,
    int NeedsCredential,
    int VerificationFailed,
    int NotResponding,
    int Excluded,
    IReadOnlyList<AutoMonitoredSnmpDevice> Updated);
