using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Ribbon;
using Action = System.Action;
using Exception = System.Exception;

namespace MyPA
{
	public partial class PARibbon : RibbonBase
    {
        /// <summary>
        /// Only TaskItem and MailItem pass. Appointments, contacts and every other Outlook item
        /// kind are rejected, which is what makes both selection helpers skip them.
        /// </summary>
        private static bool IsTaskOrMail(object item)
        {
            return item is TaskItem || item is MailItem;
        }

        /// <summary>
        /// The first selected task or email for a ribbon action.
        /// </summary>
        private bool TryGetFirstSelectedTaskOrMail(out object item, out bool hadSelection)
        {
            // Both outputs are reset first, so every return path leaves them defined. hadSelection
            // lets the caller tell "nothing selected" apart from "something of the wrong kind"
            // when it words its message.
            item = null;
            hadSelection = false;

            // A mail or task window in front is checked before the main window's selection.
            object activeWindow = Globals.ThisAddIn.Application?.ActiveWindow();

            // When an item window is in front, only its open item is considered and the Explorer's
            // selection behind it is not consulted. A missing Application or an active window of
            // any other type matches neither branch and ends with no selection.
            if (activeWindow is Inspector inspector)
            {
                object currentItem = inspector.CurrentItem;
                // An item window with no current item leaves hadSelection false, so the caller
                // asks for a selection instead of reporting a wrong kind.
                if (currentItem != null)
                {
                    // This is set before the kind test, so an open appointment or contact counts
                    // as a selection of the wrong kind rather than as no selection.
                    hadSelection = true;
                    if (IsTaskOrMail(currentItem))
                    {
                        item = currentItem;
                        return true;
                    }
                }
            }
            else if (activeWindow is Explorer explorer)
            {
                Selection selection = explorer?.Selection;
                // An empty or null selection leaves hadSelection false. Example: selecting an
                // appointment and then two mails sets hadSelection to true and returns the first
                // of the two mails.
                if (selection != null && selection.Count > 0)
                {
                    hadSelection = true;
                    // The first selected task or mail wins. Later selected items are ignored, even
                    // when they also match.
                    foreach (object selected in selection)
                    {
                        if (IsTaskOrMail(selected))
                        {
                            item = selected;
                            return true;
                        }
                    }
                }
            }

            // This is reached when no item window or Explorer is active, when nothing is selected,
            // or when nothing selected matches; hadSelection tells the caller which of these
            // applies.
            return false;
        }

        /// <summary>
        /// False, after saying so, when nothing suitable is selected.
        /// </summary>
        private bool EnsureTaskOrMailSelection(string actionDescription, out object item)
        {
            // On success the item comes straight from the selection helper and no message is
            // shown.
            if (TryGetFirstSelectedTaskOrMail(out item, out bool hadSelection))
                return true;

            // Two messages are needed: one for a selection of the wrong kind, and one for no
            // selection at all.
            string reason = hadSelection
                ? $"The selected item is not a task or email. Please select a task or email before {actionDescription}."
                : $"Please select a task or email before {actionDescription}.";
            // The message box is modal, so the ribbon action waits until the user dismisses it and
            // then gets false.
            MessageBox.Show(reason, "MyPA", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// Checks that the active Explorer shows a calendar and, if asked, that the selection fits
        /// the action. Any failed check is explained to the user and returns false.
        /// </summary>
        private bool EnsureCalendarContext(string actionDescription, bool requireAppointmentSelection = false, bool requireEmptySelection = false)
        {
            // This uses the active Explorer and not the active window, so an item window in front
            // does not change the calendar check.
            Explorer explorer = Globals.ThisAddIn.Application?.ActiveExplorer();
            // A folder counts as a calendar when its default item type is appointment. A missing
            // explorer or folder counts as not a calendar.
            bool isCalendar = explorer?.CurrentFolder?.DefaultItemType == OlItemType.olAppointmentItem;
            // The selection flags are not looked at when the folder is not a calendar, so this
            // message takes precedence over the selection messages.
            if (!isCalendar)
            {
                MessageBox.Show($"Please open your calendar before {actionDescription}.", "MyPA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // This is read only after the folder check has passed, and that check already required
            // explorer to be non-null.
            Selection selection = explorer.Selection;
            // requireAppointmentSelection is tested first. When both flags are true, the
            // empty-selection branch is never reached.
            if (requireAppointmentSelection)
            {
                // Exactly one selected item is required, and it must be an appointment. COM
                // collections start at 1, so selection[1] is that single item.
                bool hasAppointment = selection != null && selection.Count == 1 && selection[1] is AppointmentItem;
                // Example: two selected appointments give a Count of 2 and fail, and a single
                // selected item that is not an AppointmentItem fails the type test.
                if (!hasAppointment)
                {
                    MessageBox.Show($"Please select a calendar appointment before {actionDescription}.", "MyPA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
            }
            else if (requireEmptySelection && selection != null && selection.Count > 0)
            {
                // A null selection passes this check just as an empty one does.
                MessageBox.Show($"Please click an empty time slot in your calendar before {actionDescription}.", "MyPA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // With neither flag set, only the calendar folder check applies; the work-location
            // handlers use this form.
            return true;
        }

        /// <summary>
        /// The lighter overload: it does not suspend replanning and does not queue a sweep or
        /// replan afterwards. Filing moves are still captured and reported.
        /// </summary>
        private void ExecuteForSelectedTasks(string actionDescription, Action action)
        {
            // A null action throws before any selection message is shown, unlike RunPlannerAction,
            // which ignores a null action.
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            // On failure the user has already been told why, so the method returns without
            // capturing, registering or notifying.
            if (!EnsureTaskOrMailSelection(actionDescription, out object item))
                return;

            // Anything the mail filing rules relocate in response to the action is
            // captured so the user is told about it.
            IReadOnlyList<Planning.MailFiling> filings;
            // The capture is disposed before the notice is shown, so the list holds only moves
            // made during the action.
            using (Planning.MailFilingLog.Capture(out filings))
            {
                // If the action throws, the using block still disposes the capture, but the
                // exception propagates and the registration and notice below are skipped.
                action();
            }

            // Register the click with the Planner right away so its snapshot sees the
            // change at once, rather than waiting for the next periodic sync sweep.
            MyPA.Planner.Singleton?.IngestItemFromOutlook(item);
            // The list passed here is the one filled while the capture above was open.
            FilingNotices.AfterRibbonAction(filings);
        }

        /// <summary>
        /// The fuller overload, used for multi-step edits. It hands the selected item to the
        /// action.
        /// </summary>
        private void ExecuteForSelectedTasks(string actionDescription, Action<object> action)
        {
            // This is the same null guard as in the lighter overload.
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            // The item is fixed here, and this same object is handed to the action and later
            // passed to IngestItemFromOutlook.
            if (!EnsureTaskOrMailSelection(actionDescription, out object item))
                return;

            GetEntryId(item);

            // Capture whatever the mail filing rules do in response to these Outlook
            // calls, so the notice can report it.
            IReadOnlyList<Planning.MailFiling> filings;
            // The item was chosen before the action runs, so it is ingested below even if the
            // action changed it.
            using (Planning.MailFilingLog.Capture(out filings))
            {
                // Suspend engine-triggered replanning while we do a multi-step
                // change to the underlying task, so a queued plan generation
                // doesn't interleave with our Outlook writes.
                using (ReplanCoordinator.SuspendReplanning(true))
                {
                    // The action runs inside both scopes. The suspension (inner using) ends first
                    // and the capture ends second, so filing moves made while replanning is
                    // suspended are still recorded. An exception from the action leaves both
                    // scopes but skips the registration, the queued sweep and replan, and the
                    // notice below.
                    action(item);
                }
            }

            // Register the click with the Planner right away rather than relying on
            // the periodic sync sweep.
            MyPA.Planner.Singleton?.IngestItemFromOutlook(item);

            // The sweep and the quiet replan are queued only after the suspension above has ended,
            // so they see the finished edits.
            ReplanCoordinator.RequestSyncSweep();
            // The quiet replan is requested after the sync sweep request; this method does not
            // wait for either to run.
            ReplanCoordinator.RequestQuietReplan();
            // The notice is the last step and comes after both requests to the coordinator have
            // been made.
            FilingNotices.AfterRibbonAction(filings);
        }

        /// <summary>
        /// Reads an item's start date, due date and reminder time of day. Each stays null when the
        /// item has none or is neither a task nor a mail.
        /// </summary>
        private static void GetTaskDates(object item, out DateTime? startDate, out DateTime? dueDate, out TimeSpan? reminderTime)
        {
            // All three start as null, so an item that is neither a task nor a mail returns with
            // every value unset.
            startDate = null;
            dueDate = null;
            reminderTime = null;

            if (item is TaskItem task)
            {
                // An unset task date comes back as DateTime.MinValue here; only real dates are
                // kept, cut down to the day.
                if (task.StartDate != DateTime.MinValue)
                    startDate = task.StartDate.Date;
                // Start and due are checked separately. Example: a task with only a due date set
                // yields a null start and a dated due.
                if (task.DueDate != DateTime.MinValue)
                    dueDate = task.DueDate.Date;
                // Outlook reports an unset date as a far-future placeholder, so a year at or after
                // 2100 is read as no date at all; only the time of day of a real reminder is kept.
                if (task.ReminderSet && task.ReminderTime.Year < 2100)
                    reminderTime = task.ReminderTime.TimeOfDay;
            }
            else if (item is MailItem mail)
            {
                if (mail.IsMarkedAsTask)
                {
                    // Mail start and due dates mean something only while the mail is flagged as a
                    // task, so they are read only then. The reminder applies to any mail and is
                    // read either way.
                    if (mail.TaskStartDate.Year < 2100)
                        startDate = mail.TaskStartDate.Date;
                    // Example: a flagged mail with a real due date but its start left at the
                    // far-future value yields a dated due and a null start.
                    if (mail.TaskDueDate.Year < 2100)
                        dueDate = mail.TaskDueDate.Date;
                }
                // Only the time of day of the reminder is kept. Example: a reminder at 09:30 on
                // any date gives 09:30, and the date itself is discarded.
                if (mail.ReminderSet && mail.ReminderTime.Year < 2100)
                    reminderTime = mail.ReminderTime.TimeOfDay;
            }
        }

        /// <summary>
        /// Runs a Planner call that takes no arguments through the fuller ExecuteForSelectedTasks
        /// overload. The call therefore gets the selection check, the replan suspension, the
        /// registration and the queued sweep and replan. The selected item is not passed to
        /// plannerAction.
        /// </summary>
        private void ExecuteTaskActionWithActiveTracking(string actionDescription, Action plannerAction)
        {
            ExecuteForSelectedTasks(actionDescription, item =>
            {
                GetTaskDates(item, out _, out _, out _);
                plannerAction();
            });
        }

        /// <summary>
        /// Status changes pass through the timer, the completion window and the work-log prompt
        /// before the Planner is asked to set the status.
        /// </summary>
        private void ExecuteStatusChange(string actionDescription, OlTaskStatus status)
        {
            // The three checks run in order, and the first one that handles the change ends the
            // lambda. The Planner's status update is reached only when none of them did.
            ExecuteForSelectedTasks(actionDescription, item =>
            {
                GetTaskDates(item, out _, out _, out _);

                // Completing the very task the timer is recording is a stop with an
                // outcome: credit the time, confirm the completion.
                if (status == OlTaskStatus.olTaskComplete
                    && WorkTimerController.IsTimerRunningFor(GetEntryId(item)))
                {
                    // CompleteTimer takes over the completion here, so UpdateTaskStatus below is
                    // not called on this path.
                    WorkTimerController.CompleteTimer();
                    return;
                }

                // Completing any other task asks what it turned out to take.
                if (status == OlTaskStatus.olTaskComplete
                    && TaskCompletionWindow.Complete(GetEntryId(item)) != null)
                    return;

                // A status change that follows work asks for the work to be recorded.
                if (WorkLogRecorder.StatusChangeFollowsWork(status)
                    && !WorkLogPromptWindow.AskAndRecordFor(GetEntryId(item)))
                    return;

                // This is reached for a completion only when the completion window returned null.
                // For other statuses it is reached when no work prompt was needed or when
                // AskAndRecordFor returned true; a false answer leaves the status unchanged.
                MyPA.Planner.Singleton.UpdateTaskStatus(status, false);
            });
        }

        /// <summary>
        /// Runs a Planner call with replanning suspended for the duration of the call.
        /// </summary>
        private static void RunPlannerAction(Action action)
        {
            // A null action does nothing.
            if (action == null)
                return;

            // Replanning is suspended only for the duration of the call and resumes when the using
            // block ends, even if the call throws.
            using (ReplanCoordinator.SuspendReplanning(true))
            {
                // Unlike ExecuteForSelectedTasks, no filing capture, registration with the Planner
                // or sweep request follows this call.
                action();
            }
        }

        /// <summary>
        /// MAPI EntryID of an Outlook item, or null when there isn't one.
        /// </summary>
        private static string GetEntryId(object item)
        {
            // A null item gives null without attempting the dynamic read.
            if (item == null)
                return null;

            try
            {
                // Late binding reads EntryID from any Outlook item type. A missing member or a COM
                // failure gives null instead of an exception.
                return (string)((dynamic)item).EntryID;
            }
            catch
            {
                // Every exception becomes null, so callers handle a failed read and an absent id
                // the same way.
                return null;
            }
        }

        /// <summary>
        /// Offers the planner's settings when no account is configured yet.
        /// True once there is an account to plan for.
        /// </summary>
        internal static bool EnsurePrimaryAccountConfigured()
        {
            // An existing account is accepted at once, with no dialog.
            if (Planning.AccountConfiguration.HasAny(MyPACore.Properties.Settings.Default))
                return true;

            // The dialog is built only when no account exists yet, using a facade over the running
            // Outlook Application.
            var outlook = new PlannerAddIn.UI.OutlookFacadeImpl(Globals.ThisAddIn.Application);
            // ShowDialog blocks until the window closes. Its result is not used; the account check
            // below decides the return value.
            new PlannerAddIn.UI.PlannerSettingsWindow(MyPACore.Properties.Settings.Default, outlook).ShowDialog();
            // Checked again after the dialog, because the user may close it without adding an
            // account.
            return Planning.AccountConfiguration.HasAny(MyPACore.Properties.Settings.Default);
        }

        private void quickAddTaskBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Shows the quick task window; no selection or calendar check is made first.
            ShowQuickTaskWindow();
        }

        private void ShowQuickTaskWindow()
        {
            // All mailboxes: a task can live on any of them (Location).
            var quickTask = QuickTaskWindow.GetOrCreate();
            // ShowDialog is modal, so the click does not return until the window is closed.
            quickTask.ShowDialog();
        }

        private void quickAddAppointmentBtn_Click(object sender, RibbonControlEventArgs e)
        {
            ShowQuickAppointmentWindow();
        }

        private void ShowQuickAppointmentWindow()
        {
            // Calendars exist per mailbox, so the active Explorer decides the account this
            // opens on.
            var quickAppointment = QuickAppointmentWindow.GetOrCreate(GetActiveExplorerAccountEntryId());
            quickAppointment.ShowDialog();
        }

        private void newEmailBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // The account the Explorer is showing (or the primary account).
            MyPA.Contacts.ContactFormWindow.ShowNewEmail(GetActiveExplorerAccountEntryId());
        }

        private void newContactBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // This uses the same account choice as the new email button.
            MyPA.Contacts.ContactFormWindow.ShowNewContact(GetActiveExplorerAccountEntryId());
        }

        private void plannerBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Opens the agenda with no selection or calendar check.
            AgendaWindowController.ShowAgenda();
        }

        /// <summary>
        /// Store id of the mailbox whose folder the active Explorer is showing, or null when
        /// it cannot be determined.
        /// </summary>
        internal static string GetActiveExplorerAccountEntryId()
        {
            // These are declared before the try so that the finally block can release whichever
            // COM objects were obtained before any failure.
            string storeId = null;
            Outlook.Explorer explorer = null;
            Outlook.MAPIFolder folder = null;
            Outlook.Store store = null;
            try
            {
                explorer = Globals.ThisAddIn.Application?.ActiveExplorer();
                folder = explorer?.CurrentFolder;
                store = folder?.Store;
                // Each step is null-conditional, so a missing Application, Explorer, folder or
                // store ends the chain with a null id instead of an exception.
                storeId = store?.StoreID;
            }
            catch (COMException)
            {
                // No open mailbox - account unknowable; the primary account is the fallback.
            }
            finally
            {
                // Releases in reverse order of acquisition. The store id string has already been
                // read, so it outlives the COM objects.
                if (store != null && Marshal.IsComObject(store)) Marshal.ReleaseComObject(store);
                if (folder != null && Marshal.IsComObject(folder)) Marshal.ReleaseComObject(folder);
                if (explorer != null && Marshal.IsComObject(explorer)) Marshal.ReleaseComObject(explorer);
            }
            // The result is null when a COMException was thrown or when any link in the chain was
            // missing.
            return storeId;
        }




        private void flagThisWeekSmallTaskBtn_Click(object sender, RibbonControlEventArgs e)
        {
            ExecuteForSelectedTasks("flagging the task for this week",
                item =>
                {
                    GetTaskDates(item, out _, out _, out _);
                    MyPA.Planner.Singleton.FlagItemForEndOfWeek(item, workWeek: true);
                });
        }

        private void flagToday1MinBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to the "1 min" entry of the Time Needed menu. The values passed to SetWorkToDo
            // by these handlers match the menu labels read as minutes: 60 for "1 hour" and 120 for
            // "2 hours".
            ExecuteTaskActionWithActiveTracking("setting the work duration", () =>
                MyPA.Planner.Singleton.SetWorkToDo(1));
        }
        private void flagToday5MinBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to the "5 mins" entry.
            ExecuteTaskActionWithActiveTracking("setting the work duration", () =>
                MyPA.Planner.Singleton.SetWorkToDo(5));
        }

        private void flagToday10MinBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to the "10 mins" entry.
            ExecuteTaskActionWithActiveTracking("setting the work duration", () =>
                MyPA.Planner.Singleton.SetWorkToDo(10));
        }
        private void flagToday15MinsBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to the "15 mins" entry.
            ExecuteTaskActionWithActiveTracking("setting the work duration", () =>
                MyPA.Planner.Singleton.SetWorkToDo(15));
        }
        private void flagToday30MinsBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to the "30 mins" entry.
            ExecuteTaskActionWithActiveTracking("setting the work duration", () =>
                MyPA.Planner.Singleton.SetWorkToDo(30));
        }

