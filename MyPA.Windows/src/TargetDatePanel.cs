/*
 * Builds a popup panel for choosing a task's target date and, optionally, its start date. Show
 * takes a request, resets the per-request state and rebuilds the timeline strip and the start-chip
 * row. After that, every hover, click, key press or field edit changes _due, _start or _preview
 * and then calls Refresh, which repaints the big date, the day cells, the tiles, the chips and the
 * readout from those fields. Pick commits at once unless the day cannot be targeted; in that case
 * it shows a warning and Apply becomes the confirming step. The _quiet flag stops the date-field
 * handlers from firing while code writes to those fields itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MyPA.Tasks;

namespace MyPA
{
    // The set-target-date popup: the due date as a timeline. Day cells sit under block tiles
    // and month tiles, each tile with its own target date. Clicking a cell or a tile sets the
    // date and closes the popup.
    public sealed class TargetDatePanel : Border
    {
        /// <summary>
        /// Fill for the days between the start and the shown date, except not-working and
        /// travelling days.
        /// </summary>
        private static readonly Brush SpanBrush = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(219, 234, 254)));
        /// <summary>
        /// Fill for the day under the mouse or keyboard preview, so it looks different from the
        /// accent used for the committed date.
        /// </summary>
        private static readonly Brush PreviewBrush = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(147, 180, 245)));
        private static readonly Brush NotWorkingBrush = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(217, 220, 225)));
        private static readonly Brush TravellingBrush = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(255, 224, 178)));
        /// <summary>
        /// Used for the thick top border of work-session cells and for the matching legend key.
        /// </summary>
        private static readonly Brush SessionBrush = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(46, 125, 50)));
        /// <summary>
        /// Red used when the old due date or the shown date falls before today.
        /// </summary>
        private static readonly Brush Overdue = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(196, 43, 28)));
        private static readonly Brush Warning = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(138, 90, 0)));

        /// <summary>
        /// Raised by Commit with the chosen values, and by the "No target date" link with Clear
        /// set.
        /// </summary>
        public event EventHandler<TargetDateResult> Chosen;
        /// <summary>
        /// Raised by the Cancel button, by Escape, and by Commit when no due date is set.
        /// </summary>
        public event EventHandler Cancelled;

        private readonly TextBlock _title;
        private readonly TextBlock _was;
        private readonly TextBlock _big;
        private readonly TextBlock _rel;
        private readonly TextBlock _stubLeft;
        private readonly TextBlock _stubRight;
        private readonly Grid _strip;
        /// <summary>
        /// One entry per strip tile, month tiles first and then block tiles, holding the date range
        /// the tile covers and its target. Refresh uses the range to highlight tiles; MoveKeyboard
        /// filters out the small month tiles.
        /// </summary>
        private readonly List<(Tile Tile, DateTime First, DateTime Last, DateTime Target)> _tiles = new List<(Tile, DateTime, DateTime, DateTime)>();
        /// <summary>
        /// Day cells paired with their timeline day, in column order, so Refresh can recolour them
        /// without rebuilding.
        /// </summary>
        private readonly List<(Border Cell, TargetDay Day)> _cells = new List<(Border, TargetDay)>();

        private readonly TextBlock _readout;
        private readonly TextBlock _warning;
        private readonly DateField _otherDate;
        private readonly CheckBox _byTime;
        private readonly TimeField _time;
        private readonly WrapPanel _startRow;
        private readonly DateField _startDate;
        /// <summary>
        /// Start chips with the start each one sets; a null start means "keep each task's existing
        /// start".
        /// </summary>
        private readonly List<(PickerButton Button, DateTime? Start)> _startChoices = new List<(PickerButton, DateTime?)>();
        private readonly PickerButton _clear;

        private TargetDateRequest _request;
        /// <summary>
        /// The committed target date. Pick, ChooseStart and the other-date handler keep it on or
        /// after _start.
        /// </summary>
        private DateTime? _due;
        private DateTime? _start;
        /// <summary>
        /// True only after the user explicitly picks a start. Commit sends Start only in that case,
        /// so an untouched start is left as it is.
        /// </summary>
        private bool _startChosen;
        /// <summary>
        /// Date under the mouse or the keyboard cursor; while it is set, Refresh shows it in place
        /// of _due.
        /// </summary>
        private DateTime? _preview;
        /// <summary>
        /// Set while code writes to the date fields, so their SelectedDateChanged handlers do not
        /// treat the write as user input.
        /// </summary>
        private bool _quiet;
        /// <summary>
        /// Index into MoveKeyboard's list of non-small tiles; -1 means keyboard navigation has not
        /// started since Show.
        /// </summary>
        private int _keyboardTile = -1;

        /// <summary>
        /// Read on every use, so a panel left open past midnight uses the new day.
        /// </summary>
        private static DateTime Today => DateTime.Today;
        private static System.Globalization.CultureInfo Culture => System.Globalization.CultureInfo.CurrentCulture;

        /// <summary>
        /// Builds the fixed layout once; the strip contents and start chips depend on the request
        /// and are built in Show.
        /// </summary>
        public TargetDatePanel()
        {
            Background = Brushes.Transparent;
            Padding = new Thickness(16, 12, 16, 12);
            Width = 640;
            // Lets the panel itself hold focus, so arrows, Enter and Escape reach
            // Panel_PreviewKeyDown even when no child field is focused.
            Focusable = true;
            FocusVisualStyle = null;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            _title = PickerParts.Text(12, PickerCellGrid.Muted);
            _title.TextTrimming = TextTrimming.CharacterEllipsis;
            _was = PickerParts.Text(11, PickerCellGrid.Muted, margin: new Thickness(12, 0, 0, 0));
            var head = new DockPanel();
            DockPanel.SetDock(_was, Dock.Right);
            head.Children.Add(_was);
            head.Children.Add(_title);

            var heading = PickerParts.Text(13, PickerCellGrid.Muted);
            heading.Text = "Target date";
            heading.VerticalAlignment = VerticalAlignment.Bottom;
            heading.Margin = new Thickness(0, 0, 10, 3);
            _big = new TextBlock
            {
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = PickerCellGrid.Ink,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            _rel = PickerParts.Text(12, PickerCellGrid.Faint, margin: new Thickness(10, 0, 0, 3));
            _rel.VerticalAlignment = VerticalAlignment.Bottom;
            var dateRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 2, 0, 10)
            };
            dateRow.Children.Add(heading);
            dateRow.Children.Add(_big);
            dateRow.Children.Add(_rel);

            _strip = new Grid { SnapsToDevicePixels = true };
            // Three strip rows: month tiles (0), block tiles (1) and day cells (2). BuildStrip
            // places elements by these row indexes.
            _strip.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            _strip.RowDefinitions.Add(new RowDefinition { Height = new GridLength(38) });
            _strip.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16) });
            // Leaving the strip drops the preview, so the big date and readout fall back to the
            // committed date.
            _strip.MouseLeave += (s, e) => Preview(null);
            // The stubs show an arrow only when the span starts before today or the shown date
            // lies past the timeline's end; Refresh sets this.
            _stubLeft = Stub("Started before today");
            _stubRight = Stub("After the end of the timeline");
            var stripRow = new DockPanel();
            DockPanel.SetDock(_stubLeft, Dock.Left);
            DockPanel.SetDock(_stubRight, Dock.Right);
            stripRow.Children.Add(_stubLeft);
            stripRow.Children.Add(_stubRight);
            stripRow.Children.Add(new Border
            {
                BorderBrush = PickerCellGrid.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Child = _strip,
                ClipToBounds = true
            });

            _readout = PickerParts.Text(11, PickerCellGrid.Faint);
            var legend = new StackPanel { Orientation = Orientation.Horizontal };
            legend.Children.Add(LegendKey(NotWorkingBrush, null, "Not working"));
            legend.Children.Add(LegendKey(TravellingBrush, null, "Travelling"));
            legend.Children.Add(LegendKey(Brushes.White, SessionBrush, "Work session"));
            var readoutRow = new DockPanel { Margin = new Thickness(20, 5, 20, 0) };
            DockPanel.SetDock(legend, Dock.Right);
            readoutRow.Children.Add(legend);
            readoutRow.Children.Add(_readout);

            _warning = PickerParts.Text(12, Warning, margin: new Thickness(0, 8, 0, 0));
            _warning.TextWrapping = TextWrapping.Wrap;

            _otherDate = new DateField { Width = 200, Height = 30, Margin = new Thickness(8, 0, 18, 0) };
            _otherDate.SelectedDateChanged += (s, e) =>
            {
                // A cleared field never clears _due; only the "No target date" link sends a clear.
                if (_quiet || _otherDate.SelectedDate == null)
                    return;
                _due = _otherDate.SelectedDate.Value;
                // Pulls the start back so it never falls after the due date. For example, with a
                // start on the 12th, typing the 10th moves the start to the 10th.
                if (_start != null && _due != null && _start.Value > _due.Value)
                    _start = _due;
                // Unlike Pick, an edit here never commits. It only warns and repaints, leaving
                // Apply to confirm.
                ShowWarning();
                Refresh();
            };
            _byTime = new CheckBox
            {
                Content = "by",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            _time = new TimeField { Width = 110, Height = 30, IsEnabled = false, AllowNone = false };
            // The time field is editable only while "by" is checked, and Commit ignores the time
            // when the box is unchecked.
            _byTime.Checked += (s, e) => _time.IsEnabled = true;
            _byTime.Unchecked += (s, e) => _time.IsEnabled = false;
            var otherRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 10, 0, 0)
            };
            var label = PickerParts.Text(12, PickerCellGrid.Muted);
            label.Text = "Other date";
            otherRow.Children.Add(label);
            otherRow.Children.Add(_otherDate);
            otherRow.Children.Add(_byTime);
            otherRow.Children.Add(_time);

            _startRow = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 10, 0, 0)
            };
            _startDate = new DateField
            {
                Width = 150,
                Height = 26,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(4, 0, 0, 0)
            };
            _startDate.SelectedDateChanged += (s, e) =>
            {
                if (_quiet || _startDate.SelectedDate == null)
                    return;
                // A typed start goes through ChooseStart, so it counts as explicitly chosen and
                // may push the due date later.
                ChooseStart(_startDate.SelectedDate.Value);
            };

            // Show sets this link's visibility for each request; Hidden keeps its space in the
            // layout.
            _clear = PickerButton.Link("No target date", () => Chosen?.Invoke(this, new TargetDateResult { Clear = true }));
            _clear.Margin = new Thickness(-8, 0, 0, 0);
            var cancel = ActionButton("Cancel", false, () => Cancelled?.Invoke(this, EventArgs.Empty));
            // Apply commits the current _due; Enter does the same when no tile has keyboard focus.
            var apply = ActionButton("Apply", true, Commit);
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            actions.Children.Add(cancel);
            actions.Children.Add(apply);
            var buttons = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(actions, Dock.Right);
            buttons.Children.Add(actions);
            buttons.Children.Add(_clear);

            var stack = new StackPanel();
            stack.Children.Add(head);
            stack.Children.Add(dateRow);
            stack.Children.Add(stripRow);
            stack.Children.Add(readoutRow);
            stack.Children.Add(_warning);
            var rule = PickerParts.Rule();
            rule.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(rule);
            stack.Children.Add(otherRow);
            stack.Children.Add(_startRow);
            stack.Children.Add(buttons);
            Child = stack;
            // Uses the tunnelling event, so arrows, Enter and Escape are handled before child
            // controls see them; text boxes are exempted in the handler.
            PreviewKeyDown += Panel_PreviewKeyDown;
        }

        public void Show(TargetDateRequest request)
        {
            // Resets all per-request state before building. A null request throws, and nothing is
            // repainted until Show has run, because Refresh returns early without a request.
            _request = request ?? throw new ArgumentNullException(nameof(request));
            // Stored date-only; the due date's time of day is dropped here and handled through the
            // reminder and time field.
            _due = request.Due?.Date;
            _start = request.Start?.Date;
            _startChosen = false;
            _preview = null;
            _keyboardTile = -1;
            _title.Text = request.Title ?? string.Empty;
            _clear.Visibility = request.AllowNone ? Visibility.Visible : Visibility.Hidden;
            if (request.Due != null)
            {
                bool overdue = request.Due.Value.Date < Today;
                // For example, a due date of yesterday reads "Was <short date> · overdue" in red.
                _was.Text = "Was " + Short(request.Due.Value) + (overdue ? " · overdue" : "");
                _was.Foreground = overdue ? Overdue : PickerCellGrid.Muted;
            }
            else
            {
                _was.Text = "No target date yet";
                _was.Foreground = PickerCellGrid.Muted;
            }
            // Quiet while seeding the fields, so setting _otherDate does not run its handler
            // against the previous request's strip.
            _quiet = true;
            try
            {
                _otherDate.SelectedDate = _due;
                // The reminder counts as a due time only when it falls on the same calendar day as
                // Due. In that case the box is checked and the time prefilled; otherwise 17:00 is
                // shown disabled.
                bool timed = request.Reminder != null && request.Due != null
                    && request.Reminder.Value.Date == request.Due.Value.Date;
                _byTime.IsChecked = timed;
                _time.IsEnabled = timed;
                _time.Time = timed ? request.Reminder.Value.TimeOfDay : TimeSpan.FromHours(17);
                _startDate.Visibility = Visibility.Collapsed;
            }
            finally { _quiet = false; }
            // The warning returns only after a Pick or an other-date edit lands on a day that
            // cannot be targeted.
            _warning.Text = string.Empty;
            _warning.Visibility = Visibility.Collapsed;
            // The strip is built before Refresh because Refresh reads _cells and _tiles.
            BuildStrip(request.Timeline);
            BuildStartRow();
            Refresh();
        }

        // Month tiles on the top row, block tiles in the middle row, one cell per day below.
        private void BuildStrip(TargetDateTimeline timeline)
        {
            // Clears both the visuals and the lookup lists, so a repeated Show does not stack old
            // tiles or cells.
            _strip.Children.Clear();
            _strip.ColumnDefinitions.Clear();
            _tiles.Clear();
            _cells.Clear();
            var days = timeline.Days;
            // Maps each timeline date to its column. Every block day, month first day and
            // block.First must appear in timeline.Days, or the lookups below throw
            // KeyNotFoundException.
            var columnOfDay = new Dictionary<DateTime, int>();
            for (int i = 0; i < days.Count; i++)
                columnOfDay[days[i].Date] = i;
            // Each block's width is split evenly across its days. For example, a four-day ThisWeek
            // block gets max(64, 112) = 112, so each column gets 28. Days in no block stay at 0.
            var widths = new double[days.Count];
            foreach (var block in timeline.Blocks)
            {
                double width = BlockWidth(block);
                foreach (var day in block.Days)
                    widths[columnOfDay[day.Date]] = width / block.Days.Count;
            }
            foreach (double width in widths)
                _strip.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(Math.Max(width, 1), GridUnitType.Star)
                });
            foreach (var month in timeline.Months)
            {
                string name = month.Month.ToString("MMMM", Culture);
                // Small month tiles are skipped by keyboard navigation and are never painted
                // solid-selected.
                var tile = new Tile(this, "End of " + name, null, true)
                {
                    ToolTip = "Target " + Long(month.Target)
                };
                AddToStrip(tile, 0, columnOfDay[month.Days[0].Date], month.Days.Count);
                // The recorded range runs from the month's first to its last day on the timeline,
                // which Refresh uses to decide highlighting.
                _tiles.Add((tile, month.Days[0].Date, month.Days[month.Days.Count - 1].Date, month.Target));
                tile.Target = month.Target;
            }
            foreach (var block in timeline.Blocks)
            {
                var tile = new Tile(this, BlockLabel(block), BlockSub(block), false)
                {
                    ToolTip = "Target " + Long(block.Target)
                };
                tile.Target = block.Target;
                // The tile spans block.Days.Count columns starting at block.First, which assumes
                // the block's days are contiguous on the timeline.
                AddToStrip(tile, 1, columnOfDay[block.First], block.Days.Count);
                _tiles.Add((tile, block.First, block.Last, block.Target));
            }
            for (int i = 0; i < days.Count; i++)
            {
                var day = days[i];
                // Work-session days get a 3-pixel green top border. The first column has no left
                // border, so it does not double the strip's outer border.
                var cell = new Border
                {
                    BorderBrush = day.Kind == TargetDayKind.WorkSession ? SessionBrush : PickerCellGrid.Line,
                    BorderThickness = day.Kind == TargetDayKind.WorkSession
                        ? new Thickness(i != 0 ? 1 : 0, 3, 0, 0)
                        : new Thickness(i != 0 ? 1 : 0, 1, 0, 0),
                    Cursor = Cursors.Hand,
                    ToolTip = Long(day.Date) + (Note(day) != null ? " · " + Note(day) : string.Empty)
                };
                var cellDate = day.Date;
                cell.MouseEnter += (s, e) => Preview(cellDate);
                // The click is marked handled, and Pick may commit and close the popup straight
                // away.
                cell.MouseLeftButtonUp += (s, e) => { e.Handled = true; Pick(cellDate); };
                Grid.SetRow(cell, 2);
                Grid.SetColumn(cell, i);
                _strip.Children.Add(cell);
                _cells.Add((cell, day));
            }
        }

        /// <summary>
        /// Returns a relative weight used as the star size. A default block of ten days gives
        /// max(44, 96) = 96; one of two days gives max(44, 19.2) = 44.
        /// </summary>
        private static double BlockWidth(TargetBlock block)
        {
            switch (block.Kind)
            {
                case TargetBlockKind.Today: return 52;
                case TargetBlockKind.Tomorrow: return 62;
                // 28 per day with a floor of 64: one day gives 64 and three days give 84.
                case TargetBlockKind.ThisWeek: return Math.Max(64, 28 * block.Days.Count);
                case TargetBlockKind.SessionDay: return 70;
                case TargetBlockKind.NextWeek: return 104;
                default: return Math.Max(44, 48 * block.Days.Count / 5.0);
            }
        }

        /// <summary>
        /// Session days are labelled with their weekday name; other blocks without a fixed name
        /// show their first date as "d MMM".
        /// </summary>
        private string BlockLabel(TargetBlock block)
        {
            switch (block.Kind)
            {
                case TargetBlockKind.Today: return "Today";
                case TargetBlockKind.Tomorrow: return "Tomorrow";
                case TargetBlockKind.ThisWeek: return "This week";
                case TargetBlockKind.SessionDay: return block.First.ToString("dddd", Culture);
                case TargetBlockKind.NextWeek: return "Next week";
                default: return block.First.ToString("d MMM", Culture);
            }
        }

        private string BlockSub(TargetBlock block)
        {
            // Under the label, session days say "work session" and every other block shows the day
            // its target falls on.
            return block.Kind == TargetBlockKind.SessionDay ? "work session" : block.Target.ToString("ddd d", Culture);
        }

        private void AddToStrip(UIElement element, int row, int column, int span)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            // The span is clamped to at least one column, so an empty range still occupies a cell.
            Grid.SetColumnSpan(element, Math.Max(1, span));
            _strip.Children.Add(element);
        }

        /// <summary>
        /// Chip order: an existing-start or "as they are" chip when it applies, then today,
        /// tomorrow, next week and "other…".
        /// </summary>
        private void BuildStartRow()
        {
            _startRow.Children.Clear();
            _startChoices.Clear();
            var label = PickerParts.Text(11, PickerCellGrid.Faint, margin: new Thickness(0, 0, 4, 0));
            label.Text = "Start";
            _startRow.Children.Add(label);

            var timeline = _request.Timeline;
            // "Tomorrow" is the timeline's second day, which may not be the calendar's next day;
            // in that case the chip shows that day's weekday in lowercase.
            var tomorrow = timeline.Days.Skip(1).FirstOrDefault()?.Date;
            var nextMonday = Tasks.TaskScheduleResolver.GetStartOfNextWeek(Today);
            // The first timeline day on or after TaskScheduleResolver's start of next week; null
            // when the timeline ends before that.
            var nextWeek = timeline.Days.FirstOrDefault(d => d.Date >= nextMonday)?.Date;
            var start = _request.Start?.Date;
            // For several tasks, the null chip leaves each task with its own start.
            if (_request.SeveralTasks)
            {
                AddStartChoice("as they are", null);
            }
            else if (start != null
                     && start.Value != Today
                     && start.Value != tomorrow
                     && start.Value != nextWeek)
            {
                // A single task whose start matches none of the fixed chips gets its own chip, so
                // it can be reselected. Past starts are prefixed with "started".
                AddStartChoice(start.Value < Today ? "started " + start.Value.ToString("ddd d", Culture) : start.Value.ToString("ddd d", Culture), start);
            }
            AddStartChoice("today", Today);
            if (tomorrow != null)
                AddStartChoice(tomorrow.Value == Today.AddDays(1) ? "tomorrow" : tomorrow.Value.ToString("dddd", Culture).ToLower(Culture), tomorrow);
            // Skips "next week" when it is the same day as the tomorrow chip, so no two chips set
            // one date.
            if (nextWeek != null && nextWeek != tomorrow)
                AddStartChoice("next week", nextWeek);
            var other = Chip("other…");
            // Shows the start field, seeds it quietly with the current start or today, and opens
            // it through the dispatcher at Input priority, after the visibility change has been
            // laid out.
            other.Click += () =>
            {
                _startDate.Visibility = Visibility.Visible;
                _quiet = true;
                _startDate.SelectedDate = _start ?? Today;
                _quiet = false;
                Dispatcher.BeginInvoke(new Action(() => _startDate.Open()), System.Windows.Threading.DispatcherPriority.Input);
            };
            _startRow.Children.Add(other);
            _startRow.Children.Add(_startDate);
        }

        private void AddStartChoice(string text, DateTime? start)
        {
            var chip = Chip(text);
            // A null chip restores the request's own start and unmarks it as chosen, so Commit
            // sends no Start.
            chip.Click += () =>
            {
                if (start != null)
                    ChooseStart(start.Value);
                else
                {
                    _start = _request.Start?.Date;
                    _startChosen = false;
                    Refresh();
                }
            };
            _startRow.Children.Add(chip);
            _startChoices.Add((chip, start));
        }

        /// <summary>
        /// A start later than the due date drags the due date with it; for example, due on the 10th
        /// and start on the 12th gives due on the 12th. No warning is shown here.
        /// </summary>
        private void ChooseStart(DateTime start)
        {
            _start = start.Date;
            _startChosen = true;
            if (_due != null && _start > _due)
                _due = _start;
            Refresh();
        }

        internal void Preview(DateTime? date)
        {
            // Repeated MouseEnter events on the same date skip the repaint.
            if (_preview == date)
                return;
            _preview = date;
            Refresh();
        }

        internal void Pick(DateTime date)
        {
            // Sets the due date, pulls the start back if needed and drops the preview, so Refresh
            // shows the committed date.
            _due = date.Date;
            if (_start != null && _due != null && _start.Value > _due.Value)
                _start = _due;
            _preview = null;
            // When DayOn has no entry for the date, the day is treated as targetable and the pick
            // commits.
            var day = _request.Timeline.DayOn(date);
            if (day != null && !day.CanTarget)
            {
                // One click is still a confirmation: show the warning and make Apply the second.
                ShowWarning();
                Refresh();
                return;
            }
            Commit();
        }

        private void Commit()
        {
            // With no due date there is nothing to choose, so the panel reports a cancel instead.
            if (_due == null)
            {
                Cancelled?.Invoke(this, EventArgs.Empty);
                return;
            }
            // Works out again whether the original due day carried a time. ClearTime is true only
            // if it did and the box is now unchecked; for example, a 14:00 reminder on the due day
            // with the box unchecked gives ClearTime true and Time null.
            bool timed = _request.Reminder != null && _request.Due != null
                && _request.Reminder.Value.Date == _request.Due.Value.Date;
            bool keepTime = _byTime.IsChecked == true && _time.Time != null;
            Chosen?.Invoke(this, new TargetDateResult
            {
                Due = _due.Value,
                Start = _startChosen ? _start : null,
                Time = keepTime ? _time.Time : null,
                ClearTime = timed && !keepTime
            });
        }

        private void ShowWarning()
        {
            // The warning shows only for a day that cannot be targeted and has a note; otherwise
            // it is cleared and collapsed.
            var day = _due == null ? null : _request.Timeline.DayOn(_due.Value);
            var note = day != null && !day.CanTarget ? Note(day) : null;
            _warning.Text = note == null ? string.Empty : "You're " + note + " on " + Long(_due.Value) + ". Apply to keep it anyway.";
            _warning.Visibility = note == null ? Visibility.Collapsed : Visibility.Visible;
        }

        private void Panel_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys typed into the date and time text boxes pass through, so arrows and Enter still
            // edit the text.
            if (e.OriginalSource is TextBox)
                return;
            switch (e.Key)
            {
                case Key.Escape:
                    Cancelled?.Invoke(this, EventArgs.Empty);
                    e.Handled = true;
                    break;
                case Key.Left:
                    MoveKeyboard(-1);
                    e.Handled = true;
                    break;
                case Key.Right:
                    MoveKeyboard(+1);
                    e.Handled = true;
                    break;
                case Key.Return:
                    // Enter picks the keyboard-previewed tile once navigation has started, and
                    // Pick may still stop at the warning; otherwise it acts as Apply.
                    if (_keyboardTile >= 0 && _preview != null)
                        Pick(_preview.Value);
                    else
                        Commit();
                    e.Handled = true;
                    break;
            }
        }

        private void MoveKeyboard(int step)
        {
            // Keyboard navigation moves over block tiles only; month tiles are small and are left
            // out.
            var tiles = _tiles.Where(t => !t.Tile.Small).ToList();
            if (tiles.Count == 0)
                return;
            if (_keyboardTile < 0)
            {
                // The first press starts from the tile containing _due. With no such tile, Right
                // starts at -1 so that +1 lands on the first tile, and Left starts at Count so
                // that -1 lands on the last.
                int current = _due != null
                    ? tiles.FindIndex(t => t.First <= _due && t.Last >= _due)
                    : -1;
                _keyboardTile = current >= 0 ? current : (step > 0 ? -1 : tiles.Count);
            }
            // Clamped at both ends with no wrap; with five tiles, pressing Right on index 4 stays
            // on 4.
            _keyboardTile = Math.Max(0, Math.Min(tiles.Count - 1, _keyboardTile + step));
            // Previews the tile's target rather than its range; Enter then commits it through
            // Pick.
            Preview(tiles[_keyboardTile].Target);
        }

        private void Refresh()
        {
            if (_request == null)
                return;
            // A preview takes precedence over the committed date for everything this repaints.
            DateTime? show = _preview ?? _due;
            // The span starts at the chosen start or at today, and is clamped so it never begins
            // after the shown date.
            DateTime start = _start ?? Today;
            if (show != null && start > show)
                start = show.Value;
            _big.Text = show != null ? Short(show.Value) : "None";
            _big.Foreground = show != null && show < Today ? Overdue : PickerCellGrid.Ink;
            var shownDay = show == null ? null : _request.Timeline.DayOn(show.Value);
            var note = shownDay != null && !shownDay.CanTarget ? Note(shownDay) : null;
            _rel.Text = show == null ? string.Empty : DateEntry.Relative(show.Value, Today) + (note != null ? " · " + note : string.Empty);

            foreach (var cell in _cells)
            {
                var day = cell.Day;
                Brush fill = day.Kind == TargetDayKind.NotWorking ? NotWorkingBrush
                    : day.Kind == TargetDayKind.Travelling ? TravellingBrush
                    : day.Kind == TargetDayKind.NotWorking ? PickerCellGrid.Shade
                    : Brushes.White;
                // The shown day is filled with the accent colour, or the preview colour while
                // previewing. Working days from the start up to, but not including, it get the
                // span fill. For example, with a start on Monday and Thursday shown, Monday to
                // Wednesday are spanned and Thursday is the accent.
                if (show != null && day.Date == show)
                    fill = _preview != null ? PreviewBrush : PickerCellGrid.Accent;
                else if (show != null && day.Date >= start && day.Date < show
                    && day.Kind != TargetDayKind.NotWorking && day.Kind != TargetDayKind.Travelling)
                    fill = SpanBrush;
                cell.Cell.Background = fill;
            }
            foreach (var tile in _tiles)
            {
                // A tile is highlighted when its range contains the shown date. Only committed
                // dates on non-small tiles paint solid; the preview style applies to month tiles
                // too.
                bool selected = show != null && show >= tile.First && show <= tile.Last;
                tile.Tile.Show(selected && _preview == null && !tile.Tile.Small,
                               selected && _preview != null);
            }
            // "‹" marks a span that began before today; "›" marks a shown date past the timeline's
            // last day.
            _stubLeft.Text = show != null && start < Today ? "‹" : string.Empty;
            _stubRight.Text = show != null && show > _request.Timeline.End ? "›" : string.Empty;

            // The readout shows the previewed date with its note; otherwise the chosen start;
            // otherwise the one-click hint.
            _readout.Text = _preview != null
                ? Long(_preview.Value) + (_request.Timeline.DayOn(_preview.Value) is TargetDay d && Note(d) != null ? " · " + Note(d) : string.Empty)
                : _startChosen && _start != null ? "Starts " + Long(_start.Value) : "One click sets the date and closes";

            // The null chip is lit while no start is chosen. With several tasks and nothing
            // chosen, dated chips stay unlit; otherwise the chip matching the chosen or requested
            // start is lit.
            DateTime? currentStart = _startChosen ? _start : _request.Start?.Date;
            foreach (var choice in _startChoices)
                choice.Button.Selected = choice.Start == null
                    ? !_startChosen
                    : !_startChosen && _request.SeveralTasks ? false
                    : currentStart == choice.Start;
            // Keeps the other-date field in step with _due quietly, writing only when the value
            // differs, so its handler does not run again.
            _quiet = true;
            if (_due != null && _otherDate.SelectedDate != _due)
                _otherDate.SelectedDate = _due;
            _quiet = false;
        }

        private static string Note(TargetDay day)
        {
            // Returns null for ordinary working days, and callers read null as "nothing to add".
            switch (day.Kind)
            {
                case TargetDayKind.Off: return "not working";
                case TargetDayKind.Travelling: return "travelling";
                case TargetDayKind.WorkSession: return "work session";
                case TargetDayKind.NotWorking: return "not a working day";
                default: return null;
            }
        }

        private static string Short(DateTime date)
        {
            // Formats the date relative to today through DateEntry, using the current culture.
            return DateEntry.Short(date, Today, Culture);
        }

        private static string Long(DateTime date)
        {
            // Weekday, day and short month in the current culture, for example "Tue 3 Jun".
            return date.ToString("ddd d MMM", Culture);
        }

        private static TextBlock Stub(string tooltip)
        {
            // The fixed width keeps the strip in the same place whether or not an arrow is shown.
            return new TextBlock
            {
                Width = 18,
                FontSize = 13,
                Foreground = PickerCellGrid.Accent,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 1),
                ToolTip = tooltip
            };
        }

        private static FrameworkElement LegendKey(Brush fill, Brush top, string text)
        {
            // Passing a top brush draws a thick top border, matching how work-session cells look
            // in the strip.
            var swatch = new Border
            {
                Width = 10,
                Height = 10,
                Background = fill,
                BorderBrush = top ?? PickerCellGrid.Line,
                BorderThickness = top != null ? new Thickness(0.5, 3, 0.5, 0.5) : new Thickness(0.5),
                CornerRadius = new CornerRadius(2),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 4, 0)
            };
            var label = PickerParts.Text(11, PickerCellGrid.Faint);
            label.Text = text;
            return new StackPanel { Orientation = Orientation.Horizontal, Children = { swatch, label } };
        }

        private static PickerButton Chip(string text)
        {
            // Small rounded chip used for the start choices; the callers attach the click
            // handling.
            var button = new PickerButton(new TextBlock
            {
                Text = text,
                FontSize = 11,
                Foreground = PickerCellGrid.Muted,
                Margin = new Thickness(8, 2, 8, 2)
            }, radius: 9);
            button.Margin = new Thickness(0, 0, 2, 0);
            button.VerticalAlignment = VerticalAlignment.Center;
            return button;
        }

        private static PickerButton ActionButton(string text, bool primary, Action click)
        {
            // The primary button is filled with the accent colour and has no border; the secondary
            // one is outlined.
            var button = new PickerButton(new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = primary ? Brushes.White : PickerCellGrid.Ink,
                Margin = new Thickness(16, 6, 16, 6)
            }, primary ? PickerCellGrid.Accent : null,
               primary ? PickerCellGrid.AccentDark : null,
               6);
            button.Margin = new Thickness(8, 0, 0, 0);
            button.BorderBrush = primary ? null : PickerCellGrid.Line;
            button.BorderThickness = new Thickness(primary ? 0 : 1);
            button.Click += click;
            return button;
        }

        // A strip tile: "End of June", or a block label with its target day under it.
        private sealed class Tile : Border
        {
            /// <summary>
            /// Hover and click are routed to the owning panel's Preview and Pick, so tiles keep no
            /// date state of their own besides Target.
            /// </summary>
            private readonly TargetDatePanel _owner;
            private readonly TextBlock _label;
            private readonly TextBlock _sub;
            private bool _selected;
            private bool _previewed;

            public Tile(TargetDatePanel owner, string label, string sub, bool small)
            {
                _owner = owner;
                Small = small;
                Cursor = Cursors.Hand;
                BorderBrush = PickerCellGrid.Line;
                BorderThickness = new Thickness(0, 0, 1, 0);
                Background = Brushes.Transparent;
                SnapsToDevicePixels = true;
                _label = new TextBlock
                {
                    Text = label,
                    FontSize = small ? 11 : 12,
                    FontWeight = small ? FontWeights.Normal : FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextAlignment = TextAlignment.Center
                };
                _sub = new TextBlock
                {
                    Text = sub ?? string.Empty,
                    FontSize = 11,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextAlignment = TextAlignment.Center,
                    Visibility = small ? Visibility.Collapsed : Visibility.Visible
                };
                var stack = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2, 0, 2, 0)
                };
                stack.Children.Add(_label);
                stack.Children.Add(_sub);
                Child = stack;
                // Tiles start unselected and unpreviewed until the first Refresh.
                Show(false, false);
            }

            public bool Small { get; }
            /// <summary>
            /// BuildStrip sets this after construction; it must be set before any hover or click,
            /// since those pass it to the panel.
            /// </summary>
            public DateTime Target { get; set; }

            public void Show(bool selected, bool previewed)
            {
                _selected = selected;
                _previewed = previewed;
                // Repaints with the current hover state, so a tile under the mouse keeps its
                // shading.
                Paint(IsMouseOver);
            }

            private void Paint(bool hover)
            {
                // Paint precedence runs selected, then previewed, then hover, then transparent.
                // Hover shading updates only when Show runs, which happens through the owner's
                // Refresh after a preview change.
                if (_selected)
                {
                    Background = PickerCellGrid.Accent;
                    _label.Foreground = Brushes.White;
                    _sub.Foreground = Brushes.White;
                    return;
                }
                Background = _previewed ? PickerCellGrid.Hover : hover ? PickerCellGrid.Shade : Brushes.Transparent;
                _label.Foreground = _previewed ? PickerCellGrid.AccentDark : Small ? PickerCellGrid.Muted : PickerCellGrid.Ink;
                _sub.Foreground = _previewed ? PickerCellGrid.Accent : PickerCellGrid.Faint;
            }

            protected override void OnMouseEnter(MouseEventArgs e)
            {
                base.OnMouseEnter(e);
                // Hovering a tile previews its target date, so the big date and readout show that
                // single day.
                _owner.Preview(Target);
            }

            protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
            {
                base.OnMouseLeftButtonUp(e);
                // The click is marked handled, and Pick may commit and close the popup at once.
                e.Handled = true;
                _owner.Pick(Target);
            }
        }
    }
}
