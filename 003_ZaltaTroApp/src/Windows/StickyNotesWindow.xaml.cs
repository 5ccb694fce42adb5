/*
 * Shows the sticky notes of one device in a WPF window and lets the user add, edit, pin and delete
 * them through IStickyNotesClient. Notes are fetched when the window loads and then on a
 * DispatcherTimer, cached in _notes, and rebuilt as StickyNoteRow records that the list binds to.
 * A single form handles both adding and editing: _editingNoteId picks create or update, and
 * ResetForm puts the form back into add mode. Each successful save, pin or delete reloads the
 * list. Load failures other than 403 stretch the poll interval, and a successful load restores the
 * base interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

public partial class StickyNotesWindow : Window
{
    /// <summary>
    /// The poll interval doubles per failed load, starting from this base, and is capped at
    /// MaxPollInterval.
    /// </summary>
    private static readonly TimeSpan BasePollInterval = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan MaxPollInterval = TimeSpan.FromMinutes(2);

    private readonly IStickyNotesClient _client;
    private readonly LocaleCatalog _locale;
    private readonly int _deviceId;
    private readonly string _deviceName;
    private readonly DispatcherTimer _pollTimer;
    /// <summary>
    /// Counts consecutive failed loads. It is cleared by a successful load and by a manual refresh.
    /// </summary>
    private int _pollFailureStreak;

    private List<StickyNote> _notes = new();
    /// <summary>
    /// Null means the form is adding a new note. EditButton_Click sets it to the note being edited.
    /// </summary>
    private int? _editingNoteId;
    /// <summary>
    /// Blocks a second save while one is still awaiting the client, because the button click can
    /// fire again before the button is disabled.
    /// </summary>
    private bool _saveInFlight;
    /// <summary>
    /// Makes the Closed handler do its work only once.
    /// </summary>
    private bool _disposed;

    public StickyNotesWindow(IStickyNotesClient client, LocaleCatalog locale, int deviceId, string deviceName)
    {
        InitializeComponent();
        _client = client;
        _locale = locale;
        _deviceId = deviceId;
        _deviceName = deviceName;

        HeaderText.Text = locale.Get("stickyNotes.title") + " — " + deviceName;
        FormTitleText.Text = locale.Get("stickyNotes.addNote");
        UpdateCharCount();

        _pollTimer = new DispatcherTimer { Interval = BasePollInterval };
        _pollTimer.Tick += async (_, _) => await LoadNotesAsync(showBusyStatus: false);

        Loaded += async (_, _) =>
        {
            await LoadNotesAsync(showBusyStatus: true);
            // The timer starts only after the first load finishes, so the first poll comes one
            // interval after that load rather than overlapping it.
            _pollTimer.Start();
        };

        Closed += (_, _) =>
        {
            if (_disposed) { return; }
            _disposed = true;
            _pollTimer.Stop();
        };
    }

    private async Task LoadNotesAsync(bool showBusyStatus)
    {
        if (showBusyStatus)
        {
            StatusText.Text = _locale.Get("common.loading");
        }

        try
        {
            var notes = await _client.GetNotesAsync(_deviceId);
            _notes = notes.ToList();
            _pollFailureStreak = 0;
            // A success undoes any earlier backoff and polls again every 20 seconds.
            _pollTimer.Interval = BasePollInterval;
            RenderNotes();
            StatusText.Text = string.Format(_locale.Get("stickyNotes.countBadge"), _notes.Count);
        }
        catch (StickyNoteException ex) when (ex.StatusCode == 403)
        {
            StatusText.Text = _locale.Get("stickyNotes.noPermission");
        }
        catch (Exception)
        {
            StatusText.Text = _locale.Get("stickyNotes.loadError");
            ApplyPollBackoff();
        }
    }

    private void ApplyPollBackoff()
    {
        _pollFailureStreak++;
        var backoff = TimeSpan.FromSeconds(BasePollInterval.TotalSeconds * Math.Pow(2, _pollFailureStreak));
        _pollTimer.Interval = backoff > MaxPollInterval ? MaxPollInterval : backoff;
    }

    private void RenderNotes()
    {
        // Pinned notes sort first because true sorts above false when descending. Within each
        // group, notes sort newest first by their timestamp text, compared as ordinal strings
        // rather than parsed dates. A note with no timestamps gets an empty string and sorts last.
        var rows = _notes
            .OrderByDescending(n => n.Pinned)
            .ThenByDescending(n => n.UpdatedAt ?? n.CreatedAt ?? string.Empty, StringComparer.Ordinal)
            .Select(ToRow)
            .ToList();

        NotesList.ItemsSource = rows;
        EmptyStateText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (rows.Count == 0)
        {
            // The hint text is set only when the list is empty, since the text is hidden
            // otherwise.
            EmptyStateText.Text = _locale.Get("stickyNotes.empty") + "\n" + _locale.Get("stickyNotes.emptyHint");
        }
    }

    private StickyNoteRow ToRow(StickyNote note)
    {
        return new StickyNoteRow(
            Id: note.Id,
            Body: note.Body,
            Category: note.Category,
            CategoryText: CategoryDisplayText(note.Category),
            Pinned: note.Pinned,
            PinnedGlyph: note.Pinned ? "📌" : string.Empty,
            PinActionText: note.Pinned ? _locale.Get("stickyNotes.pinned") : _locale.Get("stickyNotes.pin"),
            TimestampText: FormatTimestamp(note.UpdatedAt ?? note.CreatedAt),
            AuthorText: FormatAuthor(note.AuthorEmail));
    }

    private string CategoryDisplayText(string category)
    {
        // Any category except "urgent" or "warning", including an unknown value, is shown with the
        // info label.
        return category switch
        {
            "urgent" => _locale.Get("stickyNotes.categoryUrgent"),
            "warning" => _locale.Get("stickyNotes.categoryWarning"),
            _ => _locale.Get("stickyNotes.categoryInfo")
        };
    }

    private static string FormatTimestamp(string? raw)
    {
        // The raw timestamp text is shown unchanged, and null becomes an empty string.
        return raw ?? string.Empty;
    }

    private string FormatAuthor(string? authorEmail)
    {
        return string.IsNullOrEmpty(authorEmail)
            ? string.Empty
            : string.Format(_locale.Get("stickyNotes.authorLabel"), authorEmail);
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the streak means a refresh that fails restarts the backoff at 40 s. The
        // interval itself changes only when the load finishes.
        _pollFailureStreak = 0;
        _ = LoadNotesAsync(showBusyStatus: true);
    }

    private void NoteBodyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateCharCount();
    }

    private void UpdateCharCount()
    {
        // The count is taken from the untrimmed text and is shown against a fixed 4000.
        CharCountText.Text = string.Format(_locale.Get("stickyNotes.charCountFormat"), NoteBodyBox.Text.Length, 4000);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        ResetForm();
    }

    private void ResetForm()
    {
        _editingNoteId = null;
        NoteBodyBox.Text = string.Empty;
        // Index 0 is treated as the default category for a new note.
        CategoryCombo.SelectedIndex = 0;
        FormTitleText.Text = _locale.Get("stickyNotes.addNote");
        FormErrorText.Visibility = Visibility.Collapsed;
    }

    private static string SelectedCategory(ComboBox combo)
    {
        // Falls back to "info" when nothing is selected or the selected item's Tag is not a
        // string.
        return (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? "info";
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_saveInFlight)
        {
            return;
        }

        // A body that is empty or only whitespace after trimming is ignored silently, with no
        // error shown.
        var body = NoteBodyBox.Text.Trim();
        if (body.Length == 0)
        {
            return;
        }

        _saveInFlight = true;
        SaveButton.IsEnabled = false;
        FormErrorText.Visibility = Visibility.Collapsed;

        try
        {
            var category = SelectedCategory(CategoryCombo);
            if (_editingNoteId is { } editingId)
            {
                // Sends body and category with a null third argument, while the pin button sends
                // only that third argument.
                await _client.UpdateNoteAsync(_deviceId, editingId, new StickyNoteUpdate(body, category, null));
            }
            else
            {
                await _client.CreateNoteAsync(_deviceId, new StickyNoteCreate(body, category));
            }

            // Resetting before the reload puts the form back into add mode even if the reload then
            // shows an error.
            ResetForm();
            await LoadNotesAsync(showBusyStatus: false);
        }
        catch (StickyNoteException ex) when (ex.StatusCode == 403)
        {
            ShowFormError(_locale.Get("stickyNotes.noPermission"));
        }
        catch (Exception)
        {
            ShowFormError(_locale.Get("stickyNotes.saveError"));
        }
        finally
        {
            // Runs on success and on failure alike, so the Save button is never left disabled.
            _saveInFlight = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void ShowFormError(string message)
    {
        FormErrorText.Text = message;
        FormErrorText.Visibility = Visibility.Visible;
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the row it was templated for. Any other sender is
        // ignored.
        if ((sender as FrameworkElement)?.DataContext is not StickyNoteRow row)
        {
            return;
        }

        _editingNoteId = row.Id;
        NoteBodyBox.Text = row.Body;
        UpdateCharCount();

        // If no item's Tag matches the note's category, the combo box keeps its current selection.
        for (var i = 0; i < CategoryCombo.Items.Count; i++)
        {
            if ((CategoryCombo.Items[i] as ComboBoxItem)?.Tag as string == row.Category)
            {
                CategoryCombo.SelectedIndex = i;
                break;
            }
        }

        FormTitleText.Text = _locale.Get("stickyNotes.editNote");
        FormErrorText.Visibility = Visibility.Collapsed;
        NoteBodyBox.Focus();
    }

    private async void PinButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not StickyNoteRow row)
        {
            return;
        }

        try
        {
            // Toggles based on the pin state from the last load, so a change made elsewhere since
            // then is not seen here.
            await _client.UpdateNoteAsync(_deviceId, row.Id, new StickyNoteUpdate(null, null, !row.Pinned));
            await LoadNotesAsync(showBusyStatus: false);
        }
        catch (StickyNoteException ex) when (ex.StatusCode == 403)
        {
            StatusText.Text = _locale.Get("stickyNotes.noPermission");
        }
        catch (Exception)
        {
            StatusText.Text = _locale.Get("stickyNotes.saveError");
        }
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not StickyNoteRow row)
        {
            return;
        }

        // Nothing is sent unless the user confirms the deletion.
        if (!ConfirmationDialog.Ask(
                this,
                _locale.Get("stickyNotes.deleteNote"),
                _locale.Get("stickyNotes.deleteConfirm")))
        {
            return;
        }

        try
        {
            await _client.DeleteNoteAsync(_deviceId, row.Id);
            // If the deleted note was open in the form, the form is cleared so a later save does
            // not target its id.
            if (_editingNoteId == row.Id)
            {
                ResetForm();
            }
            await LoadNotesAsync(showBusyStatus: false);
        }
        catch (StickyNoteException ex) when (ex.StatusCode == 403)
        {
            StatusText.Text = _locale.Get("stickyNotes.noPermission");
        }
        catch (Exception)
        {
            StatusText.Text = _locale.Get("stickyNotes.deleteError");
        }
    }

    /// <summary>
    /// Holds one display-ready note. The label, pin glyph, button text, timestamp and author
    /// strings are worked out once in ToRow so the list template only binds to them.
    /// </summary>
    internal sealed record StickyNoteRow(
        int Id,
        string Body,
        string Category,
        string CategoryText,
        bool Pinned,
        string PinnedGlyph,
        string PinActionText,
        string TimestampText,
        string AuthorText);
}
