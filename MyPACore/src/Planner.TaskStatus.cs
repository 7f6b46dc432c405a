/*
 * Changes the planning state of Outlook items and clears the plan and calendar days, built on
 * Outlook's COM interop. The selection commands (status, priority, duration, intensity) log the
 * command, show a wait cursor and run a per-item method over the current selection. Per-item work
 * branches on whether the object is a TaskItem, MailItem or MeetingItem. Many writes go through
 * Planning.OutlookPlanningGateway or Planning.PropertyReads. A status change on mail can move the
 * item to the archive or reference folder, so callers must use the returned object, or its
 * EntryID, rather than the one they passed in. Clearing either deletes the generated time blocks
 * from the store snapshot or works day by day through the calendars of the accounts enabled in
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;
using MyPACore.Properties;
using System.Runtime.InteropServices;

namespace MyPA
{
    public partial class Planner
    {
        /// <summary>
        /// Updates the tasks status state.
        /// </summary>
        /// <param name="outlookTask">The outlook task.</param>
        /// <param name="status">The status.</param>
        /// <returns>True if the task item could be updated.</returns>
        public bool UpdateTaskStatus(OutlookTask outlookTask, Outlook.OlTaskStatus status)
        {
            // A null task is a programming error and throws. The boolean result is whatever
            // TryWithTaskItem reports for running the callback.
            if (outlookTask == null)
            {
                throw new ArgumentNullException(nameof(outlookTask));
            }

            return TryWithTaskItem(outlookTask, item =>
            {
                // The per-item overload may return a different object after moving mail, so the
                // EntryID is read from the returned item to keep the OutlookTask pointing at the
                // item's current location.
                dynamic updated = UpdateTaskStatus(item, status);
                outlookTask.Status = (int)status;
                outlookTask.Id = updated.EntryID;

                // The local completion date follows the requested status. It is set to the current
                // local time for completion even when the Outlook item was already complete and
                // left untouched. For every other status it is cleared.
                if (status == Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete)
                {
                    outlookTask.DateCompleted = DateTime.Now;
                }
                else
                {
                    outlookTask.DateCompleted = null;
                }
            });
        }


        public bool MoveTaskToReferenceFolder(OutlookTask outlookTask)
        {
            if (outlookTask == null)
            {
                throw new ArgumentNullException(nameof(outlookTask));
            }

            // Only email-backed tasks can be filed. Any other type returns false without touching
            // Outlook.
            if (outlookTask.Type != OutlookTaskType.ReceivedEmail &&
                outlookTask.Type != OutlookTaskType.SentEmail)
            {
                return false;
            }

            return TryWithTaskItem(outlookTask, item =>
            {
                // Sent mail and non-mail items pass through unchanged, so the result then depends
                // only on TryWithTaskItem.
                if (item is Outlook.MailItem mailItem && !IsSentMailItem(mailItem))
                {
                    // The moved item replaces the local reference, and its EntryID is stored
                    // because the old one refers to the item's previous location.
                    mailItem = MoveMailItemToReference(mailItem);
                    outlookTask.Id = mailItem.EntryID;
                }
            });
        }

        public void UpdateTaskStatus(Outlook.OlTaskStatus status = Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete,
            bool fileIntoTaskFolder = true)
        {
            Logger.LogCommand("Update task status", $"status={status}");

            Cursor.Current = Cursors.WaitCursor;
            // The first callback returns the possibly relocated item from the per-item overload.
            // The second receives an inspector. When completing, it closes the inspector with a
            // save prompt, so the user can keep or discard unsaved edits.
            ForEachSelectedItemThatMayMove(
                item => UpdateTaskStatus(item, status, fileIntoTaskFolder),
                inspector =>
                {
                    // Close inspector if task is completed.
                    if (status == Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete)
                    {
                        inspector.Close(Microsoft.Office.Interop.Outlook.OlInspectorClose.olPromptForSave);
                    }
                });
            // The cursor is restored only after every selected item has been processed.
            Cursor.Current = Cursors.Default;

        }
            

        /// <summary>
        /// Either flag counts as complete. Any exception while reading yields false, so the caller
        /// goes on to attempt MarkComplete and handles the failure there.
        /// </summary>
        private static bool IsTaskComplete(Outlook.TaskItem taskItem)
        {
            try
            {
                return taskItem.Complete ||
                       taskItem.Status == Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Best-effort subject for logging an already-complete Outlook item.
        /// Never throws; returns an unreadable placeholder when Outlook has
        /// dropped the COM proxy (which is exactly the situation that lands
        /// us in the null-subject HRESULT branch to begin with).
        /// </summary>
        private static string SafeSubject(object item)
        {
            // A TaskItem with a null subject falls through to the MailItem cast, which yields
            // null, giving "(unknown)". Any exception while reading gives "(unreadable)".
            try
            {
                return (item as Outlook.TaskItem)?.Subject
                    ?? (item as Outlook.MailItem)?.Subject
                    ?? "(unknown)";
            }
            catch
            {
                return "(unreadable)";
            }
        }

        /// <summary>
        /// Updates the task's status state.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="status">The status.</param>
        /// <returns>The updated item.</returns>
        public object UpdateTaskStatus(object item, Outlook.OlTaskStatus status, bool fileIntoTaskFolder = true)
        {
            // Objects that are not task, mail or meeting items are returned unchanged, with
            // nothing written.
            if (item is Outlook.TaskItem taskItem)
            {
                if (status == Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete)
                {
                    // An already complete task returns early without Save, so no redundant write
                    // reaches Outlook.
                    if (!IsTaskComplete(taskItem))
                    {
                        try
                        {
                            taskItem.MarkComplete();
                        }
                        catch (COMException ex)
                        {
                            // A COMException from MarkComplete is treated as the task being
                            // already complete. The item is returned without the Save below.
                            Logger.LogVerbose($"'{SafeSubject(taskItem)}' was already complete: {ex.Message}");
                            return item;
                        }
                    }
                    else
                    {
                        return item;
                    }
                }
                else
                {
                    // Statuses other than complete are assigned directly. Both branches that fall
                    // through reach the single Save.
                    taskItem.Status = status;
                }
                taskItem.Save();
            }
            else if (item is Outlook.MailItem mailItem)
            {
                // Sent mail gets its status written but is never moved, in either branch below.
                var isSentEmail = IsSentMailItem(mailItem);

                if (status == Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete)
                {
                    // The custom status property and the completion flag are both persisted by one
                    // Save. Only then is received mail moved to the archive, and the moved object
                    // becomes the return value.
                    SetMailItemTaskStatus((int)status, mailItem);
                    mailItem.MarkAsTask(Microsoft.Office.Interop.Outlook.OlMarkInterval.olMarkComplete);
                    mailItem.Save();
                    if (!isSentEmail)
                    {
                        item = MoveItemToArchive(mailItem);
                    }
                }
                else
                {
                    SetMailItemTaskStatus((int)status, mailItem);
                    // Writing the 4501-01-01 date, which Outlook treats as "none", clears any
                    // earlier completion date before saving.
                    mailItem.TaskCompletedDate = new DateTime(4501, 1, 1);
                    mailItem.Save();
                    // Passing fileIntoTaskFolder as false keeps received mail in its current
                    // folder while its status still changes.
                    if (!isSentEmail && fileIntoTaskFolder)
                    {
                        item = MoveMailItemToReference(mailItem);
                    }
                }
            }
            else if (item is Outlook.MeetingItem meetingItem)
            {
                if (status == Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete)
                {
                    // Completing a meeting delegates to CompleteMeetingItem, whose returned object
                    // replaces the item for the caller.
                    item = CompleteMeetingItem(meetingItem);
                }
                else
                {
                    try
                    {
                        // Other meeting statuses are kept only in the custom status property. A
                        // failure is logged verbosely and swallowed, and the original item is
                        // still returned.
                        Planning.PropertyReads.WriteInts(meetingItem, new[] { DASL_MyPA_Status }, new object[] { (int)status });
                        meetingItem.Save();
                    }
                    catch (Exception exception)
                    {
                        Logger.LogVerbose($"Could not set the meeting item's status: {exception.Message}");
                    }
                }
            }

            // The result is the input object unless mail was moved or a meeting was completed.
            return item;
        }

        /// <summary>
        /// Sets the due date of a task item, or clears its start and due dates
        /// and its reminder when no due date is given.
        /// </summary>
        private static void ApplyDueDate(Outlook.TaskItem taskItem, DateTime? dueDate, bool save = true)
        {
            // Only the date part of the due value is kept. The start date is pulled to the due
            // date when it is unset (MinValue), beyond year 2100, or later than the due date.
            // Example: start 10 June and due 5 June 14:30 give start and due both 5 June 00:00.
            if (dueDate != null)
            {
                // reset start date if it has been set after due date
                var dueDateDate = dueDate.Value.Date;
                if ((taskItem.StartDate.Year > 2100) ||
                    taskItem.StartDate == DateTime.MinValue || taskItem.StartDate > dueDateDate)
                {
                    taskItem.StartDate = dueDateDate;
                }

                taskItem.DueDate = dueDateDate;
            }
            else
            {
                // With no due date, the start and due properties are deleted through the property
                // accessor and the reminder is turned off. The accessor is released in finally
                // even if a delete throws.
                var propertyAccessor = taskItem.PropertyAccessor;
                try
                {
                    propertyAccessor.DeleteProperty(DASL_START);
                    propertyAccessor.DeleteProperty(DASL_DUE);
                }
                finally
                {
                    if (propertyAccessor != null)
                    {
                        Marshal.ReleaseComObject(propertyAccessor);
                    }
                }

                taskItem.ReminderSet = false;
            }

            // Passing save as false lets a caller combine several changes into one later Save.
            if (save)
            {
                taskItem.Save();
            }
        }

        /// <summary>
        /// Mail uses the same start-date rule on the task fields. Clearing turns off the reminder
        /// and removes the whole task flag instead of deleting individual properties.
        /// </summary>
        private static void ApplyDueDate(Outlook.MailItem mailItem, DateTime? dueDate, bool save = true)
        {
            if (dueDate != null)
            {
                // reset start date if it has been set after due date
                var dueDateDate = dueDate.Value.Date;
                if ((mailItem.TaskStartDate.Year > 2100) ||
                    mailItem.TaskStartDate == DateTime.MinValue || mailItem.TaskStartDate > dueDateDate)
                {
                    mailItem.TaskStartDate = dueDateDate;
                }

                mailItem.TaskDueDate = dueDateDate;
            }
            else
            {
                mailItem.ReminderSet = false;
                mailItem.ClearTaskFlag();
            }
            if (save)
            {
                mailItem.Save();
            }
        }

        /// <summary>
        /// Writes a start/due-date intent through the planning gateway.
        /// </summary>
        private static void ApplySchedule(Outlook.TaskItem taskItem, DateTime? startDate, DateTime? dueDate,
            bool save = true)
        {
            // A null item is ignored silently. Otherwise the gateway receives both dates together
            // with OutlookNoDate and the save choice.
            if (taskItem == null) return;
            Planning.OutlookPlanningGateway.WriteSchedule(taskItem, startDate, dueDate, OutlookNoDate, save);
        }

        private static void ApplySchedule(Outlook.MailItem mailItem, DateTime? startDate, DateTime? dueDate,
            bool save = true)
        {
            // Same as the task overload, for a flagged mail item.
            if (mailItem == null) return;
            Planning.OutlookPlanningGateway.WriteSchedule(mailItem, startDate, dueDate, OutlookNoDate, save);
        }

        public void SetPriority(int priority)
        {
            Logger.LogCommand("Set task priority", $"priority={priority}");

            Cursor.Current = Cursors.WaitCursor;
            // The wait cursor covers the whole selection. Each item's write is delegated to
            // SetItemPriority.
            ForEachSelectedItem(item =>
            {
                SetItemPriority(item, priority);
            });
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Unified priority gateway.
        /// </summary>
        private static void SetItemPriority(object item, int priority)
        {
            // Every item type goes through the gateway, so this method contains no per-type
            // branching.
            Planning.OutlookPlanningGateway.WritePriority(item, priority);
        }

        public static void SetMailItemTaskDuration(int taskDuration, Outlook.MailItem mailItem)
        {
            // The duration is written as a single integer custom property on the mail item.
            Planning.PropertyReads.WriteInts(mailItem,
                new[] { DASL_MyPA_Duration }, new object[] { taskDuration });
        }

        private static void SetMailItemTaskStatus(int taskStatus, Outlook.MailItem mailItem)
        {
            // Status is stored as its integer enum value in the custom status property, which the
            // status code above writes before saving.
            Planning.PropertyReads.WriteInts(mailItem,
                new[] { DASL_MyPA_Status }, new object[] { taskStatus });
        }

        /// <summary>
        /// Gets the task state.
        /// </summary>
        /// <param name="status">The raw status value.</param>
        /// <returns>The task state.</returns>
        private static Outlook.OlTaskStatus NormalizeTaskStatus(int? status)
        {
            // A null value, or one outside the enum, maps to not started. Example: 2 becomes
            // olTaskComplete, while 7 becomes olTaskNotStarted.
            if (status is null)
            {
                return Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskNotStarted;
            }

            var statusValue = status.Value;
            if (!Enum.IsDefined(typeof(Outlook.OlTaskStatus), statusValue))
            {
                return Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskNotStarted;
            }

            return (Outlook.OlTaskStatus)statusValue;
        }

        public void SetWorkToDo(int taskDuration)
        {
            Logger.LogCommand("Set duration", $"minutes={taskDuration}");

            Cursor.Current = Cursors.WaitCursor;
            ForEachSelectedItem(item =>
            {
                // The per-item method also records a learning example for mail items.
                SetWorkToDoOnItem(taskDuration, item);
            });
            Cursor.Current = Cursors.Default;
        }

        public void SetWorkToDo(int taskDuration, object item)
        {
            // A null item is skipped before logging, so no command is recorded for it.
            if (item == null) return;
            Logger.LogCommand("Set duration on item", $"minutes={taskDuration}");
            SetWorkToDoOnItem(taskDuration, item);
        }

        private void SetWorkToDoOnItem(int taskDuration, dynamic item)
        {
            // The item is dynamic, so the gateway overload is chosen at runtime from the item's
            // actual type.
            Planning.OutlookPlanningGateway.WriteWorkToDo(item, taskDuration);

            // Record the duration as a 'flag' sweep action. Mail items only;
            // meetings don't go through the sweep pipeline.
            if (item is Outlook.MailItem mi)
            {
                // Capture may return null, which the conditional call tolerates. The example is
                // then passed to RecordSweepExample as is.
                var example = MyPA.MachineLearning.SweepLearningExample.Capture(mi);
                example?.ApplyOutcome(MyPA.SweepAction.Flag, mi, null, true);
                RecordSweepExample(example, true);
            }
        }

        public void SetIntensity(int level)
        {
            Logger.LogCommand("Set task intensity", $"level={level}");

            Cursor.Current = Cursors.WaitCursor;
            ForEachSelectedItem(item =>
            {
                SetIntensityOnItem(level, item);
            });
            Cursor.Current = Cursors.Default;
        }

        private void SetIntensityOnItem(int level, dynamic item)
        {
            // Intensity follows the same pattern as duration. For mail, the change is also
            // recorded as a Flag sweep outcome.
            Planning.OutlookPlanningGateway.WriteIntensity(item, level);
            if (item is Outlook.MailItem mi)
            {
                var example = MyPA.MachineLearning.SweepLearningExample.Capture(mi);
                example?.ApplyOutcome(MyPA.SweepAction.Flag, mi, null, true);
                RecordSweepExample(example, true);
            }
        }

        private static void SetItemTaskIntensity(int level, dynamic item)
        {
            // Writes intensity straight to the custom property, bypassing the gateway that
            // SetIntensityOnItem uses.
            Planning.PropertyReads.WriteInts(item,
                new[] { DASL_MyPA_Intensity }, new object[] { level });
        }

        /// <summary>
        /// Removes every time block MyPA has added to the calendar. Tasks and meetings are not
        /// touched; a new plan is built on the next replan.
        /// </summary>
        public void Clear()
        {
            Logger.LogCommand("Clear plan", null);
            // Generated blocks are collected from the snapshot first and deleted afterwards, so
            // deletion never runs while the snapshot is being enumerated.
            var blocks = new List<OutlookAppointment>();
            foreach (var appointment in _store.Snapshot().Appointments)
            {
                if (appointment != null && appointment.Generated) blocks.Add(appointment);
            }

            foreach (var block in blocks)
            {
                DeleteAppointment(block);
            }
        }

        /// <summary>
        /// Clears all meetings and appointments in the selected days by declining
        /// meetings and deleting the entries.
        /// </summary>
        public void ClearDay()
        {
            Logger.LogCommand("Clear selected day", null);
            Cursor.Current = Cursors.WaitCursor;

            var explorer = _outlookApp.ActiveExplorer();
            var folder = explorer.CurrentFolder;
            var view = explorer.CurrentView as Outlook.View;

            // Outside a calendar view nothing is cleared. Only the cursor is set and then
            // restored.
            if (view.ViewType == Microsoft.Office.Interop.Outlook.OlViewType.olCalendarView)
            {
                var calendarView = (Outlook.CalendarView)view;
                var startDate = calendarView.SelectedStartTime;
                var endDate = calendarView.SelectedEndTime;
                // The loop covers every day that begins before the selection end, stepping a day
                // at a time from the selected start time. Example: selecting 9:00 Monday to 9:00
                // Wednesday clears Monday, Tuesday and Wednesday.
                for (var date = startDate; date.Date < endDate; date = date.AddDays(1))
                {
                    ClearDay(date);
                }
            }

            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Declines calendar meetings and deletes appointments in both accounts for a given day.
        /// </summary>
        /// <param name="date">The date.</param>
        public void ClearDay(DateTime date)
        {
            // Each account is cleared only when it is enabled and has an entry id, so one day can
            // be cleared in both calendars.
            if (_settings.UsePrimaryAccount &&
                !string.IsNullOrEmpty(_settings.PrimaryAccountEntryId))
            {
                ClearDay(_settings.PrimaryAccountEntryId, date);
            }

            if (_settings.UsePersonalAccount &&
                !string.IsNullOrEmpty(_settings.PersonalAccountEntryId))
            {
                ClearDay(_settings.PersonalAccountEntryId, date);
            }
        }

        private void ClearDay(string accountEntryId, DateTime date)
        {
            // If the configured calendar cannot be opened as a Folder, that account is skipped.
            var calendarItems = OpenConfiguredCalendar(accountEntryId) as Outlook.Folder;
            if (calendarItems == null)
            {
                return;
            }
            List<OutlookAppointment> appointments = new List<OutlookAppointment>();
            Outlook.ReadAppointments(calendarItems, date, date, appointments);
            foreach (var appointment in appointments)
            {
                // Generated blocks, external meetings and all-day events are left alone.
                // Everything else on the day is declined, if it is a meeting, and then deleted.
                if (!appointment.Generated && !appointment.ExternalMeeting && !appointment.AllDayEvent)
                {
                    if (appointment.IsMeeting)
                    {
                        // The meeting is declined with the second argument set to true before
                        // being deleted.
                        appointment.OutlookItem.Respond(Microsoft.Office.Interop.Outlook.OlMeetingResponse.olMeetingDeclined, true);
                    }

                    if (appointment.OutlookItem.IsRecurring)
                    {
                        // For a recurring entry, only the occurrence starting at this item's start
                        // time is deleted, not the whole series.
                        appointment.OutlookItem.GetRecurrencePattern().GetOccurrence(appointment.OutlookItem.Start).Delete();
                    }
                    else
                    {
                        appointment.OutlookItem.Delete();
                    }
                }
            }
            // Cleanup runs over every appointment that was read, including the skipped ones.
            CleanupAppointments(appointments);
        }
    }
}
