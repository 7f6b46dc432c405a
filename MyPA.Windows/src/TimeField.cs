using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MyPA.Tasks;
using MyPACore;

namespace MyPA
{
    /// <summary>
    /// A time with a menu: a field you type into, growing into a popup that suggests sensible choices and narrows
    /// while you type. <see cref="HoursOnly"/> makes it pick whole hours – the due time of a task the user later
    /// confirms on a timesheet wants nowhere near minutes.
    /// </summary>
    public sealed class TimeField : PickerField
    {
        public static readonly DependencyProperty TimeProperty = DependencyProperty.Register(
            nameof(Time), typeof(TimeSpan?), typeof(TimeField),
            new FrameworkPropertyMetadata(default(TimeSpan?),
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTimeChanged, CoerceTime));

        public static readonly DependencyProperty DateProperty = DependencyProperty.Register(
            nameof(Date), typeof(DateTime?), typeof(TimeField), new PropertyMetadata(null));

        public static readonly DependencyProperty StartTimeProperty = DependencyProperty.Register(
            nameof(StartTime), typeof(TimeSpan?), typeof(TimeField),
            new PropertyMetadata(null, (d, e) => ((TimeField)d).ShowTime()));

        public static readonly DependencyProperty HoursOnlyProperty = DependencyProperty.Register(
            nameof(HoursOnly), typeof(bool), typeof(TimeField), new PropertyMetadata(false));

        public static readonly DependencyProperty AllowNoneProperty = DependencyProperty.Register(
            nameof(AllowNone), typeof(bool), typeof(TimeField), new PropertyMetadata(true));

        public static readonly DependencyProperty NoneTextProperty = DependencyProperty.Register(
            nameof(NoneText), typeof(string), typeof(TimeField),
            new PropertyMetadata("No time", (d, e) => ((TimeField)d).ShowTime()));

        public static readonly RoutedEvent TimeChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(TimeChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TimeField));

        private TextBox _entry;
        private TextBlock _preview;
        private WrapPanel _chips;
        private PickerCellGrid _hours;
        private PickerCellGrid _minutes;
        private DockPanel _minuteHeader;
        private PickerButton _fineToggle;
        private TextBlock _summary;
        private PickerButton _noneButton;
        private TextBlock _workHint;
        private bool _fine;
        private TimeSpan _now;

        public bool HoursOnly
        {
            get => (bool)GetValue(HoursOnlyProperty);
            set => SetValue(HoursOnlyProperty, value);
        }

        public TimeField() => ShowTime();

        /// <summary>
        /// Time of day. Setting it is visual: the binding writes back through the property machinery, which
        /// raises <see cref="TimeChanged"/> and repaints – there is no separate "internal value" to fall out of
        /// step with, so the display cannot disagree with what is submitted.
        /// </summary>
        public TimeSpan? Time
        {
            get => (TimeSpan?)GetValue(TimeProperty);
            set => SetValue(TimeProperty, value);
        }

        /// <summary>Convenience for callers who deal in a formatted time rather than a <see cref="TimeSpan"/>.</summary>
        public string Text
        {
            get => Time.HasValue ? TimeFormat.Short(Time.Value) : string.Empty;
            set => Time = string.IsNullOrWhiteSpace(value)
                ? (TimeSpan?)null
                : TimeEntry.Parse(value, null);
        }

        public DateTime? Date
        {
            get => (DateTime?)GetValue(DateProperty);
            set => SetValue(DateProperty, value);
        }

        /// <summary>
        /// For a second time of the same day: the arrival is the departure plus the break, so with this set the
        /// days of the range start here and the end-time chip adds on. Whatever is in the box is not changed –
        /// moving the start does not restate the finish.
        /// </summary>
        public TimeSpan? StartTime
        {
            get => (TimeSpan?)GetValue(StartTimeProperty);
            set => SetValue(StartTimeProperty, value);
        }

        /// <summary>
        /// Optional rather than required: the due time of a task with a due date that is not on the timesheet
        /// carries none, and the field says so with a quiet "No time" instead of being forced to pick one.
        /// </summary>
        public bool AllowNone
        {
            get => (bool)GetValue(AllowNoneProperty);
            set => SetValue(AllowNoneProperty, value);
        }

