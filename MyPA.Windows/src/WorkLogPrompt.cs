using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MyPA.Planning;
using MyPA.Tasks;

namespace MyPA
{
    /// <summary>
    /// A short question about work that has just finished - asked on the Kanban, and by the calendar
    /// strip when a moved block is dropped into the past. "Nothing yet" is off to one side,
    /// deliberately: an accidental click there is an entry the person can never recover.
    /// </summary>
    public partial class WorkLogPrompt : UserControl
    {
        /// <summary>The sentinel in the category list: saved as no category at all, never as this text.</summary>
        private const string NoCategory = "(no category)";

        // The durations offered in the list, smallest first.
        private static readonly int[] DurationLadder = new[] { 5, 10, 15, 20, 30, 45, 60, 90, 120, 180 };

        // The day on which this prompt is being asked, so a typed time entered later that evening
        // still means this day rather than the day the prompt was opened for.
        private DateTime _reference = DateTime.Now;

        /// <summary>The description as typed, held while a fixed-title kind's title takes its place.</summary>
        private string _typedDescription = string.Empty;

        /// <summary>Set while this prompt is applying the kind to the fields below, so its own writes do not re-enter it.</summary>
        private bool _applyingKind;

        /// <summary>
        /// The ladder is added as text, so the box shows the same wording DurationText.Describe
        /// gives the prefilled value.
        /// </summary>
        public WorkLogPrompt()
        {
            InitializeComponent();
            foreach (int c in DurationLadder)
                durationBox.Items.Add(DurationText.Describe(c));
        }

        /// <summary>Raised with the outcome; despite the name, one outcome is Nothing yet.</summary>
        public event EventHandler<WorkLogPromptResult> Answered;

        /// <summary>Raised when the person closes the prompt without answering at all.</summary>
        public event EventHandler Cancelled;

