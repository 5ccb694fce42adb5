/*
 * Converts between a rule-list config JSON object (an enable flag, an optional numeric type and a
 * rules array) and editable rows of string cells keyed by column field name. BuildConfig writes
 * each row's cells according to the column types, and ParseConfig reads them back as strings, so
 * both need the same column list to round-trip. A per-row "enable" value travels outside the
 * columns as the strings True and False.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaltaTro.Core.Config;

/// <summary>Schema-driven rule-list container JSON reader/builder for the Collector config Modal.</summary>
public static class RuleListJsonSerializer
{
    public static JsonObject BuildConfig(
        bool enable,
        int? type,
        IReadOnlyList<RuleColumnDef> columns,
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows)
    {
        var config = new JsonObject { ["enable"] = enable };
        if (type.HasValue)
        {
            config["type"] = type.Value;
        }

        var rulesArray = new JsonArray();
        foreach (var row in rows)
        {
            var ruleObj = new JsonObject();
            foreach (var col in columns)
            {
                // A missing cell leaves value null, and each branch below maps null to a default.
                row.TryGetValue(col.FieldName, out var value);
                // Number cells that don't parse become 0 (for example "80a" gives 0), empty
                // protocol cells default to "tcp", and every other type is written as a string.
                ruleObj[col.FieldName] = col.FieldType switch
                {
                    RuleFieldType.Number => int.TryParse(value, out var n) ? n : 0,
                    RuleFieldType.ProtocolEnum => string.IsNullOrEmpty(value) ? "tcp" : value,
                    _ => value ?? string.Empty,
                };
            }
            // A row is enabled unless it holds an enable entry that parses as false; an absent or
            // unparseable value such as "yes" gives true.
            ruleObj["enable"] = !row.TryGetValue("enable", out var enableStr)
                                || !bool.TryParse(enableStr, out var rowEnable) || rowEnable;
            rulesArray.Add(ruleObj);
        }
        config["rules"] = rulesArray;
        return config;
    }

    public static (bool Enable, int? Type, List<Dictionary<string, string>> Rows) ParseConfig(
        JsonElement config,
        IReadOnlyList<RuleColumnDef> columns,
        bool hasType)
    {
        // Only a literal JSON true enables the config; a missing key or the string "true" gives
        // false.
        var enable = config.TryGetProperty("enable", out var enableEl)
                     && enableEl.ValueKind == JsonValueKind.True;

        int? type = null;
        if (hasType
            && config.TryGetProperty("type", out var typeEl)
            && typeEl.ValueKind == JsonValueKind.Number)
        {
            type = typeEl.GetInt32();
        }

        var rows = new List<Dictionary<string, string>>();
        if (config.TryGetProperty("rules", out var rulesEl) && rulesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var rule in rulesEl.EnumerateArray())
            {
                var row = new Dictionary<string, string>();
                foreach (var col in columns)
                {
                    if (rule.TryGetProperty(col.FieldName, out var prop))
                    {
                        // Numbers keep their raw JSON text, so 8080 becomes "8080" and parses back
                        // in BuildConfig; booleans, objects, arrays and nulls become empty
                        // strings.
                        row[col.FieldName] = prop.ValueKind switch
                        {
                            JsonValueKind.String => prop.GetString() ?? string.Empty,
                            JsonValueKind.Number => prop.GetRawText(),
                            _ => string.Empty,
                        };
                    }
                    else
                    {
                        row[col.FieldName] = string.Empty;
                    }
                }
                // Carry per-rule enable through as a hidden field.
                var rowEnable = !rule.TryGetProperty("enable", out var re) || re.ValueKind != JsonValueKind.False;
                row["enable"] = rowEnable ? "True" : "False";
                rows.Add(row);
            }
        }
        return (enable, type, rows);
    }
}
