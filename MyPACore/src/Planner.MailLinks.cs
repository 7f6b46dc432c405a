using HtmlAgilityPack;
using MyPA.Planning;
using Newtonsoft.Json;
using Office = Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Image = System.Drawing.Image;
using Match = System.Text.RegularExpressions.Match;
using Point = System.Drawing.Point;
using MyPA.MachineLearning;
using System.Threading.Tasks;

namespace MyPA
{
    // ─── Linking: emails to tasks and events ────────────────────────────────────────────────────
    public partial class Planner
    {
        /// <summary>
        /// Links an email to a task by stamping the task's key on the message. An email that is
        /// itself a task on the board is handed to the drain instead. Any task flag on the email is
        /// cleared first.
        ///
        /// When [archive] is set the email is also moved to the archive.
        /// </summary>
        public bool LinkMailToTask(Office.MailItem mail, string taskKey, bool archive)
        {
            if (mail == null || string.IsNullOrEmpty(taskKey)) { return false; }

            // An email that is itself a task on the board goes through the drain.
            string entryId = null;
            // Reading EntryID can throw on an item not yet saved; a null id just means the drain
            // check is skipped.
            try { entryId = mail.EntryID; } catch { }
            if (!string.IsNullOrEmpty(entryId) && Drain != null && _store.GetTaskEntry(entryId) != null)
            {
                // The drain owns flag clearing for board email-tasks; returning here skips the
                // stamp, save and archive below, so the drain gets the archive choice and the key
                // with it.
                Drain.ClearTaskFlag(entryId, archive, taskKey);
                return true;
            }

            try
            {
                // The flag is cleared before the stamp so the saved message carries the link
                // without also showing as a flagged task, and the reminder is switched off with
                // it.
                if (mail.IsMarkedAsTask)
                {
                    mail.ClearTaskFlag();
                    mail.ReminderSet = false;
                }

                OutlookPlanningGateway.WriteLinkedTask(mail, taskKey);
                // Saved before archiving so the stamp travels with the message when it moves.
                mail.Save();

                if (archive)
                {
                    dynamic moved = MoveItemToArchive(mail, false);
                    // The move may hand back a new COM object for the moved item; only that one is
                    // released here, never the caller's mail.
                    if (moved != null && !ReferenceEquals(moved, mail) && Marshal.IsComObject(moved))
                    {
                        Marshal.ReleaseComObject(moved);
                    }
                }

                return true;
            }
            catch (System.Exception ex)
            {
                Logger.LogError("Could not link the email '" + SafeSubject(mail) + "' to a task.", ex);
                return false;
            }
        }

        /// <summary>
        /// Carries out a sweep suggestion that links the mail to an appointment or to a task: the
        /// outcome is recorded, the mail's category updated, the mail marked read, and then it is
        /// linked and archived.
        /// </summary>
        private bool ApplySweepLink(Office.MailItem mail, SweepSuggestion suggestion,
            MyPA.MachineLearning.SweepLearningExample capture, IDictionary<string, OutlookTask> promotedInThisBatch)
        {
            if (suggestion?.LinksToAppointment == true)
            {
                // The outcome is recorded before the link is tried, so a failed link still counts
                // as an archive example for learning.
                capture?.ApplyOutcome(SweepAction.Archive, mail, suggestion, true);
                RecordSweepExample(capture, false);
                UpdateMailCategory(mail, suggestion);
                EnsureMailItemIsRead(mail);
                var meeting = LinkMailToAppointment(mail, suggestion.LinkAppointmentKey, archive: true);

                if (meeting)
                {
                    Logger.LogInfo($"Smart Sweep: linked '{suggestion.Subject}' to the appointment '{suggestion.LinkTaskTitle}'.");
                }
                return meeting;
            }

            // Resolution runs before anything is recorded, so a suggestion whose task cannot be
            // found leaves the mail, its category and its read state untouched.
            string taskKey = ResolveSweepLinkTarget(suggestion, promotedInThisBatch, out var taskTitle);
            if (string.IsNullOrEmpty(taskKey))
            {
                Logger.LogError($"Smart Sweep: the task to link '{suggestion?.Subject}' to could not be found; left it where it is.");
                return false;
            }

            capture?.ApplyOutcome(SweepAction.Archive, mail, suggestion, true);
            RecordSweepExample(capture, false);
            UpdateMailCategory(mail, suggestion);
            EnsureMailItemIsRead(mail);
            var linked = LinkMailToTask(mail, taskKey, archive: true);

            if (linked)
            {
                Logger.LogInfo($"Smart Sweep: linked '{suggestion?.Subject}' to '{taskTitle}'.");
            }
            return linked;
        }

