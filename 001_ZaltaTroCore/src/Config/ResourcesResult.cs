/*
 * Cpu and Mem are nullable doubles, so a value not supplied stays null.
 */
namespace ZaltaTro.Core.Config;

public record ResourcesResult(double? Cpu, double? Mem);
