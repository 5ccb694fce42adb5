namespace ZaltaTro.Core.SelfHealing;

/// <summary>
/// Self-healing シミュレーション結果。Success=true で自動修繕された件数 Healed を返す。
/// </summary>
public record SimulateHealResult(bool Success, int Healed, string ErrorMessage = null)
{
    /// <summary>
    /// Failure always reports zero healed devices, never a partial count.
    /// </summary>
    public static SimulateHealResult Fail(string errorMessage) => new(false, 0, errorMessage);
}