        /// <summary>
        /// Finds the task a "link to task" suggestion means, promoting an email-task to a real one and
        /// using it in place if this very batch has already done that once, so the same email task is
        /// not promoted twice. [title] is set to that task's current title for the log.
        /// </summary>
        private string ResolveSweepLinkTarget(SweepSuggestion suggestion,
            IDictionary<string, OutlookTask> promotedInThisBatch, out string title)
        {
            title = suggestion?.LinkTaskTitle;
            if (suggestion == null || !suggestion.HasLinkTarget) { return null; }

            var target = FindTaskByKey(suggestion.LinkTaskKey);
            if (target == null && !string.IsNullOrEmpty(suggestion.LinkTaskId))
            {
                // A task promoted earlier in this batch no longer sits in the store under its old
                // email id, so the batch map is checked before the store.
                if (promotedInThisBatch != null && promotedInThisBatch.TryGetValue(suggestion.LinkTaskId, out var fresh))
                {
                    target = fresh;
                }
                else
                {
                    target = _store.GetTaskEntry(suggestion.LinkTaskId)?.Value;
                }
            }
            if (target == null) { return null; }

            if (IsEmailTask(target))
            {
                // The email task's id is taken before promotion because promotion can give back a
                // task with a different id, and later suggestions still name the old one.
                var originalId = target.Id;
                target = PromoteEmailTask(target);
                if (target == null) { return null; }
                if (promotedInThisBatch != null && !string.IsNullOrEmpty(originalId))
                {
                    // Recorded under the old id so a second suggestion for the same email task
                    // reuses this task instead of promoting again.
                    promotedInThisBatch[originalId] = target;
                }
            }

            // The title is taken from the resolved task, since it may differ from the one the
            // suggestion carried.
            title = target.Title;
            return EnsureTaskKey(target);
        }

