/*
 * Immutable snapshot of sessions, port counts, optional CPU and memory percentages, and online
 * state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace ZaltaTro.Core.Infra;

public record KvmStatus(
    int KvmId,
    int ActiveSessions,
    int ConnectedPorts,
    int TotalPorts,
    double? CpuPercent,
    double? MemPercent,
    bool IsOnline);
