/*
 * Loads one channel's recording schedule from the NVR client and lets the user edit it in a
 * window: a record-enabled flag, pre- and post-record seconds, and a per-day list of time segments
 * built from the device's raw week plan. The Loaded handler fetches the schedule, keeps the raw
 * week-plan JSON and builds one panel of segment rows per day, recording each panel in
 * _dayRowPanels. On save, the rows are read back into a plan, validated, and patched into the
 * fetched JSON before the whole schedule is sent. If the week plan could not be parsed, the
 * fetched JSON is sent back unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

public partial class NvrRecordScheduleWindow : Window
{
    private readonly INvrClient _nvrClient;
    private readonly LocaleCatalog _locale;
    private readonly int _nvrId;
    private readonly int _channelId;

    /// <summary>
    /// Index-aligned with ArmingKeys; for example, index 6 pairs device value 10 with the
    /// "armingEvent" label.
    /// </summary>
    private static readonly int[] ArmingValues = { 0, 1, 2, 3, 4, 5, 10 };

    /// <summary>
    /// Pre- and post-record choices in seconds; PopulateSecondsCombo appends any other device value
    /// as an extra item.
    /// </summary>
    private static readonly int[] PreRecordValues = { 0, 5, 10, 20, 30, 60 };

    /// <summary>
    /// 0 is not offered here, so a missing post-record value (read as 0) shows up as an appended
    /// "0s" item.
    /// </summary>
    private static readonly int[] PostRecordValues = { 5, 10, 30, 60, 120, 300, 600 };

    private static readonly string[] ArmingKeys =
    {
        "nvrTab.armingSchedule",
        "nvrTab.armingMotion",
        "nvrTab.armingAlarm",
        "nvrTab.armingMotionAndAlarm",
        "nvrTab.armingMotionOrAlarm",
        "nvrTab.armingNoPlan",
        "nvrTab.armingEvent",
    };

    /// <summary>
    /// Indexed by day id minus one, so ids 1 to 8 are valid; DayName guards the range.
    /// </summary>
    private static readonly string[] DayKeys =
    {
        "nvrTab.dayMonday",
        "nvrTab.dayTuesday",
        "nvrTab.dayWednesday",
        "nvrTab.dayThursday",
        "nvrTab.dayFriday",
        "nvrTab.daySaturday",
        "nvrTab.daySunday",
        "nvrTab.dayHoliday",
    };

    /// <summary>
    /// Maps each day id to the panel holding that day's segment rows. AddSegment_Click uses it to
    /// find where to add a row, and TryReadEditedPlan walks it to rebuild the plan.
    /// </summary>
    private readonly Dictionary<int, StackPanel> _dayRowPanels = new();

    /// <summary>
    /// Set only when the fetched week plan parsed; Save uses it to decide whether the editor's
    /// contents should be sent.
    /// </summary>
    private NvrWeekPlan? _parsedWeekPlan;
    /// <summary>
    /// Kept so Save can hand the device's original JSON to NvrWeekPlanCodec.Patch along with the
    /// edited plan.
    /// </summary>
    private System.Text.Json.JsonElement? _fetchedWeekPlanRaw;

    public NvrRecordScheduleWindow(INvrClient nvrClient, LocaleCatalog locale, int nvrId,
        int channelId, string channelLabel)
    {
        InitializeComponent();

        _nvrClient = nvrClient;
        _locale = locale;
        _nvrId = nvrId;
        _channelId = channelId;

        ChannelLabelText.Text = channelLabel;

        // The fetch runs in Loaded rather than in the constructor, because it is awaited.
        Loaded += NvrRecordScheduleWindow_Loaded;
    }

    private async void NvrRecordScheduleWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            LoadingPanel.Visibility = Visibility.Visible;

            NvrRecordSchedule schedule = await _nvrClient.GetRecordScheduleAsync(_nvrId, _channelId);

            // A schedule without an Enabled value shows as unchecked.
            EnabledCheckBox.IsChecked = schedule.Enabled ?? false;

            PopulateSecondsCombo(PreRecordBox, PreRecordValues, schedule.PreRecordSeconds ?? 0);
            PopulateSecondsCombo(PostRecordBox, PostRecordValues, schedule.PostRecordSeconds ?? 0);

            // Must be stored before BuildWeekPlanSection, which parses this field.
            _fetchedWeekPlanRaw = schedule.WeekPlanRaw;
            BuildWeekPlanSection();
        }
        catch (NvrException ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            // Hides the spinner on success and on NvrException alike; after a failed fetch the
            // combos stay empty and Save reports invalid seconds.
            LoadingPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Stores each value in the item's Tag, which Save reads back as int. A current value outside
    /// the list is appended and selected so that saving unchanged keeps it; for example, 15 with
    /// PreRecordValues becomes a seventh item "15s".
    /// </summary>
    private static void PopulateSecondsCombo(ComboBox combo, int[] allowedValues, int currentValue)
    {
        combo.Items.Clear();

        foreach (int value in allowedValues)
        {
            combo.Items.Add(new ComboBoxItem { Content = $"{value}s", Tag = value });
        }

        int index = Array.IndexOf(allowedValues, currentValue);

        if (index >= 0)
        {
            combo.SelectedIndex = index;
        }
        else
        {
            ComboBoxItem customItem = new() { Content = $"{currentValue}s", Tag = currentValue };
            combo.Items.Add(customItem);
            combo.SelectedItem = customItem;
        }
    }

    private void BuildWeekPlanSection()
    {
        // A failure with a null issue means no week plan was present; otherwise the issue text is
        // formatted into the "unreadable" message.
        if (!NvrWeekPlanCodec.TryParse(_fetchedWeekPlanRaw, out NvrWeekPlan? plan, out string? issue))
        {
            WeekPlanUnavailableText.Text = issue == null
                ? _locale.Get("nvrTab.weekPlanAbsent")
                : string.Format(_locale.Get("nvrTab.weekPlanUnreadable"), issue);

            WeekPlanUnavailableText.Visibility = Visibility.Visible;
            WeekPlanScroll.Visibility = Visibility.Collapsed;
            // Leaves _parsedWeekPlan null, so Save sends the raw week plan as fetched.
            return;
        }

        _parsedWeekPlan = plan;
        WeekPlanUnavailableText.Visibility = Visibility.Collapsed;
        WeekPlanScroll.Visibility = Visibility.Visible;

        // The checkbox is shown only when the plan carries the flag; TryReadEditedPlan relies on
        // its visibility to decide whether to write enabled or null.
        if (plan!.Enabled is bool enabled)
        {
            WeekPlanEnabledCheckBox.IsChecked = enabled;
            WeekPlanEnabledCheckBox.Visibility = Visibility.Visible;
        }

        // Both are cleared together so that a rebuild cannot leave stale day panels or map
        // entries.
        WeekPlanDaysPanel.Children.Clear();
        _dayRowPanels.Clear();

        // Sorting by id puts Monday first, whatever order the device used.
        foreach (NvrWeekPlanDay day in plan.Days.OrderBy(d => d.Id))
        {
            StackPanel dayCard = new() { Margin = new Thickness(0, 0, 0, 10) };

            DockPanel dayHeader = new() { Margin = new Thickness(0, 0, 0, 4) };

            // The Tag carries the day id that AddSegment_Click uses to look up the rows panel.
            Button addButton = new()
            {
                Content = _locale.Get("nvrTab.weekPlanAddSegment"),
                Padding = new Thickness(8, 2, 8, 2),
                Tag = day.Id,
            };
            addButton.Click += AddSegment_Click;
            // Docked right and added first, so the day title, as the last child, fills the
            // remaining width.
            DockPanel.SetDock(addButton, Dock.Right);
            dayHeader.Children.Add(addButton);

            dayHeader.Children.Add(new TextBlock
            {
                Text = DayName(day.Id),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            });

            dayCard.Children.Add(dayHeader);

            StackPanel segmentRowsPanel = new();
            // If two days share an id, the later one replaces the map entry, so only its rows are
            // read back on save.
            _dayRowPanels[day.Id] = segmentRowsPanel;

            foreach (NvrWeekPlanSegment seg in day.Segments)
            {
                segmentRowsPanel.Children.Add(BuildSegmentRow(seg));
            }

            dayCard.Children.Add(segmentRowsPanel);
            WeekPlanDaysPanel.Children.Add(dayCard);
        }
    }

    private string DayName(int dayId)
    {
        // Monday(1)..Sunday(7) use the standard names; Holiday(8) its own label.
        return dayId is >= 1 and <= 8 ? _locale.Get(DayKeys[dayId - 1]) : dayId.ToString();
    }

    /// <summary>
    /// Builds one row: begin label and box, end label and box, arming combo, and remove button. The
    /// "begin" and "end" Tags let TryReadEditedPlan find the boxes, and RemoveSegment_Click relies
    /// on the button being a direct child of this row.
    /// </summary>
    private UIElement BuildSegmentRow(NvrWeekPlanSegment seg)
    {
        StackPanel row = new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 4),
        };

        row.Children.Add(new TextBlock
        {
            Text = _locale.Get("nvrTab.weekPlanBegin"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        });

        TextBox beginBox = new() { Text = ToHhMm(seg.BeginMinutes), Width = 64, Padding = new Thickness(4, 2, 4, 2), Tag = "begin" };
        row.Children.Add(beginBox);

        row.Children.Add(new TextBlock
        {
            Text = _locale.Get("nvrTab.weekPlanEnd"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 4, 0),
        });

        TextBox endBox = new() { Text = ToHhMm(seg.EndMinutes), Width = 64, Padding = new Thickness(4, 2, 4, 2), Tag = "end" };
        row.Children.Add(endBox);

        ComboBox armingBox = new() { Width = 150, Margin = new Thickness(8, 0, 0, 0), Tag = "arming" };

        for (int i = 0; i < ArmingValues.Length; i++)
        {
            armingBox.Items.Add(new ComboBoxItem { Content = _locale.Get(ArmingKeys[i]), Tag = ArmingValues[i] });
        }

        // An arming value not in ArmingValues is appended as a raw-number item (for example, 7
        // shows as "7" with Tag 7), so it is preserved on save.
        int armingIndex = Array.IndexOf(ArmingValues, seg.ArmingType);

        if (armingIndex >= 0)
        {
            armingBox.SelectedIndex = armingIndex;
        }
        else
        {
            ComboBoxItem customItem = new() { Content = seg.ArmingType.ToString(), Tag = seg.ArmingType };
            armingBox.Items.Add(customItem);
            armingBox.SelectedItem = customItem;
        }

        row.Children.Add(armingBox);

        Button removeButton = new()
        {
            Content = _locale.Get("nvrTab.weekPlanRemoveSegment"),
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(8, 2, 8, 2),
        };
        removeButton.Click += RemoveSegment_Click;
        row.Children.Add(removeButton);

        return row;
    }

    /// <summary>
    /// Splits by integer division and remainder: 570 gives "09:30", and 1440 gives "24:00".
    /// </summary>
    private static string ToHhMm(int minutes) => $"{minutes / 60:D2}:{minutes % 60:D2}";

    private void AddSegment_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks whose sender lacks an int day-id Tag or whose day has no registered
        // panel.
        if (sender is not Button { Tag: int dayId } || !_dayRowPanels.TryGetValue(dayId, out StackPanel? rowsPanel))
        {
            return;
        }

        // At most 8 segments per day.
        if (rowsPanel.Children.Count >= 8)
        {
            // Each child of the panel is one segment row, so the count is the number of segments.
            ShowError(_locale.Get("nvrTab.weekPlanDayFull"));
            return;
        }

        ClearError();
        // A new row starts at 00:00 to 00:00 with arming value 0, the first combo entry.
        rowsPanel.Children.Add(BuildSegmentRow(new NvrWeekPlanSegment(0, 0, 0)));
    }

    private void RemoveSegment_Click(object sender, RoutedEventArgs e)
    {
        // The remove button is a direct child of its own row StackPanel, which is itself a direct child of the day's
        // segment-rows StackPanel -- removing the row that contains this button.
        if (sender is not Button btn
            || btn.Parent is not StackPanel row
            || row.Parent is not StackPanel rowsPanel)
        {
            return;
        }

        // Once detached, the row is no longer seen by TryReadEditedPlan, which walks the panel's
        // children.
        rowsPanel.Children.Remove(row);
        ClearError();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The seconds are read from the selected item's Tag; the result is null when nothing is
        // selected.
        int? preRecord = (PreRecordBox.SelectedItem as ComboBoxItem)?.Tag as int?;
        int? postRecord = (PostRecordBox.SelectedItem as ComboBoxItem)?.Tag as int?;

        if (preRecord == null || postRecord == null)
        {
            ShowError(_locale.Get("nvrTab.invalidRecordSeconds"));
            return;
        }

        // By default the fetched JSON is sent back unchanged, including when it is null.
        System.Text.Json.JsonElement? weekPlanToSend = _fetchedWeekPlanRaw;

        // The plan is rebuilt from the editor only when the editor was built and there is raw JSON
        // to patch into.
        if (_parsedWeekPlan != null && _fetchedWeekPlanRaw is { } fetched)
        {
            if (!TryReadEditedPlan(out NvrWeekPlan editedPlan, out string? readError))
            {
                ShowError(readError!);
                return;
            }

            // Any returned message blocks the save; all messages are shown one per line.
            IReadOnlyList<string> issues = NvrWeekPlanCodec.Validate(editedPlan);

            if (issues.Count > 0)
            {
                ShowError(string.Join(Environment.NewLine, issues));
                return;
            }

            weekPlanToSend = NvrWeekPlanCodec.Patch(fetched, editedPlan);
        }

        try
        {
            // Disabled while the request is awaited; the finally block re-enables it, and the
            // window closes only when the request succeeds.
            SaveButton.IsEnabled = false;

            NvrRecordSchedule schedule = new(
                Enabled: EnabledCheckBox.IsChecked ?? false,
                PreRecordSeconds: preRecord,
                PostRecordSeconds: postRecord,
                WeekPlanRaw: weekPlanToSend);

            await _nvrClient.SetRecordScheduleAsync(_nvrId, _channelId, schedule);
            Close();
        }
        catch (NvrException ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds one day per entry in _dayRowPanels and one segment per row, parsing the begin and end
    /// text with TryParseClock. The first unreadable time aborts with a single message; a day with
    /// no rows yields an empty segment list.
    /// </summary>
    private bool TryReadEditedPlan(out NvrWeekPlan plan, out string? error)
    {
        plan = null!;
        error = null;

        List<NvrWeekPlanDay> days = new();

        foreach (KeyValuePair<int, StackPanel> dayEntry in _dayRowPanels)
        {
            List<NvrWeekPlanSegment> segments = new();

            foreach (StackPanel row in dayEntry.Value.Children.OfType<StackPanel>())
            {
                List<TextBox> textBoxes = row.Children.OfType<TextBox>().ToList();
                string? beginText = textBoxes.FirstOrDefault(tb => (string?)tb.Tag == "begin")?.Text;
                string? endText = textBoxes.FirstOrDefault(tb => (string?)tb.Tag == "end")?.Text;

                if (!NvrWeekPlanCodec.TryParseClock(beginText, out int beginMinutes, out _)
                    || !NvrWeekPlanCodec.TryParseClock(endText, out int endMinutes, out _))
                {
                    error = _locale.Get("nvrTab.weekPlanInvalidTime");
                    return false;
                }

                ComboBox? armingBox = row.Children.OfType<ComboBox>().FirstOrDefault();
                // Falls back to arming value 0 when no combo or item is selected.
                int armingType = (armingBox?.SelectedItem as ComboBoxItem)?.Tag as int? ?? 0;

                segments.Add(new NvrWeekPlanSegment(beginMinutes, endMinutes, armingType));
            }

            days.Add(new NvrWeekPlanDay(dayEntry.Key, segments));
        }

        // The flag is written only if the plan had one when it was loaded; otherwise it is null.
        bool? enabled = WeekPlanEnabledCheckBox.Visibility == Visibility.Visible
            ? WeekPlanEnabledCheckBox.IsChecked ?? false
            : null;

        plan = new NvrWeekPlan(enabled, days);
        return true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void ClearError()
    {
        ErrorText.Text = string.Empty;
        ErrorText.Visibility = Visibility.Collapsed;
    }
}
