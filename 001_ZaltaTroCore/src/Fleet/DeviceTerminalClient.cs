using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Fleet;

/// <summary>POST /api/terminal/{deviceId}/exec — JSON body {"command":"…"}, returns
/// {output, exit_code}.
///
/// Errors map to <see cref="DeviceTerminalException"/> with the HTTP status from
/// the API and the `detail` string from the response body so the caller can
/// render a useful one-liner.
/// </summary>
public sealed class DeviceTerminalClient : IDeviceTerminalClient
{
    private readonly FenvoRixApiClient _api;

    public DeviceTerminalClient(FenvoRixApiClient api) => _api = api;

    /// <summary>
    /// Runs one command and returns its output and exit code; a blank command throws
    /// ArgumentException before any request is sent.
    /// </summary>
    public async Task<CommandResponse> ExecuteAsync(int deviceId, string command)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(command);

        var body = JsonSerializer.Serialize(new { command });
        var request = new HttpRequestMessage(
            HttpMethod.Post, $"/api/terminal/{deviceId}/exec")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };

        var response = await _api.SendAsync(request);
        var json = await response.Content.ReadAsStringAsync();

        // Non-success statuses throw with the API detail, or "Command failed (status)." when the
        // body has none.
        if (!response.IsSuccessStatusCode)
            throw new DeviceTerminalException(
                (int)response.StatusCode,
                ExtractDetail(json, $"Command failed ({(int)response.StatusCode})."));

        // A non-JSON success body throws JsonException to the caller; only error bodies are parsed
        // defensively.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var output = root.TryGetProperty("output", out var o)
            ? o.GetString() ?? string.Empty
            : string.Empty;
        // A missing or non-integer exit_code reads as 0, indistinguishable from a real success
        // code.
        var exitCode = root.TryGetProperty("exit_code", out var c) && c.TryGetInt32(out var n)
            ? n
            : 0;

        return new CommandResponse(output, exitCode);
    }

    /// <summary>Extract the {"detail": "…"} string of an error body for end-user
    /// display; fall back to a generic message if the body is missing/non-JSON.</summary>
    private static string ExtractDetail(string body, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A detail that is not a JSON string, such as a validation array, yields the fallback.
            return doc.RootElement.TryGetProperty("detail", out var d) &&
                   d.ValueKind == JsonValueKind.String
                ? d.GetString() ?? fallback
                : fallback;
        }
        catch (JsonException) { return fallback; }
    }
}

/// <summary>Result of a terminal command dispatch.</summary>
public record CommandResponse(string Output, int ExitCode);

/// <summary>Typed exception for terminal API failures. Carries both the HTTP
/// status code and the API's `detail` string.</summary>
public sealed class DeviceTerminalException : Exception
{
    public DeviceTerminalException(int statusCode, string message) : base(message)
        => StatusCode = statusCode;

    public int StatusCode { get; }
}
