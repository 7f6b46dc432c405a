/*
 * Provides a WPF picker that links captured mail to an open task, row models that turn task and
 * appointment candidates into display text and filter them by typed words, and the flow that asks
 * about and records a stopped timer or a completed task. The picker rebuilds its rows whenever
 * Candidates changes and builds its popup on demand through BuildPopup. OnOpening then filters the
 * rows, and a click or Return writes SelectedCandidate and closes the popup. For completion,
 * Complete or Ask resolves the task and opens a TaskCompletionWindow, whose panel is filled from
 * TimedCompletion.Request. The panel's answer passes through TimedCompletion.Answer and then
 * Apply, which records the work and applies the new status.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using MyPA.Planning;
using MyPA.Tasks;

namespace MyPA
{
    /// <summary>
    /// A picker that links captured mail to an open Outlook task.
    /// </summary>
    public sealed class TaskLinkField : PickerField
    {
        /// <summary>
        /// Parsed once per popup by XamlReader in BuildPopup; every binding names a TaskLinkRow
        /// property (CategoryBrush, Category, Glyph, GlyphTooltip, Title, Detail, DetailBrush), so
        /// renaming one of those properties blanks that cell without any compile error.
        /// </summary>
        private const string RowTemplate =
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
            "  <Grid Margin='2,4'>" +
            "    <Grid.ColumnDefinitions>" +
            "      <ColumnDefinition Width='Auto'/><ColumnDefinition Width='Auto'/><ColumnDefinition Width='*'/>" +
            "    </Grid.ColumnDefinitions>" +
            "    <Border Width='12' Height='12' CornerRadius='3' Margin='0,2,7,0' VerticalAlignment='Top'" +
            "            Background='{Binding CategoryBrush}' BorderBrush='#FFC8CED6' BorderThickness='1' ToolTip='{Binding Category}'/>" +
            "    <TextBlock Grid.Column='1' Text='{Binding Glyph}' FontFamily='Segoe MDL2 Assets' FontSize='13'" +
            "               Foreground='#FF5A6472' Margin='0,1,8,0' VerticalAlignment='Top' ToolTip='{Binding GlyphTooltip}'/>" +
            "    <StackPanel Grid.Column='2'>" +
            "      <TextBlock Text='{Binding Title}' FontSize='13' TextTrimming='CharacterEllipsis' ToolTip='{Binding Title}'/>" +
            "      <TextBlock Text='{Binding Detail}' FontSize='11' Foreground='{Binding DetailBrush}' TextTrimming='CharacterEllipsis'/>" +
            "    </StackPanel>" +
            "  </Grid></DataTemplate>";

        /// <summary>
        /// Any new Candidates value rebuilds the row list and refreshes the field's text.
        /// </summary>
        public static readonly DependencyProperty CandidatesProperty =
            DependencyProperty.Register(
                nameof(Candidates),
                typeof(IEnumerable<TaskLinkCandidate>),
                typeof(TaskLinkField),
                new PropertyMetadata(null, (d, e) => ((TaskLinkField)d).OnCandidatesChanged()));

        /// <summary>
        /// Binds two-way by default, so a pick made in the popup flows back to the bound source;
        /// every change refreshes the field's displayed text.
        /// </summary>
        public static readonly DependencyProperty SelectedCandidateProperty =
            DependencyProperty.Register(
                nameof(SelectedCandidate),
                typeof(TaskLinkCandidate),
                typeof(TaskLinkField),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((TaskLinkField)d).ShowSelected()));

        /// <summary>
        /// _entry, _list and _empty stay null until BuildPopup runs, so each method that touches
        /// them checks or runs only after the popup exists.
        /// </summary>
        private TextBox _entry;
        private ListBox _list;
        private TextBlock _empty;
        /// <summary>
        /// Replaced as a whole on each Candidates change rather than mutated, so a filtered list
        /// handed to the ListBox is never altered underneath it.
        /// </summary>
        private List<TaskLinkRow> _rows = new List<TaskLinkRow>();

        /// <summary>
        /// Shows the placeholder text straight away, before any binding has set a candidate.
        /// </summary>
        public TaskLinkField() => ShowSelected();

        public IEnumerable<TaskLinkCandidate> Candidates
        {
            get => (IEnumerable<TaskLinkCandidate>)GetValue(CandidatesProperty);
            set => SetValue(CandidatesProperty, value);
        }

        /// <summary>
        /// The open task the captured email should be linked to – including one the email would
        /// need promoting first. Null when the mail has no home to link to.
        /// </summary>
        public TaskLinkCandidate SelectedCandidate
        {
            get => (TaskLinkCandidate)GetValue(SelectedCandidateProperty);
            set => SetValue(SelectedCandidateProperty, value);
        }

        // Outlook's task glyph: the clipboard outline with a tick.
        protected override string IconData => "M 1.5,1.5 H 12.5 V 12.5 H 1.5 Z M 4,7.2 L 6.2,9.4 L 10.2,4.8";

        /// <summary>
        /// Null until the popup has been built.
        /// </summary>
        protected override TextBox EntryBox => _entry;

        private void OnCandidatesChanged()
        {
            // Skips null candidates and those without a Task, because the TaskLinkRow constructor
            // reads candidate.Task without a check.
            _rows = (Candidates ?? Enumerable.Empty<TaskLinkCandidate>())
                .Where(c => c?.Task != null)
                .Select(c => new TaskLinkRow(c))
                .ToList();

            // Refilters only when the popup is showing; a closed popup is filtered again by
            // OnOpening when it next opens.
            if (_list != null && IsDropDownOpen)
            {
                ApplyFilter();
            }

            // Runs after the rows are rebuilt because RowFor searches _rows and the placeholder
            // wording depends on the row count.
            ShowSelected();
        }

        /// <summary>
        /// Tries the same candidate object first, then a row whose task Id matches ignoring case,
        /// so a freshly built candidate for the same task still finds its row after Candidates is
        /// reloaded; returns null when neither matches.
        /// </summary>
        private TaskLinkRow RowFor(TaskLinkCandidate candidate) =>
            candidate == null
                ? null
                : _rows.FirstOrDefault(r => ReferenceEquals(r.Candidate, candidate)) ??
                  _rows.FirstOrDefault(r => string.Equals(r.Candidate.Task.Id, candidate.Task?.Id, StringComparison.OrdinalIgnoreCase));

        private void ShowSelected()
        {
            // A selection that is absent from the current rows still gets a row built from it, so
            // its title shows even when it is not on offer.
            var row = RowFor(SelectedCandidate) ?? (SelectedCandidate == null ? null : new TaskLinkRow(SelectedCandidate));
            if (row == null)
            {
                // An empty field that can never fill reads as a broken button.
                ShowValue(_rows.Count == 0 ? "No open tasks" : "Choose a task…", null, true);
                return;
            }

            var due = row.Candidate.Task.DueDate;
            // Due text shows only for a year strictly between 1900 and 2100, so a default date
            // such as DateTime.MinValue (year 1) shows none; the format gives an abbreviated
            // weekday, the day number and an abbreviated month in the current culture.
            ShowValue(row.Title, due.Year > 1900 && due.Year < 2100 ? "due " + due.ToString("ddd d MMM") : null, false);
        }

        protected override FrameworkElement BuildPopup()
        {
            _entry = PickerParts.EntryBox("Type to find a task", out Grid search);
            // Every keystroke in the search box refilters the list.
            _entry.TextChanged += (s, e) => ApplyFilter();

            // Focusable is false so keyboard focus stays in the search box, and the arrow, page
            // and Return keys reach OnPopupKey instead of the list.
            _list = new ListBox
            {
                ItemTemplate = (DataTemplate)XamlReader.Parse(RowTemplate),
                BorderThickness = new Thickness(0),
                MaxHeight = 320,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Focusable = false
            };
            // With no horizontal scrolling, items are held to the list width, so the title and
            // detail trim with an ellipsis.
            ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
            // Recycling virtualization keeps the list quick when an account has many open tasks.
            VirtualizingPanel.SetIsVirtualizing(_list, true);
            VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
            // Picks on mouse-up; ContainerFromElement walks up from the clicked element to its
            // ListBoxItem, so clicks on the scrollbar or on empty space match no row and are left
            // for the list to handle.
            _list.PreviewMouseLeftButtonUp += (s, e) =>
            {
                if (ItemsControl.ContainerFromElement(_list, e.OriginalSource as DependencyObject) is ListBoxItem item &&
                    item.DataContext is TaskLinkRow row)
                {
                    e.Handled = true;
                    Pick(row);
                }
            };

            // Shown in place of the list whenever the filter leaves nothing.
            _empty = PickerParts.Text(12, PickerCellGrid.Muted, FontWeights.Normal, new Thickness(14, 10, 14, 12));
            _empty.Text = "No open task matches that.";

            var hint = PickerParts.Text(11, PickerCellGrid.Faint, FontWeights.Normal, new Thickness(14, 6, 14, 8));
            hint.Text = "↑↓ choose   ↵ link   Esc close";

            // Stacks, from top to bottom: the search box, a rule, the list, the empty message, a
            // second rule and the key hint.
            var panel = new StackPanel { Width = 440 };
            panel.Children.Add(new Border { Padding = new Thickness(12, 12, 12, 8), Child = search });
            panel.Children.Add(PickerParts.Rule(false));
            panel.Children.Add(new Border { Padding = new Thickness(6, 4, 6, 4), Child = _list });
            panel.Children.Add(_empty);
            panel.Children.Add(PickerParts.Rule(false));
            panel.Children.Add(hint);
            return panel;
        }

        protected override void OnOpening(string typed)
        {
            // Setting Text to the value it already has raises no TextChanged, so the explicit
            // ApplyFilter below makes sure the list is filtered every time the popup opens.
            _entry.Text = typed ?? string.Empty;
            ApplyFilter();

            // Open on the task already chosen, so re-homing a mail starts from where it is.
            if (string.IsNullOrEmpty(typed))
            {
                var current = RowFor(SelectedCandidate);
                // The current choice may be absent from the rows or missing from the list, so its
                // index is used only when the list holds it.
                if (current != null && _list.Items.Contains(current))
                {
                    Select(_list.Items.IndexOf(current));
                }
            }
        }

        private void ApplyFilter()
        {
            // Candidates can change before the popup has ever been built.
            if (_list == null)
            {
                return;
            }

            // With no words typed, Filter returns the row list itself, so every row is shown.
            var filtered = TaskLinkRow.Filter(_rows, _entry.Text);
            _list.ItemsSource = filtered;
            _list.Visibility = filtered.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _empty.Visibility = filtered.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            // Tells apart an account with no open tasks at all from a search that matched nothing.
            _empty.Text = _rows.Count == 0 ? "There are no open tasks in this account." : "No open task matches that.";
            // Highlights the first match so Return links it at once; -1 clears the selection when
            // nothing matched.
            Select(filtered.Count > 0 ? 0 : -1);
        }

        /// <summary>
        /// An index of -1 clears the selection and skips scrolling, since there is no item to bring
        /// into view.
        /// </summary>
        private void Select(int index)
        {
            _list.SelectedIndex = index;
            if (index >= 0)
            {
                _list.ScrollIntoView(_list.SelectedItem);
            }
        }

        private void Pick(TaskLinkRow row)
        {
            if (row == null)
            {
                return;
            }

            // SetCurrentValue rather than SetValue keeps any binding on SelectedCandidate in
            // place, so the two-way binding carries the pick to its source.
            SetCurrentValue(SelectedCandidateProperty, row.Candidate);
            Close(true);
        }

        protected override void OnPopupKey(KeyEventArgs e)
        {
            // Return with no selected row passes null to Pick, which does nothing, yet the key is
            // still marked handled; keys not listed here are left unhandled.
            int count = _list.Items.Count;
            switch (e.Key)
            {
                case Key.Return:
                    Pick(_list.SelectedItem as TaskLinkRow);
                    e.Handled = true;
                    break;
                case Key.Down:
                    // Steps clamp at the ends: with 5 rows and row 3 selected, Down gives 4,
                    // PageDown gives Min(4, 11) = 4 and PageUp gives Max(0, -5) = 0.
                    if (count > 0) { Select(Math.Min(count - 1, _list.SelectedIndex + 1)); e.Handled = true; }
                    break;
                case Key.Up:
                    if (count > 0) { Select(Math.Max(0, _list.SelectedIndex - 1)); e.Handled = true; }
                    break;
                case Key.PageDown:
                    if (count > 0) { Select(Math.Min(count - 1, _list.SelectedIndex + 8)); e.Handled = true; }
                    break;
                case Key.PageUp:
                    if (count > 0) { Select(Math.Max(0, _list.SelectedIndex - 8)); e.Handled = true; }
                    break;
            }
        }
    }

    /// <summary>
    /// An immutable snapshot of one task candidate, shaped for the popup's row template and for
    /// word filtering.
    /// </summary>
    public sealed class TaskLinkRow
    {
        public TaskLinkRow(TaskLinkCandidate candidate)
        {
            Candidate = candidate;

            // Assumes candidate.Task is non-null; TaskLinkField removes candidates without a task
            // before building rows.
            OutlookTask task = candidate.Task;
            Title = string.IsNullOrWhiteSpace(task.Title) ? "(Untitled)" : task.Title;
            Category = string.IsNullOrWhiteSpace(task.Category) ? "(no category)" : task.Category;
            // Colours come from the raw category, not from the "(no category)" placeholder text.
            CategoryBrush = CategoryBrushHelper.ResolveBrush(task.Category);
            Glyph = TaskCardViewModel.ResolveTypeGlyph(task.Type, task.Recurring);
            GlyphTooltip = TaskCardViewModel.ResolveTypeTooltip(task.Type, task.Recurring, task.CreatedDate);

            // Facts are joined with " · ", so a thread match that is also due reads "this thread
            // is already linked here · due " followed by the date; a row with no facts gets an
            // empty Detail.
            var facts = new List<string>();
            if (candidate.IsThreadMatch)
            {
                facts.Add("this thread is already linked here");
            }

            if (candidate.NeedsPromotion)
            {
                facts.Add("flagged email - becomes a task");
            }

            if (task.DueDate.Year > 1900 && task.DueDate.Year < 2100)
            {
                facts.Add("due " + task.DueDate.ToString("ddd d MMM"));
            }

            Detail = string.Join(" · ", facts);
            // A thread match is drawn in the emphasis blue so the task the thread already belongs
            // to stands out.
            DetailBrush = candidate.IsThreadMatch ? Emphasis : Muted;
            // Built from the displayed title, so "(untitled)" can be searched for, plus the raw
            // category; the "(no category)" placeholder is not searchable.
            _searchText = (Title + " " + (task.Category ?? string.Empty)).ToLowerInvariant();
        }

        public TaskLinkCandidate Candidate { get; }
        public string Title { get; }
        /// <summary>What this task is today: the thread it already serves, a flagged email overdue for
        /// promotion, or when it is due.</summary>
        public string Detail { get; }
        public Brush DetailBrush { get; }
        public string Category { get; }
        public Brush CategoryBrush { get; }
        public string Glyph { get; }
        public string GlyphTooltip { get; }

        private readonly string _searchText;

        /// <summary>
        /// Splits the typed text on whitespace after lowering it, and keeps a row only if every
        /// word appears somewhere in its search text, in any order: typing "rep q3" matches a task
        /// titled "Q3 report".
        /// </summary>
        public static IReadOnlyList<TaskLinkRow> Filter(IReadOnlyList<TaskLinkRow> rows, string typed)
        {
            var words = (typed ?? string.Empty).ToLowerInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return rows;
            }

            // Ordinal matching is correct here because both the words and the search text were
            // lowered with the invariant culture.
            return rows.Where(r => words.All(w => r._searchText.IndexOf(w, StringComparison.Ordinal) >= 0)).ToList();
        }

        /// <summary>
        /// Frozen brushes cannot be changed, so a single instance can be shared by every row and
        /// across threads.
        /// </summary>
        private static Brush Frozen(Color colour)
        {
            var brush = new SolidColorBrush(colour);
            brush.Freeze();
            return brush;
        }

        private static readonly Brush Muted = Frozen(Color.FromRgb(107, 116, 128));
        private static readonly Brush Emphasis = Frozen(Color.FromRgb(31, 95, 191));
    }

    /// <summary>An open appointment the mail can be linked to.</summary>
    public sealed class AppointmentLinkRow
    {
        /// <summary>
        /// Mirrors TaskLinkRow for appointments, with no type glyph; the when-text is relative to
        /// the now passed in.
        /// </summary>
        public AppointmentLinkRow(AppointmentLinkCandidate candidate, DateTime now)
        {
            Candidate = candidate;

            OutlookAppointment appointment = candidate.Appointment;
            Title = string.IsNullOrWhiteSpace(appointment.Title) ? "(Untitled)" : appointment.Title;
            Category = string.IsNullOrWhiteSpace(appointment.Category) ? "(no category)" : appointment.Category;
            CategoryBrush = CategoryBrushHelper.ResolveBrush(appointment.Category);

            var facts = new List<string>();
            if (candidate.IsThreadMatch)
            {
                facts.Add("this thread is already linked here");
            }

            // The when-text is always added, so an appointment's Detail is never empty.
            facts.Add(When(appointment, now));
            if (!string.IsNullOrWhiteSpace(appointment.Location))
            {
                facts.Add(appointment.Location.Trim());
            }

            Detail = string.Join(" · ", facts);
            DetailBrush = candidate.IsThreadMatch ? Emphasis : Muted;
            // Location is searchable here as well as title and category.
            _searchText = (Title + " " + (appointment.Location ?? string.Empty) + " " + (appointment.Category ?? string.Empty)).ToLowerInvariant();
        }

        public AppointmentLinkCandidate Candidate { get; }
        public string Title { get; }
        public string Detail { get; }
        public Brush DetailBrush { get; }
        public string Category { get; }
        public Brush CategoryBrush { get; }
        private readonly string _searchText;

        private static string When(OutlookAppointment appointment, DateTime now)
        {
            DateTime start = appointment.StartTime;
            // Only yesterday, today and tomorrow get words; any earlier date, however far back,
            // gets "last " before the formatted day, while later dates get just the formatted day.
            string day = start.Date == now.Date
                ? "today"
                : start.Date == now.Date.AddDays(1)
                    ? "tomorrow"
                    : start.Date == now.Date.AddDays(-1)
                        ? "yesterday"
                        : start.Date < now.Date
                            ? "last " + start.ToString("ddd d MMM")
                            : start.ToString("ddd d MMM");
            // A timed start adds a 24-hour time, so an appointment starting tomorrow at 14:30
            // reads "tomorrow 14:30"; an all-day event shows the day alone.
            return appointment.AllDayEvent ? day : day + " " + start.ToString("HH:mm");
        }

        public static IReadOnlyList<AppointmentLinkRow> Filter(IReadOnlyList<AppointmentLinkRow> rows, string typed)
        {
            // Same whitespace-split, every-word substring match as TaskLinkRow.Filter.
            var words = (typed ?? string.Empty).ToLowerInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return rows;
            }

            return rows.Where(r => words.All(w => r._searchText.IndexOf(w, StringComparison.Ordinal) >= 0)).ToList();
        }

        private static Brush Frozen(Color colour)
        {
            var brush = new SolidColorBrush(colour);
            brush.Freeze();
            return brush;
        }

        private static readonly Brush Muted = Frozen(Color.FromRgb(107, 116, 128));
        private static readonly Brush Emphasis = Frozen(Color.FromRgb(31, 95, 191));
    }

    /// <summary>
    /// What the mail should be linked to, and whether to pin it to a time. An appointment link
    /// carries no time of its own, so AddTime never applies to it – the meeting is already fixed.
    /// </summary>
    public sealed class LinkChoice
    {
        public LinkChoice(TaskLinkCandidate task, bool addTime)
        {
            Task = task;
            AddTime = addTime;
        }

        /// <summary>
        /// An appointment choice leaves Task null and AddTime false.
        /// </summary>
        public LinkChoice(AppointmentLinkCandidate appointment) => Appointment = appointment;

        public TaskLinkCandidate Task { get; }
        public AppointmentLinkCandidate Appointment { get; }
        public bool AddTime { get; }
        public bool IsAppointment => Appointment != null;
        /// <summary>
        /// The task's title is used first and the appointment's only when there is no task title;
        /// null when neither has one.
        /// </summary>
        public string Title => Task?.Task?.Title ?? Appointment?.Appointment?.Title;
    }

    /// <summary>What the user answered about a timed task: where it stands, how long it ran for, the
    /// time it has left, and – only when it stopped unfinished – what becomes of the leftover.</summary>
    public sealed class TaskCompletionAnswer
    {
        public TaskCompletionAnswer(
            CardCompletionStatus status,
            int minutesLeft,
            ContinuationPreference? continuation,
            int minutesSpent = 0,
            bool wasMeasured = false)
        {
            Status = status;
            // Negative minutes are clamped to zero.
            MinutesLeft = Math.Max(0, minutesLeft);
            Continuation = continuation;
            MinutesSpent = Math.Max(0, minutesSpent);
            // "Measured" is the timer's word for it. MinutesSpent alone cannot be trusted as the
            // flag: when nothing was measured it holds the timer's fallback minutes, never zero.
            WasMeasured = wasMeasured && MinutesSpent > 0;
        }

        public CardCompletionStatus Status { get; }
        public int MinutesLeft { get; }
        public ContinuationPreference? Continuation { get; }
        public int MinutesSpent { get; }
        public bool WasMeasured { get; }
    }

    /// <summary>Builds the question asked about a timed task and applies the answer.</summary>
    internal static class TimedCompletion
    {
        /// <summary>
        /// Applies an answer given about a task whose timer was stopped. A timed mail that is not in
        /// the store is settled by the planner first.
        /// </summary>
        public static TaskCommandResult Apply(OutlookTask task, int measured, TaskCompletionAnswer answer)
        {
            // A missing task or answer applies nothing and returns null.
            if (task == null || answer == null)
            {
                return null;
            }

            // With no planner instance, an email task skips settling and is completed through
            // TaskCommands like any other task.
            Planner planner = Planner.Singleton;
            if (Planner.IsEmailTask(task) &&
                planner != null && planner.Store?.GetTask(task.Id) == null)
            {
                // Settling receives whether the work is unfinished; any backing task it returns
                // replaces the email task from here on.
                bool unfinished = answer.Status != CardCompletionStatus.Done;
                OutlookTask backing = planner.SettleTimedMail(task.Id, unfinished);
                if (backing != null)
                {
                    task = backing;
                }

                // A finished mail that now has a backing task, or is still absent from the store,
                // is settled: the work is recorded and TaskCommands is skipped; the result is
                // empty when a backing task exists, and null otherwise.
                if (!unfinished && (backing != null || planner.Store?.GetTask(task.Id) == null))
                {
                    RecordAnswer(task, measured, answer);
                    return backing == null ? null : new TaskCommandResult();
                }
            }

            // Every other case records the work, then applies the status, time left and
            // continuation to the single task.
            RecordAnswer(task, measured, answer);
            return TaskCommands.ApplyCompletion(new[] { task }, answer.Status, answer.MinutesLeft, answer.Continuation);
        }

        /// <summary>The question itself, with the status preset when one is given.</summary>
        public static CompletionRequest Request(
            OutlookTask task,
            int measured,
            CardCompletionStatus? preset,
            int suggestedSpent,
            DateTime now,
            DateTime startOfWorkingDay,
            DateTime endOfWorkingDay)
        {
            // When estimated comes back as 0 and the status is not Done, LeftMinutes uses the
            // fallback of 15; an estimate of 40 gives 40 for both.
            int estimated = CardCompletion.DefaultTimeLeftMinutes(task != null ? task.EstimatedMinutes : 0, 0);
            // A preset status wins; without one, the status is derived from the time left.
            CardCompletionStatus status = preset ?? CardCompletion.StatusForTimeLeft(estimated);
            int fallback = Math.Max(estimated, 15);
            bool canPickUpToday = CardCompletion.CanContinueLaterToday(now, startOfWorkingDay, endOfWorkingDay);

            var request = new CompletionRequest
            {
                Title = string.IsNullOrWhiteSpace(task?.Title) ? "This task" : task.Title.Trim(),
                Facts = DurationSource.For(task, now, true),
                Status = status,
                SpentMinutes = measured > 0 ? measured : Math.Max(0, suggestedSpent),
                LeftMinutes = status == CardCompletionStatus.Done
                    ? 0
                    : estimated > 0 ? estimated : fallback,
                FallbackLeftMinutes = fallback,
                CanPickUpToday = canPickUpToday,
                PickUpChoices = DurationSource.PickUpChoices(task, now, canPickUpToday),
                PickUp = CardCompletion.DefaultContinuation(canPickUpToday),
                SuggestedSpentMinutes = measured > 0 ? measured : Math.Max(0, suggestedSpent),
                SpentIsTimed = measured > 0,
                EstimatedLeftMinutes = estimated
            };
            return request;
        }

        /// <summary>
        /// The answer counts as measured only when the timer ran and the user kept its figure: with
        /// 25 timed minutes, an entry of 30 records as TaskCompleted instead of TimerStopped.
        /// </summary>
        public static TaskCompletionAnswer Answer(CompletionResult result, int measured) =>
            result == null
                ? null
                : new TaskCompletionAnswer(
                    result.Status,
                    result.LeftMinutes,
                    result.PickUp,
                    minutesSpent: result.SpentMinutes,
                    wasMeasured: measured > 0 && result.SpentMinutes == measured);

        /// <summary>
        /// The answer records what the task actually took – the timer's figure when one ran,
        /// otherwise the editable figure.
        /// </summary>
        private static void RecordAnswer(OutlookTask task, int measured, TaskCompletionAnswer answer)
        {
            // Zero spent minutes log no work.
            if (answer.MinutesSpent <= 0)
            {
                return;
            }

            AgendaWindow.RecordWork(
                task,
                answer.MinutesSpent,
                answer.WasMeasured && answer.MinutesSpent == measured ? WorkLogSource.TimerStopped : WorkLogSource.TaskCompleted);
        }
    }

    /// <summary>
    /// The question asked when a timer is stopped or a task is completed: how long it actually took,
    /// what it has left, and what becomes of the leftover.
    /// </summary>
    public sealed class TaskCompletionWindow : ModernWindow
    {
        /// <summary>
        /// The task and timer figure stay fixed for the window's life and are handed unchanged to
        /// TimedCompletion.
        /// </summary>
        private readonly OutlookTask _task;
        private readonly int _measured;
        /// <summary>
        /// Guards against applying a second answer if the panel reports a choice more than once.
        /// </summary>
        private bool _answered;

        private TaskCompletionWindow(OutlookTask task, int measured, bool completing, int suggestedSpent = 0)
        {
            _task = task;
            // A negative timer figure is treated as no timer; the window title reads "Timer
            // Stopped" only when minutes were timed.
            _measured = Math.Max(0, measured);
            Title = measured > 0 ? "MyPA - Timer Stopped" : "MyPA - Complete";
            Icon = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri(@"pack://application:,,,/MyPA.Windows;component/Windows/MyPA.ico"));
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;

            var panel = new CompletionPanel(false);
            panel.Cancelled += (s, e) => Close();
            // The panel's result becomes a TaskCompletionAnswer, and Prompt_Answered applies it.
            panel.Chosen += result => Prompt_Answered(this, TimedCompletion.Answer(result, _measured));

            // Working-day bounds are today's midnight plus the configured hours clamped to 0–24,
            // so hours 9 and 17 give 09:00 and 17:00 today, and a setting of 30 is held to 24.
            var started = DateTime.Today;
            MyPACore.Properties.Settings settings = MyPACore.Properties.Settings.Default;
            panel.Show(TimedCompletion.Request(
                task,
                _measured,
                completing ? CardCompletionStatus.Done : CardCompletionStatus.InProgress,
                suggestedSpent,
                DateTime.Now,
                started.AddHours(Math.Max(0, Math.Min(24, settings.LocalBlockWorkStartHour))),
                started.AddHours(Math.Max(0, Math.Min(24, settings.LocalBlockWorkEndHour)))));
            Content = new Border { Background = System.Windows.Media.Brushes.White, Child = panel };
            Loaded += (s, e) => panel.Focus();

            // Closing the window, whether answered or cancelled, ends the replanning hold.
            Closed += (s, e) => ReplanCoordinator.EndCompletionHold();
        }

        /// <summary>
        /// Opens modally with no timer figure, suggesting spent minutes from the work log; returns
        /// null if the task cannot be resolved, otherwise whether an answer was given.
        /// </summary>
        public static bool? Complete(string entryId)
        {
            OutlookTask task = WorkLogRecorder.ResolveTask(entryId);
            if (task == null)
            {
                return null;
            }

            // Replanning is held from here until the window closes.
            ReplanCoordinator.BeginCompletionHold();
            var window = new TaskCompletionWindow(task, 0, true, WorkLogRecorder.Suggest(new[] { task }, DateTime.Now));
            window.ShowDialog();
            return window._answered;
        }

        /// <summary>
        /// Opens the window without blocking and returns true once it is shown, or false if the
        /// task cannot be resolved; the answer is applied later, when the user chooses.
        /// </summary>
        public static bool Ask(string taskId, int minutesWorked, bool completing)
        {
            OutlookTask task = WorkLogRecorder.ResolveTask(taskId);
            if (task == null)
            {
                return false;
            }

            var window = new TaskCompletionWindow(task, minutesWorked, completing);
            window.Show();
            window.Activate();
            return true;
        }

        private void Prompt_Answered(object sender, TaskCompletionAnswer answer)
        {
            // Only the first answer is applied.
            if (_answered)
            {
                return;
            }

            _answered = true;

            TaskCommandResult result = null;
            Exception error = null;
            // An exception from applying the answer is caught, logged and shown to the user, and
            // the window still closes.
            try
            {
                result = TimedCompletion.Apply(_task, _measured, answer);
            }
            catch (Exception ex)
            {
                error = ex;
            }

            if (error != null)
            {
                Logger.LogError("Could not apply the answer about a stopped timer.", error);
                MessageBox.Show(
                    this,
                    "Unable to save: " + error.Message,
                    "MyPA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
            }
            else if (result != null && result.AnyFailed)
            {
                // Partial failures show the first error, or else a count of failed tasks.
                MessageBox.Show(
                    this,
                    result.FirstError ?? string.Format("{0} of these tasks could not be updated.", result.Failed),
                    "MyPA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
            }

            // The window closes after every outcome, including an error.
            Close();
        }
    }
}
