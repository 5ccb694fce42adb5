/*
 * Describes one rule-list column: its header key, JSON field name, value type and required flag.
 */
using System.Text.Json;

namespace ZaltaTro.Core.Config;

public sealed record RuleColumnDef(
    string HeaderLocKey,
    string FieldName,
    RuleFieldType FieldType,
    bool IsRequired = false);
