namespace ZaltaTro.Core.SelfHealing;

/// <summary>
/// Self-healing ルールの作成・更新に使うパラメータ。Name/TriggerType 等を束ねるレコード。
/// </summary>
public record SelfHealingRuleWrite(
    string Name,
    string TriggerType,
    string ActionType,
    string TargetType,
    int CooldownSeconds,
    int MaxRetries,
    bool Enabled);
