namespace MyPA {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Threading;

    using Outlook = Microsoft.Office.Interop.Outlook;

    using MyPA.Tasks;
    using MyPA.Planning;
    using MyPA.Agenda;
    using MyPA.Mail;
    using MyPA.Mail.Compose;
    using MyPA.Mail.View;
    using MyPACore.Properties;

    /// <summary>
    /// The main window. This part holds the "How long did it take?" prompt, task status
    /// changes and completions, the Time Log's activity tracking, and the block-off and
    /// meeting-option menus.
    /// </summary>
    public partial class AgendaWindow : ITaskMenuHost {

        /// <summary>
        /// Asks "How long did it take?" about the given tasks, with the prompt opened at
        /// `anchor`.
        /// </summary>
        internal void AskAboutWork(FrameworkElement anchor, IReadOnlyList<OutlookTask> tasks, Action<WorkLogPromptResult> answered) {
            // Returns without calling `answered` when there are no tasks, no planner or no
            // callback, so a caller waiting on it is never resumed in those cases.
            Planner planner = Planner.Singleton;
            if (tasks == null || tasks.Count == 0 || planner == null || answered == null) return;

            // Nowhere to put the number – answer at once, with nothing to record.
            if (!WorkLogRecorder.CanRecord) {
                // Even when nothing can be recorded, the callback is still called once, with zero
                // minutes and the Work kind, so the caller's follow-up (such as the status change)
                // still happens.
                answered(new WorkLogPromptResult(0, null, null, null, WorkLogPromptKind.Work, null));
                return;
            }

            // The prompt is built once and then reused, so its Answered and Cancelled handlers are
            // attached only once.
            EnsureWorkLogPrompt();
            // Only one question can be pending at a time. A new call replaces any earlier callback
            // that was still waiting.
            _workLogAnswered = answered;
            
            DateTime now = DateTime.Now;
            // The question, the suggested minutes and the reference time all use the same `now`,
            // so the suggestion and the recorded span agree.
            _workLogPrompt.Prepare(
                WorkLogRecorder.BuildQuestion(tasks),
                WorkLogRecorder.Suggest(tasks, now),
                now);

            this.WorkLogPromptHost.Content = _workLogPrompt;
            this.OpenWorkLogPrompt(anchor ?? this);
        }

        private void OpenWorkLogPrompt(FrameworkElement anchor) {
            // The window itself counts as "no anchor". The prompt is then centred on the window
            // rather than dropped below it.
            bool anchored = anchor != null && !object.ReferenceEquals(anchor, this);
            this.WorkLogPromptPopup.PlacementTarget = anchored ? (UIElement) anchor : this;
            this.WorkLogPromptPopup.Placement = anchored ? PlacementMode.Bottom : PlacementMode.Center;
            // These offsets apply only when anchored: 120 px to the left and 4 px below the anchor
            // element.
            this.WorkLogPromptPopup.HorizontalOffset = anchored ? -120 : 0;
            this.WorkLogPromptPopup.VerticalOffset = anchored ? 4 : 0;
            this.WorkLogPromptPopup.IsOpen = true;
        }

        private void EnsureWorkLogPrompt() {
            if (this._workLogPrompt != null) return;
            this._workLogPrompt = new WorkLogPrompt();
            this._workLogPrompt.Answered += this.WorkLogPrompt_Answered;
            this._workLogPrompt.Cancelled += (s, e) => this.CloseWorkLogPrompt();
        }

        private void WorkLogPrompt_Answered(object sender, WorkLogPromptResult result) {
            // Takes the callback and clears the field before closing. Closing raises the popup's
            // Closed event, which clears `_workLogAnswered`, so reading it afterwards would lose
            // the answer.
            Action<WorkLogPromptResult> answered = this._workLogAnswered;
            this._workLogAnswered = null;

            this.CloseWorkLogPrompt();

            // The callback runs after the popup is shut, so it can open another prompt without
            // clashing with this one.
            if (answered != null) answered(result);
        }

        private void CloseWorkLogPrompt() {
            if (this.WorkLogPromptPopup != null) this.WorkLogPromptPopup.IsOpen = false;
        }

        private void WorkLogPromptPopup_Closed(object sender, EventArgs e) {
            // Closing without an answer drops the pending question.
            this._workLogAnswered = null;
        }

