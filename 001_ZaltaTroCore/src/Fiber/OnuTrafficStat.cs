/*
 * Immutable per-ONU traffic counters; each count is nullable, with raw string counters kept
 * alongside.
 */
namespace ZaltaTro.Core.Fiber;

public record OnuTrafficStat(
    string PonPort,
    int OnuId,
    long? RxBytes,
    long? RxPackets,
    long? TxBytes,
    long? TxPackets,
    IReadOnlyDictionary<string, string> RawCounters);
