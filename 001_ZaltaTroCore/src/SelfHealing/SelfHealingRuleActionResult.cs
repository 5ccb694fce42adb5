/*
 * Holds a rule action's outcome, with a shared success value and a factory for failures.
 */
namespace ZaltaTro.Core.SelfHealing;

/// <summary>
/// Self-healing ルールのアクション実行結果。Success で成否を、失敗時は ErrorMessage で理由を表す。
/// </summary>
public record SelfHealingRuleActionResult(bool Success, string ErrorMessage = null)
{
    /// <summary>
    /// Reused for every success; ErrorMessage stays null.
    /// </summary>
    public static readonly SelfHealingRuleActionResult Ok = new(true);

    public static SelfHealingRuleActionResult Fail(string errorMessage) => new(false, errorMessage);
}
