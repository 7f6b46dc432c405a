/*
 * Attaches emails to an Outlook task or mail, and defers the start dates of selected items.
 * BuildAttachTargetList reads a store's To-Do folder into descriptors that hold entry and store
 * IDs. ResolveAttachTarget turns such a descriptor back into an Outlook item.
 * AttachEmailsToTargetInternal embeds each mail into that item, notes it in the body, archives the
 * mail and shows the changed item. DeferTomorrow and DeferNextWeek run a per-item date shift over
 * every selected item through ForEachSelectedItem, with a wait cursor shown meanwhile.
 */
namespace MyPA {
    using Microsoft.Office.Interop.Outlook;
    using MyPA.Planning;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http.Headers;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using DataFormats = System.Windows.Forms.DataFormats;
    using Task = System.Threading.Tasks.Task;

    public partial class Planner {

        /// <summary>
        /// Returns false without touching any mail when the target is neither a TaskItem nor a
        /// MailItem. Otherwise it returns true, even for an empty mailList, in which case the
        /// target is still saved and displayed unchanged.
        /// </summary>
        private bool AttachEmailsToTargetInternal (IEnumerable<MailItem> mailList, object target) {
            var taskTarget = target as TaskItem;
            var mailTarget = target as MailItem;
            if (taskTarget == null && mailTarget == null) {
                return false;
            }

            // Set attachment.
            foreach (var mail in mailList) {
                if (taskTarget != null) {
                    taskTarget.Attachments.Add (mail, OlAttachmentType.olEmbeddeditem, Type.Missing, mail.Subject);
                    taskTarget.Body += $"\r\nAttached email: {mail.Subject}";
                } else {
                    mailTarget.Attachments.Add (mail, OlAttachmentType.olEmbeddeditem, Type.Missing, mail.Subject);
                    mailTarget.Body += $"\r\nAttached email: {mail.Subject}";
                }

                // Each mail is archived only after it has been embedded, so the attachment is
                // taken from the item before it moves.
                MoveItemToArchive (mail, true);
            }

            // Failures while saving or opening the inspector are swallowed, so the method still
            // reports true.
            try {
                taskTarget?.Save ();
                mailTarget?.Save ();

                // Display changes as well.
                if (taskTarget != null) {
                    // Display(false) opens the item window non-modally, so the call returns
                    // without waiting for the user.
                    taskTarget.GetInspector.Display (false);
                } else if (mailTarget != null) {
                    mailTarget.GetInspector.Display (false);
                }
            } catch {
                // Just doing our best effort.
            }
            return true;
        }

        /// <summary>
        /// Returns null when there is no descriptor, no Outlook session or no entry ID, and also,
        /// after logging, when the lookup throws; callers get either an item or null, never an
        /// exception.
        /// </summary>
        private object ResolveAttachTarget (AttachTargetDescriptor descriptor) {
            if (descriptor == null || _outlookApp?.Session == null || string.IsNullOrEmpty (descriptor.EntryId)) {
                return null;
            }

            try {
                // The store ID limits the lookup to the store recorded in the descriptor, as
                // filled in by BuildAttachTargetList.
                return _outlookApp.Session.GetItemFromID (descriptor.EntryId, descriptor.StoreId);
            } catch (System.Exception ex) {
                Logger.LogError ("Unable to resolve attach target", ex);
                return null;
            }
        }

