/*
 * Shows a list of people and edits the availability rules of whichever one is selected; `_current`
 * holds that person. Rules come in two ways. Typed phrases are parsed on each keystroke into
 * `_understood` and copied in by AddPhrase. The hand form builds rules from toggles and pickers
 * and can replace a row loaded for editing through `_editing`. Every change ends in RefreshRules,
 * which marks the person asked and redraws the week grid. DrawWeek colours each worked hour of the
 * current week by asking the person's rules for that hour's status.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MyPA.Planning;

namespace MyPA
{
    /// <summary>
    /// Who can come, and when: phrases typed as they'd be said, read back
    /// as what was heard, and showable on a grid of the week.
    /// </summary>
    public partial class AvailabilityWindow : ModernWindow
    {
        /// <summary>
        /// Frozen static brushes, shared by every window and every row, so they are built once and
        /// cannot be changed by any one user.
        /// </summary>
        static readonly Brush CanBack     = Frozen(Color.FromRgb(228, 243, 232));
        static readonly Brush CanInk      = Frozen(Color.FromRgb( 30, 107,  58));
        static readonly Brush CannotBack  = Frozen(Color.FromRgb(251, 231, 231));
        static readonly Brush CannotInk   = Frozen(Color.FromRgb(138,  44,  44));
        static readonly Brush UnknownBack = Frozen(Color.FromRgb(238, 241, 244));
        static readonly Brush Muted       = Frozen(Color.FromRgb(154, 164, 174));
        static readonly Brush Amber       = Frozen(Color.FromRgb(176, 110,   0));
        static readonly Brush Ink         = Frozen(Color.FromRgb( 60,  70,  80));

        /// <summary>
        /// Working hours per weekday; a day missing from the map is not worked. They set both the
        /// grid's columns and its hour rows.
        /// </summary>
        readonly IReadOnlyDictionary<DayOfWeek, (TimeSpan start, TimeSpan end)> _hours;
        readonly DateTime _now;
        Line _current;
        /// <summary>
        /// The rules from the latest parse of the phrase box; AddPhrase copies exactly these, so it
        /// always adds what is currently previewed.
        /// </summary>
        IReadOnlyList<AvailabilityRule> _understood = Array.Empty<AvailabilityRule>();
        /// <summary>
        /// The row loaded into the hand form, or null. When set, saving replaces it instead of
        /// appending.
        /// </summary>
        RuleRow _editing;

        public AvailabilityWindow(IEnumerable<Line> people,
            IReadOnlyDictionary<DayOfWeek, (TimeSpan start, TimeSpan end)> hours, DateTime now)
        {
            InitializeComponent();
            // Null hours become an empty map, which makes DrawWeek fall back to Monday–Friday, 8
            // to 18, with no cell coloured.
            _hours = hours ?? new Dictionary<DayOfWeek, (TimeSpan, TimeSpan)>();
            _now = now;
            Lines = (people ?? Enumerable.Empty<Line>()).ToList();
            peopleList.ItemsSource = Lines;
            // Start on someone who has not been asked - there is rather
            // more to do there than there is for someone already done.
            peopleList.SelectedItem = Lines.FirstOrDefault(l => !l.WasAsked && l.Rules.Count == 0)
                ?? Lines.FirstOrDefault();
            // The time pickers carry today's date alongside the time of day they hold.
            fromTime.Date = now.Date;
            toTime.Date = now.Date;
            // Closed clears Current only if it still points here, so a window opened later is not
            // forgotten when this one closes.
            Current = this;
            Closed += (s,e) => { if (Current == this) Current = null; };
        }

        public IReadOnlyList<Line> Lines { get; }
        internal static AvailabilityWindow Current { get; private set; }

        /// <summary>
        /// Any field name other than "toTime" (ignoring case) goes to fromTime; text that does not
        /// parse, such as "9h", clears the time, while "9:30" sets 09:30.
        /// </summary>
        internal void SetTimeForTest(string field, string text)
        {
            var target = string.Equals(field, "toTime", StringComparison.OrdinalIgnoreCase) ? toTime : fromTime;
            target.Time = TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var t) ? t : (TimeSpan?)null;
        }

        #region who

        /// <summary>
        /// Switching person runs CancelEdit first, so neither the form's contents nor `_editing`
        /// carry over from the previous person.
        /// </summary>
        void peopleList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            _current = peopleList.SelectedItem as Line;
            CancelEdit();
            personPanel.IsEnabled = _current != null;
            personName.Text = _current?.Name ?? string.Empty;
            // The address is shown only when it differs from the name, ignoring case.
            personAddress.Text = _current == null || string.Equals(_current.Name, _current.Address, StringComparison.OrdinalIgnoreCase)
                ? string.Empty : "· " + _current.Address;
            rulesList.ItemsSource = _current?.Rules;
            phraseBox.Text = string.Empty;
            // With no person, the lifted comparison null > 0 is false, so the "no rules" text
            // shows.
            noRulesText.Visibility = _current?.Rules.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            DrawWeek();
        }

        void RefreshRules()
        {
            var any = _current?.Rules.Count > 0;
            noRulesText.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
            // This runs after each change to the rules, so changing them marks the person asked. With no
            // rules they then read "no rules - offered as unknown".
            _current?.Touched();
            DrawWeek();
        }
        #endregion

        #region phrases

        void phraseBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var said = phraseBox.Text ?? string.Empty;
            phraseHint.Visibility = said.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The whole text is parsed again on every change, so the preview and `_understood`
            // always match the box as it stands.
            var reading = AvailabilityPhraseParser.ParseDetailed(said, _now);
            _understood = reading.Rules.Rules;

            // Preview rows have no origin; the origin is given only when the rules are added.
            understoodList.ItemsSource = _understood.Select(r => new RuleRow(r)).ToList();
            addPhraseBtn.IsEnabled = _understood.Count > 0;

            if (reading.Unread.Count > 0)
            {
                unreadText.Text = "Not understood: " + string.Join(" · ", reading.Unread.Select(Quote));
                unreadText.Visibility = Visibility.Visible;
            }
            else unreadText.Visibility = Visibility.Collapsed;
        }

        void phraseBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return is consumed only when there is something to add; otherwise it passes on
            // unhandled.
            if (e.Key == Key.Return && addPhraseBtn.IsEnabled)
            {
                AddPhrase();
                e.Handled = true;
            }
        }

        void addPhraseBtn_Click(object sender, RoutedEventArgs e) => AddPhrase();

        void AddPhrase()
        {
            if (_current == null || _understood.Count == 0) return;
            foreach (var r in _understood)
                _current.Rules.Add(new RuleRow(r, origin: Quote(r.Said)));
            phraseBox.Text = string.Empty;
            RefreshRules();
            phraseBox.Focus();
        }
        #endregion

        #region by hand

        IEnumerable<(ToggleButton btn, DayOfWeek day)> DayButtons()
        {
            yield return (dayMon, DayOfWeek.Monday);
            yield return (dayTue, DayOfWeek.Tuesday);
            yield return (dayWed, DayOfWeek.Wednesday);
            yield return (dayThu, DayOfWeek.Thursday);
            yield return (dayFri, DayOfWeek.Friday);
            yield return (daySat, DayOfWeek.Saturday);
            yield return (daySun, DayOfWeek.Sunday);
        }

        void verdict_Click(object sender, RoutedEventArgs e)
        {
            // The two toggles act as a pair. Clicking canBtn takes its new state, while clicking
            // cannotBtn takes the opposite of that button's state. Clicking an already-checked
            // "can" unchecks it, so allow is false and "cannot" becomes checked. Either click
            // therefore flips the verdict instead of leaving both unchecked.
            var allow = sender == canBtn ? canBtn.IsChecked == true : cannotBtn.IsChecked != true;
            canBtn.IsChecked = allow;
            cannotBtn.IsChecked = !allow;
        }

        void datesLink_Click(object sender, RoutedEventArgs e)
        {
            // Hiding the dates panel also clears both dates; addRuleBtn_Click ignores dates
            // whenever the panel is hidden.
            datesPanel.Visibility = datesPanel.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
            if (datesPanel.Visibility == Visibility.Collapsed)
            { fromDate.SelectedDate = null; untilDate.SelectedDate = null; }
        }

        void addRuleBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_current == null) return;
            var allow = canBtn.IsChecked == true;
            var days = DayButtons().Where(d => d.btn.IsChecked == true).Select(d => d.day).ToList();
            // An empty start means midnight and an empty end means 24:00, so blank times give the
            // whole day.
            var start = fromTime.Time ?? TimeSpan.Zero;
            var end = toTime.Time ?? TimeSpan.FromHours(24);
            var from = datesPanel.Visibility == Visibility.Visible ? fromDate.SelectedDate : null;
            var until = datesPanel.Visibility == Visibility.Visible ? untilDate.SelectedDate : null;

            // A span may not cross midnight. 17:00 to 09:00 is rejected here, before anything is
            // removed, so a failed save leaves the edited row untouched.
            if (end <= start) { formNote.Text = "The end has to be after the start."; formNote.Visibility = Visibility.Visible; return; }
            if (from.HasValue && until.HasValue && until < from) { formNote.Text = "The last date is before the first."; formNote.Visibility = Visibility.Visible; return; }
            formNote.Visibility = Visibility.Collapsed;

            // Editing takes the rule out and writes it again - in the same
            // place - so the row never quietly becomes a second one.
            int at = _editing != null ? _current.Rules.IndexOf(_editing) : -1;
            // IndexOf gives -1 if the edited row is no longer in the list, and then the new rules
            // are appended.
            if (at >= 0) _current.Rules.RemoveAt(at);

            // One wording is shared by every rule made from this form, so ToRules' Distinct shows
            // it once.
            var said = SayByHand(allow, days, start, end, from, until);

            // Several days become several rules, as each day is said on its own.
            var made = (days.Count == 0 ? new DayOfWeek?[] { null } : days.Select(d => (DayOfWeek?)d).ToArray())
                .Select(day => new RuleRow(new AvailabilityRule(allow, day, from, until, start, end, said), origin: "by hand"))
                .ToList();
            // Rows go back at consecutive positions from the old place. Editing the row at index 2
            // into Monday and Wednesday puts Monday at 2 and Wednesday at 3. With no day ticked
            // there is a single rule whose day is null.
            for (int i = 0; i < made.Count; i++)
            {
                if (at >= 0) _current.Rules.Insert(at + i, made[i]); else _current.Rules.Add(made[i]);
            }
            // Cancelling after the save resets the form and leaves edit mode.
            CancelEdit();
            RefreshRules();
        }

        // The same rule, said as the words would have to be said - so the
        // rule that ends up stored can be read back the way the phrases are.
        static string SayByHand(bool allow, List<DayOfWeek> days, TimeSpan start, TimeSpan end, DateTime? from, DateTime? until)
        {
            // Example in an English culture: not, Monday and Wednesday, 09:00–17:00, no dates
            // gives "not Mon/Wed 09:00-17:00". Start 0 with end 12:00 gives "before 12:00". A
            // whole day with no days ticked gives "any time". A whole day with days ticked adds no
            // time words at all, for example "Sat".
            var parts = new List<string>();
            if (!allow) parts.Add("not");
            if (days.Count > 0)
                parts.Add(string.Join("/", days.Select(d => DateTimeFormatInfo.CurrentInfo.GetAbbreviatedDayName(d))));
            if (start > TimeSpan.Zero || end < TimeSpan.FromHours(24))
            {
                if (start <= TimeSpan.Zero)        parts.Add("before " + Clock(end));
                else if (end >= TimeSpan.FromHours(24)) parts.Add("after " + Clock(start));
                else parts.Add(Clock(start) + "-" + Clock(end));
            }
            else if (days.Count == 0) parts.Add("any time");

            // Equal first and last dates collapse to "on 3 Mar"; date names follow the current
            // culture.
            if (from.HasValue && until.HasValue && from == until) parts.Add("on " + from.Value.ToString("d MMM"));
            else
            {
                if (from.HasValue)  parts.Add("from " + from.Value.ToString("d MMM"));
                if (until.HasValue) parts.Add("until " + until.Value.ToString("d MMM"));
            }
            return string.Join(" ", parts);
        }

        static string Clock(TimeSpan time)
        {
            // The span is laid on an arbitrary day only to format it. SayByHand never passes 24:00
            // here, because a full-day end takes the "after" or no-time branches.
            var d = new DateTime(2000, 1, 1).Add(time);
            return d.ToString("HH:mm");
        }

        /// <summary>Load a rule back into the form, ready to be changed.</summary>
        void editRule_Click(object sender, RoutedEventArgs e)
        {
            // Each row's buttons carry their RuleRow in Tag.
            var row = (sender as FrameworkElement)?.Tag as RuleRow;
            if (row == null || _current == null) return;
            _editing = row;
            var r = row.Rule;
            canBtn.IsChecked = r.Allowed;
            cannotBtn.IsChecked = !r.Allowed;
            // A rule with a null day leaves every day toggle unchecked, which the save reads back
            // as no day.
            foreach (var d in DayButtons()) d.btn.IsChecked = r.Day == d.day;
            // Full-day bounds show as empty pickers, matching the defaults addRuleBtn_Click
            // applies to empty pickers.
            fromTime.Time = r.StartTime > TimeSpan.Zero ? r.StartTime : (TimeSpan?)null;
            toTime.Time = r.EndTime < TimeSpan.FromHours(24) ? r.EndTime : (TimeSpan?)null;
            var dates = r.FromDate.HasValue || r.UntilDate.HasValue;
            datesPanel.Visibility = dates ? Visibility.Visible : Visibility.Collapsed;
            fromDate.SelectedDate = r.FromDate;
            untilDate.SelectedDate = r.UntilDate;
            addRuleBtn.Content = "Save rule";
            cancelEditBtn.Visibility = Visibility.Visible;
            // A darker border marks edit mode; CancelEdit restores the normal one.
            formPanel.BorderBrush = Frozen(Color.FromRgb(122, 149, 176));
            formNote.Visibility = Visibility.Collapsed;
        }

        void cancelEditBtn_Click(object sender, RoutedEventArgs e) => CancelEdit();

        void CancelEdit()
        {
            _editing = null;
            canBtn.IsChecked = true; cannotBtn.IsChecked = false;
            foreach (var d in DayButtons()) d.btn.IsChecked = false;
            fromTime.Time = null; toTime.Time = null;
            fromDate.SelectedDate = null; untilDate.SelectedDate = null;
            datesPanel.Visibility = Visibility.Collapsed;
            addRuleBtn.Content = "Add rule";
            cancelEditBtn.Visibility = Visibility.Collapsed;
            formPanel.BorderBrush = Frozen(Color.FromRgb(187, 212, 234));
            formNote.Visibility = Visibility.Collapsed;
        }

        void removeRule_Click(object sender, RoutedEventArgs e)
        {
            var row = (sender as FrameworkElement)?.Tag as RuleRow;
            if (row == null || _current == null) return;
            // Leaving edit mode first keeps the form from staying in "Save rule" mode for a row
            // that is gone.
            if (_editing == row) CancelEdit();
            _current.Rules.Remove(row);
            RefreshRules();
        }
        #endregion

        #region the week

        void DrawWeek()
        {
            string why = null;
            weekGrid.Children.Clear();
            weekGrid.RowDefinitions.Clear();
            weekGrid.ColumnDefinitions.Clear();

            // Monday..Sunday, only the days that are worked
            var days = new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
                DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday }
                .Where(d => _hours.ContainsKey(d)).ToList();
            // With no worked days the grid still shows Monday–Friday, but every cell stays
            // transparent because `worked` is false.
            if (days.Count == 0) days = new List<DayOfWeek> { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday };

            // The earliest start is floored and the latest end is ceiled, so hours of 08:30–17:15
            // give rows 8 through 17 (lo 8, hi 18).
            int lo = _hours.Count > 0 && days.Any(_hours.ContainsKey) ? (int)Math.Floor(days.Where(_hours.ContainsKey).Min(d => _hours[d].start.TotalHours)) : 8;
            int hi = _hours.Count > 0 && days.Any(_hours.ContainsKey) ? (int)Math.Ceiling(days.Where(_hours.ContainsKey).Max(d => _hours[d].end.TotalHours)) : 18;
            if (hi <= lo) { lo = 8; hi = 18; }

            // The week being shown is this one, whatever is being looked at -
            // so a rule for a Monday lands on a glance the same week it is asked about.
            var monday = _now.Date.AddDays(-(((int)_now.DayOfWeek + 6) % 7));
            // With nobody selected, the empty rule set is used.
            var rules = _current?.ToRules() ?? AvailabilityRules.None;

            // Column 0 is 34 pixels wide for hour labels and row 0 is for day headers. Each hour
            // from lo to hi gets its own 11-pixel row.
            weekGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(34) });
            foreach (var d in days) weekGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            weekGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
            for (int h = lo; h < hi; h++) weekGrid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(11) });

            for (int c = 0; c < days.Count; c++)
            {
                var date = monday.AddDays(((int)days[c] + 6) % 7);
                var label = new TextBlock { Text = date.ToString("ddd d"), FontSize = 10, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,0,0,2) };
                Grid.SetRow(label, 0); Grid.SetColumn(label, c + 1); weekGrid.Children.Add(label);
            }

            for (int h = lo; h < hi; h++)
            {
                var row = h - lo + 1;
                // Hour labels appear on every second row, counting from lo.
                if ((h - lo) % 2 == 0)
                {
                    var t = new TextBlock { Text = h.ToString("00"), FontSize = 10, Foreground = Muted, VerticalAlignment = VerticalAlignment.Top };
                    Grid.SetRow(t, row); Grid.SetColumn(t, 0); weekGrid.Children.Add(t);
                }
                for (int c = 0; c < days.Count; c++)
                {
                    var day = days[c];
                    var date = monday.AddDays(((int)day + 6) % 7);
                    // Only whole hours inside the working span count. With a start of 08:30, hour
                    // 8 is blank and hour 9 is coloured.
                    bool worked = _hours.TryGetValue(day, out var wh) && h >= wh.start.TotalHours && (h + 1) <= wh.end.TotalHours;
                    Brush colour = Brushes.Transparent;
                    if (worked)
                    {
                        // Each worked cell asks about exactly its one-hour span. Busy shows red
                        // and Free shows green; any other answer shows grey.
                        var availability = rules.StatusOver(date.AddHours(h), date.AddHours(h + 1), out why);
                        colour = availability == Availability.Busy ? CannotBack
                               : availability == Availability.Free    ? CanBack
                               : UnknownBack;
                    }
                    var cell = new System.Windows.Shapes.Rectangle { Fill = colour, Margin = new Thickness(1, 0.5, 1, 0.5), RadiusX = 1, RadiusY = 1 };
                    Grid.SetRow(cell, row); Grid.SetColumn(cell, c + 1); weekGrid.Children.Add(cell);
                }
            }
        }
        #endregion

        /// <summary>
        /// Setting DialogResult closes the window when it was opened with ShowDialog.
        /// </summary>
        void okBtn_Click(object sender, RoutedEventArgs e) => DialogResult = true;
        void cancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Phrases are trimmed and wrapped in curly quotes; blank text gives an empty label.
        /// </summary>
        static string Quote(string said) => string.IsNullOrWhiteSpace(said) ? string.Empty : "“" + said.Trim() + "”";

        static Brush Frozen(Color colour) { var b = new SolidColorBrush(colour); b.Freeze(); return b; }

        #region the rows

        /// <summary>One rule, as it shows in a list.</summary>
        public sealed class RuleRow
        {
            /// <summary>
            /// A display wrapper for list bindings. The verdict, description and pill colours are
            /// all derived from the rule each time they are read.
            /// </summary>
            public RuleRow(AvailabilityRule rule, string origin = null)
            { Rule = rule; Origin = origin ?? string.Empty; }

            public AvailabilityRule Rule { get; }
            public string Verdict => Rule.Allowed ? "Can" : "Cannot";
            public string Description => Rule.Describe();
            public string Origin { get; }
            public Brush PillBackground => Rule.Allowed ? CanBack : CannotBack;
            public Brush PillForeground => Rule.Allowed ? CanInk : CannotInk;
        }

        /// <summary>One person (or one meeting), with the rules to be remembered.</summary>
        public sealed class Line : INotifyPropertyChanged
        {
            /// <summary>
            /// A non-null rule set marks the person asked even when it holds no rules; null means
            /// nothing has been said yet.
            /// </summary>
            public Line(string name, string address, AvailabilityRules said)
            {
                Name = name; Address = address;
                // having been asked is not the same as having something to say -
                // the second is the state that makes the offer confident.
                WasAsked = said != null;
                foreach (var r in said?.Rules ?? Array.Empty<AvailabilityRule>()) Rules.Add(new RuleRow(r, origin: Quote(r.Said)));
            }

            public string Name { get; }
            public string Address { get; }
            public ObservableCollection<RuleRow> Rules { get; } = new ObservableCollection<RuleRow>();
            public bool WasAsked { get; private set; }

            /// <summary>
            /// Gives, for example, "1 rule", "3 rules", or for zero rules one of two texts
            /// depending on WasAsked.
            /// </summary>
            public string State => Rules.Count > 0
                ? $"{Rules.Count}" + (Rules.Count == 1 ? " rule" : " rules")
                : (WasAsked ? "no rules - offered as unknown" : "nothing said yet");
            public Brush StateBrush => Rules.Count > 0 ? Ink : (WasAsked ? Muted : Amber);

            /// <summary>
            /// The text joins the distinct non-blank wordings with "; ". Two rules from one phrase,
            /// or from one hand save, contribute their wording once.
            /// </summary>
            public AvailabilityRules ToRules() => new AvailabilityRules(
                Rules.Select(r => r.Rule),
                text: string.Join("; ", Rules.Select(r => r.Rule.Said).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct()));

            /// <summary>
            /// Changing Rules raises nothing for State or StateBrush, so these notifications are
            /// what refresh the person's entry in the list.
            /// </summary>
            public void Touched()
            {
                WasAsked = true;
                OnPropertyChanged(nameof(State));
                OnPropertyChanged(nameof(StateBrush));
            }

            public event PropertyChangedEventHandler PropertyChanged;
            void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #endregion
    }
}
