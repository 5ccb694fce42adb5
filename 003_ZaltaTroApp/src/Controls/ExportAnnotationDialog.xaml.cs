/*
 * Modal prompt that collects an optional annotation: Prompt shows the window, waits until it
 * closes, and returns whether Continue was pressed along with the normalized text.
 */
using System.Windows;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Controls;

public partial class ExportAnnotationDialog : Window
{
    public bool Confirmed { get; private set; }
    public string? Annotation { get; private set; }

    public ExportAnnotationDialog()
    {
        InitializeComponent();
    }

    public static bool Prompt(Window? owner, out string? annotation)
    {
        var dialog = new ExportAnnotationDialog();
        if (owner != null) dialog.Owner = owner;
        dialog.ShowDialog();
        annotation = dialog.Annotation;
        // Closing the window any other way leaves Confirmed false and Annotation null, so callers
        // treat it as a cancel.
        return dialog.Confirmed;
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        Annotation = ExportAnnotation.Normalize(AnnotationBox.Text);
        Confirmed = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Close();
    }
}