        /// <summary>
        /// Applies a status picked from the board cards' task menu to the given cards, first
        /// asking how long the work took when the change follows work.
        /// </summary>
        private void ApplyBoardStatusChange(IReadOnlyList<TaskCardViewModel> cards, Outlook.OlTaskStatus status) {
            if (cards == null || cards.Count == 0) return;

            // The task whose timer reading was already recorded, so it isn't asked about again.
            string measuredTaskId = null;

            // Only a completion looks for a running timer. Other statuses keep their timers
            // running.
            if (status == Outlook.OlTaskStatus.olTaskComplete) {
                cards = this.TakeTimedCardForCompletion(cards, out measuredTaskId);
                // With a single timed card, the popup shown by TakeTimedCardForCompletion handles
                // the whole change, so nothing else happens here.
                if (cards.Count == 0) return; // the whole selection was being clocked – its completion is already on screen
            }

            // A status change that doesn't follow work just moves the cards on; one that does
            // asks first how long the work took.
            if (!WorkLogRecorder.StatusChangeFollowsWork(status)) {
                this.UpdateTaskStatuses(cards, status);
                return;
            }

            // Leaves out the task whose measured minutes were just recorded, so the user isn't
            // asked for them a second time.
            IReadOnlyList<OutlookTask> tasks = cards
                .Select(c => c?.Source)
                .Where(t => t != null && t.Id != measuredTaskId)
                .ToList();

            // The status is still applied to every card, including the measured one, even though
            // nobody is asked anything.
            if (tasks.Count == 0) { this.UpdateTaskStatuses(cards, status); return; } // all measured – nothing left to ask about, but every card still moves on

            // A single task: ask through the completion popup, with its outcome already picked.
            if (cards.Count == 1 && tasks.Count == 1) {
                // When this returns false (no place to record, or an unsupported status), the code
                // falls through to the general prompt below.
                if (this.AskCompletionForStatus(tasks[0], status)) return; // the card's own completion replaces the status change
            }

            // The status change is put off until the prompt is answered. If the prompt is
            // dismissed, the callback is dropped and the status stays as it was.
            this.AskAboutWork(this, tasks,
                answer => this.ApplyStatusChangeWithAnswer(cards, tasks, status, answer));
        }

        /// <summary>
        /// The selection being completed from its card menu may include a card whose timer is
        /// running. That timer is stopped: a lone card goes on to the floating completion
        /// popup with the measured minutes; among several cards, the measured minutes are
        /// recorded and that task is not asked about again. Returns the cards that still get
        /// the normal treatment.
        /// </summary>
        private IReadOnlyList<TaskCardViewModel> TakeTimedCardForCompletion(IReadOnlyList<TaskCardViewModel> cards, out string measuredTaskId) {
            measuredTaskId = null;

            if (cards == null || cards.Count == 0) return cards ?? Array.Empty<TaskCardViewModel>();

            // Only the first card with a running timer is handled. Since only one timer can run at
            // a time, there can be at most one such card.
            TaskCardViewModel timed = cards.FirstOrDefault(c => c?.Source != null && WorkTimerController.IsTimerRunningFor(c.Source.Id));
            if (timed == null) return cards;

            OutlookTask task = timed.Source;
            if (cards.Count == 1) {
                // Through the floating completion popup; replanning is held until it closes.
                ReplanCoordinator.BeginCompletionHold();
                // If the timer gave back no reading, the popup opens with 0 measured minutes
                // instead of failing.
                int minutes = WorkTimerController.StopAndMeasure(task.Id) ?? 0;
                Logger.LogInfo($"Completing a timed task from the board: stopped its timer at {minutes} minute(s).");
                ShowCompletionForTaskWithoutCard(task, minutes, completing: true);
                return Array.Empty<TaskCardViewModel>();
            }

            // With several cards, the measured minutes are recorded straight away as Measured. The
            // rest of the cards then go through the usual prompt.
            int measured = WorkTimerController.StopAndMeasure(task.Id) ?? 0;
            Logger.LogInfo($"Completing a timed task with {cards.Count - 1} other(s): recorded its {measured} minute(s) as measured.");
            AgendaWindow.RecordWork(task, measured, WorkLogSource.Measured);
            measuredTaskId = task.Id;
            return cards;
        }

