/*
 * Immutable positional records carry requests and results for a DNS lookup, a switch-side DNS
 * resolve, a proxy reachability test and a configuration save; request records give defaults so
 * callers can omit settings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Config;

public record DnsResult(
    int? State,
    string Hostname,
    string Status,
    string MsgType,
    string Msg);

public record SwitchDnsResolveRequest(string Hostname, double Timeout = 5.0);

public record SwitchDnsResolveResult(
    bool? Ok,
    string Hostname,
    IReadOnlyList<string>? Ips,
    string PrimaryIp,
    string Source,
    string DeviceIp,
    bool Unroutable = false,
    string? UnroutableReason = null,
    IReadOnlyList<string>? UnroutableIps = null);

/// <summary>
/// Every parameter has a default, so a request built with no arguments targets port 8080 with a 5.0
/// timeout.
/// </summary>
public record SwitchProxyTestRequest(
    string TargetUrl = "https://proxy-check.example",
    string ProxyHost = "",
    int ProxyPort = 8080,
    double Timeout = 5.0);

public record SwitchProxyTestResult(
    bool? Ok,
    string Target,
    int? StatusCode,
    string Proxy,
    string DeviceIp,
    string Message);

/// <summary>
/// The property: target puts JsonPropertyName on the generated properties, so JSON uses
/// saved_to_flash and detail; Detail keeps its JSON unparsed as a nullable JsonElement.
/// </summary>
public record SaveConfigResult(
    [property: JsonPropertyName("saved_to_flash")] bool? SavedToFlash,
    [property: JsonPropertyName("detail")] System.Text.Json.JsonElement? Detail,
    string SaveNote);
