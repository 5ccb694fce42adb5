using System.Text.Json;

namespace ZaltaTro.Core.Config;

/// <summary>Link-aggregation view: raw configured groups.</summary>
public record LagResult(IReadOnlyList<JsonElement> Groups);