        /// <summary>
        /// Shows the "How long did it take?" floating popup for a task, without going through
        /// its card.
        /// </summary>
        internal void ShowCompletionForTaskWithoutCard(OutlookTask task, int minutesWorked, bool completing = false, CardCompletionStatus? status = null, int suggestedSpent = 0, AgendaBlockItemViewModel focusCard = null) {
            if (task == null) return;

            // Negative minutes are treated as none, so the completion request never carries a
            // negative number.
            int measured = Math.Max(0, minutesWorked);
            // An explicit status wins. Otherwise `completing` picks Done or InProgress.
            CardCompletionStatus cardStatus = status ?? (completing ? CardCompletionStatus.Done : CardCompletionStatus.InProgress);

            // Times the popup from its request until it is laid out, for the log line below.
            Stopwatch clock = Stopwatch.StartNew();
            CompletionRequest request = TimedCompletion.Request(task, measured, cardStatus, suggestedSpent, DateTime.Now, StartOfWorkingDay(), EndOfWorkingDay());

            // No card block to anchor it to.
            DurationPopup.For(this).ShowCompletion(
                anchor: null,
                request: request,
                apply: async result => {
                    TaskCommandResult commandResult = TimedCompletion.Apply(task, measured, TimedCompletion.Answer(result, measured));
                    // A null result means nothing was applied, so there is nothing to report or
                    // refresh.
                    if (commandResult == null) return;

                    // The focus card is marked pending only if at least one change went through.
                    if (commandResult.AnySucceeded && focusCard != null)
                        this._viewModel?.MarkTaskPending(focusCard.Task?.Id);

                    await this.ReportAndRefresh(commandResult);
                },
                closed: ReplanCoordinator.EndCompletionHold);

            // Bring the window forward so the popup can be answered straight away.
            this.Activate();
            // Logged once the popup has been laid out.
            this.Dispatcher.BeginInvoke(new Action(() =>
                Logger.LogInfo($"Completion: '{task.Title}' on screen in {clock.Elapsed.TotalMilliseconds:0.0}ms.")),
                DispatcherPriority.Loaded);
        }

        /// <summary>
        /// For a single task set to Completed, Waiting or In progress from its task menu: asks how long it took – or how wrong the estimate was – before the status change is applied.
        /// Returns false for any other status, or when there is nowhere to record the number.
        /// </summary>
        private bool AskCompletionForStatus(OutlookTask task, Outlook.OlTaskStatus status, AgendaBlockItemViewModel focusCard = null) {
            // Returning false leaves the caller to fall back to the general "How long did it
            // take?" prompt.
            if (task == null || !WorkLogRecorder.CanRecord) return false;

            CardCompletionStatus cardStatus;
            switch (status) {
                case Outlook.OlTaskStatus.olTaskComplete: cardStatus = CardCompletionStatus.Done; break;
                // Waiting is shown in the popup as Deferred.
                case Outlook.OlTaskStatus.olTaskWaiting: cardStatus = CardCompletionStatus.Deferred; break;
                case Outlook.OlTaskStatus.olTaskInProgress: cardStatus = CardCompletionStatus.InProgress; break;
                default: return false;
            }

            // This hold is ended by the popup's `closed` callback inside
            // ShowCompletionForTaskWithoutCard.
            ReplanCoordinator.BeginCompletionHold();

            // Zero measured minutes, because no timer ran. The number offered comes from the
            // suggestion instead.
            this.ShowCompletionForTaskWithoutCard(task, 0, completing: false, status: cardStatus,
                suggestedSpent: WorkLogRecorder.Suggest(new[] { task }, DateTime.Now),
                focusCard: focusCard);
            return true;
        }

        internal void ShowCompletionOnBoard(OutlookTask task, int minutesWorked, bool completing = false) {
            if (task == null) return;

            this.ShowTaskInBoard(task);
            this.ShowCompletionForTaskWithoutCard(task, minutesWorked, completing);
        }

        /// <summary>
        /// Carries a card's completion "how long did it really take?" to the Time Log: the
        /// minutes are whatever the card spent, recorded as measured or estimated depending
        /// on whether its timer measured them.
        /// </summary>
        private static void RecordCompletionWork(AgendaBlockItemViewModel item) {
            OutlookTask task = item?.Task;
            if (task == null) return;

            int minutes = item.CompletionMinutesSpent;
            // Zero or negative minutes are not logged.
            if (minutes <= 0) return;

            RecordWork(task, minutes, item.CompletionWasMeasured ? WorkLogSource.Measured : WorkLogSource.Estimated);
        }

        /// <summary>
        /// Records time a task's timer measured.
        /// </summary>
        internal static void RecordMeasuredWork(OutlookTask task, int minutesWorked) {
            RecordWork(task, minutesWorked, WorkLogSource.Measured);
        }

