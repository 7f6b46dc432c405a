/*
 * Adds a MyPA tab to Outlook's mail-read and task inspector windows so the user can act on the
 * task or email open in that window. When the ribbon loads it records its inspector and ticks the
 * "Time Needed" entry that matches the item's stored duration. Most buttons go through
 * ExecuteForInspectorItem. That method checks that a task or email is open, then runs the action
 * while replanning is suspended and mail filings are captured. Afterwards it re-ticks the duration
 * menu, feeds the item back to Planner.Singleton, asks for a sync sweep and a quiet replan, and
 * reports any filings. The timer button is the one handler that calls PARibbon directly instead.
 */
namespace MyPA
{
    using Microsoft.Office.Tools.Ribbon;

    public partial class PATaskRibbon : RibbonBase
    {
        // Reference to the inspector this ribbon is displayed in, or null if
        // this ribbon was displayed in a window other than an inspector. Set
        // when the ribbon loads.
        private Microsoft.Office.Interop.Outlook.Inspector _inspector = null;

        /// <summary>
        /// Disposed with the ribbon when not null; the InitializeComponent in this class never
        /// assigns it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// The only tab, holding the Timer, Work and Scheduling groups in that order.
        /// </summary>
        internal RibbonTab myPATab;
        internal RibbonGroup timerGroup;
        internal RibbonGroup group1;
        internal RibbonGroup group2;
        internal RibbonSeparator separator3;
        internal RibbonSeparator separator2;
        internal RibbonSeparator separator4;
        /// <summary>
        /// A click on the split button's main part completes the item; its dropdown holds the three
        /// other status buttons.
        /// </summary>
        internal RibbonSplitButton completeBtn;
        internal RibbonButton notStartedBtn;
        internal RibbonButton inProgressBtn;
        internal RibbonButton waitingBtn;
        /// <summary>
        /// Menu holding the ten preset toggles and Custom; SyncWorkToDoTicks keeps their ticks in
        /// line with the item's stored duration.
        /// </summary>
        internal RibbonMenu workToDoBtn;
        internal RibbonToggleButton flagToday1MinBtn;
        internal RibbonToggleButton flagToday2MinBtn;
        internal RibbonToggleButton flagToday5MinBtn;
        internal RibbonToggleButton flagToday10MinBtn;
        internal RibbonToggleButton flagToday15MinsBtn;
        internal RibbonToggleButton flagToday20MinBtn;
        internal RibbonToggleButton flagToday30MinsBtn;
        internal RibbonToggleButton flagToday45MinsBtn;
        internal RibbonToggleButton flagToday1HourBtn;
        internal RibbonToggleButton flagToday2HourBtn;
        internal RibbonToggleButton flagTodayCustomWorkBtn;
        /// <summary>
        /// The Importance menu; its three buttons pass 0, 1 and 2 to SetPriority.
        /// </summary>
        internal RibbonMenu menu9;
        internal RibbonButton makeLowPriorityBtn;
        internal RibbonButton makeNormalPriorityBtn;
        internal RibbonButton makeHighPriorityBtn;
        /// <summary>
        /// The Intensity menu; its three buttons pass 0, 1 and 2 to SetIntensity.
        /// </summary>
        internal RibbonMenu menu7;
        internal RibbonButton lowIntensityBtn;
        internal RibbonButton mediumIntensityBtn;
        internal RibbonButton highIntensityBtn;
        /// <summary>
        /// The Target Date menu, whose entries are split by three separators into day/work-week,
        /// full-week, month and pick-a-date sections.
        /// </summary>
        internal RibbonMenu menu1;
        internal RibbonButton flagTodayBtn;
        internal RibbonButton flagNextDayBtn;
        internal RibbonButton flagByNextDayBtn;
        internal RibbonButton flagThisWorkWeekBtn;
        internal RibbonButton flagNextWorkWeekBtn;
        internal RibbonButton flagByEndOfNextWeekBtn;
        internal RibbonButton flagThisWeekBtn;
        internal RibbonButton flagThisWeekendBtn;
        internal RibbonButton flagNextWeekBtn;
        internal RibbonButton flagThisMonthBtn;
        internal RibbonButton flagNextMonthBtn;
        internal RibbonButton flagForDateBtn;
        internal RibbonButton deferTomorrowBtn;
        internal RibbonButton deferNextWeekBtn;
        internal RibbonButton startTimerBtn;

        /// <summary>
        /// The ribbon factory comes from Globals.Factory, and InitializeComponent builds every
        /// control and wires every handler, including Load.
        /// </summary>
        public PATaskRibbon()
            : base(Globals.Factory.GetRibbonFactory())
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs once per ribbon instance, after construction and before any button click can reach
        /// the handlers below.
        /// </summary>
        private void PATaskRibbon_Load(object sender, RibbonUIEventArgs e)
        {
            // Context is the window hosting the ribbon. When it is not an Inspector, the inspector
            // last recorded by ThisAddIn is used instead, and _inspector stays fixed for this
            // ribbon's lifetime.
            _inspector = this.Context as Microsoft.Office.Interop.Outlook.Inspector ?? ThisAddIn.InspectorLoaded;
            SyncWorkToDoTicks();
        }

        // Ticks the work-to-be-done dropdown item that matches the open item's
        // stored duration; any other duration ticks the custom item.
        private void SyncWorkToDoTicks()
        {
            // Stays 0 when no task or email is open, when there is no planner, or when reading
            // fails, and 0 clears every tick.
            int minutes = 0;
            try
            {
                if (this.TryGetInspectorItem(out object item) && Planner.Singleton != null)
                {
                    // Math.Round rounds halves to even by default, so 29.6 minutes ticks "30
                    // mins", and 2.5 minutes becomes 2 and ticks "2 mins".
                    minutes = (int)System.Math.Round(Planner.Singleton.GetTaskDuration(item).TotalMinutes);
                }
            }
            catch (System.Exception ex)
            {
                // A failing duration read is logged and treated as no duration, so the ribbon
                // still loads with every tick cleared.
                Logger.LogVerbose($"Could not read the open item's duration for the ribbon: {ex.Message}");
                minutes = 0;
            }

            // Order must match presets index for index: buttons[8] is the 1-hour toggle and
            // presets[8] is 60.
            RibbonToggleButton[] buttons = new RibbonToggleButton[]
            {
                flagToday1MinBtn, flagToday2MinBtn, flagToday5MinBtn, flagToday10MinBtn,
                flagToday15MinsBtn, flagToday20MinBtn, flagToday30MinsBtn, flagToday45MinsBtn,
                flagToday1HourBtn, flagToday2HourBtn,
            };
            // Minutes per preset toggle, which must agree with the values the preset Click
            // handlers pass to SetWorkToDo.
            int[] presets = new int[] { 1, 2, 5, 10, 15, 20, 30, 45, 60, 120 };

            bool onPreset = false;
            for (int i = 0; i < buttons.Length; i++)
            {
                // A control that has not been created is skipped instead of throwing.
                if (buttons[i] == null)
                {
                    continue;
                }
                // A duration of 45 matches only presets[7], so only the 45-minute toggle is
                // ticked; a duration of 0 or less never matches.
                bool match = minutes > 0 && minutes == presets[i];
                // Checked is written only when it differs, so toggles already showing the right
                // state are left alone.
                if (buttons[i].Checked != match)
                {
                    buttons[i].Checked = match;
                }
                // Remembers whether any preset matched, which decides the Custom tick below.
                onPreset |= match;
            }

            if (flagTodayCustomWorkBtn != null)
            {
                // A stored 25 minutes matches no preset, so only Custom is ticked; 0 minutes
                // leaves Custom unticked too.
                bool onCustom = minutes > 0 && !onPreset;
                if (flagTodayCustomWorkBtn.Checked != onCustom)
                {
                    flagTodayCustomWorkBtn.Checked = onCustom;
                }
            }
        }

