using System.Windows;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Windows;

public partial class NvrSetupGuideWindow : Window
{
    private readonly LocaleCatalog _locale;

    public NvrSetupGuideWindow(LocaleCatalog locale)
    {
        InitializeComponent();

        _locale = locale;

        // Step 2's body is built at runtime (NvrPlatformAccessText) rather than in XAML.
        Step2BodyText.Text = NvrPlatformAccessText.Build(_locale.Get("nvrTab.setupGuideStep2Body"));
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
