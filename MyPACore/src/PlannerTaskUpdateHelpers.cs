/*
 * Pushes user edits (schedule, status, duration, priority, intensity, reminder, contacts,
 * category) onto the Outlook item behind an OutlookTask, then mirrors them onto the in-memory
 * OutlookTask. Each public update validates its input and normalises or clamps the value. It runs
 * the write inside TryWithTaskItem and updates the local model only when that call returns true.
 * Confirming a review task works differently: it forces a real modification by rewriting the
 * item's duration through zero, and one when it was already zero, back to the original. It then
 * removes the task from _reviewTasks under _reviewTasksLock. Type-specific branches handle only
 * TaskItem and MailItem.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using MyPA;
using MyPA.MachineLearning;
using MyPA.Planning;
using MyPA.Contacts;

namespace MyPA
{
    public partial class Planner
    {
        /// <summary>
        /// Applies the changes expressed by a <see cref="TaskUpdateRequest"/> to the specified task.
        /// </summary>
        /// <param name="outlookTask">The local task representation that should be synchronised.</param>
        /// <param name="request">The update request containing the desired mutations to apply.</param>
        /// <returns><c>true</c> when the Outlook item was updated; otherwise, <c>false</c>.</returns>
        public bool UpdateTask(OutlookTask outlookTask, TaskUpdateRequest request)
        {
            if (outlookTask == null)
            {
                throw new ArgumentNullException(nameof(outlookTask));
            }

            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Returning false here means no Outlook call is made, so callers see "nothing to
            // change" the same way as a failed write.
            if (!request.HasChanges)
            {
                return false;
            }

            var scheduleChange = request.ScheduleChange;
            var changesSchedule = scheduleChange != TaskScheduleChange.None;
            var changesStatus = request.Status.HasValue;

            // Dates are cut to midnight, so times never affect the order check or what is written;
            // a start of 5 March 18:00 and a due of 5 March 09:00 both become 5 March and pass.
            var normalizedStart = request.StartDate?.Date;
            var normalizedDue = request.DueDate?.Date;

            // Only SetSchedule is checked, and only when both dates are given; a SetDueDate change
            // adjusts the start afterwards instead of rejecting it.
            if (scheduleChange == TaskScheduleChange.SetSchedule &&
                normalizedStart.HasValue && normalizedDue.HasValue &&
                normalizedStart.Value > normalizedDue.Value)
            {
                throw new ArgumentException("Start date cannot be after the due date.");
            }

            string updatedEntryId = null;

            // updatedEntryId is captured inside the callback because the status update reassigns
            // the item, and its EntryID later replaces outlookTask.Id.
            var applied = TryWithTaskItem(outlookTask, item =>
            {
                if (changesSchedule)
                {
                    // When a status change follows, the schedule helpers are told not to save, so
                    // the schedule write is not saved separately before UpdateTaskStatus runs.
                    var shouldSave = !changesStatus;

                    if (scheduleChange == TaskScheduleChange.SetDueDate)
                    {
                        if (item is TaskItem taskItem)
                        {
                            ApplyDueDate(taskItem, normalizedDue, shouldSave);
                        }
                        else if (item is MailItem mailItem)
                        {
                            ApplyDueDate(mailItem, normalizedDue, shouldSave);
                        }
                    }
                    else
                    {
                        if (item is TaskItem taskItem)
                        {
                            ApplySchedule(taskItem, normalizedStart, normalizedDue, shouldSave);
                        }
                        else if (item is MailItem mailItem)
                        {
                            ApplySchedule(mailItem, normalizedStart, normalizedDue, shouldSave);
                        }
                    }
                }

                if (changesStatus)
                {
                    item = UpdateTaskStatus(item, request.Status.Value);
                    updatedEntryId = item.EntryID;
                }
            });

            if (!applied)
            {
                return false;
            }

            if (changesSchedule)
            {
                if (scheduleChange == TaskScheduleChange.SetDueDate)
                {
                    // A null due clears both due and start with OutlookNoDate. A set due pulls the
                    // start forward when the start is unset (MinValue) or later than the due: with
                    // start 10th and new due 8th, the start becomes 8th; a start of 3rd stays.
                    outlookTask.DueDate = normalizedDue ?? OutlookNoDate;
                    if (normalizedDue.HasValue)
                    {
                        if (outlookTask.StartDate == DateTime.MinValue ||
                            outlookTask.StartDate > normalizedDue.Value)
                        {
                            outlookTask.StartDate = normalizedDue.Value;
                        }
                    }
                    else
                    {
                        outlookTask.StartDate = OutlookNoDate;
                    }
                }
                else
                {
                    // A full schedule change writes both dates to the model, using
                    // DateTime.MinValue rather than OutlookNoDate for missing ones.
                    outlookTask.StartDate = normalizedStart ?? DateTime.MinValue;
                    outlookTask.DueDate = normalizedDue ?? DateTime.MinValue;
                }
            }

            if (changesStatus)
            {
                var outlookStatus = request.Status.Value;
                // The status is stored as its int value; DateCompleted is set to now only for
                // olTaskComplete and cleared for any other status.
                outlookTask.Status = (int)outlookStatus;
                outlookTask.Id = updatedEntryId;
                outlookTask.DateCompleted = outlookStatus == OlTaskStatus.olTaskComplete ? DateTime.Now : (DateTime?)null;
            }

            return true;
        }

        /// <summary>
        /// Writes the estimated work onto the item and mirrors it on the model only after
        /// TryWithTaskItem succeeds.
        /// </summary>
        public bool UpdateTaskDuration(OutlookTask outlookTask, int durationMinutes)
        {
            if (outlookTask == null)
            {
                throw new ArgumentNullException(nameof(outlookTask));
            }

            // Negative durations clamp to zero, so -15 stores 0 on both the item and the model.
            var minutes = Math.Max(0, durationMinutes);
            var success = TryWithTaskItem(outlookTask, item =>
            {
                SetWorkToDoOnItem(minutes, item);
            });

            if (success)
            {
                outlookTask.EstimatedMinutes = minutes;
            }

            return success;
        }

        /// <summary>
        /// Confirms a review task on the Outlook item and, only on success, drops it from the
        /// review list; without an id there is nothing to locate or remove, so it returns false.
        /// </summary>
        public bool ConfirmReviewTask(OutlookTask outlookTask)
        {
            if (outlookTask == null || string.IsNullOrEmpty(outlookTask.Id))
            {
                return false;
            }

            if (!TryConfirmReviewTaskItem(outlookTask))
            {
                return false;
            }

            // Removal follows a successful confirmation, so a failed one leaves the task in the
            // review list.
            RemoveReviewTaskById(outlookTask.Id);
            return true;
        }

        public bool ConfirmReviewTask(string taskId)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                return false;
            }

            OutlookTask target = null;
            // The lookup runs under _reviewTasksLock and ignores case; only the reference is read
            // inside the lock, and confirmation runs outside it.
            lock (_reviewTasksLock)
            {
                target = _reviewTasks.FirstOrDefault(t =>
                    string.Equals(t.Id, taskId, StringComparison.OrdinalIgnoreCase));
            }

            // An id missing from the list still gets confirmed through a bare OutlookTask carrying
            // just that id, with every other field left at its default.
            if (target == null)
            {
                target = new OutlookTask { Id = taskId };
            }

            return ConfirmReviewTask(target);
        }

        /// <summary>
        /// Batch-confirms a set of review tasks by Outlook entry id, skipping empty and
        /// duplicate ids.
        /// </summary>
        /// <param name="taskIds">Outlook entry ids to promote.</param>
        /// <returns>Number of tasks successfully confirmed.</returns>
        public int ConfirmReviewTasks(IEnumerable<string> taskIds)
        {
            if (taskIds == null)
            {
                return 0;
            }

            var confirmed = 0;
            // The case-insensitive set matches ConfirmReviewTask's comparison, so "ABC" and "abc"
            // are tried once; an id whose confirmation fails is still marked seen.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in taskIds)
            {
                if (string.IsNullOrEmpty(id) || !seen.Add(id))
                {
                    continue;
                }

                if (ConfirmReviewTask(id))
                {
                    confirmed++;
                }
            }

            return confirmed;
        }

        /// <summary>
        /// Both flags must hold: applied is false when TryWithTaskItem fails, and
        /// confirmationSucceeded is false when the modification threw or the item was neither
        /// TaskItem nor MailItem.
        /// </summary>
        private bool TryConfirmReviewTaskItem(OutlookTask outlookTask)
        {
            var confirmationSucceeded = false;
            var applied = TryWithTaskItem(outlookTask, item =>
            {
                confirmationSucceeded = ForceReviewTaskModification(outlookTask, item);
            });

            return applied && confirmationSucceeded;
        }

        /// <summary>
        /// Dispatches on the runtime item type; any other kind reports failure without touching the
        /// item.
        /// </summary>
        private bool ForceReviewTaskModification(OutlookTask outlookTask, object item)
        {
            if (item is TaskItem taskItem)
            {
                return ForceReviewTaskModification(outlookTask, taskItem);
            }

            if (item is MailItem mailItem)
            {
                return ForceReviewTaskModification(outlookTask, mailItem);
            }

            return false;
        }

        private bool ForceReviewTaskModification(OutlookTask outlookTask, TaskItem taskItem)
        {
            // The sequence guarantees at least one save that changes the value and ends at the
            // original: 30 saves 0 then 30, while 0 saves 0, 1, then 0.
            var originalDuration = taskItem.TotalWork;

            try
            {
                ApplyTaskDurationAndSave(taskItem, duration: 0);
                if (originalDuration == 0)
                {
                    ApplyTaskDurationAndSave(taskItem, duration: 1);
                }

                ApplyTaskDurationAndSave(taskItem, originalDuration);

                if (outlookTask != null)
                {
                    // The model takes values read back from the item after the final save,
                    // including its new modification time.
                    outlookTask.EstimatedMinutes = taskItem.TotalWork;
                    outlookTask.LastModified = taskItem.LastModificationTime;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to confirm review task {taskItem.EntryID}.", ex);
                // Best-effort restore of the original duration after the error is logged; any
                // failure here is swallowed and the method still returns false.
                try
                {
                    taskItem.TotalWork = originalDuration;
                    taskItem.Save();
                }
                catch
                {
                }

                return false;
            }
        }

        private bool ForceReviewTaskModification(OutlookTask outlookTask, MailItem mailItem)
        {
            // Same 0, optional 1, original sequence for mail items, but only the final save
            // records a sweep example, so the intermediate writes produce none.
            var originalDuration = GetMailItemTaskDuration(mailItem);

            try
            {
                ApplyMailDurationAndSave(mailItem, duration: 0, recordSweep: false);
                if (originalDuration == 0)
                {
                    ApplyMailDurationAndSave(mailItem, duration: 1, recordSweep: false);
                }

                ApplyMailDurationAndSave(mailItem, originalDuration, recordSweep: true);

                if (outlookTask != null)
                {
                    // Unlike the task branch, EstimatedMinutes comes from the value read before
                    // the writes, not re-read from the item.
                    outlookTask.EstimatedMinutes = originalDuration;
                    outlookTask.LastModified = mailItem.LastModificationTime;
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to confirm review mail {mailItem.EntryID}.", ex);
                try
                {
                    // The restore passes recordSweep false, so a failed confirmation records no
                    // example.
                    ApplyMailDurationAndSave(mailItem, originalDuration, recordSweep: false);
                }
                catch
                {
                }

                return false;
            }
        }

        private void ApplyTaskDurationAndSave(TaskItem taskItem, int duration)
        {
            taskItem.TotalWork = duration;
            taskItem.Save();
        }

        /// <summary>
        /// Sets the duration and saves; with recordSweep it also records a learning example from
        /// the saved state.
        /// </summary>
        private void ApplyMailDurationAndSave(MailItem mailItem, int duration, bool recordSweep)
        {
            SetMailItemTaskDuration(duration, mailItem);
            mailItem.Save();

            if (recordSweep)
            {
                // The example is marked with a Flag outcome; if Capture returns null, ApplyOutcome
                // is skipped but RecordSweepExample is still called with null.
                var sweepExample = MyPA.MachineLearning.SweepLearningExample.Capture(mailItem, null, null);
                sweepExample?.ApplyOutcome(SweepAction.Flag, mailItem, null, true);
                RecordSweepExample(sweepExample, true);
            }
        }

        private void RemoveReviewTaskById(string taskId)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                return;
            }

            lock (_reviewTasksLock)
            {
                // Every entry with a matching id is removed, ignoring case, so duplicates go too;
                // entries with null ids are kept.
                _reviewTasks.RemoveAll(t => t.Id != null && string.Equals(t.Id, taskId, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Persists a user-driven priority override back to Outlook.
        /// </summary>
        /// <param name="outlookTask">The review task whose priority should be updated.</param>
        /// <param name="priority">The new priority value (0=Low, 1=Normal, 2=High).</param>
        /// <returns><c>true</c> when the Outlook item was updated; otherwise, <c>false</c>.</returns>
        public bool UpdateTaskPriority(OutlookTask outlookTask, int priority)
        {
            if (outlookTask == null)
            {
                throw new ArgumentNullException(nameof(outlookTask));
            }

            // Out-of-range values clamp to the 0–2 range: 5 becomes 2 and -1 becomes 0.
            var clamped = Math.Max(0, Math.Min(2, priority));
            var success = TryWithTaskItem(outlookTask, item =>
            {
                SetItemPriority(item, clamped);
            });

            if (success)
            {
                outlookTask.Priority = clamped;
            }

            return success;
        }

        /// <summary>
        /// Persists the clarity intensity (0=Clear, 1=Mixed, 2=Dense) onto the Outlook item.
        /// </summary>
        public bool UpdateTaskIntensity(OutlookTask outlookTask, int level)
        {
            if (outlookTask == null)
            {
                throw new ArgumentNullException(nameof(outlookTask));
            }

            // Same clamping as priority, so the stored level is always 0, 1 or 2.
            var clamped = Math.Max(0, Math.Min(2, level));
            var success = TryWithTaskItem(outlookTask, item =>
            {
                SetIntensityOnItem(clamped, item);
            });

            if (success)
            {
                outlookTask.Intensity = clamped;
            }

            return success;
        }

        /// <summary>
        /// Writes the reminder through the gateway and mirrors it on the model after success; a
        /// null reminderTime is passed through unchanged to both.
        /// </summary>
        public bool UpdateTaskReminder(OutlookTask outlookTask, DateTime? reminderTime)
        {
            if (outlookTask == null)
            {
                throw new ArgumentNullException(nameof(outlookTask));
            }

            var success = TryWithTaskItem(outlookTask, item =>
            {
                OutlookPlanningGateway.WriteReminder(item, reminderTime);
            });

            if (success)
            {
                outlookTask.ReminderTime = reminderTime;
            }

            return success;
        }

        /// <summary>
        /// Writes the given declared-contact keys, normalised, to the Outlook item and saves it.
        /// The task's DeclaredContacts are updated only when the write and save succeeded.
        /// </summary>
        public bool UpdateTaskContacts(OutlookTask outlookTask, IReadOnlyList<string> keys)
        {
            if (outlookTask == null)
            {
                throw new ArgumentNullException(nameof(outlookTask));
            }

            // Keys are normalised once before the write, so the item and the model receive the
            // same list.
            var normalised = MyPA.Contacts.ContactList.Normalise(keys);
            var written = false;
            // Success needs both TryWithTaskItem and the written flag, because the callback
            // returns early without saving when WriteDeclaredContacts reports false; the model
            // then stays unchanged.
            var success = TryWithTaskItem(outlookTask, item =>
            {
                if (!OutlookPlanningGateway.WriteDeclaredContacts(item, normalised))
                {
                    return;
                }

                item.Save();
                written = true;
            }) && written;

            if (success)
            {
                outlookTask.DeclaredContacts = normalised;
            }

            return success;
        }

        public bool UpdateTaskCategory(OutlookTask outlookTask, string category)
        {
            if (outlookTask == null)
            {
                throw new ArgumentNullException(nameof(outlookTask));
            }

            // Blank or whitespace-only input becomes the empty string, and other values are
            // trimmed: " Work " becomes "Work".
            var normalized = string.IsNullOrWhiteSpace(category) ? string.Empty : category.Trim();
            var success = TryWithTaskItem(outlookTask, item =>
            {
                // Only TaskItem and MailItem get the category written and saved; for other kinds
                // nothing is written, yet the model is still updated whenever TryWithTaskItem
                // returns true.
                if (item is TaskItem taskItem)
                {
                    taskItem.Categories = normalized;
                    taskItem.Save();
                }
                else if (item is MailItem mailItem)
                {
                    mailItem.Categories = normalized;
                    mailItem.Save();
                }
            });

            if (success)
            {
                outlookTask.Category = normalized;
            }

            return success;
        }
    }
}