        private void flagToday45MinsBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to the "45 mins" entry.
            ExecuteTaskActionWithActiveTracking("setting the work duration", () =>
                MyPA.Planner.Singleton.SetWorkToDo(45));
        }
        private void flagToday1HourBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to the "1 hour" entry, which passes 60.
            ExecuteTaskActionWithActiveTracking("setting the work duration", () =>
                MyPA.Planner.Singleton.SetWorkToDo(60));
        }
        private void flagToday2HourBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to the "2 hours" entry, which passes 120.
            ExecuteTaskActionWithActiveTracking("setting the work duration", () =>
                MyPA.Planner.Singleton.SetWorkToDo(120));
        }

        private void clearDayBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Clear Day needs an empty selection, so having an appointment selected stops the
            // action here with the empty time slot message.
            if (!EnsureCalendarContext("clearing the selected day", requireEmptySelection: true))
                return;

            // ClearDay receives no arguments, and it runs with replanning suspended for the
            // duration of the call.
            RunPlannerAction(() => MyPA.Planner.Singleton.ClearDay());
        }

        private void flagToday3HourBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // The "2 mins" menu entry is wired to this handler.
            ExecuteTaskActionWithActiveTracking("setting the work duration", () =>
                MyPA.Planner.Singleton.SetWorkToDo(2));
        }

        private void flagToday4HourBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // The "20 mins" menu entry is wired to this handler.
            ExecuteTaskActionWithActiveTracking("setting the work duration", () =>
                MyPA.Planner.Singleton.SetWorkToDo(20));
        }

        private void interrupt15MinBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Switches the running timer to the given task (logging the current one) and
            // plans the day; starts a fresh timer when nothing is running.
            ExecuteTaskActionWithActiveTracking("switching tasks", () =>
                MyPA.Planner.Singleton.SwitchTask(15));
        }

        private void interrupt30MinBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Switches the running timer to the given task (logging the current one) and
            // plans the day; starts a fresh timer when nothing is running.
            ExecuteTaskActionWithActiveTracking("switching tasks", () =>
                MyPA.Planner.Singleton.SwitchTask(30));
        }

        private void interrupt1HrBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Switches the running timer to the given task (logging the current one) and
            // plans the day; starts a fresh timer when nothing is running.
            ExecuteTaskActionWithActiveTracking("switching tasks", () =>
                MyPA.Planner.Singleton.SwitchTask(60));
        }

        private void flagTodayBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Unlike the duration handlers, this hands the selected item itself to the Planner
            // call.
            ExecuteForSelectedTasks("flagging the task for today",
                item =>
                {
                    GetTaskDates(item, out _, out _, out _);
                    MyPA.Planner.Singleton.FlagItemForToday(item);
                });
        }

        private void flagNextDayBtn_Click(object sender, RibbonControlEventArgs e)
        {
            ExecuteForSelectedTasks("flagging the task for tomorrow",
                item =>
                {
                    GetTaskDates(item, out _, out _, out _);
                    // The only difference from the "Today and Tomorrow" handler is
                    // changeStartDate, which is true here and false there.
                    MyPA.Planner.Singleton.FlagItemForTomorrow(item, changeStartDate: true);
                });
        }

        /// <summary>
        /// Wired to the "This Week" entry (flagThisWorkWeekBtn). The control named flagThisWeekBtn
        /// uses flagThisWeekBtn_Click_1 instead.
        /// </summary>
        private void flagThisWeekBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // This label follows Outlook's own nomenclature
            // (Today/Tomorrow/This Week/Next Week/This Month/Next Month).
            ExecuteForSelectedTasks("flagging the task for the end of the work week",
                item =>
                {
                    GetTaskDates(item, out _, out _, out _);
                    MyPA.Planner.Singleton.FlagItemForEndOfWeek(item, workWeek: true);
                });
        }

        /// <summary>
        /// Wired to the "Next Week" entry (flagNextWorkWeekBtn). Its only difference from the "Next
        /// Week and Weekend" handler is workWeek, which is true here.
        /// </summary>
        private void flagNextWeekBtn_Click(object sender, RibbonControlEventArgs e)
        {
            ExecuteForSelectedTasks("flagging the task for next week",
                item =>
                {
                    GetTaskDates(item, out _, out _, out _);
                    // FlagTasksForNextWeek receives no item; only its two flags vary between the
                    // next-week handlers.
                    MyPA.Planner.Singleton.FlagTasksForNextWeek(changeStartDate: true, workWeek: true);
                });
        }

        private void completeBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Bound to the main part of the Complete split button; the button's dropdown holds the
            // other status entries.
            ExecuteStatusChange("completing the task", OlTaskStatus.olTaskComplete);
        }

        private void flagByNextDayBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to the "Today and Tomorrow" entry. It keeps the start date where the Tomorrow
            // entry changes it.
            ExecuteForSelectedTasks("setting the due date to tomorrow",
                item =>
                {
                    GetTaskDates(item, out _, out _, out _);
                    MyPA.Planner.Singleton.FlagItemForTomorrow(item, changeStartDate: false);
                });
        }

        private void flagByEndOfNextWeekBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to "To the End of Next Week". It shares FlagTasksForNextWeek with the
            // next-week entries but passes changeStartDate false.
            ExecuteForSelectedTasks("setting the due date to the end of next work week",
                item =>
                {
                    GetTaskDates(item, out _, out _, out _);
                    MyPA.Planner.Singleton.FlagTasksForNextWeek(changeStartDate: false, workWeek: true);
                });
        }

        private void flagInAFortnightBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Start 14 days out and end 21 days out. For example, clicked on the 1st, the task
            // runs from the 15th to the 22nd.
            DateTime startDate = DateTime.Today.AddDays(14);
            DateTime endDate = DateTime.Today.AddDays(21);
            ExecuteForSelectedTasks("flagging the task for a custom date",
                item =>
                {
                    GetTaskDates(item, out _, out _, out _);
                    MyPA.Planner.Singleton.FlagItemForDate(item, startDate, endDate);
                });
        }

        /// <summary>
        /// Wired to "This Week and Weekend". Its only difference from the "This Week" handler is
        /// workWeek, which is false here.
        /// </summary>
        private void flagThisWeekBtn_Click_1(object sender, RibbonControlEventArgs e)
        {
            ExecuteForSelectedTasks("flagging the task for this week",
                item =>
                {
                    GetTaskDates(item, out _, out _, out _);
                    MyPA.Planner.Singleton.FlagItemForEndOfWeek(item, workWeek: false);
                });
        }

        /// <summary>
        /// Wired to the "This Weekend" entry.
        /// </summary>
        private void flagThisWeekendBtn_Click(object sender, RibbonControlEventArgs e)
        {
            ExecuteForSelectedTasks("flagging the task for this weekend",
                item =>
                {
                    GetTaskDates(item, out _, out _, out _);
                    MyPA.Planner.Singleton.FlagItemForWeekend(item);
                });
        }

        /// <summary>
        /// Wired to "Next Week and Weekend". It passes workWeek false, where the "Next Week"
        /// handler passes true.
        /// </summary>
        private void flagNextWeekBtn_Click_1(object sender, RibbonControlEventArgs e)
        {
            ExecuteForSelectedTasks("flagging the task for next week",
                item =>
                {
                    GetTaskDates(item, out _, out _, out _);
                    MyPA.Planner.Singleton.FlagTasksForNextWeek(changeStartDate: true, workWeek: false);
                });
        }

        /// <summary>
        /// Wired to the "This Month" entry.
        /// </summary>
        private void flagThisMonthBtn_Click(object sender, RibbonControlEventArgs e)
        {
            ExecuteForSelectedTasks("flagging the task for this month",
                item =>
                {
                    GetTaskDates(item, out _, out _, out _);
                    MyPA.Planner.Singleton.FlagItemForThisMonth(item);
                });
        }

        /// <summary>
        /// Wired to the "Next Month" entry.
        /// </summary>
        private void flagNextMonthBtn_Click(object sender, RibbonControlEventArgs e)
        {
            ExecuteForSelectedTasks("flagging the task for next month",
                item =>
                {
                    GetTaskDates(item, out _, out _, out _);
                    MyPA.Planner.Singleton.FlagItemForNextMonth(item);
                });
        }

        private void flagForDateBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to "Pick a Date...". It is the only Target Date entry that lets the user
            // choose the dates.
            ExecuteForSelectedTasks("setting custom schedule dates",
                item =>
                {
                    // The current values are read so that the dialog opens on the item's existing
                    // dates and reminder; any of the three may be null.
                    GetTaskDates(item, out DateTime? currentStart, out DateTime? currentDue, out TimeSpan? currentReminder);

                    // Pull the current subject so the dialog can show what it's dating.
                    string subject = null;
                    // A missing or unreadable subject leaves the dialog without a title rather
                    // than stopping the action.
                    try { subject = (string)((dynamic)item).Subject; }
                    catch { }

                    // Nothing is written unless the user confirms the dialog.
                    if (TargetDateWindow.Ask(GetEntryId(item), subject, currentStart, currentDue, currentReminder, out DateTime startDate, out DateTime endDate, out TimeSpan? reminderTime))
                    {
                        // Both dates come from the confirmed dialog, and the reminder time, which
                        // may be null, is passed on exactly as the dialog returned it.
                        MyPA.Planner.Singleton.FlagItemForDate(item, startDate, endDate, reminderTime);
                    }
                });
        }

        private void blockOffTimeCommuteBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // The commute block needs an empty calendar slot selection, like the other block-off
            // actions.
            if (!EnsureCalendarContext("blocking off commute time", requireEmptySelection: true))
                return;

            RunPlannerAction(() => MyPA.Planner.Singleton.BlockOffTimeForCommuting());
        }

        private void blockOffTimeWorkElsewhereBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // An extra work session likewise needs an empty slot selection.
            if (!EnsureCalendarContext("blocking off an extra work session", requireEmptySelection: true))
                return;

            // The argument is passed to the Planner unchanged.
            RunPlannerAction(() => MyPA.Planner.Singleton.BlockOffTimeForWorkingElsewhere(1));
        }


        /// <summary>
        /// The ribbon's Timer group starts the work timer on the selected task or email,
        /// as the day-plan play button does.
        /// </summary>
        private void startTimerBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // This uses the same selection rule as the task actions, but the timer start does not
            // go through ExecuteForSelectedTasks, so no filing capture or registration happens.
            if (!EnsureTaskOrMailSelection("starting a timer", out object item))
                return;

            // StartTimerForItem is internal and static, so a caller outside the ribbon can start a
            // timer on an item it already holds.
            StartTimerForItem(item);
        }

        /// <summary>
        /// Starts the work timer on one Outlook item. Says so and does nothing when a
        /// timer is already running.
        /// </summary>
        internal static void StartTimerForItem(object item)
        {
            MyPA.Planner planner = MyPA.Planner.Singleton;
            // A missing Planner or item returns without any message to the user.
            if (planner == null || item == null)
                return;

            // Only one timer runs at a time. A second start is refused rather than replacing the
            // running one.
            if (WorkTimerController.IsTimerRunning)
            {
                MessageBox.Show(
                    "You are already tracking work. Stop the current timer before starting another one.",
                    "MyPA",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Need an id to attribute the timer's time to.
            string entryId = GetEntryId(item);
            // An item that has not been saved has no EntryID, so the timer's time could not be
            // attributed to it.
            if (string.IsNullOrEmpty(entryId))
            {
                MessageBox.Show(
                    "Save the item before starting a timer on it.",
                    "MyPA",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // This stays null if the lookup throws; the error is logged, and the null check below
            // then tells the user.
            OutlookTask task = null;
            try
            {
                // The Planner's store cache is tried first. The item is loaded by id only when the
                // cache has no entry.
                task = planner.Store?.GetTask(entryId)
                    ?? planner.LoadTaskById(entryId);
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not read the selected item to start a timer on it.", ex);
            }

            if (task == null)
            {
                MessageBox.Show(
                    "MyPA could not read the selected item as a task.",
                    "MyPA",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // A task with no positive estimate is worked as a 60-minute session. For example, 0 or
            // -5 estimated minutes gives 60.
            int workMinutes = task.EstimatedMinutes > 0 ? task.EstimatedMinutes : 60;

            // Suspend the plan's own replan queue for the sequence so the start-work
            // edits can't interleave with a plan generation.
            (TimeSpan, string, object) session;
            // session is assigned only inside the try, and the catch always returns, so session is
            // definitely assigned when TryStartTimer is reached.
            try
            {
                // Only StartWork runs under the suspension. The timer is started after replanning
                // resumes.
                using (ReplanCoordinator.SuspendReplanning(true))
                {
                    // The tuple returned by StartWork is passed to the timer unchanged.
                    session = planner.StartWork(task, workMinutes);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not start work on the selected item.", ex);
                // The exception's message is shown to the user as well as being logged.
                MessageBox.Show($"Unable to start the timer: {ex.Message}", "MyPA", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // By this point the Planner's StartWork has already run for the task.
            if (!WorkTimerController.TryStartTimer(session))
            {
                // Lost the race to another timer.
                MessageBox.Show(
                    "You are already tracking work. Stop the current timer before starting another one.",
                    "MyPA",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
        }

        private void blockOffTimeTentativeMeeting_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to the "Add Meeting Option" button (button3). Like the block-off actions, it
            // needs an empty calendar slot selection.
            if (!EnsureCalendarContext("adding a meeting option", requireEmptySelection: true))
                return;

            // The wait cursor covers loading tentative meetings and building the window, and is
            // reset before the dialog opens.
            Cursor.Current = Cursors.WaitCursor;

            // The existing tentative meetings are handed to the window along with the remembered
            // details.
            IEnumerable<AppointmentItem> tentativeMeetings = MyPA.Planner.Singleton.LoadTentativeMeetings();
            // The window opens prefilled from the static fields and the saved list of recent
            // locations, so the last confirmed details appear again.
            TentativeMeetingWindow meetingWindow = new TentativeMeetingWindow(_MeetingName, _MeetingLocation, _MeetingCommuteTime, _MeetingIsPrivate, tentativeMeetings, MyPACore.Properties.Settings.Default.RecentlyUsedMeetingLocations);

            Cursor.Current = Cursors.Default;

            // Only a confirmed dialog updates the remembered meeting details and creates the
            // block.
            if (meetingWindow.ShowDialog() == true)
            {
                // All four static fields are overwritten from the confirmed window before the
                // block is created, so the Planner call and the next click both see these values.
                _MeetingName = meetingWindow.MeetingName;
                _MeetingLocation = meetingWindow.MeetingLocation;
                _MeetingCommuteTime = meetingWindow.CommuteTime;
                _MeetingIsPrivate = meetingWindow.MarkAsPrivate;

                Cursor.Current = Cursors.WaitCursor;

                // The lambda reads the static fields, which at this point hold the values just
                // confirmed.
                RunPlannerAction(() => MyPA.Planner.Singleton.BlockOffTimeForTentativeMeeting(_MeetingName, _MeetingLocation, _MeetingCommuteTime, _MeetingIsPrivate));

                // Remember the location for next time. The setting is a plain dedup-free
                // list, so only append genuinely new ones.
                if (!MyPACore.Properties.Settings.Default.RecentlyUsedMeetingLocations.Contains(_MeetingLocation))
                {
                    // Example: confirming the same location on two clicks appends it once; the
                    // second click finds it in the list and skips both the append and the save.
                    MyPACore.Properties.Settings.Default.RecentlyUsedMeetingLocations.Add(_MeetingLocation);
                    // Save runs only when the list has changed, so confirming a known location
                    // does not write settings.
                    MyPACore.Properties.Settings.Default.Save();
                }

                Cursor.Current = Cursors.Default;
            }
        }

        private void helpBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Opens the help window; no selection or calendar check is made.
            HelpWindowController.Show();
        }

        private void settingsBtn_Click(object sender, RibbonControlEventArgs e)
        {
            var outlook = new PlannerAddIn.UI.OutlookFacadeImpl(Globals.ThisAddIn.Application);
            // The dialog is modal, so the setup state is refreshed only after it closes.
            new PlannerAddIn.UI.PlannerSettingsWindow(MyPACore.Properties.Settings.Default, outlook).ShowDialog();

            // Saving may have added or removed the first account.
            ShowSetupState(AccountConfigurationHelper.GetReadiness());
        }

        /// <summary>
        /// Makes "Settings" admit when it is waiting for setup to be finished: while MyPA
        /// cannot plan, the button is the way to fix that, and the screen tip carries the
        /// readiness sentence.
        /// </summary>
        internal void ShowSetupState(Planning.PlanningReadiness readiness)
        {
            // Any failure while updating the button is logged and swallowed, so a readiness
            // refresh cannot break its caller.
            try
            {
                // The control may not exist yet when this is called early, so the update is
                // skipped.
                if (settingsBtn == null)
                    return;

                // A null readiness is treated as ready, and the normal Settings label is shown.
                bool needsSetup = readiness != null && !readiness.CanPlan;
                // Example: a readiness whose CanPlan is false gives the label "Finish Setup"; a
                // ready or null readiness gives "Settings".
                settingsBtn.Label = needsSetup ? "Finish Setup" : "Settings";
                settingsBtn.ScreenTip = needsSetup ? $"MyPA is not planning yet" : "Settings";
                // readiness is non-null whenever needsSetup is true, so Headline and Detail are
                // read only then, joined by one space.
                settingsBtn.SuperTip = needsSetup
                    ? $"{readiness.Headline} {readiness.Detail}"
                    : "Configure accounts, working hours and how MyPA plans your tasks.";
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not update the ribbon's setup state.", ex);
            }
        }

        private void pickMeetingOptionBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Picking and clearing meeting options both need exactly one selected appointment,
            // unlike the block-off actions.
            if (!EnsureCalendarContext("selecting a meeting option", requireAppointmentSelection: true))
                return;

            // PickMeetingOption receives no arguments; the selection is only validated here.
            RunPlannerAction(() => MyPA.Planner.Singleton.PickMeetingOption());
        }

        private void clearAllMeetingOptions_Click(object sender, RibbonControlEventArgs e)
        {
            if (!EnsureCalendarContext("clearing meeting options", requireAppointmentSelection: true))
                return;

            // ClearAllMeetingOptions also receives no arguments and runs with replanning
            // suspended.
            RunPlannerAction(() => MyPA.Planner.Singleton.ClearAllMeetingOptions());
        }

        private void blockOffTimeLunchBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // The lunch block needs an empty calendar slot selection.
            if (!EnsureCalendarContext("blocking off lunch", requireEmptySelection: true))
                return;

            RunPlannerAction(() => MyPA.Planner.Singleton.BlockOffTimeForLunch());
        }

        private void blockOffTimeMeeting_Click(object sender, RibbonControlEventArgs e)
        {
         
        }

        private void blockOffTimeOOOBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // The out-of-office block needs an empty calendar slot selection.
            if (!EnsureCalendarContext("blocking off out of office time", requireEmptySelection: true))
                return;

            RunPlannerAction(() => MyPA.Planner.Singleton.BlockOffTimeForOOO());
        }

        private void flagTodayCustomWorkBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to the "Custom..." entry of Time Needed.
            ExecuteForSelectedTasks("setting a custom work duration",
                item =>
                {
                    GetTaskDates(item, out _, out _, out _);

                    // currentDuration is assigned on both the try and the catch paths.
                    TimeSpan currentDuration;
                    // If the current duration cannot be read, the dialog opens at zero instead of
                    // failing the action.
                    try { currentDuration = MyPA.Planner.Singleton.GetTaskDuration(item); }
                    catch { currentDuration = TimeSpan.Zero; }

                    // If reading EntryID throws, Subject is never read and both stay null. If only
                    // Subject throws, the id that was already read is kept.
                    string entryId = null;
                    string subject = null;
                    try
                    {
                        entryId = (string)((dynamic)item).EntryID;
                        subject = (string)((dynamic)item).Subject;
                    }
                    catch { }

                    // TotalMinutes is truncated, so 90.75 minutes shows as 90. A null answer means
                    // the user cancelled, and nothing changes.
                    int? minutes = TimeLeftWindow.Ask(entryId, subject, (int)currentDuration.TotalMinutes);
                    // After a cancel, the lambda ends, but ExecuteForSelectedTasks still registers
                    // the item and queues the sweep and replan.
                    if (minutes == null)
                        return;

                    // SetWorkToDo runs before any status change. A completion here calls
                    // UpdateTaskStatus directly and does not pass through the timer and completion
                    // window checks of ExecuteStatusChange.
                    MyPA.Planner.Singleton.SetWorkToDo(minutes.Value);

                    // Zero time left means the task is finished.
                    if (minutes.Value == 0)
                        MyPA.Planner.Singleton.UpdateTaskStatus(OlTaskStatus.olTaskComplete, false);
                });
        }

        private void markNotStartedBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Not Started calls the status update directly and does not pass through the timer,
            // completion window and work-log checks that ExecuteStatusChange applies.
            ExecuteTaskActionWithActiveTracking("marking the task as not started",
                () => MyPA.Planner.Singleton.UpdateTaskStatus(OlTaskStatus.olTaskNotStarted, false));
        }

        private void markInProgressBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // In Progress goes through ExecuteStatusChange, so it may show the work-log prompt
            // first.
            ExecuteStatusChange("marking the task as in progress", OlTaskStatus.olTaskInProgress);
        }

        private void markWaitingBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Waiting also goes through ExecuteStatusChange.
            ExecuteStatusChange("marking the task as waiting", OlTaskStatus.olTaskWaiting);
        }

        private void lowIntensityBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to the "Low" entry of the Intensity menu; the three intensity handlers pass 0,
            // 1 and 2 for Low, Medium and High.
            ExecuteTaskActionWithActiveTracking("setting the task intensity",
                () => MyPA.Planner.Singleton.SetIntensity(0));
        }

        private void mediumIntensityBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to the "Medium" Intensity entry.
            ExecuteTaskActionWithActiveTracking("setting the task intensity",
                () => MyPA.Planner.Singleton.SetIntensity(1));
        }

        private void highIntensityBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to the "High" Intensity entry.
            ExecuteTaskActionWithActiveTracking("setting the task intensity",
                () => MyPA.Planner.Singleton.SetIntensity(2));
        }

        private void btnSetLocHome_Click(object sender, RibbonControlEventArgs e)
        {
            // Work location needs only a calendar folder; any selection, including an appointment,
            // is accepted.
            if (!EnsureCalendarContext("setting your work location"))
                return;

            // The enum value is passed to the Planner unchanged. The other three location handlers
            // differ only in that value.
            RunPlannerAction(() =>
                MyPA.Planner.Singleton.SetWorkLocation(WorkLocation.Home));
        }

        private void btnSetLocOffice_Click(object sender, RibbonControlEventArgs e)
        {
            if (!EnsureCalendarContext("setting your work location"))
                return;

            RunPlannerAction(() =>
                MyPA.Planner.Singleton.SetWorkLocation(WorkLocation.Office));
        }

        private void btnSetLocTravelling_Click(object sender, RibbonControlEventArgs e)
        {
            if (!EnsureCalendarContext("setting your work location"))
                return;

            RunPlannerAction(() =>
                MyPA.Planner.Singleton.SetWorkLocation(WorkLocation.Travelling));
        }

        private void btnSetLocNotWorking_Click(object sender, RibbonControlEventArgs e)
        {
            if (!EnsureCalendarContext("setting your work location"))
                return;

            RunPlannerAction(() =>
                MyPA.Planner.Singleton.SetWorkLocation(WorkLocation.NotWorking));
        }

        private void makeLowPriorityBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to the "Low" entry of the Importance menu; the three importance handlers pass
            // 0, 1 and 2 for Low, Medium and High.
            ExecuteTaskActionWithActiveTracking("changing the task importance",
                () => MyPA.Planner.Singleton.SetPriority(0));
        }

        private void makeNormalPriorityBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // Wired to the "Medium" Importance entry.
            ExecuteTaskActionWithActiveTracking("changing the task importance",
                () => MyPA.Planner.Singleton.SetPriority(1));
        }

        private void makeHighPriorityBtn_Click_1(object sender, RibbonControlEventArgs e)
        {
            // Wired to the "High" Importance entry.
            ExecuteTaskActionWithActiveTracking("changing the task importance",
                () => MyPA.Planner.Singleton.SetPriority(2));
        }

        /// <summary>
        /// Wired to the "Next Working Day" entry of the Defer menu (deferNextDayBtn).
        /// </summary>
        private void button1_Click(object sender, RibbonControlEventArgs e)
        {
            ExecuteForSelectedTasks("deferring the task",
                item =>
                {
                    GetTaskDates(item, out _, out _, out _);
                    // DeferTomorrow receives no item.
                    MyPA.Planner.Singleton.DeferTomorrow();
                });
        }

        /// <summary>
        /// Wired to the "Next Working Week" entry of the Defer menu.
        /// </summary>
        private void deferNextWeekBtn_Click(object sender, RibbonControlEventArgs e)
        {
            ExecuteForSelectedTasks("deferring the task",
                item =>
                {
                    GetTaskDates(item, out _, out _, out _);
                    MyPA.Planner.Singleton.DeferNextWeek();
                });
        }

        private void addToTaskBtn_Click(object sender, RibbonControlEventArgs e)
        {
            // The selected email(s): an open mail window or the Explorer's selection.
            object activeWindow = Globals.ThisAddIn.Application.ActiveWindow();
            // Unlike the selection helper above, this collects every selected mail, not just the
            // first one. Tasks and other items in the selection are dropped.
            List<MailItem> mails = new List<MailItem>();
            if (activeWindow is Inspector inspector)
            {
                // An open mail window adds its one mail, and any other open item window adds
                // nothing.
                if (inspector.CurrentItem is MailItem current)
                    mails.Add(current);
            }
            else if (activeWindow is Outlook.Explorer explorer)
            {
                Selection selection = explorer?.Selection;
                // Example: selecting two mails and a task in the Explorer gives a list of two
                // mails.
                if (selection != null && selection.Count > 0)
                    foreach (object selected in selection)
                        if (selected is MailItem mail)
                            mails.Add(mail);
            }

            MyPA.Planner planner = MyPA.Planner.Singleton;
            // A missing Planner gets the same prompt as an empty mail selection.
            if (mails.Count == 0 || planner == null)
            {
                MessageBox.Show("Select the email to link to a task.", "MyPA",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The list holds at least one mail here, which LinkMailsToTask relies on when it reads
            // mails[0].
            LinkMailsToTask(planner, mails);
        }

        /// <summary>
        /// The linking dialog's flow. Shows every open task and upcoming appointment the
        /// mailbox holds, ranked for the mails. Linking the same mail again is a no-op;
        /// linking different mails to the same task accumulates.
        /// </summary>
        internal static void LinkMailsToTask(MyPA.Planner planner, IReadOnlyList<MailItem> mails)
        {
            // The mailbox of the first mail decides which tasks and appointments rank as local for
            // the whole selection.
            string storeId = StoreIdOf(mails[0]);
            // With no store the snapshot is null, and both rankings then work on empty lists
            // instead of failing.
            var snapshot = planner.Store?.Snapshot();
            IReadOnlyList<OutlookTask> tasks = snapshot?.Tasks ?? Array.Empty<OutlookTask>();
            // Mails whose EntryID cannot be read are left out. Such mails can never be excluded as
            // already linked, and they are never matched to a task they own.
            var linkedIds = mails.Select(SafeEntryId)
                                 .Where(id => !string.IsNullOrEmpty(id))
                                 .ToList();

            // The wait cursor covers only the describe and ranking steps, and the finally block
            // resets it even if they throw.
            Cursor.Current = Cursors.WaitCursor;
            IReadOnlyList<MyPA.Tasks.TaskLinkCandidate> ranked;
            IReadOnlyList<MyPA.Tasks.AppointmentLinkCandidate> rankedMeetings;
            TaskLinkContext context;
            string prompt;
            LinkToTaskWindow picker;
            try
            {
                // Both rankings share one "now", so tasks and appointments are judged against the
                // same instant.
                DateTime now = DateTime.Now;
                // The context is built from all selected mails and is shared by both rankings and
                // by the dialog's meeting flag below.
                context = planner.DescribeForLinking(mails);
                // The task ranking also receives the readable mail ids, which the appointment
                // ranking does not.
                ranked = MyPA.Tasks.TaskLinkRanking.Rank(tasks, context, storeId, linkedIds, now);
                rankedMeetings = MyPA.Tasks.AppointmentLinkRanking.Rank(snapshot?.Appointments ?? Array.Empty<OutlookAppointment>(), context, storeId, now);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }

            // When nothing can be linked, the dialog is not opened at all.
            if (ranked.Count == 0 && rankedMeetings.Count == 0)
            {
                // The message is shown and nothing is linked.
                MessageBox.Show("There are no open tasks or upcoming appointments in this mailbox to link to.", "MyPA",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The tasks the selected mails themselves own.
            var byId = tasks.Where(t => t?.Id != null).GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Only selected mails that are themselves email tasks are kept. Their time estimates
            // decide whether the dialog offers to add time.
            List<OutlookTask> emailTasks = linkedIds.Where(byId.ContainsKey).Select(id => byId[id])
                                                    .Where(Planner.IsEmailTask).ToList();

            // Example: three selected mails give "Which task or appointment are these 3 emails
            // about?".
            prompt = mails.Count == 1
                ? "Which task or appointment is this email about?"
                : $"Which task or appointment are these {mails.Count} emails about?";

            // The fourth argument is true when any of the mails' own tasks has a positive
            // estimate. The fifth is true when the context is about a meeting or already names
            // linked appointments.
            picker = new LinkToTaskWindow(ranked, rankedMeetings, prompt,
                                          emailTasks.Any(t => t.EstimatedMinutes > 0),
                                          context.AboutMeeting || context.LinkedAppointmentKeys.Count > 0);
            // A cancelled dialog, or one closed without a choice, links nothing.
            if (!picker.ShowDialog().GetValueOrDefault() || picker.Choice == null)
                return;
            // Appointment and task choices take separate branches, and each one runs inside
            // RunPlannerAction, so replanning is suspended for the whole link.
            if (picker.Choice.IsAppointment)
            {
                // Only the appointment is read from the choice; its StoreKey and Title are used
                // below.
                OutlookAppointment appointment = picker.Choice.Appointment.Appointment;
                RunPlannerAction(() =>
                {
                    // Mails that own a task are linked through that task; only the plain
                    // mails are filed one by one.
                    planner.LinkEmailTasksToAppointment(emailTasks, appointment);
                    IReadOnlyList<Planning.MailFiling> filings;
                    // done holds the ids of mails that own a task, and the loop below skips those
                    // because LinkEmailTasksToAppointment has already handled them. A mail whose
                    // id cannot be read maps to the empty string, which is never in done, so that
                    // mail is filed individually.
                    var done = new HashSet<string>(emailTasks.Select(t => t.Id), StringComparer.OrdinalIgnoreCase);
                    // Counts mails for which LinkMailToAppointment returned false; the loop
                    // carries on past each one.
                    int failed = 0;
                    // Filing moves made while linking are captured so the notice can report where
                    // each mail went.
                    using (Planning.MailFilingLog.Capture(out filings))
                    {
                        // Each mail that does not own a task is linked to the appointment's store
                        // key, and the filing moves it causes fall inside the capture.
                        foreach (MailItem mail in mails)
                            if (!done.Contains(SafeEntryId(mail) ?? string.Empty) && !planner.LinkMailToAppointment(mail, appointment.StoreKey, true))
                                failed++;
                    }
                    // Failures get one summary warning rather than one message per mail.
                    if (failed > 0)
                        MessageBox.Show($"{failed} email(s) could not be linked. The log says why.", "MyPA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Counts every mail not reported as failed, including those linked through
                    // their own task. For example, 3 mails with 1 failure give a notice for 2.
                    int linked = mails.Count - failed;
                    if (linked > 0)
                        FilingNotices.AfterLinkToAppointment(filings, appointment.Title, linked);
                });
                // Returns so that the task branch below does not also run.
                return;
            }

            // The chosen candidate and the add-time answer are read from the dialog before the
            // Planner work starts.
            MyPA.Tasks.TaskLinkCandidate chosen = picker.Choice.Task;
            // addTime is passed to LinkEmailTasks, so it affects only mails that own a task.
            bool addTime = picker.Choice.AddTime;
            RunPlannerAction(() =>
            {
                // target starts as the chosen candidate's task and is replaced by its promoted
                // form when promotion runs.
                OutlookTask target = chosen.Task;
                // A flagged email chosen as the target must first become a real task. If that
                // fails, nothing is linked and the user is told.
                if (chosen.NeedsPromotion)
                {
                    // After promotion, target is the promoted task, whose key and title are used
                    // for filing and for the notice.
                    target = planner.PromoteEmailTask(target);
                    if (target == null)
                    {
                        MessageBox.Show("That flagged email could not be made into a task.", "MyPA",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
                // Without a key on the target there is nothing to file under, so the method stops
                // quietly before any email task is moved.
                string targetKey = planner.EnsureTaskKey(target);
                if (string.IsNullOrEmpty(targetKey))
                    return;

                // Migrate any tasks the mails still own before they become plain filings.
                planner.LinkEmailTasks(emailTasks, target, addTime);
                IReadOnlyList<Planning.MailFiling> filings;
                // Same rule as in the appointment branch: mails that own a task are skipped here
                // because LinkEmailTasks has already moved them.
                var done = new HashSet<string>(emailTasks.Select(t => t.Id), StringComparer.OrdinalIgnoreCase);
                int failed = 0;
                using (Planning.MailFilingLog.Capture(out filings))
                {
                    // Each plain mail is filed under the target's key; a false return counts as a
                    // failure and the loop goes on.
                    foreach (MailItem mail in mails)
                        if (!done.Contains(SafeEntryId(mail) ?? string.Empty) && !planner.LinkMailToTask(mail, targetKey, true))
                            failed++;
                }
                if (failed > 0)
                    MessageBox.Show($"{failed} email(s) could not be linked. The log says why.", "MyPA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // As above, mails linked through their own task count as having stayed. Only
                // reported failures are subtracted.
                int stayed = mails.Count - failed;
                // The notice names the target by its title, which after promotion is the promoted
                // task's title.
                if (stayed > 0)
                    FilingNotices.AfterLinkToTask(filings, target.Title, stayed);
            });
        }

        /// <summary>
        /// Used for both the ranking ids and the done checks, so an unreadable mail is handled the
        /// same way in both places.
        /// </summary>
        private static string SafeEntryId(MailItem mail)
        {
            // An unreadable EntryID gives null, so one bad mail does not stop the rest.
            try { return mail?.EntryID; } catch { return null; }
        }

        /// <summary>The store id of the mail's folder, or null when it cannot be read.</summary>
        private static string StoreIdOf(MailItem mail)
        {
            // These are declared outside the try so that the finally block can release them.
            Outlook.MAPIFolder folder = null;
            Outlook.Store store = null;
            try
            {
                // Parent is cast with as, so a parent that is not a folder gives null and the
                // method returns null.
                folder = mail?.Parent as Outlook.MAPIFolder;
                store = folder?.Store;
                return store?.StoreID;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Runs even after the return above has read StoreID, so the folder and store are
                // released on every path. This includes the case where Parent is not a folder,
                // when both are null and nothing is released.
                if (store != null) Marshal.ReleaseComObject(store);
                if (folder != null) Marshal.ReleaseComObject(folder);
            }
        }


        #region Ribbon controls

        /// <summary>
        /// These are static, so the last meeting details confirmed are offered again on the next
        /// click for as long as the add-in runs.
        /// </summary>
        private static string _MeetingName = "Meeting";
        /// <summary>
        /// The location offered before any meeting has been confirmed in this session.
        /// </summary>
        private static string _MeetingLocation = "Microsoft Teams Meeting";
        /// <summary>
        /// The commute time starts at 0 and is passed to the window and the Planner unchanged.
        /// </summary>
        private static int _MeetingCommuteTime = 0;
        /// <summary>
        /// Meetings start out not marked private until a confirmed dialog says otherwise.
        /// </summary>
        private static bool _MeetingIsPrivate = false;
        #endregion


        #region Add-in Code

        /// <summary>
        /// The ribbon is built from the add-in's ribbon factory before the designer adds its
        /// controls.
        /// </summary>
        public PARibbon()
            : base(Globals.Factory.GetRibbonFactory())
        {
            // InitializeComponent creates every control through this.Factory, which is why the
            // base constructor has to receive the ribbon factory first.
            InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only managed disposal releases the designer's components. The base class is always
            // disposed.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The base call sits outside the if, so it runs whether disposing is true or false.
            base.Dispose(disposing);
        }

        #region Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PARibbon));
            this.myPATab = this.Factory.CreateRibbonTab();
            this.myPAGroup = this.Factory.CreateRibbonGroup();
            this.timerGroup = this.Factory.CreateRibbonGroup();
            this.group1 = this.Factory.CreateRibbonGroup();
            this.group2 = this.Factory.CreateRibbonGroup();
            this.group3 = this.Factory.CreateRibbonGroup();
            this.plannerBtn = this.Factory.CreateRibbonButton();
            this.quickAddTaskBtn = this.Factory.CreateRibbonSplitButton();
            this.newTaskItemBtn = this.Factory.CreateRibbonButton();
            this.quickAddAppointmentBtn = this.Factory.CreateRibbonButton();
            this.newEmailBtn = this.Factory.CreateRibbonButton();
            this.newContactBtn = this.Factory.CreateRibbonButton();
            this.workToDoBtn = this.Factory.CreateRibbonMenu();
            this.flagToday1MinBtn = this.Factory.CreateRibbonButton();
            this.flagToday2MinBtn = this.Factory.CreateRibbonButton();
            this.flagToday5MinBtn = this.Factory.CreateRibbonButton();
            this.flagToday10MinBtn = this.Factory.CreateRibbonButton();
            this.flagToday15MinsBtn = this.Factory.CreateRibbonButton();
            this.flagToday20MinBtn = this.Factory.CreateRibbonButton();
            this.flagToday30MinsBtn = this.Factory.CreateRibbonButton();
            this.flagToday45MinsBtn = this.Factory.CreateRibbonButton();
            this.flagToday1HourBtn = this.Factory.CreateRibbonButton();
            this.flagToday2HourBtn = this.Factory.CreateRibbonButton();
            this.flagTodayCustomWorkBtn = this.Factory.CreateRibbonButton();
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
            this.completeBtn = this.Factory.CreateRibbonSplitButton();
            this.markNotStartedBtn = this.Factory.CreateRibbonButton();
            this.markInProgressBtn = this.Factory.CreateRibbonButton();
            this.markWaitingBtn = this.Factory.CreateRibbonButton();
            this.addToTaskBtn = this.Factory.CreateRibbonButton();
            this.menu3 = this.Factory.CreateRibbonMenu();
            this.deferNextDayBtn = this.Factory.CreateRibbonButton();
            this.deferNextWeekBtn = this.Factory.CreateRibbonButton();
            this.setLocBtn = this.Factory.CreateRibbonMenu();
            this.btnSetLocHome = this.Factory.CreateRibbonButton();
            this.btnSetLocOffice = this.Factory.CreateRibbonButton();
            this.btnSetLocTravelling = this.Factory.CreateRibbonButton();
            this.btnSetLocNotWorking = this.Factory.CreateRibbonButton();
            this.button3 = this.Factory.CreateRibbonButton();
            this.pickMeetingOptionBtn = this.Factory.CreateRibbonButton();
            this.clearAllMeetingOptions = this.Factory.CreateRibbonButton();
            this.menu4 = this.Factory.CreateRibbonMenu();
            this.blockOffTimeWorkElsewhereBtn = this.Factory.CreateRibbonButton();
            this.separator1 = this.Factory.CreateRibbonSeparator();
            this.blockOffTimeCommuteBtn = this.Factory.CreateRibbonButton();
            this.blockOffTimeLunchBtn = this.Factory.CreateRibbonButton();
            this.startTimerBtn = this.Factory.CreateRibbonButton();
            this.blockOffTimeOOOBtn = this.Factory.CreateRibbonButton();
            this.clearDayBtn = this.Factory.CreateRibbonButton();
            this.settingsBtn = this.Factory.CreateRibbonButton();
            this.helpBtn = this.Factory.CreateRibbonButton();
            this.myPATab.SuspendLayout();
            this.myPAGroup.SuspendLayout();
            this.timerGroup.SuspendLayout();
            this.group1.SuspendLayout();
            this.group2.SuspendLayout();
            this.group3.SuspendLayout();
            this.SuspendLayout();
            // 
            // myPATab
            // 
            this.myPATab.Groups.Add(this.myPAGroup);
            this.myPATab.Groups.Add(this.timerGroup);
            this.myPATab.Groups.Add(this.group1);
            this.myPATab.Groups.Add(this.group2);
            this.myPATab.Groups.Add(this.group3);
            this.myPATab.Label = "MyPA";
            this.myPATab.Name = "myPATab";
            // 
            // myPAGroup
            // 
            this.myPAGroup.Items.Add(this.plannerBtn);
            this.myPAGroup.Items.Add(this.quickAddTaskBtn);
            this.myPAGroup.Label = "Planning";
            this.myPAGroup.Name = "myPAGroup";
            // 
            // timerGroup
            // 
            this.timerGroup.Items.Add(this.startTimerBtn);
            this.timerGroup.Label = "Timer";
            this.timerGroup.Name = "timerGroup";
            //               
            // group1
            // 
            this.group1.Items.Add(this.workToDoBtn);
            this.group1.Items.Add(this.menu7);
            this.group1.Items.Add(this.menu9);
            this.group1.Items.Add(this.completeBtn);
            this.group1.Items.Add(this.menu1);
            this.group1.Items.Add(this.addToTaskBtn);
            this.group1.Items.Add(this.menu3);
            this.group1.Label = "Task && Email";
            this.group1.Name = "group1";
            // 
            // group2
            // 
            this.group2.Items.Add(this.setLocBtn);
            this.group2.Items.Add(this.button3);
            this.group2.Items.Add(this.pickMeetingOptionBtn);
            this.group2.Items.Add(this.clearAllMeetingOptions);
            this.group2.Items.Add(this.menu4);
            this.group2.Items.Add(this.clearDayBtn);
            this.group2.Label = "Time Blocking && Location";
            this.group2.Name = "group2";
            // 
            // group3
            // 
            this.group3.Items.Add(this.settingsBtn);
            this.group3.Items.Add(this.helpBtn);
            this.group3.Name = "group3";
            // 
            // helpBtn
            // 
            this.helpBtn.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeRegular;
            this.helpBtn.Label = "Help";
            this.helpBtn.Name = "helpBtn";
            this.helpBtn.Image = MyPA.Properties.Resources.fluent__question_circle_24_filled;
            this.helpBtn.ShowImage = true;
            this.helpBtn.SuperTip = "How MyPA works, and what each button does.";
            this.helpBtn.Click += new RibbonControlEventHandler(this.helpBtn_Click);
            //
            // plannerBtn
            //
            this.plannerBtn.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.plannerBtn.Image = MyPA.Properties.Resources.fluent__calendar_assistant_24_filled_32;
            this.plannerBtn.Label = "Planner";
            this.plannerBtn.Name = "plannerBtn";
            this.plannerBtn.ShowImage = true;
            this.plannerBtn.SuperTip = "Open the Planner on the tab you last had it on: Day Plan, Task Board, Smart Sweep or Time Log.";
            this.plannerBtn.Click += new RibbonControlEventHandler(this.plannerBtn_Click);
            // 
            // quickAddTaskBtn
            // 
            this.quickAddTaskBtn.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.quickAddTaskBtn.Image = ((System.Drawing.Image)(resources.GetObject("quickAddTaskBtn.Image")));
            this.quickAddTaskBtn.Items.Add(this.newTaskItemBtn);
            this.quickAddTaskBtn.Items.Add(this.quickAddAppointmentBtn);
            this.quickAddTaskBtn.Items.Add(this.newEmailBtn);
            this.quickAddTaskBtn.Items.Add(this.newContactBtn);
            this.quickAddTaskBtn.Label = "New Task";
            this.quickAddTaskBtn.Name = "quickAddTaskBtn";
            this.quickAddTaskBtn.SuperTip = "Quickly add a new task by typing in its title and scheduling details. The arrow also offers a new appointment, email or contact.";
            this.quickAddTaskBtn.Click += new RibbonControlEventHandler(this.quickAddTaskBtn_Click);
            //
            // newTaskItemBtn
            //
            this.newTaskItemBtn.Image = ((System.Drawing.Image)(resources.GetObject("quickAddTaskBtn.Image")));
            this.newTaskItemBtn.Label = "New Task";
            this.newTaskItemBtn.Name = "newTaskItemBtn";
            this.newTaskItemBtn.ShowImage = true;
            this.newTaskItemBtn.SuperTip = "Quickly add a new task by typing in its title and scheduling details.";
            this.newTaskItemBtn.Click += new RibbonControlEventHandler(this.quickAddTaskBtn_Click);
            //
            // quickAddAppointmentBtn
            //
            this.quickAddAppointmentBtn.Image = MyPA.Properties.Resources.fluent__calendar_assistant_20_regular;
            this.quickAddAppointmentBtn.Label = "New Appointment";
            this.quickAddAppointmentBtn.Name = "quickAddAppointmentBtn";
            this.quickAddAppointmentBtn.ShowImage = true;
            this.quickAddAppointmentBtn.SuperTip = "Quickly add a new appointment by typing in its title, schedule and location.";
            this.quickAddAppointmentBtn.Click += new RibbonControlEventHandler(this.quickAddAppointmentBtn_Click);
            //
            // newEmailBtn
            //
            this.newEmailBtn.Label = "New Email";
            this.newEmailBtn.Name = "newEmailBtn";
            this.newEmailBtn.Image = MyPA.Properties.Resources.fluent__mail_add_24_filled;
            this.newEmailBtn.ShowImage = true;
            this.newEmailBtn.SuperTip = "Choose who it is to and whether to follow it up or file it under a task, then write it in Outlook.";
            this.newEmailBtn.Click += new RibbonControlEventHandler(this.newEmailBtn_Click);
            //
            // newContactBtn
            //
            this.newContactBtn.Label = "New Contact";
            this.newContactBtn.Name = "newContactBtn";
            this.newContactBtn.Image = MyPA.Properties.Resources.fluent__person_add_24_filled;
            this.newContactBtn.ShowImage = true;
            this.newContactBtn.SuperTip = "Quickly save a new contact: a name, an address, and optionally a company, phone and category.";
            this.newContactBtn.Click += new RibbonControlEventHandler(this.newContactBtn_Click);
            // 
            // workToDoBtn
            // 
            this.workToDoBtn.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.workToDoBtn.Image = ((System.Drawing.Image)(resources.GetObject("workToDoBtn.Image")));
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
            this.workToDoBtn.SuperTip = "Sets the time needed: how long a task or email will take to deal with";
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
            this.flagToday2MinBtn.Click += new RibbonControlEventHandler(this.flagToday3HourBtn_Click);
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
            this.flagToday15MinsBtn.Click += new RibbonControlEventHandler(this.flagToday15MinsBtn_Click);
            // 
            // flagToday20MinBtn
            // 
            this.flagToday20MinBtn.Label = "20 mins";
            this.flagToday20MinBtn.Name = "flagToday20MinBtn";
            this.flagToday20MinBtn.ShowImage = true;
            this.flagToday20MinBtn.Click += new RibbonControlEventHandler(this.flagToday4HourBtn_Click);
            // 
            // flagToday30MinsBtn
            // 
            this.flagToday30MinsBtn.Label = "30 mins";
            this.flagToday30MinsBtn.Name = "flagToday30MinsBtn";
            this.flagToday30MinsBtn.ShowImage = true;
            this.flagToday30MinsBtn.Click += new RibbonControlEventHandler(this.flagToday30MinsBtn_Click);
            // 
            // flagToday45MinsBtn
            // 
            this.flagToday45MinsBtn.Label = "45 mins";
            this.flagToday45MinsBtn.Name = "flagToday45MinsBtn";
            this.flagToday45MinsBtn.ShowImage = true;
            this.flagToday45MinsBtn.Click += new RibbonControlEventHandler(this.flagToday45MinsBtn_Click);
            // 
            // flagToday1HourBtn
            // 
            this.flagToday1HourBtn.Label = "1 hour";
            this.flagToday1HourBtn.Name = "flagToday1HourBtn";
            this.flagToday1HourBtn.ShowImage = true;
            this.flagToday1HourBtn.Click += new RibbonControlEventHandler(this.flagToday1HourBtn_Click);
            // 
            // flagToday2HourBtn
            // 
            this.flagToday2HourBtn.Label = "2 hours";
            this.flagToday2HourBtn.ShowImage = true;
            this.flagToday2HourBtn.Name = "flagToday2HourBtn";
            this.flagToday2HourBtn.Click += new RibbonControlEventHandler(this.flagToday2HourBtn_Click);
            // 
            // flagTodayCustomWorkBtn
            // 
            this.flagTodayCustomWorkBtn.Label = "&Custom...";
            this.flagTodayCustomWorkBtn.Name = "flagTodayCustomWorkBtn";
            this.flagTodayCustomWorkBtn.ShowImage = true;
            this.flagTodayCustomWorkBtn.Click += new RibbonControlEventHandler(this.flagTodayCustomWorkBtn_Click);
            // 
            // menu9
            // 
            this.menu9.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.menu9.Image = ((System.Drawing.Image)(resources.GetObject("menu9.Image")));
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
            this.menu7.Image = ((System.Drawing.Image)(resources.GetObject("menu7.Image")));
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
            this.menu1.Image = ((System.Drawing.Image)(resources.GetObject("menu1.Image")));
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
            this.flagThisWorkWeekBtn.Click += new RibbonControlEventHandler(this.flagThisWeekBtn_Click);
            // 
            // flagNextWorkWeekBtn
            // 
            this.flagNextWorkWeekBtn.Label = "Next Week";
            this.flagNextWorkWeekBtn.Name = "flagNextWorkWeekBtn";
            this.flagNextWorkWeekBtn.ShowImage = true;
            this.flagNextWorkWeekBtn.Click += new RibbonControlEventHandler(this.flagNextWeekBtn_Click);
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
            this.flagThisWeekBtn.Click += new RibbonControlEventHandler(this.flagThisWeekBtn_Click_1);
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
            this.flagNextWeekBtn.Click += new RibbonControlEventHandler(this.flagNextWeekBtn_Click_1);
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
            // completeBtn
            // 
            this.completeBtn.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.completeBtn.Image = ((System.Drawing.Image)(resources.GetObject("completeBtn.Image")));
            this.completeBtn.Items.Add(this.markNotStartedBtn);
            this.completeBtn.Items.Add(this.markInProgressBtn);
            this.completeBtn.Items.Add(this.markWaitingBtn);
            this.completeBtn.Label = "Complete";
            this.completeBtn.Name = "completeBtn";
            this.completeBtn.SuperTip = "Mark a task or email as completed. Completed emails are moved to Archive.";
            this.completeBtn.Click += new RibbonControlEventHandler(this.completeBtn_Click);
            // 
            // markNotStartedBtn
            // 
            this.markNotStartedBtn.Image = ((System.Drawing.Image)(resources.GetObject("markNotStartedBtn.Image")));
            this.markNotStartedBtn.Label = "Not Started";
            this.markNotStartedBtn.Name = "markNotStartedBtn";
            this.markNotStartedBtn.ShowImage = true;
            this.markNotStartedBtn.SuperTip = "Marks a task or email as not yet started. Tasks not started are given priority in scheduling.";
            this.markNotStartedBtn.Click += new RibbonControlEventHandler(this.markNotStartedBtn_Click);
            // 
            // markInProgressBtn
            // 
            this.markInProgressBtn.Image = ((System.Drawing.Image)(resources.GetObject("markInProgressBtn.Image")));
            this.markInProgressBtn.Label = "In Progress";
            this.markInProgressBtn.Name = "markInProgressBtn";
            this.markInProgressBtn.ShowImage = true;
            this.markInProgressBtn.SuperTip = "Marks a task or email as in progress.";
            this.markInProgressBtn.Click += new RibbonControlEventHandler(this.markInProgressBtn_Click);
            // 
            // markWaitingBtn
            // 
            this.markWaitingBtn.Image = ((System.Drawing.Image)(resources.GetObject("markWaitingBtn.Image")));
            this.markWaitingBtn.Label = "Waiting";
            this.markWaitingBtn.Name = "markWaitingBtn";
            this.markWaitingBtn.ShowImage = true;
            this.markWaitingBtn.SuperTip = "Marks a task or email as in waiting status; items marked with this status are given lower priority in scheduling.";
            this.markWaitingBtn.Click += new RibbonControlEventHandler(this.markWaitingBtn_Click);
            // 
            // addToTaskBtn
            // 
            this.addToTaskBtn.Image = MyPA.Properties.Resources.LinkToTask32Filled;
            this.addToTaskBtn.Label = "Link";
            this.addToTaskBtn.Name = "addToTaskBtn";
            this.addToTaskBtn.ShowImage = true;
            this.addToTaskBtn.SuperTip = "Files the selected email under an existing task or meeting, so it keeps all of its email together. A flagged email can be chosen too - it becomes a task.";
            this.addToTaskBtn.Click += new RibbonControlEventHandler(this.addToTaskBtn_Click);
            // 
            // menu3
            // 
            this.menu3.Image = ((System.Drawing.Image)(resources.GetObject("menu3.Image")));
            this.menu3.Items.Add(this.deferNextDayBtn);
            this.menu3.Items.Add(this.deferNextWeekBtn);
            this.menu3.Label = "Defer";
            this.menu3.Name = "menu3";
            this.menu3.ShowImage = true;
            this.menu3.SuperTip = "Changes the start date of the selected task or email, without changing its due date (unless it will become overdue).";
            // 
            // deferNextDayBtn
            // 
            this.deferNextDayBtn.Label = "Next Working Day";
            this.deferNextDayBtn.Name = "deferNextDayBtn";
            this.deferNextDayBtn.ShowImage = true;
            this.deferNextDayBtn.Click += new RibbonControlEventHandler(this.button1_Click);
            // 
            // deferNextWeekBtn
            // 
            this.deferNextWeekBtn.Label = "Next Working Week";
            this.deferNextWeekBtn.Name = "deferNextWeekBtn";
            this.deferNextWeekBtn.ShowImage = true;
            this.deferNextWeekBtn.Click += new RibbonControlEventHandler(this.deferNextWeekBtn_Click);
            // 
            // setLocBtn
            // 
            this.setLocBtn.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.setLocBtn.Image = ((System.Drawing.Image)(resources.GetObject("setLocBtn.Image")));
            this.setLocBtn.Items.Add(this.btnSetLocHome);
            this.setLocBtn.Items.Add(this.btnSetLocOffice);
            this.setLocBtn.Items.Add(this.btnSetLocTravelling);
            this.setLocBtn.Items.Add(this.btnSetLocNotWorking);
            this.setLocBtn.Label = "Work Location";
            this.setLocBtn.Name = "setLocBtn";
            this.setLocBtn.ShowImage = true;
            this.setLocBtn.SuperTip = "Sets the work location for the selected day. This is used to schedule morning commute time and for task placement.";
            // 
            // btnSetLocHome
            // 
            this.btnSetLocHome.Label = "Home";
            this.btnSetLocHome.Name = "btnSetLocHome";
            this.btnSetLocHome.ShowImage = true;
            this.btnSetLocHome.SuperTip = "Marks this day as working from home.";
            this.btnSetLocHome.Click += new RibbonControlEventHandler(this.btnSetLocHome_Click);
            // 
            // btnSetLocOffice
            // 
            this.btnSetLocOffice.Label = "Office";
            this.btnSetLocOffice.Name = "btnSetLocOffice";
            this.btnSetLocOffice.ShowImage = true;
            this.btnSetLocOffice.SuperTip = "Marks this day as working at the office. Commute time is added upon replanning.";
            this.btnSetLocOffice.Click += new RibbonControlEventHandler(this.btnSetLocOffice_Click);
            // 
            // btnSetLocTravelling
            // 
            this.btnSetLocTravelling.Label = "Travelling";
            this.btnSetLocTravelling.Name = "btnSetLocTravelling";
            this.btnSetLocTravelling.ShowImage = true;
            this.btnSetLocTravelling.SuperTip = "Marks this day as travelling. No tasks will be scheduled unless a work session is added.";
            this.btnSetLocTravelling.Click += new RibbonControlEventHandler(this.btnSetLocTravelling_Click);
            // 
            // btnSetLocNotWorking
            // 
            this.btnSetLocNotWorking.Label = "Not Working";
            this.btnSetLocNotWorking.Name = "btnSetLocNotWorking";
            this.btnSetLocNotWorking.ShowImage = true;
            this.btnSetLocNotWorking.SuperTip = "Marks this day as not working. No tasks will be scheduled for this day.";
            this.btnSetLocNotWorking.Click += new RibbonControlEventHandler(this.btnSetLocNotWorking_Click);
            // 
            // button3
            // 
            this.button3.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.button3.Image = ((System.Drawing.Image)(resources.GetObject("button3.Image")));
            this.button3.Label = "Add Meeting Option";
            this.button3.Name = "button3";
            this.button3.ShowImage = true;
            this.button3.SuperTip = "Add a tenative block of time at the selected point in the calendar for a meeting that is being scheduled.";
            this.button3.Click += new RibbonControlEventHandler(this.blockOffTimeTentativeMeeting_Click);
            // 
            // pickMeetingOptionBtn
            // 
            this.pickMeetingOptionBtn.Image = ((System.Drawing.Image)(resources.GetObject("pickMeetingOptionBtn.Image")));
            this.pickMeetingOptionBtn.Label = "Pick Meeting Option";
            this.pickMeetingOptionBtn.Name = "pickMeetingOptionBtn";
            this.pickMeetingOptionBtn.ShowImage = true;
            this.pickMeetingOptionBtn.SuperTip = "Mark the selected tentative meeting as the final choice and delete all other tentative options for this meeting.";
            this.pickMeetingOptionBtn.Click += new RibbonControlEventHandler(this.pickMeetingOptionBtn_Click);
            // 
            // clearAllMeetingOptions
            // 
            this.clearAllMeetingOptions.Image = ((System.Drawing.Image)(resources.GetObject("clearAllMeetingOptions.Image")));
            this.clearAllMeetingOptions.Label = "Clear All Meeting Options";
            this.clearAllMeetingOptions.Name = "clearAllMeetingOptions";
            this.clearAllMeetingOptions.ShowImage = true;
            this.clearAllMeetingOptions.SuperTip = "Delete all tentative meeting options for the selected meeting.";
            this.clearAllMeetingOptions.Click += new RibbonControlEventHandler(this.clearAllMeetingOptions_Click);
            // 
            // menu4
            // 
            this.menu4.Image = ((System.Drawing.Image)(resources.GetObject("menu4.Image")));
            this.menu4.Items.Add(this.blockOffTimeWorkElsewhereBtn);
            this.menu4.Items.Add(this.separator1);
            this.menu4.Items.Add(this.blockOffTimeCommuteBtn);
            this.menu4.Items.Add(this.blockOffTimeLunchBtn);
            this.menu4.Items.Add(this.blockOffTimeOOOBtn);
            this.menu4.Label = "Block Off Time";
            this.menu4.Name = "menu4";
            this.menu4.ShowImage = true;
            this.menu4.SuperTip = "Create a block of time for various activities.";
            // 
            // blockOffTimeWorkElsewhereBtn
            // 
            this.blockOffTimeWorkElsewhereBtn.Label = "Extra Work Session";
            this.blockOffTimeWorkElsewhereBtn.Name = "blockOffTimeWorkElsewhereBtn";
            this.blockOffTimeWorkElsewhereBtn.ShowImage = true;
            this.blockOffTimeWorkElsewhereBtn.SuperTip = "Opens up the selected time in your calendar for planned work, outside your usual working hours.";
            this.blockOffTimeWorkElsewhereBtn.Click += new RibbonControlEventHandler(this.blockOffTimeWorkElsewhereBtn_Click);
            // 
            // separator1
            // 
            this.separator1.Name = "separator1";
            // 
            // blockOffTimeCommuteBtn
            // 
            this.blockOffTimeCommuteBtn.Label = "Commuting";
            this.blockOffTimeCommuteBtn.Name = "blockOffTimeCommuteBtn";
            this.blockOffTimeCommuteBtn.ShowImage = true;
            this.blockOffTimeCommuteBtn.Click += new RibbonControlEventHandler(this.blockOffTimeCommuteBtn_Click);
            //
            // startTimerBtn
            //
            this.startTimerBtn.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.startTimerBtn.Image = MyPA.Properties.Resources.fluent__timer_24_filled;
            this.startTimerBtn.Label = "Start Timer";
            this.startTimerBtn.Name = "startTimerBtn";
            this.startTimerBtn.ShowImage = true;
            this.startTimerBtn.SuperTip = "Starts the work timer on the selected task or email, as the Day Plan's play button does.";
            this.startTimerBtn.Click += new RibbonControlEventHandler(this.startTimerBtn_Click);
            // 
            // blockOffTimeLunchBtn
            // 
            this.blockOffTimeLunchBtn.Label = "Lunch";
            this.blockOffTimeLunchBtn.Name = "blockOffTimeLunchBtn";
            this.blockOffTimeLunchBtn.ShowImage = true;
            this.blockOffTimeLunchBtn.Click += new RibbonControlEventHandler(this.blockOffTimeLunchBtn_Click);
            // 
            // blockOffTimeOOOBtn
            // 
            this.blockOffTimeOOOBtn.Label = "Out of Office";
            this.blockOffTimeOOOBtn.Name = "blockOffTimeOOOBtn";
            this.blockOffTimeOOOBtn.ShowImage = true;
            this.blockOffTimeOOOBtn.Click += new RibbonControlEventHandler(this.blockOffTimeOOOBtn_Click);
            // 
            // clearDayBtn
            // 
            this.clearDayBtn.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.clearDayBtn.Image = ((System.Drawing.Image)(resources.GetObject("clearDayBtn.Image")));
            this.clearDayBtn.Label = "Clear Day";
            this.clearDayBtn.Name = "clearDayBtn";
            this.clearDayBtn.ShowImage = true;
            this.clearDayBtn.SuperTip = "Deletes all appointments in the selected day and cancels attendance at internal meetings.";
            this.clearDayBtn.Click += new RibbonControlEventHandler(this.clearDayBtn_Click);
            // 
            // settingsBtn
            // 
            this.settingsBtn.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeRegular;
            this.settingsBtn.Image = ((System.Drawing.Image)(resources.GetObject("settingsBtn.Image")));
            this.settingsBtn.Label = "Settings";
            this.settingsBtn.Name = "settingsBtn";
            this.settingsBtn.ShowImage = true;
            this.settingsBtn.Click += new RibbonControlEventHandler(this.settingsBtn_Click);
            // 
            // PARibbon
            // 
            this.Name = "PARibbon";
            this.RibbonType = "Microsoft.Outlook.Explorer";
            this.Tabs.Add(this.myPATab);
            this.myPATab.ResumeLayout(false);
            this.myPATab.PerformLayout();
            this.myPAGroup.ResumeLayout(false);
            this.myPAGroup.PerformLayout();
            this.timerGroup.ResumeLayout(false);
            this.timerGroup.PerformLayout();
            this.group1.ResumeLayout(false);
            this.group1.PerformLayout();
            this.group2.ResumeLayout(false);
            this.group2.PerformLayout();
            this.group3.ResumeLayout(false);
            this.group3.PerformLayout();
            this.ResumeLayout(false);

        }


        /// <summary>
        /// Holds the designer's components, which Dispose releases only when disposing and when
        /// this is non-null.
        /// </summary>
        private System.ComponentModel.IContainer components;
        internal Microsoft.Office.Tools.Ribbon.RibbonTab myPATab;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup myPAGroup;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup timerGroup;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup group1;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup group2;
        internal Microsoft.Office.Tools.Ribbon.RibbonSeparator separator2;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup group3;
        internal Microsoft.Office.Tools.Ribbon.RibbonSeparator separator3;
        internal Microsoft.Office.Tools.Ribbon.RibbonSeparator separator4;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton plannerBtn;
        /// <summary>
        /// Split button whose own click and whose "New Task" item both run quickAddTaskBtn_Click.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonSplitButton quickAddTaskBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton newTaskItemBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton quickAddAppointmentBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton newEmailBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton newContactBtn;
        /// <summary>
        /// The "Time Needed" menu. Its "2 mins" and "20 mins" entries reach their handlers through
        /// methods with hour-style names.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonMenu workToDoBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagToday1MinBtn;
        /// <summary>
        /// Clicking this runs flagToday3HourBtn_Click, which sets 2 minutes.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagToday2MinBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagToday5MinBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagToday10MinBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagToday15MinsBtn;
        /// <summary>
        /// Clicking this runs flagToday4HourBtn_Click, which sets 20 minutes.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagToday20MinBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagToday30MinsBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagToday45MinsBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagToday1HourBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagToday2HourBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagTodayCustomWorkBtn;
        /// <summary>
        /// The "Importance" menu holding the Low, Medium and High entries.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonMenu menu9;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton makeLowPriorityBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton makeNormalPriorityBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton makeHighPriorityBtn;
        /// <summary>
        /// The "Intensity" menu holding the Low, Medium and High entries.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonMenu menu7;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton lowIntensityBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton mediumIntensityBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton highIntensityBtn;
        /// <summary>
        /// The "Target Date" menu. Its separators split the work-week entries, the calendar-week
        /// entries, the month entries and "Pick a Date...".
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonMenu menu1;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagTodayBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagNextDayBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagByNextDayBtn;
        /// <summary>
        /// Labelled "This Week" and handled by flagThisWeekBtn_Click, which passes workWeek true.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagThisWorkWeekBtn;
        /// <summary>
        /// Labelled "Next Week" and handled by flagNextWeekBtn_Click.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagNextWorkWeekBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagByEndOfNextWeekBtn;
        /// <summary>
        /// Labelled "This Week and Weekend" and handled by flagThisWeekBtn_Click_1.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagThisWeekBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagThisWeekendBtn;
        /// <summary>
        /// Labelled "Next Week and Weekend" and handled by flagNextWeekBtn_Click_1.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagNextWeekBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagThisMonthBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagNextMonthBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton flagForDateBtn;
        /// <summary>
        /// Split button whose own click completes the task and whose items set Not Started, In
        /// Progress or Waiting.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonSplitButton completeBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton markNotStartedBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton markInProgressBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton markWaitingBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton addToTaskBtn;
        /// <summary>
        /// The "Defer" menu holding the next working day and next working week entries.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonMenu menu3;
        /// <summary>
        /// Handled by button1_Click, which calls DeferTomorrow.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonButton deferNextDayBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton deferNextWeekBtn;
        /// <summary>
        /// The "Work Location" menu holding the four location entries.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonMenu setLocBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton btnSetLocHome;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton btnSetLocOffice;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton btnSetLocTravelling;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton btnSetLocNotWorking;
        /// <summary>
        /// The "Add Meeting Option" button, handled by blockOffTimeTentativeMeeting_Click.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonButton button3;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton pickMeetingOptionBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton clearAllMeetingOptions;
        /// <summary>
        /// The "Block Off Time" menu.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonMenu menu4;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton blockOffTimeWorkElsewhereBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton blockOffTimeCommuteBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton blockOffTimeLunchBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton startTimerBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton blockOffTimeOOOBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton clearDayBtn;
        /// <summary>
        /// Relabelled at run time by ShowSetupState, so its designer label is only the starting
        /// state.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonButton settingsBtn;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton helpBtn;

        #endregion


        #endregion

        /// <summary>
        /// Separates the extra work session entry from the commute, lunch and out-of-office entries
        /// in the Block Off Time menu.
        /// </summary>
        internal Microsoft.Office.Tools.Ribbon.RibbonSeparator separator1;
    }
}