        /// <summary>
        /// Records time the user spent on a task, as an entry running that many minutes back
        /// from now.
        /// </summary>
        internal static void RecordWork(OutlookTask task, int minutes, WorkLogSource source) {
            Planner planner = Planner.Singleton;
            // Entries of zero or negative minutes are never written.
            if (planner == null || task == null || minutes <= 0) return;

            // Nowhere to record the number.
            if (!WorkLogRecorder.CanRecord) return;

            DateTime now = DateTime.Now;
            // The entry ends now and runs back by `minutes`. For example, 25 minutes logged at
            // 10:00 becomes 09:35–10:00.
            planner.LogWork(new WorkLogEntry {
                AccountEntryId = task.AccountEntryId,
                TaskId = task.Id,
                Title = task.Title,
                Category = task.Category,
                Start = now.AddMinutes(-minutes),
                End = now,
                Kind = WorkLogKind.Work,
                Source = source
            });
        }

        /// <summary>
        /// Starts a task's timer, or tells the user another one is already running.
        /// </summary>
        internal void StartTimerForTask(OutlookTask task, TimerOrigin origin) {
            Planner planner = Planner.Singleton;
            if (task == null || planner == null) return;

            // A task with no estimate gets a 60-minute timer.
            int remaining = task.EstimatedMinutes > 0 ? task.EstimatedMinutes : 60;
            // TryStartTimer returns false when another timer is already running. The user is told,
            // and the timer started elsewhere is left alone.
            if (!WorkTimerController.TryStartTimer(planner.StartWork(task, remaining), this, origin))
                MessageBox.Show(this, "You are already tracking work. Stop the current timer before starting another one.",
                    "MyPA", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void ApplyPanelStatusChange(IReadOnlyList<OutlookTask> tasks, Outlook.OlTaskStatus status, AgendaBlockItemViewModel focusCard = null) {
            // Status changes from the panel are applied at once, without asking how long the work
            // took.
            TaskCommandResult result = TaskCommands.SetStatus(tasks, status);
            if (result.AnySucceeded && focusCard != null)
                this._viewModel?.MarkTaskPending(focusCard.Task?.Id);
            await this.ReportAndRefresh(result);
        }

        // MARK: - Time Log: what the user is observed to touch

        private void HookPlannerActivity() {
            this.Activated += (s, e) => this.ObserveActivity();
            this.Deactivated += (s, e) => this.ObserveActivity();

            // The final `true` also catches input that child controls have already marked handled,
            // so clicks on buttons and lists still count as activity.
            this.AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(this.ActivityInput), true);
            this.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(this.ActivityInput), true);
            this.AddHandler(Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler(this.ActivityInput), true);

            SystemResume.Suspending += this.AgendaWindow_SuspendingForActivity;
            ReplanCoordinator.LocalClockShifted += this.AgendaWindow_LocalClockShiftedForActivity;

            // A once-a-second tick notices someone coming back, or going idle, without an
            // event to hang it on.
            this._activityTimer = new DispatcherTimer(DispatcherPriority.Background, this.Dispatcher) {
                Interval = TimeSpan.FromSeconds(1)
            };
            this._activityTimer.Tick += (s, e) => this.ActivityTick();
            this._activityTimer.Start();
        }

