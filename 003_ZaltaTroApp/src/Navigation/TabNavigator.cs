namespace ZaltaTro.App.Navigation;

/// <summary>
/// Lets a tab ask the shell to move to another tab. ApConfigTab accepts one (optional) and calls
/// nothing on it yet, so it carries no members.
/// </summary>
public sealed class TabNavigator
{
}
