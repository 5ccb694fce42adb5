/*
 * Records for the JSON body that switches the storm setting, and for the reply's code, flash-save
 * flag and warning.
 */
using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Config;

public record StormGlobalUpdate(
    [property: JsonPropertyName("enabled")] bool? Enabled);

public record StormGlobalUpdateResult(
    [property: JsonPropertyName("code")]         int? Code,
    [property: JsonPropertyName("savedToFlash")] bool? SavedToFlash,
    [property: JsonPropertyName("saveWarning")]  string? SaveWarning);