        // Returns the item open in the inspector, or false when there is no
        // task or email open.
        private bool TryGetInspectorItem(out object item)
        {
            // Null when the ribbon loaded outside an inspector and ThisAddIn had none recorded.
            Microsoft.Office.Interop.Outlook.Inspector inspector = this._inspector;
            // item is filled even when the method returns false, for example with an appointment,
            // so callers must rely on the return value.
            item = inspector != null ? inspector.CurrentItem : null;
            // Only Outlook TaskItem and MailItem count as suitable.
            return item is Microsoft.Office.Interop.Outlook.TaskItem
                || item is Microsoft.Office.Interop.Outlook.MailItem;
        }

        // Like TryGetInspectorItem, but tells the user why when nothing suitable
        // is open.
        private bool EnsureInspectorItem(string actionDescription, out object item)
        {
            // When nothing suitable is open, the modal message below names the attempted action
            // and the method returns false.
            if (this.TryGetInspectorItem(out item))
            {
                return true;
            }
            System.Windows.Forms.MessageBox.Show(
                $"Please open a task or email before {actionDescription}.",
                "MyPA",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Asterisk);
            return false;
        }

        // Runs an action that acts on the task or email open in this inspector
        // with replanning suspended, then refreshes the ribbon and asks for a
        // quiet replan.
        private void ExecuteForInspectorItem(string actionDescription, System.Action action)
        {
            // The argument is checked first, so a null action fails before any message box or
            // ribbon change.
            if (action == null)
            {
                throw new System.ArgumentNullException(nameof(action));
            }

            object item;
            // A toggle flips its own tick when clicked, so the ticks are resynced even when
            // nothing is open, to undo that flip.
            if (!this.EnsureInspectorItem(actionDescription, out item))
            {
                this.SyncWorkToDoTicks();
                return;
            }

            ResolveInspectorAccountEntryId(item);
            MyPA.PATaskRibbon.GetEntryId(item);
            System.Collections.Generic.IReadOnlyList<Planning.MailFiling> filingLog;
            // Filings made during the action are collected into filingLog. The inner suspension is
            // disposed first, even if the action throws, and then the capture is closed.
            using (Planning.MailFilingLog.Capture(out filingLog))
            using (ReplanCoordinator.SuspendReplanning(assumeReplanOnSuspensionEnd: true))
            {
                action();
            }
            // These follow-up steps run only when the action returns normally; an exception leaves
            // the usings and skips them.
            this.SyncWorkToDoTicks();
            // Skipped when there is no planner.
            Planner.Singleton?.IngestItemFromOutlook(item);
            ReplanCoordinator.RequestSyncSweep();
            // The replan reason carries the action description, for example "Inspector ribbon:
            // deferring the task".
            ReplanCoordinator.RequestQuietReplan($"Inspector ribbon: {actionDescription}");
            // Receives the filings captured while the action ran, after the replan requests have
            // been made.
            FilingNotices.AfterRibbonAction(filingLog);
        }

        // Variant that hands the action the inspector's item.
        private void ExecuteForInspectorItem(string actionDescription, System.Action<object> action)
        {
            if (action == null)
            {
                throw new System.ArgumentNullException(nameof(action));
            }

            if (!this.EnsureInspectorItem(actionDescription, out object item))
            {
                this.SyncWorkToDoTicks();
                return;
            }

            ResolveInspectorAccountEntryId(item);
            MyPA.PATaskRibbon.GetEntryId(item);
            System.Collections.Generic.IReadOnlyList<Planning.MailFiling> filingLog;
            using (Planning.MailFilingLog.Capture(out filingLog))
            using (ReplanCoordinator.SuspendReplanning(assumeReplanOnSuspensionEnd: true))
            {
                action(item);
            }
            this.SyncWorkToDoTicks();
            Planner.Singleton?.IngestItemFromOutlook(item);
            ReplanCoordinator.RequestSyncSweep();
            ReplanCoordinator.RequestQuietReplan($"Inspector ribbon: {actionDescription}");
            FilingNotices.AfterRibbonAction(filingLog);
        }

        // Start/due dates and reminder time the task or email has already been
        // given.
        private static void GetInspectorTaskDates(object item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder)
        {
            // All three outputs start as null, so any value not found on the item comes back as
            // null.
            startDate = null;
            dueDate = null;
            reminder = null;
            if (item is Microsoft.Office.Interop.Outlook.TaskItem task)
            {
                // A task date of DateTime.MinValue counts as unset; any other date is cut to
                // midnight, so 17:30 on a day becomes 00:00 on that day.
                if (task.StartDate != System.DateTime.MinValue)
                {
                    startDate = task.StartDate.Date;
                }

                if (task.DueDate != System.DateTime.MinValue)
                {
                    dueDate = task.DueDate.Date;
                }

                // A reminder is read only when it is set and its time falls before the year 2100;
                // only its time of day is kept, so a reminder at 09:15 yields 09:15:00.
                if (task.ReminderSet
                    && task.ReminderTime.Year < 2100)
                {
                    reminder = task.ReminderTime.TimeOfDay;
                }
            }
            else if (item is Microsoft.Office.Interop.Outlook.MailItem mail)
            {
                // Email start and due dates are read only when the email is marked as a task, and
                // years of 2100 or later count as no date. The reminder below is read either way.
                if (mail.IsMarkedAsTask)
                {
                    if (mail.TaskStartDate.Year < 2100)
                    {
                        startDate = mail.TaskStartDate.Date;
                    }

                    if (mail.TaskDueDate.Year < 2100)
                    {
                        dueDate = mail.TaskDueDate.Date;
                    }
                }

                if (mail.ReminderSet
                    && mail.ReminderTime.Year < 2100)
                {
                    reminder = mail.ReminderTime.TimeOfDay;
                }
            }
        }

        // Runs a planner action on the inspector's item after reading its
        // current dates.
        private void ExecuteTaskActionWithActiveTracking(string actionDescription, System.Action plannerAction)
        {
            // The planner action receives no item. The wrapper reads the item's dates first and
            // otherwise supplies the shared check, suspension and replan handling.
            this.ExecuteForInspectorItem(actionDescription, (object item) =>
            {
                GetInspectorTaskDates(item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder);
                plannerAction();
            });
        }

