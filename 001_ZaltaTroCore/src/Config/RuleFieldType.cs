/*
 * Lists rule field kinds; Text is 0 and so the default.
 */
namespace ZaltaTro.Core.Config;

public enum RuleFieldType { Text, Number, ProtocolEnum }
