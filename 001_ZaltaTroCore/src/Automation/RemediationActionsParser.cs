using System.Text.Json;

namespace ZaltaTro.Core.Automation;

/// <summary>
/// Converts the remediation editor's JSON array
/// <c>[{"type":"restart_service","params":{"name":"X"}}]</c> into a list of
/// parsed <see cref="RemediationAction"/> objects.
/// </summary>
public static class RemediationActionsParser
{
    /// <summary>
    /// Parses <paramref name="json"/> into an action list. Empty or
    /// whitespace-only text parses to an empty list. Throws
    /// <see cref="JsonException"/> if the text isn't valid JSON, or
    /// <see cref="FormatException"/> if the parsed shape isn't an array of
    /// objects each carrying a string <c>type</c>.
    /// </summary>
    public static IReadOnlyList<RemediationAction> Parse(string json)
    {
        // Blank text is treated as "no actions" instead of reaching JsonDocument.Parse, which
        // would throw on it.
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        using JsonDocument doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new FormatException("Actions JSON must be an array.");
        }

        var actions = new List<RemediationAction>();
        foreach (JsonElement element in doc.RootElement.EnumerateArray())
        {
            // Any element lacking a string type fails the whole parse; no partial list is
            // returned.
            JsonElement typeEl = default;
            if (element.ValueKind != JsonValueKind.Object
                || !element.TryGetProperty("type", out typeEl)
                || typeEl.ValueKind != JsonValueKind.String)
            {
                throw new FormatException("Each action requires a string 'type'.");
            }

            Dictionary<string, object?>? parameters = null;
            // A missing params property, or one that isn't an object, leaves parameters null
            // rather than an empty dictionary.
            if (element.TryGetProperty("params", out var paramsEl)
                && paramsEl.ValueKind == JsonValueKind.Object)
            {
                parameters = new Dictionary<string, object?>();
                foreach (JsonProperty prop in paramsEl.EnumerateObject())
                {
                    // Integers that fit in 32 bits become int, other numbers become double, so 3
                    // stays int but 3.5 or 5000000000 become double. Objects, arrays and null fall
                    // to ToString, so a nested object arrives as its raw JSON text.
                    parameters[prop.Name] = prop.Value.ValueKind switch
                    {
                        JsonValueKind.String => prop.Value.GetString(),
                        JsonValueKind.Number when prop.Value.TryGetInt32(out int i) => i,
                        JsonValueKind.Number when prop.Value.TryGetDouble(out double d) => d,
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        _ => prop.Value.ToString(),
                    };
                }
            }

            actions.Add(new RemediationAction(typeEl.GetString() ?? string.Empty, parameters));
        }
        return actions;
    }
}
