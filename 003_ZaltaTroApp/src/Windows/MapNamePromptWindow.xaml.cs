/*
 * Modal dialog that asks for a map name, optionally prefilled, and sets ResultName to the trimmed
 * name only when OK is pressed with a non-blank entry; otherwise ResultName stays null.
 */
using System.Windows;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Windows;

/// <summary>Simple single-field modal used when the user creates a new electronic map.</summary>
public partial class MapNamePromptWindow : Window
{
    private readonly LocaleCatalog _locale;

    public MapNamePromptWindow(LocaleCatalog locale, string? defaultName = null)
    {
        InitializeComponent();
        _locale = locale;

        // A null or whitespace-only default leaves the box with its XAML text.
        if (!string.IsNullOrWhiteSpace(defaultName))
        {
            NameBox.Text = defaultName;
        }

        Loaded += (_, _) =>
        {
            NameBox.Focus();
        };
    }

    public string? ResultName { get; private set; }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        var trimmed = NameBox.Text.Trim();
        // Input of only spaces trims to empty, so the localized error is shown and the dialog
        // stays open.
        if (string.IsNullOrEmpty(trimmed))
        {
            ErrorText.Text = _locale.Get("electronicMap.namePrompt.nameRequired");
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        // The trimmed value is kept, so "  Lobby " is returned as "Lobby".
        ResultName = trimmed;
        DialogResult = true;
        Close();
    }
}