        public bool UnlinkMail(string entryId, string storeId)
        {
            if (string.IsNullOrEmpty(entryId)) { return false; }

            dynamic item = null;
            try
            {
                item = string.IsNullOrEmpty(storeId)
                    ? _outlookApp.Session.GetItemFromID(entryId)
                    : _outlookApp.Session.GetItemFromID(entryId, storeId);

                if (!(item is Office.MailItem mail)) { return false; }

                // The appointment it was linked to is read before the link is removed, so that the
                // appointment's email count can come down with it.
                string previousAppointmentKey = null;
                // Read before the stamps are cleared below; afterwards the mail would hold no key
                // to lower the count for. Only the mail's own stamp is decremented.
                try { previousAppointmentKey = OutlookPlanningGateway.ReadStrings(mail, UserPropLinkedAppointment)[0]; }
                catch { }

                // Both the task and the appointment stamps are cleared, so an email ends up linked
                // to neither.
                OutlookPlanningGateway.WriteLinkedTask(mail, null);
                OutlookPlanningGateway.WriteLinkedAppointment(mail, null);
                mail.Save();

                if (!string.IsNullOrEmpty(previousAppointmentKey))
                {
                    NoteAppointmentLinks(previousAppointmentKey, -1);
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Logger.LogError("Could not unlink an email from its task.", ex);
                return false;
            }
            finally
            {
                // The item is released in finally so it is freed on the early non-mail return and
                // on errors too.
                if (item != null && Marshal.IsComObject(item)) { Marshal.ReleaseComObject(item); }
            }
        }

        /// <summary>
        /// All of a linked task's emails: the ones linked to it, and the rest of each of those threads.
        /// Newest first.
        /// </summary>
        public IReadOnlyList<ConversationMessage> ReadLinkedEmails(OutlookTask task, int limit = 200)
        {
            if (task == null || string.IsNullOrEmpty(task.TaskKey))
            {
                return new List<ConversationMessage>();
            }

            return ReadLinkedEmailsFor(FindLinkedEmailIds(task.TaskKey, task.AccountEntryId, "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-LinkedTask"), limit);
        }

        /// <summary>
        /// Reads each of the given linked emails together with the rest of its conversation, flagging
        /// the linked ones and merging the rest. Newest first, at most [limit] of them.
        /// </summary>
        private IReadOnlyList<ConversationMessage> ReadLinkedEmailsFor(List<string> linked, int limit)
        {
            List<ConversationMessage> messages = new List<ConversationMessage>();
            if (linked == null || linked.Count == 0) { return messages; }

            // Entry ids are compared without regard to case here and in the seen set, matching how
            // ids are compared elsewhere in this file.
            HashSet<string> linkedIds = new HashSet<string>(linked, StringComparer.OrdinalIgnoreCase);
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> selfAddresses = SelfAddresses().ToList();
            foreach (string linkedId in linked)
            {
                // The limit is checked only between threads, so a long thread can push the list
                // past it; the trim after sorting brings it back.
                if (messages.Count >= limit) { break; }
                // A linked email already pulled in as part of an earlier thread is skipped so its
                // thread is not read twice.
                if (seen.Contains(linkedId)) { continue; }

                IReadOnlyList<ConversationMessage> thread;
                try
                {
                    thread = Conversations.Read(linkedId, selfAddresses, MaxRepairMoves);
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("Could not read the thread of a linked email: " + ex.Message);
                    continue;
                }

                foreach (ConversationMessage message in thread ?? Array.Empty<ConversationMessage>())
                {
                    // The first copy of an id wins; messages without an entry id are dropped
                    // because they cannot be deduplicated.
                    if (message != null && !string.IsNullOrEmpty(message.EntryId) && seen.Add(message.EntryId))
                    {
                        message.IsLinked = linkedIds.Contains(message.EntryId);
                        messages.Add(message);
                    }
                }
            }

            // Newest first by sent time; sorting before the trim keeps the newest messages rather
            // than the first threads read.
            messages.Sort((left, right) => right.SentAt.CompareTo(left.SentAt));
            if (messages.Count <= limit) { return messages; }
            return messages.Take(limit).ToList();
        }

        /// <summary>
        /// The entry ids of the emails whose [property] holds [key], found with one indexed table
        /// query per folder in <see cref="LinkedEmailFolders"/>.
        /// </summary>
        internal List<string> FindLinkedEmailIds(string key, string storeId, string property)
        {
            List<string> ids = new List<string>();
            if (string.IsNullOrEmpty(key) || _outlookApp == null) { return ids; }

            // The key's single quotes are doubled so a key holding one cannot end the DASL string
            // literal early; the 0x0000001F suffix asks for the property as a Unicode string.
            string filter = "@SQL=\"" + property + "/0x0000001F\" = '" + key.Replace("'", "''") + "'";
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Office.MAPIFolder folder in LinkedEmailFolders(storeId))
            {
                Office.Table table = null;
                try
                {
                    table = folder.GetTable(filter);
                    // Only EntryID is kept as a column, so each row fetches just the id.
                    table.Columns.RemoveAll();
                    table.Columns.Add("EntryID");
                    while (!table.EndOfTable)
                    {
                        Office.Row row = table.GetNextRow();
                        // A null row ends the loop even if EndOfTable has not turned true, so a
                        // bad table cannot loop forever.
                        if (row == null) { break; }
                        try
                        {
                            string id = row["EntryID"] as string;
                            // The same message can show up in more than one folder listing; the
                            // seen set keeps each id once.
                            if (!string.IsNullOrEmpty(id) && seen.Add(id)) { ids.Add(id); }
                        }
                        finally
                        {
                            Marshal.ReleaseComObject(row);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("Could not look for linked emails in a folder: " + ex.Message);
                }
                finally
                {
                    if (table != null) { Marshal.ReleaseComObject(table); }
                    // Every folder from LinkedEmailFolders is released here, so the caller owns
                    // and must release each folder that method returns.
                    Marshal.ReleaseComObject(folder);
                }
            }
            return ids;
        }

        /// <summary>
        /// The folders linked emails are looked for in: the store's Inbox, Sent Items and Drafts,
        /// its archive folder and its task folder.
        /// </summary>
        private List<Office.MAPIFolder> LinkedEmailFolders(string storeId)
        {
            List<Office.MAPIFolder> folders = new List<Office.MAPIFolder>();
            HashSet<string> openedByEntryId = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Office.Store store = null;
            try
            {
                store = string.IsNullOrEmpty(storeId) ? _outlookApp.Session.DefaultStore : _outlookApp.Session.GetStoreFromID(storeId);
                if (store == null) { return folders; }

                foreach (Office.OlDefaultFolders kind in new[] { Office.OlDefaultFolders.olFolderInbox, Office.OlDefaultFolders.olFolderSentMail, Office.OlDefaultFolders.olFolderDrafts })
                {
                    // Each default folder is tried on its own so one missing folder does not stop
                    // the rest from being searched.
                    try { TakeMailFolder(store.GetDefaultFolder(kind), ref folders, ref openedByEntryId); } catch { }
                }

                // Where the mail actually is, for the store it is being asked about.
                string targetStoreId = store.StoreID;

                try { TakeMailFolder(MailFolders?.OpenArchiveFolder(targetStoreId, false), ref folders, ref openedByEntryId); } catch { }

                try { TakeMailFolder(MailFolders?.OpenTaskFolder(targetStoreId, false), ref folders, ref openedByEntryId); } catch { }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not open the folders to look for linked emails in: " + ex.Message);
            }
            finally
            {
                // Only the store is released; the folders in the list are returned still open.
                if (store != null) { Marshal.ReleaseComObject(store); }
            }
            return folders;
        }

        // Keeps a folder once by its entry id; one already kept, or without an id, is released.
        private static void TakeMailFolder(Office.MAPIFolder folder, ref List<Office.MAPIFolder> folders, ref HashSet<string> openedByEntryId)
        {
            var set = new FolderSetState { ids = openedByEntryId, folders = folders };
            AddFolder(folder, ref set);
        }

        /// <summary>
        /// Summarises a conversation for the link-to-task prompt: its subjects, who is in it, the
        /// tasks and events it is already linked to, and whether it is about a meeting.
        /// </summary>
        public TaskLinkContext DescribeForLinking(IEnumerable<Office.MailItem> mails)
        {
            TaskLinkContext context = new TaskLinkContext();
            foreach (Office.MailItem msg in mails ?? Enumerable.Empty<Office.MailItem>())
            {
                if (msg == null) { continue; }

                try { context.Subjects.Add(msg.Subject ?? string.Empty); } catch { }
                foreach (MyPA.Contacts.ContactRef person in OutlookPlanningGateway.PeopleOf(msg))
                {
                    if (!string.IsNullOrEmpty(person?.Key)) { context.PeopleKeys.Add(person.Key); }
                }
                foreach (string key in TaskKeysInConversation(msg)) { context.LinkedTaskKeys.Add(key); }
                foreach (string key in OutlookPlanningGateway.LinkedAppointmentKeysInConversation(msg)) { context.LinkedAppointmentKeys.Add(key); }

                // Whether these mails are about a meeting. The message class is the whole of it:
                // a meeting request, response, cancellation or update is an IPM.Schedule.Meeting item.
                try
                {
                    if (msg.MessageClass?.StartsWith("IPM.Schedule.Meeting", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        context.AboutMeeting = true;
                    }
                }
                catch { }
            }
            return context;
        }

        /// <summary>
        /// The task keys of a mail and its whole conversation: the stamps already on the thread.
        /// </summary>
        internal IReadOnlyCollection<string> TaskKeysInConversation(Office.MailItem mail)
        {
            return OutlookPlanningGateway.LinkedTaskKeysInConversation(mail);
        }

        /// <summary>
        /// An open task by its key alone, for identifying what mail belongs to.
        /// </summary>
        public OutlookTask FindTaskByKey(string taskKey)
        {
            if (string.IsNullOrEmpty(taskKey)) { return null; }
            // Only open items of type Task match; a completed task or an email task with the same
            // key is ignored.
            return _store.Snapshot().Tasks.FirstOrDefault(t => t != null
                && t.Type == OutlookTaskType.Task
                && t.Status != (int)Office.OlTaskStatus.olTaskComplete
                && string.Equals(t.TaskKey, taskKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The task a stamped email belongs to: the key first and the email's own task second. A link
        /// to a task that is gone yields nothing rather than an arbitrary task.
        /// </summary>
        public OutlookTask TaskForEmail(string linkedTaskKey, string entryId)
        {
            // The key wins over the entry id, so a stamped email belongs to its key's task even
            // while it is itself an email task.
            var byKey = FindTaskByKey(linkedTaskKey);
            if (byKey != null) { return byKey; }
            if (string.IsNullOrEmpty(entryId)) { return null; }

            var task = _store.GetTask(entryId);
            // Failing the key, the email's own task, while it is still open.
            if (IsEmailTask(task) && task.Status != (int)Office.OlTaskStatus.olTaskComplete) { return task; }
            return null;
        }

        /// <summary>
        /// The email task belonging to a message: by its entry id, failing that by the id Outlook
        /// resolves the message to, and failing that by comparing ids with each email task on the board.
        /// </summary>
        public OutlookTask FindTaskForMail(string entryId, string storeId)
        {
            if (string.IsNullOrEmpty(entryId)) { return null; }

            var direct = _store.GetTask(entryId);
            if (IsEmailTask(direct)) { return direct; }
            // Offline there is no session to resolve ids through, so only the direct lookup above
            // is tried.
            if (IsOffline || _outlookApp == null) { return null; }

            dynamic item = null;
            try
            {
                item = string.IsNullOrEmpty(storeId)
                    ? _outlookApp.Session.GetItemFromID(entryId)
                    : _outlookApp.Session.GetItemFromID(entryId, storeId);

                string resolved = (item as Office.MailItem)?.EntryID;
                OutlookTask match = string.IsNullOrEmpty(resolved) ? null : _store.GetTask(resolved);
                if (IsEmailTask(match)) { return match; }

                // Ids of the same message need not be equal as strings; CompareEntryIDs tells whether
                // two refer to the same item, and only email tasks need the comparison.
                foreach (OutlookTask existing in _store.Snapshot().Tasks.Where(IsEmailTask))
                {
                    try
                    {
                        // A failed comparison for one task is skipped so the rest are still
                        // checked; the resolved id is used when Outlook gave one.
                        if (_outlookApp.Session.CompareEntryIDs(existing.Id, resolved ?? entryId)) { return existing; }
                    }
                    catch { }
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogVerbose($"Could not find the board's task for message {entryId}: {ex.Message}");
            }
            finally
            {
                if (item != null && Marshal.IsComObject(item)) { Marshal.ReleaseComObject(item); }
            }

            return null;
        }

        /// <summary>
        /// Replaces the drain with one that writes tasks through the given writer, for the tests.
        /// </summary>
        internal OutlookDrain UseDrainForTests(Func<OutlookTask, TaskWrite, bool> writer)
        {
            Drain = new OutlookDrain(_store, Outlook, writer);
            return Drain;
        }

        internal static string SafeSubject(Office.MailItem mail)
        {
            // Reading Subject can throw on a deleted or disconnected item; an empty subject is
            // used for logging instead.
            try { return mail?.Subject ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// The mailbox read from when the app is offline.
        /// </summary>
        public MyPA.Mail.OfflineMailbox OfflineMail { get; private set; }
    }
}
