/*
 * Holds the data the assistant client fills from server JSON: a parsed command with raw JSON
 * parameters and result, and the outcome of confirming one. A command can count the devices it
 * targets from id arrays in its parameters.
 */
using System.Text.Json;

namespace ZaltaTro.Core.Ai;

public record AiConfigCommand(
    int Id,
    string RawInput,
    string? ParsedIntent,
    string? ParsedDeviceType,
    string? ParsedDeviceId,
    JsonElement ParsedParams,
    string Status,
    JsonElement Result,
    int? UserId,
    string? CreatedAt,
    string? ExecutedAt,
    string? Source,
    double? Confidence,
    string? Summary)
{
    /// <summary>
    /// For "ups", only ups_device_ids is counted. Otherwise target_devices takes priority over
    /// target_device_ids, so {"target_devices":[1,2],"target_device_ids":[1,2,3]} gives 2.
    /// </summary>
    public int TargetDeviceCount()
    {
        if (ParsedParams.ValueKind != JsonValueKind.Object)
        {
            return 0;
        }

        if (ParsedDeviceType == "ups")
        {
            return ParsedParams.TryGetProperty("ups_device_ids", out var ups) && ups.ValueKind == JsonValueKind.Array
                ? ups.GetArrayLength()
                : 0;
        }

        if (ParsedParams.TryGetProperty("target_devices", out var t1) && t1.ValueKind == JsonValueKind.Array)
        {
            return t1.GetArrayLength();
        }

        return ParsedParams.TryGetProperty("target_device_ids", out var t2) && t2.ValueKind == JsonValueKind.Array
            ? t2.GetArrayLength()
            : 0;
    }

    /// <summary>
    /// This is an exact, case-sensitive match.
    /// </summary>
    public bool TargetsAll() => ParsedDeviceId == "all";
}

public record AiConfigConfirmResult(
    int Id,
    string Status,
    AiConfigExecutionResult Result);
