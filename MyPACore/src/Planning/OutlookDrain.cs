using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Planning
{
    /// <summary>
    /// Drains the planning store into Outlook: applies coalesced task writes, appointment writes,
    /// work log writes and planned block commits, in small paced batches.
    /// </summary>
    /// <remarks>
    /// Task writes coalesce in <see cref="TaskWriteQueue"/> first. Typing goes into the store and
    /// bumps a <c>LocalRevision</c>, and the queued write carries that revision as its basis.
    /// </remarks>
    public sealed class OutlookDrain
    {
        private readonly PlanningStore _store;
        private readonly OutlookPlanningGateway _outlook;
        private readonly Func<OutlookTask, TaskWrite, bool> _applyTaskWrite;
        private readonly Func<JournalWrite, bool> _applyJournalWrite;
        private readonly Func<OutlookAppointment, AppointmentWrite, bool> _applyAppointmentWrite;
        private readonly Action<string, BlockCommitOutcome, IEnumerable<OutlookAppointment>> _blocksCommitted;

        /// <summary>
        /// Prefix of the placeholder entry id given to an item that has not reached Outlook yet.
        /// </summary>
        private const string ProvisionalIdPrefix = "unsaved:";

        /// <summary>
        /// Target of block commits when set; null means the Outlook gateway is used.
        /// </summary>
        private IBlockCommitTarget _blockTarget;

        /// <summary>
        /// Commits worked out on a background thread, waiting for the pass that writes them.
        /// </summary>
        /// <remarks>
        /// Keyed by calendar, so a calendar planned twice before the commit lands leaves one commit
        /// holding the latest plan for it rather than two racing each other.
        /// </remarks>
        private readonly object _pendingCommitGate = new object();
        /// <summary>
        /// Calendar ids are compared ignoring case, so the same calendar under different casing
        /// holds one commit.
        /// </summary>
        private readonly Dictionary<string, PendingBlockCommit> _pendingCommits =
            new Dictionary<string, PendingBlockCommit>(StringComparer.OrdinalIgnoreCase);

        internal IBlockCommitTarget BlockTarget
        {
            // Without an explicit target, commits go to the Outlook gateway.
            get { return _blockTarget ?? _outlook; }
            set { _blockTarget = value; }
        }

        public TaskWriteQueue Writes { get; } = new TaskWriteQueue();

        /// <summary>
        /// How writes are paced against what the user is doing.
        /// </summary>
        public WritePacing Pacing { get; set; } = new WritePacing();

        /// <summary>
        /// One write at a time through this queue, whichever thread asks. A hand flush and the timer
        /// tick both reach it.
        /// </summary>
        private readonly object _taskWriteGate = new object();

        public AppointmentWriteQueue AppointmentWrites { get; } = new AppointmentWriteQueue();

        /// <summary>The same guarantee for appointments; see <see cref="_taskWriteGate"/>.</summary>
        private readonly object _appointmentWriteGate = new object();

        public JournalWriteQueue JournalWrites { get; } = new JournalWriteQueue();

        public OutlookDrain(
            PlanningStore store,
            OutlookPlanningGateway outlook,
            Func<OutlookTask, TaskWrite, bool> applyTaskWrite,
            Action<string, BlockCommitOutcome, IEnumerable<OutlookAppointment>> blocksCommitted = null,
            Func<OutlookAppointment, AppointmentWrite, bool> applyAppointmentWrite = null,
            Func<JournalWrite, bool> applyJournalWrite = null)
        {
            _store = store;
            _outlook = outlook;
            _applyTaskWrite = applyTaskWrite;
            _blocksCommitted = blocksCommitted;
            _applyAppointmentWrite = applyAppointmentWrite;
            _applyJournalWrite = applyJournalWrite;
        }

        /// <summary>
        /// Records an edit to <paramref name="task"/> and queues the matching write. The write is
        /// coalesced at drain time, so calling this on every keystroke is cheap.
        /// </summary>
        /// <remarks>
        /// The edit is stamped with the revision the store holds for the task after applying it.
        /// The stamp travels with the queued write rather than being read at drain time.
        /// </remarks>
        public ChangeImpact ApplyTaskEdit(OutlookTask task, TaskWrite write)
        {
            // Null input changes nothing and is reported as cosmetic.
            if (task == null || write == null) return ChangeImpact.Cosmetic;

            var change = _store.ApplyLocal(task);

            var held = _store.GetTaskEntry(task.Id);
            // When the store holds no entry, the basis is 0.
            var stamped = new TaskWrite(task.Id, write.Kind, held?.LocalRevision ?? 0L)
            {
                IntValue = write.IntValue,
                Start = write.Start,
                Due = write.Due,
                TextValue = write.TextValue,
                Reminder = write.Reminder
            };

            Writes.Enqueue(stamped);
            Logger.LogInfo($"Queued {stamped}; {Writes.Count} edit(s) waiting.");
            return change;
        }

        /// <summary>
        /// Creates a task in the store and queues it for Outlook. The returned task carries a
        /// provisional entry id until the write reaches Outlook and the real id is committed back;
        /// after that the store is rekeyed to the real id.
        /// </summary>
        public OutlookTask CreateTask(OutlookTask task, string notes = null)
        {
            if (task == null) return null;

            // The "N" format gives 32 hex digits with no hyphens, so the provisional id is the
            // prefix followed by those digits.
            task.Id = ProvisionalIdPrefix + Guid.NewGuid().ToString("N");
            _store.ApplyLocal(task);

            var held = _store.GetTaskEntry(task.Id);
            // A create is against nothing, so its basis is whatever revision the task has just
            // arrived with.
            Writes.Enqueue(new TaskWrite(task.Id, TaskWriteKind.Create, held?.LocalRevision ?? 0L)
            {
                TextValue = notes
            });
            return task;
        }

        /// <summary>True while a task still holds a placeholder id, i.e. has not been written yet.</summary>
        public static bool IsProvisional(string entryId)
        {
            return entryId != null && entryId.StartsWith(ProvisionalIdPrefix, StringComparison.Ordinal);
        }

        /// <summary>Removes the task from the store and, once written, deletes it from Outlook.</summary>
        public void DeleteTask(string entryId)
        {
            if (string.IsNullOrEmpty(entryId)) return;

            _store.Remove(entryId, ChangeOrigin.Local);

            // A task that never reached Outlook has nothing there to delete.
            if (IsProvisional(entryId))
            {
                // Discarding the queued create and edits is enough here, since Outlook never
                // received the item.
                Writes.Discard(entryId);
                return;
            }

            // Edits still queued for a task that is about to be deleted are discarded first,
            // leaving only the delete. The delete carries basis 0 because it does not depend on
            // any revision.
            Writes.Discard(entryId);
            Writes.Enqueue(new TaskWrite(entryId, TaskWriteKind.Delete, 0L));
        }

        /// <summary>
        /// Removes the task from the store and queues clearing its flag in Outlook, optionally
        /// archiving it and linking it to a task or an appointment.
        /// </summary>
        public void ClearTaskFlag(string entryId, bool archive, string linkToTaskKey = null, string linkToAppointmentKey = null)
        {
            if (string.IsNullOrEmpty(entryId)) return;

            _store.Remove(entryId, ChangeOrigin.Local);

            if (IsProvisional(entryId))
            {
                Writes.Discard(entryId);
                return;
            }

            Writes.Discard(entryId);
            // A clear of a flag has nothing versioned to lose, so it is queued unconditional.
            Writes.Enqueue(new TaskWrite(entryId, TaskWriteKind.ClearFlag, 0L)
            {
                ArchiveAfterClearing = archive,
                TextValue = linkToTaskKey,
                LinkToAppointmentKey = linkToAppointmentKey
            });
        }

        /// <summary>
        /// Drains up to <paramref name="max"/> coalesced task writes.
        /// </summary>
        /// <remarks>
        /// Returns how many writes reached Outlook — see <see cref="WriteOne"/>.
        /// </remarks>
        public int DrainWrites(int max = 20)
        {
            lock (_taskWriteGate)
            {
                var drained = 0;
                var pass = Pacing.StartPass("task edits");
                foreach (var write in Writes.TakeBatch(pass.BatchSize(max)))
                {
                    if (WriteOne(write, pass)) drained++;
                }
                return drained;
            }
        }

        /// <summary>
        /// Writes out the queued edits to one task, in order. Returns false only when the queue
        /// could not be entered within <paramref name="wait"/>.
        /// </summary>
        /// <remarks>
        /// It takes the <i>first</i> queued write this task owns each time, so writes are not
        /// reordered, and it follows the task to its real id after a create.
        /// </remarks>
        public bool FlushTask(string entryId, TimeSpan wait)
        {
            if (string.IsNullOrEmpty(entryId)) return true;
            if (!System.Threading.Monitor.TryEnter(_taskWriteGate, wait)) return false;
            try
            {
                // Follows the task's identity through its own writes, so a flush that reaches a create
                // carries on after the real id and not only where the write was queued.
                var current = entryId;
                // This loop is bounded at 32 writes per flush, so a queue that keeps handing back
                // writes for the same task cannot hold the gate forever.
                for (var guard = 0; guard < 32; guard++)
                {
                    var write = Writes.TakeFirstFor(current);
                    if (write == null) break;
                    // The task is taken before the write, while the store still holds it under the
                    // id the write was queued for; a create rekeys the store.
                    var moved = _store.GetTask(write.EntryId);
                    WriteOne(write);
                    // The task's id after the write decides which key the flush follows next.
                    // After a create, that is the real id that replaced the provisional one.
                    if (moved != null && !string.IsNullOrEmpty(moved.Id)) current = moved.Id;
                    // A write that went back on the queue could not be made; stop rather than spin on it.
                    if (Writes.PeekFirstFor(current) == write) break;
                }
                return true;
            }
            finally
            {
                System.Threading.Monitor.Exit(_taskWriteGate);
            }
        }

        private bool WriteOne(TaskWrite write, WritePass pass = null)
        {
            var task = _store.GetTask(write.EntryId);
            // A delete or a flag clear needs no content from the store — its only input is the entry
            // id, carried on the write — so a task that has already gone out of the store is no
            // reason to drop them. Everything else needs the task itself.
            if (task == null && write.Kind != TaskWriteKind.Delete && write.Kind != TaskWriteKind.ClearFlag)
            {
                Logger.LogError(
                    $"Dropping {write}: the store no longer holds that task, so the " +
                    "edit cannot be saved. It was removed between the edit being made and the queue reaching it.");
                // Everything queued for the entry is discarded, not only this write, because none
                // of it can be saved without the task.
                Writes.Discard(write.EntryId);
                return false;
            }

            bool applied;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // When no apply delegate was given, the write counts as not applied and goes
                // through the retry path.
                applied = _applyTaskWrite != null && _applyTaskWrite(task, write);
            }
            catch (Exception busy) when (OutlookBusy.IsBusy(busy))
            {
                // Outlook is busy with something else. This is not a failure: the write goes back
                // and reaches Outlook once the contention clears. It is checked before the generic
                // catch so it is not logged as a failed save.
                Logger.LogVerbose($"Deferring {write}: Outlook is busy.");
                Writes.Defer(write);
                return false;
            }
            catch (Exception e)
            {
                Logger.LogError($"Could not save {write}.", e);
                applied = false;
            }
            sw.Stop();
            // A deferral returned above, so a busy Outlook never spends the pass.
            pass?.Wrote(sw.Elapsed);

            // A busy Outlook returned earlier, so only real successes and failures reach this
            // point.
            if (applied)
            {
                if (task == null)
                {
                    // A delete or flag clear for a task the store no longer holds: nothing left to
                    // confirm but its removal.
                    _store.ConfirmRemoved(write.EntryId);
                    return true;
                }

                Logger.LogInfo($"Wrote {write} to Outlook.");
                // The confirmation uses the revision the write was stamped with at enqueue time. A
                // later edit with a higher revision stays marked as unsaved.
                _store.ConfirmWritten(write.EntryId, write.Revision, DateTime.Now);

                // A create hands back the real id only after the write has landed.
                if (!string.IsNullOrEmpty(task.Id) &&
                    !string.Equals(task.Id, write.EntryId, StringComparison.OrdinalIgnoreCase))
                {
                    // The store and the queue are rekeyed together. Edits queued under the
                    // provisional id then follow the task to its real id and are not dropped as
                    // orphans.
                    _store.Rekey(write.EntryId, task.Id);
                    Writes.Rekey(write.EntryId, task.Id);
                }
                return true;
            }

            // Retry returns false once the write has used up its attempts, and then it is not
            // requeued.
            if (!Writes.Retry(write))
            {
                Logger.LogError($"Giving up on {write} after {5} attempts.");

                // A failed delete or flag-clear must not be allowed to resurrect the task.
                if (write.Kind == TaskWriteKind.Delete || write.Kind == TaskWriteKind.ClearFlag)
                    _store.ConfirmRemoved(write.EntryId);
            }
            return false;
        }

        // Appointment creation and edits. A mirror of the task path above.

        /// <summary>
        /// Creates an appointment in the store under a provisional id and queues it for Outlook on
        /// the calendar of <paramref name="accountEntryId"/>.
        /// </summary>
        public OutlookAppointment CreateAppointment(OutlookAppointment appointment, string accountEntryId)
        {
            if (appointment == null) return null;

            appointment.Id = ProvisionalIdPrefix + Guid.NewGuid().ToString("N");
            appointment.AccountEntryId = accountEntryId;

            // The key is read only after the id and account have been set, because StoreKey is
            // taken from the appointment as it stands at that moment.
            var provisional = appointment.StoreKey;
            _store.ApplyLocal(appointment);

            var held = _store.GetAppointmentEntry(provisional);
            var basis = held?.LocalRevision ?? 0L;

            AppointmentWrites.Enqueue(new AppointmentWrite(provisional, accountEntryId,
                AppointmentWriteKind.Create, basis));
            return appointment;
        }

        /// <summary>
        /// Records an edit to an appointment and queues the matching write.
        /// </summary>
        /// <remarks>
        /// The edit is stamped against what the store was holding for the item, the same stamping
        /// <see cref="ApplyTaskEdit"/> does for a task: the basis travels with the write rather than
        /// being read at drain time.
        /// </remarks>
        public ChangeImpact UpdateAppointment(OutlookAppointment edited, AppointmentEdit edit)
        {
            if (edited == null || edit == null || !edit.HasChanges) return ChangeImpact.Cosmetic;

            var change = _store.ApplyLocal(edited);

            var key = edited.StoreKey;
            var held = _store.GetAppointmentEntry(key);
            var write = new AppointmentWrite(key, edited.AccountEntryId,
                AppointmentWriteKind.Update, held?.LocalRevision ?? 0L)
            {
                Edit = edit
            };

            AppointmentWrites.Enqueue(write);
            Logger.LogInfo($"Queued {write}; {AppointmentWrites.Count} appointment write(s) waiting.");
            return change;
        }

        /// <summary>
        /// Removes the appointment from the store and, once written, deletes it from Outlook.
        /// </summary>
        public void DeleteAppointment(string storeKey, string entryId)
        {
            if (string.IsNullOrEmpty(storeKey)) return;

            // Read the occurrence now, before the store forgets it. Taken from the store's copy when
            // it has one, otherwise from the key.
            var occurrence = OccurrenceStartOf(_store.GetAppointment(storeKey), storeKey, entryId);

            _store.Remove(storeKey, ChangeOrigin.Local);

            // When no entry id is given, the store key decides whether the item is provisional.
            if (IsProvisional(entryId ?? storeKey))
            {
                AppointmentWrites.Discard(storeKey);
                return;
            }

            AppointmentWrites.Discard(storeKey);
            AppointmentWrites.Enqueue(new AppointmentWrite(storeKey, null,
                AppointmentWriteKind.Delete, 0L)
            {
                EntryId = string.IsNullOrEmpty(entryId) ? storeKey : entryId,
                OccurrenceStart = occurrence
            });
        }

        /// <summary>
        /// The start of the occurrence a delete is about to remove, or null when it is not one that
        /// can be told.
        /// </summary>
        /// <remarks>
        /// Non-recurring items give null.
        /// </remarks>
        internal static DateTime? OccurrenceStartOf(OutlookAppointment held, string storeKey, string entryId)
        {
            // The store's copy comes first. A recurring item yields its own start time, and a
            // non-recurring one yields null even when the key could be split.
            if (held != null)
                return held.Recurring ? (DateTime?)held.StartTime : null;

            // A key can only be split when it has the form entryId + "@" + the occurrence's start.
            // For example, entry id "E" and key "E@x" give x to parse. A key equal to the entry
            // id, or one that does not start that way, gives null.
            if (string.IsNullOrEmpty(entryId) ||
                string.Equals(storeKey, entryId, StringComparison.OrdinalIgnoreCase) ||
                !storeKey.StartsWith(entryId + "@", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return HomeTime.FromHomeRoundTrip(
                storeKey.Substring(entryId.Length + 1));
        }

        /// <summary>Drains up to <paramref name="max"/> coalesced appointment writes.</summary>
        public int DrainAppointmentWrites(int max = 20)
        {
            lock (_appointmentWriteGate)
            {
            var drained = 0;
            var pass = Pacing.StartPass("appointments");
            foreach (var write in AppointmentWrites.TakeBatch(pass.BatchSize(max)))
            {
                // Only writes that were applied are counted. Deferred and failed ones are not.
                if (WriteOneAppointment(write, pass)) drained++;
            }
            return drained;
            }
        }

        /// <summary>
        /// Writes out the queued edits to one appointment, in order. Returns false only when the
        /// queue could not be entered within <paramref name="wait"/>.
        /// </summary>
        public bool FlushAppointment(string storeKey, TimeSpan wait)
        {
            if (string.IsNullOrEmpty(storeKey)) return true;
            if (!System.Threading.Monitor.TryEnter(_appointmentWriteGate, wait)) return false;
            try
            {
                var current = storeKey;
                for (var guard = 0; guard < 32; guard++)
                {
                    var write = AppointmentWrites.TakeFirstFor(current);
                    if (write == null) break;
                    // Read before the write, not after it: a write can rekey or remove the item, so
                    // reading afterward may find a store that no longer holds it.
                    var held = _store.GetAppointment(write.StoreKey);
                    WriteOneAppointment(write);
                    // Following an owner to where it landed, so a flush that passes through a create
                    // carries on after the real id and not only where the write was queued.
                    if (held != null && !string.IsNullOrEmpty(held.StoreKey)) current = held.StoreKey;
                    // A write that went back on the queue could not be made; stop rather than spin on it.
                    if (AppointmentWrites.PeekFirstFor(current) == write) break;
                }
                return true;
            }
            finally
            {
                System.Threading.Monitor.Exit(_appointmentWriteGate);
            }
        }

        private bool WriteOneAppointment(AppointmentWrite write, WritePass pass = null)
        {
            var appointment = _store.GetAppointment(write.StoreKey);
            // A delete needs no content from the store — its only input is the entry id, carried on
            // the write — so a delete on an item the store has already let go of is still a real
            // delete and must not be dropped.
            if (appointment == null && write.Kind != AppointmentWriteKind.Delete)
            {
                Logger.LogError(
                    $"Dropping {write}: the store no longer holds that appointment, " +
                    "so it cannot be saved. It was removed between being created and the queue reaching it.");
                AppointmentWrites.Discard(write.StoreKey);
                return false;
            }

            bool applied;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                applied = _applyAppointmentWrite != null && _applyAppointmentWrite(appointment, write);
            }
            catch (Exception busy) when (OutlookBusy.IsBusy(busy))
            {
                Logger.LogVerbose($"Deferring {write}: Outlook is busy.");
                AppointmentWrites.Defer(write);
                return false;
            }
            catch (Exception e)
            {
                Logger.LogError($"Could not save {write}.", e);
                applied = false;
            }
            sw.Stop();
            // See WriteOne: a deferral never spends the pass.
            pass?.Wrote(sw.Elapsed);

            if (applied)
            {
                if (appointment == null)
                {
                    // A delete for an item the store no longer holds: nothing left to confirm but
                    // its removal.
                    Logger.LogInfo($"Wrote {write} to Outlook.");
                    _store.ConfirmRemoved(write.StoreKey);
                    return true;
                }

                Logger.LogInfo($"Wrote {write} to Outlook.");

                // Confirmed under the key the write was queued with, then moved to the key the item
                // now has.
                var previous = appointment.StoreKey;
                _store.ConfirmAppointmentWritten(write.StoreKey, write.Revision, DateTime.Now);

                if (!string.IsNullOrEmpty(previous) &&
                    !string.Equals(previous, write.StoreKey, StringComparison.OrdinalIgnoreCase))
                {
                    // The store and the queue are moved to the new key together, so later edits
                    // queued under the provisional key follow the appointment.
                    _store.RekeyAppointment(write.StoreKey, previous);
                    AppointmentWrites.Rekey(write.StoreKey, previous);
                    // The rekeyed copy is what the store now holds, so it is confirmed as well.
                    _store.ConfirmAppointmentWritten(previous, write.Revision, DateTime.Now);
                }
                return true;
            }

            if (!AppointmentWrites.Retry(write))
            {
                Logger.LogError($"Giving up on {write} after {5} attempts.");
                // A failed delete must not be allowed to resurrect the appointment, like the task path.
                if (write.Kind == AppointmentWriteKind.Delete)
                    _store.ConfirmRemoved(write.StoreKey);
            }
            return false;
        }

        /// <summary>
        /// Enqueues a work entry for the work log. Entries with no minutes are ignored.
        /// </summary>
        public void LogWork(WorkLogEntry entry)
        {
            // Entries of zero or negative minutes are dropped here and are never queued.
            if (entry == null || entry.Minutes <= 0) return;
            JournalWrites.Enqueue(new JournalWrite(JournalWriteKind.Create, entry));
            Logger.LogInfo($"Recorded {entry}; {JournalWrites.Count} work log write(s) waiting.");
        }

        /// <summary>Enqueues a correction of an entry already recorded.</summary>
        public void UpdateWorkLog(WorkLogEntry entry)
        {
            if (entry == null) return;
            JournalWrites.Enqueue(new JournalWrite(JournalWriteKind.Update, entry));
            Logger.LogInfo($"Corrected {entry}; {JournalWrites.Count} work log write(s) waiting.");
        }

        /// <summary>Enqueues the removal of a recorded entry.</summary>
        public void DeleteWorkLog(WorkLogEntry entry)
        {
            if (entry == null) return;
            JournalWrites.Enqueue(new JournalWrite(JournalWriteKind.Delete, entry));
            Logger.LogInfo($"Removed {entry}; {JournalWrites.Count} work log write(s) waiting.");
        }

        /// <summary>Drains up to <paramref name="max"/> queued work log writes, in order.</summary>
        public int DrainJournalWrites(int max = 20)
        {
            var drained = 0;
            var pass = Pacing.StartPass("work log");
            foreach (var write in JournalWrites.TakeBatch(pass.BatchSize(max)))
            {
                bool applied;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    applied = _applyJournalWrite != null && _applyJournalWrite(write);
                }
                catch (Exception busy) when (OutlookBusy.IsBusy(busy))
                {
                    Logger.LogVerbose($"Deferring {write}: Outlook is busy.");
                    JournalWrites.Defer(write);
                    // A busy deferral skips the pass timing and the retry count for this write.
                    continue;
                }
                catch (Exception e)
                {
                    Logger.LogError($"Could not save {write}.", e);
                    applied = false;
                }
                sw.Stop();
                // Only writes that actually reached Outlook, or failed there, count against the
                // pass.
                pass.Wrote(sw.Elapsed);

                if (applied)
                {
                    Logger.LogInfo($"Wrote {write} to Outlook.");
                    drained++;
                }
                else if (!JournalWrites.Retry(write))
                {
                    Logger.LogError($"Giving up on {write} after {5} attempts. " +
                                    "That work is not recorded.");
                }
            }
            return drained;
        }
        // ---------------- Block commits ----------------

        /// <summary>
        /// Raised when a planned commit is not written because the calendar moved on while it was
        /// being worked out. The argument is the calendar.
        /// </summary>
        public event Action<string> StaleCommitDropped;

        /// <summary>True while commits worked out earlier are still waiting to be written.</summary>
        public bool HasPendingBlockCommits
        {
            get { lock (_pendingCommitGate) { return _pendingCommits.Count > 0; } }
        }

        /// <summary>
        /// Holds a worked-out commit for the next pass, replacing anything held for the calendar
        /// before it.
        /// </summary>
        /// <remarks>
        /// The appointments and the epoch are what the plan was worked against; the epoch is carried
        /// so the write can be called off if the calendar has moved on.
        /// </remarks>
        public void QueueBlockCommit(string accountEntryId, BlockCommitPlan plan,
            IEnumerable<OutlookAppointment> appointments, long basedOnEpoch)
        {
            if (string.IsNullOrEmpty(accountEntryId) || plan == null) return;
            lock (_pendingCommitGate)
            {
                // Storing by calendar replaces any earlier plan for it, so only the latest plan is
                // written.
                _pendingCommits[accountEntryId] = new PendingBlockCommit
                {
                    AccountEntryId = accountEntryId,
                    Plan = plan,
                    Appointments = (appointments ?? Enumerable.Empty<OutlookAppointment>())
                        .Where(a => a != null).ToList(),
                    BasedOnEpoch = basedOnEpoch
                };
            }
        }

        /// <summary>
        /// Writes the commits waiting from the planning pass and stops when the pass's allowance is
        /// spent.
        /// </summary>
        /// <remarks>
        /// The calendars are opened once and held for the whole pass. A commit that does not fit in
        /// the pass is put back for the next one. A commit the calendar has moved on from is not
        /// written at all.
        /// </remarks>
        public int DrainBlockCommits()
        {
            List<PendingBlockCommit> pending;
            lock (_pendingCommitGate)
            {
                // The commits are taken out and the dictionary is cleared under the lock, and the
                // writes run outside it. This way QueueBlockCommit never waits on Outlook, and a
                // plan queued during the pass lands for the next one.
                if (_pendingCommits.Count == 0) return 0;
                pending = _pendingCommits.Values.ToList();
                _pendingCommits.Clear();
            }

            // Plans worked out against a calendar that has since been written to are dropped.
            var stale = pending.Where(c => _store.CalendarEpoch(c.AccountEntryId) != c.BasedOnEpoch)
                .ToList();
            foreach (var commit in stale)
            {
                // Told so the page that asked for the plan can stop waiting for it.
                Logger.LogInfo($"Not writing the plan for {commit.AccountEntryId}: the calendar has been " +
                               "written to since it was worked out. Planning again.");
                // A throwing handler is logged and swallowed, so the other stale calendars are
                // still reported and the pass goes on.
                try { StaleCommitDropped?.Invoke(commit.AccountEntryId); }
                catch (Exception e) { Logger.LogError("A stale-commit handler threw.", e); }
            }
            if (stale.Count > 0)
            {
                pending = pending.Except(stale).ToList();
                if (pending.Count == 0) return 0;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var pass = Pacing.StartPass("calendar blocks");
            var drained = 0;
            var carried = 0;

            using (BlockTarget.UseCalendars())
            {
                try
                {
                    foreach (var commit in pending)
                    {
                        // The check also needs drained > 0, so the first commit of a pass is
                        // always written even when the pass is already spent. Without that, a pass
                        // that starts out spent would put every commit back and never make
                        // progress.
                        if (pass.Spent && drained > 0)
                        {
                            // Back on the queue for the next pass.
                            if (Requeue(commit)) carried++;
                            continue;
                        }

                        // The epoch is advanced before the commit is written, not after. Any plan
                        // queued from this point on was worked out against the calendar as it
                        // stood before these writes, so it carries the old epoch and the next pass
                        // drops it as stale instead of writing over blocks it never saw.
                        _store.AdvanceCalendarEpoch(commit.AccountEntryId);

                        try
                        {
                            var observer = new StoreConfirmations(_store, commit.AccountEntryId);
                            var result = BlockTarget.ApplyBlockCommit(commit.AccountEntryId, commit.Plan, pass, observer);
                            _blocksCommitted?.Invoke(commit.AccountEntryId, result, commit.Appointments);

                            // One announcement for everything this calendar's writes settled instead
                            // of one per block.
                            if (observer.Any) _store.AnnounceConfirmedWrites();

                            // When the result no longer matches the plan, the cached appointments
                            // are cleared so the calendar is read fresh.
                            if (!result.PictureHolds)
                            {
                                // The calendar no longer looks as the plan expected, so drop what the
                                // store holds for it and let it be read again.
                                Logger.LogInfo($"Re-reading {commit.AccountEntryId} after the commit: " +
                                               $"{result}.");
                                _store.ClearAppointments(commit.AccountEntryId);
                            }

                            // This counts block writes, not calendars, so one commit can add
                            // several.
                            drained += result.WriteCount;

                            if (result.Failed > 0)
                                Logger.LogWarning($"{result.Failed} block write(s) failed for " +
                                                  $"{commit.AccountEntryId}: {result}.");
                        }
                        catch (Exception e)
                        {
                            Logger.LogError($"Could not commit the plan for {commit.AccountEntryId}.", e);
                            // After an exception, what the store holds for the calendar is
                            // unknown, so it is cleared to force a fresh read.
                            _store.ClearAppointments(commit.AccountEntryId);
                        }
                    }
                }
                finally
                {
                    // The calendars are released in finally, so an exception in a commit never
                    // leaves them held open.
                    BlockTarget.ReleaseCalendars();
                }
            }

            sw.Stop();
            if (drained > 0)
            {
                Logger.LogInfo($"Wrote {drained} block change(s) to Outlook in {sw.ElapsedMilliseconds}ms" +
                               (pass.Rested > TimeSpan.Zero
                                   ? $", {pass.Rested.TotalMilliseconds:0}ms of it standing back for the user."
                                   : ".") +
                               (carried > 0
                                   ? $" {carried} calendar(s) left for the next pass."
                                   : string.Empty));
            }
            return drained;
        }

        /// <summary>
        /// Puts a commit back on the queue if the calendar has none waiting. Returns true when it
        /// went back, false when a newer plan for the calendar had already been queued in its place.
        /// </summary>
        private bool Requeue(PendingBlockCommit commit)
        {
            if (commit == null) return false;
            lock (_pendingCommitGate)
            {
                // A newer plan queued for this calendar while the pass was running wins. The
                // carried commit is older and is let go rather than written over it.
                if (_pendingCommits.ContainsKey(commit.AccountEntryId)) return false;
                _pendingCommits[commit.AccountEntryId] = commit;
                return true;
            }
        }

        private sealed class PendingBlockCommit
        {
            public string AccountEntryId;
            public BlockCommitPlan Plan;
            public List<OutlookAppointment> Appointments;
            public long BasedOnEpoch;
        }

        /// <summary>
        /// Hands what was confirmed back to the store, so a pass that wrote many blocks raises
        /// one announcement rather than one per block.
        /// </summary>
        private sealed class StoreConfirmations : IBlockWriteObserver
        {
            private readonly PlanningStore _store;
            private readonly string _account;

            public StoreConfirmations(PlanningStore store, string account)
            {
                _store = store;
                _account = account;
            }

            public bool Any { get; private set; }

            public void Created(PlannedBlock block, string entryId) => Written(block, entryId);
            public void Updated(PlannedBlock block, string entryId) => Written(block, entryId);

            public void Deleted(string entryId)
            {
                _store.ConfirmBlockRemoved(_account, entryId);
                Any = true;
            }

            public void Trimmed(string entryId, DateTime end, bool removed)
            {
                // A trim that removed the whole block is recorded as a removal, not as a block
                // with a new end.
                if (removed) _store.ConfirmBlockRemoved(_account, entryId);
                else _store.ConfirmBlockTrimmed(_account, entryId, end);
                Any = true;
            }

            private void Written(PlannedBlock block, string entryId)
            {
                // A write with no block or no entry id confirms nothing and leaves Any unchanged.
                if (block == null || string.IsNullOrEmpty(entryId)) return;

                // When the block carries no record, the confirmed appointment is built from the
                // block's own fields alone.
                var record = block.Record?.Clone() ?? new OutlookAppointment();
                record.Id = entryId;
                record.AccountEntryId = _account;
                record.Generated = true;
                record.BlockId = block.BlockId;
                record.BlockContentHash = block.ContentHash;
                record.Title = block.Subject;
                record.Category = block.Categories;
                record.StartTime = block.Start;
                record.EndTime = block.End;
                // The display times are set to the block's start and end as well.
                record.DisplayStartTime = block.Start;
                record.DisplayEndTime = block.End;

                _store.ConfirmBlockWritten(record);
                Any = true;
            }
        }
    }
}
