namespace ZaltaTro.Core.Config;

/// <summary>
/// Outcome of the global storm-control probe. A null Enabled means the switch did not report the global
/// flag.
/// </summary>
/// <param name="Enabled">
/// True when the global flag is on; null when it was not reported.
/// </param>
public record StormGlobalResult(bool? Enabled);
