namespace ZaltaTro.App.Services;

/// <summary>
/// The AP configuration tab's handle on the access-controller cloud service. The tab only holds
/// one (ApConfigTab.InitializeComponent.cs); it calls nothing on it yet, so it carries no members.
/// </summary>
public sealed class AcCloudService
{
}