        /// <summary>What a field with no time reads as.</summary>
        public string NoneText
        {
            get => (string)GetValue(NoneTextProperty);
            set => SetValue(NoneTextProperty, value);
        }

        public event RoutedEventHandler TimeChanged
        {
            add => AddHandler(TimeChangedEvent, value);
            remove => RemoveHandler(TimeChangedEvent, value);
        }

        protected override string IconData => "M 7,1 A 6,6 0 1 1 6.99,1 Z M 7,3.8 V 7 L 9.3,8.4";
        protected override TextBox EntryBox => _entry;

        private static CultureInfo Culture => CultureInfo.CurrentCulture;

        /// <summary>Whether the culture writes times on a 12-hour clock.</summary>
        private static bool IsTwelveHour
        {
            get
            {
                string pattern = Culture.DateTimeFormat.ShortTimePattern ?? "HH:mm";
                // A 12-hour clock needs lowercase h and no uppercase H anywhere in the short
                // pattern; a null pattern is treated as 24-hour.
                return pattern.IndexOf('h') >= 0 && pattern.IndexOf('H') < 0;
            }
        }

        private static object CoerceTime(DependencyObject d, object value)
        {
            // Anything that is not a TimeSpan, including null, coerces to null, meaning no time.
            if (!(value is TimeSpan span)) return null;
            // Any TimeSpan is a time of day: leftovers of previous arithmetic can be out of range, and a negative
            // remainder would otherwise stay negative.
            double minutes = Math.Round(span.TotalMinutes) % (24 * 60);
            if (minutes < 0) minutes += 24 * 60;
            return TimeSpan.FromMinutes(minutes);
        }

