/*
 * Handles Outlook items through COM on behalf of the planner: moving a task or flagged mail to
 * next week, finding the new occurrence Outlook creates when a recurring task is completed,
 * running callbacks against live task and appointment items, and listing and opening an email
 * task's attachments. Most methods resolve an item by entry id, act on it inside a callback, and
 * release each COM object they obtained in a finally block. Attachment lists are cached on the
 * task, and the 1-based positions stored in that list are what the open method later uses.
 * Appointment editing and deletion are gated by CanModifyAppointment, and a successful delete also
 * removes the appointment from the local store.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MyPA.Planning;
using Folder = Microsoft.Office.Interop.Outlook.Folder;
using Items = Microsoft.Office.Interop.Outlook.Items;
using MailItem = Microsoft.Office.Interop.Outlook.MailItem;
using MAPIFolder = Microsoft.Office.Interop.Outlook.MAPIFolder;
using OlDefaultFolders = Microsoft.Office.Interop.Outlook.OlDefaultFolders;
using TaskItem = Microsoft.Office.Interop.Outlook.TaskItem;

namespace MyPA
{
    public partial class Planner
    {
        /// <summary>
        /// Defers the item to next week, by setting the start date to the first working day of next week
        /// and keeping the due date no earlier than that day.
        /// </summary>
        /// <param name="item">An Outlook task or flagged mail item with a due date.</param>
        private void DeferNextWeek(dynamic item)
        {
            DateTime today = DateTime.Today;

            // Steps back five days from the end of next week as SweepScheduleHelper reports it,
            // and FindNextWorkingDay turns that day and the item's task set id into the new start
            // date.
            DateTime nextWeek = SweepScheduleHelper.GetEndOfNextWeek(today);
            DateTime myday = nextWeek.AddDays(-5);
            dynamic taskSetNumber = GetTaskSetId(item);

            dynamic nextMyday = FindNextWorkingDay(myday, taskSetNumber);

            // A due year below 2100 means a real due date, since Outlook represents "none" with a
            // far-future date. The start must be today or earlier, or likewise unset; a task
            // already starting in the future is left as it is.
            if (item is TaskItem task &&
                task.DueDate.Year < 2100 && (task.StartDate <= today || task.StartDate.Year > 2100))
            {
                // The due date becomes the later of the old due date and the new start. If the old
                // due date falls before the new start, it moves up to the new start; if it falls
                // after, it is kept.
                DateTime nextDueDate = task.DueDate;
                task.StartDate = nextMyday;
                task.DueDate = nextDueDate > nextMyday
                    ? nextDueDate
                    : nextMyday;
                task.Save();
                return;
            }
            // Here an unset start date, being a far-future year, is later than today, so a flagged
            // mail passes only when its start is set and not in the future.
            if (item is MailItem mailItem &&
                mailItem.TaskDueDate.Year < 2100 && mailItem.TaskStartDate <= today)
            {
                DateTime nextDueDate = mailItem.TaskDueDate;
                mailItem.TaskStartDate = nextMyday;
                mailItem.TaskDueDate = nextDueDate > nextMyday
                    ? nextDueDate
                    : nextMyday;
                // Only the mail branch clears the reminder; the task branch leaves the task's
                // reminder as it was.
                mailItem.ReminderSet = false;
                mailItem.Save();
            }
        }

        /// <summary>
        /// Checks an Outlook item to see whether it is a sent mail item.
        /// </summary>
        private static bool IsSentMailItem(MailItem mailItem)
        {
            // A null item and any exception while reading the property both give false, so a
            // caller never sees an exception from this check.
            if (mailItem == null)
            {
                return false;
            }
            try
            {
                // Sent items have no received-by name.
                return mailItem.ReceivedByName == null;
            }
            catch
            {
                // e.g. the item has been deleted. We should assume it is not sent.
                return false;
            }
        }

        /// <summary>
        /// Reads an Outlook task by its store entry id.
        /// </summary>
        public OutlookTask LoadTaskById(string entryId)
        {
            // The two method groups let the reader attach the account entry id and task set id to
            // the OutlookTask it builds.
            return Outlook.ReadTaskById(entryId, GetAccountEntryIdFromItem, GetTaskSetId);
        }

        /// <summary>
        /// Finds the next occurrence of a recurring task after an occurrence of it was completed.
        /// </summary>
        /// <remarks>
        /// The next occurrence is looked up by subject in the folder of the completed task: the most recently
        /// created task that is recurring, not complete and not one of the excluded ids.
        /// </remarks>
        /// <param name="completedTask">The task as it was before it was completed.</param>
        /// <param name="excludedIds">
        /// Entry ids already on the board.
        /// The task just completed is excluded by its id as well as being checked <c>Complete</c>.
        /// </param>
        public OutlookTask FindRegeneratedRecurringTask(OutlookTask completedTask, ISet<String> excludedIds)
        {
            // Returns before touching Outlook when there is no id to resolve.
            if (completedTask == null || String.IsNullOrEmpty(completedTask.Id))
            {
                return null;
            }

            dynamic existing = null;
            try
            {
                // The completed task is resolved again to learn its current subject and containing
                // folder; if the id no longer resolves, there is nothing to search.
                existing = _outlookApp.Session.GetItemFromID(completedTask.Id, Type.Missing);
            }
            catch
            {
                // The id we have no longer resolves.
                return null;
            }
            var task = existing as TaskItem;
            if (task == null)
            {
                // Released here because the finally block below, which would otherwise release it,
                // is not reached on this path.
                SafeRelease(existing);
                return null;
            }

            // Every COM reference taken from here on is released in the finally block, in the
            // reverse order it was obtained, including on the early returns inside the try.
            OutlookTask result = null;
            MAPIFolder folder = null;
            Items items = null;
            Items matches = null;
            try
            {
                string subject = task.Subject;
                folder = task.Parent as MAPIFolder;
                if (folder == null || String.IsNullOrEmpty(subject))
                {
                    return null;
                }

                items = folder.Items;
                // Only the one subject needs examining, rather than enumerating a folder that
                // can be large. An apostrophe must be doubled inside a query string.
                matches = items.Restrict("[Subject] = '" + subject.Replace("'", "''") + "'");

                DateTime newestCreated = DateTime.MinValue;
                int matchCount = 0;
                foreach (dynamic match in matches)
                {
                    var candidate = match as TaskItem;
                    if (candidate == null)
                    {
                        // Items that are not tasks are released and skipped without being counted.
                        SafeRelease(match);
                        continue;
                    }
                    try
                    {
                        // The count includes rejected candidates, so the log below reports how
                        // many items matched the subject rather than how many were usable.
                        matchCount++;

                        string candidateId = candidate.EntryID;
                        string rejected = null;
                        // Conditions are checked in this order and only the first failing reason
                        // is logged. The id comparisons ignore case.
                        if (candidate.Complete)
                        {
                            rejected = "already complete";
                        }
                        else if (!candidate.IsRecurring)
                        {
                            rejected = "not recurring";
                        }
                        else if (String.IsNullOrEmpty(candidateId))
                        {
                            rejected = "no entry id";
                        }
                        else if (String.Equals(candidateId, completedTask.Id, StringComparison.OrdinalIgnoreCase))
                        {
                            rejected = "is the task just completed";
                        }
                        else if (excludedIds != null && excludedIds.Contains(candidateId))
                        {
                            rejected = "already on the board";
                        }

                        if (rejected != null)
                        {
                            Logger.LogVerbose("Regenerated-occurrence search skipped a candidate: " + rejected + ".");
                            // The continue still runs the finally block, so a rejected candidate
                            // is released too.
                            continue;
                        }

                        DateTime created = candidate.CreationTime;
                        // Keeps the most recently created candidate; on a tie the one seen first
                        // stays. For example, candidates created at 09:00 and 10:00 leave the
                        // 10:00 one. The task is read into an OutlookTask while the COM object is
                        // still live, before the finally releases it.
                        if (result == null || created > newestCreated)
                        {
                            result = OutlookPlanningGateway.ReadTask(candidate, GetAccountEntryIdFromItem(candidate), GetTaskSetId(candidate));
                            newestCreated = created;
                        }
                    }
                    finally
                    {
                        SafeRelease(candidate);
                    }
                }
                if (result == null)
                {
                    Logger.LogInfo($"Regenerated-occurrence search examined {matchCount} item(s) matching " +
                        $"subject '{subject}' and found no usable next occurrence.");
                }
            }
            catch (Exception ex)
            {
                // An exception is logged rather than thrown, and whatever result had been chosen
                // before it is still returned.
                Logger.LogError("Failed to locate regenerated recurring task.", ex);
            }
            finally
            {
                SafeRelease(matches);
                SafeRelease(items);
                SafeRelease(folder);
                // task is the same object as existing, so this single release covers both.
                SafeRelease(existing);
            }
            return result;
        }

        /// <summary>
        /// Runs an update action against a live copy of the Outlook task.
        /// </summary>
        /// <param name="outlookTask">The task to update, found by its id.</param>
        /// <param name="action">The action to perform against the Outlook item. For a task item, mutate the item inside of <code>action</code>.</param>
        /// <returns>Whether the task item was successfully opened (true), or not opened (false).</returns>
        public bool TryWithTaskItem(OutlookTask outlookTask, Action<dynamic> action)
        {
            if (outlookTask == null)
            {
                throw new ArgumentNullException(nameof(outlookTask));
            }
            // The result is whatever Outlook.WithTaskItem reports; this method checks only that
            // the task is not null.
            return Outlook.WithTaskItem(outlookTask.Id, action);
        }

        public bool TryWithAppointmentItem(OutlookAppointment outlookAppointment, Action<dynamic> action)
        {
            if (outlookAppointment == null)
            {
                throw new ArgumentNullException(nameof(outlookAppointment));
            }
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }
            // An empty id cannot be resolved, so it fails before asking Outlook.
            if (String.IsNullOrEmpty(outlookAppointment.Id))
            {
                return false;
            }
            if (outlookAppointment.OutlookItem != null)
            {
                // The appointment already holds its item; it is used as it is and not released here.
                action(outlookAppointment.OutlookItem);
                return true;
            }
            // Resolved by id only when the appointment carries no item of its own; this item is
            // owned here and released below.
            dynamic item = Outlook.ResolveAppointment(outlookAppointment.Id);
            if (item == null)
            {
                return false;
            }
            try
            {
                action(item);
                return true;
            }
            finally
            {
                // The release runs even if action throws; the exception then propagates to the
                // caller.
                if (item != null && Marshal.IsComObject(item))
                {
                    Marshal.ReleaseComObject(item);
                }
            }
        }

        public IReadOnlyList<OutlookTaskAttachment> GetTaskAttachments(OutlookTask outlookTask)
        {
            if (outlookTask == null)
            {
                throw new ArgumentNullException(nameof(outlookTask));
            }

            // Only email-backed tasks have attachments to read; every other type is given an empty
            // array that is also cached.
            if (outlookTask.Type != OutlookTaskType.ReceivedEmail && outlookTask.Type != OutlookTaskType.SentEmail)
            {
                outlookTask.Attachments = Array.Empty<OutlookTaskAttachment>();
                return outlookTask.Attachments;
            }

            // Any non-null value is a cached result. Empty results are stored as an empty array
            // rather than null, so a mail with no attachments is not queried again.
            if (outlookTask.Attachments != null)
            {
                return outlookTask.Attachments;
            }

            List<OutlookTaskAttachment> attachments = null;
            // The boolean result is ignored; if the item cannot be opened, attachments stays null
            // and an empty array is cached below.
            TryWithTaskItem(outlookTask, item =>
            {
                dynamic attachmentCollection = null;
                try
                {
                    // A failure to read the collection leaves it null, which is treated the same
                    // as having no attachments.
                    attachmentCollection = item.Attachments;
                }
                catch
                {
                }

                try
                {
                    if (attachmentCollection == null || attachmentCollection.Count == 0)
                    {
                        attachments = new List<OutlookTaskAttachment>();
                        return;
                    }

                    var loadedAttachments = new List<OutlookTaskAttachment>();
                    // Outlook attachment collections are 1-based, so the index runs from 1 to
                    // Count inclusive.
                    for (int index = 1; index <= attachmentCollection.Count; index++)
                    {
                        dynamic attachment = null;
                        try
                        {
                            attachment = attachmentCollection[index];
                        }
                        catch
                        {
                            // A failed read is skipped while the index still advances, so each
                            // stored index stays the attachment's position in the Outlook
                            // collection.
                            continue;
                        }

                        try
                        {
                            // Hidden attachments are skipped without renumbering; if attachment 2
                            // is not displayed, the list holds indexes 1 and 3, which
                            // OpenTaskAttachment uses directly.
                            if (!ShouldDisplayAttachment(attachment))
                            {
                                continue;
                            }

                            string name = null;
                            try
                            {
                                name = attachment.DisplayName;
                            }
                            catch
                            {
                            }

                            // The name falls back from DisplayName to FileName to a generated
                            // label, so the third attachment with neither becomes "Attachment 3".
                            if (string.IsNullOrWhiteSpace(name))
                            {
                                try
                                {
                                    name = attachment.FileName;
                                }
                                catch
                                {
                                }
                            }

                            if (string.IsNullOrWhiteSpace(name))
                            {
                                name = string.Format("Attachment {0}", index);
                            }

                            loadedAttachments.Add(new OutlookTaskAttachment(index, name));
                        }
                        finally
                        {
                            if (attachment != null)
                            {
                                // Released in the finally, so attachments that were skipped by
                                // continue are released as well.
                                Marshal.ReleaseComObject(attachment);
                            }
                        }
                    }

                    attachments = loadedAttachments;
                }
                finally
                {
                    if (attachmentCollection != null)
                    {
                        Marshal.ReleaseComObject(attachmentCollection);
                    }
                }
            });

            if (attachments == null || attachments.Count == 0)
            {
                outlookTask.Attachments = Array.Empty<OutlookTaskAttachment>();
                return outlookTask.Attachments;
            }

            outlookTask.Attachments = attachments;
            return outlookTask.Attachments;
        }

        public bool OpenTaskAttachment(OutlookTask outlookTask, OutlookTaskAttachment attachment)
        {
            if (outlookTask == null)
            {
                throw new ArgumentNullException(nameof(outlookTask));
            }
            if (attachment == null)
            {
                throw new ArgumentNullException(nameof(attachment));
            }
            // Indexes come from the 1-based Outlook collection, so anything below 1 cannot name an
            // attachment.
            if (attachment.Index < 1)
            {
                return false;
            }

            bool opened = false;
            // opened is set only inside the callback, so it stays false when the task item cannot
            // be opened.
            TryWithTaskItem(outlookTask, item =>
            {
                dynamic attachmentCollection = null;
                dynamic itemAttachment = null;
                try
                {
                    attachmentCollection = item.Attachments;
                }
                catch
                {
                }

                try
                {
                    // An index past the end of the collection, for example after attachments were
                    // removed since the list was loaded, opens nothing.
                    if (attachmentCollection == null || attachmentCollection.Count < attachment.Index)
                    {
                        return;
                    }

                    try
                    {
                        itemAttachment = attachmentCollection[attachment.Index];
                    }
                    catch
                    {
                        itemAttachment = null;
                    }

                    if (itemAttachment == null)
                    {
                        return;
                    }

                    try
                    {
                        // An empty path from CreateTemporaryAttachmentPath leaves the attachment
                        // unopened and opened false.
                        string tempPath = CreateTemporaryAttachmentPath(itemAttachment, attachment);
                        if (string.IsNullOrEmpty(tempPath))
                        {
                            return;
                        }

                        itemAttachment.SaveAsFile(tempPath);
                        // The file is saved first and then opened through the shell, which hands
                        // it to the program registered for its extension.
                        Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });
                        opened = true;
                    }
                    catch (Exception ex)
                    {
                        // A failure while saving or starting the file is logged, and opened stays
                        // false.
                        Logger.LogError("Unable to open attachment.", ex);
                    }
                }
                finally
                {
                    // The attachment is released before the collection it came from.
                    if (itemAttachment != null)
                    {
                        Marshal.ReleaseComObject(itemAttachment);
                    }
                    if (attachmentCollection != null)
                    {
                        Marshal.ReleaseComObject(attachmentCollection);
                    }
                }
            });

            return opened;
        }

        /// <summary>
        /// Whether an appointment is one the user can edit and delete.
        /// </summary>
        /// <remarks>
        /// Opening or deleting an appointment resolves it again by its id. An occurrence generated from a recurring
        /// series has no item of its own - its id names the master, and acting on the master through it would act on
        /// the whole series - so a generated occurrence is left alone.
        /// </remarks>
        internal static bool CanModifyAppointment(OutlookAppointment outlookAppointment)
        {
            return outlookAppointment != null && !outlookAppointment.Generated && !String.IsNullOrEmpty(outlookAppointment.Id);
        }

        public bool OpenAppointmentForEditing(OutlookAppointment outlookAppointment, Action<dynamic> activate = null)
        {
            if (!CanModifyAppointment(outlookAppointment))
            {
                Logger.LogVerbose("Refusing to open an appointment that is not the user's to edit.");
                return false;
            }

            // The result is TryWithAppointmentItem's: false when the item cannot be found, true
            // once the callback has run.
            return TryWithAppointmentItem(outlookAppointment, item =>
            {
                dynamic inspector = item.GetInspector;
                // Passing false shows the inspector non-modally, so the call returns straight
                // away; activate then receives the inspector.
                inspector.Display(false);
                activate?.Invoke(inspector);
            });
        }

        public bool DeleteAppointment(OutlookAppointment outlookAppointment)
        {
            if (!CanModifyAppointment(outlookAppointment))
            {
                Logger.LogVerbose("Refusing to delete an appointment that is not the user's to delete.");
                return false;
            }

            // deleted is true only if the item was resolved and Delete returned without throwing.
            bool deleted = TryWithAppointmentItem(outlookAppointment, item => item.Delete());
            if (deleted)
            {
                Logger.LogInfo($"Deleted appointment '{outlookAppointment.Title}'.");
                // The store entry is removed only after Outlook has deleted the item.
                ForgetAppointment(outlookAppointment);
            }
            return deleted;
        }

        private void ForgetAppointment(OutlookAppointment outlookAppointment)
        {
            if (String.IsNullOrEmpty(outlookAppointment?.Id))
            {
                return;
            }
            // The removal is tagged with ChangeOrigin.Outlook, marking the change as coming from
            // the Outlook side.
            _store.Remove(outlookAppointment.Id, ChangeOrigin.Outlook);
        }
    }
}
