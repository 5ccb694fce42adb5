using System.Windows;
using System.Windows.Controls;

namespace ZaltaTro.App.Controls;

/// <summary>
/// The app's one confirmation prompt: a small modal window with the question, an optional
/// detail line and Confirm / Cancel. <see cref="AskTyped"/> is the stronger form for risky
/// actions: Confirm stays disabled until the user has typed the required text exactly.
/// </summary>
public partial class ConfirmationDialog : Window
{
    private const string DefaultConfirmLabel = "Confirm";
    private const string DefaultCancelLabel = "Cancel";

    private readonly string? _requiredText;

    private ConfirmationDialog(
        Window? owner,
        string title,
        string message,
        string? detail,
        string? requiredText,
        string? confirmLabel,
        string? cancelLabel)
    {
        InitializeComponent();
        _requiredText = requiredText;

        // Owner is only taken from a window that is on screen; with none the dialog centres on
        // the screen instead.
        if (owner is { IsLoaded: true })
        {
            Owner = owner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        Title = title;
        MessageText.Text = message;
        if (!string.IsNullOrWhiteSpace(detail))
        {
            DetailText.Text = detail;
            DetailText.Visibility = Visibility.Visible;
        }

        ConfirmButton.Content = confirmLabel ?? DefaultConfirmLabel;
        CancelButton.Content = cancelLabel ?? DefaultCancelLabel;

        if (requiredText is not null)
        {
            TypedPromptText.Text = $"Type \"{requiredText}\" to confirm:";
            TypedPanel.Visibility = Visibility.Visible;
            ConfirmButton.IsEnabled = requiredText.Length == 0;
            Loaded += (_, _) => TypedBox.Focus();
        }
    }

    /// <summary>
    /// Asks a yes/no question; true only when the user pressed Confirm. Closing the window or
    /// pressing Escape counts as Cancel.
    /// </summary>
    public static bool Ask(
        Window? owner,
        string title,
        string message,
        string? detail = null,
        string? confirmLabel = null,
        string? cancelLabel = null)
    {
        var dialog = new ConfirmationDialog(owner, title, message, detail, requiredText: null, confirmLabel, cancelLabel);
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Typed confirmation: true only when the user typed <paramref name="requiredText"/> exactly
    /// (case-sensitive) and pressed Confirm.
    /// </summary>
    public static bool AskTyped(
        Window? owner,
        string title,
        string message,
        string requiredText,
        string? detail = null)
    {
        var dialog = new ConfirmationDialog(owner, title, message, detail, requiredText, confirmLabel: null, cancelLabel: null);
        return dialog.ShowDialog() == true;
    }

    private bool TypedTextMatches =>
        _requiredText is null || string.Equals(TypedBox.Text, _requiredText, StringComparison.Ordinal);

    private void TypedBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ConfirmButton.IsEnabled = TypedTextMatches;
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // Checked again on the click itself, so Confirm never passes without the exact text.
        if (!TypedTextMatches)
        {
            return;
        }

        DialogResult = true;
    }
}
