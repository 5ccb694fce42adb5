/*
 * Immutable value records for recorder settings, where nullable members allow a setting to be left
 * empty.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace ZaltaTro.Core.Surveillance;

public record NvrOsd(string? Name, bool? DateEnabled, bool? TimeEnabled);

public record NvrVideoStream(int Id, int? EncodeFormat, string? EncodeFormatName);

/// <summary>
/// WeekPlanRaw holds the schedule as an unparsed JSON element instead of typed fields.
/// </summary>
public record NvrRecordSchedule(
    bool? Enabled,
    int? PreRecordSeconds,
    int? PostRecordSeconds,
    JsonElement? WeekPlanRaw);

public record NvrMotionDetection(bool? Enabled, int? Sensitivity);

/// <summary>
/// Unsupported and Areas are non-nullable, unlike RuleName and Enabled, so they always carry a
/// value.
/// </summary>
public record NvrSmartRuleStatus(
    string? RuleName,
    bool? Enabled,
    bool Unsupported,
    IReadOnlyList<NvrSmartRuleArea> Areas);

public record NvrSmartRuleArea(
    int Id,
    bool Enabled,
    int? Sensitivity,
    int? Percentage,
    int? TimeThreshold);

public record NvrPtzListItem(int Id, string? Name);
