using MyPA.Contacts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Planning
{
    /// <summary>
    /// The planning view's one source of truth. Holds the Outlook Tasks and
    /// appointments the user is looking at, keyed by entry id (appointments by
    /// store key). Local edits stay pending until their write is confirmed, and
    /// inbound reads never overwrite a pending edit.
    /// </summary>
    public sealed class PlanningStore
    {
        /// <summary>
        /// Guards every collection and counter below. Changed is always raised after the gate is
        /// released, so handlers can call back into the store without running under the lock.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Dictionary<string, StoreEntry<OutlookTask>> _tasks =
            new Dictionary<string, StoreEntry<OutlookTask>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, StoreEntry<OutlookAppointment>> _appointments =
            new Dictionary<string, StoreEntry<OutlookAppointment>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Moves on every Invalidate; Snapshot stamps its copy with it, so equal versions mean
        /// equal held state.
        /// </summary>
        private long _version;
        /// <summary>
        /// Only increases. Each local edit takes the next value, so a confirm carrying an older
        /// revision can be told apart from the edit that replaced it.
        /// </summary>
        private long _revisionCounter;            // distinguishes pending writes
        private PlanningSnapshot _snapshot;
        // Change epochs per calendar account, plus one global counter that moves
        // every account at once. See CalendarEpoch and AdvanceCalendarEpoch.
        private readonly Dictionary<string, long> _calendarEpochs = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Added to each account's own count in CalendarEpoch, so one increment here moves every
        /// account's epoch at once without touching each account's entry.
        /// </summary>
        private long _allCalendarsEpoch;

        /// <summary>Clock used for local-edit stamps; replaceable for tests.</summary>
        internal Func<DateTime> Now = () => DateTime.Now;

        /// <summary>
        /// How many times this account's calendar entries have moved in the store.
        /// Advances when the account's appointments are hydrated, when a block
        /// write is confirmed, removed or trimmed, and when the account's entries
        /// are cleared; advances for every account at once on a wholesale hydrate.
        /// A reader compares the value taken before its read with the value at
        /// commit (HydrateAppointmentsIfUnchanged) to detect that it raced a change.
        /// </summary>
        public long CalendarEpoch(string accountEntryId)
        {
            lock (_gate)
            {
                // An account never advanced on its own counts as 0, so its epoch is just the
                // global count.
                long own = 0;
                if (!string.IsNullOrEmpty(accountEntryId))
                {
                    _calendarEpochs.TryGetValue(accountEntryId, out own);
                }
                // Example: global 2 and own 3 give 5. A wholesale hydrate raises the global count
                // to 3, so any reader that took 5 before it now sees 6 and fails its guard.
                return _allCalendarsEpoch + own;
            }
        }

        /// <summary>
        /// Marks a calendar's entries as moved in Outlook by something that did not
        /// come through this store, so a hydrate built on an earlier read does not
        /// pass its epoch guard. A null or empty account advances every account.
        /// </summary>
        public void AdvanceCalendarEpoch(string accountEntryId)
        {
            lock (_gate)
            {
                AdvanceCalendarEpochLocked(accountEntryId);
            }
        }

        private void AdvanceCalendarEpochLocked(string accountEntryId)
        {
            if (string.IsNullOrEmpty(accountEntryId))
            {
                // This also covers accounts not yet in _calendarEpochs, because CalendarEpoch adds
                // the global count for every account.
                _allCalendarsEpoch++;
            }
            else
            {
                // A missing account reads as 0, so its first advance stores 1.
                _calendarEpochs.TryGetValue(accountEntryId, out long current);
                _calendarEpochs[accountEntryId] = current + 1;
            }
        }

        /// <summary>
        /// Raised after the held state changes. The impact is Invalidating when
        /// the change matters to a plan and Cosmetic otherwise.
        /// </summary>
        public event EventHandler<StoreChangedEventArgs> Changed;

        /// <summary>True once Hydrate has run at least once.</summary>
        public bool IsHydrated { get; private set; }

        /// <summary>Identity of the held state; advances on every change.</summary>
        public long Version { get { lock (_gate) { return _version; } } }

        /// <summary>
        /// Counts are taken under the gate so they agree with a concurrent hydrate's finished
        /// state, not a half-built one.
        /// </summary>
        public int TaskCount { get { lock (_gate) { return _tasks.Count; } } }
        public int AppointmentCount { get { lock (_gate) { return _appointments.Count; } } }

        /// <summary>Replaces the tasks member with a fresh scan —
        /// Hydrate with no appointments (kept for the existing call sites).</summary>
        public void HydrateTasks(IEnumerable<OutlookTask> tasks) => Hydrate(tasks: tasks, appointments: null);

        /// <summary>
        /// Replaces every member that is passed: tasks, appointments, or both.
        /// Pending local changes survive either way, and a task edited here
        /// recently keeps its local value over a scan stamped before that edit.
        /// Always announces a Cosmetic change when done.
        /// </summary>
        public void Hydrate(IEnumerable<OutlookTask> tasks, IEnumerable<OutlookAppointment> appointments)
        {
            lock (_gate)
            {
                if (tasks != null)
                {
                    // Pending and recent-edit entries survive the replace: a pending
                    // write wins until Outlook takes it over, and a recent local edit
                    // wins over a scan that read Outlook before the edit landed.
                    List<StoreEntry<OutlookTask>> kept = null;
                    // Recent-edit entries are kept by id so the scan's record for the same id can
                    // be checked against them. A guarded entry whose id is missing from the scan
                    // is dropped with the rest.
                    Dictionary<string, StoreEntry<OutlookTask>> guarded = null;
                    // One clock reading is used for the whole pass, so every entry is judged
                    // against the same instant.
                    DateTime nowUtc = Now();
                    foreach (StoreEntry<OutlookTask> entry in _tasks.Values)
                    {
                        // Pending takes precedence. An entry that is both pending and recently
                        // edited goes to kept, which is reapplied unconditionally after the scan.
                        if (entry.HasPendingLocalChange)
                        {
                            (kept ?? (kept = new List<StoreEntry<OutlookTask>>())).Add(entry);
                        }
                        else if (entry.LocalEditAt != default(DateTime)
                                 && nowUtc - entry.LocalEditAt <= LocalEditGuard)
                        {
                            (guarded ?? (guarded = new Dictionary<string, StoreEntry<OutlookTask>>(StringComparer.OrdinalIgnoreCase)))[entry.EntryId] = entry;
                        }
                    }
                    // The scan replaces the member wholesale. Non-pending tasks missing from the
                    // scan are dropped here.
                    _tasks.Clear();
                    foreach (OutlookTask t in tasks)
                    {
                        // Null records and empty ids are skipped, as in IngestFromOutlook. So are
                        // ids removed here that Outlook has not yet confirmed gone.
                        if (string.IsNullOrEmpty(t?.Id) || IsLeaving(t.Id)) { continue; }
                        if (guarded != null && guarded.TryGetValue(t.Id, out StoreEntry<OutlookTask> recent)
                            && IsFromBeforeLocalEdit(recent, t))
                        {
                            // The held local value stays and the scan's older record is discarded;
                            // the entry keeps its LocalEditAt, so the guard keeps holding until it
                            // lapses.
                            _tasks[t.Id] = recent;
                            continue;
                        }
                        // The Outlook stamp is recorded so Watermark can report the newest scanned
                        // edit.
                        _tasks[t.Id] = new StoreEntry<OutlookTask>(t.Id, t, t.LastModified);
                    }
                    if (kept != null)
                    {
                        // Reapplied last so a pending entry overrides whatever the scan wrote
                        // under the same id. Pending entries absent from the scan come back too.
                        foreach (StoreEntry<OutlookTask> entry in kept)
                        {
                            // Keyed by EntryId, which Rekey keeps in step with the dictionary key.
                            _tasks[entry.EntryId] = entry;
                        }
                    }
                }

                if (appointments != null)
                {
                    // Pending entries survive the replace — a fresh scan that
                    // raced an in-flight write must not drop the written values.
                    List<StoreEntry<OutlookAppointment>> kept =
                        _appointments.Values.Where(e => e.HasPendingLocalChange).ToList();
                    // Unlike tasks, appointments have no recent-edit guard: only pending entries
                    // survive.
                    _appointments.Clear();
                    foreach (OutlookAppointment a in appointments)
                    {
                        // Held under StoreKey, so leaving marks are checked under both the store
                        // key and the id.
                        if (string.IsNullOrEmpty(a?.Id) || IsAppointmentLeaving(a)) { continue; }
                        // Appointments are held under their store key, not their id.
                        _appointments[a.StoreKey] = new StoreEntry<OutlookAppointment>(a.StoreKey, a,
                            DateTime.MinValue);
                    }
                    // Applied after the scan so the pending value wins over a scanned one at the
                    // same store key.
                    foreach (StoreEntry<OutlookAppointment> entry in kept)
                    {
                        _appointments[entry.EntryId] = entry;
                    }
                    // Every account's held entries were just replaced at once, so
                    // no account's cache can still be trusted to have seen them.
                    AdvanceCalendarEpochLocked(null);
                }

                // Set even when both arguments are null; an empty call still counts as hydrated
                // and still bumps the version.
                IsHydrated = true;
                Invalidate();
            }
            // Raised outside the lock. The args name no ids because the whole member may have
            // changed.
            RaiseChanged(new StoreChangedEventArgs(null, null, ChangeImpact.Cosmetic,
                ChangeOrigin.Outlook));
        }

        /// <summary>
        /// Inbound merge from an Outlook scan. Pending local writes win over
        /// the scan. Returns the change verdict so callers can tailor their
        /// refresh request.
        /// A missing or empty Id is ignored — keying the member on "" would
        /// let one malformed record replace (or later remove) unrelated ones.
        /// </summary>
        public ChangeImpact IngestFromOutlook(OutlookTask task)
        {
            // Checked before taking the lock; nothing is changed for an unusable record.
            if (string.IsNullOrEmpty(task?.Id))
            {
                return ChangeImpact.Cosmetic;
            }
            ChangeImpact impact;
            lock (_gate)
            {
                // Checked first so a removed task is not re-added, even if it still has an entry.
                if (IsLeaving(task.Id))
                {
                    // Removed here, and Outlook has not been told yet: a read of
                    // the old record must not bring it back.
                    Logger.LogVerbose($"Ignored a read of '{task.Title}': it was removed here and Outlook has not been told yet.");
                    return ChangeImpact.Cosmetic;
                }
                // prior may be null (new task) or hold a null value; both count as absent for
                // classification.
                _tasks.TryGetValue(task.Id, out StoreEntry<OutlookTask> prior);
                if (prior?.Value != null)
                {
                    // This assigns to the inbound object itself, so the caller's record carries
                    // the merged participants. It runs before classification and before the
                    // pending check.
                    task.Participants = ContactRef.PreferResolved(prior.Value.Participants, task.Participants);
                }
                // The verdict is computed before any refusal below. The refusal paths still return
                // Cosmetic rather than this value.
                impact = ClassifyTaskChange(prior?.Value, task);
                if (prior != null && prior.HasPendingLocalChange)
                {
                    Logger.LogVerbose($"Ignored an inbound change to '{task.Title}': an edit made here is still waiting to reach Outlook.");
                    // The local value stays, but the Outlook stamp advances, so Watermark reflects
                    // the newest read even while an edit is pending.
                    prior.OutlookLastModified = task.LastModified;
                    return ChangeImpact.Cosmetic;
                }
                // A value the member already holds raises nothing, so dependents
                // do not re-plan on repeated reads of an unchanged record.
                if (prior?.Value != null && prior.Value.HasSameContentAs(task))
                {
                    // Only the stamp moves. No Invalidate, so Version and the cached snapshot stay
                    // as they were.
                    prior.OutlookLastModified = task.LastModified;
                    return ChangeImpact.Cosmetic;
                }
                // A read stamped before a recent local edit is older than what
                // the store holds and is refused.
                if (prior != null && IsFromBeforeLocalEdit(prior, task))
                {
                    // Example: edit here at 10:00:00; a read stamped 09:59:57 is refused, while
                    // one stamped 09:59:59 is within the 2 s tolerance and accepted.
                    Logger.LogInfo($"Ignored a read of '{task.Title}' stamped {task.LastModified:HH:mm:ss}: " +
                        $"it is from before the edit made here at {prior.LocalEditAt:HH:mm:ss}.");
                    return ChangeImpact.Cosmetic;
                }
                // A fresh entry has no local revision or edit stamp, so any earlier guard on this
                // id ends here.
                _tasks[task.Id] = new StoreEntry<OutlookTask>(task.Id, task, task.LastModified);
                Invalidate();
            }
            // The args name only this id. The verdict tells listeners whether a re-plan is needed.
            RaiseChanged(new StoreChangedEventArgs(new[] { task.Id }, null, impact,
                ChangeOrigin.Outlook));
            return impact;
        }

        /// <summary>Inbound merge of one appointment; pending local writes win.</summary>
        public ChangeImpact IngestFromOutlook(OutlookAppointment appointment)
        {
            if (string.IsNullOrEmpty(appointment?.Id))
            {
                return ChangeImpact.Cosmetic;
            }
            ChangeImpact impact;
            lock (_gate)
            {
                // Checks both the store key and the id, so a removal recorded under either one
                // blocks the read.
                if (IsAppointmentLeaving(appointment))
                {
                    // Removed here and not yet confirmed gone in Outlook.
                    return ChangeImpact.Cosmetic;
                }
                _appointments.TryGetValue(appointment.StoreKey, out StoreEntry<OutlookAppointment> prior);
                // As for tasks, the verdict is computed before the pending check, but a refused
                // read still returns Cosmetic.
                impact = ClassifyAppointmentChange(prior?.Value, appointment);
                if (prior != null && prior.HasPendingLocalChange)
                {
                    return ChangeImpact.Cosmetic;
                }
                // No Outlook stamp is kept for appointments, so MinValue is stored as a
                // placeholder.
                _appointments[appointment.StoreKey] =
                    new StoreEntry<OutlookAppointment>(appointment.StoreKey, appointment, DateTime.MinValue);
                Invalidate();
            }
            RaiseChanged(new StoreChangedEventArgs(null, new[] { appointment.Id }, impact, ChangeOrigin.Outlook));
            return impact;
        }

        /// <summary>
        /// IngestFromOutlook minus the Changed announcement — for records read
        /// only to be displayed, which must not set off a re-plan.
        /// </summary>
        public void IngestForDisplay(OutlookAppointment appointment)
        {
            if (string.IsNullOrEmpty(appointment?.Id))
            {
                return;
            }
            lock (_gate)
            {
                if (IsAppointmentLeaving(appointment))
                {
                    return;
                }
                // A pending local appointment edit is never replaced by a display read.
                if (_appointments.TryGetValue(appointment.StoreKey, out StoreEntry<OutlookAppointment> prior)
                    && prior.HasPendingLocalChange)
                {
                    return;
                }
                _appointments[appointment.StoreKey] =
                    new StoreEntry<OutlookAppointment>(appointment.StoreKey, appointment, DateTime.MinValue);
                // Version still moves and the snapshot is rebuilt, so readers of Snapshot see the
                // record, but no Changed event reaches re-planners.
                Invalidate();
            }
        }

        /// <summary>
        /// How long after a local edit an inbound read stamped before that edit
        /// is refused.
        /// </summary>
        internal static readonly TimeSpan LocalEditGuard = TimeSpan.FromMinutes(10);

        /// <summary>Clock skew between Outlook's edit stamps and this session.</summary>
        internal static readonly TimeSpan LocalEditTolerance = TimeSpan.FromSeconds(2);
        
        /// <summary>
        /// True only while the guard window is open and the inbound stamp is more than
        /// LocalEditTolerance before the local edit.
        /// </summary>
        internal bool IsFromBeforeLocalEdit(StoreEntry<OutlookTask> existing, OutlookTask inbound)
        {
            if (existing == null || inbound == null) { return false; }
            // A task never edited here has the default stamp, so nothing can be older than it.
            if (existing.LocalEditAt == default(DateTime)) { return false; }
            // A read without a real modification stamp cannot be compared.
            if (inbound.LastModified.Year < 1900) { return false; }
            // Measured with the replaceable clock. Example: edit at 10:00; from just after 10:10
            // on, reads are no longer compared.
            if (Now() - existing.LocalEditAt > LocalEditGuard) { return false; }
            return inbound.LastModified < existing.LocalEditAt - LocalEditTolerance;
        }

        /// <summary>
        /// Local-edit ingest: always applies and marks the entry pending with a
        /// fresh revision and edit stamp.
        ///
        /// Every pending entry is replaced wholesale, so the member's fields are
        /// always the last submission's fields — held together, never blended
        /// across edits.
        /// </summary>
        public ChangeImpact ApplyLocal(OutlookTask task)
        {
            // Even a local edit needs an id to key on; otherwise it is dropped without a pending
            // mark.
            if (string.IsNullOrEmpty(task?.Id))
            {
                return ChangeImpact.Cosmetic;
            }
            ChangeImpact impact;
            lock (_gate)
            {
                _tasks.TryGetValue(task.Id, out StoreEntry<OutlookTask> prior);
                impact = ClassifyTaskChange(prior?.Value, task);
                // The last Outlook stamp carries over from the prior entry, so a local edit never
                // moves Watermark.
                var entry = new StoreEntry<OutlookTask>(task.Id, task, prior?.OutlookLastModified ?? DateTime.MinValue);
                // Every edit takes a new revision, so a confirm for an earlier edit of the same
                // task no longer matches.
                entry.LocalRevision = ++_revisionCounter;
                // The edit stamp is what IsFromBeforeLocalEdit compares inbound reads against.
                entry.LocalEditAt = Now();
                // Replaces any earlier pending entry outright, so fields are never blended.
                _tasks[task.Id] = entry;
                Invalidate();
            }
            RaiseChanged(new StoreChangedEventArgs(new[] { task.Id }, null, impact, ChangeOrigin.Local));
            return impact;
        }

        /// <summary>Confirms a write of this exact revision by reading back
        /// its timestamp; stale revisions (a newer edit landed meanwhile) are
        /// ignored — the newer pending entry stands.</summary>
        public void ConfirmWritten(string entryId, long revision, DateTime outlookLastModified)
        {
            if (string.IsNullOrEmpty(entryId))
            {
                return;
            }
            lock (_gate)
            {
                // A task removed or rekeyed meanwhile has no entry under this id, so the confirm
                // has nothing to close.
                if (!_tasks.TryGetValue(entryId, out StoreEntry<OutlookTask> prior))
                {
                    return;
                }
                // A newer local edit holds a different revision. Its write is still owed, so this
                // confirm leaves it pending.
                if (prior.LocalRevision != revision)
                {
                    return;
                }
                // The revision is reset and the read-back stamp recorded; the value is left as
                // submitted, and no Changed is raised.
                prior.LocalRevision = 0;
                prior.OutlookLastModified = outlookLastModified;
            }
        }

        /// <summary>
        /// Local-edit ingest for an appointment — always applies and marks the
        /// entry pending with a fresh revision.
        /// </summary>
        public ChangeImpact ApplyLocal(OutlookAppointment appointment)
        {
            if (string.IsNullOrEmpty(appointment?.Id))
            {
                return ChangeImpact.Cosmetic;
            }
            ChangeImpact impact;
            lock (_gate)
            {
                // The prior entry is found by store key, matching how appointments are held.
                _appointments.TryGetValue(appointment.StoreKey, out StoreEntry<OutlookAppointment> prior);
                // The held value itself may be the object the caller just
                // edited in place: comparing it with itself would always find
                // no change, so it is treated as Invalidating.
                impact = ReferenceEquals(prior?.Value, appointment) ? ChangeImpact.Invalidating : ClassifyAppointmentChange(prior?.Value, appointment);
                // Only the revision is set here; no LocalEditAt is stamped, so appointments get no
                // recent-edit guard after confirmation.
                _appointments[appointment.StoreKey] =
                    new StoreEntry<OutlookAppointment>(appointment.StoreKey, appointment,
                        prior?.OutlookLastModified ?? DateTime.MinValue) { LocalRevision = ++_revisionCounter };
                Invalidate();
            }
            RaiseChanged(new StoreChangedEventArgs(null, new[] { appointment.Id }, impact,
                ChangeOrigin.Local));
            return impact;
        }

        /// <summary>
        /// Confirms an appointment write at the given store key.
        /// Revision-guarded like ConfirmWritten.
        /// </summary>
        public void ConfirmAppointmentWritten(string storeKey, long revision, DateTime outlookLastModified)
        {
            if (string.IsNullOrEmpty(storeKey))
            {
                return;
            }
            lock (_gate)
            {
                // Looked up by store key; after RekeyAppointment the caller must confirm under the
                // new key.
                if (!_appointments.TryGetValue(storeKey, out StoreEntry<OutlookAppointment> prior))
                {
                    return;
                }
                // Same revision rule as ConfirmWritten: a confirm for an older revision leaves the
                // newer pending edit in place.
                if (prior.LocalRevision != revision)
                {
                    return;
                }
                prior.LocalRevision = 0;
                prior.OutlookLastModified = outlookLastModified;
            }
        }

        /// <summary>The held member entry, or null — pending state and
        /// timestamps are readable alongside the value.</summary>
        public StoreEntry<OutlookAppointment> GetAppointmentEntry(string storeKey)
        {
            if (string.IsNullOrEmpty(storeKey))
            {
                return null;
            }
            lock (_gate)
            {
                // This returns the live entry, not a copy; confirms and rekeys change its fields
                // afterwards.
                return _appointments.TryGetValue(storeKey, out StoreEntry<OutlookAppointment> entry) ? entry : null;
            }
        }

        public OutlookAppointment GetAppointment(string storeKey)
            => GetAppointmentEntry(storeKey)?.Value;

        /// <summary>Moves an appointment member to a new store key and
        /// announces a Cosmetic change naming both keys.</summary>
        public bool RekeyAppointment(string oldStoreKey, string newStoreKey)
        {
            if (string.IsNullOrEmpty(oldStoreKey) || string.IsNullOrEmpty(newStoreKey))
            {
                return false;
            }
            // Keys equal under case-insensitive comparison are the same dictionary slot, so a
            // rekey would change nothing.
            if (string.Equals(oldStoreKey, newStoreKey, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            lock (_gate)
            {
                if (!_appointments.TryGetValue(oldStoreKey, out StoreEntry<OutlookAppointment> entry))
                {
                    return false;
                }
                // Removed before re-adding so the entry lives under exactly one key.
                _appointments.Remove(oldStoreKey);
                // EntryId is kept equal to the key, because hydrates reapply pending entries by
                // EntryId.
                entry.EntryId = newStoreKey;
                // An entry already held at the new key is overwritten.
                _appointments[newStoreKey] = entry;
                Invalidate();
            }
            RaiseChanged(new StoreChangedEventArgs(null, new[] { oldStoreKey, newStoreKey },
                ChangeImpact.Cosmetic, ChangeOrigin.Outlook));
            return true;
        }

        /// <summary>Pending local appointment writes, for the appointment
        /// drain to save.</summary>
        public IReadOnlyList<StoreEntry<OutlookAppointment>> PendingAppointmentWrites()
        {
            lock (_gate)
            {
                // Copied under the lock. The entries themselves are live and may be confirmed
                // while the drain works.
                return _appointments.Values.Where(e => e.HasPendingLocalChange).ToList();
            }
        }

        /// <summary>
        /// Records a block written to Outlook as held, and advances its account's
        /// epoch. No Changed is raised; AnnounceConfirmedWrites does that once
        /// for a batch.
        /// </summary>
        public void ConfirmBlockWritten(OutlookAppointment record)
        {
            // An account is required, because the write advances that account's epoch.
            if (record == null || string.IsNullOrEmpty(record.Id) || string.IsNullOrEmpty(record.AccountEntryId))
            {
                return;
            }
            lock (_gate)
            {
                // Stored without a pending mark, replacing any entry at the key, including a
                // pending one.
                _appointments[record.StoreKey] = new StoreEntry<OutlookAppointment>(record.StoreKey, record, DateTime.MinValue);
                // Advances the epoch so a hydrate that read before this write fails its guard,
                // rather than dropping the new block.
                AdvanceCalendarEpochLocked(record.AccountEntryId);
                Invalidate();
            }
        }

        /// <summary>Drops a block removed from Outlook and advances its account's epoch.</summary>
        public void ConfirmBlockRemoved(string accountEntryId, string entryId)
        {
            if (string.IsNullOrEmpty(entryId))
            {
                return;
            }
            lock (_gate)
            {
                // Removes only by direct key. Unlike Remove, entries carrying this id under
                // another store key are not searched.
                _appointments.Remove(entryId);
                // Advances even when nothing was held. A null account advances every account.
                AdvanceCalendarEpochLocked(accountEntryId);
                Invalidate();
            }
        }

        /// <summary>
        /// Holds a copy of a block shortened in Outlook, ending at the given time,
        /// and advances its account's epoch.
        /// </summary>
        public void ConfirmBlockTrimmed(string accountEntryId, string entryId, DateTime end)
        {
            if (string.IsNullOrEmpty(entryId))
            {
                return;
            }
            lock (_gate)
            {
                // A missing entry leaves nothing to trim, but the epoch still advances below.
                if (_appointments.TryGetValue(entryId, out StoreEntry<OutlookAppointment> entry) && entry.Value != null)
                {
                    // A clone is trimmed and swapped in, so a snapshot that already holds the old
                    // object keeps its original end time.
                    OutlookAppointment trimmed = entry.Value.Clone();
                    trimmed.EndTime = end;
                    trimmed.DisplayEndTime = end;
                    _appointments[entryId] = new StoreEntry<OutlookAppointment>(entryId, trimmed, DateTime.MinValue);
                }
                AdvanceCalendarEpochLocked(accountEntryId);
                Invalidate();
            }
        }

        /// <summary>Announces the block writes confirmed so far as one Cosmetic change.</summary>
        public void AnnounceConfirmedWrites()
        {
            // Nothing changes here; one Cosmetic event stands for a batch of ConfirmBlock calls
            // that raised none themselves.
            RaiseChanged(new StoreChangedEventArgs(null, Array.Empty<string>(),
                ChangeImpact.Cosmetic, ChangeOrigin.Outlook));
        }

        /// <summary>
        /// Replaces an account's appointments with a read, but only when the
        /// account's epoch still equals the one taken before the read. Otherwise
        /// the account is marked stale and false is returned.
        /// </summary>
        public bool HydrateAppointmentsIfUnchanged(string accountEntryId, IEnumerable<OutlookAppointment> appointments, long epochAtRead)
        {
            if (string.IsNullOrEmpty(accountEntryId))
            {
                return false;
            }
            lock (_gate)
            {
                // The monitor is re-entrant, so CalendarEpoch can take the gate again here. Check
                // and replace run under one hold, so no write can slip between them.
                if (CalendarEpoch(accountEntryId) != epochAtRead)
                {
                    // A raced read is not applied; the stale mark makes the next load read the
                    // account again.
                    _staleAppointmentAccounts.Add(accountEntryId);
                    return false;
                }
                HydrateAppointmentsLocked(accountEntryId, appointments);
            }
            // Raised only on success; a refused hydrate changes nothing but the stale mark.
            RaiseChanged(new StoreChangedEventArgs(null, Array.Empty<string>(),
                ChangeImpact.Cosmetic, ChangeOrigin.Outlook));
            return true;
        }

        /// <summary>Replaces an account's appointments with a read, unconditionally.</summary>
        public void HydrateAppointments(string accountEntryId, IEnumerable<OutlookAppointment> appointments)
        {
            if (string.IsNullOrEmpty(accountEntryId))
            {
                return;
            }
            lock (_gate)
            {
                // Advances the epoch too, so any guarded read of this account already in flight
                // will fail.
                HydrateAppointmentsLocked(accountEntryId, appointments);
            }
            RaiseChanged(new StoreChangedEventArgs(null, Array.Empty<string>(),
                ChangeImpact.Cosmetic, ChangeOrigin.Outlook));
        }

        /// <summary>
        /// Caller holds the gate. The account's pending entries survive, and read records never
        /// overwrite them.
        /// </summary>
        private void HydrateAppointmentsLocked(string accountEntryId, IEnumerable<OutlookAppointment> appointments)
        {
            // The account's held entries go, except those with a pending write.
            foreach (string key in _appointments
                .Where(e => string.Equals(e.Value.Value?.AccountEntryId, accountEntryId, StringComparison.OrdinalIgnoreCase)
                    && !e.Value.HasPendingLocalChange)
                .Select(e => e.Key).ToList())
            {
                _appointments.Remove(key);
            }
            // The fresh read stands in for those days, so they can be claimed again.
            ReleaseFetchedDays(accountEntryId);
            foreach (OutlookAppointment a in appointments ?? Enumerable.Empty<OutlookAppointment>())
            {
                if (string.IsNullOrEmpty(a?.Id) || IsAppointmentLeaving(a)) { continue; }
                // Pending entries were kept above, so a read record at the same key is skipped.
                if (_appointments.TryGetValue(a.StoreKey, out StoreEntry<OutlookAppointment> held)
                    && held.HasPendingLocalChange)
                {
                    continue;
                }
                _appointments[a.StoreKey] = new StoreEntry<OutlookAppointment>(a.StoreKey, a, DateTime.MinValue);
            }
            // Advanced after the replace, so readers that sampled before this hydrate fail their
            // guard.
            AdvanceCalendarEpochLocked(accountEntryId);
            Invalidate();
        }

        /// <summary>
        /// Releases an account's fetched-outside-coverage days; all of them when
        /// no account is named. Called under the gate.
        /// </summary>
        private void ReleaseFetchedDays(string accountEntryId)
        {
            if (string.IsNullOrEmpty(accountEntryId))
            {
                // With no account named, every account's claims are released.
                _fetchedOutsideCoverage.Clear();
                return;
            }
            // Matches case-insensitively, like the account dictionaries.
            _fetchedOutsideCoverage.RemoveWhere(d => d.IsFor(accountEntryId));
        }

        /// <summary>
        /// Marks an account's cached appointments as possibly out of date, so the
        /// next load reads them from Outlook anew. Nothing held is dropped.
        /// </summary>
        public void MarkAppointmentsStale(string accountEntryId)
        {
            if (string.IsNullOrEmpty(accountEntryId)) { return; }
            lock (_gate)
            {
                // Held entries and coverage stay. Only NoteAppointmentCoverage clears this mark,
                // and ClearAppointments withdraws it.
                _staleAppointmentAccounts.Add(accountEntryId);
            }
        }

        /// <summary>
        /// Whether an account's entries were marked stale and not read again since.
        /// </summary>
        public bool IsAppointmentCacheStale(string accountEntryId)
        {
            if (string.IsNullOrEmpty(accountEntryId)) { return false; }
            lock (_gate)
            {
                return _staleAppointmentAccounts.Contains(accountEntryId);
            }
        }

        /// <summary>
        /// Records what was just read for an account: the span it was read over
        /// (widening the account's coverage), and that its entries are no longer
        /// stale.
        /// </summary>
        public void NoteAppointmentCoverage(string accountEntryId, DateTime from, DateTime to)
        {
            if (string.IsNullOrEmpty(accountEntryId)) { return; }
            lock (_gate)
            {
                // A completed read clears staleness before coverage is widened.
                _staleAppointmentAccounts.Remove(accountEntryId);
                if (!_coverageByAccount.TryGetValue(accountEntryId, out Coverage held))
                {
                    held = new Coverage();
                    _coverageByAccount[accountEntryId] = held;
                }
                // Coverage only ever grows: it holds the earliest start and latest end noted.
                // Example: spans 1–7 then 10–12 give 1–12, taking in the unread 8–9.
                if (from < held.From) { held.From = from; }
                if (to > held.To) { held.To = to; }
            }
        }

        /// <summary>
        /// True when a read over [from, to] for this account would add nothing:
        /// the span was read before and the account's coverage has not been
        /// withdrawn since.
        /// </summary>
        public bool AppointmentCoverageIncludes(string accountEntryId, DateTime from, DateTime to)
        {
            if (string.IsNullOrEmpty(accountEntryId)) { return false; }
            lock (_gate)
            {
                // The requested bounds are compared as dates, so a span ending mid-day is judged
                // by its calendar day.
                return _coverageByAccount.TryGetValue(accountEntryId, out Coverage held)
                    && held.From <= from.Date && held.To >= to.Date;
            }
        }

        /// <summary>
        /// Claims one day outside an account's read coverage for fetching.
        /// True when the day was newly claimed (this caller should fetch it);
        /// false when the day is covered or was already claimed.
        /// </summary>
        public bool ClaimUncoveredDay(string accountEntryId, DateTime date)
        {
            if (string.IsNullOrEmpty(accountEntryId)) { return false; }
            // Claims are per calendar day; any time within a day claims the same key.
            DateTime day = date.Date;
            lock (_gate)
            {
                // Days inside coverage are never claimed, since a coverage read already holds
                // them.
                if (_coverageByAccount.TryGetValue(accountEntryId, out Coverage held)
                    && day >= held.From && day <= held.To)
                {
                    return false;
                }
                // HashSet.Add returns false for a day already claimed, so only the first caller
                // gets true.
                return _fetchedOutsideCoverage.Add(new AccountDay(accountEntryId, day));
            }
        }

        /// <summary>Days fetched outside their account's coverage and still held,
        /// so a re-read of the same day is not claimed twice.</summary>
        private readonly HashSet<AccountDay> _fetchedOutsideCoverage = new HashSet<AccountDay>();

        private readonly Dictionary<string, Coverage> _coverageByAccount =
            new Dictionary<string, Coverage>(StringComparer.OrdinalIgnoreCase);

        private readonly HashSet<string> _staleAppointmentAccounts =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Entry ids removed here whose removal Outlook has not confirmed yet,
        /// with the time of removal. Reads of those ids are refused until the
        /// removal is confirmed or LeavingGrace runs out.
        /// </summary>
        private readonly Dictionary<string, DateTime> _leaving =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>How long a removed member's entry id stays marked as leaving.</summary>
        internal static readonly TimeSpan LeavingGrace = TimeSpan.FromMinutes(10);

        private sealed class Coverage
        {
            // Neutral by construction: the first noted span sets both ends.
            public DateTime From = DateTime.MaxValue;
            /// <summary>
            /// MaxValue and MinValue lose every first comparison, so the first noted span sets both
            /// ends.
            /// </summary>
            public DateTime To = DateTime.MinValue;
        }

        /// <summary>Collection key for one fetched out-of-coverage day.</summary>
        private struct AccountDay : IEquatable<AccountDay>
        {
            private readonly string _account;
            private readonly DateTime _day;

            public AccountDay(string account, DateTime day)
            {
                // A null account is stored as empty, so IsFor(null) and the constructor agree.
                _account = account ?? string.Empty;
                // Time of day is dropped, so two times on the same day are one key.
                _day = day.Date;
            }

            /// <summary>
            /// Case-insensitive like the account dictionaries; GetHashCode below must stay
            /// consistent with this comparison.
            /// </summary>
            public bool Equals(AccountDay other)
                => _day == other._day && string.Equals(_account, other._account, StringComparison.OrdinalIgnoreCase);

            public override bool Equals(object obj) => obj is AccountDay a && Equals(a);

            /// <summary>
            /// Multiplication binds tighter than XOR: this is (hash(account) * 397) ^ hash(day).
            /// </summary>
            public override int GetHashCode()
                => StringComparer.OrdinalIgnoreCase.GetHashCode(_account) * 397 ^ _day.GetHashCode();

            public bool IsFor(string account) => string.Equals(_account, account ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Drops the appointments held for an account (all of them when no
        /// account is named) and withdraws its coverage, stale mark and fetched
        /// days, so the next hydrate reads afresh. Advances the epoch either way.
        /// </summary>
        public void ClearAppointments(string accountEntryId = null)
        {
            bool removed;
            lock (_gate)
            {
                if (string.IsNullOrEmpty(accountEntryId))
                {
                    _coverageByAccount.Clear();
                    _staleAppointmentAccounts.Clear();
                }
                else
                {
                    _coverageByAccount.Remove(accountEntryId);
                    _staleAppointmentAccounts.Remove(accountEntryId);
                }

                // Either way the account's fetched-outside-coverage days are released.
                ReleaseFetchedDays(accountEntryId);

                // Pending entries are dropped too, unlike a hydrate. Entries with a null value
                // match no account, so only an unnamed clear removes them.
                List<string> keys = !string.IsNullOrEmpty(accountEntryId)
                    ? _appointments.Where(e => string.Equals(e.Value.Value?.AccountEntryId, accountEntryId, StringComparison.OrdinalIgnoreCase))
                        .Select(e => e.Key).ToList()
                    : new List<string>(_appointments.Keys);

                removed = keys.Count > 0;
                foreach (string k in keys)
                {
                    _appointments.Remove(k);
                }
                // The version moves only when something went, but the epoch below advances either
                // way, so a read racing the clear fails its guard.
                if (removed)
                {
                    Invalidate();
                }
                AdvanceCalendarEpochLocked(accountEntryId);
            }
            if (removed)
            {
                RaiseChanged(new StoreChangedEventArgs(null, Array.Empty<string>(),
                    ChangeImpact.Cosmetic, ChangeOrigin.Outlook));
            }
        }

        /// <summary>True when the store holds any appointment entries at all for
        /// the account — real events or blocks.</summary>
        public bool HasAppointmentsForAccount(string accountEntryId)
        {
            if (string.IsNullOrEmpty(accountEntryId)) { return false; }
            lock (_gate)
            {
                // Counts every held entry for the account, pending ones included.
                return _appointments.Values.Any(e => string.Equals(e.Value?.AccountEntryId, accountEntryId, StringComparison.OrdinalIgnoreCase));
            }
        }
        /// <summary>
        /// The appointments the store holds for one account (empty when it holds
        /// none). Moves nothing — no version, no Changed — so reading it cannot
        /// cascade.
        /// </summary>
        public IReadOnlyList<OutlookAppointment> AppointmentsForAccount(string accountEntryId)
        {
            if (string.IsNullOrEmpty(accountEntryId))
            {
                return Array.Empty<OutlookAppointment>();
            }
            lock (_gate)
            {
                // A fresh list is returned, so later changes to the store do not alter it; the
                // appointment objects are shared.
                return _appointments.Values.Select(e => e.Value)
                    .Where(a => a != null && string.Equals(a.AccountEntryId, accountEntryId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
        }

        /// <summary>
        /// Moves a task member to its new entry id and announces a Cosmetic
        /// change naming both ids.
        /// </summary>
        public bool Rekey(string oldEntryId, string newEntryId)
        {
            if (string.IsNullOrEmpty(oldEntryId) || string.IsNullOrEmpty(newEntryId))
            {
                return false;
            }
            if (string.Equals(oldEntryId, newEntryId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            lock (_gate)
            {
                if (!_tasks.TryGetValue(oldEntryId, out StoreEntry<OutlookTask> entry))
                {
                    return false;
                }
                // EntryId follows the new key so a later hydrate reapplies a pending entry under
                // the right id.
                _tasks.Remove(oldEntryId);
                entry.EntryId = newEntryId;
                // An entry already held under the new id is overwritten.
                _tasks[newEntryId] = entry;
                Invalidate();
            }
            RaiseChanged(new StoreChangedEventArgs(new[] { oldEntryId, newEntryId }, null,
                ChangeImpact.Cosmetic, ChangeOrigin.Outlook));
            return true;
        }

        public void Remove(string entryId, ChangeOrigin origin = ChangeOrigin.Outlook)
        {
            if (string.IsNullOrEmpty(entryId))
            {
                return;
            }
            bool removed;
            lock (_gate)
            {
                // Only local removals of ids that OutlookDrain does not report as provisional are
                // marked leaving; Outlook-origin removals need no mark.
                if (origin == ChangeOrigin.Local && !OutlookDrain.IsProvisional(entryId))
                {
                    // A local removal Outlook has not heard of yet: mark it
                    // leaving so a later read does not bring the entry back.
                    _leaving[entryId] = DateTime.UtcNow;
                }
                // The non-short-circuit | runs both removals, so an id held as a task and an
                // appointment key goes from both.
                removed = _tasks.Remove(entryId) | _appointments.Remove(entryId);
                // Appointments held under a different store key but carrying
                // this id go too.
                foreach (string key in _appointments
                    .Where(e => string.Equals(e.Value.Value?.Id, entryId, StringComparison.OrdinalIgnoreCase))
                    .Select(e => e.Key).ToList())
                {
                    // The key list was copied with ToList first, since removing while enumerating
                    // the dictionary would throw.
                    removed |= _appointments.Remove(key);
                }
                if (removed)
                {
                    Invalidate();
                }
            }
            if (removed)
            {
                // A removal is always Invalidating, and names only the id the caller passed.
                RaiseChanged(new StoreChangedEventArgs(new[] { entryId }, null,
                    ChangeImpact.Invalidating, origin));
            }
        }

        /// <summary>
        /// Removes a batch of entries, including appointments held under a
        /// different store key but carrying one of the ids, and announces one
        /// Invalidating change for all removed ids.
        /// </summary>
        public void RemoveMany(IEnumerable<string> entryIds, ChangeOrigin origin = ChangeOrigin.Outlook)
        {
            if (entryIds == null)
            {
                return;
            }
            var removedIds = new List<string>();
            lock (_gate)
            {
                foreach (string entryId in entryIds)
                {
                    if (string.IsNullOrEmpty(entryId))
                    {
                        continue;
                    }
                    // Same non-short-circuit | as Remove. No leaving mark is set here, whatever
                    // the origin.
                    bool removed = _tasks.Remove(entryId) | _appointments.Remove(entryId);
                    foreach (string key in _appointments
                        .Where(e => string.Equals(e.Value.Value?.Id, entryId, StringComparison.OrdinalIgnoreCase))
                        .Select(e => e.Key).ToList())
                    {
                        removed |= _appointments.Remove(key);
                    }
                    if (removed)
                    {
                        // Only ids that actually removed something are reported; duplicates in the
                        // input report once, since the second pass finds nothing.
                        removedIds.Add(entryId);
                    }
                }
                if (removedIds.Count > 0)
                {
                    Invalidate();
                }
            }
            if (removedIds.Count > 0)
            {
                RaiseChanged(new StoreChangedEventArgs(removedIds, null, ChangeImpact.Invalidating, origin));
            }
        }

        public OutlookTask GetTask(string entryId)
        {
            if (string.IsNullOrEmpty(entryId))
            {
                return null;
            }
            lock (_gate)
            {
                return _tasks.TryGetValue(entryId, out StoreEntry<OutlookTask> e) ? e.Value : null;
            }
        }

        private bool IsLeaving(string entryId)
        {
            // Caller holds the gate, because an expired mark is removed here.
            if (!_leaving.TryGetValue(entryId, out DateTime since))
            {
                return false;
            }
            // Expiry is checked lazily: a mark older than LeavingGrace is dropped on the next
            // lookup, and reads are accepted again.
            if (DateTime.UtcNow - since > LeavingGrace)
            {
                _leaving.Remove(entryId);
                return false;
            }
            return true;
        }

        private bool IsAppointmentLeaving(OutlookAppointment appointment)
        {
            if (IsLeaving(appointment.StoreKey))
            {
                return true;
            }
            // The removal may have been recorded under the entry id rather
            // than the store key; when the two are equal the first test
            // already answered.
            return !string.Equals(appointment.StoreKey, appointment.Id, StringComparison.OrdinalIgnoreCase)
                && IsLeaving(appointment.Id);
        }

        /// <summary>
        /// Closes a removal the store was told about: Outlook's entry is gone,
        /// so the id no longer needs to be marked as leaving.
        /// </summary>
        public void ConfirmRemoved(string entryId)
        {
            if (string.IsNullOrEmpty(entryId))
            {
                return;
            }
            lock (_gate)
            {
                // Only the leaving mark goes; the held entries were already removed by Remove.
                _leaving.Remove(entryId);
            }
        }

        public StoreEntry<OutlookTask> GetTaskEntry(string entryId)
        {
            if (string.IsNullOrEmpty(entryId))
            {
                return null;
            }
            lock (_gate)
            {
                return _tasks.TryGetValue(entryId, out StoreEntry<OutlookTask> e) ? e : null;
            }
        }

        /// <summary>Consistent read of both members, cached until the next change.</summary>
        public PlanningSnapshot Snapshot()
        {
            lock (_gate)
            {
                if (_snapshot != null)
                {
                    // Reused until Invalidate clears it, so repeated calls between changes return
                    // the same object.
                    return _snapshot;
                }
                // Lists are copied under the lock, so the snapshot's version and contents always
                // match; the items themselves are shared.
                _snapshot = new PlanningSnapshot(
                    _version,
                    _tasks.Values.Select(e => e.Value).ToList(),
                    _appointments.Values.Select(e => e.Value).ToList());
                return _snapshot;
            }
        }

        /// <summary>Newest Outlook-stamped edit among held tasks, for one account
        /// or for all.</summary>
        public DateTime Watermark(string accountEntryId = null)
        {
            lock (_gate)
            {
                IEnumerable<StoreEntry<OutlookTask>> entries = !string.IsNullOrEmpty(accountEntryId)
                    ? _tasks.Values.Where(e => string.Equals(e.Value?.AccountEntryId, accountEntryId, StringComparison.OrdinalIgnoreCase))
                    : _tasks.Values;
                // MinValue when no task matches, including an empty store.
                DateTime newest = DateTime.MinValue;
                foreach (StoreEntry<OutlookTask> e in entries)
                {
                    // Uses the stored Outlook stamp, which local edits never move, so a pending
                    // edit does not advance the watermark.
                    if (e.OutlookLastModified > newest)
                    {
                        newest = e.OutlookLastModified;
                    }
                }
                return newest;
            }
        }

        public IReadOnlyList<OutlookTask> TasksForAccount(string accountEntryId)
        {
            lock (_gate)
            {
                // A null or empty account returns every task rather than none.
                return string.IsNullOrEmpty(accountEntryId)
                    ? _tasks.Values.Select(e => e.Value).ToList()
                    : _tasks.Values.Where(e => string.Equals(e.Value?.AccountEntryId, accountEntryId,
                          StringComparison.OrdinalIgnoreCase)).Select(e => e.Value).ToList();
            }
        }

        public IReadOnlyList<StoreEntry<OutlookTask>> PendingWrites()
        {
            lock (_gate)
            {
                return _tasks.Values.Where(e => e.HasPendingLocalChange).ToList();
            }
        }

        private void Invalidate()
        {
            // Every change bumps the version and drops the cached snapshot together; the next
            // Snapshot rebuilds.
            _version++;
            _snapshot = null;
        }

        private void RaiseChanged(StoreChangedEventArgs args)
        {
            // The handler is copied by the null-conditional call, so a listener unsubscribing
            // concurrently cannot cause a null call.
            Changed?.Invoke(this, args);
        }

        /// <summary>
        /// Diffs one task member, null meaning absent. A new member is
        /// Invalidating; so is a change of status, estimate, due date, start
        /// date, priority, intensity, reminder or task set. Changes between two
        /// completed states are Cosmetic — completion is no plan input.
        /// </summary>
        internal static ChangeImpact ClassifyTaskChange(OutlookTask before, OutlookTask after)
        {
            // A vanished member is Cosmetic here; removals announce Invalidating on their own.
            if (after == null)
            {
                return ChangeImpact.Cosmetic;
            }
            if (before == null)
            {
                return ChangeImpact.Invalidating;
            }
            // Compared before the completed-state shortcut, so completing or reopening a task is
            // always Invalidating.
            if (before.Status != after.Status)
            {
                return ChangeImpact.Invalidating;
            }
            bool wasDone = before.Status == (int)Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete;
            bool nowDone = after.Status == (int)Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete;
            // Both completed with the same status: the fields below no longer feed a plan.
            if (wasDone && nowDone)
            {
                return ChangeImpact.Cosmetic;
            }
            if (before.EstimatedMinutes != after.EstimatedMinutes)
            {
                return ChangeImpact.Invalidating;
            }
            if (before.DueDate != after.DueDate)
            {
                return ChangeImpact.Invalidating;
            }
            if (before.StartDate != after.StartDate)
            {
                return ChangeImpact.Invalidating;
            }
            if (before.Priority != after.Priority)
            {
                return ChangeImpact.Invalidating;
            }
            if (before.Intensity != after.Intensity)
            {
                return ChangeImpact.Invalidating;
            }
            if (before.ReminderTime != after.ReminderTime)
            {
                return ChangeImpact.Invalidating;
            }
            if (before.TaskSetId != after.TaskSetId)
            {
                return ChangeImpact.Invalidating;
            }
            return ChangeImpact.Cosmetic;
        }

        /// <summary>
        /// Diffs one appointment member, null meaning absent. Generated blocks
        /// are always Cosmetic. A new member is Invalidating; so is a change of
        /// start, end, all-day, priority, busy status, tentative,
        /// working-elsewhere or out-of-office.
        /// </summary>
        internal static ChangeImpact ClassifyAppointmentChange(OutlookAppointment before,
            OutlookAppointment after)
        {
            if (after == null)
            {
                return ChangeImpact.Cosmetic;
            }
            // Tested before the null check, so even a new generated block is Cosmetic.
            if (after.Generated)
            {
                return ChangeImpact.Cosmetic;
            }
            // A new real appointment is Invalidating.
            if (before == null)
            {
                return ChangeImpact.Invalidating;
            }
            if (before.StartTime != after.StartTime)
            {
                return ChangeImpact.Invalidating;
            }
            if (before.EndTime != after.EndTime)
            {
                return ChangeImpact.Invalidating;
            }
            if (before.AllDayEvent != after.AllDayEvent)
            {
                return ChangeImpact.Invalidating;
            }
            if (before.Priority != after.Priority)
            {
                return ChangeImpact.Invalidating;
            }
            if (before.BusyStatus != after.BusyStatus)
            {
                return ChangeImpact.Invalidating;
            }
            if (before.IsTentative != after.IsTentative)
            {
                return ChangeImpact.Invalidating;
            }
            if (before.WorkingElsewhere != after.WorkingElsewhere)
            {
                return ChangeImpact.Invalidating;
            }
            if (before.IsOutOfOffice != after.IsOutOfOffice)
            {
                return ChangeImpact.Invalidating;
            }
            return ChangeImpact.Cosmetic;
        }
    }
}
