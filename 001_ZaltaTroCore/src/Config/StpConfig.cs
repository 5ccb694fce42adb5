/*
 * Records for spanning-tree settings in JSON. Update records carry global or per-port changes, and
 * result records pair one global block with a list of port blocks. The result records use their
 * own key names, some capitalised, so they are not shaped like the updates.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Config;

public record StpGlobalUpdate(
    [property: JsonPropertyName("enable")]    bool? Enable = null,
    [property: JsonPropertyName("mode")]      string? Mode = null,
    [property: JsonPropertyName("pri")]       int? Pri = null,
    [property: JsonPropertyName("hello_time")] int? HelloTime = null,
    [property: JsonPropertyName("age")]        int? Age = null,
    [property: JsonPropertyName("fwd_delay")]  int? FwdDelay = null);

/// <summary>
/// Port carries JsonIgnore, so it picks the target port but never appears in the serialized body.
/// </summary>
public record StpPortUpdate(
    [property: JsonIgnore]                                  int Port,
    [property: JsonPropertyName("admin-edge")]              bool? AdminEdge = null,
    [property: JsonPropertyName("p2p-admin-link")]          int? P2pAdminLink = null);

public record StpPortResult(
    [property: JsonPropertyName("port")]           int? Port,
    [property: JsonPropertyName("admin-edge")]     bool? AdminEdge,
    [property: JsonPropertyName("p2p-admin-link")] int? P2pAdminLink);

/// <summary>
/// Unlike StpGlobalUpdate, most keys here are capitalised but mode is lowercase, so under
/// System.Text.Json's default case-sensitive matching the exact casing matters.
/// </summary>
public record StpGlobalResult(
    [property: JsonPropertyName("Enable")]    bool? Enable,
    [property: JsonPropertyName("mode")]      string? Mode,
    [property: JsonPropertyName("Pri")]       int? Pri,
    [property: JsonPropertyName("HelloTime")] int? HelloTime,
    [property: JsonPropertyName("Age")]       int? Age,
    [property: JsonPropertyName("FwdDelay")]  int? FwdDelay);

public record StpResult(
    [property: JsonPropertyName("global")] StpGlobalResult Global,
    [property: JsonPropertyName("ports")]  IReadOnlyList<StpPortResult> Ports);
