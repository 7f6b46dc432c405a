/*
 * Edits Outlook tasks through the planner singleton, either as a batch or one task at a time.
 * Batch commands go through Apply, which filters the tasks and holds a replanning suspension. For
 * each task it runs an operation that changes the task in memory and returns a TaskWrite, passes
 * that write to Planner.ApplyTaskEdit, and tallies the outcome in a TaskCommandResult. Single-task
 * commands go through Edit, which does the same for one task but does not catch exceptions.
 * Scheduling commands share Reschedule, which stores absent dates as DateTime.MinValue;
 * NormalizeDate reads such values back as no date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using MyPA.Contacts;
using MyPA.Planning;

namespace MyPA.Tasks
{
    /// <summary>
    /// Shared editing and deferral operations for Outlook tasks, for a single
    /// task or for several tasks at once.
    /// </summary>
    public static class TaskCommands
    {
        /// <summary>
        /// The minutes are stored as given. Clamping to zero happens only in ApplyCompletion and in
        /// the single-task overload.
        /// </summary>
        public static TaskCommandResult SetDuration(IEnumerable<OutlookTask> tasks, int minutes)
        {
            return Apply(tasks, (planner, task) =>
            {
                task.EstimatedMinutes = minutes;
                return new TaskWrite(task.Id, TaskWriteKind.Duration) { IntValue = minutes };
            });
        }

        /// <summary>
        /// Runs with includeCompleted so that completed tasks can be changed too. On completion, an
        /// existing completion date is kept and a missing one becomes today. Other statuses leave
        /// DateCompleted as it is.
        /// </summary>
        public static TaskCommandResult SetStatus(IEnumerable<OutlookTask> tasks, OlTaskStatus status)
        {
            return Apply(tasks, (planner, task) =>
            {
                task.Status = (int)status;
                if (status == OlTaskStatus.olTaskComplete && !task.DateCompleted.HasValue)
                    task.DateCompleted = DateTime.Today;
                return new TaskWrite(task.Id, TaskWriteKind.Status) { IntValue = (int)status };
            }, includeCompleted: true);
        }

        public static TaskCommandResult DeferToNextWorkingDay(IEnumerable<OutlookTask> tasks)
        {
            return Apply(tasks, (planner, task) =>
            {
                // Null is passed instead of the set Id when TaskSetId is not positive.
                DateTime start = planner.GetNextWorkingDayForTaskSet(task.TaskSetId > 0 ? task.TaskSetId : (int?)null);
                DateTime? due = NormalizeDate(task.DueDate);
                // The due date only moves forward. If the next working day is Monday and the task
                // is due the Friday before, due becomes Monday. A due date on the Wednesday after
                // is kept, and a missing due date also becomes Monday.
                if (!due.HasValue || due.Value < start)
                    due = start;

                return Reschedule(task, start, due);
            });
        }

        /// <summary>
        /// Moves an active task to the start of next week, with a due date no
        /// earlier than the end of that week.
        /// </summary>
        public static TaskCommandResult DeferToNextWorkingWeek(IEnumerable<OutlookTask> tasks)
        {
            return Apply(tasks, (planner, task) =>
            {
                DateTime start = TaskScheduleResolver.GetStartOfNextWeek(DateTime.Today);
                // When the task set's last working day cannot be resolved, Friday is used as the
                // week's end.
                DateTime end = TaskScheduleResolver.GetWeekEnd(
                    start, true, ResolveLastWorkingDay(planner, task));
                DateTime? due = NormalizeDate(task.DueDate);
                if (!due.HasValue || due.Value < end)
                    due = end;

                return Reschedule(task, start, due);
            });
        }

        public static TaskCommandResult DeferForPickUp(IEnumerable<OutlookTask> tasks,
            ContinuationPreference choice)
        {
            return Apply(tasks, (planner, task) =>
            {
                DateTime nextStart = planner.GetNextWorkingDayForTaskSet(
                    task.TaskSetId > 0 ? task.TaskSetId : (int?)null);
                // PickUpOptions turns the choice into a start and an optional due date. A null
                // result makes this operation return null, which Apply counts as a failure.
                TargetSchedule? pickUp = PickUpOptions.Schedule(
                    choice, DateTime.Today, nextStart, ResolveLastWorkingDay(planner, task));
                if (!pickUp.HasValue)
                    return null;

                // A task that is already due on or after the pick-up due date
                // keeps its own due date.
                DateTime? due = NormalizeDate(task.DueDate);
                // For example, a pick-up due on Friday replaces a task due on Wednesday, while a
                // task due the Tuesday after keeps Tuesday. A task with no due date takes the
                // pick-up due, even if that is null.
                if (due == null || (pickUp.Value.Due != null && due < pickUp.Value.Due))
                    due = pickUp.Value.Due;

                return Reschedule(task, pickUp.Value.Start, due);
            });
        }

        /// <summary>
        /// Applies a target chosen in the calendar: a day, or a period dragged
        /// out across several days.
        /// </summary>
        public static TaskCommandResult ApplyTarget(IEnumerable<OutlookTask> tasks,
            TaskTargetCommand command)
        {
            return Apply(tasks, (planner, task) =>
            {
                // The current start, or null if unset, is passed to the resolver. A null schedule
                // counts as a failure.
                DateTime? keepStart = NormalizeDate(task.StartDate);
                TargetSchedule? schedule = TaskScheduleResolver.Resolve(
                    command, ResolveLastWorkingDay(planner, task), DateTime.Today,
                    keepStart);
                if (!schedule.HasValue)
                    return null;

                return Reschedule(task, schedule.Value.Start, schedule.Value.Due);
            });
        }

        /// <summary>
        /// Applies an already-resolved schedule.  When the schedule sets or
        /// clears a reminder, the task's reminder is updated as well.
        /// </summary>
        public static TaskCommandResult ApplyTarget(IEnumerable<OutlookTask> tasks,
            TargetSchedule schedule)
        {
            return Apply(tasks, (planner, task) =>
            {
                var write = Reschedule(task, schedule.Start, schedule.Due);

                // The reminder write is applied here directly, before Apply applies the returned
                // schedule write. With ClearReminder set and no reminder, the task's reminder
                // becomes null.
                if (schedule.Reminder.HasValue || schedule.ClearReminder)
                {
                    task.ReminderTime = schedule.Reminder;
                    planner.ApplyTaskEdit(task, new TaskWrite(task.Id, TaskWriteKind.Reminder)
                    {
                        Reminder = schedule.Reminder
                    });
                }

                return write;
            });
        }

        public static TaskCommandResult SetDueDate(IEnumerable<OutlookTask> tasks, DateTime dueDate)
        {
            // Truncated to midnight once, outside the per-task operation, so every task gets the
            // same due date.
            DateTime due = dueDate.Date;
            return Apply(tasks, (planner, task) =>
            {
                task.DueDate = due;
                return new TaskWrite(task.Id, TaskWriteKind.Due) { Due = due };
            });
        }

        public static TaskCommandResult ApplyCompletion(IEnumerable<OutlookTask> tasks,
            CardCompletionStatus status, int timeLeftMinutes, ContinuationPreference? continuation)
        {
            // Null tasks are removed and the list is built once, because up to three commands
            // enumerate it.
            List<OutlookTask> selected = (tasks ?? Enumerable.Empty<OutlookTask>())
                .Where(t => t != null).ToList();
            if (selected.Count == 0)
                return new TaskCommandResult();

            // The outer suspension covers the duration, status and deferral steps together. Each
            // inner command takes its own suspension nested inside this one.
            using (ReplanCoordinator.SuspendReplanning(true))
            {
                // Duration runs before status because Apply skips completed tasks. If status were
                // set to complete first, the duration step would skip those tasks. Negative time
                // left becomes zero.
                var result = SetDuration(selected, Math.Max(0, timeLeftMinutes));
                var statusResult = SetStatus(selected, ToOutlookStatus(status));
                // Only the status step's failures are merged, not its successes. The deferral
                // calls below add nothing to the result.
                if (statusResult.AnyFailed)
                {
                    result.Failed += statusResult.Failed;
                    result.FirstError = result.FirstError ?? statusResult.FirstError;
                }

                // Deferral runs only when CardCompletion allows it for this status and a
                // continuation was given. A preference value not listed in the switch does
                // nothing.
                if (CardCompletion.AllowsContinuation(status) && continuation.HasValue)
                {
                    switch (continuation.Value)
                    {
                        case ContinuationPreference.NextWorkingDay:
                            DeferToNextWorkingDay(selected);
                            break;
                        case ContinuationPreference.NextWorkingWeek:
                            DeferToNextWorkingWeek(selected);
                            break;
                        case ContinuationPreference.LaterThisWeek:
                        case ContinuationPreference.LaterThisMonth:
                        case ContinuationPreference.NextMonth:
                            DeferForPickUp(selected, continuation.Value);
                            break;
                    }
                }

                return result;
            }
        }

        private static OlTaskStatus ToOutlookStatus(CardCompletionStatus status)
        {
            switch (status)
            {
                case CardCompletionStatus.Done:
                    return OlTaskStatus.olTaskComplete;
                case CardCompletionStatus.Waiting:
                    // Any status not listed maps to in progress.
                    return OlTaskStatus.olTaskWaiting;
                default:
                    return OlTaskStatus.olTaskInProgress;
            }
        }

        /// <summary>
        /// Single-task overloads return false when the planner is missing, or the task is null or
        /// has no Id. Unlike the batch path, they do not skip completed tasks, and exceptions reach
        /// the caller.
        /// </summary>
        public static bool SetDuration(OutlookTask task, int minutes)
        {
            return Edit(task, t =>
            {
                // Negative minutes become zero.
                int safe = Math.Max(0, minutes);
                t.EstimatedMinutes = safe;
                return new TaskWrite(t.Id, TaskWriteKind.Duration) { IntValue = safe };
            });
        }

        public static bool SetStatus(OutlookTask task, OlTaskStatus status)
        {
            return Edit(task, t =>
            {
                t.Status = (int)status;
                // Completing stamps the current time and any other status clears the completion
                // date. The batch SetStatus instead keeps an existing date and uses today.
                t.DateCompleted = status == OlTaskStatus.olTaskComplete ? DateTime.Now : (DateTime?)null;
                return new TaskWrite(t.Id, TaskWriteKind.Status) { IntValue = (int)status };
            });
        }

        public static bool SetSchedule(OutlookTask task, DateTime? start, DateTime? due)
        {
            // Reschedule throws ArgumentException when start is after due, and Edit lets it
            // propagate.
            return Edit(task, t => Reschedule(t, start, due));
        }

        public static bool SetPriority(OutlookTask task, int priority)
        {
            return Edit(task, t =>
            {
                // Clamped to 0..2, so 5 becomes 2 and -1 becomes 0.
                int safe = Math.Max(0, Math.Min(2, priority));
                t.Priority = safe;
                return new TaskWrite(t.Id, TaskWriteKind.Priority) { IntValue = safe };
            });
        }

        public static bool SetIntensity(OutlookTask task, int level)
        {
            return Edit(task, t =>
            {
                // Uses the same 0..2 clamp as priority.
                int safe = Math.Max(0, Math.Min(2, level));
                t.Intensity = safe;
                return new TaskWrite(t.Id, TaskWriteKind.Intensity) { IntValue = safe };
            });
        }

        /// <summary>
        /// Records the contacts declared on the task itself.
        /// </summary>
        public static bool SetContacts(OutlookTask task, IEnumerable<string> keys)
        {
            return Edit(task, t =>
            {
                // The normalised list is stored on the task, and the write carries its formatted
                // text.
                IReadOnlyList<string> normalised = ContactList.Normalise(keys);
                t.DeclaredContacts = normalised;
                return new TaskWrite(t.Id, TaskWriteKind.Contacts)
                {
                    TextValue = ContactList.Format(normalised)
                };
            });
        }

        public static bool SetCategory(OutlookTask task, string category)
        {
            return Edit(task, t =>
            {
                // Blank or whitespace-only input clears the category to an empty string. Otherwise
                // surrounding spaces are trimmed.
                string safe = string.IsNullOrWhiteSpace(category) ? string.Empty : category.Trim();
                t.Category = safe;
                return new TaskWrite(t.Id, TaskWriteKind.Category) { TextValue = safe };
            });
        }

        public static bool ApplyDrop(OutlookTask task, TaskUpdateRequest request)
        {
            var planner = Planner.Singleton;
            // Validated here rather than through Edit because one drop can produce both a schedule
            // write and a status write. A request with no changes returns false.
            if (planner == null || task == null || request == null || !request.HasChanges || string.IsNullOrEmpty(task.Id))
                return false;

            if (request.ScheduleChange == TaskScheduleChange.Replace)
            {
                // Reschedule throws if the start follows the due date. The write sends the dates
                // truncated in the same way.
                Reschedule(task, request.StartDate, request.DueDate);
                planner.ApplyTaskEdit(task, new TaskWrite(task.Id, TaskWriteKind.Schedule)
                {
                    Start = request.StartDate?.Date,
                    Due = request.DueDate?.Date
                });
            }
            else if (request.ScheduleChange == TaskScheduleChange.ClearDue)
            {
                // ClearDue changes only the due date and leaves the start as it is. A null due is
                // stored as DateTime.MinValue and sent as null.
                DateTime? due = request.DueDate?.Date;
                task.DueDate = due ?? DateTime.MinValue;
                planner.ApplyTaskEdit(task, new TaskWrite(task.Id, TaskWriteKind.Due) { Due = due });
            }

            if (request.Status.HasValue)
            {
                // Status is applied after any schedule change, using the same completion-date rule
                // as the single-task SetStatus.
                OlTaskStatus status = request.Status.Value;
                task.Status = (int)status;
                task.DateCompleted = status == OlTaskStatus.olTaskComplete ? DateTime.Now : (DateTime?)null;
                planner.ApplyTaskEdit(task, new TaskWrite(task.Id, TaskWriteKind.Status) { IntValue = (int)status });
            }

            // Returns true once validation passes, whichever branches ran.
            return true;
        }

        public static bool SetTitle(OutlookTask task, string title)
        {
            return Edit(task, t =>
            {
                string safe = title?.Trim() ?? string.Empty;
                t.Title = safe;
                return new TaskWrite(t.Id, TaskWriteKind.Title) { TextValue = safe };
            });
        }

        public static bool SetReminder(OutlookTask task, DateTime? reminderTime)
        {
            return Edit(task, t =>
            {
                t.ReminderTime = reminderTime;
                return new TaskWrite(t.Id, TaskWriteKind.Reminder) { Reminder = reminderTime };
            });
        }

        public static bool ConfirmReview(OutlookTask task)
        {
            return Edit(task, t =>
            {
                // Confirming only stamps LastModified with the current time. The write carries
                // nothing but the task Id and the kind.
                t.LastModified = DateTime.Now;
                return new TaskWrite(t.Id, TaskWriteKind.ConfirmReview);
            });
        }

        public static bool Delete(OutlookTask task)
        {
            Planner p = Planner.Singleton;
            if (p == null || task == null || string.IsNullOrEmpty(task.Id)) return false;
            // Tasks the planner classes as email tasks are not deleted; their flag is cleared
            // without archiving.
            if (Planner.IsEmailTask(task))
                return ClearFlag(task, archive: false);
            p.Drain.DeleteTask(task.Id);
            return true;
        }

        public static bool ClearFlag(OutlookTask task, bool archive)
        {
            Planner p = Planner.Singleton;
            if (p == null || task == null || string.IsNullOrEmpty(task.Id)) return false;
            p.Drain.ClearTaskFlag(task.Id, archive);
            return true;
        }

        /// <summary>Copies a task into a new one-off task.</summary>
        public static OutlookTask Duplicate(OutlookTask task)
        {
            Planner p = Planner.Singleton;
            if (p == null || task == null) return null;

            return p.Drain.CreateTask(new OutlookTask
            {
                Title = task.Title,
                Category = task.Category,
                EstimatedMinutes = task.EstimatedMinutes,
                Priority = task.Priority,
                Intensity = task.Intensity,
                StartDate = task.StartDate,
                DueDate = task.DueDate,
                ReminderTime = task.ReminderTime,
                CreatedDate = DateTime.Now,
                Type = OutlookTaskType.Todo,
                AccountEntryId = task.AccountEntryId,
                TaskSetId = task.TaskSetId
            }, null);
        }

        private static bool Edit(OutlookTask task, Func<OutlookTask, TaskWrite> operation)
        {
            Planner p = Planner.Singleton;
            if (p == null || task == null || string.IsNullOrEmpty(task.Id)) return false;
            var write = operation(task);
            // A null write returns false, and nothing is sent to the planner.
            if (write == null) return false;
            p.ApplyTaskEdit(task, write);
            return true;
        }

        private static TaskWrite Reschedule(OutlookTask task, DateTime? start, DateTime? due)
        {
            // Dates are truncated to midnight before the comparison, so a start at 15:00 and a due
            // at 09:00 on the same day pass. A missing date is stored on the task as
            // DateTime.MinValue, while the write carries null.
            DateTime? safeStart = start?.Date;
            DateTime? safeDue = due?.Date;
            if (safeStart.HasValue && safeDue.HasValue && safeStart.Value > safeDue.Value)
                throw new ArgumentException("Start date cannot be after the due date.");

            task.StartDate = safeStart ?? DateTime.MinValue;
            task.DueDate = safeDue ?? DateTime.MinValue;
            return new TaskWrite(task.Id, TaskWriteKind.Schedule) { Start = safeStart, Due = safeDue };
        }


        private static DayOfWeek ResolveLastWorkingDay(Planner planner, OutlookTask task)
        {
            try
            {
                // Only positive set Ids are looked up. A lookup error is logged and, like a
                // missing set, falls back to Friday.
                if (task != null && task.TaskSetId > 0)
                    return planner.GetLastWorkingDayOfWeekForTaskSet(task.TaskSetId);
            }
            catch (System.Exception ex)
            {
                MyPA.Logger.LogVerbose("Could not resolve the last working day for a task; assuming Friday. " + ex.Message);
            }
            return DayOfWeek.Friday;
        }

        private static TaskCommandResult Apply(IEnumerable<OutlookTask> tasks,
            Func<Planner, OutlookTask, TaskWrite> operation,
            bool includeCompleted = false)
        {
            var result = new TaskCommandResult();
            Planner p = Planner.Singleton;
            if (p == null || tasks == null) return result;

            // Drops tasks without an Id, drops completed tasks unless includeCompleted is set, and
            // removes repeats by the type's equality so each task is edited once.
            List<OutlookTask> selected = tasks
                .Where(t => t != null && !string.IsNullOrEmpty(t.Id))
                .Where(t => includeCompleted || t.Status != (int)OlTaskStatus.olTaskComplete)
                .Distinct()
                .ToList();
            if (selected.Count == 0) return result;

            // The suspension is released when the using block ends, even after an error.
            using (ReplanCoordinator.SuspendReplanning(true))
            {
                foreach (OutlookTask task in selected)
                {
                    try
                    {
                        // A null write counts as a failure with no message. An exception,
                        // including Reschedule's ArgumentException, also counts as a failure: the
                        // first message is kept, the error is logged and the loop continues with
                        // the next task.
                        var write = operation(p, task);
                        if (write != null)
                        {
                            p.ApplyTaskEdit(task, write);
                            result.Succeeded++;
                        }
                        else
                        {
                            result.Failed++;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        result.Failed++;
                        if (result.FirstError == null)
                            result.FirstError = ex.Message;
                        Logger.LogError("Task command failed for '" + task.Title + "'.", ex);
                    }
                }
            }

            return result;
        }

        private static DateTime? NormalizeDate(DateTime date)
        {
            // Years before 1900 or from 2100 on mean no date, which covers the DateTime.MinValue
            // that Reschedule stores. A valid date is truncated to midnight.
            if (date.Year < 1900 || date.Year >= 2100) return null;
            return date.Date;
        }
    }
}
