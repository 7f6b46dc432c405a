/*
 * Connects the planner's in-memory store with Outlook. It tells change notifications the planner
 * caused itself apart from the user's own, pushes queued task writes into Outlook items, and
 * reconciles the store against each account's folders in sweeps. Removal echoes are matched by
 * per-account credits: ExpectRemovals grants them, and ClaimExpectedRemoval spends one when an
 * item-less calendar notice arrives. Task-write echoes are matched by stamping the EntryID in
 * _ownTaskWrites before ApplyWriteToOutlook dispatches on the write kind. Queue operations are
 * forwarded to Drain, and most forwarders fall back to a neutral value when Drain is null.
 */
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace MyPA
{
    public partial class Planner
    {
        // Records the removal echoes we cause ourselves. There is one record per account entry id. Records
        // are accumulated rather than overwritten, so back-to-back deletions each keep their own credit.
        // Guarded by _removalCreditGate.
        internal void ExpectRemovals(string accountEntryId, int count)
        {
            // Empty ids and non-positive counts add no credit, so a deletion of zero items leaves
            // no record behind.
            if (string.IsNullOrEmpty(accountEntryId) || count <= 0) return;
            lock (_removalCreditGate)
            {
                ExpectedRemovals record;
                // A missing record, or one whose grace window has already passed, is replaced with
                // a fresh one, so a lapsed count is never carried into the new window.
                if (!_expectedRemovals.TryGetValue(accountEntryId, out record) || record.Until <= DateTime.Now)
                {
                    record = new ExpectedRemovals();
                    _expectedRemovals[accountEntryId] = record;
                }
                // Example: ExpectRemovals(id, 2) and then ExpectRemovals(id, 3) within the window
                // give Count 5. Until is reset from the later call, so all five credits share the
                // extended window.
                record.Count += count;
                record.Until = DateTime.Now + RemovalNoticeGrace;
                MyPA.Logger.LogVerbose($"Expecting {count} removal notice(s) of our own for {accountEntryId} " +
                                       $"({record.Count} outstanding).");
            }
        }

        // True if a removal notice in this folder is ours. It spends one of the credits recorded by
        // ExpectRemovals. A credit that has lapsed is refused, and a spent or lapsed record is dropped.
        internal bool ClaimExpectedRemoval(string accountEntryId)
        {
            if (string.IsNullOrEmpty(accountEntryId)) return false;
            lock (_removalCreditGate)
            {
                ExpectedRemovals record;
                if (!_expectedRemovals.TryGetValue(accountEntryId, out record)) return false;
                // An exhausted or expired record is pruned here, on the next claim for that
                // account, rather than by any timer.
                if (record.Count <= 0 || record.Until <= DateTime.Now)
                {
                    _expectedRemovals.Remove(accountEntryId);
                    return false;
                }
                // Each claim spends one credit. When the last one is spent the record is removed,
                // so a count of 1 yields exactly one true.
                record.Count -= 1;
                if (record.Count == 0) _expectedRemovals.Remove(accountEntryId);
                return true;
            }
        }

        private void RaiseCalendarFolderChanged(string accountEntryId, object item)
        {
            try
            {
                // A null item is treated as a removal notice and is flagged only if a removal
                // credit can be claimed. A live item is flagged by whether it is a generated
                // block. The flag is passed as the event args' second argument.
                bool removal = item == null ? ClaimExpectedRemoval(accountEntryId) : IsGeneratedBlock(item);
                CalendarFolderChanged?.Invoke(this, new CalendarChangeEventArgs(accountEntryId, removal));
            }
            catch (System.Exception ex)
            {
                // A failure in the checks or in any subscriber is logged here instead of
                // propagating out of this method.
                MyPA.Logger.LogError("A calendar change notification could not be dispatched.", ex);
            }
        }

        private void RaiseTaskFolderChanged(string accountEntryId, object item)
        {
            try
            {
                // Here a null item is always forwarded as a removal. A live item whose EntryID is
                // in the own-write ledger returns early and raises no event.
                bool removal = item == null;
                if (!removal && IsOwnTaskWrite(item)) return;   // the echo of our own write, not the user's
                TaskFolderChanged?.Invoke(this, new TaskFolderChangeEventArgs(accountEntryId, removal));
            }
            catch (System.Exception ex)
            {
                MyPA.Logger.LogError("A task folder change notification could not be dispatched.", ex);
            }
        }

        /// <summary>
        /// A dump of where the engine's head is at, for the log. It covers what the engine believes about
        /// each account, the shape of the current plan, what the next run is waiting on, and the settings
        /// that shape the work. Cheap and read-only.
        /// </summary>
        public string DescribeState()
        {
            var s = new System.Text.StringBuilder();
            // Everything is built inside one try, so an exception midway keeps the lines already
            // appended and ends with a note carrying the exception message.
            try
            {
                s.Append("  store: ").Append(_store.IsHydrated ? "hydrated" : "not hydrated")
                 .Append($", version {_store.Version}, {_store.TaskCount} task(s), {_store.AppointmentCount} appointment(s)")
                 .Append(", completed from " + (_storeCompletedFrom == DateTime.MaxValue ? "(unset)" : _storeCompletedFrom.ToString("yyyy-MM-dd"))).AppendLine();
                foreach (var acct in GetConfiguredAccounts())
                {
                    if (acct == null) continue;
                    s.Append($"  account '{acct.DisplayName}' (…{Tail(acct.EntryId)}, set {acct.TaskSetId}): ")
                     .Append($"{_store.TasksForAccount(acct.EntryId).Count} task(s), ")
                     .Append($"{_store.AppointmentsForAccount(acct.EntryId).Count} appointment(s)")
                     .Append(_store.IsAppointmentCacheStale(acct.EntryId) ? ", calendar stale" : string.Empty)
                     .AppendLine();
                }
                // _plan is copied to a local so the null check and the count read the same object
                // even if the field is reassigned meanwhile.
                MyPA.Planning.Plan planNow = _plan;
                s.Append($"  plan: version {PlanVersion}, {(planNow?.Blocks.Count ?? 0)} block(s); ")
                 .Append($"{_scheduledTaskCount} task(s) scheduled for {_scheduledMinutes} min, {_plannableTaskCount} plannable; ")
                 .Append($"{_outOfTimeTasks.Count} out of time, {_reviewTasks.Count} to review, {_unplannedDays.Count} unplanned day(s); ")
                 .Append(_isSyncing ? "a run is in progress" : "last run " + (_lastSyncTime.HasValue ? _lastSyncTime.Value.ToString("HH:mm:ss") : "never"))
                 .AppendLine();
                // The same snapshot pattern applies to _placingTask, so the task cannot turn null
                // between the check and the reads below.
                OutlookTask placing = _placingTask;
                if (placing != null)
                {
                    s.Append($"  placing: '{placing.Title}' (…{Tail(placing.Id)}), due {placing.DueDate:yyyy-MM-dd}, ")
                     .Append($"{placing.EstimatedMinutes} min estimated, {placing.MinutesNotScheduled} min still to place, priority {placing.Priority}")
                     .AppendLine();
                }
                // Null-conditional counts report 0 when Drain is absent. The entry/entries choice
                // gives "entry" only for exactly one, and "entries" for zero or more than one.
                s.Append($"  writes waiting: {Writes?.Count ?? 0} task edit(s), {AppointmentWrites?.Count ?? 0} appointment(s), ")
                 .Append($"{JournalWrites?.Count ?? 0} work log entr{(JournalWrites?.Count == 1 ? "y" : "ies")}, ")
                 .Append(HasPendingBlockCommits ? "calendar commit(s) queued" : "no calendar commit queued")
                 .AppendLine();
                // The secondary work hours are shown when either the personal or the secondary
                // account is in use.
                s.Append($"  settings: primary ").Append(_settings.UsePrimaryAccount ? Hours(_settings.PrimaryWorkHoursArray) : "off").Append("; ")
                 .Append("personal/secondary ").Append((_settings.UsePersonalAccount || _settings.UseSecondaryAccount) ? Hours(_settings.SecondaryWorkHoursArray) : "off").Append("; ")
                 .Append($"peak {_settings.PeakStartHour}-{_settings.PeakEndHour}, dip {_settings.DipStartHour}-{_settings.DipEndHour}; ")
                 .Append($"checkpoints primary={_settings.PrimaryCheckpointsEnabled} personal={_settings.PersonalCheckpointsEnabled}; ")
                 .Append($"busy sync={_settings.BusySyncEnabled}; timescale {_timescale} min")
                 .AppendLine();
            }
            catch (System.Exception ex)
            {
                s.Append("  (state could not be fully described: ").Append(ex.Message).Append(')').AppendLine();
            }
            return s.ToString();
        }

        private static string Hours(float[,] hours)
        {
            if (hours == null) return "(none)";
            string[] dayNames = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
            var days = new List<string>();
            for (int i = 0; i < 7; i++)
            {
                // Output starts on Monday: i=0 reads row 1 and i=6 wraps to row 0, the Sunday row.
                // Column 0 holds the start hour and column 1 the end hour.
                int row = (i + 1) % 7;   // the array's rows start on Sunday
                // A day is listed only when its end is after its start, so equal or reversed hours
                // count as a day off. For example, 9 and 17.5 print as "Mon 9-17.5".
                if (hours[row, 1] > hours[row, 0]) days.Add($"{dayNames[i]} {hours[row, 0]:0.#}-{hours[row, 1]:0.#}");
            }
            return days.Count == 0 ? "no working days" : string.Join(" ", days);
        }

        private static string Tail(string id)
        {
            if (string.IsNullOrEmpty(id)) return "(none)";
            // Ids longer than 12 characters keep only their last 12, which keeps log lines short.
            // Shorter ids are shown whole.
            return id.Length <= 12 ? id : id.Substring(id.Length - 12);
        }

        // Cheap and local: checks the item's EntryID against the writes we recorded ourselves. An item
        // that is not a task is checked with no EntryID at all.
        private bool IsOwnTaskWrite(object item)
        {
            try
            {
                string entryId = item is TaskItem tasks ? tasks.EntryID : null;
                return _ownTaskWrites.IsOurs(entryId);
            }
            catch
            {
                // Any exception while reading the EntryID counts as not ours, so the change is
                // still reported to listeners.
                return false;
            }
        }

        public MyPA.Planning.PlanningStore Store => _store;

        public void IngestTaskFromOutlook(OutlookTask task)
        {
            // Tasks with no id are ignored before they reach the store.
            if (task == null || string.IsNullOrEmpty(task.Id)) return;
            _store.IngestFromOutlook(task);
        }

        public OutlookTask IngestItemFromOutlook(object item)
        {
            if (item == null) return null;
            try
            {
                // The account and the task set are resolved from the item itself before the
                // gateway converts it into an OutlookTask.
                string accountEntryId = GetAccountEntryIdFromItem(item);
                int taskSetId = GetTaskSetId(item);
                OutlookTask task = MyPA.Planning.OutlookPlanningGateway.ReadTask(item, accountEntryId, taskSetId);
                if (task == null || string.IsNullOrEmpty(task.Id)) return null;
                // The ChangeImpact returned by the store is only logged; the caller receives the
                // task.
                MyPA.Planning.ChangeImpact impact = _store.IngestFromOutlook(task);
                MyPA.Logger.LogInfo($"Ingested '{task.Title}' straight from Outlook after a ribbon write ({impact}).");
                return task;
            }
            catch (System.Exception ex)
            {
                MyPA.Logger.LogError("Could not read a ribbon-edited item back into the store; the next sweep will.", ex);
                // Any failure returns null, just as an unreadable item does, so callers cannot
                // tell the two cases apart.
                return null;
            }
        }

        public MyPA.Planning.OutlookDrain Drain { get; private set; }

        public MyPA.Planning.TaskWriteQueue Writes => Drain?.Writes;

        /// <summary>
        /// Requires Drain to be set, as does DrainWrites. The other forwarders check for null
        /// instead.
        /// </summary>
        public MyPA.Planning.ChangeImpact ApplyTaskEdit(OutlookTask task, MyPA.Planning.TaskWrite write)
            => Drain.ApplyTaskEdit(task, write);

        public int DrainWrites(int max = 20) => Drain.DrainWrites(max);

        public MyPA.Planning.ChangeImpact ApplyAppointmentEdit(OutlookAppointment edited, MyPA.Planning.AppointmentEdit edit)
            => Drain?.UpdateAppointment(edited, edit) ?? MyPA.Planning.ChangeImpact.Cosmetic;

        public bool DisplayAppointmentWithAttendeesInOutlook(string entryId, IEnumerable<string> addresses)
            => Outlook.DisplayAppointmentWithAttendees(entryId, addresses);

        /// <summary>
        /// With no Drain there is nothing queued to flush, so success is reported. The same holds
        /// for FlushTask.
        /// </summary>
        public bool FlushAppointment(string storeKey, TimeSpan wait) => Drain?.FlushAppointment(storeKey, wait) ?? true;

        public bool FlushTask(string entryId, TimeSpan wait) => Drain?.FlushTask(entryId, wait) ?? true;

        public MyPA.Planning.AppointmentWriteQueue AppointmentWrites => Drain?.AppointmentWrites;

        public int DrainAppointmentWrites(int max = 20) => Drain?.DrainAppointmentWrites(max) ?? 0;

        public bool HasPendingBlockCommits => Drain?.HasPendingBlockCommits ?? false;

        public int DrainBlockCommits() => Drain?.DrainBlockCommits() ?? 0;

        private void AdoptSavedValues(OutlookTask task)
        {
            if (task == null || string.IsNullOrEmpty(task.Id)) return;
            // Reads the saved item back by id. Both resolver lambdas ignore their argument and
            // return the task's own account and task set.
            OutlookTask saved = Outlook.ReadTaskById(task.Id, _ => task.AccountEntryId, _ => task.TaskSetId);
            if (saved == null) return;   // read-back failed: the caller keeps its own values
            // Only scheduling, sizing, priority, reminder, status and timestamp fields are copied.
            // The title and all other fields keep the caller's values.
            task.StartDate = saved.StartDate;
            task.DueDate = saved.DueDate;
            task.EstimatedMinutes = saved.EstimatedMinutes;
            task.Priority = saved.Priority;
            task.Intensity = saved.Intensity;
            task.ReminderTime = saved.ReminderTime;
            task.Status = saved.Status;
            task.LastModified = saved.LastModified;
        }

        // Every optimistic write that reaches Outlook goes through here. The stamp is registered BEFORE
        // the write happens, so the echo finds the ledger already holding it.
        private bool ApplyWriteToOutlook(OutlookTask task, MyPA.Planning.TaskWrite write)
        {
            // The stamp is made whether or not the write that follows succeeds.
            _ownTaskWrites.Expect(write.EntryId);
            // Delete and ClearFlag are handled before the null check because they work from
            // write.EntryId alone and need no in-memory task.
            if (write.Kind == MyPA.Planning.TaskWriteKind.Delete) return Outlook.DeleteTask(write.EntryId);
            if (write.Kind == MyPA.Planning.TaskWriteKind.ClearFlag) return ClearFlagOnMessage(write.EntryId, write.ArchiveAfterClearing, write.TextValue, write.LinkToAppointmentKey);
            // Every remaining kind operates on the in-memory task, so a null task reports failure.
            if (task == null) return false;
            switch (write.Kind)
            {
                case MyPA.Planning.TaskWriteKind.Duration: return UpdateTaskDuration(task, write.IntValue);
                // The status travels in IntValue and is cast straight to Outlook's OlTaskStatus
                // enum.
                case MyPA.Planning.TaskWriteKind.Status: return UpdateTaskStatus(task, (OlTaskStatus)write.IntValue);
                case MyPA.Planning.TaskWriteKind.Schedule: return UpdateTaskSchedule(task, write.Start, write.Due);
                case MyPA.Planning.TaskWriteKind.Due: return UpdateTaskDueDate(task, write.Due);
                case MyPA.Planning.TaskWriteKind.Priority: return UpdateTaskPriority(task, write.IntValue);
                case MyPA.Planning.TaskWriteKind.Intensity: return UpdateTaskIntensity(task, write.IntValue);
                case MyPA.Planning.TaskWriteKind.Category: return UpdateTaskCategory(task, write.TextValue);
                case MyPA.Planning.TaskWriteKind.Title: return UpdateTaskTitle(task, write.TextValue);
                case MyPA.Planning.TaskWriteKind.Reminder: return UpdateTaskReminder(task, write.Reminder);
                case MyPA.Planning.TaskWriteKind.Contacts: return UpdateTaskContacts(task, MyPA.Contacts.ContactList.Parse(write.TextValue));
                case MyPA.Planning.TaskWriteKind.ConfirmReview: return ConfirmReviewTask(task);
                case MyPA.Planning.TaskWriteKind.Create:
                {
                    // Outlook assigns the EntryID on create. An empty result means the create
                    // failed and nothing is adopted.
                    string entryId = Outlook.CreateTask(task.AccountEntryId, task, write.TextValue);
                    if (string.IsNullOrEmpty(entryId)) return false;
                    // The new EntryID becomes the task's id, and AdoptSavedValues then overwrites
                    // the task's fields with what Outlook actually stored.
                    task.Id = entryId;
                    AdoptSavedValues(task);
                    return true;
                }
                case MyPA.Planning.TaskWriteKind.Delete:
                    return Outlook.DeleteTask(write.EntryId);
                case MyPA.Planning.TaskWriteKind.ClearFlag:
                    return ClearFlagOnMessage(write.EntryId, write.ArchiveAfterClearing, write.TextValue, write.LinkToAppointmentKey);
                case MyPA.Planning.TaskWriteKind.TaskKey:
                {
                    return TryWithTaskItem(task, item => MyPA.Planning.OutlookPlanningGateway.WriteTaskKey(item, write.TextValue));
                }
                case MyPA.Planning.TaskWriteKind.RecordedWork:
                {
                    bool written = false;
                    // The lambda captures written, so success needs both the item to open and the
                    // gateway to report the write.
                    bool opened = TryWithTaskItem(task, item => written = MyPA.Planning.OutlookPlanningGateway.WriteRecordedWork(item, write.IntValue, write.Start));
                    return opened && written;
                }
                default:
                    // Unknown kinds are logged and then reported as done by returning true.
                    MyPA.Logger.LogError($"No writer for {write.Kind}; dropping it.");
                    return true;
            }
        }

        // Acknowledge flagged correspondence. The flag and its reminder are cleared, and links to the task
        // and the appointment it led to (if any) are stamped. The message is then moved to the archive
        // when asked.
        private bool ClearFlagOnMessage(string entryId, bool archive, string linkToTaskKey = null, string linkToAppointmentKey = null)
        {
            if (string.IsNullOrEmpty(entryId)) return false;
            object item = null;
            Microsoft.Office.Interop.Outlook.NameSpace session = null;
            try
            {
                // Only the NameSpace is released in the finally. The item obtained from it is
                // released at the end of this method.
                session = _outlookApp?.Session;
                item = session?.GetItemFromID(entryId);
            }
            catch (System.Exception ex)
            {
                if (MyPA.Planning.OutlookPlanningGateway.IsItemGone(ex)) return true;   // nothing left to acknowledge
                MyPA.Logger.LogError("Could not open message " + entryId + " to clear its flag.", ex);
                return false;
            }
            finally { SafeRelease(session); }
            // A null lookup result is handled like a missing item and reported as done.
            if (item == null) return true;
            bool moved = false;
            try
            {
                if (!(item is MailItem mail))
                {
                    MyPA.Logger.LogVerbose("Clear flag on " + entryId + ": not a message, so there is no flag to clear.");
                    return true;
                }
                // The flag, the reminder and both links are set first, and one Save persists them
                // all before any move.
                mail.ClearTaskFlag();
                mail.ReminderSet = false;
                if (!string.IsNullOrEmpty(linkToTaskKey)) MyPA.Planning.OutlookPlanningGateway.WriteLinkedTask(mail, linkToTaskKey);
                if (!string.IsNullOrEmpty(linkToAppointmentKey)) MyPA.Planning.OutlookPlanningGateway.WriteLinkedAppointment(mail, linkToAppointmentKey);
                mail.Save();
                if (archive)
                {
                    dynamic archived = MoveItemToArchive(mail, true);   // the link reached the message before it moved
                    // MoveItemToArchive may return the same object when nothing moved, so only a
                    // different reference counts as moved. That new reference is released here.
                    moved = !ReferenceEquals(archived, item);
                    if (moved && archived != null && Marshal.IsComObject(archived)) Marshal.ReleaseComObject(archived);
                }
                return true;
            }
            catch (System.Exception ex)
            {
                MyPA.Logger.LogVerbose("Could not clear the flag on " + entryId + ": " + ex.Message);
                return false;
            }
            finally
            {
                // moved also steers this cleanup: the original item reference is released only
                // when the message stayed in place.
                if (!moved && Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
            }
        }

        public SweepResult SweepTaskChanges() => SweepTaskChanges(accounts: null);

        // With no accounts given, every configured account is walked in full, calendar included. Otherwise
        // only the accounts named are walked. Each value says whether removals are reconciled for that
        // account as well.
        public SweepResult SweepTaskChanges(IReadOnlyDictionary<string, bool> accounts)
        {
            var result = new SweepResult();
            if (!_store.IsHydrated) return result;   // no baseline yet, so there is nothing consistent to compare against
            lock (_storeGate) { if (_storeIsSynthetic) return result; }   // see the field: a by-id task is not the store's baseline
            // A null dictionary means a full sweep: every configured account is walked with
            // removals reconciled and the calendar included.
            bool full = accounts == null;
            int walked = 0;
            foreach (var account in GetConfiguredAccounts())
            {
                // removalsOnly starts true and stays true in a full sweep. For named accounts,
                // TryGetValue overwrites it with the dictionary value. Example: { A: false } walks
                // only account A and ingests its changes without reconciling removals or the
                // calendar.
                bool removalsOnly = true;
                if (!full && !(account?.EntryId != null && accounts.TryGetValue(account.EntryId, out removalsOnly))) continue; // this account's folders never fired
                try
                {
                    SweepAccount(account, result, includeRemovals: removalsOnly, includeCalendar: full);
                    // walked counts only accounts whose sweep did not throw. A failing account is
                    // logged, and the loop goes on to the next one.
                    walked++;
                }
                catch (System.Exception ex)
                {
                    MyPA.Logger.LogError("Could not reconcile tasks for account " + account?.EntryId + ".", ex);
                }
            }
            string subject = full ? "Sweep" : "Sweep (after a change)";
            if (result.AnythingChanged)
                MyPA.Logger.LogInfo($"{subject}: {result.Ingested} changed, {result.Removed} gone, plan {(result.PlanInvalidated ? "invalidated" : "unaffected")}.");
            else
                MyPA.Logger.LogInfo($"{subject}: nothing changed across {walked} account(s).");
            return result;
        }

        private void SweepAccount(PlannerAccountInfo account, SweepResult result, bool includeRemovals = true, bool includeCalendar = true)
        {
            if (string.IsNullOrEmpty(account?.EntryId)) return;
            // Tasks are scoped from the completed-from cutoff, or from today when no cutoff is
            // set.
            string scopeSql = TaskScopeFilter(_storeCompletedFrom == DateTime.MaxValue ? DateTime.Today : _storeCompletedFrom);
            if (!includeRemovals)
            {
                // No removal was signalled for this account, so only the changed tasks are ingested,
                // without opening its store.
                IngestChangedTasks(null, account, scopeSql, result);
                return;
            }
            // The store is looked up only on this path, because reconciling removals needs it.
            Microsoft.Office.Interop.Outlook.Store store = LookupStoreForAccount(account.EntryId);
            if (store == null) return;   // account not connected right now - nothing to reconcile
            try
            {
                IngestChangedTasks(store, account, scopeSql, result);
                // Removals are reconciled after ingesting, against the same open store and the
                // same scope filter.
                RemoveTasksNoLongerInScope(store, account, scopeSql, result);
                // The calendar is swept only in a full sweep.
                if (includeCalendar) SweepAppointments(account, result);
            }
            finally
            {
                // The store's COM reference is released even if ingesting, removal or the calendar
                // sweep throws.
                if (store != null) Marshal.ReleaseComObject(store);
            }
        }
    }
}
