/*
 * Builds two views of recording data across channels, a row-per-channel timeline and a day-by-day
 * calendar, and fills both from CrossChannelTimelineBuilder results. Show gets a timeline for a
 * time window, writes the window and summary text, and adds one grid per channel row. Each grid
 * pairs a label column with a canvas track. Each track draws its bars whenever its size changes,
 * because bar positions scale with the track's actual width. ShowCalendar adds one cell per built
 * day and summarizes how many days hold recordings. Both methods clear earlier items first, so
 * each call replaces what an earlier call showed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Controls
{
    /// <summary>
    /// Renders the cross-channel timeline (per-channel rows) and the per-day
    /// recording calendar.
    /// </summary>
    public partial class CrossChannelTimelineView : UserControl
    {
        /// <summary>
        /// Source of every user-visible string; its entries are used as format strings filled with
        /// CurrentCulture values.
        /// </summary>
        private readonly LocaleCatalog _locale;
        private const double RowHeight = 20; // each channel row's pixel height
        private const double LabelColumnWidth = 280; // fixed width of the left-hand channel label column

        /// <summary>
        /// Until Show runs, the rows area shows the no-channels message and the window and calendar
        /// status lines stay blank.
        /// </summary>
        public CrossChannelTimelineView(LocaleCatalog locale)
        {
            InitializeComponent();
            _locale = locale;
            HeadingText.Text = _locale.Get("crossTimeline.heading");
            SubheadingText.Text = _locale.Get("crossTimeline.subheading");
            CalendarLabel.Text = _locale.Get("crossTimeline.calendarLabel");
            RowsStatusText.Text = _locale.Get("crossTimeline.noChannels");
            CalendarStatusText.Text = string.Empty;
            WindowText.Text = string.Empty;
        }

        /// <summary>
        /// Replaces the timeline with the per-channel rows built from
        /// <paramref name="channels"/>, clipped to the given body window.
        /// </summary>
        public void Show(IReadOnlyList<TimelineChannel> channels, DateTime windowStart, DateTime windowEnd)
        {
            var timeline = CrossChannelTimelineBuilder.Build(channels, windowStart, windowEnd);
            // Shows the window as reported by the built timeline, not the raw arguments.
            WindowText.Text = string.Format(CultureInfo.CurrentCulture,
                _locale.Get("crossTimeline.window"), timeline.WindowStart, timeline.WindowEnd);
            // Clearing before the empty check means a call with no channels also removes rows left
            // from an earlier call.
            RowItems.Items.Clear();

            if (!timeline.HasChannels)
            {
                RowsStatusText.Text = _locale.Get("crossTimeline.noChannels");
                return;
            }

            // For example, 5 rows of which 2 have recordings pass (5, 2) to the summary format.
            int totalWithRecordings = timeline.Rows.Count(r => r.HasRecordings);
            RowsStatusText.Text = string.Format(CultureInfo.CurrentCulture,
                _locale.Get("crossTimeline.rowsSummary"), timeline.Rows.Count, totalWithRecordings);

            foreach (var row in timeline.Rows)
            {
                RowItems.Items.Add(BuildRow(row));
            }
        }

        /// <summary>
        /// Replaces the capacity calendar with the per-day strip built from
        /// <paramref name="channels"/>; days with recordings are accented.
        /// </summary>
        public void ShowCalendar(IReadOnlyList<TimelineChannel> channels, DateOnly firstDay, DateOnly lastDay)
        {
            var days = CrossChannelTimelineBuilder.BuildCalendar(channels, firstDay, lastDay);
            CalendarItems.Items.Clear();
            foreach (var day in days)
            {
                CalendarItems.Items.Add(BuildDayCell(day));
            }

            // Counts the days that will be accented; with 4 of 31 days recorded the summary gets
            // (4, 31), and zero switches to the all-empty message.
            int dropped = days.Count(d => d.HasRecordings);
            CalendarStatusText.Text = dropped == 0
                ? _locale.Get("crossTimeline.calendarAllEmpty")
                : string.Format(CultureInfo.CurrentCulture,
                    _locale.Get("crossTimeline.calendarSummary"), dropped, days.Count);
        }

        /// <summary>
        /// Lays out one row: a fixed 280-pixel label column and a star-sized track. The label falls
        /// back to the channel id when Label is null, and the tooltip multiplies CoverageFraction
        /// by 100, so 0.25 shows as 25.
        /// </summary>
        private FrameworkElement BuildRow(CrossChannelTimelineRow row)
        {
            var grid = new Grid {Height = RowHeight, Margin = new Thickness(0, 0, 0, 3)};
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(LabelColumnWidth)});
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});

            var label = new TextBlock
            {
                Text = row.Label ?? row.ChannelId.ToString(CultureInfo.CurrentCulture),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("TextPrimaryBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = (row.Label ?? row.ChannelId.ToString(CultureInfo.CurrentCulture))
                          + Environment.NewLine
                          + string.Format(CultureInfo.CurrentCulture, _locale.Get("crossTimeline.rowTooltip"),
                              row.Segments.Count, row.CoverageFraction * 100)
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            var track = new Canvas
            {
                Height = RowHeight,
                Background = (Brush)FindResource("BgSecondaryBrush"),
                Tag = row
            };
            Grid.SetColumn(track, 1);
            grid.Children.Add(track);
            // Bars need the canvas's ActualWidth, which is zero before layout, so drawing waits
            // for SizeChanged and repeats on every resize; the lambda captures track and row, so
            // no lookup through Tag is needed.
            track.SizeChanged += (_, _) => RenderRow(track, row);
            return grid;
        }

        /// <summary>
        /// Redraws a track from scratch: it clears old children, then shows either an empty-row
        /// note or one bar per segment.
        /// </summary>
        private void RenderRow(Canvas canvas, CrossChannelTimelineRow row)
        {
            canvas.Children.Clear();
            double width = canvas.ActualWidth;
            double height = canvas.ActualHeight;
            // Skips drawing while the canvas has no size yet; a later SizeChanged will draw it.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            if (!row.HasRecordings)
            {
                canvas.Children.Add(new TextBlock
                {
                    Text = _locale.Get("crossTimeline.rowEmpty"),
                    FontSize = 10,
                    Margin = new Thickness(6, 3, 0, 0),
                    Foreground = (Brush)FindResource("TextMutedBrush")
                });
                return;
            }

            // Segment Left and Width are multiplied by the track width, so Left 0.25 and Width 0.1
            // on a 400-pixel track give a bar at x = 100 that is 40 pixels wide; Math.Max keeps
            // very short segments at least 1 pixel wide.
            foreach (var segment in row.Segments)
            {
                var bar = new Rectangle
                {
                    Width = Math.Max(1, segment.Width * width),
                    Height = height,
                    Fill = (Brush)FindResource("AccentBrush"),
                    Opacity = segment.ClippedAtStart || segment.ClippedAtEnd ? 0.55 : 0.9,
                    ToolTip = DescribeSegment(segment)
                };
                Canvas.SetLeft(bar, segment.Left * width);
                Canvas.SetTop(bar, 0);
                canvas.Children.Add(bar);
            }
        }

        /// <summary>
        /// Makes a 34-pixel square per day. Recorded days use the accent background, and their
        /// tooltip adds the segment count and the duration in hours. The tooltip date is always
        /// yyyy-MM-dd in invariant culture, while the cell shows only the day of the month.
        /// </summary>
        private FrameworkElement BuildDayCell(CalendarDay day)
        {
            var border = new Border
            {
                Width = 34,
                Height = 34,
                Margin = new Thickness(0, 0, 4, 4),
                CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)FindResource("BorderBrush"),
                Background = (Brush)FindResource(day.HasRecordings ? "AccentBrush" : "BgSecondaryBrush"),
                Opacity = day.HasRecordings ? 0.85 : 1.0,
                ToolTip = day.HasRecordings
                    ? string.Format(CultureInfo.CurrentCulture,
                        _locale.Get("crossTimeline.dayTooltip"),
                        day.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        day.SegmentCount,
                        day.RecordedDuration.TotalHours)
                    : string.Format(CultureInfo.CurrentCulture,
                        _locale.Get("crossTimeline.dayEmptyTooltip"),
                        day.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
            };
            border.Child = new TextBlock
            {
                Text = day.Date.Day.ToString(CultureInfo.CurrentCulture),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)FindResource("TextPrimaryBrush")
            };
            return border;
        }

        /// <summary>
        /// Builds a bar tooltip from the file's Begin and End; the clipped note is added only when
        /// either edge was cut, otherwise an empty string fills that slot.
        /// </summary>
        private string DescribeSegment(RecordingTimelineSegment segment)
        {
            string extra = segment.ClippedAtStart || segment.ClippedAtEnd
                ? _locale.Get("crossTimeline.segmentClipped")
                : string.Empty;
            return string.Format(CultureInfo.CurrentCulture,
                _locale.Get("crossTimeline.segmentTooltip"),
                segment.File.Begin, segment.File.End, extra);
        }
    }
}
