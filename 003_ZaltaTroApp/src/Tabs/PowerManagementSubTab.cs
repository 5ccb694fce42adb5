namespace ZaltaTro.App.Tabs;

/// <summary>
/// Sub-tab entry inside a <see cref="PowerManagementCategory"/>.
/// <para>
/// The <see cref="IsAdvanced"/> flag captures the per-sub-tab
/// advanced-mode gate: when the AdvancedMode flag is off, sub-tabs
/// flagged <c>IsAdvanced = true</c> are hidden.
/// </para>
/// </summary>
/// <param name="Id">A stable, hardcoded identifier for the sub-tab (for
/// example <c>"ups"</c> or <c>"poeBudget"</c>).</param>
/// <param name="DisplayNameKey">Resource key that resolves to the
/// user-facing sub-tab label, e.g.
/// <c>powerManagementTab.tabUps</c>.</param>
/// <param name="IsAdvanced">True if this sub-tab is gated behind
/// advanced mode; false if it must be visible in basic mode as
/// well.</param>
public sealed record PowerManagementSubTab(
    string Id,
    string DisplayNameKey,
    bool IsAdvanced);