        // Actions on an email that hasn't been sent yet are refused; the user
        // is told to send it first.
        private bool ShouldBlockNewMailAction(object inspectorItem, string actionDescription)
        {
            // Only an email that IsNewMailItem reports as unsent is refused; tasks and sent emails
            // pass.
            if (inspectorItem is Microsoft.Office.Interop.Outlook.MailItem mail
                && IsNewMailItem(mail))
            {
                System.Windows.Forms.MessageBox.Show(
                    $"Send this email before {actionDescription}.",
                    "MyPA",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Asterisk);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only for a MailItem whose Sent flag is false.
        /// </summary>
        private static bool IsNewMailItem(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            if (mail == null)
            {
                return false;
            }

            try
            {
                return !mail.Sent;
            }
            catch
            {
                // If reading Sent throws, the email is treated as not new, so the action goes
                // ahead.
                return false;
            }
        }

        // An unsent email that has just been scheduled is put in waiting status.
        private void EnsureWaitingStatusForNewMail(object inspectorItem)
        {
            // Only unsent emails are changed; the flag handlers do not call
            // ShouldBlockNewMailAction, so an unsent email can be scheduled and then lands here.
            if (inspectorItem is Microsoft.Office.Interop.Outlook.MailItem mail
                && IsNewMailItem(mail))
            {
                // This overload takes no item, and fileIntoTaskFolder is false so the status
                // change files nothing.
                Planner.Singleton.UpdateTaskStatus(
                    Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskWaiting,
                    fileIntoTaskFolder: false);
            }
        }

        // Reads the item's EntryID late-bound; null when it cannot be read.
        private static string GetEntryId(object item)
        {
            try
            {
                // Late binding reads EntryID from any item type; any exception from the call or
                // the cast yields null.
                return item == null ? null : (string)((dynamic)item).EntryID;
            }
            catch
            {
                return null;
            }
        }

        // Resolves the store of the folder that holds the open item; null when
        // it cannot be found.
        private static string ResolveInspectorAccountEntryId(object inspectorItem)
        {
            // Typed TaskItem and MailItem casts are tried first, then a late-bound Parent read for
            // any other item type.
            if (inspectorItem == null)
            {
                return null;
            }

            try
            {
                if (inspectorItem is Microsoft.Office.Interop.Outlook.TaskItem task)
                {
                    return GetParentStoreId(task.Parent);
                }

                if (inspectorItem is Microsoft.Office.Interop.Outlook.MailItem mail)
                {
                    return GetParentStoreId(mail.Parent);
                }

                object parent = ((dynamic)inspectorItem).Parent;
                return GetParentStoreId(parent);
            }
            catch
            {
                // Any COM or binding failure along the way yields null instead of throwing.
                return null;
            }
        }

        private static string GetParentStoreId(object parent)
        {
            if (parent == null)
            {
                return null;
            }

            try
            {
                // A MAPIFolder parent is read through its typed Store; any other parent is read
                // late-bound.
                if (parent is Microsoft.Office.Interop.Outlook.MAPIFolder folder)
                {
                    return folder.Store?.StoreID;
                }

                // With the null-conditional, a parent whose Store is null gives null instead of
                // throwing.
                return (string)((dynamic)parent).Store?.StoreID;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// This handler bypasses ExecuteForInspectorItem, so there is no replan suspension, tick
        /// resync or replan request. An unsent email is refused before the timer starts.
        /// </summary>
        private void startTimerBtn_Click(object sender, RibbonControlEventArgs e)
        {
            if (!this.EnsureInspectorItem("starting a timer", out object item)
                || this.ShouldBlockNewMailAction(item, "starting a timer on it"))
            {
                return;
            }

            PARibbon.StartTimerForItem(item);
        }

        private void deferTomorrowBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // The unsent-mail check runs inside the action. When it refuses, the lambda returns
            // normally, so the item is still ingested and a replan is still requested.
            this.ExecuteForInspectorItem("deferring the task", item =>
            {
                if (this.ShouldBlockNewMailAction(item, "deferring it"))
                {
                    return;
                }

                GetInspectorTaskDates(item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder);
                // DeferTomorrow is given no item, unlike the Flag calls that take one.
                Planner.Singleton.DeferTomorrow();
            });
        }

        private void deferNextWeekBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteForInspectorItem("deferring the task", item =>
            {
                if (this.ShouldBlockNewMailAction(item, "deferring it"))
                {
                    return;
                }

                GetInspectorTaskDates(item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder);
                Planner.Singleton.DeferNextWeek();
            });
        }

        /// <summary>
        /// Checks run in a fixed order: a running timer, then the completion window, then the
        /// work-log prompt, and only then the status change.
        /// </summary>
        private void completeBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteForInspectorItem("completing the task", item =>
            {
                if (this.ShouldBlockNewMailAction(item, "completing it"))
                {
                    return;
                }

                GetInspectorTaskDates(item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder);
                if (WorkTimerController.IsTimerRunningFor(GetEntryId(item)))
                {
                    // Completing with the timer running completes through the
                    // timer.
                    WorkTimerController.CompleteTimer();
                    return;
                }

                // Either true or false from the completion window ends the handler; only null
                // falls through to the work-log prompt.
                bool? completionMode = TaskCompletionWindow.Complete(GetEntryId(item));
                if (completionMode.HasValue)
                {
                    return;
                }

                // A false answer from the prompt abandons completion, and the item keeps its
                // status.
                if (!WorkLogPromptWindow.AskAndRecordFor(GetEntryId(item)))
                {
                    return;
                }

                // fileIntoTaskFolder is true here, unlike in the other status changes, and the
                // returned object is the one whose EntryID is tried first.
                object completedTask = Planner.Singleton.UpdateTaskStatus(item, Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete, fileIntoTaskFolder: true);
                // When the returned object yields no EntryID, the open item's ID is used; the
                // completion time is local DateTime.Now.
                TaskBoardWindowController.NotifyTaskCompleted(GetEntryId(completedTask) ?? MyPA.PATaskRibbon.GetEntryId(item), System.DateTime.Now);
            });
        }

        /// <summary>
        /// Not Started goes through the plain wrapper, so, unlike In Progress and Waiting, it never
        /// shows the work-log prompt.
        /// </summary>
        private void markNotStartedBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteTaskActionWithActiveTracking("marking the task as not started", () =>
                Planner.Singleton.UpdateTaskStatus(Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskNotStarted, false));
        }

        private void markInProgressBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteStatusChange("marking the task as in progress",
                Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskInProgress);
        }