        /// <summary>
        /// Ask one question for a whole day's work: how many minutes the person will say was spent on
        /// the tasks combined, prefilled with <paramref name="suggestedMinutes"/>.
        /// </summary>
        public void Prepare(string question, int suggestedMinutes, DateTime now)
        {
            // Typed times are read against this date, so the span is always on one day.
            this._reference = now;
            this.startBox.Date = this.endBox.Date = now.Date;
            this.promptText.Text = question ?? "How long did you spend on this today?";
            this.descriptionBox.Visibility = Visibility.Collapsed;
            this.descriptionBox.Text = string.Empty;
            this.kindPanel.Visibility = Visibility.Collapsed;
            this.categoryBox.Visibility = Visibility.Collapsed;
            this.noneBtn.Visibility = Visibility.Visible;
            // Checking a radio button that is already checked raises no Checked event, so the
            // panels are switched explicitly.
            this.durationMode.IsChecked = true;
            this.Mode_Checked(this.durationMode, null);
            // A negative suggestion is shown as zero.
            this.durationBox.Text = DurationText.Describe(Math.Max(0, suggestedMinutes));
            // The range is prefilled to end now and match the duration, so switching to From - to
            // shows the same answer: 45 minutes at 14:30 gives 13:45 to 14:30.
            DateTime start = now.AddMinutes(-Math.Max(0, suggestedMinutes));
            this.startBox.Text = FormatTime(start);
            this.endBox.Text = FormatTime(now);
            // Focus the duration first: it is the field this prompt exists to capture.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Deferred at Input priority, which runs after the window has loaded and rendered;
                // the control is not yet shown while Prepare runs.
                this.durationBox.Focus();
                // Enter now means Save.
                this.saveBtn.IsDefault = true;
            }), DispatcherPriority.Input);
        }

        /// <summary>
        /// Ask about one titled block: what it was, in what <em>kind</em> of work, and exactly when it
        /// happened - so it is recorded not as the time passed but where it was on the day.
        /// </summary>
        public void PrepareForSpan(string question, DateTime start, DateTime end, string description = null,
            System.Collections.Generic.IEnumerable<string> categories = null, string category = null,
            WorkLogPromptKind kind = WorkLogPromptKind.Work)
        {
            // A block dropped onto yesterday is read on yesterday: "16:30" typed later means
            // yesterday at 16:30, not today.
            this._reference = start;
            this.startBox.Date = this.endBox.Date = start.Date;
            this.promptText.Text = question ?? "What were you doing?";
            this.descriptionBox.Visibility = Visibility.Visible;
            this.descriptionBox.Text = description ?? string.Empty;
            this.kindPanel.Visibility = Visibility.Visible;
            this.categoryBox.Visibility = Visibility.Visible;

            // Seeded before the kind is applied. If the box is still disabled from an earlier
            // fixed-title kind, ApplyKindToFields will not capture this text itself.
            this._typedDescription = this.descriptionBox.Text;

            // The list is rebuilt on every call, with the sentinel always first. Entries are
            // trimmed but duplicates are kept.
            this.categoryBox.Items.Clear();
            this.categoryBox.Items.Add(NoCategory);
            foreach (string c in categories ?? Enumerable.Empty<string>())
                if (!string.IsNullOrWhiteSpace(c))
                    this.categoryBox.Items.Add(c.Trim());
            // A category that is not in the list leaves nothing selected, and the next line puts
            // the sentinel back. A category whose text equals the sentinel is saved as no
            // category.
            this.categoryBox.SelectedItem = string.IsNullOrWhiteSpace(category) ? NoCategory : category;
            if (this.categoryBox.SelectedItem == null) this.categoryBox.SelectedItem = NoCategory;

            // Checking the kind raises Kind_Checked, but only if it was not already checked. The
            // explicit call below covers the case where it was.
            this.SelectKind(kind);
            // The field shows the kind's title now, so a person is never asked to supply what the kind
            // supplies.
            this.ApplyKindToFields();
            // A span prompt is answered only by Save or Cancel.
            this.noneBtn.Visibility = Visibility.Collapsed;
            this.rangeMode.IsChecked = true;
            this.Mode_Checked(this.rangeMode, null);
            this.startBox.Text = FormatTime(start);
            this.endBox.Text = FormatTime(end);
            // Rounded to the nearest minute; 09:00 to 10:20 shows 80 minutes. A reversed span
            // shows zero.
            this.durationBox.Text = DurationText.Describe(Math.Max(0, (int)Math.Round((end - start).TotalMinutes)));
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.descriptionBox.Focus();
                // Selected so that typing replaces the prefilled description.
                this.descriptionBox.SelectAll();
                this.saveBtn.IsDefault = true;
            }), DispatcherPriority.Input);
        }

        /// <summary>Show whichever of the two entry modes is chosen and nothing of the other.</summary>
        private void Mode_Checked(object sender, RoutedEventArgs e)
        {
            // Both mode radio buttons are declared before the panels, so a Checked event raised
            // while the XAML loads finds the panels unset.
            if (this.durationPanel == null || this.rangePanel == null) return;
            // Anything but a checked duration mode shows the range.
            bool length = this.durationMode.IsChecked == true;
            this.durationPanel.Visibility = length ? Visibility.Visible : Visibility.Collapsed;
            this.rangePanel.Visibility = length ? Visibility.Collapsed : Visibility.Visible;
        }

        private void saveBtn_Click(object sender, RoutedEventArgs e)
        {
            // The description is required only when it is shown and editable. The duration prompt
            // hides it, and a fixed-title kind locks it with its title in place.
            if (this.descriptionBox.Visibility == Visibility.Visible
                && this.descriptionBox.IsEnabled
                && string.IsNullOrWhiteSpace(this.descriptionBox.Text))
            {
                // The error replaces the question in the same text block.
                this.promptText.Text = "Say what you were doing, even roughly.";
                this.descriptionBox.Focus();
                return;
            }
            string description = this.descriptionBox.Text;
            WorkLogPromptKind kind = this.SelectedKind();
            string category = this.categoryBox.SelectedItem as string;
            // The sentinel is compared by exact text and saved as null.
            if (string.Equals(category, NoCategory, StringComparison.Ordinal)) category = null;

            if (this.durationMode.IsChecked == true)
            {
                int minutes = DurationText.Parse(this.durationBox.Text);
                // No start or end is given, so Record places the minutes ending now.
                this.Answered?.Invoke(this, new WorkLogPromptResult(minutes, null, null, description, kind, category));
                return;
            }
            // The range is entered, so the duration is whatever it measures. A start boxed as late as
            // its end cannot be saved over, and saying so stops the time being guessed at.
            DateTime? start = this.ReadTime(this.startBox.Text), end = this.ReadTime(this.endBox.Text);
            // Both times fall on the reference day, so a span past midnight, such as 23:30 to
            // 00:30, reads as ending before it starts and is refused.
            if (start == null || end == null || end <= start)
            {
                this.promptText.Text = "That is not a span I can read - give a start earlier than its end.";
                return;
            }
            int spanMinutes = (int)Math.Round((end.Value - start.Value).TotalMinutes);
            this.Answered?.Invoke(this, new WorkLogPromptResult(spanMinutes, start, end, description, kind, category));
        }

        private void noneBtn_Click(object sender, RoutedEventArgs e)
        {
            // Zero minutes with no span; no field is read, so even an unreadable duration gives
            // this answer.
            this.Answered?.Invoke(this, new WorkLogPromptResult(0));
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e) => this.Cancelled?.Invoke(this, EventArgs.Empty);

        /// <summary>Which of the four kinds is chosen, defaulting to Work when none is.</summary>
        private WorkLogPromptKind SelectedKind()
        {
            // The first checked kind wins. When none is checked, as after Prepare leaves the kinds
            // untouched, the kind is Work.
            if (this.kindMeeting.IsChecked == true) return WorkLogPromptKind.Meeting;
            if (this.kindCommute.IsChecked == true) return WorkLogPromptKind.Commute;
            if (this.kindOutOfOffice.IsChecked == true) return WorkLogPromptKind.OutOfOffice;
            return WorkLogPromptKind.Work;
        }

        /// <summary>A different kind was chosen: drive the fields by it.</summary>
        private void Kind_Checked(object sender, RoutedEventArgs e)
        {
            this.ApplyKindToFields();
        }

        /// <summary>
        /// Drive the description and the category by the chosen kind. A kind with a fixed title shows that
        /// title, locked, with no category; switching back to a kind without one puts the person's own typed
        /// text back and unlocks both fields.
        /// </summary>
        private void ApplyKindToFields()
        {
            // The kind panel precedes the description box in the XAML, so a Checked event while
            // loading can arrive before either field exists.
            if (this.descriptionBox == null || this.categoryBox == null || this._applyingKind) return;
            // The kind panel's click can run before the description is shown, and a switch then has
            // nothing set yet to lock.
            if (this.descriptionBox.Visibility != Visibility.Visible) return;
            this._applyingKind = true;
            try
            {
                string fixedTitle = FixedTitleFor(this.SelectedKind());
                if (fixedTitle != null)
                {
                    // Hold the person's own words so they come back when a kind without a fixed title
                    // is chosen again.
                    if (this.descriptionBox.IsEnabled) this._typedDescription = this.descriptionBox.Text;
                    this.descriptionBox.Text = fixedTitle;
                    this.descriptionBox.IsEnabled = false;
                    // A fixed-title kind always saves with no category.
                    this.categoryBox.SelectedItem = NoCategory;
                    this.categoryBox.IsEnabled = false;
                }
                else
                {
                    // Text is restored only when leaving a locked state; otherwise the current
                    // text stays.
                    if (!this.descriptionBox.IsEnabled) this.descriptionBox.Text = this._typedDescription ?? string.Empty;
                    this.descriptionBox.IsEnabled = true;
                    this.categoryBox.IsEnabled = true;
                }
            }
            finally
            {
                this._applyingKind = false;
            }
        }

        /// <summary>
        /// The title a kind insists on for the field, or null for a kind that asks for its words to be kept.
        /// A blank configured title falls back to the built-in label.
        /// </summary>
        private static string FixedTitleFor(WorkLogPromptKind kind)
        {
            // Settings are read on every switch, so a changed title applies the next time the kind
            // is chosen.
            var s = MyPACore.Properties.Settings.Default;
            switch (kind)
            {
                case WorkLogPromptKind.Commute:
                    if (!string.IsNullOrWhiteSpace(s.CommutingApptTitle)) return s.CommutingApptTitle;
                    return "Commuting";
                case WorkLogPromptKind.OutOfOffice:
                    if (!string.IsNullOrWhiteSpace(s.OOOApptTitle)) return s.OOOApptTitle;
                    return "Out of office";
            }
            // Work and Meeting keep the person's words.
            return null;
        }

        /// <summary>Choose one of the four kinds.</summary>
        private void SelectKind(WorkLogPromptKind kind)
        {
            // All four are set, and only the one that becomes checked raises Kind_Checked.
            this.kindWork.IsChecked = kind == WorkLogPromptKind.Work;
            this.kindMeeting.IsChecked = kind == WorkLogPromptKind.Meeting;
            this.kindCommute.IsChecked = kind == WorkLogPromptKind.Commute;
            this.kindOutOfOffice.IsChecked = kind == WorkLogPromptKind.OutOfOffice;
        }

        ///<summary>Close the prompt as cancelled</summary>
        public void Cancel() => this.Cancelled?.Invoke(this, EventArgs.Empty);

        /// <summary>A boxed time of day, read against the day the prompt is for.</summary>
        private DateTime? ReadTime(string text)
        {
            string s = (text ?? string.Empty).Trim();
            if (s.Length == 0) return null;
            // Only the time of day is kept; any date typed with it is dropped in favour of the
            // reference day.
            if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime time))
                return this._reference.Date.Add(time.TimeOfDay);
            return null;
        }

        /// <summary>
        /// The same culture ReadTime parses with, so prefilled text reads back as the same minute.
        /// </summary>
        private static string FormatTime(DateTime value) => value.ToString("t", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Turns an answered prompt into logged work.
    /// </summary>
    public static class WorkLogRecorder
    {
        /// <summary>Whether marking a task one of these statuses should ask how long it took.</summary>
        public static bool StatusChangeFollowsWork(Microsoft.Office.Interop.Outlook.OlTaskStatus status)
            => status == Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete
            || status == Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskWaiting
            || status == Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskInProgress;

        /// <summary>True when there is a work log to record into at all.</summary>
        public static bool CanRecord => Planner.Singleton?.WorkLogAvailable ?? false;

        /// <summary>
        /// The question for a set of tasks: about the task itself when there is one, and about the day's work
        /// otherwise, since "how long did this take" cannot be answered about twelve of them at once.
        /// </summary>
        public static string BuildQuestion(IReadOnlyList<OutlookTask> tasks)
        {
            // Without tasks, the question falls back to the generic wording.
            if (tasks == null || tasks.Count == 0) return "How long did you spend on this today?";
            if (tasks.Count == 1)
            {
                // A blank title is asked about as "this".
                string title = string.IsNullOrWhiteSpace(tasks[0]?.Title) ? "this" : tasks[0].Title.Trim();
                return "How long did you spend on “" + title + "” today?";
            }
            return $"How long did you spend on these {tasks.Count} tasks today?";
        }

        /// <summary>
        /// The length to offer in the box, estimated from the last logged work of the day, the task's own
        /// block and, failing those, the task's estimate.
        /// </summary>
        public static int Suggest(IReadOnlyList<OutlookTask> tasks, DateTime now)
        {
            Planner planner = Planner.Singleton;
            if (planner == null || tasks == null || tasks.Count == 0) return 0;

            DateTime? lastEntryEnd = planner.LastWorkLoggedOn(now.Date);
            // The start of this task's latest block today, so the work is measured from where it was put.
            DateTime? blockStart = tasks.Count == 1 ? BlockStartFor(tasks[0], now) : null;
            // The estimate is used only for a single task; several tasks have no fallback. A
            // negative estimate counts as zero.
            int fallback = tasks.Count == 1 ? Math.Max(0, tasks[0]?.EstimatedMinutes ?? 0) : 0;

            return WorkLogEstimate.For(now, blockStart, lastEntryEnd, fallback);
        }

        /// <summary>
        /// The start of the most recent block this task has had today, so far. Null when it has none or they
        /// cannot be read.
        /// </summary>
        private static DateTime? BlockStartFor(OutlookTask task, DateTime now)
        {
            Planner planner = Planner.Singleton;
            if (planner == null || string.IsNullOrEmpty(task?.Id)) return null;
            try
            {
                DateTime? earliest = null;
                foreach (var block in planner.GetTaskBlocks(task.Id))
                {
                    if (block == null) continue;
                    // Blocks on other days are ignored even if they are the latest.
                    if (block.Start.Date != now.Date) continue;
                    if (block.Start > now) continue;   // Not yet worked - not something this day "did".
                    if (earliest == null || block.Start > earliest.Value)
                        earliest = block.Start;        // The most recent of today's blocks: work happens where it was last put.
                }
                return earliest;
            }
            catch (Exception ex)
            {
                // A failure here gives no block, so the suggestion is made without it.
                Logger.LogVerbose("Could not find a block to measure work from: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Record the answer against every task combined in the prompt - by default ending now, or (when the
        /// person said exactly when it happened) at the moment chosen. A "Nothing yet" answer records nothing.
        /// </summary>
        /// <remarks>
        /// Where the answer names no start time, each task's minutes are placed ending where the next one
        /// starts, so a day's entries tile instead of stacking on top of one another.
        /// </remarks>
        public static void Record(IReadOnlyList<OutlookTask> tasks, WorkLogPromptResult result)
        {
            Planner planner = Planner.Singleton;
            if (planner == null || tasks == null || tasks.Count == 0 || result == null || result.IsNone) return;

            // Given a range, entries end where it ended; otherwise they end now.
            DateTime now = result.End ?? DateTime.Now;
            // A null task weighs zero.
            var durations = tasks.Select(t => Math.Max(0, t?.EstimatedMinutes ?? 0)).ToArray();
            int[] minutes = WorkLogEstimate.Split(result.Minutes, durations);

            // Last in the list ends latest, so the day reads in the order the tasks were named.
            DateTime cursor = now;
            // Walking back from the end, two tasks given 30 and 20 minutes with the end at 17:00
            // become 16:10 to 16:40 and 16:40 to 17:00.
            for (int i = tasks.Count - 1; i >= 0; i--)
            {
                OutlookTask task = tasks[i];
                // A task beyond the split's length gets zero minutes and is skipped.
                int span = i < minutes.Length ? minutes[i] : 0;
                // Skipped tasks leave the cursor where it is, so no gap opens.
                if (task == null || span <= 0) continue;

                // The chosen start is used only for a single task. With several tasks, only the
                // range's end is used, and entries tile back from it.
                DateTime start = result.Start != null && tasks.Count == 1
                    ? result.Start.Value
                    : cursor - TimeSpan.FromMinutes(span);
                planner.LogWork(new WorkLogEntry
                {
                    AccountEntryId = task.AccountEntryId,
                    TaskId = task.Id,
                    Title = task.Title,
                    Category = task.Category,
                    Start = start,
                    End = start + TimeSpan.FromMinutes(span),
                    Kind = WorkLogKind.Work,
                    Source = WorkLogSource.Measured,
                });
                // The next earlier task ends where this one began.
                cursor = start;
            }
        }

        /// <summary>
        /// The task behind a selection, by its entry identity: from the live store first, then loaded afresh.
        /// </summary>
        public static OutlookTask ResolveTask(string entryId)
        {
            if (string.IsNullOrEmpty(entryId)) return null;
            Planner planner = Planner.Singleton;
            if (planner == null) return null;

            // The live store is tried first; loading afresh can throw, and a failure there is
            // logged and gives null.
            OutlookTask task = planner.Store?.GetTask(entryId);
            if (task != null) return task;
            try { return planner.LoadTaskById(entryId); }
            catch (Exception ex) { Logger.LogVerbose("Could not resolve the task behind a selection: " + ex.Message); return null; }
        }
    }
}
