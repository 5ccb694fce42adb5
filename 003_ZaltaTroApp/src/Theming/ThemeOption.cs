/*
 * Immutable value type holding one selectable theme's identifier, label and style strings.
 */
namespace ZaltaTro.App.Theming
{
    /// <summary>
    /// Record equality compares all six strings, so identical themes are equal.
    /// </summary>
    public sealed record ThemeOption(
        string Id,
        string Icon,
        string Name,
        string Bg,
        string Border,
        string Accent);
}
