namespace ZaltaTro.Core.Ui;

/// <summary>
/// Empty-state discriminator for table/list surfaces. <see cref="None"/> = render rows, no placeholder.
/// <see cref="NoData"/> = source returned zero rows before any filtering. <see cref="NoMatch"/> = source
/// has rows but the active filter excludes all of them.
/// </summary>
public enum TableEmptyState
{
    /// <summary>
    /// Zero rows plus an active filter still means NoData when the source itself was empty.
    /// </summary>
    None,
    NoData,
    NoMatch,
}
