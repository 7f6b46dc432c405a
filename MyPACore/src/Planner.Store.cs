/*
 * Keeps a planning store filled from Outlook and serves each planning run its own copies of the
 * stored tasks and appointments. RefreshFromOutlook re-reads the tasks when the store cannot reach
 * a fortnight back, then reads each configured calendar that is uncovered or stale, then refreshes
 * the work log. IsReadyToPlan and CanPlanFromWhatIsHeld apply the same tests, so a plan runs only
 * on a store those reads have filled. The stale flag and the completed-from date are read and
 * written under _storeGate, and task hydration is serialised by _hydrateGate. Address book,
 * sent-mail, mail search and folder-watch calls go through the same Outlook gateway, and each
 * watch is stopped before it is restarted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MyPA.Contacts;
using MyPA.Planning;
using OutlookInterop = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    /// <summary>
    /// The reads over the planning store, the Outlook reads that fill it, and the address book,
    /// sent-mail and folder-watch reads that go through the same gateway.
    /// </summary>
    public partial class Planner
    {
        /// <summary>
        /// Raised through the callback handed to the task folder watch started in
        /// StartWatchingTaskFolders.
        /// </summary>
        public event EventHandler<TaskFolderChangeEventArgs> TaskFolderChanged;
        public event EventHandler<CalendarChangeEventArgs> CalendarFolderChanged;
        /// <summary>
        /// Carries the account entry id the contact folder watch reported; the changed item itself
        /// is dropped.
        /// </summary>
        public event EventHandler<string> ContactFolderChanged;

        /// <summary>
        /// Zero while no watch runs, because the stop methods set the field to null.
        /// </summary>
        public int WatchedTaskFolderCount => _taskFolderWatch?.Count ?? 0;

        public int WatchedCalendarFolderCount => _calendarFolderWatch?.Count ?? 0;

        /// <summary>
        /// Serves one account's plannable tasks from the store as per-run copies, and adds those with a
        /// duration to the list to plan.
        /// </summary>
        private void LoadTasksForPlanning(string accountEntryId, DateTime now, IList<OutlookTask> list,
            ref DateTime maxDate, int taskSetId)
        {
            if (list == null)
                return;

            DateTime today = now.Date;
            // The account's timesheet hours, used below to find when the due day's work starts.
            float[,] workingHours = TimesheetWorkingHours.ArrayFor(_settings, accountEntryId);
            // Tasks are offered for planning only if IsPlannable accepts them against this limit,
            // two months from today: for today 15 January it is 15 March.
            DateTime plannableUntil = today.AddMonths(2).Date;
            Stopwatch serveWatch = Stopwatch.StartNew();
            int served = 0;

            foreach (OutlookTask stored in _store.TasksForAccount(accountEntryId))
            {
                if (!IsPlannable(stored, plannableUntil))
                    continue;

                // Counted once the task passes IsPlannable, so tasks skipped later for a far due
                // date or no estimate still appear in the served count. _plannableTaskCount is a
                // field, so it keeps adding across accounts and calls.
                served++;
                _plannableTaskCount++;
                // The defaults and clamps below are made on the clone, and TaskSetId ties it to
                // the set this run is building.
                OutlookTask task = stored.Clone();
                task.TaskSetId = taskSetId;

                // A task due in 2100 or later stays counted as served but gets no further handling
                // and is not added to the list.
                if (task.DueDate.Year >= 2100)
                    continue;

                // A reminder already past, or one at or before the start of the due day's work, asks for nothing.
                if (task.ReminderTime.HasValue && task.ReminderTime.Value < now)
                    task.ReminderTime = null;
                // For example, with the due day's work starting at 09:00, a reminder at 08:30 on
                // the due day is cleared and one at 10:00 is kept.
                if (task.ReminderTime.HasValue
                    && task.ReminderTime.Value.Date == task.DueDate.Date
                    && task.ReminderTime.Value.TimeOfDay <= WorkdayStart(workingHours, task.DueDate))
                    task.ReminderTime = null;

                // The start before clamping is kept so the review filter can see how far in the
                // past the task really began.
                DateTime originalStart = task.StartDate;
                // A start in the past moves to today, so a task that started three days ago is
                // planned from today.
                if (task.StartDate < today)
                    task.StartDate = today;
                if (string.IsNullOrWhiteSpace(task.Title))
                    task.Title = "(Untitled)";
                if (!task.Intensity.HasValue)
                    task.Intensity = 1;

                // The review list gets tasks whether or not they have an estimate, so tasks that
                // are never planned can still be reviewed.
                if (PlanReviewFilter.NeedsReview(task, originalStart, today))
                    CurrentReviewList.Add(task);

                // Only tasks with a positive estimate are planned: pressure is worked out from
                // today, and the minutes to fill come from the current timescale. maxDate is
                // passed by ref, so across accounts the caller ends up with the latest due date of
                // any planned task.
                if (task.EstimatedMinutes > 0)
                {
                    task.CalculatePressure(today);
                    task.MinutesNotScheduled = task.CalculateTotalTimeToFill(_timescale);
                    if (task.DueDate > maxDate)
                        maxDate = task.DueDate;
                    list.Add(task);
                    _hasTasksWithDuration = true;
                }
            }

            serveWatch.Stop();
            Logger.LogInfo("Served " + served + " task(s) for " + accountEntryId + " from the store " +
                "in " + serveWatch.ElapsedMilliseconds + "ms.");
        }

        /// <summary>
        /// Serves one account's appointments from the store as per-run copies, from today to the horizon.
        /// </summary>
        private void LoadAppointmentsForPlanning(ReplanRun run, DateTime now, DateTime horizonEnd,
            IList<OutlookAppointment> appts, int taskSetId, string accountEntryId)
        {
            if (appts == null)
                return;

            Stopwatch serveWatch = Stopwatch.StartNew();
            // The same test IsReadyToPlan applies: the store must cover today to the horizon for
            // this account and the account must not be marked stale.
            bool cached = _store.AppointmentCoverageIncludes(accountEntryId, now.Date, horizonEnd.Date)
                && !_store.IsAppointmentCacheStale(accountEntryId);
            if (run != null)
                run.AppointmentsWereCached = cached;

            // With no usable calendar nothing is added, and the plan goes ahead as if the account
            // had no appointments.
            if (!cached)
            {
                Logger.LogError("Replan reached an unloaded calendar for " + accountEntryId +
                    ". The run should have been refused by IsReadyToPlan; planning without it.");
                return;
            }

            int served = 0;
            // The store's calendar epoch for the account is recorded on the run before any
            // appointment is served.
            run?.NoteCalendarEpoch(accountEntryId, _store.CalendarEpoch(accountEntryId));
            foreach (OutlookAppointment stored in _store.AppointmentsForAccount(accountEntryId))
            {
                // Skips appointments that ended by midnight today, so one ending at 00:00 today is
                // left out.
                if (stored == null || stored.EndTime <= now.Date)
                    continue;
                // The limit is the midnight after the horizon day: for a horizon of 15 April, an
                // appointment starting at 16 April 00:00 is still kept, and one starting a minute
                // later is not.
                if (stored.StartTime > horizonEnd.Date.AddDays(1))
                    continue;

                OutlookAppointment appointment = stored.Clone();
                appointment.TaskSetId = taskSetId;
                // Clears state an earlier run may have set, so every run starts from the same
                // point.
                ResetPerRunState(appointment, now);
                appts.Add(appointment);
                served++;
            }

            serveWatch.Stop();
            Logger.LogInfo("Served " + served + " appointment(s) for " + accountEntryId + " from the store " +
                "in " + serveWatch.ElapsedMilliseconds + "ms.");
        }

        /// <summary>
        /// PrepTaskGenerated is cleared for the new run. AgendaHiddenDate is set to the reference
        /// date only when the appointment started that day and has already ended: at 14:00, a 10:00
        /// to 11:00 meeting today is hidden, while one that began yesterday and ended this morning
        /// is not.
        /// </summary>
        private static void ResetPerRunState(OutlookAppointment appointment, DateTime reference)
        {
            appointment.PrepTaskGenerated = false;
            // An appointment that has already ended today is hidden from today's agenda.
            appointment.AgendaHiddenDate = appointment.EndTime <= reference && appointment.StartTime.Date == reference.Date
                ? reference.Date
                : (DateTime?)null;
        }

        /// <summary>
        /// With no account, null is passed to ClearAppointments. With one account, only that
        /// account is marked stale, which makes IsReadyToPlan refuse to plan and RefreshFromOutlook
        /// read that calendar again.
        /// </summary>
        public void InvalidateCachedAppointments(string accountEntryId = null)
        {
            if (string.IsNullOrEmpty(accountEntryId))
            {
                _store.ClearAppointments(null);
                return;
            }
            _store.MarkAppointmentsStale(accountEntryId);
        }

        /// <summary>
        /// Three months from today's midnight. AddMonths clamps to the end of the month, so 31
        /// January gives 30 April.
        /// </summary>
        internal static DateTime AppointmentHorizonEnd(DateTime now)
        {
            return now.Date.AddMonths(3);
        }

        /// <summary>
        /// Without a gateway there is no cost to report: both outputs are zero and the result is
        /// false.
        /// </summary>
        public bool TakeAppointmentReadCost(out int items, out TimeSpan reading)
        {
            OutlookPlanningGateway gateway = Outlook;
            if (gateway != null)
                return gateway.TakeReadCost(out items, out reading);

            items = 0;
            reading = TimeSpan.Zero;
            return false;
        }

        /// <summary>
        /// Like IsReadyToPlan but without the stale test on calendars, so a calendar marked stale
        /// still counts as held here. Accounts with no entry id are ignored.
        /// </summary>
        public bool CanPlanFromWhatIsHeld()
        {
            if (!_store.IsHydrated)
                return false;

            DateTime now = DateTime.Now;
            // The task store must be loaded, not stale, and hold completed tasks back to two weeks
            // ago.
            if (!CanStoreAnswer(now.Date.AddDays(-14)))
                return false;

            DateTime horizonEnd = AppointmentHorizonEnd(now);
            foreach (PlannerAccountInfo account in GetConfiguredAccounts())
            {
                if (!string.IsNullOrEmpty(account?.EntryId)
                    && !_store.AppointmentCoverageIncludes(account.EntryId, now.Date, horizonEnd))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Checks the same conditions in the same order as RefreshFromOutlook fills them, and
        /// reports the first one that fails.
        /// </summary>
        public bool IsReadyToPlan(out string reason)
        {
            reason = null;
            if (!_store.IsHydrated)
            {
                reason = "the task store has not been loaded yet";
                return false;
            }

            DateTime now = DateTime.Now;
            if (!CanStoreAnswer(now.Date.AddDays(-14)))
            {
                reason = "the task store does not reach back far enough";
                return false;
            }

            DateTime horizonEnd = AppointmentHorizonEnd(now);
            foreach (PlannerAccountInfo account in GetConfiguredAccounts())
            {
                // An account with no entry id has no calendar to check.
                if (string.IsNullOrEmpty(account?.EntryId))
                    continue;
                if (!_store.AppointmentCoverageIncludes(account.EntryId, now.Date, horizonEnd)
                    || _store.IsAppointmentCacheStale(account.EntryId))
                {
                    reason = "the calendar for " + account.EntryId + " is not loaded or has gone stale";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Fills the store from Outlook: the tasks if the store cannot answer a fortnight back, then every
        /// configured calendar that is not covered or has gone stale, then the work log.
        /// </summary>
        public void RefreshFromOutlook(IProgress<StoreLoadProgress> progress = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Offline there is no Outlook to read, so the store is left as it is.
            if (IsOffline)
                return;

            DateTime now = DateTime.Now;
            Stopwatch refreshWatch = Stopwatch.StartNew();
            // Completed tasks are asked for a fortnight either side of today; HydrateStore widens
            // a narrower window to that anyway.
            DateTime completedStart = now.Date.AddDays(-14);
            DateTime completedEnd = now.Date.AddDays(14);

            // Tasks are read only when the store cannot already answer; Counting progress is
            // reported first.
            if (!CanStoreAnswer(completedStart))
            {
                progress?.Report(new StoreLoadProgress(StoreLoadPhase.Counting, 0, 0, 0, 0, null));
                HydrateStore(completedStart, completedEnd, progress, cancellationToken);
            }

            // Stops before the calendars when the task read was cancelled, and skips the work log
            // too.
            if (cancellationToken.IsCancellationRequested)
            {
                Logger.LogInfo("The startup load was cancelled before the calendars were read.");
                return;
            }

            DateTime horizonEnd = AppointmentHorizonEnd(now);
            IReadOnlyList<PlannerAccountInfo> accounts = GetConfiguredAccounts();
            int calendarIndex = 0;
            foreach (PlannerAccountInfo account in accounts)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;
                if (string.IsNullOrEmpty(account?.EntryId))
                    continue;

                // Counts only accounts with an entry id, but reports them against the total of all
                // configured accounts.
                calendarIndex++;
                progress?.Report(new StoreLoadProgress(StoreLoadPhase.ReadingCalendars, 0, 0, calendarIndex,
                    accounts.Count, account.DisplayName));
                // The category cache is primed for every account, whether or not its calendar is
                // read again.
                PrimeCategoryCache(account.EntryId);

                // Re-reads only calendars that fail the same coverage and staleness test
                // IsReadyToPlan applies.
                if (!_store.AppointmentCoverageIncludes(account.EntryId, now.Date, horizonEnd)
                    || _store.IsAppointmentCacheStale(account.EntryId))
                    LoadAppointmentsIntoStore(account.EntryId, account.TaskSetId, now, horizonEnd);
            }

            // After a cancel in the calendar loop the plan is not refreshed, but the work log
            // steps below still run.
            if (!cancellationToken.IsCancellationRequested)
                RefreshPlanAroundCalendars(now, horizonEnd);

            CheckWorkLogAvailable();
            RefreshWorkLog(now.Date);
            // Today is passed as the only date to trim the work log cache against.
            TrimWorkLogCache(new[] { now.Date });

            refreshWatch.Stop();
            Logger.LogInfo("Refreshed the store from Outlook in " + refreshWatch.ElapsedMilliseconds + "ms.");
        }

        /// <summary>
        /// Logs how many future blocks a read holds and whether any of them are surplus copies.
        /// </summary>
        private static void ReportBlockCensus(string accountEntryId, IEnumerable<OutlookAppointment> loaded,
            DateTime now, string what)
        {
            // Every failure is caught and logged as verbose, so taking the census never stops a
            // read.
            try
            {
                BlockCensus census = BlockCensus.Take(loaded, now);
                if (census.IsClean)
                {
                    Logger.LogInfo("Block census (" + what + ", " + accountEntryId + "): " + census.Counted +
                        " future block(s), no copies.");
                    return;
                }

                // Shows at most 20 repeated names: with 23 it lists 20 and ends "; and 3 more".
                // "copy" and "copies" follow the surplus count.
                Logger.LogError("Block census (" + what + ", " + accountEntryId + "): " + census.SurplusCopies +
                    " surplus cop" + (census.SurplusCopies == 1 ? "y" : "ies") + " among " + census.Counted +
                    " future block(s): " + string.Join("; ", census.RepeatedNames.Take(20)) +
                    (census.RepeatedNames.Count > 20 ? "; and " + (census.RepeatedNames.Count - 20) + " more" : string.Empty) +
                    ".");
            }
            catch (Exception exception)
            {
                Logger.LogVerbose("Could not take the block census: " + exception.Message);
            }
        }

        /// <summary>
        /// Fills one configured calendar's part of the planning store.
        /// </summary>
        private void LoadAppointmentsIntoStore(string accountEntryId, int taskSetId, DateTime now, DateTime horizonEnd)
        {
            // Read under the shared calendar gate, so this method is safe to call from anywhere.
            using (Outlook.UseCalendars())
            {
                LoadAppointmentsIntoStoreCore(accountEntryId, taskSetId, now, horizonEnd);
            }
        }

        /// <summary>
        /// Expects the caller to hold the calendar gate, as LoadAppointmentsIntoStore does.
        /// </summary>
        private void LoadAppointmentsIntoStoreCore(string accountEntryId, int taskSetId, DateTime now,
            DateTime horizonEnd)
        {
            Stopwatch readWatch = Stopwatch.StartNew();

            OutlookInterop.MAPIFolder calendar = Outlook.CalendarFor(accountEntryId);
            if (calendar == null)
            {
                // Coverage is still recorded, so the readiness checks pass without this calendar
                // and it is not read again until its coverage lapses or it is marked stale.
                Logger.LogError("Could not open the calendar for " + accountEntryId +
                    "; planning will go ahead without its appointments.");
                _store.NoteAppointmentCoverage(accountEntryId, now.Date, horizonEnd.Date);
                return;
            }

            List<OutlookAppointment> loaded = new List<OutlookAppointment>();

            // The blocks the store already holds are handed to the read by store key; the epoch taken
            // here lets the store refuse the read if the calendar was written to meanwhile.
            long epochBeforeTheRead = _store.CalendarEpoch(accountEntryId);
            // Keys are compared ignoring case; blocks with no key are left out, and a later block
            // with the same key replaces an earlier one.
            Dictionary<string, OutlookAppointment> known = new Dictionary<string, OutlookAppointment>(StringComparer.OrdinalIgnoreCase);
            foreach (OutlookAppointment claimed in _store.AppointmentsForAccount(accountEntryId))
            {
                if (claimed?.StoreKey != null)
                    known[claimed.StoreKey] = claimed;
            }

            // The read keeps no references to Outlook items and uses now as the agenda reference.
            Outlook.ReadAppointments(calendar, now, horizonEnd, loaded, taskSetId,
                accountEntryId, keepOutlookItemRefs: false, agendaReferenceTime: now,
                carryForward: known);

            // The census uses the blocks as read, before they reach the store.
            ReportBlockCensus(accountEntryId, loaded, now, "calendar read");

            // Clones go to the store, so the list read here is used only for logging. If the epoch
            // has moved since the read began, nothing is stored and no coverage is recorded for
            // this read.
            if (!_store.HydrateAppointmentsIfUnchanged(accountEntryId, loaded.Select(a => a.Clone()).ToList(), epochBeforeTheRead))
            {
                Logger.LogInfo("Discarded the read of " + accountEntryId + ": the plan was being " +
                    "written to it at the same time. It will be read again.");
                return;
            }
            // Coverage is recorded only after the store accepted the read.
            _store.NoteAppointmentCoverage(accountEntryId, now.Date, horizonEnd.Date);

            readWatch.Stop();
            Logger.LogInfo("Read " + loaded.Count + " appointment(s) from Outlook for " + accountEntryId +
                " " + "in " + readWatch.ElapsedMilliseconds + "ms.");
        }

        /// <summary>
        /// Whether the store is loaded, not stale, and holds completed tasks back to the given date.
        /// </summary>
        private bool CanStoreAnswer(DateTime completedStart)
        {
            lock (_storeGate)
            {
                // The lock gives a consistent view of the stale flag and the completed-from date,
                // which HydrateStoreCore and InvalidatePlanningStore write under the same lock. If
                // the store holds completed tasks from 1 March, a request from 5 March is answered
                // and one from 25 February is not.
                return _store.IsHydrated && !_storeStale && completedStart.Date >= _storeCompletedFrom;
            }
        }

        /// <summary>
        /// Loads the tasks into the store, reaching at least a fortnight either side of today for completed tasks.
        /// </summary>
        public void HydrateStore(DateTime completedStart, DateTime completedEnd,
            IProgress<StoreLoadProgress> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The window is widened, never narrowed: a request from 10 days back becomes 14 days
            // back, and one from 30 days back stays at 30.
            DateTime earliestStart = DateTime.Today.AddDays(-14);
            if (completedStart > earliestStart)
                completedStart = earliestStart;
            DateTime latestEnd = DateTime.Today.AddDays(14);
            if (completedEnd < latestEnd)
                completedEnd = latestEnd;

            // Hydration runs one caller at a time. The check inside the lock lets a caller that
            // waited return at once if the read before it already covers the request.
            lock (_hydrateGate)
            {
                if (CanStoreAnswer(completedStart))
                    return;
                HydrateStoreCore(completedStart, completedEnd, progress, cancellationToken);
            }
        }

        private void HydrateStoreCore(DateTime completedStart, DateTime completedEnd,
            IProgress<StoreLoadProgress> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            Stopwatch hydrateWatch = Stopwatch.StartNew();
            TaskBoardLoadResult read = ReadTaskBoardFromOutlook(string.Empty, completedStart, completedEnd, progress, cancellationToken);
            // A cancelled read is thrown away, and the store's contents, completed-from date and
            // stale flag stay as they were.
            if (cancellationToken.IsCancellationRequested)
            {
                Logger.LogInfo("Discarding a task read from Outlook: it was cancelled part way through.");
                return;
            }

            lock (_storeGate)
            {
                // If the store was seeded while Outlook was being read, the read is dropped so it
                // does not replace the seeded tasks.
                if (_storeIsSynthetic)
                {
                    Logger.LogInfo("Discarding a task read from Outlook: the store was seeded while it was running.");
                    return;
                }
            }

            // Active and completed tasks go into the store together.
            _store.HydrateTasks(read.ActiveTasks.Concat(read.CompletedTasks));

            lock (_storeGate)
            {
                _storeCompletedFrom = completedStart.Date;
                // A read that wants a retry leaves the store stale, so CanStoreAnswer says no and
                // the next refresh reads the tasks again.
                _storeStale = read.WantsRetry;
            }

            hydrateWatch.Stop();
            Logger.LogInfo(string.Format("Planning store hydrated: {0} task(s), completed from ", _store.TaskCount) +
                string.Format("{0:d}, in {1}ms.", completedStart, hydrateWatch.ElapsedMilliseconds));

            // The linked-appointment index is refreshed only online; a failure is logged and the
            // hydration still stands.
            if (!IsOffline)
            {
                try
                {
                    RefreshLinkedAppointmentIndex();
                }
                catch (Exception exception)
                {
                    Logger.LogError("Could not read which appointments have linked emails.", exception);
                }
            }
        }

        public void InvalidatePlanningStore()
        {
            lock (_storeGate)
            {
                // From here CanStoreAnswer answers false, so IsReadyToPlan refuses and the next
                // RefreshFromOutlook reads the tasks again.
                _storeStale = true;
            }
        }

        public void LoadAddressBook(IProgress<StoreLoadProgress> progress = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            List<PlannerAccountInfo> accounts = GetConfiguredAccounts().Where(a => !string.IsNullOrEmpty(a?.EntryId)).ToList();
            Stopwatch readWatch = Stopwatch.StartNew();

            // Own addresses and account domains are set before any address book is read. The first
            // address that normalises to a key is paired with the own name and observed once.
            OwnIdentity identity = Outlook.ReadOwnIdentity(accounts.Select(a => a.EntryId));
            this.Contacts.SetOwnAddresses(identity.Addresses);
            this.Contacts.SetAccountDomains(identity.DomainByAccount);
            string ownKey = identity.Addresses.Select(ContactKey.Normalize).FirstOrDefault(k => k != null);
            if (ownKey != null && !string.IsNullOrWhiteSpace(identity.Name))
                this.Contacts.Observe(new[] { new ContactObservation(ownKey, identity.Name, null, null, null) });

            int accountIndex = 0;
            int contactCount = 0;
            foreach (PlannerAccountInfo account in accounts)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                accountIndex++;
                progress?.Report(new StoreLoadProgress(StoreLoadPhase.ReadingContacts, 0, 0, accountIndex,
                    accounts.Count, account.DisplayName));
                // Each account's entries replace that account's earlier address book as a whole.
                IReadOnlyList<AddressBookEntry> entries = Outlook.ReadAddressBook(account.EntryId);
                this.Contacts.ReplaceAddressBook(account.EntryId, entries);
                contactCount += entries.Count;
            }

            readWatch.Stop();
            Logger.LogInfo("Read " + contactCount + " contact(s) from " + accounts.Count + " account(s) in " +
                readWatch.ElapsedMilliseconds + "ms.");
        }

        public IReadOnlyList<ContactRecord> CatchUpSentMail(IDictionary<string, SentMailMark> marks,
            IProgress<StoreLoadProgress> progress = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            List<PlannerAccountInfo> accounts = GetConfiguredAccounts().Where(a => !string.IsNullOrEmpty(a?.EntryId)).ToList();
            List<ContactRecord> records = new List<ContactRecord>();
            DateTime now = DateTime.Now;
            int accountIndex = 0;

            foreach (PlannerAccountInfo account in accounts)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                accountIndex++;
                // A missing or null mark is created and stored back in marks, so the caller's
                // dictionary carries each account's catch-up state to the next call.
                if (!marks.TryGetValue(account.EntryId, out SentMailMark mark) || mark == null)
                {
                    mark = new SentMailMark();
                    marks[account.EntryId] = mark;
                }

                // Progress at zero is reported before the read starts, so the account name shows
                // while its set is still being sized. EntryId is set afterwards, before the reader
                // is used.
                SentMailAccountRead read = new SentMailAccountRead
                {
                    Owner = this,
                    Progress = progress,
                    Accounts = accounts,
                    Account = account,
                    Total = 0,
                    LastRead = 0,
                    Index = accountIndex
                };
                read.ReportProgress(0);
                read.EntryId = account.EntryId;

                // The catch-up reads through the account object's Read and reports through its
                // ReportProgress.
                IReadOnlyList<SentMessage> sent = SentMailCatchUp.Run(mark, now, read.Read, read.ReportProgress, cancellationToken);
                records.AddRange(ContactRecord.FromSentMessages(sent, read.EntryId));
                Logger.LogInfo("Read " + sent.Count + " sent message(s) for people in " + account.DisplayName +
                    (mark.BackfillDone ? "." : "; the first read is " + mark.BackfillCount + " of the way to 5000."));
            }

            return records;
        }

        /// <summary>One account's pass of the sent-mail catch-up: its reader and its progress.</summary>
        private sealed partial class SentMailAccountRead
        {
            /// <summary>
            /// Total starts at zero and is set by the callback passed to ReadSentMessages once the
            /// read knows how large the set is.
            /// </summary>
            internal Planner Owner;
            internal IProgress<StoreLoadProgress> Progress;
            internal List<PlannerAccountInfo> Accounts;
            internal PlannerAccountInfo Account;
            internal int Total;
            internal int LastRead;
            internal int Index;
            internal string EntryId;

            // Reads the account's sent mail through the gateway; the size of the set it reads
            // becomes the total the progress is shown against.
            internal IReadOnlyList<SentMessage> Read(DateTime? after, DateTime? before, DateTime notBefore,
                bool newestFirst, int limit, Action<int> onProgress, CancellationToken cancellationToken, out bool exhausted)
            {
                return Owner.Outlook.ReadSentMessages(EntryId, after, before, notBefore, newestFirst, limit,
                    onProgress, cancellationToken, out exhausted, total => Total = total);
            }

            // Reports how many of the account's sent messages have been read so far.
            internal void ReportProgress(int read)
            {
                // The count is reported against Total, which stays zero until the first read sets
                // it.
                LastRead = read;
                Progress?.Report(new StoreLoadProgress(StoreLoadPhase.CatchingUpSentMail, read, Total, Index,
                    Accounts?.Count ?? 0, Account?.DisplayName));
            }
        }

        /// <summary>
        /// This and the contact methods below pass straight to the gateway and return its result
        /// unchanged.
        /// </summary>
        public string CreateOutlookContact(string accountEntryId, string displayName, IEnumerable<string> addresses,
            string companyName, string categories, string mobilePhone = null)
        {
            return Outlook.CreateContact(accountEntryId, displayName, addresses, companyName, categories, mobilePhone);
        }

        public bool DisplayNewContactInOutlook(string accountEntryId, string displayName, IEnumerable<string> addresses,
            string companyName, string categories, string mobilePhone)
        {
            return Outlook.DisplayNewContactInOutlook(accountEntryId, displayName, addresses, companyName, categories, mobilePhone);
        }

        public bool DeleteOutlookContact(string entryId)
        {
            return Outlook.DeleteContact(entryId);
        }

        public bool SetOutlookContactCategories(string entryId, string categories)
        {
            return Outlook.SetContactCategories(entryId, categories);
        }

        public int AddOutlookContactAddresses(string entryId, IEnumerable<string> addresses)
        {
            return Outlook.AddContactAddresses(entryId, addresses);
        }

        public bool DisplayOutlookContact(string entryId)
        {
            return Outlook.DisplayContact(entryId);
        }

        public MailSearchResult SearchMailFor(string accountEntryId, IEnumerable<string> addresses, string displayName,
            int max, CancellationToken cancellationToken = default(CancellationToken), MailSearchOptions options = null)
        {
            // Offline, the search is answered by SearchOfflineMailFor and no folders are looked
            // up.
            if (IsOffline)
                return SearchOfflineMailFor(accountEntryId, addresses, displayName, max, cancellationToken);

            List<MailSearchFolder> extraFolders = new List<MailSearchFolder>();
            // The archive and task folders are added to the search when found. Failing to find
            // them is only logged, and the search goes on without them.
            try
            {
                string archiveId = MailFolders?.ArchiveFolderEntryId(accountEntryId, false);
                if (!string.IsNullOrEmpty(archiveId))
                    extraFolders.Add(new MailSearchFolder(archiveId, "archive"));
                string taskFolderId = MailFolders?.TaskFolderEntryId(accountEntryId, false);
                if (!string.IsNullOrEmpty(taskFolderId))
                    extraFolders.Add(new MailSearchFolder(taskFolderId, "tasks"));
            }
            catch (Exception exception)
            {
                Logger.LogVerbose("Could not find the archive or task folder to search: " + exception.Message);
            }

            // SearchMail fills the notes list, which is returned with how far the account's mail
            // has been downloaded.
            List<string> notes = new List<string>();
            return new MailSearchResult(
                Outlook.SearchMail(accountEntryId, addresses, displayName, max, cancellationToken, options, extraFolders, notes),
                notes,
                Outlook.IsPartiallyDownloaded(accountEntryId),
                Outlook.DownloadedSince(accountEntryId));
        }

        public IReadOnlyList<ContactObservation> ReadInboundNames(IProgress<StoreLoadProgress> progress = null, int months = 3,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            List<PlannerAccountInfo> accounts = GetConfiguredAccounts().Where(a => !string.IsNullOrEmpty(a?.EntryId)).ToList();
            List<ContactObservation> names = new List<ContactObservation>();
            // At least one month is read: months 0 or below reads one month back, and the default
            // of 3 reads from three months before today.
            DateTime since = DateTime.Today.AddMonths(-Math.Max(1, months));
            Stopwatch readWatch = Stopwatch.StartNew();
            int accountIndex = 0;

            foreach (PlannerAccountInfo account in accounts)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                accountIndex++;
                progress?.Report(new StoreLoadProgress(StoreLoadPhase.ScanningNames, 0, 0, accountIndex,
                    accounts.Count, account.DisplayName));

                List<string> extraFolderIds = new List<string>();
                try
                {
                    // As in SearchMailFor, the archive and task folders are added when found, and
                    // a failure to find them only skips them.
                    string archiveId = MailFolders?.ArchiveFolderEntryId(account.EntryId, false);
                    if (!string.IsNullOrEmpty(archiveId))
                        extraFolderIds.Add(archiveId);
                    string taskFolderId = MailFolders?.TaskFolderEntryId(account.EntryId, false);
                    if (!string.IsNullOrEmpty(taskFolderId))
                        extraFolderIds.Add(taskFolderId);
                }
                catch (Exception exception)
                {
                    Logger.LogVerbose("Could not find the archive or task folder to scan for names: " + exception.Message);
                }

                names.AddRange(Outlook.ReadInboundNames(account.EntryId, extraFolderIds, since, cancellationToken));
            }

            readWatch.Stop();
            Logger.LogInfo(string.Format("Read {0} name(s) from mail received since {1:d} ", names.Count, since) +
                string.Format("across {0} account(s) in {1}ms.", accounts.Count, readWatch.ElapsedMilliseconds));
            return names;
        }

        public bool SearchMailInOutlook(string accountEntryId, string query)
        {
            return Outlook.SearchInOutlook(accountEntryId, query);
        }

        public bool DisplayItemInOutlook(string entryId)
        {
            // Without an entry id or a running Outlook application there is nothing to open.
            if (string.IsNullOrEmpty(entryId) || _outlookApp == null)
                return false;

            object item = null;
            try
            {
                item = _outlookApp.Session.GetItemFromID(entryId, Type.Missing);
                if (item == null)
                    return false;
                ((dynamic)item).Display(false);
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogError("Could not open an item in Outlook.", exception);
                return false;
            }
            finally
            {
                // Runs on every path, so the COM reference to the item is released whether Display
                // worked or threw.
                if (item != null && System.Runtime.InteropServices.Marshal.IsComObject(item))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
            }
        }

        public void StartWatchingSentItems(Action<string, SentMessage> onSent)
        {
            // Any earlier watch is disposed first, so only one sent-items watch is held at a time.
            StopWatchingSentItems();
            _sentItemsWatch = Outlook.WatchSentItems(ConfiguredAccountEntryIds(), onSent);
        }

        public void StopWatchingSentItems()
        {
            _sentItemsWatch?.Dispose();
            _sentItemsWatch = null;
        }

        public void RefreshAddressBook(string accountEntryId)
        {
            if (string.IsNullOrEmpty(accountEntryId))
                return;
            this.Contacts.ReplaceAddressBook(accountEntryId, Outlook.ReadAddressBook(accountEntryId));
        }

        public void StartWatchingContactFolders()
        {
            StopWatchingContactFolders();
            // The callback drops the changed item and raises ContactFolderChanged with the account
            // alone.
            _contactFolderWatch = Outlook.WatchContactFolders(ConfiguredAccountEntryIds(),
                (account, item) => ContactFolderChanged?.Invoke(this, account));
        }

        public void StopWatchingContactFolders()
        {
            _contactFolderWatch?.Dispose();
            _contactFolderWatch = null;
        }

        public void StartWatchingTaskFolders()
        {
            StopWatchingTaskFolders();
            // As with the other watches, the earlier task folder watch is stopped before a new one
            // replaces it.
            _taskFolderWatch = Outlook.WatchTaskFolders(ConfiguredAccountEntryIds(), RaiseTaskFolderChanged);
        }

        public void StartWatchingCalendarFolders()
        {
            StopWatchingCalendarFolders();
            _calendarFolderWatch = Outlook.WatchCalendarFolders(ConfiguredAccountEntryIds(), RaiseCalendarFolderChanged);
        }

        public void StopWatchingTaskFolders()
        {
            _taskFolderWatch?.Dispose();
            _taskFolderWatch = null;
        }

        public void StopWatchingCalendarFolders()
        {
            _calendarFolderWatch?.Dispose();
            _calendarFolderWatch = null;
        }

        private IEnumerable<string> ConfiguredAccountEntryIds()
        {
            // Accounts with no entry id are left out; the sequence is built lazily from
            // GetConfiguredAccounts.
            return GetConfiguredAccounts()
                .Where(a => !string.IsNullOrEmpty(a?.EntryId))
                .Select(a => a.EntryId);
        }

        private static bool IsGeneratedBlock(object item)
        {
            // A null or non-appointment item is not a generated block, and any exception while
            // reading its categories also counts as not generated.
            if (item == null)
                return false;
            try
            {
                OutlookInterop.AppointmentItem appointment = item as OutlookInterop.AppointmentItem;
                return appointment != null && OutlookProperties.IsGeneratedCategory(appointment.Categories);
            }
            catch
            {
                return false;
            }
        }
    }
}
