namespace ZaltaTro.Core.SelfHealing;

/// <summary>
/// Self-healing の自動修繕に利用できるスイッチ。
/// </summary>
public record HealingSwitch(int Id, string Name, string Ip, string? Model);
