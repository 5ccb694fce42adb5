/*
 * Shows a given bitmap frame and title in a window that closes from its close button or the Escape
 * key.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ZaltaTro.App.Windows;

public partial class VideoCmsFullscreenWindow : Window
{
    public VideoCmsFullscreenWindow(BitmapSource frame, string title)
    {
        InitializeComponent();
        FullscreenImage.Source = frame;
        TitleText.Text = title;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }
}
