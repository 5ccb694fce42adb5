using System.Windows;

namespace ZaltaTro.App;

public partial class MainShellWindow : Window
{
}
