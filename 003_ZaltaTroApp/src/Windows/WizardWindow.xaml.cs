/*
 * Runs a fixed sequence of steps inside a modal dialog, showing one step's content at a time, with
 * _currentIndex as the only position state. Every move calls ShowCurrentStep, which redraws the
 * header, content, Back state and Next label from that index. Next asks the current step's
 * CanAdvance before moving on, or, on the last step, closes with DialogResult true. Cancel closes
 * with false.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ZaltaTro.App.Windows;

public partial class WizardWindow : Window
{
    private readonly IReadOnlyList<WizardStep> _steps;
    private int _currentIndex;

    /// <summary>
    /// The steps list must hold at least one entry, because ShowCurrentStep indexes the first one
    /// straight away.
    /// </summary>
    public WizardWindow(string title, IReadOnlyList<WizardStep> steps)
    {
        InitializeComponent();
        Title = title;
        _steps = steps;
        _currentIndex = 0;
        ShowCurrentStep();
    }

    private void ShowCurrentStep()
    {
        var step = _steps[_currentIndex];
        // With one step only the title is shown; with three steps at index 1 the header reads
        // "Step 2 of 3: " plus the title.
        StepHeaderText.Text = _steps.Count == 1
            ? step.Title
            : $"Step {_currentIndex + 1} of {_steps.Count}: {step.Title}";
        StepContentHost.Content = step.Content;

        BackButton.IsEnabled = _currentIndex > 0;
        NextButton.Content = _currentIndex == _steps.Count - 1 ? "Finish" : "Next";
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentIndex > 0)
        {
            _currentIndex--;
            ShowCurrentStep();
        }
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_steps[_currentIndex].CanAdvance())
        {
            return;
        }

        if (_currentIndex == _steps.Count - 1)
        {
            DialogResult = true;
            Close();
            return;
        }

        _currentIndex++;
        ShowCurrentStep();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}

public record WizardStep(string Title, UserControl Content, Func<bool> CanAdvance);
