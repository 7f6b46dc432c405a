/*
 * Lets the user choose a calendar day, stored in the SelectedDate dependency property at midnight,
 * from a popup with quick picks, a six-week month grid, typed text and keyboard moves. Changes
 * made inside the control go through Choose, so a two-way binding stays attached. OnOpening needs
 * the parts that BuildPopup creates, and on each opening it rebuilds the quick picks and the
 * weekday header before ShowMonth draws the grid. Typing is parsed on every edit and moves a
 * highlighted cursor. Return or a click commits through Pick, which refreshes the marks and the
 * summary and then closes the popup.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MyPA
{
    public sealed class DateField : PickerField
    {
        TextBox _entry;
        TextBlock _preview;
        StackPanel _quickPanel;
        PickerButton _noneButton;
        Border _noneRule;
        TextBlock _monthTitle;
        /// <summary>
        /// One-column grid holding the week number of each of the six rows, placed to the left of
        /// _days.
        /// </summary>
        PickerCellGrid _weeks;
        PickerCellGrid _days;
        PickerCellGrid _weekdays;
        TextBlock _summary;
        TextBlock _summaryRel;
        /// <summary>
        /// First day of the month the grid shows. ShowMonth always sets it to day 1, so AddMonths
        /// on it never clamps to a shorter month's end.
        /// </summary>
        DateTime _view;
        /// <summary>
        /// Keyboard position as a midnight date. MoveCursor switches the view to this date's month
        /// whenever it moves.
        /// </summary>
        DateTime _cursor;
        /// <summary>
        /// False at each opening, so the cursor mark appears only after a key, a parse or the Today
        /// link moves it.
        /// </summary>
        bool _showCursor;

        /// <summary>
        /// CoerceDate runs before the change callback, so 14:30 on a day is stored as that day's
        /// midnight. Setting the same day with another time changes nothing and raises no event.
        /// </summary>
        public static readonly DependencyProperty SelectedDateProperty =
            DependencyProperty.Register(nameof(SelectedDate), typeof(DateTime?), typeof(DateField),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedDateChanged, CoerceDate));

        /// <summary>
        /// Off by default. It decides both whether the clear key empties the date and whether the
        /// None button is added, which is read when the quick picks are rebuilt.
        /// </summary>
        public static readonly DependencyProperty AllowNoneProperty =
            DependencyProperty.Register(nameof(AllowNone), typeof(bool), typeof(DateField), new PropertyMetadata(false));

        /// <summary>
        /// Selects the quick-pick list, the None button's wording and the flag passed to Parse. It
        /// also decides whether days before today are muted in the grid.
        /// </summary>
        public static readonly DependencyProperty PicksProperty =
            DependencyProperty.Register(nameof(Picks), typeof(DatePicks), typeof(DateField),
                new PropertyMetadata(DatePicks.Upcoming));

        /// <summary>
        /// With no date chosen, changing this text redraws the field at once.
        /// </summary>
        public static readonly DependencyProperty NoneTextProperty =
            DependencyProperty.Register(nameof(NoneText), typeof(string), typeof(DateField),
                new PropertyMetadata("None", (d, e) => ((DateField)d).ShowSelected()));

        /// <summary>
        /// Bubbles with SelectionChangedEventArgs, whose removed and added lists each hold zero or
        /// one date.
        /// </summary>
        public static readonly RoutedEvent SelectedDateChangedEvent =
            EventManager.RegisterRoutedEvent(nameof(SelectedDateChanged), RoutingStrategy.Bubble,
                typeof(SelectionChangedEventHandler), typeof(DateField));

        /// <summary>The chosen day, its time cleared. Binds two-way by default.</summary>
        public DateTime? SelectedDate
        {
            get => (DateTime?)GetValue(SelectedDateProperty);
            set => SetValue(SelectedDateProperty, value);
        }

        public bool AllowNone
        {
            get => (bool)GetValue(AllowNoneProperty);
            set => SetValue(AllowNoneProperty, value);
        }

        public DatePicks Picks
        {
            get => (DatePicks)GetValue(PicksProperty);
            set => SetValue(PicksProperty, value);
        }

        public string NoneText
        {
            get => (string)GetValue(NoneTextProperty);
            set => SetValue(NoneTextProperty, value);
        }

        public event SelectionChangedEventHandler SelectedDateChanged
        {
            add => AddHandler(SelectedDateChangedEvent, value);
            remove => RemoveHandler(SelectedDateChangedEvent, value);
        }

        /// <summary>
        /// Paints the empty state up front, because the change callback only runs once a value
        /// differs from the null default.
        /// </summary>
        public DateField()
        {
            ShowSelected();
        }

        protected override string IconData => "M 1.5,3 H 12.5 V 12.5 H 1.5 Z M 1.5,6 H 12.5 M 4.5,1 V 4 M 9.5,1 V 4";
        protected override TextBox EntryBox => _entry;

        /// <summary>
        /// Read fresh on each use, so a popup opened after midnight works from the new day.
        /// </summary>
        static DateTime Today => DateTime.Today;
        static System.Globalization.CultureInfo Culture => System.Globalization.CultureInfo.CurrentCulture;

        // ===== selection =====

        static object CoerceDate(DependencyObject d, object value) =>
            value is DateTime t ? t.Date : (object)null;

        /// <summary>
        /// A null value becomes an empty list, so clearing a date reports one removed and zero
        /// added items. This does not redraw the popup grid; Pick and OnOpening do that.
        /// </summary>
        static void OnSelectedDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var f = (DateField)d;
            f.ShowSelected();
            f.RaiseEvent(new SelectionChangedEventArgs(SelectedDateChangedEvent,
                e.OldValue == null ? Array.Empty<object>() : new[] { e.OldValue },
                e.NewValue == null ? Array.Empty<object>() : new[] { e.NewValue }));
        }

        void ShowSelected()
        {
            if (SelectedDate is DateTime d) ShowValue(MyPA.Tasks.DateEntry.Short(d, Today, Culture),
                                                      MyPA.Tasks.DateEntry.Relative(d, Today), false);
            else ShowValue(NoneText, null, true);
        }

        /// <summary>
        /// SetCurrentValue changes the value without replacing a binding on the property, which the
        /// plain setter would do.
        /// </summary>
        void Choose(DateTime? date) => SetCurrentValue(SelectedDateProperty, date);

        /// <summary>
        /// Returns whether the key was used. When AllowNone is off, the date is left unchanged and
        /// the result is false.
        /// </summary>
        protected override bool OnClearKey()
        {
            if (!AllowNone) return false;
            Choose(null);
            return true;
        }

        // ===== popup =====

        protected override FrameworkElement BuildPopup()
        {
            _entry = PickerParts.EntryBox("Type a date: fri, 14 oct, +2w, next mon", out Grid entryPanel);
            // Every edit reparses the text, so the preview and the cursor follow each keystroke.
            _entry.TextChanged += (s, e) => EntryChanged();

            _preview = PickerParts.Text(12, PickerCellGrid.Accent, FontWeights.SemiBold, new Thickness(10, 0, 0, 0));

            // One row of typing: date box left, parsed preview right.
            var entryRow = new Grid { Margin = new Thickness(12, 12, 12, 10) };
            // The star column gives the typing box all spare width, and the auto column sizes the
            // preview to its text.
            entryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            entryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(_preview, 1);
            entryRow.Children.Add(entryPanel);
            entryRow.Children.Add(_preview);

            _quickPanel = new StackPanel { Margin = new Thickness(6, 8, 6, 8) };
            var quickBox = new Border { Width = 184, Background = Freeze(new SolidColorBrush(Color.FromRgb(251, 252, 254))), Child = _quickPanel };

            _monthTitle = PickerParts.Text(14, PickerCellGrid.Ink, FontWeights.SemiBold);

            var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 6), LastChildFill = true };
            var arrows = new StackPanel { Orientation = Orientation.Horizontal };
            // Moves the cursor only; nothing is chosen until Return or a click.
            arrows.Children.Add(PickerButton.Link("Today", () => MoveCursor(Today, true)));
            // These arrows change only the view. The cursor stays put, so the next cursor key
            // jumps back to the cursor's month.
            arrows.Children.Add(PickerButton.Arrow(false, "Previous month", () => ShowMonth(_view.AddMonths(-1))));
            arrows.Children.Add(PickerButton.Arrow(true, "Next month", () => ShowMonth(_view.AddMonths(1))));
            // The arrows are docked and added before the title, so LastChildFill gives the title
            // the remaining width.
            DockPanel.SetDock(arrows, Dock.Right);
            bar.Children.Add(arrows);
            bar.Children.Add(_monthTitle);

            _weekdays = new PickerCellGrid { Columns = 7, CellWidth = 38, CellHeight = 20, Gap = 3, LabelFontSize = 11 };
            var weekdayRow = new StackPanel { Orientation = Orientation.Horizontal };
            // Width 28 equals the week column's 24-wide cells plus its right margin of 4, so the
            // weekday names sit over their day columns.
            weekdayRow.Children.Add(new TextBlock
            {
                Text = "wk",
                Width = 28,
                FontSize = 10,
                Foreground = PickerCellGrid.Faint,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            weekdayRow.Children.Add(_weekdays);

            _weeks = new PickerCellGrid { Columns = 1, CellWidth = 24, CellHeight = 33, Gap = 3, LabelFontSize = 10, Margin = new Thickness(0, 0, 4, 0) };
            _days = new PickerCellGrid { Columns = 7, CellWidth = 38, CellHeight = 33, Gap = 3 };
            // The cast relies on ShowMonth storing each day's DateTime in Value.
            _days.CellClicked += cell => Pick((DateTime)cell.Value);

            var grids = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            grids.Children.Add(_weeks);
            grids.Children.Add(_days);

            var body = new StackPanel { Margin = new Thickness(14, 10, 14, 12) };
            body.Children.Add(bar);
            body.Children.Add(weekdayRow);
            body.Children.Add(grids);

            // Three auto columns: quick list, vertical rule, calendar body.
            var columns = new Grid();
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var divider = PickerParts.Rule(true);
            Grid.SetColumn(divider, 1);
            Grid.SetColumn(body, 2);
            columns.Children.Add(quickBox);
            columns.Children.Add(divider);
            columns.Children.Add(body);

            _summary = PickerParts.Text(12, PickerCellGrid.Ink, FontWeights.SemiBold);
            _summaryRel = PickerParts.Text(12, PickerCellGrid.Muted, FontWeights.Normal, new Thickness(8, 0, 0, 0));
            var keys = PickerParts.Text(11, PickerCellGrid.Faint, FontWeights.Normal);
            keys.Text = "↵ pick   ←→↑↓ move   PgUp PgDn month";

            var footer = new DockPanel { Margin = new Thickness(14, 8, 14, 9) };
            // Docked right before the two summary texts are added, so those flow from the left
            // edge.
            DockPanel.SetDock(keys, Dock.Right);
            footer.Children.Add(keys);
            footer.Children.Add(_summary);
            footer.Children.Add(_summaryRel);

            return new StackPanel
            {
                Children = { entryRow, PickerParts.Rule(false), columns, PickerParts.Rule(false), footer }
            };
        }

        /// <summary>
        /// The view starts at the month of the selected day, or of today. EntryChanged runs after
        /// ShowMonth, so prefilled text that parses moves the cursor and redraws the grid at its
        /// month.
        /// </summary>
        protected override void OnOpening(string typed)
        {
            DateTime view = SelectedDate ?? Today;
            _cursor = view;   // always a date, so the arrows have somewhere to start
            _showCursor = false;

            BuildQuickPicks();
            BuildWeekdayHeader();
            _entry.Text = typed ?? string.Empty;
            ShowMonth(new DateTime(view.Year, view.Month, 1));
            EntryChanged();
            ShowSummary();
        }

        // ----- quick picks, from DateEntry -----

        private readonly List<(PickerButton Button, DateTime Date)> _quick = new List<(PickerButton, DateTime)>();

        /// <summary>
        /// Rebuilt on every opening, because the list depends on Today, Picks and AllowNone. Each
        /// button is stored with its date in _quick so MarkQuickPicks can restyle rows without
        /// rebuilding them.
        /// </summary>
        void BuildQuickPicks()
        {
            _quickPanel.Children.Clear();
            _quick.Clear();

            foreach (MyPA.Tasks.DatePick pick in Picks == DatePicks.Past
                ? MyPA.Tasks.DateEntry.Past(Today)
                : MyPA.Tasks.DateEntry.Upcoming(Today))
            {
                var body = new Grid { Height = 32, Margin = new Thickness(10, 0, 10, 0) };
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var label = PickerParts.Text(13, PickerCellGrid.Ink, FontWeights.Normal);
                label.Text = pick.Label;
                var date = PickerParts.Text(12, PickerCellGrid.Faint, FontWeights.Normal);
                date.Text = pick.Date.ToString("ddd d", Culture);
                Grid.SetColumn(date, 1);
                body.Children.Add(label);
                body.Children.Add(date);

                var row = new PickerButton(body, null, null, 7) { ToolTip = pick.Date.ToString("D", Culture), Margin = new Thickness(0, 0, 0, 1) };
                // The click handler captures this row's own date.
                DateTime chosen = pick.Date;
                row.Click += () => Pick(chosen);
                _quick.Add((row, chosen));
                _quickPanel.Children.Add(row);
            }

            // The None button is always created but joins the panel only when AllowNone is set.
            _noneRule = PickerParts.Rule(false);
            _noneRule.Margin = new Thickness(6, 6, 6, 6);
            var noneBody = PickerParts.Text(13, PickerCellGrid.Muted, FontWeights.Normal, new Thickness(10, 0, 10, 0));
            noneBody.Text = Picks == DatePicks.Past ? "Any date" : "No date";
            noneBody.Height = 32;
            noneBody.Padding = new Thickness(0, 7, 0, 0);
            _noneButton = new PickerButton(noneBody, null, null, 7);
            // Closes without MarkQuickPicks or ShowSummary, which is harmless because the next
            // opening rebuilds both.
            _noneButton.Click += () => { Choose(null); Close(true); };
            if (AllowNone)
            {
                _quickPanel.Children.Add(_noneRule);
                _quickPanel.Children.Add(_noneButton);
            }
            MarkQuickPicks();
        }

        /// <summary>
        /// The casts rely on the row layout from BuildQuickPicks, with the label at child 0 and the
        /// date at child 1. The lifted comparison never matches when no date is chosen.
        /// </summary>
        void MarkQuickPicks()
        {
            foreach ((PickerButton button, DateTime date) in _quick)
            {
                bool on = SelectedDate == date;
                button.Selected = on;
                var body = (Grid)button.Child;
                var label = (TextBlock)body.Children[0];
                var stamp = (TextBlock)body.Children[1];
                label.Foreground = on ? PickerCellGrid.AccentDark : PickerCellGrid.Ink;
                label.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
                stamp.Foreground = on ? PickerCellGrid.Accent : PickerCellGrid.Faint;
            }
        }

        /// <summary>
        /// Rotates the names from the culture's first weekday. Example: with Monday (1), i=0 gives
        /// index 1 and i=6 gives (1+6)%7=0, Sunday, the slot ShortestDayNames uses for Sunday.
        /// </summary>
        void BuildWeekdayHeader()
        {
            System.Globalization.DateTimeFormatInfo info = Culture.DateTimeFormat;
            var row = new List<PickerCell>();
            for (int i = 0; i < 7; i++)
            {
                int day = ((int)info.FirstDayOfWeek + i) % 7;
                row.Add(new PickerCell { Text = info.ShortestDayNames[day], IsLabel = true });
            }
            _weekdays.Cells = row;
        }

        /// <summary>
        /// Always fills 6 rows of 7, which is 42 cells starting from the week that holds the first
        /// of the month, so leading and trailing days of the neighbouring months appear as muted
        /// cells.
        /// </summary>
        void ShowMonth(DateTime firstOfMonth)
        {
            _view = new DateTime(firstOfMonth.Year, firstOfMonth.Month, 1);
            _monthTitle.Text = _view.ToString(Culture.DateTimeFormat.YearMonthPattern, Culture);

            DateTime start = MyPA.Tasks.DateEntry.StartOfWeek(_view, Culture);
            DateTime today = Today;
            DateTime? selected = SelectedDate;

            var weeks = new List<PickerCell>(6);
            var grid = new List<PickerCell>(42);
            for (int week = 0; week < 6; week++)
            {
                DateTime weekStart = start.AddDays(week * 7);
                // Each row is numbered from its fourth day, so a row that spans two years takes
                // the year of its middle day.
                weeks.Add(new PickerCell { Text = MyPA.Tasks.DateEntry.WeekOfYear(weekStart.AddDays(3), Culture).ToString(Culture), IsLabel = true });
                for (int d = 0; d < 7; d++)
                {
                    DateTime day = weekStart.AddDays(d);
                    bool inMonth = day.Month == _view.Month;
                    // Only Upcoming mutes past days, and Muted only changes how a cell is drawn.
                    bool blocked = Picks == DatePicks.Upcoming && day < today;
                    DayOfWeek dow = day.DayOfWeek;
                    grid.Add(new PickerCell
                    {
                        Text = day.Day.ToString(Culture),
                        Value = day,
                        Tooltip = day.ToString("D", Culture),
                        Muted = !inMonth || blocked,
                        Shaded = dow == DayOfWeek.Saturday || dow == DayOfWeek.Sunday,
                        Ringed = day == today,
                        Selected = selected == day,
                        Cursor = _showCursor && day == _cursor
                    });
                }
            }
            // Both grids are replaced in full on each call.
            _weeks.Cells = weeks;
            _days.Cells = grid;
        }

        // ----- summary: the long date and its relative word, sat under the grid -----

        void ShowSummary()
        {
            // Shows the long date plus the relative word and week number, or NoneText with the
            // second line blanked.
            if (SelectedDate is DateTime d)
            {
                _summary.Text = d.ToString("D", Culture);
                _summaryRel.Text = MyPA.Tasks.DateEntry.Relative(d, Today) + " · week " + MyPA.Tasks.DateEntry.WeekOfYear(d, Culture);
            }
            else
            {
                _summary.Text = NoneText;
                _summaryRel.Text = string.Empty;
            }
        }

        // ----- typing: DateEntry's grammar -----

        void EntryChanged()
        {
            // Blank text clears the preview but leaves the cursor where it was.
            string text = _entry.Text;
            if (string.IsNullOrWhiteSpace(text)) { _preview.Text = string.Empty; return; }

            // The last argument is true only when Picks is Past.
            DateTime? parsed = MyPA.Tasks.DateEntry.Parse(text, Today, Culture, Picks == DatePicks.Past);
            if (parsed is DateTime d)
            {
                _preview.Text = "→ " + MyPA.Tasks.DateEntry.Short(d, Today, Culture) + ", " + MyPA.Tasks.DateEntry.Relative(d, Today);
                _preview.Foreground = PickerCellGrid.Accent;
                // MoveCursor redraws the month, so the grid jumps to the parsed day.
                MoveCursor(d, true);
            }
            else
            {
                _preview.Text = "Not a date yet";
                _preview.Foreground = PickerCellGrid.Faint;
            }
        }

        /// <summary>
        /// Example: a cursor on 31 January plus PageDown gives AddMonths(1), which clamps to the
        /// last day of February, and the view moves to February.
        /// </summary>
        void MoveCursor(DateTime date, bool show)
        {
            _cursor = date.Date;
            _showCursor = show;
            ShowMonth(new DateTime(_cursor.Year, _cursor.Month, 1));
        }

        /// <summary>
        /// The marks and the summary are refreshed here, because the property callback updates only
        /// the closed field.
        /// </summary>
        void Pick(DateTime date)
        {
            Choose(date);
            MarkQuickPicks();
            ShowSummary();
            Close(true);
        }

        protected override void OnPopupKey(KeyEventArgs e)
        {
            // While text is present, Left and Right go to the text box for caret movement; Up,
            // Down and the page keys still move the cursor.
            bool typing = _entry.Text.Length > 0;
            switch (e.Key)
            {
                case Key.Return:
                    // With text that does not parse, Return picks nothing but is still marked
                    // handled.
                    if (typing)
                    {
                        DateTime? parsed = MyPA.Tasks.DateEntry.Parse(_entry.Text, Today, Culture, Picks == DatePicks.Past);
                        if (parsed is DateTime d) Pick(d);
                    }
                    else Pick(_cursor);
                    e.Handled = true;
                    break;
                case Key.Up: MoveCursor(_cursor.AddDays(-7), true); e.Handled = true; break;
                case Key.Down: MoveCursor(_cursor.AddDays(7), true); e.Handled = true; break;
                case Key.Left: if (!typing) { MoveCursor(_cursor.AddDays(-1), true); e.Handled = true; } break;
                case Key.Right: if (!typing) { MoveCursor(_cursor.AddDays(1), true); e.Handled = true; } break;
                case Key.PageUp: MoveCursor(_cursor.AddMonths(-1), true); e.Handled = true; break;
                case Key.PageDown: MoveCursor(_cursor.AddMonths(1), true); e.Handled = true; break;
            }
        }
    }
}
