/*
 * Builds read-only views of the plan and the planning store for the day agenda, the timesheet and
 * appointment search, and runs the replanning pass that rewrites generated calendar blocks. The
 * views take one store snapshot and the current plan, then turn drawn plan blocks into generated
 * appointments through ProjectBlock so that they sort alongside real appointments. A replan goes
 * through the licence gate in RunReplan, claims the _isSyncing flag under a lock and resets the
 * per-run counters. It then loads tasks and appointments per account, takes each account's future
 * generated blocks into a ReplanRun, runs the scheduling passes, queues one commit per account on
 * the Drain and publishes the plan. The finally blocks release the calendars and clear _isSyncing
 * whether or not the run succeeds, and the rest of the file handles working-hour checks, opening
 * an appointment window, busy mirroring and the external task sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using MyPA.Tasks;

namespace MyPA
{
    public partial class Planner
    {
        /// <summary>
        /// Turns an appointment's per-task minutes into plan shares and drops pairs whose task is
        /// null. A task with an Id becomes a share that refers to it by id. A task without one is
        /// carried inline as the object itself, because an id-based share could not be resolved
        /// later. For example, {A(Id "x"): 30, B(no Id): 15} gives one TaskId "x" share of 30
        /// minutes and one inline share of 15.
        /// </summary>
        private static IReadOnlyList<MyPA.Planning.PlanTaskShare> ToTaskShares(OutlookAppointment appt) =>
            AppointmentTaskMinutes.For(appt)
                .Where(pair => pair.Key != null)
                .Select(pair => !string.IsNullOrEmpty(pair.Key.Id)
                    ? new MyPA.Planning.PlanTaskShare { TaskId = pair.Key.Id, Minutes = pair.Value }
                    : new MyPA.Planning.PlanTaskShare { Inline = pair.Key, Minutes = pair.Value })
                .ToList();
        /// <summary>
        /// Returns the ids of the tasks currently out of time as a case-insensitive set. A null
        /// list gives an empty set, and null tasks or tasks without an id are skipped.
        /// </summary>
        public HashSet<string> GetOutOfTimeTaskIds()
        {
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (OutlookTask task in _outOfTimeTasks ?? new List<OutlookTask>())
                if (!string.IsNullOrEmpty(task?.Id))
                    ids.Add(task.Id);
            return ids;
        }
        /// <summary>
        /// Collects the ids of tasks that have a share in a drawn block of the current plan. Inline
        /// shares are left out because they have no id to report, and no plan gives an empty set.
        /// </summary>
        public HashSet<string> GetPlannedTaskIds()
        {
            HashSet<string> ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            MyPA.Planning.Plan plan = CurrentPlan;
            if (plan == null) return ids;
            foreach (MyPA.Planning.PlanBlock block in plan.Blocks)
            {
                // A block that is not drawn is not counted, so a task planned only in hidden
                // blocks does not appear here.
                if (block?.Tasks == null || !MyPA.Planning.Plan.IsDrawn(block)) continue;
                foreach (MyPA.Planning.PlanTaskShare share in block.Tasks)
                    if (share != null && !share.IsInline && !string.IsNullOrEmpty(share.TaskId))
                        ids.Add(share.TaskId);
            }
            return ids;
        }
        /// <summary>
        /// Lists the plan's blocks for one task, with the minutes that task gets in each block,
        /// then joins overlapping or touching spans through MergeTaskBlocks. The result is one
        /// entry per continuous stretch.
        /// </summary>
        public IReadOnlyList<TaskBlockReference> GetTaskBlocks(string taskId)
        {
            MyPA.Planning.Plan plan = CurrentPlan;
            List<TaskBlockReference> refs = new List<TaskBlockReference>();
            foreach (MyPA.Planning.PlanBlock block in plan.BlocksForTask(taskId))
                refs.Add(new TaskBlockReference { Start = block.Start, End = block.End, Minutes = MyPA.Planning.Plan.MinutesFor(block, taskId) });
            return MergeTaskBlocks(refs);
        }
        /// <summary>
        /// Merges references into continuous spans. The references are sorted by start, and then
        /// each one either extends the last merged span or starts a new span. Example: 9:00–10:00
        /// (30), 9:45–11:00 (20) and 11:00–12:00 (15) become one span 9:00–12:00 of 65 minutes. A
        /// null or empty input gives an empty list.
        /// </summary>
        internal static List<TaskBlockReference> MergeTaskBlocks(List<TaskBlockReference> raw)
        {
            List<TaskBlockReference> result = new List<TaskBlockReference>();
            if (raw == null || raw.Count == 0) return result;
            // The sort reorders the caller's own list, and merged entries are the caller's objects
            // changed in place. Ascending starts let each reference be checked against the last
            // merged span alone.
            raw.Sort((a, b) => a.Start.CompareTo(b.Start));
            foreach (TaskBlockReference r in raw)
            {
                TaskBlockReference last = result.Count > 0 ? result[result.Count - 1] : null;
                // The check uses "<=" so that a block starting exactly when the previous one ends
                // is joined rather than listed separately.
                if (last != null && r.Start <= last.End)
                {
                    // The later end is kept, so a block nested inside the span cannot shorten it.
                    last.End = r.End > last.End ? r.End : last.End;
                    // Minutes are summed as given, not recomputed from the merged span's length.
                    last.Minutes += r.Minutes;
                }
                else result.Add(r);
            }
            return result;
        }
        /// <summary>
        /// Builds the agenda for one day. It takes the non-generated store appointments that cover
        /// the day plus the plan's drawn blocks for that day, projected into appointments, and
        /// sorts all of them by AgendaStart. Generated appointments held in the store are left out,
        /// so the day's generated entries come only from the plan. The counts and timings are
        /// logged.
        /// </summary>
        public IReadOnlyList<OutlookAppointment> GetAgendaAppointments(DateTime date)
        {
            DateTime day = date.Date;
            DateTime now = DateTime.Now;
            List<OutlookAppointment> list = new List<OutlookAppointment>();
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            // Runs before the snapshot is taken, so the snapshot includes whatever this call
            // loaded for the day. Its time is measured separately for the log line.
            EnsureAppointmentsCover(day);
            long ensureMs = sw.ElapsedMilliseconds;
            MyPA.Planning.PlanningSnapshot snap = _store.Snapshot();
            int added = 0;
            foreach (OutlookAppointment a in snap.Appointments)
                if (a != null && !a.Generated && CoversDate(a, day)) { list.Add(a); added++; }
            MyPA.Planning.Plan plan = CurrentPlan;
            // One id lookup is built for the whole day, so projecting many blocks does not rescan
            // the store each time.
            IReadOnlyDictionary<string, OutlookTask> byId = TaskLookup();
            int drawn = 0;
            foreach (MyPA.Planning.PlanBlock b in plan.BlocksOn(day))
                if (MyPA.Planning.Plan.IsDrawn(b)) { list.Add(ProjectBlock(b, byId, now)); drawn++; }
            sw.Stop();
            Logger.LogInfo($"Day Plan {day:d}: {added} appointment(s) from a store holding " +
                $"{snap.Appointments.Count}, {drawn} block(s) from a plan holding {plan.Blocks.Count}" +
                $", in {sw.ElapsedMilliseconds}ms of which {ensureMs}ms was making sure it was covered.");
            // Sorting by AgendaStart interleaves the two sources into one timeline. Before this,
            // store appointments come first and plan blocks after them.
            list.Sort((a, b) => a.AgendaStart.CompareTo(b.AgendaStart));
            return list;
        }

        /// <summary>
        /// Finds appointments whose title contains the trimmed text, ignoring case, and returns one
        /// hit for each day an appointment spans. Generated appointments and appointments without
        /// an Id are skipped. Blank or null text returns an empty array without reading the store.
        /// </summary>
        public IReadOnlyList<AppointmentSearchHit> FindAppointments(string text)
        {
            string needle = (text ?? string.Empty).Trim();
            if (needle.Length == 0) return Array.Empty<AppointmentSearchHit>();
            List<AppointmentSearchHit> hits = new List<AppointmentSearchHit>();
            foreach (OutlookAppointment a in _store.Snapshot().Appointments)
            {
                if (a == null || a.Generated) continue;
                if (string.IsNullOrEmpty(a.Id)
                    || (a.Title ?? string.Empty).IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // An end at exactly midnight on a later day does not count that day. Example: Mon
                // 09:00 to Wed 00:00 yields hits on Mon and Tue, and Mon 22:00 to Tue 00:00 yields
                // Mon only. An end at midnight on the start day keeps that day.
                DateTime last = a.AgendaEnd.TimeOfDay == TimeSpan.Zero && a.AgendaEnd.Date > a.AgendaStart.Date
                    ? a.AgendaEnd.Date.AddDays(-1) : a.AgendaEnd.Date;
                for (DateTime d = a.AgendaStart.Date; d <= last; d = d.AddDays(1))
                    hits.Add(new AppointmentSearchHit(d, a.Id, a.AgendaStart, a.Title));
            }
            // Day first, then the time it starts.
            hits.Sort(delegate (AppointmentSearchHit a, AppointmentSearchHit b)
            {
                int byDate = a.Date.CompareTo(b.Date);
                if (byDate != 0) return byDate;
                int byStart = a.Start.CompareTo(b.Start);
                // A final ordinal tie-break on the appointment id keeps the order stable when two
                // hits share a day and a start time.
                return byStart != 0 ? byStart : string.Compare(a.AppointmentId, b.AppointmentId, StringComparison.Ordinal);
            });
            return hits;
        }

        /// <summary>
        /// Finds the nearest day after (forward) or before (backward) the given date on which a
        /// matching appointment falls. The check on the given day itself only happens when
        /// includeFrom is set, and it applies in both directions. Example: with matches on days 3,
        /// 7 and 10 and from = 7, forward gives 10, backward gives 3, and includeFrom gives 7.
        /// Returns null when blank text is given or nothing qualifies.
        /// </summary>
        public DateTime? FindDayWithAppointment(string text, DateTime from, bool forward, bool includeFrom = false)
        {
            string needle = (text ?? string.Empty).Trim();
            if (needle.Length == 0) return null;
            // Every agenda day a matching appointment covers, sorted, drives the match.
            SortedSet<DateTime> days = new SortedSet<DateTime>();
            foreach (OutlookAppointment a in _store.Snapshot().Appointments)
            {
                // Unlike FindAppointments, an appointment without an Id still counts here, because
                // only its days are needed.
                if (a == null || a.Generated) continue;
                if ((a.Title ?? string.Empty).IndexOf(needle, StringComparison.OrdinalIgnoreCase) < 0) continue;
                DateTime last = a.AgendaEnd.TimeOfDay == TimeSpan.Zero && a.AgendaEnd.Date > a.AgendaStart.Date
                    ? a.AgendaEnd.Date.AddDays(-1) : a.AgendaEnd.Date;
                // The SortedSet removes duplicate days and keeps them in ascending order, which
                // both searches below rely on.
                for (DateTime d = a.AgendaStart.Date; d <= last; d = d.AddDays(1)) days.Add(d);
            }
            DateTime anchor = from.Date;
            if (includeFrom && days.Contains(anchor)) return anchor;
            if (forward)
            {
                foreach (DateTime d in days)
                    if (d > anchor) return d;
                return null;
            }
            // Walks upward and remembers the last day below the anchor. The loop can stop at the
            // first day at or past the anchor because the set is ascending.
            DateTime? prev = null;
            foreach (DateTime d in days)
            {
                if (d >= anchor) break;
                prev = d;
            }
            return prev;
        }

        /// <summary>
        /// Reports whether an appointment touches a day, comparing whole dates inclusively. For
        /// all-day events, and for items ending exactly at midnight, the last day is pulled back by
        /// one, but only when it is after the first day. A same-day item still covers its start
        /// day. Example: an all-day event from one midnight to the next covers only the first day.
        /// </summary>
        private static bool CoversDate(OutlookAppointment appt, DateTime target)
        {
            DateTime firstDay = appt.AgendaStart.Date;
            DateTime lastDay = appt.AgendaEnd.Date;
            if (appt.AllDayEvent || appt.AgendaEnd.TimeOfDay == TimeSpan.Zero)
            {
                if (lastDay > firstDay)
                    lastDay = lastDay.AddDays(-1);
            }
            return firstDay <= target && lastDay >= target;
        }
        /// <summary>
        /// Turns a plan block into a generated appointment for display. Inline shares are used as
        /// they are, and id shares are looked up in tasksById; ids that do not resolve are dropped.
        /// A task that appears twice keeps the minutes of its first share. Out-of-office blocks get
        /// priority 1, and empty task lists and minute maps are stored as null.
        /// </summary>
        internal static OutlookAppointment ProjectBlock(MyPA.Planning.PlanBlock block, IReadOnlyDictionary<string, OutlookTask> tasksById, DateTime now)
        {
            List<OutlookTask> tasks = new List<OutlookTask>();
            Dictionary<OutlookTask, int> minutes = new Dictionary<OutlookTask, int>();
            foreach (MyPA.Planning.PlanTaskShare share in block.Tasks)
            {
                OutlookTask t = share.IsInline ? share.Inline : (tasksById.TryGetValue(share.TaskId, out OutlookTask found) ? found : null);
                // The task order list doubles as the duplicate check, so later shares for the same
                // task neither reorder it nor overwrite its minutes.
                if (t == null || tasks.Contains(t)) continue;
                tasks.Add(t);
                minutes[t] = share.Minutes;
            }
            // Slots are copied into a new list, so changes to the appointment's list do not alter
            // the block's own list.
            return new OutlookAppointment
            {
                Id = block.EntryId,
                BlockId = block.BlockId,
                BlockContentHash = block.ContentHash,
                AccountEntryId = block.AccountEntryId,
                TaskSetId = block.TaskSetId,
                Generated = true,
                Title = block.Title,
                Category = block.Categories,
                StartTime = block.Start,
                EndTime = block.End,
                DisplayStartTime = block.Start,
                DisplayEndTime = block.End,
                Priority = block.IsOutOfOffice ? 1 : 0,
                AgendaSlots = block.Slots != null ? new List<TaskSlot>(block.Slots) : null,
                AgendaTaskOrder = tasks.Count > 0 ? tasks : null,
                AgendaMinutesByTask = minutes.Count > 0 ? minutes : null,
                AgendaHiddenDate = block.HiddenDate
            };
        }
        /// <summary>
        /// Indexes the snapshot's tasks by id, ignoring case. When two tasks share an id, the later
        /// one in the snapshot replaces the earlier. Tasks that are null or have no id are skipped.
        /// </summary>
        private IReadOnlyDictionary<string, OutlookTask> TaskLookup()
        {
            Dictionary<string, OutlookTask> byId = new Dictionary<string, OutlookTask>(StringComparer.OrdinalIgnoreCase);
            foreach (OutlookTask t in _store.Snapshot().Tasks)
                if (!string.IsNullOrEmpty(t?.Id)) byId[t.Id] = t;
            return byId;
        }
        /// <summary>
        /// Lists every stored appointment covering the day, including generated ones, sorted by
        /// AgendaStart. Unlike the agenda, it adds no plan blocks, so the timesheet shows only what
        /// the store holds.
        /// </summary>
        public IReadOnlyList<OutlookAppointment> GetTimesheetAppointments(DateTime date)
        {
            DateTime day = date.Date;
            EnsureAppointmentsCover(day);
            List<OutlookAppointment> list = new List<OutlookAppointment>();
            foreach (OutlookAppointment a in _store.Snapshot().Appointments)
                if (a != null && CoversDate(a, day)) list.Add(a);
            list.Sort((a, b) => a.AgendaStart.CompareTo(b.AgendaStart));
            return list;
        }

        /// <summary>
        /// Projects the current plan's blocks for the day into appointments keyed by calendar entry
        /// id, ignoring case. Blocks without an entry id are skipped, and a later block with the
        /// same entry id replaces the earlier one. The replan takes this copy before anything is
        /// loaded and passes it to the trim step.
        /// </summary>
        private Dictionary<string, OutlookAppointment> CaptureAgendaAppointments(DateTime date)
        {
            Dictionary<string, OutlookAppointment> clones = new Dictionary<string, OutlookAppointment>(StringComparer.OrdinalIgnoreCase);
            DateTime day = date.Date;
            IReadOnlyDictionary<string, OutlookTask> byId = TaskLookup();
            foreach (MyPA.Planning.PlanBlock block in CurrentPlan.BlocksOn(day))
            {
                if (string.IsNullOrEmpty(block.EntryId)) continue;
                clones[block.EntryId] = ProjectBlock(block, byId, date);
            }
            return clones;
        }

        /// <summary>
        /// Reports whether a moment falls inside the primary working hours or, failing that, the
        /// secondary ones. The secondary window applies when either the personal or the secondary
        /// account is in use, and the primary window only when the primary account is in use.
        /// </summary>
        public bool IsWithinTaskDay(DateTime timestamp)
        {
            float[,] primaryHours = _settings.PrimaryWorkHoursArray;
            bool inPrimaryWindow = IsWithinWorkingHours(primaryHours, _settings.UsePrimaryAccount, timestamp);
            if (!inPrimaryWindow)
            {
                float[,] secondaryHours = _settings.SecondaryWorkHoursArray;
                bool secondaryEnabled = _settings.UsePersonalAccount || _settings.UseSecondaryAccount;
                return IsWithinWorkingHours(secondaryHours, secondaryEnabled, timestamp);
            }
            return true;
        }

        /// <summary>
        /// Looks up the row for the weekday, where Sunday is row 0 as DayOfWeek numbers it. Column
        /// 0 holds the start and column 1 the end, both in fractional hours. The window is
        /// half-open, and a day whose end is not after its start counts as off. Example: with 9 and
        /// 17.5, 17:29 is inside and 17:30 is not.
        /// </summary>
        internal static bool IsWithinWorkingHours(float[,] hours, bool enabled, DateTime timestamp)
        {
            if (!enabled || hours == null)
                return false;

            int dayIndex = (int)timestamp.DayOfWeek;
            float start = hours[dayIndex, 0];
            float end = hours[dayIndex, 1];

            if (end <= start)
                return false;

            double timeOfDayHours = timestamp.TimeOfDay.TotalHours;
            return timeOfDayHours >= start && timeOfDayHours < end;
        }

        /// <summary>
        /// Opens the calendar item with the given entry id in its own window, without blocking the
        /// caller, and brings that window to the front. A blank id does nothing. Failures are
        /// logged rather than thrown.
        /// </summary>
        public void ShowAppointmentInspector(string appointmentEntryId)
        {
            if (string.IsNullOrEmpty(appointmentEntryId))
            {
                return;
            }

            Microsoft.Office.Interop.Outlook.AppointmentItem appt = null;
            Microsoft.Office.Interop.Outlook.Inspector inspector = null;
            try
            {
                appt = _outlookApp.Session.GetItemFromID(appointmentEntryId, Type.Missing) as Microsoft.Office.Interop.Outlook.AppointmentItem;
                inspector = appt?.GetInspector;
                inspector.Display(false);
                MyPA.Planning.InspectorActivation.BringToFront(inspector);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to open appointment inspector for {appointmentEntryId}.", ex);
            }
            finally
            {
                // Both COM references are released in the finally block, so a failure part way
                // through still releases whatever was already obtained.
                if (inspector != null && Marshal.IsComObject(inspector))
                {
                    Marshal.ReleaseComObject(inspector);
                }
                if (appt != null)
                {
                    Marshal.ReleaseComObject(appt);
                }
            }
        }

        public bool ShouldTriggerMiniReplanForTaskCompletion(OutlookTask outlookTask)
        {
            _ = outlookTask;
            return false;
        }

        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed between the null check
        /// and the call cannot make the call fail. An exception from a subscriber is logged with
        /// the reason and not passed back to the caller.
        /// </summary>
        private void OnMiniReplanSuggested(string reason)
        {
            var handler = MiniReplanSuggested;
            if (handler == null) return;
            try { handler(this, new MiniReplanSuggestedEventArgs(reason)); }
            catch (Exception ex) { Logger.LogError($"A {nameof(MiniReplanSuggested)} subscriber threw ({reason}).", ex); }
        }

        /// <summary>
        /// Blank or whitespace-only messages are dropped. The list is cleared at the start of every
        /// replan, so it holds only the current run's warnings.
        /// </summary>
        private void AddSyncWarning(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            _syncWarnings.Add(message);
        }

        /// <summary>
        /// Entry point for a replan. Online, the run needs replan rights from the licence manager;
        /// offline, the check is skipped. Null options become defaults. The gateway's replan scope
        /// is disposed by the using block even when the core run throws.
        /// </summary>
        public void RunReplan(ReplanOptions options)
        {
            if (!IsOffline && !MyPA.Licensing.LicenseManager.CanUseReplan)
            {
                Logger.LogWarning($"Replan refused ({options?.Reason ?? "unstated"}): no active trial or licence.", null);
                return;
            }
            using (MyPA.Planning.OutlookPlanningGateway.EnterReplan())
            {
                RunReplanCore(options ?? new ReplanOptions());
            }
        }
        /// <summary>
        /// Performs one replan: it checks the accounts and the store, claims the run, loads data,
        /// schedules, queues commits and publishes the plan. On every path that gets past the
        /// claim, the calendars are released and _isSyncing is cleared in finally.
        /// </summary>
        private void RunReplanCore(ReplanOptions options)
        {
            string replanReason = options?.Reason;
            Logger.LogInfo(string.IsNullOrWhiteSpace(replanReason) ? "Starting replanning run" : $"Starting replanning run ({replanReason})");

            bool normalReplanRequested = true;
            // The run goes ahead only when the primary or the personal account is configured with
            // an entry id. A setup with only the secondary account returns here.
            if (!_settings.UsePrimaryAccount || string.IsNullOrEmpty(_settings.PrimaryAccountEntryId))
            {
                if (!_settings.UsePersonalAccount || string.IsNullOrEmpty(_settings.PersonalAccountEntryId))
                {
                    Logger.LogInfo("Skipping replanning run because no accounts are configured.");
                    return;
                }
            }

            // The store must already carry tasks and appointments before a plan is made.
            // Nothing has been read, cleared or committed yet at this point.
            if (!IsReadyToPlan(out string holdReason))
            {
                Logger.LogError($"Replanning refused: {holdReason}. The store must be loaded before a plan can be made; nothing has been changed.", null);
                return;
            }

            // The check and the set of _isSyncing happen together under the lock, so two
            // concurrent calls cannot both claim the run. The call that loses only logs; it skips
            // the whole block below and raises no SyncCompleted.
            lock (this)
            {
                if (!_isSyncing)
                {
                    _isSyncing = true;
                }
                else
                {
                    Logger.LogInfo("Replanning request ignored because another run is already in progress.");
                    normalReplanRequested = false;
                }
            }

            if (normalReplanRequested)
            {
                // Everything reset from here down to the checkpoint cache belongs to one run.
                // Clearing it first means the final log line and the warnings describe this run
                // alone.
                BeginPlannerResultCollection();
                MyPA.Planning.ReplanRun run = new MyPA.Planning.ReplanRun();
                _placementTraces.Clear();
                _repairTraces.Clear();
                bool replanCompleted = false;
                _syncWarnings.Clear();
                _scheduledTaskCount = 0;
                _scheduledMinutes = 0;
                _hasTasksWithDuration = false;
                _plannableTaskCount = 0;
                _earliestTaskStart = null;
                _cachedCheckpointDate = DateTime.MinValue;
                _cachedCheckpointTimes.Clear();
                DateTime now = DateTime.Now;
                // The agenda copy is taken before any loading or trimming. If the capture throws,
                // ClearSyncingOnThrow frees the run, because the finally blocks below that would
                // do so have not been entered yet.
                Dictionary<string, OutlookAppointment> agendaSnapshot = ClearSyncingOnThrow(() => CaptureAgendaAppointments(now));
                // Rounds the start of the run to a quarter hour. The fractional hour derived from
                // it later is rounded to two decimals, for example 14:15 gives 14.25.
                DateTime replanStart = RoundToNearestQuarterHour(now);

                // The calendars are opened under the same guard as the capture, so a failure to
                // open them also clears _isSyncing. The outer finally then releases them
                // explicitly as well.
                using (ClearSyncingOnThrow(() => Outlook.UseCalendars()))
                try
                {
                    bool personalSelected = _settings.UsePersonalAccount && !string.IsNullOrEmpty(_settings.PersonalAccountEntryId);
                    bool secondarySelected = _settings.UseSecondaryAccount && !string.IsNullOrEmpty(_settings.SecondaryAccountEntryId);
                    bool primarySelected = _settings.UsePrimaryAccount && !string.IsNullOrEmpty(_settings.PrimaryAccountEntryId);

                    List<OutlookTask> allTasks = new List<OutlookTask>();
                    List<OutlookAppointment> allAppointments = new List<OutlookAppointment>();
                    try
                    {
                        float startTime = (float)Math.Round(replanStart.TimeOfDay.TotalHours, 2);

                        DateTime furthestTaskDate = DateTime.MinValue;
                        // Tasks load from the secondary, personal and primary accounts in that
                        // order. The secondary and personal accounts go to task set 1 and the
                        // primary account to task set 2, and each call can push furthestTaskDate
                        // further out.
                        if (_settings.UseSecondaryAccount && !string.IsNullOrEmpty(_settings.SecondaryAccountEntryId))
                        {
                            Logger.LogInfo("Loading tasks for secondary account.");
                            LoadTasksForPlanning(_settings.SecondaryAccountEntryId, now, allTasks, ref furthestTaskDate, 1);
                        }
                        if (_settings.UsePersonalAccount && !string.IsNullOrEmpty(_settings.PersonalAccountEntryId))
                        {
                            Logger.LogInfo("Loading tasks for personal account.");
                            LoadTasksForPlanning(_settings.PersonalAccountEntryId, now, allTasks, ref furthestTaskDate, 1);
                        }
                        if (_settings.UsePrimaryAccount && !string.IsNullOrEmpty(_settings.PrimaryAccountEntryId))
                        {
                            Logger.LogInfo("Loading tasks for primary account.");
                            LoadTasksForPlanning(_settings.PrimaryAccountEntryId, now, allTasks, ref furthestTaskDate, 2);
                        }
                        // Clamps the planning horizon to at least two weeks and at most three
                        // months from today. Example: if the furthest task is due tomorrow, the
                        // horizon becomes today plus 14 days; if it is due in five months, the
                        // horizon becomes today plus three months.
                        if (furthestTaskDate < now.AddDays(14))
                        {
                            furthestTaskDate = now.Date.AddDays(14);
                        }
                        if (furthestTaskDate > now.Date.AddMonths(3))
                        {
                            furthestTaskDate = now.Date.AddMonths(3);
                        }

                        // The appointments must span at least as far as the tasks that were
                        // just loaded.
                        DateTime appointmentsEnd = AppointmentHorizonEnd(now);
                        // The appointment horizon is extended to the task horizon but never
                        // shortened, so every day a task may be placed on has its appointments
                        // loaded.
                        if (furthestTaskDate > appointmentsEnd) appointmentsEnd = furthestTaskDate;
                        Dictionary<string, OutlookTask> loadedTasksById = new Dictionary<string, OutlookTask>(StringComparer.OrdinalIgnoreCase);
                        foreach (OutlookTask task in allTasks)
                            if (task != null && !string.IsNullOrEmpty(task.Id) && !loadedTasksById.ContainsKey(task.Id))
                                loadedTasksById[task.Id] = task;

                        // After each account's appointments are read, its future generated blocks
                        // are absorbed and taken out of the list. This happens before the
                        // scheduling passes, so those passes see the blocks' time as free to plan
                        // again.
                        if (secondarySelected)
                        {
                            Logger.LogInfo("Loading appointments for secondary account.");
                            LoadAppointmentsForPlanning(run, now, appointmentsEnd, allAppointments, 1, _settings.SecondaryAccountEntryId);
                            AbsorbGeneratedBlocks(run, allAppointments, _settings.SecondaryAccountEntryId, now);
                        }
                        if (personalSelected)
                        {
                            Logger.LogInfo("Loading appointments for personal account.");
                            LoadAppointmentsForPlanning(run, now, appointmentsEnd, allAppointments, 1, _settings.PersonalAccountEntryId);
                            AbsorbGeneratedBlocks(run, allAppointments, _settings.PersonalAccountEntryId, now);
                        }
                        if (primarySelected)
                        {
                            Logger.LogInfo("Loading appointments for primary account.");
                            LoadAppointmentsForPlanning(run, now, appointmentsEnd, allAppointments, 2, _settings.PrimaryAccountEntryId);
                            AbsorbGeneratedBlocks(run, allAppointments, _settings.PrimaryAccountEntryId, now);
                        }

                        // Plan-around appointments are loaded over the same horizon, after every
                        // account has been read.
                        AddPlanAroundAppointmentsForPlanning(now, appointmentsEnd, allAppointments);

                        // Both analyses run on the full appointment list after absorption. The
                        // trim compares what is under way now against the agenda copy taken before
                        // loading.
                        Dictionary<string, CurrentAutoAppointmentContext> currentContextByAccount = TrimCurrentAutoAppointments(allAppointments, now, replanStart, agendaSnapshot);
                        Dictionary<string, DailyMarkerStatus> markersByAccount = AnalyzeDailyMarkerStatus(allAppointments, now);

                        // One placement pass per account.
                        Logger.LogInfo("Sorting tasks and preparing schedules.");
                        // Tasks are sorted once, so both scheduling passes see the same order. No
                        // scheduling pass runs for the secondary account here; its blocks are only
                        // loaded and committed.
                        SortTasks(allTasks, now.Date);

                        if (personalSelected)
                        {
                            DailyMarkerStatus personalStatus = null;
                            CurrentAutoAppointmentContext personalContext = null;
                            // TryGetValue leaves the status and context null when the account has
                            // no entry, and "?." skips the lookup entirely when a dictionary is
                            // null.
                            markersByAccount?.TryGetValue(_settings.PersonalAccountEntryId, out personalStatus);
                            currentContextByAccount?.TryGetValue(_settings.PersonalAccountEntryId, out personalContext);
                            Logger.LogInfo("Auto-scheduling tasks on personal calendar.");
                            // The personal pass gets no peak or dip hours (the four nulls). Its
                            // checkpoints are passed only when checkpoints are enabled for it.
                            AutoScheduleTasks(run, now, startTime, _settings.PersonalAccountEntryId, 1, allAppointments, allTasks, furthestTaskDate,
                                null, null, null, null,
                                _settings.PersonalCheckpointsEnabled ? _settings.PersonalMorningCheckpoint : (int?)null,
                                _settings.PersonalCheckpointsEnabled ? _settings.PersonalAfternoonCheckpoint : (int?)null,
                                personalStatus, personalContext);
                        }

                        if (primarySelected)
                        {
                            DailyMarkerStatus primaryStatus = null;
                            CurrentAutoAppointmentContext primaryContext = null;
                            markersByAccount?.TryGetValue(_settings.PrimaryAccountEntryId, out primaryStatus);
                            currentContextByAccount?.TryGetValue(_settings.PrimaryAccountEntryId, out primaryContext);
                            Logger.LogInfo("Auto-scheduling tasks on primary calendar.");
                            // The primary pass receives the local peak and dip hours, and its
                            // checkpoints are passed only when checkpoints are enabled for it.
                            AutoScheduleTasks(run, now, startTime, _settings.PrimaryAccountEntryId, 2, allAppointments, allTasks, furthestTaskDate,
                                _settings.LocalPeakStartHour, _settings.LocalPeakEndHour, _settings.LocalDipStartHour, _settings.LocalDipEndHour,
                                _settings.PrimaryCheckpointsEnabled ? _settings.PrimaryMorningCheckpoint : (int?)null,
                                _settings.PrimaryCheckpointsEnabled ? _settings.PrimaryAfternoonCheckpoint : (int?)null,
                                primaryStatus, primaryContext);
                        }

                        // Busy events from task set 1 are mirrored into the primary calendar (task
                        // set 2), only when the primary account is in use and busy sync is on.
                        if (primarySelected && _settings.BusySyncEnabled)
                        {
                            Logger.LogInfo("Syncing external events for primary calendar.");
                            SyncExternalEvents(run, now, allAppointments, 1, 2, _settings.PrimaryAccountEntryId);
                        }

                        // A commit is queued for each of the three accounts. QueueBlockCommit
                        // itself returns for an empty id or for a calendar this run did not read,
                        // so unselected accounts write nothing.
                        QueueBlockCommit(run, _settings.SecondaryAccountEntryId, allAppointments);
                        QueueBlockCommit(run, _settings.PersonalAccountEntryId, allAppointments);
                        QueueBlockCommit(run, _settings.PrimaryAccountEntryId, allAppointments);
                        PublishPlan(allAppointments, now);
                        // The out-of-time list is left in due-date order, earliest first.
                        if (CurrentOutOfTimeList != null && CurrentOutOfTimeList.Count > 1) CurrentOutOfTimeList.Sort((a, b) => a.DueDate.CompareTo(b.DueDate));
                        // Set only if every step above finished without throwing.
                        // FinalizePlannerResultCollection receives it and can tell a completed run
                        // from a failed one.
                        replanCompleted = true;
                    }
                    finally
                    {
                        // Runs even when a step threw. Any account still holding uncommitted
                        // blocks is logged, and the loaded appointments are always handed to
                        // CleanupAppointments.
                        foreach (string accountEntryId in run.AccountsNotCommitted())
                            Logger.LogError($"The run ended with blocks still waiting for {accountEntryId}; its calendar has not been told about them.", null);
                        CleanupAppointments(allAppointments);
                    }
                }
                finally
                {
                    // Releases the calendars, records the sync time, frees the run and clears the
                    // task being placed, whether the run succeeded or failed.
                    Outlook.ReleaseCalendars();
                    _lastSyncTime = now;
                    _isSyncing = false;
                    _placingTask = null;
                    FinalizePlannerResultCollection(replanCompleted);
                }

                // The plan change is announced only after _isSyncing has been cleared.
                if (_planChangeToAnnounce) AnnouncePlanChange();

                Logger.LogInfo($"Replanning run finished. OutOfTime={_outOfTimeTasks.Count}, Review={_reviewTasks.Count}, UnplannedDays={_unplannedDays.Count}.");
                // Warns when tasks with a duration existed but nothing was scheduled. The message
                // states whether any working hours are set, which is one reason nothing could be
                // placed.
                if (_hasTasksWithDuration && _scheduledTaskCount == 0)
                {
                    Logger.LogWarning(
                        $"The run scheduled nothing: {_plannableTaskCount} plannable task(s), " +
                        $"{_outOfTimeTasks.Count} out of time, {_unplannedDays.Count} unplanned day(s), " +
                        $"{(HasAnyWorkingHoursConfigured() ? "working hours set" : "no working hours configured")}.", null);
                }
                // Raised only when this call actually ran a replan and no exception came out of
                // it.
                if (SyncCompleted != null) SyncCompleted(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// The account's generated blocks still to come are handed to the run as what its calendar
        /// holds, so the commit can keep, rewrite or delete each, and are taken out of the
        /// appointments planned around, so the pass plans their time afresh. Blocks under way are
        /// left for the trim.
        /// </summary>
        private void AbsorbGeneratedBlocks(MyPA.Planning.ReplanRun run, List<OutlookAppointment> appointments,
            string accountEntryId, DateTime now)
        {
            if (run == null || appointments == null || string.IsNullOrEmpty(accountEntryId)) return;
            int absorbed = 0;
            // The matches are copied with ToList first, so they can be removed from the same list
            // inside the loop. Only blocks starting strictly after now are taken; a block that has
            // already started stays in the list.
            foreach (OutlookAppointment appt in appointments.Where(a => a != null && a.Generated && a.StartTime > now
                && !string.IsNullOrEmpty(a.Id)
                && string.Equals(a.AccountEntryId, accountEntryId, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                run.RegisterExisting(accountEntryId, new MyPA.Planning.ExistingBlock
                {
                    EntryId = appt.Id,
                    BlockId = appt.BlockId,
                    ContentHash = appt.BlockContentHash,
                    Start = appt.StartTime
                });
                appointments.Remove(appt);
                absorbed++;
            }
            Logger.LogInfo($"Absorbed {absorbed} generated block(s) of {accountEntryId} to plan afresh.");
        }

        /// <summary>
        /// Works out what the run means to write into the account's calendar and queues it on the
        /// drain against the calendar epoch the run planned from. An account the run did not read
        /// is not written.
        /// </summary>
        private void QueueBlockCommit(MyPA.Planning.ReplanRun run, string accountEntryId, IList<OutlookAppointment> appointments)
        {
            if (run == null || string.IsNullOrEmpty(accountEntryId) || Drain == null) return;
            run.TakeFor(accountEntryId, out List<MyPA.Planning.PlannedBlock> planned, out List<MyPA.Planning.ExistingBlock> existing);
            List<MyPA.Planning.BlockTrim> trims = run.TakeTrimsFor(accountEntryId);
            // Without a calendar epoch from this run, nothing is written. A warning is logged only
            // when there were planned blocks to lose.
            if (!run.TryGetCalendarEpoch(accountEntryId, out long epoch))
            {
                if ((planned?.Count ?? 0) > 0)
                    Logger.LogWarning($"Not committing {planned.Count} block(s) for {accountEntryId}: its calendar was not read this run.", null);
                return;
            }
            MyPA.Planning.BlockCommitPlan plan = MyPA.Planning.BlockCommitPlan.Build(planned, existing, trims);
            // An empty commit plan means the calendar already matches, so nothing is queued.
            if (plan.IsEmpty)
            {
                Logger.LogInfo($"The calendar of {accountEntryId} already holds the plan ({plan.Unchanged} block(s) unchanged).");
                return;
            }
            // Only this account's appointments go along with the commit, matched on account entry
            // id ignoring case.
            Drain.QueueBlockCommit(accountEntryId, plan,
                appointments?.Where(a => a != null && string.Equals(a.AccountEntryId, accountEntryId, StringComparison.OrdinalIgnoreCase)),
                epoch);
        }

        /// <summary>
        /// Mirrors the busy events of one task set's calendars into another account's calendar as
        /// private busy blocks, so the time shows as taken there. The mirrors are planned blocks
        /// like any other, named after the event they mirror, and join the plan.
        /// </summary>
        private void SyncExternalEvents(MyPA.Planning.ReplanRun run, DateTime now, List<OutlookAppointment> appointments,
            int fromTaskSetId, int toTaskSetId, string targetAccountEntryId)
        {
            if (run == null || appointments == null || string.IsNullOrEmpty(targetAccountEntryId)) return;
            TaskBlockIdAllocator blockIds = run.AllocatorFor(targetAccountEntryId);
            int mirrored = 0;
            // Mirrors only events from the source task set that are real (not generated), timed,
            // not work-location entries, not plan-around-only, not free, and still ending after
            // now. The list is copied because mirrors are added to the same list inside the loop.
            foreach (OutlookAppointment source in appointments.Where(a => a != null && a.TaskSetId == fromTaskSetId
                && !a.Generated && !a.AllDayEvent && !a.IsWorkLocation && !a.PlanAroundOnly
                && a.BusyStatus != (int)Microsoft.Office.Interop.Outlook.OlBusyStatus.olFree && a.EndTime > now).ToList())
            {
                var record = new OutlookAppointment
                {
                    Title = _settings.BlockBusyApptTitle,
                    StartTime = source.StartTime,
                    EndTime = source.EndTime,
                    DisplayStartTime = source.StartTime,
                    DisplayEndTime = source.EndTime,
                    Category = AutoAppointmentCategory,
                    AccountEntryId = targetAccountEntryId,
                    TaskSetId = toTaskSetId,
                    Generated = true,
                    IsPrivate = true
                };
                var block = new MyPA.Planning.PlannedBlock
                {
                    Subject = record.Title,
                    Start = record.StartTime,
                    End = record.EndTime,
                    Categories = AutoAppointmentCategory,
                    Body = string.Empty,
                    BusyStatus = source.IsOutOfOffice
                        ? (int)Microsoft.Office.Interop.Outlook.OlBusyStatus.olOutOfOffice
                        : (int)Microsoft.Office.Interop.Outlook.OlBusyStatus.olBusy,
                    Sensitivity = (int)Microsoft.Office.Interop.Outlook.OlSensitivity.olPrivate,
                    BlockId = blockIds.Next(new[] { "busy:" + source.StoreKey }),
                    Record = record
                };
                // When the run does not accept the block, the record is not added and the mirror
                // is not counted.
                if (!run.Plan(targetAccountEntryId, block)) continue;
                // The record takes the id and hash the run holds for the block, so the appointment
                // list and the commit describe the same block.
                record.BlockId = block.BlockId;
                record.BlockContentHash = block.ContentHash;
                appointments.Add(record);
                mirrored++;
            }
            Logger.LogInfo($"Mirrored {mirrored} busy event(s) into {targetAccountEntryId}.");
        }

        // True when an account in use has at least one day whose working hours end after they start.
        private bool HasAnyWorkingHoursConfigured()
        {
            // A day counts when its end is after its start. An array with fewer than two columns
            // has no end column, so it counts as no hours.
            bool HasDay(float[,] hours)
            {
                if (hours == null || hours.GetLength(1) < 2) return false;
                for (int d = 0; d < hours.GetLength(0); d++)
                    if (hours[d, 1] > hours[d, 0]) return true;
                return false;
            }
            return (_settings.UsePrimaryAccount && HasDay(_settings.PrimaryWorkHoursArray))
                || ((_settings.UsePersonalAccount || _settings.UseSecondaryAccount) && HasDay(_settings.SecondaryWorkHoursArray));
        }

        /// <summary>How much of an external tracker a sync reads.</summary>
        private enum ExternalSyncScope
        {
            Full,
            Incremental
        }

        public bool IsExternalTaskSyncEnabled => ExternalTaskSync.IsEnabled(_settings);

        // The account a tracker's tasks go to: the chosen one when it is a configured account in
        // use, otherwise none.
        private string ResolveExternalTaskAccount(string targetAccount)
        {
            if (string.IsNullOrEmpty(targetAccount)) return null;
            // Account ids are compared ignoring case. An account that is not configured resolves
            // to null, and the sync for that tracker is then skipped.
            return GetConfiguredAccounts().Any(a => string.Equals(a.EntryId, targetAccount, StringComparison.OrdinalIgnoreCase))
                ? targetAccount : null;
        }

        /// <summary>
        /// Each tracker syncs only while online and only when its tasks resolved to an account.
        /// </summary>
        private bool ShouldSyncHubSpot(string accountEntryId) => !IsOffline && !string.IsNullOrEmpty(accountEntryId);

        private bool ShouldSyncJira(string accountEntryId) => !IsOffline && !string.IsNullOrEmpty(accountEntryId);

        // The settings hold only the account each tracker's tasks go to, not a connection to the
        // tracker, so there is nothing to read from: the sync is skipped with its reason.
        private bool TrySyncHubspotTasks(Microsoft.Office.Interop.Outlook.Folder folder, out string skipMessage,
            ExternalSyncScope scope, DateTime? modifiedSince, out bool changed)
        {
            changed = false;
            skipMessage = "HubSpot tasks were not synchronised: no HubSpot connection is configured.";
            return false;
        }

        private bool TrySyncJiraTasks(Microsoft.Office.Interop.Outlook.Folder folder, out string skipMessage,
            ExternalSyncScope scope, DateTime? modifiedSince, out bool changed)
        {
            changed = false;
            skipMessage = "Jira tasks were not synchronised: no Jira connection is configured.";
            return false;
        }

        /// <summary>
        /// Runs an acquisition step and, if it throws, clears _isSyncing before rethrowing the same
        /// exception. This lets a run that fails before its finally blocks are entered still be
        /// retried.
        /// </summary>
        private T ClearSyncingOnThrow<T>(Func<T> acquire)
        {
            try { return acquire(); }
            catch { _isSyncing = false; throw; }
        }

        /// <summary>
        /// Syncs each tracker's tasks into the tasks folder of its account. Each tracker has its
        /// own try block, so a failure in the first does not stop the second. Skip messages are
        /// logged, the planning store is invalidated whenever sync is enabled, and the return value
        /// reports whether any sync changed something.
        /// </summary>
        public bool SyncExternalTasksIncremental(DateTime? modifiedSince)
        {
            if (!IsExternalTaskSyncEnabled)
            {
                return false;
            }

            bool changed = false;

            string hubspotAccount = ResolveExternalTaskAccount(_settings.HubSpotTargetAccount);
            if (ShouldSyncHubSpot(hubspotAccount))
            {
                Microsoft.Office.Interop.Outlook.Store hubspotStore = null;
                Microsoft.Office.Interop.Outlook.Folder hubspotFolder = null;
                try
                {
                    hubspotStore = LookupStoreForAccount(hubspotAccount);
                    if (hubspotStore != null)
                    {
                        // The default tasks folder of the account's store is the folder the
                        // tracker writes into.
                        hubspotFolder = (Microsoft.Office.Interop.Outlook.Folder)hubspotStore.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderTasks);
                        if (TrySyncHubspotTasks(hubspotFolder, out string skipMessage, ExternalSyncScope.Incremental, modifiedSince, out bool didChange))
                        {
                            changed = didChange || changed;
                        }
                        else if (!string.IsNullOrEmpty(skipMessage))
                        {
                            Logger.LogInfo(skipMessage);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to synchronise HubSpot tasks incrementally.", ex);
                }
                finally
                {
                    // The folder is released before the store it came from, and both are released
                    // even after an exception.
                    if (hubspotFolder != null)
                    {
                        Marshal.ReleaseComObject(hubspotFolder);
                    }
                    if (hubspotStore != null)
                    {
                        Marshal.ReleaseComObject(hubspotStore);
                    }
                }
            }

            string jiraAccount = ResolveExternalTaskAccount(_settings.JiraTargetAccount);
            if (ShouldSyncJira(jiraAccount))
            {
                Microsoft.Office.Interop.Outlook.Store jiraStore = null;
                Microsoft.Office.Interop.Outlook.Folder jiraFolder = null;
                try
                {
                    jiraStore = LookupStoreForAccount(jiraAccount);
                    if (jiraStore != null)
                    {
                        jiraFolder = (Microsoft.Office.Interop.Outlook.Folder)jiraStore.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderTasks);
                        if (TrySyncJiraTasks(jiraFolder, out string skipMessage, ExternalSyncScope.Incremental, modifiedSince, out bool didChange))
                        {
                            changed = didChange || changed;
                        }
                        else if (!string.IsNullOrEmpty(skipMessage))
                        {
                            Logger.LogInfo(skipMessage);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to synchronise Jira tasks incrementally.", ex);
                }
                finally
                {
                    if (jiraFolder != null)
                    {
                        Marshal.ReleaseComObject(jiraFolder);
                    }
                    if (jiraStore != null)
                    {
                        Marshal.ReleaseComObject(jiraStore);
                    }
                }
            }

            // The store is invalidated even when nothing changed or a sync failed, so the next
            // read reloads from the calendars.
            InvalidatePlanningStore();
            return changed;
        }
        /// <summary>
        /// Read again on each access. It is null while offline, so callers have to handle a missing
        /// learning store.
        /// </summary>
        private MyPA.MachineLearning.SweepLearningStore _sweepLearningStore =>
            IsOffline ? null : MyPA.MachineLearning.SweepLearningStore.Instance;
        /// <summary>
        /// Generated-category detection is left entirely to OutlookProperties.IsGeneratedCategory.
        /// </summary>
        public static bool CategoriesContainAuto(string categories) => MyPA.Planning.OutlookProperties.IsGeneratedCategory(categories);
        public static string EnsureAutoAppointmentCategory(string categories, bool isFocused) =>
            AutoAppointmentCategory;
    }
}
