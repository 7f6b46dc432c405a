using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    public partial class Planner
    {
        public async void SwitchToDate(DateTime date)
        {
            Logger.LogCommand("Switch to date", $"date={date:yyyy-MM-dd}");

            Explorer explorer = _outlookApp.ActiveExplorer();
            NavigationPane nav = explorer.NavigationPane;
            NavigationModule calModule = nav.Modules.GetNavigationModule(OlNavigationModuleType.olModuleCalendar);

            nav.CurrentModule = calModule;
            explorer.Activate();

            // The pause lets the switch to the calendar module take hold before the view is read.
            // If the current view is still not a CalendarView afterwards, the date is left
            // unchanged and nothing is reported.
            await Task.Delay(200);

            if (explorer.CurrentView is CalendarView current)
            {
                current.CalendarViewMode = OlCalendarViewMode.olCalendarViewDay;
                current.GoToDate(date.Date);
                current.Apply();
                Marshal.ReleaseComObject(current);
            }

            // The explorer, pane and module are released here on every path. The view is released
            // only inside the branch above, because it exists only when the cast succeeds.
            Marshal.ReleaseComObject(explorer);
            Marshal.ReleaseComObject(nav);
            Marshal.ReleaseComObject(calModule);
        }

        // A fresh random key a task links its emails by.
        public static string NewTaskKey()
        {
            // The "N" format gives 32 hex digits without hyphens.
            return Guid.NewGuid().ToString("N");
        }

        // Received or sent mail the pane can promote to tasks of their own and link with
        // others.
        public static bool IsEmailTask(OutlookTask task)
        {
            return task != null
                && (task.Type == OutlookTaskType.ReceivedEmail
                    || task.Type == OutlookTaskType.SentEmail);
        }

        // The key a task links by, minted if it has none yet, and written through the
        // drain unless the task's id is still a provisional one.
        public string EnsureTaskKey(OutlookTask task)
        {
            // Only to-do tasks take a key. Emails and other types get null, which makes
            // LinkEmailTasks link nothing.
            if (task == null || task.Type != OutlookTaskType.Todo)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(task.TaskKey))
            {
                return task.TaskKey;
            }

            task.TaskKey = NewTaskKey();
            // A task whose id is still provisional keeps its key in memory only; nothing is
            // written through the drain for it yet.
            if (Drain != null && !MyPA.Planning.OutlookDrain.IsProvisional(task.Id))
            {
                Drain.ApplyTaskEdit(task, new MyPA.Planning.TaskWrite(task.Id,
                    MyPA.Planning.TaskWriteKind.TaskKey, 0) { TextValue = task.TaskKey });
            }

            Logger.LogInfo($"Gave '{task.Title}' a task key, for the emails linked to it.");
            return task.TaskKey;
        }

        /// <summary>
        /// Make a task of its own from an email of the pane, titled after the email's
        /// conversation, and clear the email's flag, linking it to the new task. Null if
        /// the email is not an email task, is already complete, or there is no drain.
        /// </summary>
        public OutlookTask PromoteEmailTask(OutlookTask emailTask)
        {
            if (!IsEmailTask(emailTask) || Drain == null)
            {
                return null;
            }

            if (emailTask.Status == (int)OlTaskStatus.olTaskComplete)
            {
                return null;
            }

            // Declared contacts and participant keys are merged into one normalised list for the
            // new task.
            IReadOnlyList<string> who = MyPA.Contacts.ContactList.Normalise(
                (emailTask.DeclaredContacts ?? Array.Empty<string>())
                    .Concat((emailTask.Participants ?? Array.Empty<Contacts.ContactRef>())
                        .Where(p => p != null && !string.IsNullOrEmpty(p.Key))
                        .Select(p => p.Key)));

            // The title the email's conversation goes by, without reply and forward
            // prefixes; the email's own title if that leaves nothing.
            string subject = MyPA.Planning.ConversationText.NormalizeSubject(emailTask.Title);
            if (string.IsNullOrWhiteSpace(subject))
            {
                // This falls back to the raw title, or "(No subject)" when the email has none.
                subject = emailTask.Title ?? "(No subject)";
            }

            OutlookTask task = new OutlookTask
            {
                Title = subject,
                Category = emailTask.Category,
                EstimatedMinutes = emailTask.EstimatedMinutes,
                Priority = emailTask.Priority,
                Intensity = emailTask.Intensity,
                Status = emailTask.Status,
                StartDate = emailTask.StartDate,
                DueDate = emailTask.DueDate,
                ReminderTime = emailTask.ReminderTime,
                CreatedDate = DateTime.Now,
                Type = OutlookTaskType.Todo,
                AccountEntryId = emailTask.AccountEntryId,
                TaskSetId = emailTask.TaskSetId,
                TaskKey = NewTaskKey(),
                DeclaredContacts = who,
                RecordedMinutes = emailTask.RecordedMinutes,
                RecordedOn = emailTask.RecordedOn
            };

            string sender = string.IsNullOrWhiteSpace(emailTask.SenderName)
                ? string.Empty
                : " from " + emailTask.SenderName;
            // A CreatedDate of DateTime.MinValue means the email has no date, so the body leaves
            // the date out.
            string received = emailTask.CreatedDate == DateTime.MinValue
                ? string.Empty
                : $", {emailTask.CreatedDate:d MMM yyyy}";

            string body = $"Made from the email \"{emailTask.Title}\"{sender}{received}.";

            OutlookTask created = Drain.CreateTask(task, body);
            // The flag is cleared after the task is created, and the new key is passed so the
            // email ends up linked to that task.
            Drain.ClearTaskFlag(emailTask.Id, true, task.TaskKey, null);

            Logger.LogInfo($"Promoted the email '{emailTask.Title}' to the task '{subject}'.");
            return created;
        }

        /// <summary>
        /// Link email tasks to another task of the pane, giving the target a task key if
        /// it has none. With addTime, the target's estimate goes up by the estimates of
        /// the emails not yet complete. The time recorded on the emails goes to the
        /// target either way. Returns how many were linked.
        /// </summary>
        public int LinkEmailTasks(IEnumerable<OutlookTask> emailTasks, OutlookTask target, bool addTime)
        {
            if (target == null || target.Type != OutlookTaskType.Todo || Drain == null)
            {
                return 0;
            }

            // Distinct: a selection that named one twice would count it twice over.
            List<OutlookTask> links = (emailTasks ?? Enumerable.Empty<OutlookTask>())
                .Where(t => IsEmailTask(t) && !string.IsNullOrEmpty(t.Id)
                    && !string.Equals(t.Id, target.Id, StringComparison.OrdinalIgnoreCase))
                .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
            // Emails no longer in the store are skipped.
            int vanished = links.RemoveAll(t => _store.GetTaskEntry(t.Id) == null);
            if (vanished > 0)
            {
                Logger.LogInfo($"Skipped {vanished} email(s) already on their way out of the store when linking to '{target.Title}'.");
            }

            if (links.Count == 0)
            {
                return 0;
            }

            // A target that cannot be given a key links nothing.
            string key = EnsureTaskKey(target);
            if (string.IsNullOrEmpty(key))
            {
                return 0;
            }

            if (addTime)
            {
                // An email already complete adds no time still to be done.
                int asked = links.Where(t => t.Status != (int)OlTaskStatus.olTaskComplete)
                    .Sum(t => Math.Max(0, t.EstimatedMinutes));
                if (asked > 0)
                {
                    // A negative estimate counts as zero. A target of 30 min linked with open
                    // emails of 20 and 15 min and a complete one of 40 min ends at 65 min.
                    target.EstimatedMinutes = Math.Max(0, target.EstimatedMinutes) + asked;
                    Drain.ApplyTaskEdit(target, new MyPA.Planning.TaskWrite(target.Id,
                        MyPA.Planning.TaskWriteKind.Duration, 0) { IntValue = target.EstimatedMinutes });
                }
            }

            // Recorded time moves across whether or not an email is complete, with negatives
            // counted as zero. Emails with 10 and 25 min recorded add 35 min, dated now.
            int carried = links.Sum(t => Math.Max(0, t.RecordedMinutes));
            if (carried > 0)
            {
                AddRecordedWork(target.Id, carried, DateTime.Now);
            }

            foreach (OutlookTask t in links)
            {
                // Each linked email is archived (true), and its flag is cleared with the target's
                // key.
                Drain.ClearTaskFlag(t.Id, true, key, null);
            }

            Logger.LogInfo($"Linked {links.Count} email task(s) to '{target.Title}'.");
            return links.Count;
        }

        /// <summary>
        /// Link email tasks to an appointment of the pane. Returns how many were linked.
        /// The count of emails linked to each appointment is kept in step by each call's
        /// net change.
        /// </summary>
        public int LinkEmailTasksToAppointment(IEnumerable<OutlookTask> emailTasks, OutlookAppointment appointment)
        {
            string pin = appointment?.StoreKey;
            if (string.IsNullOrEmpty(pin) || Drain == null)
            {
                return 0;
            }

            // Distinct, and still in the store — as in LinkEmailTasks above.
            List<OutlookTask> links = (emailTasks ?? Enumerable.Empty<OutlookTask>())
                .Where(t => IsEmailTask(t) && !string.IsNullOrEmpty(t.Id))
                .GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Where(t => _store.GetTaskEntry(t.Id) != null)
                .ToList();

            if (links.Count == 0)
            {
                return 0;
            }

            foreach (OutlookTask t in links)
            {
                Drain.ClearTaskFlag(t.Id, true, null, pin);
            }

            // The count grows by the number of distinct emails linked in this call, not by the
            // number in the selection.
            NoteAppointmentLinks(pin, links.Count);
            Logger.LogInfo($"Linked {links.Count} email task(s) to the appointment '{appointment.Title}'.");
            return links.Count;
        }

        /// <summary>
        /// Link one email to an appointment: through the drain if the email is in the
        /// store, else by clearing its flag and writing the link on the email itself,
        /// archiving it if asked. True on success.
        /// </summary>
        public bool LinkMailToAppointment(MailItem mail, string appointmentKey, bool archive)
        {
            if (mail == null || string.IsNullOrEmpty(appointmentKey))
            {
                return false;
            }

            string entryId = null;
            // A failure to read the EntryID leaves it null, which sends the email down the direct
            // path instead of failing the link.
            try
            {
                entryId = mail.EntryID;
            }
            catch
            {
            }

            // An email the store knows goes through the drain, which clears its flag and writes
            // the link. Any other email is changed directly below.
            if (!string.IsNullOrEmpty(entryId) && Drain != null && _store.GetTaskEntry(entryId) != null)
            {
                Drain.ClearTaskFlag(entryId, archive, null, appointmentKey);
                NoteAppointmentLinks(appointmentKey, 1);
                return true;
            }

            try
            {
                if (mail.IsMarkedAsTask)
                {
                    mail.ClearTaskFlag();
                    // The reminder is switched off along with the flag, so a cleared email does
                    // not still raise a reminder.
                    mail.ReminderSet = false;
                }

                Planning.OutlookPlanningGateway.WriteLinkedAppointment(mail, appointmentKey);
                // The link and the cleared flag are saved before archiving, so the moved item
                // carries them.
                mail.Save();

                if (archive)
                {
                    dynamic archived = MoveItemToArchive(mail, false);
                    // The result is released only when it is a different COM object from mail. The
                    // mail object belongs to the caller and must stay usable.
                    if (archived != null
                        && !ReferenceEquals(archived, mail)
                        && Marshal.IsComObject(archived))
                    {
                        Marshal.ReleaseComObject(archived);
                    }
                }

                // Counted only after the save and move succeed. A failure returns false and leaves
                // the count untouched.
                NoteAppointmentLinks(appointmentKey, 1);
                return true;
            }
            catch (System.Exception ex)
            {
                Logger.LogError($"Could not link the email '{SafeSubject(mail)}' to an appointment.", ex);
                return false;
            }
        }

        /// <summary>
        /// The appointment of the pane with a given store key, read from the store's
        /// snapshot; null if there is none.
        /// </summary>
        public OutlookAppointment FindAppointmentByKey(string storeKey)
        {
            if (string.IsNullOrEmpty(storeKey))
            {
                return null;
            }

            // Generated appointments are never matched, and keys are compared without regard to
            // case.
            return _store.Snapshot().Appointments.FirstOrDefault(a =>
                a != null && !a.Generated &&
                string.Equals(a.StoreKey, storeKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The emails linked to an appointment, at most limit of them.
        /// </summary>
        public IReadOnlyList<Planning.ConversationMessage> ReadLinkedEmails(
            OutlookAppointment appointment, int limit = 200)
        {
            if (appointment == null || string.IsNullOrEmpty(appointment.StoreKey))
            {
                return new List<Planning.ConversationMessage>();
            }

            return ReadLinkedEmailsFor(FindLinkedEmailIds(
                appointment.StoreKey, appointment.AccountEntryId, UserPropLinkedAppointment), limit);
        }

        // The MAPI named property an email's link to an appointment is kept in.
        private const string UserPropLinkedAppointment =
            "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-LinkedAppointment";

        // Raised when the counts of emails linked to appointments change.
        public event EventHandler LinkedAppointmentsChanged;

        /// <summary>True if the appointment with this store key has at least one email linked.</summary>
        public bool AppointmentHasLinkedEmails(string storeKey)
        {
            if (string.IsNullOrEmpty(storeKey))
            {
                return false;
            }

            lock (_linkedAppointmentGate)
            {
                return _linkedAppointmentCounts.TryGetValue(storeKey, out int n) && n > 0;
            }
        }

        /// <summary>How many emails are linked to the appointment with this store key.</summary>
        public int LinkedEmailCount(string storeKey)
        {
            if (string.IsNullOrEmpty(storeKey))
            {
                return 0;
            }

            lock (_linkedAppointmentGate)
            {
                return _linkedAppointmentCounts.TryGetValue(storeKey, out int n) ? n : 0;
            }
        }

        private void NoteAppointmentLinks(string storeKey, int delta)
        {
            if (string.IsNullOrEmpty(storeKey) || delta == 0)
            {
                return;
            }

            lock (_linkedAppointmentGate)
            {
                _linkedAppointmentCounts.TryGetValue(storeKey, out int current);
                // The count never drops below zero. With a current count of 1 and a delta of -3,
                // the result is 0 and the entry is removed. The dictionary therefore holds only
                // positive counts.
                int count = Math.Max(0, current + delta);

                if (count == 0)
                {
                    _linkedAppointmentCounts.Remove(storeKey);
                }
                else
                {
                    _linkedAppointmentCounts[storeKey] = count;
                }
            }

            // Raised outside the lock, as in RefreshLinkedAppointmentIndex.
            LinkedAppointmentsChanged?.Invoke(this, EventArgs.Empty);
        }

        // One pass over the mail folders of each account, counting the emails linked to
        // each appointment, read from a table of the rows that carry a link.
        public void RefreshLinkedAppointmentIndex()
        {
            if (_outlookApp == null)
            {
                return;
            }

            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // This is a DASL filter on the link's named property. 0x0000001F is the MAPI Unicode
            // string type, and "<> ''" keeps only rows that carry a non-empty link.
            const string filter = "@SQL=\"" + UserPropLinkedAppointment +
                                  "/0x0000001F\" <> ''";
            const string values = UserPropLinkedAppointment + "/0x0000001F";

            foreach (string accountId in AccountStoreIds())
            {
                foreach (MAPIFolder folder in LinkedEmailFolders(accountId))
                {
                    Table table = null;
                    try
                    {
                        table = folder.GetTable(filter);
                        // Only the link column is fetched, so each row holds just the appointment
                        // key that gets counted.
                        table.Columns.RemoveAll();
                        table.Columns.Add(values);

                        while (!table.EndOfTable)
                        {
                            Row row = table.GetNextRow();
                            if (row == null)
                            {
                                break;
                            }

                            try
                            {
                                // Blank keys are not counted, and keys are compared without regard
                                // to case. Three rows holding "ABC", "abc" and "Abc" count as 3 on
                                // one appointment.
                                if (row[values] is string key && !string.IsNullOrWhiteSpace(key))
                                {
                                    counts.TryGetValue(key, out int n);
                                    counts[key] = n + 1;
                                }
                            }
                            finally
                            {
                                // Each row is released as soon as it is read, so a folder with
                                // many linked emails does not pile up COM references.
                                Marshal.ReleaseComObject(row);
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A folder that cannot be read only logs and adds nothing. Its
                        // appointments then drop from the index, because the whole index is
                        // replaced below.
                        Logger.LogVerbose("Could not count the emails linked to appointments in a folder: " + ex.Message);
                    }
                    finally
                    {
                        if (table != null)
                        {
                            Marshal.ReleaseComObject(table);
                        }

                        // The folder is released even when the table fails, since each one comes
                        // fresh from LinkedEmailFolders.
                        Marshal.ReleaseComObject(folder);
                    }
                }
            }

            // Counts are built outside the lock and swapped in whole. Readers therefore see either
            // the old index or the new one, never a partial pass.
            lock (_linkedAppointmentGate)
            {
                _linkedAppointmentCounts.Clear();
                foreach (KeyValuePair<string, int> pair in counts)
                {
                    _linkedAppointmentCounts[pair.Key] = pair.Value;
                }
            }

            Logger.LogInfo($"Linked emails: {counts.Values.Sum()} on {counts.Count} appointment(s).");
            // The event is raised outside the lock, so handlers may call back into
            // LinkedEmailCount without blocking.
            LinkedAppointmentsChanged?.Invoke(this, EventArgs.Empty);
        }

        // The configured accounts, once each: ids counted more than once would double the
        // links a folder is read for. Null (the default store) when none is configured.
        private IEnumerable<string> AccountStoreIds()
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string id in new[] {
                         _settings?.PrimaryAccountEntryId,
                         _settings?.SecondaryAccountEntryId,
                         _settings?.PersonalAccountEntryId })
            {
                if (!string.IsNullOrEmpty(id))
                {
                    ids.Add(id);
                }
            }

            if (ids.Count == 0)
            {
                ids.Add(null);
            }

            return ids;
        }
    }
}
