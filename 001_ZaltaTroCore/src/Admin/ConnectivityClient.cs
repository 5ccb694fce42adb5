/*
 * Sends DNS, STUN and proxy test requests to the platform and maps each JSON reply into a result
 * record. Each of the three test methods builds a snake_case payload dictionary and passes it to
 * PostAsync. PostAsync throws ConnectivityException on a non-success status, using the body's
 * detail message or a "verb (status)" fallback, and otherwise returns the parsed root element.
 * Reply fields are read leniently through TryGetString and TryGetInt, and "ok" is true only when
 * it is the JSON literal true. Only the DNS test merges server routability fields with a local
 * DnsAnswerClassifier verdict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ZaltaTro.Core.Diagnostics;

namespace ZaltaTro.Core.Admin;

// Infrastructure connectivity client. Provides DNS / STUN / proxy
// test-only probes run by the platform.

/// <summary>
/// Thrown when a connectivity operation fails. Carries the server's error
/// detail and the HTTP status in <see cref="StatusCode"/>.
/// </summary>
public class ConnectivityException : Exception
{
    public ConnectivityException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>HTTP status the platform returned.</summary>
    public int StatusCode { get; }
}

/// <summary>
/// Client for the infrastructure connectivity endpoints:
/// <c>POST /api/settings/connectivity/test-dns</c>,
/// <c>POST /api/settings/connectivity/test-stun</c>,
/// <c>POST /api/settings/connectivity/test-proxy</c>.
/// </summary>
public class ConnectivityClient : IConnectivityClient
{
    private FenvoRixApiClient _api;

    public ConnectivityClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    /// <summary>
    /// The timeout is sent as a JSON number exactly as given, for example 5.0 by default.
    /// </summary>
    public async Task<DnsTestResult> TestDnsAsync(string hostname, double timeout = 5.0)
    {
        var payload = new Dictionary<string, object?>
        {
            ["hostname"] = hostname,
            ["timeout"] = timeout,
        };

        var data = await PostAsync(
            "/api/settings/connectivity/test-dns", payload, "Failed to test DNS");

        // Routability fields from the server win; when the server emits
        // none of them, the client-side classifier decides.
        var ips = new List<string>();
        if (data.TryGetProperty("ips", out var ipsEl) && ipsEl.ValueKind == JsonValueKind.Array)
        {
            // JSON null items in "ips" give null from GetString and are skipped, so the list holds
            // only strings.
            foreach (var ipItem in ipsEl.EnumerateArray())
            {
                var ip = ipItem.GetString();
                if (ip is not null)
                {
                    ips.Add(ip);
                }
            }
        }

        // Only the literal true counts. A string "true" or the number 1 leaves this false.
        var serverUnroutable = data.TryGetProperty("unroutable", out var unroutableEl) &&
            unroutableEl.ValueKind == JsonValueKind.True;
        var serverReason = TryGetString(data, "unroutable_reason");
        var serverUnroutableIps = new List<string>();
        if (data.TryGetProperty("unroutable_ips", out var unroutableIpsEl) &&
            unroutableIpsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var ipItem in unroutableIpsEl.EnumerateArray())
            {
                var ip = ipItem.GetString();
                if (ip is not null)
                {
                    serverUnroutableIps.Add(ip);
                }
            }
        }

        bool resolvedUnroutable;
        string? resolvedReason;
        IReadOnlyList<string> resolvedUnroutableIps;
        // The server's routability answer is taken whole once any one of its three fields is
        // present, and it is never merged with the classifier. For example, a reply with only
        // unroutable_reason "private" yields Unroutable false, that reason, and an empty IP list,
        // and the classifier is not called.
        if (serverUnroutable || serverReason is not null || serverUnroutableIps.Count > 0)
        {
            resolvedUnroutable = serverUnroutable;
            resolvedReason = serverReason;
            resolvedUnroutableIps = serverUnroutableIps;
        }
        else
        {
            // The classifier sees only the ips parsed above, which is an empty list when the reply
            // has no "ips" array.
            var verdict = DnsAnswerClassifier.Classify(ips);
            resolvedUnroutable = verdict.Unroutable;
            resolvedReason = verdict.Reason;
            resolvedUnroutableIps = verdict.UnroutableIps;
        }

        // Hostname falls back to the value the caller asked for when the reply omits it or sends a
        // non-string.
        return new DnsTestResult(
            Ok: data.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True,
            Hostname: TryGetString(data, "hostname") ?? hostname,
            Ips: ips,
            PrimaryIp: TryGetString(data, "primary_ip"),
            Error: TryGetString(data, "error"),
            Unroutable: resolvedUnroutable,
            UnroutableReason: resolvedReason,
            UnroutableIps: resolvedUnroutableIps);
    }

    /// <summary>
    /// An empty stun_server is sent as "" rather than being left out, so the payload always carries
    /// both keys.
    /// </summary>
    public async Task<StunTestResult> TestStunAsync(string stunServer = "", int stunPort = 19302)
    {
        var payload = new Dictionary<string, object?>
        {
            ["stun_server"] = stunServer,
            ["stun_port"] = stunPort,
        };

        var data = await PostAsync(
            "/api/settings/connectivity/test-stun", payload, "Failed to test STUN");

        // ExternalPort becomes 0 and the string fields become "" when missing. Error,
        // TraversalDifficulty and Recommendation stay null, so callers can tell an absent value
        // apart.
        return new StunTestResult(
            Ok: data.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True,
            NatType: TryGetString(data, "nat_type") ?? "",
            ExternalIp: TryGetString(data, "external_ip") ?? "",
            ExternalPort: TryGetInt(data, "external_port") ?? 0,
            StunServer: TryGetString(data, "stun_server") ?? "",
            Error: TryGetString(data, "error"),
            TraversalDifficulty: TryGetString(data, "traversal_difficulty"),
            Recommendation: TryGetString(data, "recommendation"));
    }

    /// <summary>
    /// Test-only probe of an outbound proxy through the platform.
    /// </summary>
    public async Task<ProxyTestResult> TestProxyAsync(ProxyTestRequest request)
    {
        // Credentials go into the JSON body exactly as given, and null values are serialized as
        // JSON null rather than being dropped.
        var payload = new Dictionary<string, object?>
        {
            ["host"] = request.Host,
            ["port"] = request.Port,
            ["username"] = request.Username,
            ["password"] = request.Password,
            ["scheme"] = request.Scheme,
        };

        var data = await PostAsync(
            "/api/settings/connectivity/test-proxy", payload, "Failed to test proxy");

        // StatusCode here is the "status_code" field of the reply, not the HTTP status of this
        // call. It is null when absent or not an integer.
        return new ProxyTestResult(
            Ok: data.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True,
            Proxy: TryGetString(data, "proxy"),
            Target: TryGetString(data, "target"),
            StatusCode: TryGetInt(data, "status_code"),
            Error: TryGetString(data, "error"));
    }

    private async Task<JsonElement> PostAsync(string path, Dictionary<string, object?> payload, string failureVerb)
    {
        // Default serializer options leave the dictionary keys exactly as written, which is why
        // the payloads spell them in snake_case.
        var body = JsonSerializer.Serialize(payload);
        var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        var content = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // For example, a 502 from the STUN test with no usable detail gives the message
            // "Failed to test STUN (502)".
            var fallback = $"{failureVerb} ({(int)response.StatusCode})";
            throw new ConnectivityException(
                (int)response.StatusCode,
                ExtractDetailMessage(content, fallback));
        }

        return JsonDocument.Parse(content).RootElement;
    }

    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var v))
        {
            return null;
        }

        // Accepts numbers and numeric strings. 8080 and "8080" both give 8080, while 8080.5 fails
        // TryGetInt32 and "abc" fails the parse, and both of those give null.
        return v.ValueKind switch
        {
            JsonValueKind.Number when v.TryGetInt32(out var n) => n,
            JsonValueKind.String when int.TryParse(v.GetString(), out var n) => n,
            _ => null,
        };
    }

    private static string? TryGetString(JsonElement obj, string propertyName)
    {
        return obj.TryGetProperty(propertyName, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
    }

    /// <summary>
    /// Pulls the human-readable error <c>detail</c> out of a JSON error body
    /// (<c>{"detail": {"message": "..."}}</c>, <c>{"detail": "..."}</c> or
    /// <c>{"detail": [{"msg": "..."}]}</c>); otherwise returns the fallback.
    /// </summary>
    private static string? ExtractDetailMessage(string body, string? fallback = null)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("detail", out var detail))
            {
                // For example, {"detail":{"message":"Bad host"}} gives "Bad host", and
                // {"detail":"Bad host"} gives the same.
                var message = detail.ValueKind switch
                {
                    JsonValueKind.Object => detail.TryGetProperty("message", out var m) ? m.GetString() : null,
                    JsonValueKind.String => detail.GetString(),
                    JsonValueKind.Array => string.Join("; ", detail.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.Object
                            ? (item.TryGetProperty("msg", out var msg) && msg.ValueKind == JsonValueKind.String
                                ? msg.GetString()
                                : null)
                            : null)
                        .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };

                // An empty or null result from any detail shape falls through to the fallback
                // instead of producing a blank message.
                if (!string.IsNullOrEmpty(message))
                {
                    return message;
                }
            }
        }
        catch (JsonException)
        {
            // Response body was not JSON; fall through to the fallback.
        }

        // PostAsync always passes a fallback, so its exceptions always carry a message that
        // includes the status code when no detail is found.
        return fallback;
    }
}
