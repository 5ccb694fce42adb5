namespace ZaltaTro.Core.Adoption;

/// <summary>
/// Static self-test for the trust-signal evaluator. Runs a known-good
/// truth table — every 2-bit input pair, with the expected verdict —
/// and returns Pass only if every row matches. The point is to catch
/// a regression where <see cref="TrustSignalEvaluator"/> is silently
/// flipped before an unattended auto-adopt action relies on it.
/// </summary>
public static class AutoAdoptCanaryProbe
{
    /// <summary>
    /// Known-good input → expected verdict. Ordered as
    /// (macOk, conflictCollision, expectedVerdict).
    /// </summary>
    private static readonly (bool macOk, bool collision, TrustSignalVerdict expected)[] GoldenCases =
    {
        (macOk: true,  collision: false, expected: TrustSignalVerdict.Trusted),
        (macOk: false, collision: false, expected: TrustSignalVerdict.Conflict),
        (macOk: true,  collision: true,  expected: TrustSignalVerdict.Conflict),
        (macOk: false, collision: true,  expected: TrustSignalVerdict.Conflict),
    };

    /// <summary>
    /// Runs the self-test against <see cref="TrustSignalEvaluator"/>
    /// and packs the outcome into a <see cref="CanaryRunResult"/>.
    /// A thrown exception inside the evaluator is captured as a Fail.
    /// </summary>
    public static CanaryRunResult RunSelfTest(DateTime nowUtc)
    {
        var failures = new List<string>();

        foreach (var (macOk, collision, expected) in GoldenCases)
        {
            // Assigned only in the try; the catch always continues, so the later checks never see
            // it unassigned.
            TrustSignalVerdict actual;
            try
            {
                actual = TrustSignalEvaluator.Evaluate(macOk, collision);
            }
            catch (Exception ex)
            {
                // A throw counts as a failure for that row, and continue skips the ReasonFor probe
                // for it, since no verdict was produced.
                failures.Add($"Evaluate(macOk={macOk}, collision={collision}) threw " +
                             $"{ex.GetType().Name}: {ex.Message}");
                continue;
            }

            if (actual != expected)
            {
                failures.Add(
                    $"Evaluate(macOk={macOk}, collision={collision}) returned " +
                    $"{actual}, expected {expected}");
            }

            // Second-level probe: for Conflict cases ReasonFor must
            // produce a reason without throwing.
            if (expected == TrustSignalVerdict.Conflict)
            {
                try
                {
                    var _ = TrustSignalEvaluator.ReasonFor(macOk, collision);
                }
                catch (Exception ex)
                {
                    failures.Add(
                        $"ReasonFor(macOk={macOk}, collision={collision}) threw " +
                        $"unexpectedly: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        // Passes only when every row matched and no call threw. Evaluate and ReasonFor failures
        // for the same row are listed separately.
        if (failures.Count == 0)
        {
            return new CanaryRunResult(
                RanAtUtc: nowUtc,
                Passed: true,
                Detail: $"{GoldenCases.Length}/{GoldenCases.Length} golden trust-signal cases matched expected verdicts.");
        }

        // Every failure is joined with " | " in table order, so a run with two bad rows gives two
        // entries in Detail.
        return new CanaryRunResult(
            RanAtUtc: nowUtc,
            Passed: false,
            Detail: string.Join(" | ", failures));
    }
}

/// <summary>Result of a single canary self-test invocation.</summary>
public sealed record CanaryRunResult(
    DateTime RanAtUtc,
    bool Passed,
    string Detail);

/// <summary>
/// Snapshot of the canary's most recent verdict and whether
/// auto-adopt has dropped to degraded mode. Immutable.
/// </summary>
public sealed record CanaryStatus(
    DateTime? LastRanAtUtc,
    bool LastPassed,
    string LastDetail,
    int ConsecutiveFailures,
    bool Degraded)
{
    /// <summary>Empty state before the first probe fires.</summary>
    public static readonly CanaryStatus NeverRan =
        new(LastRanAtUtc: null,
            LastPassed: false,
            LastDetail: string.Empty,
            ConsecutiveFailures: 0,
            Degraded: false);
}