        /// <summary>
        /// An empty array means there was no store, no To-Do folder or no table. If reading fails
        /// midway, the error is logged and the descriptors gathered so far are returned.
        /// </summary>
        private IReadOnlyList<AttachTargetDescriptor> BuildAttachTargetList (Store store, bool excludeCompletedTasks) {
            if (store == null) {
                return Array.Empty<AttachTargetDescriptor> ();
            }

            Folder folder = null;
            Table table = null;
            var descriptors = new List<AttachTargetDescriptor> ();

            try {
                folder = store.GetDefaultFolder (OlDefaultFolders.olFolderToDo) as Folder;
                if (folder == null) {
                    return Array.Empty<AttachTargetDescriptor> ();
                }

                // When completed tasks are excluded, the table is restricted to rows whose Status
                // is not 2; otherwise Type.Missing leaves it unfiltered.
                object filter = excludeCompletedTasks ? "[Status] <> 2" : Type.Missing;
                table = folder.GetTable (filter, Type.Missing);
                if (table == null) {
                    return Array.Empty<AttachTargetDescriptor> ();
                }

                // Only these three columns are read from each row, so they are added before the
                // first GetNextRow.
                table.Columns.Add ("EntryID");
                table.Columns.Add ("Subject");
                table.Columns.Add ("MessageClass");

                while (!table.EndOfTable) {
                    Row row = null;
                    try {
                        row = table.GetNextRow ();
                        var entryId = row?["EntryID"] as string;
                        // Rows without an entry ID are skipped, since ResolveAttachTarget would
                        // return null for such a descriptor.
                        if (string.IsNullOrEmpty (entryId)) {
                            continue;
                        }

                        var subject = row?["Subject"] as string;
                        var messageClass = row?["MessageClass"] as string;
                        descriptors.Add (new AttachTargetDescriptor (entryId, subject, messageClass, store.StoreID));
                    } finally {
                        // Each row's COM object is released in the finally, including when the row
                        // is skipped by continue.
                        if (row != null) {
                            Marshal.ReleaseComObject (row);
                            row = null;
                        }
                    }
                }
            } catch (System.Exception ex) {
                Logger.LogError ("Unable to build attach target list", ex);
            } finally {
                if (table != null) {
                    Marshal.ReleaseComObject (table);
                    table = null;
                }
                if (folder != null) {
                    Marshal.ReleaseComObject (folder);
                    folder = null;
                }
            }

            return descriptors;
        }

        public void DeferTomorrow () {
            Logger.LogCommand ("Defer start until tomorrow");
            Cursor.Current = Cursors.WaitCursor;
            ForEachSelectedItem (item => DeferTomorrow (item));
            Cursor.Current = Cursors.Default;
        }

        private void DeferTomorrow (dynamic item) {
            var today = DateTime.Today;
            var taskSetId = GetTaskSetId (item);
            // The target day depends on the item's task set as well as on today, and it is
            // computed even when the item is neither a task nor a mail.
            var targetWorkingDay = FindNextWorkingDay (today, taskSetId);

            TaskItem task = item as TaskItem;
            if (task != null) {
                // Only tasks with a due year below 2100 are moved. A task due later falls through
                // to the mail branch, where the cast fails and nothing changes.
                if (task.DueDate.Year < 2100) {
                    if (task.StartDate <= today || task.StartDate.Year > 2100) {
                        // It is unclear whether the start date is because of the user sets or the application during the last task creation from a set.
                        // We set the new start date depending on the due date and the start date. If the task is in the far future, we will change it also.
                        var dueDate = task.DueDate;
                        task.StartDate = targetWorkingDay;
                        // The due date never ends up before the new start: with a target of
                        // Tuesday, a Monday due date becomes Tuesday while a Friday one stays
                        // Friday.
                        task.DueDate = dueDate > targetWorkingDay ? dueDate : targetWorkingDay;
                        task.Save ();
                    }
                    return;
                }
            }

            MailItem mail = item as MailItem;
            if (mail != null) {
                if (mail.TaskStartDate <= today || mail.TaskStartDate.Year > 2100) {
                    // It is unclear whether the start date is because of the user sets or the application during the last task creation from a set.
                    // We set the new start date depending on the due date and the start date. If the task is in the far future, we will change it also.
                    var dueDate = mail.TaskDueDate;
                    // Unlike the task branch, a flagged mail also has its reminder turned off when
                    // it is deferred.
                    mail.ReminderSet = false;
                    mail.TaskStartDate = targetWorkingDay;
                    mail.TaskDueDate = dueDate > targetWorkingDay ? dueDate : targetWorkingDay;
                    mail.Save ();
                }
            }
        }

        /// <summary>
        /// Uses the same logging, wait-cursor and per-selection flow as DeferTomorrow, applying
        /// DeferNextWeek to each selected item.
        /// </summary>
        public void DeferNextWeek () {
            Logger.LogCommand ("Defer start until next week");
            Cursor.Current = Cursors.WaitCursor;
            ForEachSelectedItem (item => DeferNextWeek (item));
            Cursor.Current = Cursors.Default;
        }

    }
}