        private void markWaitingBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteStatusChange("marking the task as waiting",
                Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskWaiting);
        }

        // Asks for what got done first when the status change follows work that
        // may not be logged yet (see WorkLogRecorder); a cancelled prompt
        // abandons the status change too.
        private void ExecuteStatusChange(string actionDescription,
            Microsoft.Office.Interop.Outlook.OlTaskStatus status)
        {
            this.ExecuteForInspectorItem(actionDescription, item =>
            {
                GetInspectorTaskDates(item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder);
                // The prompt runs only when StatusChangeFollowsWork is true, because || stops at
                // the first true operand.
                if (!MyPA.WorkLogRecorder.StatusChangeFollowsWork(status)
                    || WorkLogPromptWindow.AskAndRecordFor(GetEntryId(item)))
                {
                    // This is the same two-argument overload EnsureWaitingStatusForNewMail calls,
                    // here with false as the second argument.
                    Planner.Singleton.UpdateTaskStatus(status, false);
                }
            });
        }

        /// <summary>
        /// Each preset handler's minutes must match its entry in SyncWorkToDoTicks' presets array,
        /// or the ticks will not follow the value that was set.
        /// </summary>
        private void flagToday1MinBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteTaskActionWithActiveTracking("setting the work duration",
                () => Planner.Singleton.SetWorkToDo(1));
        }

        private void flagToday2MinBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteTaskActionWithActiveTracking("setting the work duration",
                () => Planner.Singleton.SetWorkToDo(2));
        }

        private void flagToday5MinBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteTaskActionWithActiveTracking("setting the work duration",
                () => Planner.Singleton.SetWorkToDo(5));
        }

        private void flagToday10MinBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteTaskActionWithActiveTracking("setting the work duration",
                () => Planner.Singleton.SetWorkToDo(10));
        }

        /// <summary>
        /// Handlers ending in _1 are wired by name in InitializeComponent, so renaming one means
        /// updating that wiring too.
        /// </summary>
        private void flagToday15MinsBtn_Click_1(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteTaskActionWithActiveTracking("setting the work duration",
                () => Planner.Singleton.SetWorkToDo(15));
        }

        private void flagToday20MinBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteTaskActionWithActiveTracking("setting the work duration",
                () => Planner.Singleton.SetWorkToDo(20));
        }

        private void flagToday30MinsBtn_Click_1(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteTaskActionWithActiveTracking("setting the work duration",
                () => Planner.Singleton.SetWorkToDo(30));
        }

        private void flagToday45MinsBtn_Click_1(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteTaskActionWithActiveTracking("setting the work duration",
                () => Planner.Singleton.SetWorkToDo(45));
        }

        private void flagToday1HourBtn_Click_1(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteTaskActionWithActiveTracking("setting the work duration",
                () => Planner.Singleton.SetWorkToDo(60));
        }

        private void flagToday2HourBtn_Click_1(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteTaskActionWithActiveTracking("setting the work duration",
                () => Planner.Singleton.SetWorkToDo(120));
        }

        /// <summary>
        /// Unlike the presets, this handler asks for a value. Cancelling still lets
        /// ExecuteForInspectorItem resync the ticks, which undoes the Custom toggle's own flip.
        /// </summary>
        private void flagTodayCustomWorkBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteForInspectorItem("setting a custom work duration", item =>
            {
                GetInspectorTaskDates(item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder);
                System.TimeSpan currentDuration;
                try
                {
                    // A failed duration read falls back to zero, so the prompt still opens.
                    currentDuration = Planner.Singleton.GetTaskDuration(item);
                }
                catch
                {
                    currentDuration = System.TimeSpan.Zero;
                }

                string entryId = null;
                string subject = null;
                try
                {
                    entryId = ((dynamic)item).EntryID;
                    subject = ((dynamic)item).Subject;
                }
                catch { /* item may not expose these; the prompt still works without labels */ }

                // The cast truncates instead of rounding, so 29.9 minutes is offered as 29 even
                // though SyncWorkToDoTicks would tick 30.
                int? newMinutes = TimeLeftWindow.Ask(entryId, subject, (int)currentDuration.TotalMinutes);
                // A null answer means the prompt was cancelled, and nothing changes.
                if (!newMinutes.HasValue)
                {
                    return;
                }

                Planner.Singleton.SetWorkToDo(newMinutes.Value);
                // A new value of 0 completes the item straight away, with task-folder filing and
                // no timer check or work-log prompt, unlike the Complete button.
                if (newMinutes.Value == 0)
                {
                    object completedTask = Planner.Singleton.UpdateTaskStatus(item, Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete, fileIntoTaskFolder: true);
                    // Falls back to the EntryID read before the prompt, which may itself be null.
                    TaskBoardWindowController.NotifyTaskCompleted(GetEntryId(completedTask) ?? entryId, System.DateTime.Now);
                }
            });
        }

        /// <summary>
        /// The values 0, 1 and 2 follow the menu's Low, Medium and High order.
        /// </summary>
        private void lowIntensityBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteTaskActionWithActiveTracking("setting the task intensity",
                () => Planner.Singleton.SetIntensity(0));
        }

        private void mediumIntensityBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteTaskActionWithActiveTracking("setting the task intensity",
                () => Planner.Singleton.SetIntensity(1));
        }

        private void highIntensityBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteTaskActionWithActiveTracking("setting the task intensity",
                () => Planner.Singleton.SetIntensity(2));
        }

        /// <summary>
        /// The flag handlers skip ShouldBlockNewMailAction, so unsent emails are accepted; they are
        /// flagged first and then put in waiting status.
        /// </summary>
        private void flagTodayBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteForInspectorItem("flagging the task for today", item =>
            {
                GetInspectorTaskDates(item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder);
                Planner.Singleton.FlagItemForToday(item);
                EnsureWaitingStatusForNewMail(item);
            });
        }

        private void flagNextDayBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteForInspectorItem("flagging the task for tomorrow", item =>
            {
                GetInspectorTaskDates(item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder);
                // changeStartDate true moves the start as well as the due date, whereas "Today and
                // Tomorrow" below passes false.
                Planner.Singleton.FlagItemForTomorrow(item, changeStartDate: true);
                EnsureWaitingStatusForNewMail(item);
            });
        }

        private void flagByNextDayBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteForInspectorItem("setting the due date to tomorrow", item =>
            {
                GetInspectorTaskDates(item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder);
                Planner.Singleton.FlagItemForTomorrow(item, changeStartDate: false);
                EnsureWaitingStatusForNewMail(item);
            });
        }

        private void flagThisWorkWeekBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteForInspectorItem("flagging the task for this work week", item =>
            {
                GetInspectorTaskDates(item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder);
                // workWeek true here, where "This Week and Weekend" passes false.
                Planner.Singleton.FlagItemForEndOfWeek(item, workWeek: true);
                EnsureWaitingStatusForNewMail(item);
            });
        }

        private void flagNextWorkWeekBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteForInspectorItem("flagging the task for next work week", item =>
            {
                GetInspectorTaskDates(item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder);
                // This call takes no item, unlike FlagItemForEndOfWeek, and the item is used only
                // for the waiting-status step.
                Planner.Singleton.FlagTasksForNextWeek(changeStartDate: true, workWeek: true);
                EnsureWaitingStatusForNewMail(item);
            });
        }

        private void flagThisWeekBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteForInspectorItem("flagging the task for this week", item =>
            {
                GetInspectorTaskDates(item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder);
                Planner.Singleton.FlagItemForEndOfWeek(item, workWeek: false);
                EnsureWaitingStatusForNewMail(item);
            });
        }

        private void flagThisWeekendBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteForInspectorItem("flagging the task for this weekend", item =>
            {
                GetInspectorTaskDates(item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder);
                Planner.Singleton.FlagItemForWeekend(item);
                EnsureWaitingStatusForNewMail(item);
            });
        }

        private void flagNextWeekBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteForInspectorItem("flagging the task for next week", item =>
            {
                GetInspectorTaskDates(item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder);
                Planner.Singleton.FlagTasksForNextWeek(changeStartDate: true, workWeek: false);
                EnsureWaitingStatusForNewMail(item);
            });
        }

        private void flagByEndOfNextWeekBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteForInspectorItem("setting the due date to the end of next work week", item =>
            {
                GetInspectorTaskDates(item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder);
                // changeStartDate false with workWeek true; "Next Week" passes true for both.
                Planner.Singleton.FlagTasksForNextWeek(changeStartDate: false, workWeek: true);
                EnsureWaitingStatusForNewMail(item);
            });
        }

        private void flagThisMonthBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteForInspectorItem("flagging the task for this month", item =>
            {
                GetInspectorTaskDates(item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder);
                Planner.Singleton.FlagItemForThisMonth(item);
                EnsureWaitingStatusForNewMail(item);
            });
        }

        private void flagNextMonthBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteForInspectorItem("flagging the task for next month", item =>
            {
                GetInspectorTaskDates(item, out System.DateTime? startDate, out System.DateTime? dueDate, out System.TimeSpan? reminder);
                Planner.Singleton.FlagItemForNextMonth(item);
                EnsureWaitingStatusForNewMail(item);
            });
        }

        /// <summary>
        /// The item's current dates and reminder prefill the date window. Nothing changes unless
        /// Ask returns true, and the new reminder may be null.
        /// </summary>
        private void flagForDateBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteForInspectorItem("setting custom schedule dates", item =>
            {
                GetInspectorTaskDates(item, out System.DateTime? currentStartDate, out System.DateTime? currentDueDate, out System.TimeSpan? currentReminder);
                string subject = null;
                try
                {
                    subject = ((dynamic)item).Subject;
                }
                catch { /* item may not expose a subject; labels are optional */ }
                // The EntryID and subject only label the window; both may be null.
                if (TargetDateWindow.Ask(GetEntryId(item), subject, currentStartDate, currentDueDate, currentReminder, out System.DateTime newStartDate, out System.DateTime newDueDate, out System.TimeSpan? newReminder))
                {
                    Planner.Singleton.FlagItemForDate(item, newStartDate, newDueDate, newReminder);
                    EnsureWaitingStatusForNewMail(item);
                }
            });
        }

        /// <summary>
        /// The values 0, 1 and 2 follow the menu's Low, Medium and High order.
        /// </summary>
        private void makeLowPriorityBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteTaskActionWithActiveTracking("changing the task importance",
                () => Planner.Singleton.SetPriority(0));
        }

        private void makeNormalPriorityBtn_Click(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteTaskActionWithActiveTracking("changing the task importance",
                () => Planner.Singleton.SetPriority(1));
        }

        private void makeHighPriorityBtn_Click_1(object sender, RibbonControlEventArgs e)
        {
            this.ExecuteTaskActionWithActiveTracking("changing the task importance",
                () => Planner.Singleton.SetPriority(2));
        }

        /// <summary>
        /// Creates each control, suspends layout, nests tab, groups, menus and items, and wires
        /// Click handlers. It also sets RibbonType so the tab shows in mail-read and task
        /// inspectors, and hooks Load before resuming layout; the workToDoBtn menu has no Click
        /// handler of its own.
        /// </summary>
        private void InitializeComponent()
        {
            this.myPATab = this.Factory.CreateRibbonTab();
            this.timerGroup = this.Factory.CreateRibbonGroup();
            this.group1 = this.Factory.CreateRibbonGroup();
            this.completeBtn = this.Factory.CreateRibbonSplitButton();
            this.notStartedBtn = this.Factory.CreateRibbonButton();
            this.inProgressBtn = this.Factory.CreateRibbonButton();
            this.waitingBtn = this.Factory.CreateRibbonButton();
            this.workToDoBtn = this.Factory.CreateRibbonMenu();
            this.flagToday1MinBtn = this.Factory.CreateRibbonToggleButton();
            this.flagToday2MinBtn = this.Factory.CreateRibbonToggleButton();
            this.flagToday5MinBtn = this.Factory.CreateRibbonToggleButton();
            this.flagToday10MinBtn = this.Factory.CreateRibbonToggleButton();
            this.flagToday15MinsBtn = this.Factory.CreateRibbonToggleButton();
            this.flagToday20MinBtn = this.Factory.CreateRibbonToggleButton();
            this.flagToday30MinsBtn = this.Factory.CreateRibbonToggleButton();
            this.flagToday45MinsBtn = this.Factory.CreateRibbonToggleButton();
            this.flagToday1HourBtn = this.Factory.CreateRibbonToggleButton();
            this.flagToday2HourBtn = this.Factory.CreateRibbonToggleButton();
            this.flagTodayCustomWorkBtn = this.Factory.CreateRibbonToggleButton();
            this.group2 = this.Factory.CreateRibbonGroup();
            this.menu9 = this.Factory.CreateRibbonMenu();
            this.makeLowPriorityBtn = this.Factory.CreateRibbonButton();
            this.makeNormalPriorityBtn = this.Factory.CreateRibbonButton();
            this.makeHighPriorityBtn = this.Factory.CreateRibbonButton();
            this.menu7 = this.Factory.CreateRibbonMenu();
            this.lowIntensityBtn = this.Factory.CreateRibbonButton();
            this.mediumIntensityBtn = this.Factory.CreateRibbonButton();
            this.highIntensityBtn = this.Factory.CreateRibbonButton();
            this.menu1 = this.Factory.CreateRibbonMenu();
            this.flagTodayBtn = this.Factory.CreateRibbonButton();
            this.flagNextDayBtn = this.Factory.CreateRibbonButton();
            this.flagByNextDayBtn = this.Factory.CreateRibbonButton();
            this.flagThisWorkWeekBtn = this.Factory.CreateRibbonButton();
            this.flagNextWorkWeekBtn = this.Factory.CreateRibbonButton();
            this.flagByEndOfNextWeekBtn = this.Factory.CreateRibbonButton();
            this.separator3 = this.Factory.CreateRibbonSeparator();
            this.flagThisWeekBtn = this.Factory.CreateRibbonButton();
            this.flagThisWeekendBtn = this.Factory.CreateRibbonButton();
            this.flagNextWeekBtn = this.Factory.CreateRibbonButton();
            this.separator2 = this.Factory.CreateRibbonSeparator();
            this.flagThisMonthBtn = this.Factory.CreateRibbonButton();
            this.flagNextMonthBtn = this.Factory.CreateRibbonButton();
            this.separator4 = this.Factory.CreateRibbonSeparator();
            this.flagForDateBtn = this.Factory.CreateRibbonButton();
            this.deferTomorrowBtn = this.Factory.CreateRibbonButton();
            this.deferNextWeekBtn = this.Factory.CreateRibbonButton();
            this.startTimerBtn = this.Factory.CreateRibbonButton();
            this.myPATab.SuspendLayout();
            this.timerGroup.SuspendLayout();
            this.group1.SuspendLayout();
            this.group2.SuspendLayout();
            this.SuspendLayout();
            // 
            // myPATab
            // 
            this.myPATab.Groups.Add(this.timerGroup);
            this.myPATab.Groups.Add(this.group1);
            this.myPATab.Groups.Add(this.group2);
            this.myPATab.Label = "MyPA";
            this.myPATab.Name = "myPATab";
            // 
            // timerGroup
            // 
            this.timerGroup.Items.Add(this.startTimerBtn);
            this.timerGroup.Label = "Timer";
            this.timerGroup.Name = "timerGroup";
            // 
            // group1
            // 
            this.group1.Items.Add(this.completeBtn);
            this.group1.Items.Add(this.workToDoBtn);
            this.group1.Label = "Work";
            this.group1.Name = "group1";
            // 
            // startTimerBtn
            // 
            this.startTimerBtn.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.startTimerBtn.Image = global::MyPA.Properties.Resources.fluent__timer_24_filled;
            this.startTimerBtn.Label = "Start Timer";
            this.startTimerBtn.Name = "startTimerBtn";
            this.startTimerBtn.ShowImage = true;
            this.startTimerBtn.SuperTip = "Starts the work timer on this task or email, as the Day Plan's play button does.";
            this.startTimerBtn.Click += new RibbonControlEventHandler(this.startTimerBtn_Click);
            // 
            // completeBtn
            // 
            this.completeBtn.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.completeBtn.Image = global::MyPA.Properties.Resources.fluent__checkmark_circle_12_filled__1_;
            this.completeBtn.Items.Add(this.notStartedBtn);
            this.completeBtn.Items.Add(this.inProgressBtn);
            this.completeBtn.Items.Add(this.waitingBtn);
            this.completeBtn.Label = "Complete";
            this.completeBtn.Name = "completeBtn";
            this.completeBtn.SuperTip = "Mark a task or email as completed. Completed emails are moved to Archive.";
            this.completeBtn.Click += new RibbonControlEventHandler(this.completeBtn_Click);
            // 
            // notStartedBtn
            // 
            this.notStartedBtn.Image = global::MyPA.Properties.Resources.fluent__mail_unread_24_regular;
            this.notStartedBtn.Label = "Not Started";
            this.notStartedBtn.Name = "notStartedBtn";
            this.notStartedBtn.ShowImage = true;
            this.notStartedBtn.SuperTip = "Marks a task or email as not yet started. Tasks not started are given priority in scheduling.";
            this.notStartedBtn.Click += new RibbonControlEventHandler(this.markNotStartedBtn_Click);
            // 
            // inProgressBtn
            // 
            this.inProgressBtn.Image = global::MyPA.Properties.Resources.fluent__mail_read_briefcase_48_regular;
            this.inProgressBtn.Label = "In Progress";
            this.inProgressBtn.Name = "inProgressBtn";
            this.inProgressBtn.ShowImage = true;
            this.inProgressBtn.SuperTip = "Marks a task or email as in progress.";
            this.inProgressBtn.Click += new RibbonControlEventHandler(this.markInProgressBtn_Click);
            // 
            // waitingBtn
            // 
            this.waitingBtn.Image = global::MyPA.Properties.Resources.fluent__mail_open_person_24_regular;
            this.waitingBtn.Label = "Waiting";
            this.waitingBtn.Name = "waitingBtn";
            this.waitingBtn.ShowImage = true;
            this.waitingBtn.SuperTip = "Marks a task or email as in waiting status; items marked with this status are given lower priority in scheduling.";
            this.waitingBtn.Click += new RibbonControlEventHandler(this.markWaitingBtn_Click);
            // 
            // workToDoBtn
            // 
            this.workToDoBtn.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.workToDoBtn.Image = global::MyPA.Properties.Resources.fluent__clipboard_clock_24_filled__1_;
            this.workToDoBtn.Items.Add(this.flagToday1MinBtn);
            this.workToDoBtn.Items.Add(this.flagToday2MinBtn);
            this.workToDoBtn.Items.Add(this.flagToday5MinBtn);
            this.workToDoBtn.Items.Add(this.flagToday10MinBtn);
            this.workToDoBtn.Items.Add(this.flagToday15MinsBtn);
            this.workToDoBtn.Items.Add(this.flagToday20MinBtn);
            this.workToDoBtn.Items.Add(this.flagToday30MinsBtn);
            this.workToDoBtn.Items.Add(this.flagToday45MinsBtn);
            this.workToDoBtn.Items.Add(this.flagToday1HourBtn);
            this.workToDoBtn.Items.Add(this.flagToday2HourBtn);
            this.workToDoBtn.Items.Add(this.flagTodayCustomWorkBtn);
            this.workToDoBtn.Label = "Time Needed";
            this.workToDoBtn.Name = "workToDoBtn";
            this.workToDoBtn.ShowImage = true;
            this.workToDoBtn.SuperTip = "Sets the time needed: how long a task or email will take to deal with.";
            // 
            // flagToday1MinBtn
            // 
            this.flagToday1MinBtn.Label = "1 min";
            this.flagToday1MinBtn.Name = "flagToday1MinBtn";
            this.flagToday1MinBtn.ShowImage = true;
            this.flagToday1MinBtn.Click += new RibbonControlEventHandler(this.flagToday1MinBtn_Click);
            // 
            // flagToday2MinBtn
            // 
            this.flagToday2MinBtn.Label = "2 mins";
            this.flagToday2MinBtn.Name = "flagToday2MinBtn";
            this.flagToday2MinBtn.ShowImage = true;
            this.flagToday2MinBtn.Click += new RibbonControlEventHandler(this.flagToday2MinBtn_Click);
            // 
            // flagToday5MinBtn
            // 
            this.flagToday5MinBtn.Label = "5 mins";
            this.flagToday5MinBtn.Name = "flagToday5MinBtn";
            this.flagToday5MinBtn.ShowImage = true;
            this.flagToday5MinBtn.Click += new RibbonControlEventHandler(this.flagToday5MinBtn_Click);
            // 
            // flagToday10MinBtn
            // 
            this.flagToday10MinBtn.Label = "10 mins";
            this.flagToday10MinBtn.Name = "flagToday10MinBtn";
            this.flagToday10MinBtn.ShowImage = true;
            this.flagToday10MinBtn.Click += new RibbonControlEventHandler(this.flagToday10MinBtn_Click);
            // 
            // flagToday15MinsBtn
            // 
            this.flagToday15MinsBtn.Label = "15 mins";
            this.flagToday15MinsBtn.Name = "flagToday15MinsBtn";
            this.flagToday15MinsBtn.ShowImage = true;
            this.flagToday15MinsBtn.Click += new RibbonControlEventHandler(this.flagToday15MinsBtn_Click_1);
            // 
            // flagToday20MinBtn
            // 
            this.flagToday20MinBtn.Label = "20 mins";
            this.flagToday20MinBtn.Name = "flagToday20MinBtn";
            this.flagToday20MinBtn.ShowImage = true;
            this.flagToday20MinBtn.Click += new RibbonControlEventHandler(this.flagToday20MinBtn_Click);
            // 
            // flagToday30MinsBtn
            // 
            this.flagToday30MinsBtn.Label = "30 mins";
            this.flagToday30MinsBtn.Name = "flagToday30MinsBtn";
            this.flagToday30MinsBtn.ShowImage = true;
            this.flagToday30MinsBtn.Click += new RibbonControlEventHandler(this.flagToday30MinsBtn_Click_1);
            // 
            // flagToday45MinsBtn
            // 
            this.flagToday45MinsBtn.Label = "45 mins";
            this.flagToday45MinsBtn.Name = "flagToday45MinsBtn";
            this.flagToday45MinsBtn.ShowImage = true;
            this.flagToday45MinsBtn.Click += new RibbonControlEventHandler(this.flagToday45MinsBtn_Click_1);
            // 
            // flagToday1HourBtn
            // 
            this.flagToday1HourBtn.Label = "1 hour";
            this.flagToday1HourBtn.Name = "flagToday1HourBtn";
            this.flagToday1HourBtn.ShowImage = true;
            this.flagToday1HourBtn.Click += new RibbonControlEventHandler(this.flagToday1HourBtn_Click_1);
            // 
            // flagToday2HourBtn
            // 
            this.flagToday2HourBtn.Label = "2 hours";
            this.flagToday2HourBtn.Name = "flagToday2HourBtn";
            this.flagToday2HourBtn.ShowImage = true;
            this.flagToday2HourBtn.Click += new RibbonControlEventHandler(this.flagToday2HourBtn_Click_1);
            // 
            // flagTodayCustomWorkBtn
            // 
            this.flagTodayCustomWorkBtn.Label = "&Custom...";
            this.flagTodayCustomWorkBtn.Name = "flagTodayCustomWorkBtn";
            this.flagTodayCustomWorkBtn.ShowImage = true;
            this.flagTodayCustomWorkBtn.Click += new RibbonControlEventHandler(this.flagTodayCustomWorkBtn_Click);
            // 
            // group2
            // 
            this.group2.Items.Add(this.menu7);
            this.group2.Items.Add(this.menu9);
            this.group2.Items.Add(this.menu1);
            this.group2.Items.Add(this.deferTomorrowBtn);
            this.group2.Items.Add(this.deferNextWeekBtn);
            this.group2.Label = "Scheduling";
            this.group2.Name = "group2";
            // 
            // menu9
            // 
            this.menu9.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.menu9.Image = global::MyPA.Properties.Resources.fluent__important_12_filled;
            this.menu9.Items.Add(this.makeLowPriorityBtn);
            this.menu9.Items.Add(this.makeNormalPriorityBtn);
            this.menu9.Items.Add(this.makeHighPriorityBtn);
            this.menu9.Label = "Importance";
            this.menu9.Name = "menu9";
            this.menu9.ShowImage = true;
            this.menu9.SuperTip = "Sets the importance of a task or email. High-importance tasks are scheduled first; low-importance tasks are scheduled last.";
            // 
            // makeLowPriorityBtn
            // 
            this.makeLowPriorityBtn.Label = "Low";
            this.makeLowPriorityBtn.Name = "makeLowPriorityBtn";
            this.makeLowPriorityBtn.ShowImage = true;
            this.makeLowPriorityBtn.Click += new RibbonControlEventHandler(this.makeLowPriorityBtn_Click);
            // 
            // makeNormalPriorityBtn
            // 
            this.makeNormalPriorityBtn.Label = "Medium";
            this.makeNormalPriorityBtn.Name = "makeNormalPriorityBtn";
            this.makeNormalPriorityBtn.ShowImage = true;
            this.makeNormalPriorityBtn.Click += new RibbonControlEventHandler(this.makeNormalPriorityBtn_Click);
            // 
            // makeHighPriorityBtn
            // 
            this.makeHighPriorityBtn.Label = "High";
            this.makeHighPriorityBtn.Name = "makeHighPriorityBtn";
            this.makeHighPriorityBtn.ShowImage = true;
            this.makeHighPriorityBtn.Click += new RibbonControlEventHandler(this.makeHighPriorityBtn_Click_1);
            // 
            // menu7
            // 
            this.menu7.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.menu7.Image = global::MyPA.Properties.Resources.fluent__fire_20_filled;
            this.menu7.Items.Add(this.lowIntensityBtn);
            this.menu7.Items.Add(this.mediumIntensityBtn);
            this.menu7.Items.Add(this.highIntensityBtn);
            this.menu7.Label = "Intensity";
            this.menu7.Name = "menu7";
            this.menu7.ShowImage = true;
            this.menu7.SuperTip = "Sets the intensity level of a task. This determines which days and times of day it is scheduled for.";
            // 
            // lowIntensityBtn
            // 
            this.lowIntensityBtn.Label = "Low";
            this.lowIntensityBtn.Name = "lowIntensityBtn";
            this.lowIntensityBtn.ShowImage = true;
            this.lowIntensityBtn.Click += new RibbonControlEventHandler(this.lowIntensityBtn_Click);
            // 
            // mediumIntensityBtn
            // 
            this.mediumIntensityBtn.Label = "Medium";
            this.mediumIntensityBtn.Name = "mediumIntensityBtn";
            this.mediumIntensityBtn.ShowImage = true;
            this.mediumIntensityBtn.Click += new RibbonControlEventHandler(this.mediumIntensityBtn_Click);
            // 
            // highIntensityBtn
            // 
            this.highIntensityBtn.Label = "High";
            this.highIntensityBtn.Name = "highIntensityBtn";
            this.highIntensityBtn.ShowImage = true;
            this.highIntensityBtn.Click += new RibbonControlEventHandler(this.highIntensityBtn_Click);
            // 
            // menu1
            // 
            this.menu1.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.menu1.Image = global::MyPA.Properties.Resources.fluent__flag_clock_16_filled;
            this.menu1.Items.Add(this.flagTodayBtn);
            this.menu1.Items.Add(this.flagNextDayBtn);
            this.menu1.Items.Add(this.flagByNextDayBtn);
            this.menu1.Items.Add(this.flagThisWorkWeekBtn);
            this.menu1.Items.Add(this.flagNextWorkWeekBtn);
            this.menu1.Items.Add(this.flagByEndOfNextWeekBtn);
            this.menu1.Items.Add(this.separator3);
            this.menu1.Items.Add(this.flagThisWeekBtn);
            this.menu1.Items.Add(this.flagThisWeekendBtn);
            this.menu1.Items.Add(this.flagNextWeekBtn);
            this.menu1.Items.Add(this.separator2);
            this.menu1.Items.Add(this.flagThisMonthBtn);
            this.menu1.Items.Add(this.flagNextMonthBtn);
            this.menu1.Items.Add(this.separator4);
            this.menu1.Items.Add(this.flagForDateBtn);
            this.menu1.Label = "Target Date";
            this.menu1.Name = "menu1";
            this.menu1.ShowImage = true;
            this.menu1.SuperTip = "Flags a task or email to be completed or on by a certain date and time.";
            // 
            // flagTodayBtn
            // 
            this.flagTodayBtn.Label = "Today";
            this.flagTodayBtn.Name = "flagTodayBtn";
            this.flagTodayBtn.ShowImage = true;
            this.flagTodayBtn.Click += new RibbonControlEventHandler(this.flagTodayBtn_Click);
            // 
            // flagNextDayBtn
            // 
            this.flagNextDayBtn.Label = "Tomorrow";
            this.flagNextDayBtn.Name = "flagNextDayBtn";
            this.flagNextDayBtn.ShowImage = true;
            this.flagNextDayBtn.Click += new RibbonControlEventHandler(this.flagNextDayBtn_Click);
            // 
            // flagByNextDayBtn
            // 
            this.flagByNextDayBtn.Label = "Today and Tomorrow";
            this.flagByNextDayBtn.Name = "flagByNextDayBtn";
            this.flagByNextDayBtn.ShowImage = true;
            this.flagByNextDayBtn.Click += new RibbonControlEventHandler(this.flagByNextDayBtn_Click);
            // 
            // flagThisWorkWeekBtn
            // 
            this.flagThisWorkWeekBtn.Label = "This Week";
            this.flagThisWorkWeekBtn.Name = "flagThisWorkWeekBtn";
            this.flagThisWorkWeekBtn.ShowImage = true;
            this.flagThisWorkWeekBtn.Click += new RibbonControlEventHandler(this.flagThisWorkWeekBtn_Click);
            // 
            // flagNextWorkWeekBtn
            // 
            this.flagNextWorkWeekBtn.Label = "Next Week";
            this.flagNextWorkWeekBtn.Name = "flagNextWorkWeekBtn";
            this.flagNextWorkWeekBtn.ShowImage = true;
            this.flagNextWorkWeekBtn.Click += new RibbonControlEventHandler(this.flagNextWorkWeekBtn_Click);
            // 
            // flagByEndOfNextWeekBtn
            // 
            this.flagByEndOfNextWeekBtn.Label = "To the End of Next Week";
            this.flagByEndOfNextWeekBtn.Name = "flagByEndOfNextWeekBtn";
            this.flagByEndOfNextWeekBtn.ShowImage = true;
            this.flagByEndOfNextWeekBtn.Click += new RibbonControlEventHandler(this.flagByEndOfNextWeekBtn_Click);
            // 
            // separator3
            // 
            this.separator3.Name = "separator3";
            // 
            // flagThisWeekBtn
            // 
            this.flagThisWeekBtn.Label = "This Week and Weekend";
            this.flagThisWeekBtn.Name = "flagThisWeekBtn";
            this.flagThisWeekBtn.ShowImage = true;
            this.flagThisWeekBtn.Click += new RibbonControlEventHandler(this.flagThisWeekBtn_Click);
            // 
            // flagThisWeekendBtn
            // 
            this.flagThisWeekendBtn.Label = "This Weekend";
            this.flagThisWeekendBtn.Name = "flagThisWeekendBtn";
            this.flagThisWeekendBtn.ShowImage = true;
            this.flagThisWeekendBtn.Click += new RibbonControlEventHandler(this.flagThisWeekendBtn_Click);
            // 
            // flagNextWeekBtn
            // 
            this.flagNextWeekBtn.Label = "Next Week and Weekend";
            this.flagNextWeekBtn.Name = "flagNextWeekBtn";
            this.flagNextWeekBtn.ShowImage = true;
            this.flagNextWeekBtn.Click += new RibbonControlEventHandler(this.flagNextWeekBtn_Click);
            // 
            // separator2
            // 
            this.separator2.Name = "separator2";
            // 
            // flagThisMonthBtn
            // 
            this.flagThisMonthBtn.Label = "This Month";
            this.flagThisMonthBtn.Name = "flagThisMonthBtn";
            this.flagThisMonthBtn.ShowImage = true;
            this.flagThisMonthBtn.Click += new RibbonControlEventHandler(this.flagThisMonthBtn_Click);
            // 
            // flagNextMonthBtn
            // 
            this.flagNextMonthBtn.Label = "Next Month";
            this.flagNextMonthBtn.Name = "flagNextMonthBtn";
            this.flagNextMonthBtn.ShowImage = true;
            this.flagNextMonthBtn.Click += new RibbonControlEventHandler(this.flagNextMonthBtn_Click);
            // 
            // separator4
            // 
            this.separator4.Name = "separator4";
            // 
            // flagForDateBtn
            // 
            this.flagForDateBtn.Label = "Pick a Date...";
            this.flagForDateBtn.Name = "flagForDateBtn";
            this.flagForDateBtn.ShowImage = true;
            this.flagForDateBtn.Click += new RibbonControlEventHandler(this.flagForDateBtn_Click);
            // 
            // deferTomorrowBtn
            // 
            this.deferTomorrowBtn.Image = global::MyPA.Properties.Resources.fluent__calendar_arrow_right_20_regular__1_;
            this.deferTomorrowBtn.Label = "Defer Start to Next Working Day";
            this.deferTomorrowBtn.Name = "deferTomorrowBtn";
            this.deferTomorrowBtn.ShowImage = true;
            this.deferTomorrowBtn.SuperTip = "Changes the start date of the task to the next working day, without changing the due date (unless it becomes overdue).";
            this.deferTomorrowBtn.Click += new RibbonControlEventHandler(this.deferTomorrowBtn_Click);
            // 
            // deferNextWeekBtn
            // 
            this.deferNextWeekBtn.Image = global::MyPA.Properties.Resources.fluent__calendar_arrow_right_20_regular__1_;
            this.deferNextWeekBtn.Label = "Defer Start to Next Working Week";
            this.deferNextWeekBtn.Name = "deferNextWeekBtn";
            this.deferNextWeekBtn.ShowImage = true;
            this.deferNextWeekBtn.SuperTip = "Changes the start date of the task to the first day of the next working week, without changing the due date (unless it becomes overdue).";
            this.deferNextWeekBtn.Click += new RibbonControlEventHandler(this.deferNextWeekBtn_Click);
            // 
            // PATaskRibbon
            // 
            this.Name = "PATaskRibbon";
            this.RibbonType = "Microsoft.Outlook.Mail.Read, Microsoft.Outlook.Task";
            this.Tabs.Add(this.myPATab);
            this.Load += new RibbonUIEventHandler(this.PATaskRibbon_Load);
            this.myPATab.ResumeLayout(false);
            this.myPATab.PerformLayout();
            this.timerGroup.ResumeLayout(false);
            this.timerGroup.PerformLayout();
            this.group1.ResumeLayout(false);
            this.group1.PerformLayout();
            this.group2.ResumeLayout(false);
            this.group2.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