        private void UnhookPlannerActivity() {
            // The handler is removed using a new delegate. This works because delegates with the
            // same target and method compare equal.
            this.RemoveHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(this.ActivityInput));
            this.RemoveHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(this.ActivityInput));
            this.RemoveHandler(Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler(this.ActivityInput));
            SystemResume.Suspending -= this.AgendaWindow_SuspendingForActivity;
            ReplanCoordinator.LocalClockShifted -= this.AgendaWindow_LocalClockShiftedForActivity;
            this._activityTimer?.Stop();
            // Writes out the open stretch, so the time spent right up to unhooking is kept.
            this.EndPlannerActivity();
        }

        // A change of the local clock shifts the open stretch with it, rather than logging
        // the jump as time worked.

        private void AgendaWindow_LocalClockShiftedForActivity(TimeSpan shift) {
            // The shift can arrive off the UI thread. It is marshalled here because the clock and
            // `_statusTurnedAt` are only touched on the dispatcher.
            this.Dispatcher.BeginInvoke(new Action(() => {
                this._activityClock.Shift(shift);
                // Moves the status-turn time by the same shift, so the next turn of the status
                // line doesn't happen at once or get put off.
                this._statusTurnedAt += shift;
            }));
        }

        private void EndPlannerActivity() {
            this.Write(this._activityClock.End(DateTime.Now));
        }

        /// <summary>
        /// Adds minutes of email work to the activity clock.
        /// </summary>
        internal void AttributeEmailMinutes(int minutes) {
            this._activityClock.Attribute(minutes);
        }

        /// <summary>
        /// Mouse, keyboard and wheel input in the window counts as activity.
        /// </summary>
        private void ActivityInput(object sender, EventArgs e) {
            this.Write(this._activityClock.NoteActivity(DateTime.Now, this.ActivityState()));
        }

        /// <summary>
        /// Something just got the user's attention; see what it means.
        /// </summary>
        internal void ObserveActivity() {
            this.Write(this._activityClock.Observe(DateTime.Now, this.ActivityState()));
        }

        private void ActivityTick() {
            DateTime now = DateTime.Now;

            // Close the stretch if the user has gone idle.
            this.Write(this._activityClock.EndIfIdle(now));

            // Recent input anywhere counts while this window, or an email being written, is
            // in front.
            TimeSpan? idle = UserActivity.IdleFor();
            // A 1.5 s window on a 1 s tick, so input since the last tick is picked up even when
            // ticks run a little late.
            if (idle != null && idle.Value < TimeSpan.FromSeconds(1.5)) {
                // Input elsewhere counts only while this window or a compose window is in front.
                // Otherwise typing in other applications would be logged as work.
                if (this.IsActive || WritingWindowActive() != null)
                    this.Write(this._activityClock.NoteActivity(now, this.ActivityState()));
            }

            // Observed on every tick, so a change of screen or email is noticed without waiting
            // for input.
            this.Write(this._activityClock.Observe(now, this.ActivityState()));
            this.UpdateTimeLogStatus(now);
        }

        private void AgendaWindow_SuspendingForActivity(object sender, EventArgs e) {
            if (this.Dispatcher == null || this.Dispatcher.HasShutdownStarted) return;

            // The time is taken now, not when the dispatcher gets round to it, so the stretch ends
            // at suspend rather than after resume.
            DateTime at = DateTime.Now;
            this.Dispatcher.BeginInvoke(new Action(() => {
                this.Write(this._activityClock.End(at));
            }));
        }

        /// <summary>
        /// What the user is doing right now, for the Time Log.
        /// </summary>
        private PlannerActivityState ActivityState() {
            // With no view model, the Day screen is assumed, which counts as Planning.
            AgendaWeighting weighting = this._viewModel?.Weighting ?? AgendaWeighting.Day;
            bool mailScreen = weighting == AgendaWeighting.Triage || weighting == AgendaWeighting.Mail;

            // An email window being written in is Email work regardless of which screen the user
            // was last on.
            MailComposeWindow writing = WritingWindowActive();

            PlannerActivityState state = new PlannerActivityState {
                IsActive = this.IsActive && this.IsVisible && this.WindowState != WindowState.Minimized || writing != null,
                TimerRunning = ReplanCoordinator.CurrentPause(DateTime.Now) == ReplanPause.TaskTimer,
                Area = mailScreen ? PlannerActivityArea.Email : PlannerActivityArea.Planning
            };

            // The email being written or read, if any, and its task.
            try {
                if (writing != null) {
                    state.Area = PlannerActivityArea.Email;
                    state.Message = this.Writing(writing.Model);
                }
                else if (weighting == AgendaWeighting.Mail) {
                    MailViewViewModel mail = this._viewModel?.MailView;
                    state.AccountEntryId = mail?.SelectedAccount?.EntryId;

                    MailComposerViewModel model = this.MailViewControl?.WritingModel;
                    // An email isn't treated as being read while its attachments are showing.
                    MailRow reading = mail != null && !mail.AttachmentsShowing ? mail.ReadingRow : null;

                    if (model != null) state.Message = this.Writing(model);
                    else if (reading != null) state.Message = this.OnItsTask(new PlannerActivityMessage(reading.EntryId, reading.Subject, reading.Categories.FirstOrDefault(), reading.StoreId), reading.LinkedTaskKey);
                }
                else if (weighting == AgendaWeighting.Triage) {
                    state.AccountEntryId = this._triageViewModel?.StoreId;

                    string entryId = this.TriageReadingPane?.EntryId;
                    if (!string.IsNullOrEmpty(entryId))
                        state.Message = this.OnItsTask(new PlannerActivityMessage(entryId, this.TriageReadingPane.Subject, null, this.TriageReadingPane.StoreId ?? state.AccountEntryId), null);
                }
            } catch (Exception e) {
                Logger.LogVerbose("Could not tell which email is open, for the Time Log: " + e.Message);
            }

            // An entry with no account falls back to the account used for new items.
            if (string.IsNullOrEmpty(state.AccountEntryId)) state.AccountEntryId = this.AccountForNewItems();
            return state;
        }

        /// <summary>
        /// The email window being written in, if there is one front and centre – minimised or
        /// behind another window isn't being looked at.
        /// </summary>
        private static MailComposeWindow WritingWindowActive() {
            WindowCollection windows = Application.Current?.Windows;
            if (windows == null) return null;

            foreach (object item in windows) {
                if (!(item is Window window) || !(window is MailComposeWindow compose)) continue;
                // Returns the first compose window that is both active and not minimised.
                if (compose.IsActive && compose.WindowState != WindowState.Minimized) return compose;
            }

            return null;
        }

        private PlannerActivityMessage Writing(MailComposerViewModel model) {
            if (model == null) return null;

            // An unsaved email has no EntryId and is identified as "(new email)".
            PlannerActivityMessage message = new PlannerActivityMessage(model.EntryId ?? "(new email)", model.Subject, null, this.AccountForNewItems());
            OutlookTask task = model.LinkedTask;
            // When there is no linked task, the task is looked up from the work-task key and email
            // id instead.
            if (task == null) return this.OnItsTask(message, model.WorkTaskKey, model.WorkEmailId);

            return AgendaWindow.ForTask(message, task);
        }

        private static PlannerActivityMessage ForTask(PlannerActivityMessage message, OutlookTask task) {
            return message.ForTask(task.Id, task.Title, task.Category, task.AccountEntryId);
        }

        private PlannerActivityMessage OnItsTask(PlannerActivityMessage message, string linkedTaskKey, string taskEmailId = null) {
            OutlookTask task = this.TaskForWork(linkedTaskKey, taskEmailId ?? message.EntryId);
            if (task == null) return message;

            return AgendaWindow.ForTask(message, task);
        }

        private OutlookTask TaskForWork(string linkedTaskKey, string entryId) {
            // Null parts become empty strings, so a key of "k" with no entry id becomes "k|".
            string key = (linkedTaskKey ?? string.Empty) + "|" + (entryId ?? string.Empty);
            DateTime now = DateTime.Now;
            // The same key within 15 s reuses the last answer, including a null one, which avoids
            // looking up the task on every 1 s tick.
            if (key == this._workTaskAsked && now - this._workTaskAt < TimeSpan.FromSeconds(15)) return this._workTask;

            this._workTaskAsked = key;
            this._workTaskAt = now;
            this._workTask = Planner.Singleton?.TaskForEmail(linkedTaskKey, entryId);
            return this._workTask;
        }

        private void Write(IReadOnlyList<WorkLogEntry> entries) {
            if (entries == null || entries.Count == 0) return;

            Planner planner = Planner.Singleton;
            if (planner == null || !planner.WorkLogAvailable) return;

            foreach (WorkLogEntry entry in entries) {
                // Entries of zero or negative minutes are skipped.
                if (entry.Minutes <= 0) continue;

                // Uses the same account fallback as ActivityState, for entries the clock made
                // without one.
                if (string.IsNullOrEmpty(entry.AccountEntryId)) entry.AccountEntryId = this.AccountForNewItems();

                // The last entry is fetched again from the log. If it was deleted, or its end was
                // changed elsewhere, a new entry is written instead of extending it.
                WorkLogEntry previous = this._lastLoggedWork == null ? null : planner.FindWorkLogEntry(this._lastLoggedWork.LocalId);
                // The entry is extended only when the stored end still matches what was last
                // written here and the new stretch continues it.
                if (previous != null && previous.End == this._lastLoggedWork.End && PlannerActivityClock.Continues(previous, entry)) {
                    // Same thing, same stretch extended – update the item that's there, rather
                    // than adding a second line for the same hour.
                    previous.End = entry.End;
                    Logger.LogInfo($"Time Log: {previous} (carried on).");
                    planner.UpdateWorkLog(previous);
                    // The stored item is kept, so the next extension compares against what is now
                    // in the log.
                    this._lastLoggedWork = previous;
                    continue;
                }

                Logger.LogInfo($"Time Log: {entry}.");
                planner.LogWork(entry);
                this._lastLoggedWork = entry;
            }
        }

        /// <summary>
        /// Shows what the Time Log is doing at the moment, and every few seconds turns the
        /// status line between it and what it shows otherwise.
        /// </summary>
        private void UpdateTimeLogStatus(DateTime now) {
            if (this._viewModel == null) return;

            PlannerActivityState state = this.ActivityState();

            string live;
            if (state.TimerRunning) {
                // A task timer is running – nothing else is logged meanwhile.
                string title = WorkTimerController.CurrentTitle;
                live = string.IsNullOrWhiteSpace(title)
                    ? "A task timer is running · nothing else is logged"
                    : "Timer running on “" + AgendaWindow.Shorten(title) + "” · nothing else is logged";
            }
            else if (!state.IsActive || !this._activityClock.InStretch) {
                live = "Time Log paused while you're away";
            }
            else {
                var (runningFor, other) = this._activityClock.Running(now);

                string area = state.Area == PlannerActivityArea.Email ? "Email" : "Planning";
                if (runningFor <= PlannerActivityClock.ShortestStretch) {
                    live = "Time Log: " + area + " · starts once you've been here 45s";
                }
                else if (state.Message?.HasTask ?? false) {
                    live = "Logging to task “" + AgendaWindow.Shorten(state.Message.TaskTitle) + "” · " + AgendaWindow.Run(other);
                }
                else if (state.Message != null && other > PlannerActivityClock.ShortestMessage) {
                    live = "Logging “" + AgendaWindow.Shorten(state.Message.Subject) + "” · " + AgendaWindow.Run(other);
                }
                else if (state.Message != null) {
                    live = "Logging Email · this email gets its own entry after 30s";
                }
                else {
                    live = "Logging " + area + " · " + AgendaWindow.Run(other);
                }
            }

            this._viewModel.TimeLogStatusText = live;

            // The status line turns only once `StatusTurn` has passed since the last turn. The
            // text is still updated on every tick in between.
            if (now - this._statusTurnedAt >= StatusTurn) {
                this._statusTurnedAt = now;
                this._viewModel.ShowTimeLogStatus = !this._viewModel.ShowTimeLogStatus;
            }
        }

        private static string Shorten(string text) {
            text = (text ?? "(No subject)").Trim();
            // Keeps at most 30 characters. A 40-character title becomes its first 29 characters
            // followed by "…".
            if (text.Length <= 30) return text;
            return text.Substring(0, 29) + "…";
        }

        private static string Run(TimeSpan span) {
            // Minutes are truncated, not rounded, and are not wrapped into hours. 125 s shows as
            // "2m 05s", and 90 minutes as "90m 00s".
            return ((int) span.TotalMinutes) + "m " + span.Seconds.ToString("00") + "s";
        }

        private void BlockOffTimeButton_Click(object sender, RoutedEventArgs e) {
            OpenButtonMenu(sender);
        }

        private void BlockOffTimeMenu_Opened(object sender, RoutedEventArgs e) {
            bool hasSelection = this._viewModel?.SelectedRange != null;
            // The block-off items are enabled only while a range is selected.
            foreach (MenuItem item in (sender as ContextMenu)?.Items.OfType<MenuItem>() ?? Enumerable.Empty<MenuItem>())
                item.IsEnabled = hasSelection;
        }

        private void BlockOffTime_Click(object sender, RoutedEventArgs e) {
            string type = (sender as MenuItem)?.Tag as string;
            AgendaRangeSelection range = this._viewModel?.SelectedRange;
            Planner planner = Planner.Singleton;
            // Requires a menu Tag, a selected range and a planner. The range is read here, before
            // the calendar is picked.
            if (string.IsNullOrEmpty(type) || range == null || planner == null) return;

            this.PickAccountThen(this.BlockOffTimeButton, $"Block off {range.Describe()} on which calendar?", account => {
                this.RunDayCommand("blocking off " + type, () => {
                    // A Tag not listed here does nothing inside the command, but the command is
                    // still run.
                    switch (type) {
                        case "OOO": planner.BlockOffTimeForOOO(account, range.Start, range.End); break;
                        case "Lunch": planner.BlockOffTimeForLunch(account, range.Start, range.End); break;
                        case "Commuting": planner.BlockOffTimeForCommuting(account, range.Start, range.End); break;
                        case "WorkSession": planner.BlockOffTimeForWorkingElsewhere(account, range.Start, range.End); break;
                    }
                });
            });
        }

        /// <summary>
        /// The Meeting Option button is enabled when there is a selected range to hold, or
        /// there are holds on the current day to pick from.
        /// </summary>
        internal void
            UpdateMeetingOptionButtonState() {
            if (this.MeetingOptionButton == null) return;

            bool hasSelection = this._viewModel?.SelectedRange != null;
            // A missing day counts as no holds.
            bool hasHolds = (this._viewModel?.CurrentDay?.MeetingHolds.Count ?? 0) > 0;
            this.MeetingOptionButton.IsEnabled = hasSelection || hasHolds;
        }

        private void MeetingOptionButton_Click(object sender, RoutedEventArgs e) {
            OpenButtonMenu(sender);
        }

        private void MeetingOptionMenu_Opened(object sender, RoutedEventArgs e) {
            if (this.AddMeetingOptionItem != null)
                this.AddMeetingOptionItem.IsEnabled = this._viewModel?.SelectedRange != null;

            // The pick and clear items act on the selected hold. The hold is stored in the item's
            // Tag and read back when the item is clicked.
            AgendaBlockViewModel selected = SelectedMeetingHold();
            SetHoldCommand(this.PickMeetingOptionItem, "Pick Meeting Option", selected);
            SetHoldCommand(this.ClearMeetingOptionsItem, "Clear All Meeting Options", selected);
        }

        /// <summary>
        /// The selected block, if it is a meeting hold; null for anything else.
        /// </summary>
        private AgendaBlockViewModel SelectedMeetingHold() {
            AgendaBlockViewModel block = this._viewModel?.SelectedBlock;
            if (block == null || !block.IsMeetingHold) return null;

            return block;
        }

        private void SetHoldCommand(MenuItem item, string verb, AgendaBlockViewModel hold) {
            if (item == null) return;

            item.Tag = hold;
            item.IsEnabled = hold != null;
            item.Header = hold == null
                ? verb + " (select one first)"
                : verb + " – " + hold.BackdropLabel;
        }

        private void AddMeetingOption_Click(object sender, RoutedEventArgs e) {
            AgendaRangeSelection range = this._viewModel?.SelectedRange;
            Planner planner = Planner.Singleton;
            if (range == null || planner == null) return;

            this.PickAccountThen(this.MeetingOptionButton, $"Hold {range.Describe()} on which calendar?", account => {
                this.AskAboutMeetingThen(range, account);
            });
        }

        private void AskAboutMeetingThen(AgendaRangeSelection range, string
            accountEntryId) {
            Planner planner = Planner.Singleton;
            if (range == null || planner == null) return;

            // The meetings already being held, to choose from on the form.
            IEnumerable<object> heldMeetings;
            try {
                heldMeetings = planner.GetHeldMeetings()?.Cast<object>();
            }
            catch (Exception e) {
                Logger.LogError("Day Plan: could not read the meetings already being held.", e);
                heldMeetings = null;
            }

            TentativeMeetingWindow form = new TentativeMeetingWindow(
                this._meetingName, this._meetingLocation, this._meetingCommuteTime,
                this._meetingIsPrivate, heldMeetings, Settings.Default.RecentlyUsedMeetingLocations);
            // Anything but OK leaves the remembered fields and the calendar unchanged.
            if (this.ShowBoardDialog(form) != true) return;

            // These values are kept as the defaults for the next form in this session.
            this._meetingName = form.MeetingName;
            this._meetingLocation = form.MeetingLocation;
            this._meetingCommuteTime = form.CommuteTime;
            this._meetingIsPrivate = form.MarkAsPrivate;

            RememberMeetingLocation(this._meetingLocation);

            this.RunDayCommand("holding a meeting option", () => {
                planner.BlockOffTimeForTentativeMeeting(accountEntryId, range.Start, range.End,
                    this._meetingName, this._meetingLocation, this._meetingCommuteTime, this._meetingIsPrivate);
            });
        }

        private static void RememberMeetingLocation(string location) {
            if (string.IsNullOrWhiteSpace(location)) return;

            Settings settings = Settings.Default;
            if (settings.RecentlyUsedMeetingLocations == null) return;
            // The location is added only if it isn't already in the list (exact match), and
            // settings are saved only when something is added.
            if (settings.RecentlyUsedMeetingLocations.Contains(location)) return;

            settings.RecentlyUsedMeetingLocations.Add(location);
            settings.Save();
        }

        private void PickMeetingOption_Click(object sender, RoutedEventArgs e) {
            // Does nothing unless the clicked item holds a hold and there is a planner.
            if (!this.TryGetHold(sender, out AgendaBlockViewModel hold, out _, out Planner planner)) return;

            this.RunDayCommand("picking a meeting option", () => planner.PickMeetingOptionFromStore(hold.Appointment.StoreKey));
        }
    }
}