        private static void OnTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var field = (TimeField)d;
            field.ShowTime();
            field.RaiseEvent(new RoutedEventArgs(TimeChangedEvent));
        }

        /// <summary>The binding can change the value from underneath the popup: repaint what the user is looking at.</summary>
        private void ShowTime()
        {
            if (Time is TimeSpan time)
            {
                // After a start time, also show how long it lasts.
                string extra = null;
                // The length is only shown when the time is after the start; an end at or before
                // the start shows the time alone.
                if (StartTime is TimeSpan start && time > start)
                    extra = TimeEntry.Length(time - start);
                ShowValue(TimeFormat.Short(time), extra);
                return;
            }
            ShowValue(NoneText, null, muted: true);
        }

        /// <summary>
        /// SetCurrentValue keeps any binding on Time in place, where a plain set would replace it
        /// with a local value.
        /// </summary>
        private void SetTime(TimeSpan? time) => SetCurrentValue(TimeProperty, time);

        protected override bool OnClearKey()
        {
            // Returning false leaves the clear key to the base field when an empty value is not
            // allowed.
            if (!AllowNone) return false;
            SetTime(null);
            return true;
        }

        protected override FrameworkElement BuildPopup()
        {
            _entry = PickerParts.EntryBox("Type a time: 930, 2pm, 14:15, noon", out Grid entryRow);
            _entry.TextChanged += (s, e) => EntryChanged();

            _preview = PickerParts.Text(12, PickerCellGrid.Accent, FontWeights.SemiBold,
                new Thickness(10, 0, 0, 0));
            var entry = new Grid { Margin = new Thickness(12, 12, 12, 8) };
            entry.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            entry.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(_preview, 1);
            entry.Children.Add(entryRow);
            entry.Children.Add(_preview);

            _chips = new WrapPanel { Margin = new Thickness(12, 2, 8, 4) };

            // Working hours are whiter than the rest of the day rather than coloured – the day's range stays visible
            // while it is being used, where reading the hint is too much to ask of a time picker.
            _workHint = PickerParts.Text(10.5, PickerCellGrid.Faint);
            _workHint.Text = "Working hours in white";
            var hourHeader = new DockPanel { Margin = new Thickness(12, 8, 12, 5) };
            DockPanel.SetDock(_workHint, Dock.Right);
            hourHeader.Children.Add(_workHint);
            hourHeader.Children.Add(PickerParts.Heading("HOUR"));

            _hours = new PickerCellGrid
            {
                Columns = 8, CellWidth = double.NaN, CellHeight = 30, Gap = 3,
                Margin = new Thickness(12, 0, 12, 0)
            };
            _hours.CellClicked += c => PickHour((int)c.Value);

            _fineToggle = PickerButton.Link("5-minute steps", () =>
            {
                _fine = !_fine;
                ShowGrids();
            });
            var minuteHeader = new DockPanel { Margin = new Thickness(12, 8, 6, 3) };
            DockPanel.SetDock(_fineToggle, Dock.Right);
            minuteHeader.Children.Add(_fineToggle);
            minuteHeader.Children.Add(PickerParts.Heading("MINUTE"));
            _minuteHeader = minuteHeader;

            _minutes = new PickerCellGrid
            {
                Columns = 4, CellWidth = double.NaN, CellHeight = 34, Gap = 3, CellFontSize = 14,
                Margin = new Thickness(12, 0, 12, 12)
            };
            _minutes.CellClicked += c => PickMinute((int)c.Value);

            _summary = PickerParts.Text(12, PickerCellGrid.Ink, FontWeights.SemiBold);

            // "No time" clears the value and closes the popup.
            var clear = PickerParts.Text(12, PickerCellGrid.Muted, FontWeights.Normal, new Thickness(8, 4, 8, 4));
            clear.Text = "No time";
            _noneButton = new PickerButton(clear, radius: 6);
            _noneButton.Click += () => { SetTime(null); Close(focusField: true); };

            var footer = new DockPanel { Margin = new Thickness(14, 6, 8, 7), MinHeight = 26 };
            DockPanel.SetDock(_noneButton, Dock.Right);
            footer.Children.Add(_noneButton);
            footer.Children.Add(_summary);

            return new StackPanel
            {
                Width = 372,
                Children =
                {
                    entry,
                    _chips,
                    hourHeader,
                    _hours,
                    minuteHeader,
                    _minutes,
                    PickerParts.Rule(false),
                    footer
                }
            };
        }

        protected override void OnOpening(string typed)
        {
            // The clock is read once per opening so chips, grids and summary all agree on the same
            // "now" while the popup is open.
            _now = DateTime.Now.TimeOfDay;
            _entry.Text = typed ?? string.Empty;
            _noneButton.Visibility = AllowNone ? Visibility.Visible : Visibility.Collapsed;
            // In hours-only mode the minute grid is collapsed, and the hour grid takes its bottom
            // margin so the footer keeps its spacing.
            _minuteHeader.Visibility = _minutes.Visibility = HoursOnly ? Visibility.Collapsed : Visibility.Visible;
            _hours.Margin = new Thickness(12, 0, 12, HoursOnly ? 12 : 0);
            BuildChips();
            ShowGrids();
            // Runs last so the preview reflects the text carried in from the field when the popup
            // opened.
            EntryChanged();
        }

        private bool IsToday => (Date ?? DateTime.Today).Date == DateTime.Today;

        /// <summary>
        /// The likely times rather than every ten minutes of the day: durations after the start time, or – for
        /// today – now, shortly after, and the start and end of the working day while still ahead.
        /// </summary>
        private void BuildChips()
        {
            _chips.Children.Clear();
            var suggestions = new List<(string Label, TimeSpan Time)>();
            if (!HoursOnly)
            {
                if (StartTime is TimeSpan start)
                {
                    foreach (int minutes in new[] { 15, 30, 45, 60, 90, 120 })
                    {
                        TimeSpan t = start + TimeSpan.FromMinutes(minutes);
                        // Durations that would cross midnight are dropped rather than wrapping to
                        // the next morning.
                        if (t.TotalHours < 24)
                            suggestions.Add((TimeEntry.Length(TimeSpan.FromMinutes(minutes)), t));
                    }
                }
                else if (IsToday && !HoursOnly)
                {
                    var (workingStart, workingEnd) = WorkingDay();
                    suggestions.Add(("Now", TimeEntry.RoundUp(_now, 15)));
                    suggestions.Add(("In 30 min", TimeEntry.RoundUp(_now + TimeSpan.FromMinutes(30), 15)));
                    // Floor plus one gives the next whole hour. Example: at 14:05 this is 15:00;
                    // at 23:10 it is 24:00, which the 24-hour check below skips.
                    suggestions.Add(("Next hour", TimeSpan.FromHours(Math.Floor(_now.TotalHours) + 1)));
                    if (workingStart > _now) suggestions.Add(("Start of day", workingStart));
                    if (workingEnd > _now)
                        suggestions.Add(("End of day", workingEnd - TimeSpan.FromMinutes(30)));
                }
            }

            foreach ((string label, TimeSpan t) in suggestions)
            {
                // Suggestions at or past midnight are skipped; rounding up near the end of the day
                // can produce 24:00 or later.
                if (t.TotalHours >= 24) continue;
                var stack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 5, 10, 5) };
                var text = PickerParts.Text(12, PickerCellGrid.Muted, FontWeights.Normal, new Thickness(0, 0, 6, 0));
                text.Text = label;
                var time = PickerParts.Text(12, PickerCellGrid.Ink, FontWeights.SemiBold);
                time.Text = TimeFormat.Short(t);
                stack.Children.Add(text);
                stack.Children.Add(time);
                var chip = new PickerButton(stack, PickerField.Freeze(new SolidColorBrush(Color.FromRgb(0xF3, 0xF6, 0xFB))), radius: 14)
                {
                    Margin = new Thickness(0, 0, 5, 5)
                };
                // Copied to a local so each chip's handler holds its own time.
                TimeSpan picked = t;
                chip.Click += () => { SetTime(picked); Close(focusField: true); };
                _chips.Children.Add(chip);
            }
            _chips.Visibility = _chips.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>What to shade as inside the working day – from settings, so it agrees with the rest of the app.</summary>
        private (TimeSpan Start, TimeSpan End) WorkingDay()
        {
            try
            {
                float[,] hours = TimesheetWorkingHours.ArrayFor(MyPACore.Properties.Settings.Default, null);
                var (working, end) = TimesheetWorkingHours.ForDay(hours, (Date ?? DateTime.Today).Date);
                // An empty or inverted range from settings falls through to the default 9:00 to
                // 17:30.
                if (end > working) return (working, end);
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Time picker: no working hours to shade (" + ex.Message + ").");
            }
            // Also reached when reading the settings throws; the failure is only logged, so
            // shading never stops the picker opening.
            return (TimeSpan.FromHours(9), TimeSpan.FromHours(17.5));
        }

        private void ShowGrids()
        {
            var (working, end) = WorkingDay();
            TimeSpan? value = Time;
            bool twelve = IsTwelveHour;
            bool todayOnly = IsToday && !HoursOnly;

            var hours = new List<PickerCell>(24);
            for (int hour = 0; hour < 24; hour++)
            {
                TimeSpan start = TimeSpan.FromHours(hour);
                TimeSpan finish = TimeSpan.FromHours(hour + 1);
                // After a start time, the hours before it count as past.
                bool past = StartTime is TimeSpan s ? finish <= s : todayOnly && finish <= _now;
                // An hour counts as working when any part of it overlaps the working range, so
                // 17:00 to 18:00 is shaded in for a day ending at 17:30.
                bool workingHour = finish > working && start < end;
                hours.Add(new PickerCell
                {
                    Text = twelve ? (hour % 12 == 0 ? 12 : hour % 12) + (hour < 12 ? "a" : "p") : hour.ToString("00", Culture),
                    Value = hour,
                    Tooltip = TimeFormat.Short(start),
                    // Working hours: white with an outline rather than a coloured wash, so the day's range is
                    // visible while it is being read.
                    Framed = workingHour && !past,
                    Muted = !workingHour || past,
                    Shaded = !workingHour,
                    // A dot marks the current hour.
                    Dot = todayOnly && StartTime == null && (int)_now.TotalHours == hour,
                    Selected = value.HasValue && (int)value.Value.TotalHours == hour
                });
            }
            _hours.Cells = hours;

            int step = _fine ? 5 : 15;
            var minutes = new List<PickerCell>();
            // 15-minute steps give 4 cells in one row; 5-minute steps give 12 cells, laid out as 2
            // rows of 6.
            for (int m = 0; m < 60; m += step)
                minutes.Add(new PickerCell { Text = ":" + m.ToString("00", Culture), Value = m, Framed = true, Selected = value.HasValue && value.Value.Minutes == m });
            _minutes.Columns = _fine ? 6 : 4;
            _minutes.CellHeight = _fine ? 28 : 34;
            _minutes.CellFontSize = _fine ? 12 : 14;
            _minutes.Cells = minutes;
            // Column count and cell size change in place, so the grid is asked to measure again.
            _minutes.InvalidateMeasure();
            ((TextBlock)_fineToggle.Child).Text = _fine ? "Quarter hours" : "5-minute steps";
            ShowSummary();
        }

        private void ShowSummary()
        {
            TimeSpan? value = Time;
            if (!value.HasValue) { _summary.Text = NoneText; return; }
            if (StartTime is TimeSpan start)
            {
                _summary.Text = TimeFormat.Short(start) + " – " + TimeFormat.Short(value.Value) + "  ·  " +
                                (value.Value > start ? TimeEntry.Length(value.Value - start) : "ends before it starts");
                return;
            }
            if (IsToday && !HoursOnly)
                _summary.Text = TimeFormat.Short(value.Value) + "  ·  " +
                                (value.Value > _now ? "in " + TimeEntry.Length(value.Value - _now) : "already passed");
            else _summary.Text = TimeFormat.Short(value.Value);
        }

        private void EntryChanged()
        {
            string text = _entry.Text;
            if (string.IsNullOrWhiteSpace(text)) { _preview.Text = string.Empty; return; }
            TimeSpan? parsed = TimeEntry.Parse(text, Culture);
            _preview.Text = parsed.HasValue ? "→ " + TimeFormat.Short(parsed.Value) : "Not a time yet";
            _preview.Foreground = parsed.HasValue ? PickerCellGrid.Accent : PickerCellGrid.Faint;
        }

        private void PickHour(int hour)
        {
            // In hours-only mode picking an hour finishes the choice; otherwise the minute is kept
            // and the popup stays open for the minute grid.
            if (HoursOnly) { SetTime(TimeSpan.FromHours(hour)); Close(focusField: true); return; }
            int minute = Time?.Minutes ?? 0;
            SetTime(new TimeSpan(hour, minute, 0));
            ShowGrids();
        }

        private void PickMinute(int minute)
        {
            // A minute picked before any hour uses the default hour.
            int hour = Time.HasValue ? (int)Time.Value.TotalHours : DefaultHour();
            SetTime(new TimeSpan(hour, minute, 0));
            Close(focusField: true);
        }

        /// <summary>The hour a bare minute means: the next one along, or else the start of the working day.</summary>
        private int DefaultHour()
        {
            // Capped at 23 so a start or now in the last hour cannot produce hour 24.
            if (StartTime is TimeSpan start) return Math.Min(23, (int)start.TotalHours + 1);
            if (IsToday) return Math.Min(23, (int)_now.TotalHours + 1);
            return (int)WorkingDay().Start.TotalHours;
        }

        private void Nudge(int minutes)
        {
            TimeSpan fallback = StartTime ?? (IsToday ? TimeEntry.RoundUp(_now, 15) : WorkingDay().Start);
            // Nudging past midnight or below zero is wrapped back into the day by the Time
            // coercion, e.g. 23:50 plus 15 becomes 00:05.
            SetTime((Time ?? fallback) + TimeSpan.FromMinutes(minutes));
            ShowGrids();
        }

        protected override void OnPopupKey(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    // Return on an empty box just closes, leaving the current time as it is.
                    if (_entry.Text.Length > 0)
                    {
                        TimeSpan? parsed = TimeEntry.Parse(_entry.Text, Culture);
                        // Unparseable text keeps the popup open and swallows Return, so the typed
                        // text is not lost.
                        if (parsed == null) { e.Handled = true; return; }
                        // Hours-only truncates a typed time to its hour, e.g. 14:45 becomes 14:00.
                        SetTime(HoursOnly ? TimeSpan.FromHours((int)parsed.Value.TotalHours) : parsed);
                    }
                    Close(focusField: true);
                    e.Handled = true;
                    break;
                case Key.Up: Nudge(15); e.Handled = true; break;
                case Key.Down: Nudge(-15); e.Handled = true; break;
                case Key.Prior: Nudge(60); e.Handled = true; break;
                case Key.Next: Nudge(-60); e.Handled = true; break;
            }
        }
    }
}
