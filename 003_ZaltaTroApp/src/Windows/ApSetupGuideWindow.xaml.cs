using System.Windows;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Read-only AP setup guide window.
/// </summary>
public partial class ApSetupGuideWindow : Window
{
    /// <summary>
    /// No code-behind logic; the window only shows its markup and closes.
    /// </summary>
    public ApSetupGuideWindow() => InitializeComponent();

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
