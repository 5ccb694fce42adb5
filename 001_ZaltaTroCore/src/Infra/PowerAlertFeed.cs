namespace ZaltaTro.Core.Infra;

/// <summary>D (154) — pure helpers for the live power-alert feed.</summary>
public static class PowerAlertFeed
{
	/// <summary>
	/// Real is always Total minus Demo, so the three counts never disagree; a null feed gives all
	/// zeros.
	/// </summary>
	public readonly record struct Split(int Total, int Real, int Demo);

	// Counts for the feed header — "N live · M simulated". <c>PowerAlert.IsDemo</c> already partitions
	// the feed; this just tallies it for the indicator and tolerates a null/empty list.
	public static Split Partition(IEnumerable<PowerAlert>? alerts)
	{
		if (alerts is null)
		{
			return new(0, 0, 0);
		}
		int total = 0, demo = 0;
		foreach (PowerAlert a in alerts)
		{
			total++;
			if (a.IsDemo)
			{
				demo++;
			}
		}
		// Real is derived rather than counted, e.g. 5 alerts with 2 demo give (5, 3, 2).
		return new(total, total - demo, demo);
	}
}
