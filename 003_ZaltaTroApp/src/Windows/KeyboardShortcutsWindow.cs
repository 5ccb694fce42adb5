/*
 * Keeps a working shortcut set and, at most, one command being recorded. Every change to either
 * rebuilds all rows from that state. A recorded or cleared binding yields an updated set that is
 * saved through the store at once and then rendered, so there is no separate apply step. Key
 * presses are captured in the preview handler only while a command is recording.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZaltaTro.App.Shortcuts;
using ZaltaTro.Core.Shortcuts;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Rebind UI: lists every command, shows its current combo, and lets the user re-record one at
/// a time. Recorded combos must include at least one modifier.
/// </summary>
public partial class KeyboardShortcutsWindow : Window
{
    /// <summary>
    /// Only these commands get rows, in this order. A command absent from this array cannot be
    /// rebound in this window.
    /// </summary>
    private static readonly ShortcutCommand[] Commands =
    {
        ShortcutCommand.NavigateDashboard,
        ShortcutCommand.NavigateCameraWall,
        ShortcutCommand.NavigateNvr,
        ShortcutCommand.NavigateAlertInbox,
        ShortcutCommand.OpenDiscoveryWindow,
        ShortcutCommand.CameraWallCycleSplitMode,
    };

    private readonly KeyboardShortcutStore _store;
    /// <summary>
    /// Reassigned from the results of the Assign and Unassign operations after each change, then
    /// saved.
    /// </summary>
    private KeyboardShortcutSet _set;
    /// <summary>
    /// Null when idle. Otherwise it holds the command whose row shows "..." and whose next key
    /// combination the preview handler captures.
    /// </summary>
    private ShortcutCommand? _recordingCommand;

    public KeyboardShortcutsWindow(KeyboardShortcutStore store)
    {
        InitializeComponent();
        _store = store;
        _set = LoadEffectiveSet();
        Render();
    }

    private KeyboardShortcutSet LoadEffectiveSet()
    {
        // No persisted file yet: show the defaults as the baseline.
        return _store.Exists() ? _store.Load() : DefaultKeyboardShortcuts.Create();
    }

    /// <summary>
    /// Rows are discarded and rebuilt, so state changes only need to update the fields and call
    /// this.
    /// </summary>
    private void Render()
    {
        RowsPanel.Children.Clear();
        foreach (var command in Commands)
        {
            RowsPanel.Children.Add(BuildRow(command));
        }
    }

    private UIElement BuildRow(ShortcutCommand command)
    {
        Grid row = new()
        {
            Margin = new Thickness(0, 4, 0, 4),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        TextBlock name = new()
        {
            Text = ShortcutCommandNames.DisplayName(command),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
        };
        Grid.SetColumn(name, 0);

        KeyboardShortcutBinding? binding = KeyboardShortcutOperations.Find(_set, command);
        // For the row being recorded, the combo shows "...", and both its Record and Clear buttons
        // are disabled.
        bool recording = _recordingCommand == command;

        TextBlock combo = new()
        {
            Text = recording ? "..." : FormatCombo(binding),
            Width = 140,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (System.Windows.Media.Brush)FindResource(recording ? "AccentBrush" : "TextSecondaryBrush"),
        };
        Grid.SetColumn(combo, 1);

        Button record = new()
        {
            Content = recording ? "Press keys..." : "Record",
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(6, 0, 0, 0),
            IsEnabled = !recording,
        };
        // The other rows keep Record enabled. Clicking one of them while recording moves the
        // capture to that command.
        record.Click += (_, _) => StartRecording(command);
        Grid.SetColumn(record, 2);

        Button clear = new()
        {
            Content = "Clear",
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(6, 0, 0, 0),
            IsEnabled = binding != null && !recording,
        };
        clear.Click += (_, _) => ClearBinding(command);
        Grid.SetColumn(clear, 3);

        row.Children.Add(name);
        row.Children.Add(combo);
        row.Children.Add(record);
        row.Children.Add(clear);
        return row;
    }

    private static string FormatCombo(KeyboardShortcutBinding? binding)
    {
        if (binding == null)
            return "(unassigned)";

        // The stored integers are cast back to WPF enums, mirroring the casts in the key handler.
        // Modifiers always appear in the order Ctrl, Alt, Shift, Win; for example, Control|Shift
        // with key S formats as "Ctrl+Shift+S".
        ModifierKeys modifiers = (ModifierKeys)binding.Modifiers;
        Key key = (Key)binding.Key;
        List<string> parts = [];
        if (modifiers.HasFlag(ModifierKeys.Control))
            parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt))
            parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift))
            parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Windows))
            parts.Add("Win");
        parts.Add(key.ToString());
        return string.Join("+", parts);
    }

    private void StartRecording(ShortcutCommand command)
    {
        _recordingCommand = command;
        ErrorText.Visibility = Visibility.Collapsed;
        RecordingHintText.Visibility = Visibility.Visible;
        Render();
    }

    private void ClearBinding(ShortcutCommand command)
    {
        _set = KeyboardShortcutOperations.Unassign(_set, command);
        SaveAndRender();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // When nothing is recording, the handler returns without marking the event handled, so
        // keys reach the window normally.
        if (_recordingCommand is not ShortcutCommand command)
            return;

        // Swallow every key while recording; Esc cancels the capture session.
        e.Handled = true;

        if (e.Key == Key.Escape)
        {
            _recordingCommand = null;
            RecordingHintText.Visibility = Visibility.Collapsed;
            Render();
            return;
        }

        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so Alt+F
        // resolves to F here.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Pressing a modifier on its own is ignored, and recording keeps waiting for a
        // non-modifier key.
        if (IsModifierOnly(key))
            return;

        // If no modifier is held, the error is shown but recording stays active, so the user can
        // simply try again.
        ModifierKeys modifiers = Keyboard.Modifiers;
        if (modifiers == ModifierKeys.None)
        {
            ErrorText.Text = "A shortcut needs at least one modifier (Ctrl/Alt/Shift) to avoid colliding with normal typing.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        // Key and modifiers are stored as the integer values of the WPF enums, which FormatCombo
        // casts back for display.
        _set = KeyboardShortcutOperations.Assign(_set, (int)key, (int)modifiers, command);
        _recordingCommand = null;
        RecordingHintText.Visibility = Visibility.Collapsed;
        ErrorText.Visibility = Visibility.Collapsed;
        SaveAndRender();
    }

    private static bool IsModifierOnly(Key key)
    {
        return key is Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift
            or Key.LWin or Key.RWin
            or Key.System;
    }

    /// <summary>
    /// Saving before rendering keeps the persisted set in step with what the rows display after
    /// each change.
    /// </summary>
    private void SaveAndRender()
    {
        _store.Save(_set);
        Render();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
