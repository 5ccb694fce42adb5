/*
 * Builds the guide window's view; its one handler simply closes the window.
 */
using System.Windows;

namespace ZaltaTro.App.Windows;

public partial class SwitchSetupGuideWindow : Window
{
    public SwitchSetupGuideWindow()
    {
        InitializeComponent();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
