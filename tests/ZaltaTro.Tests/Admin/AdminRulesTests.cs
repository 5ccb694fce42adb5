/*
 * Pins the admin rule helpers to a fixed clock and checks two things: asset freshness verdicts and
 * their sentences for past, future, unreadable and missing last-seen times, and raw audit action
 * codes turned into display labels.
 */
using ZaltaTro.Core.Admin;

namespace ZaltaTro.Tests.Admin;

public class AdminRulesTests
{
    private static readonly DateTime Now = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// 11:00 is exactly 60 minutes back and still Trusted, while 10:59 at 61 minutes is Stale and
    /// is described in whole hours as 1. A time 4 minutes ahead counts as 0 minutes ago, but 6
    /// minutes ahead is Unknown.
    /// </summary>
    [Theory]
    [InlineData("2026-03-01T11:00:00Z", AssetFreshness.Trusted, "it was last seen 1 hour(s) ago")]
    [InlineData("2026-03-01T10:59:00Z", AssetFreshness.Stale, "it has not been seen for 1 hour(s)")]
    [InlineData("2026-03-01T12:04:00", AssetFreshness.Trusted, "it was last seen 0 minute(s) ago")]
    [InlineData("2026-03-01T12:06:00Z", AssetFreshness.Unknown, "its last-seen time could not be read (\"2026-03-01T12:06:00Z\")")]
    [InlineData(null, AssetFreshness.Unknown, "the inventory has no last-seen time for it")]
    public void Asset_freshness_uses_the_stale_window_and_clock_skew(string? lastSeen, AssetFreshness verdict, string description)
    {
        Assert.Equal(verdict, AssetFreshnessEvaluator.Evaluate(lastSeen, Now));
        Assert.Equal(description, AssetFreshnessEvaluator.Describe(lastSeen, Now));
    }

    /// <summary>
    /// Underscores split words and runs of them collapse. Leading and trailing ones drop away,
    /// casing is normalised, and a blank code gives an empty label.
    /// </summary>
    [Theory]
    [InlineData("assign_role", "Assigned Role")]
    [InlineData("__batch__MOVE_", "Batch Move")]
    [InlineData("Login", "Login")]
    [InlineData(" ", "")]
    public void Audit_actions_read_as_labels(string raw, string label)
    {
        Assert.Equal(label, AuditActionNames.ToFriendly(raw));
    }
}
