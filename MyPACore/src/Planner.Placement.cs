using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Microsoft.Office.Interop.Outlook;
using Task = System.Threading.Tasks.Task;

namespace MyPA
{
    public partial class Planner
    {
        // ---------------------------------------------------------------
        // Diagnostic trace of scheduling decisions
        // ---------------------------------------------------------------
        // Verbose-only logs of the placement order (with each task's slack)
        // before filling, and of where each task's minutes landed afterwards.
        private void LogPlacementOrder(string heading, IList<OutlookTask> tasks,
            PlacementContext ctx, int taskSetId)
        {
            if (!Logger.IsEnabled(LoggingLevel.Verbose)) return;
            var ordered = OrderTasksForPlacement(tasks, ctx.Slack);
            var sb = new StringBuilder();
            sb.AppendLine($"{heading} for task set {taskSetId} ({ordered.Count} task(s)):");
            int i = 0;
            foreach (var t in ordered)
            {
                var s = ctx.SlackFor(t);
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "  {0,3}. '{1}' due {2:ddd dd MMM HH:mm} start {3:ddd dd MMM} priority {4} intensity {5} {6}min pressure {7:0.00} tier {8} imminent {9} slack {10}min (capacity {11}, committed {12})",
                    ++i, t.Title, t.DueDateAndTime, t.StartDate, t.Priority, t.Intensity, t.MinutesNotScheduled,
                    t.Pressure, s.Tier, s.IsDeadlineImminent, s.SlackMinutes, s.CapacityBeforeDue, s.CommittedBeforeDue));
            }
            Logger.LogVerbose(sb.ToString().TrimEnd());
        }

        // For each task, list the days/times its minutes landed on and any
        // minutes left unplaced. Verbose only.
        private void LogPlacementOutcome(IList<OutlookTask> tasks, IList<TaskDay> days, int taskSetId)
        {
            if (!Logger.IsEnabled(LoggingLevel.Verbose)) return;
            var sb = new StringBuilder();
            sb.AppendLine($"Placement outcome for task set {taskSetId}:");
            foreach (var t in tasks)
            {
                var placed = days.SelectMany(d => d.Slots.Where(s => s.Tasks.Contains(t))
                         .Select(s => d.Date + s.Start))
                    .OrderBy(x => x)
                    .Select(x => x.ToString("ddd dd HH:mm", CultureInfo.InvariantCulture))
                    .ToList();
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "  '{0}' due {1:ddd dd MMM}: {2}{3}",
                    t.Title, t.DueDate,
                    placed.Count > 0 ? string.Join(", ", placed) : "NOT PLACED",
                    t.MinutesNotScheduled > 0 ? string.Format("  ({0}min left over)", t.MinutesNotScheduled) : string.Empty));
            }
            Logger.LogVerbose(sb.ToString().TrimEnd());
        }

        // Placement order for the fill loop: deadline-imminent tasks first,
        // then by the slack tier of each task's deadline date (Tier 0 = no
        // slack, Tier 1 = some, Tier 2 = plenty), then higher priority, then
        // higher pressure. Ordering is recomputed between passes because
        // placement changes the slack picture.
        private static List<OutlookTask> OrderTasksForPlacement(
            IList<OutlookTask> tasks,
            Dictionary<OutlookTask, TaskDeadlineSlack> slack)
        {
            // Lowest tier per distinct deadline date: a date holding any
            // tier-0 task counts as no-slack for all tasks due on it.
            var tierByDeadline = new Dictionary<DateTime, int>();
            foreach (var t in tasks)
            {
                if (t == null) continue;
                var d = t.DueDateAndTime.Date;
                int tier = LookupSlack(slack, t).Tier;
                // Keeps the lowest tier seen for the date, so one tier-0 task pulls every task due
                // that day to the front of the tier ordering.
                if (!tierByDeadline.TryGetValue(d, out int existing) || tier < existing)
                    tierByDeadline[d] = tier;
            }
            return tasks
                .OrderBy(t => !LookupSlack(slack, t).IsDeadlineImminent ? 1 : 0)
                .ThenBy(t => DeadlineTier(tierByDeadline, t))
                .ThenByDescending(t => t.Priority)
                .ThenByDescending(t => t.Pressure)
                .ToList();
        }

        /// <summary>
        /// A task with no recorded deadline date sorts after every known tier, since int.MaxValue
        /// exceeds any real tier.
        /// </summary>
        private static int DeadlineTier(Dictionary<DateTime, int> tierByDeadline, OutlookTask task)
        {
            return task != null && tierByDeadline.TryGetValue(task.DueDateAndTime.Date, out int tier)
                ? tier : int.MaxValue;
        }

        internal static double EarlinessBonus(TimeSpan blockStart, TaskDay day, int priority, int minutesNeeded = 0)
        {
            // Favours early slots in the day's window. Priority strengthens the
            // pull toward early slots; the more minutes still needed (up to
            // 4 hours), the weaker the pull.
            if (day?.Slots == null || day.Slots.Count == 0) return 0.0;
            var first = day.Slots[0].Start;
            var span = (day.Slots[day.Slots.Count - 1].End - first).TotalMinutes;
            if (span <= 0) return 0.0;
            // Position of the block within the day's window as a fraction, clamped to 0..1.
            // Example: window 09:00 to 17:00 (480 min), block at 11:00 gives 120/480 = 0.25, so
            // invEarly = 0.75.
            double nf = (blockStart - first).TotalMinutes / span;
            if (nf < 0) nf = 0;
            if (nf > 1) nf = 1;
            double invEarly = 1.0 - nf;
            // needPressure 0 = only a few slots needed so favour early; 1 = needs 4h+ so late slots are fine.
            double needPressure = Math.Min(1.0, Math.Max(0, minutesNeeded) / 240.0);
            double weight = 1.0 - needPressure; // weight of early-slot bonus; 0 when 4h+ is needed
            // Priority 0 adds nothing, 1 adds half, and 2 or more adds the full 0.5 on top of
            // DayFillForwardWeight.
            double priorityWeight = Math.Min(1.0, Math.Max(0.0, priority / 2.0));
            return (DayFillForwardWeight + 0.5 * priorityWeight) * invEarly * weight;
        }

        // Adds the transformed term to the trace and returns the transformed
        // value, so the structural scores below can stay one-line expressions.
        // A term that leaves the score at its mark is not traced.
        private static double TraceTerm(ScoreTrace trace, string term, double score, double mark)
        {
            // Exact comparison on purpose: only a term that changed the score at all is recorded,
            // and the recorded value is the delta from the mark.
            if (trace != null && score != mark) trace.Add(term, score - mark);
            return score;
        }

        // ---------------------------------------------------------------
        // Diagnostic placement trace
        //
        // When _capturePlacementTraces is set, the chosen candidate's score
        // breakdown is recorded per placement so callers can assert on which
        // term decided a placement rather than only on the final date.
        // ---------------------------------------------------------------

        internal IReadOnlyList<PlacementTrace> PlacementTraces => _placementTraces;

        private void RecordPlacementTrace(OutlookTask task, SlotBlockCandidate best, ScoreTrace trace)
        {
            var placement = new PlacementTrace
            {
                Task = task,
                Date = best.Date,
                Start = best.BlockStart,
                Score = trace
            };
            // Traces are capped at MaxPlacementTraces so long runs cannot grow the list without
            // bound; the verbose log line is still written past the cap.
            if (_placementTraces.Count < MaxPlacementTraces)
                _placementTraces.Add(placement);
            Logger.LogVerbose("Placement " + placement);
        }

        // ---------------------------------------------------------------
        // Round-robin placement: score-driven time placement
        //
        // Tasks are served in rotation: each turn places one slot block for
        // a task, taking its highest-scoring candidate. Slack and the
        // heatmap are refreshed before each pass because placement changes
        // them.
        // ---------------------------------------------------------------

        private void RefreshPlacementContext(PlacementContext ctx, IList<TaskDay> days, int taskSetId)
        {
            ctx.Slack = ComputeDeadlineSlack(ctx.Tasks, days);
            ctx.HeatExtraPerLarge = BuildSlotsHeatmap(days, ctx.Tasks, taskSetId);
        }

        private PlacementContext PlanTaskSlotsRoundRobinScoredBlocks(
            DateTime today, IList<OutlookTask> allTasks, IList<TaskDay> days, int taskSetId,
            int? peakStart, int? peakEnd, int? dipStart, int? dipEnd)
        {
            // Only tasks of this task set are planned; an empty set or no days returns null rather
            // than a context.
            var tasks = allTasks.Where(t => t.TaskSetId == taskSetId).ToList();
            if (tasks.Count == 0 || days.Count == 0) return null;

            var ctx = new PlacementContext
            {
                Capacity = new DayCapacityProfile(days),
                Tasks = tasks,
                PeakStart = peakStart,
                PeakEnd = peakEnd,
                DipStart = dipStart,
                DipEnd = dipEnd
            };

            var failedTasks = new HashSet<OutlookTask>();
            // The first refresh only feeds the initial order log; the loop refreshes again itself
            // before each pick.
            RefreshPlacementContext(ctx, days, taskSetId);
            LogPlacementOrder("Placement order", tasks, ctx, taskSetId);

            // Deadline-imminent work first: a task with no slack rotates
            // through the slot grid before anything else claims part of the
            // remaining runway. Each pass re-orders and re-draws the slack
            // picture because placement changes both.
            int loopCount = 0;
            while (true)
            {
                RefreshPlacementContext(ctx, days, taskSetId);
                OutlookTask imminent = null;
                foreach (var t in OrderTasksForPlacement(tasks, ctx.Slack))
                {
                    if (t.MinutesNotScheduled <= 0 || failedTasks.Contains(t)) continue;
                    var s = ctx.SlackFor(t);
                    // Only tier-0 or deadline-imminent tasks are served here; the rest wait for
                    // the general rotation below.
                    if (s.Tier > 0 && !s.IsDeadlineImminent) continue;
                    imminent = t;
                    break;
                }
                // The phase ends when no tier-0 or imminent task with unplaced minutes remains
                // outside failedTasks.
                if (imminent == null) break;

                // Hard cap on iterations as a guard against spinning, in case a placement keeps
                // succeeding without exhausting the task.
                if (++loopCount > 2000)
                    break;

                // A task that fails once is excluded from this phase for good, so it cannot be
                // picked again and stall the loop.
                if (!TryPlaceOneBlock(imminent, days, ctx))
                    failedTasks.Add(imminent);
            }

            // Everyone else rotates until nothing more can be placed. A full
            // pass with no progress means the remaining demand exceeds the
            // remaining supply, so retrying can only spin.
            int passes = 0;
            bool progressed;
            do
            {
                progressed = false;
                RefreshPlacementContext(ctx, days, taskSetId);
                foreach (var t in OrderTasksForPlacement(tasks, ctx.Slack))
                {
                    // Tasks that failed in the imminent phase get another try here, because the
                    // general pass has no failedTasks filter.
                    if (t.MinutesNotScheduled <= 0) continue;
                    if (TryPlaceOneBlock(t, days, ctx)) progressed = true;
                }
                // Bounds the do-while even if some placement keeps reporting progress
                // indefinitely.
                if (++passes > 2000)
                    break;
            } while (progressed);

            LogPlacementOutcome(tasks, days, taskSetId);

            foreach (var t in tasks)
            {
                // Leftover minutes put the task on the out-of-time list once; a task fully placed
                // is recorded by Id only when it has one.
                if (t.MinutesNotScheduled > 0)
                {
                    if (CurrentOutOfTimeList != null && !CurrentOutOfTimeList.Contains(t))
                        CurrentOutOfTimeList.Add(t);
                }
                else
                {
                    if (CurrentFullyScheduledTaskIds != null && !string.IsNullOrEmpty(t.Id))
                        CurrentFullyScheduledTaskIds.Add(t.Id);
                }
            }
            return ctx;
        }

        private bool TryPlaceOneBlock(OutlookTask task, IList<TaskDay> days, PlacementContext ctx)
        {
            if (task.MinutesNotScheduled <= 0) return false;

            _placingTask = task;

            var candidates = BuildSlotBlockCandidates(task, days, ctx);
            if (candidates.Count == 0) return false;

            // A task with fewer minutes left than its minimum chunk only needs a block holding
            // what remains. Example: 10 minutes left against a 30-minute chunk gives a required
            // chunk of 10.
            int requiredChunk = Math.Min(task.MinutesNotScheduled, MinChunkMinutes(task));
            candidates = candidates
                .Where(c => c.CapacityMinutes >= requiredChunk)
                .ToList();
            if (candidates.Count == 0) return false;

            // Large tasks prefer blocks that can absorb their preferred
            // minimum stretch, when any such block exists.
            bool allowsPartialLargeBlock = false;
            if (IsLargeTask(task) && task.MinutesNotScheduled >= 15)
            {
                // PreferredMinSlots counts 15-minute slots, so 4 slots means blocks of at least 60
                // minutes are kept.
                int minPref = PreferredMinSlots(task) * 15;
                allowsPartialLargeBlock = candidates.Any(c => c.CapacityMinutes >= minPref);
                // The filter applies only when at least one block is big enough; otherwise smaller
                // blocks stay eligible rather than placing nothing.
                if (allowsPartialLargeBlock)
                    candidates = candidates.Where(c => c.CapacityMinutes >= minPref).ToList();
            }

            if (candidates.Count == 0) return false;

            // An imminent, high-priority task takes the earliest block that
            // fits its stretch, ahead of scoring.
            var urgentPriorityCandidate = ChooseUrgentPriorityCandidate(task, candidates, ctx);
            bool useUrgentPriorityPlacement = urgentPriorityCandidate != null;

            SlotBlockCandidate best;
            if (urgentPriorityCandidate != null)
            {
                best = urgentPriorityCandidate;
            }
            else
            {
                // When at most 3h remain, blocks that hold all the remaining
                // minutes are preferred.
                if (task.MinutesNotScheduled <= 180)
                {
                    var wholeSitting = candidates
                        .Where(c => c.CapacityMinutes >= task.MinutesNotScheduled)
                        .ToList();
                    // The whole-sitting filter narrows the choice only when it leaves something;
                    // otherwise all blocks stay in play.
                    if (wholeSitting.Count > 0) candidates = wholeSitting;
                }

                // Highest-scoring candidate
                best = candidates
                    .OrderByDescending(c => c.Score)
                    .First();
            }

            if (_capturePlacementTraces)
            {
                var trace = new ScoreTrace();
                // The zero-valued entry marks in the trace that the urgent rule, not the score,
                // picked this block.
                if (useUrgentPriorityPlacement) trace.Add("urgent-priority-earliest", 0.0);
                // The candidate is rescored with a trace so the recorded breakdown matches the
                // terms used in ordinary scoring.
                ScoreCandidate(task, best, best.Day, ctx, trace);
                RecordPlacementTrace(task, best, trace);
            }

            int allocatedMinutes = BlockMinutesFor(task, best, ctx, requiredChunk, allowsPartialLargeBlock);
            // Placement is refused if the block would take less than the required chunk, so the
            // task counts as making no progress.
            if (allocatedMinutes < requiredChunk || allocatedMinutes <= 0) return false;

            int allocated = AllocateBlockAcrossSlots(
                best.Day, task, best.StartIdx, allocatedMinutes, best.FirstSlotFreeMinutes, IsLargeTask(task));
            if (allocated <= 0) return false;

            // A task is counted once in _scheduledTaskCount, however many blocks it receives over
            // the run.
            if (!task.ScheduledDuringRun)
            {
                task.ScheduledDuringRun = true;
                _scheduledTaskCount++;
            }
            _scheduledMinutes += allocated;

            // Clamped at zero so allocating more than remained never drives the counter negative.
            task.MinutesNotScheduled = Math.Max(0, task.MinutesNotScheduled - allocated);
            return true;
        }

        // Placement for an imminent high-priority task: the earliest
        // buffer-clear candidate that fits the stretch the task can use
        // (all remaining minutes for small tasks, the preferred minimum
        // stretch for large ones). On that first date, a candidate that fits
        // a whole sitting of up to 3h is preferred.
        private SlotBlockCandidate ChooseUrgentPriorityCandidate(
            OutlookTask task, List<SlotBlockCandidate> cands, PlacementContext ctx)
        {
            if (cands == null || cands.Count == 0) return null;
            if (!IsUrgentPriorityWork(task, ctx)) return null;

            int remaining = task.MinutesNotScheduled;
            if (remaining <= 0) return null;

            // Example: a large task with 300 minutes left and 4 preferred slots needs a 60-minute
            // stretch; a small task needs all its remaining minutes.
            int stretch = IsLargeTask(task)
                ? Math.Min(remaining, PreferredMinSlots(task) * 15)
                : remaining;
            int wholeSitting = Math.Min(remaining, 180);

            var ordered = cands
                .Select(c => ClearOfBuffers(task, c))
                .Where(c => c != null && c.CapacityMinutes >= stretch)
                .OrderBy(c => c.Date)
                .ThenBy(c => c.StartIdx)
                .ToList();
            if (ordered.Count == 0) return null;

            var firstDate = ordered[0].Date;
            // Stays on the earliest date: a whole-sitting block there wins, else the earliest
            // block that day; later dates are never chosen over it.
            return ordered.FirstOrDefault(c => c.Date == firstDate && c.CapacityMinutes >= wholeSitting)
                   ?? ordered[0];
        }

        private static bool IsUrgentPriorityWork(OutlookTask task, PlacementContext ctx)
        {
            // Only priority 2 or above qualifies, and only while the deadline is imminent.
            if (task == null || task.Priority < 2 || ctx == null) return false;
            return ctx.SlackFor(task).IsDeadlineImminent;
        }

        // The leading buffer-clear portion of a candidate, or null when its
        // first slot lies in a buffer zone. A small task starting in a partly
        // used slot is kept whole only when none of the slots it needs lies
        // in a buffer zone.
        private SlotBlockCandidate ClearOfBuffers(OutlookTask task, SlotBlockCandidate c)
        {
            if (c == null || c.Day?.Slots == null) return null;
            // A small task joining a partly used first slot is never trimmed: the needed slots are
            // all checked and any buffer zone rejects the block.
            if (!IsLargeTask(task) && c.FirstSlotFreeMinutes < 15)
            {
                // Slots needed for the remaining minutes. Example: 40 minutes needs ceil(40/15) =
                // 3 slots.
                int neededSlots = Math.Max(1, (int)Math.Ceiling(task.MinutesNotScheduled / 15.0));
                int end = Math.Min(c.StartIdx + Math.Min(neededSlots, c.SlotCount), c.Day.Slots.Count);
                bool anyBufferInRange = false;
                for (int i = c.StartIdx; i < end; i++)
                {
                    if (c.Day.Slots[i].PreBufferZone || c.Day.Slots[i].PostBufferZone)
                        anyBufferInRange = true;
                }
                return anyBufferInRange ? null : c;
            }
            int clear = 0;
            int stop = Math.Min(c.StartIdx + c.SlotCount, c.Day.Slots.Count);
            for (int i = c.StartIdx; i < stop; i++)
            {
                var s = c.Day.Slots[i];
                if (s.PreBufferZone || s.PostBufferZone) break;
                clear++;
            }
            if (clear == 0) return null;
            if (clear == c.SlotCount) return c;
            var trimmed = c.Copy();
            trimmed.SlotCount = clear;
            // Capacity of the trimmed block: the first slot's free minutes plus 15 per further
            // clear slot. Example: 10 free and 3 clear slots gives 10 + 2*15 = 40.
            trimmed.CapacityMinutes = c.FirstSlotFreeMinutes + (clear - 1) * 15;
            return trimmed;
        }

        // Fraction of the day's free minutes claimed by competing work that
        // is active on that date and outranks this task, capped at 1.
        private static double DateContentionFor(OutlookTask task, DateTime date, PlacementContext ctx)
        {
            if (ctx == null || ctx.Tasks == null || ctx.Capacity == null) return 0.0;
            int free = ctx.Capacity.FreeMinutesOn(date);
            if (free <= 0) return 0.0;
            double committed = 0.0;
            foreach (var o in ctx.Tasks)
            {
                if (o == task || o.MinutesNotScheduled <= 0) continue;
                // Competitors count only on dates within their own start-to-due window.
                if (o.StartDate.Date > date) continue;
                if (o.DueDate.Date < date) continue;
                // Only competitors that outrank this task count: an earlier
                // deadline, or the same deadline at higher priority, weighted
                // by how far their priority exceeds this task's.
                bool earlierDeadline = o.DueDate.Date < task.DueDate.Date;
                bool higherPriority = o.DueDate.Date == task.DueDate.Date && o.Priority > task.Priority;
                if (!earlierDeadline && !higherPriority) continue;
                // Example: a competitor two priority levels above counts its minutes at 1 + 0.5*2
                // = 2.0 times; one at the same deadline and one level above counts at 1.5.
                double outrank = 1.0 + 0.5 * Math.Max(0, o.Priority - task.Priority);
                committed += o.MinutesNotScheduled * outrank;
            }
            // Example: 120 weighted minutes against 240 free gives 0.5; demand over supply is
            // capped at 1.
            return Math.Min(1.0, committed / free);
        }

        private List<SlotBlockCandidate> BuildSlotBlockCandidates(OutlookTask task, IList<TaskDay> days, PlacementContext ctx)
        {
            var results = new List<SlotBlockCandidate>();

            for (var date = task.StartDate.Date; date <= task.DueDate.Date; date = date.AddDays(1))
            {
                var day = days.FirstOrDefault(d => d.Date == date);
                if (day == null || day.Slots.Count == 0) continue;

                double dateContention = DateContentionFor(task, date, ctx);

                TimeSpan? notBeforeToday = null;
                TimeSpan? notAfterToday = null;
                if (task.ReminderTime.HasValue)
                {
                    // A reminder on the due date forbids slots ending after it that day; one on
                    // the start date forbids slots starting before it. When both dates match, only
                    // the due-date rule applies.
                    if (date == task.DueDate.Date && task.ReminderTime.Value.Date == task.DueDate.Date)
                        notAfterToday = task.ReminderTime.Value.TimeOfDay;
                    else if (date == task.StartDate.Date && task.ReminderTime.Value.Date == task.StartDate.Date)
                        notBeforeToday = task.ReminderTime.Value.TimeOfDay;
                }

                bool largeTask = IsLargeTask(task);
                for (int i = 0; i < day.Slots.Count; i++)
                {
                    var s = day.Slots[i];
                    int free = Math.Max(0, 15 - s.TimeUsedUp);
                    if (free == 0) continue;
                    // Large tasks only start in fully empty slots, and no task joins a partly used
                    // slot marked NoOverload.
                    if (largeTask && s.TimeUsedUp > 0) continue;
                    if (s.TimeUsedUp > 0 && s.NoOverload) continue;

                    if (!IsSlotSuitableForHead(s, task, notBeforeToday, notAfterToday))
                        continue;

                    int extra = 0;
                    // Extends the block over following slots that are wholly free and inside the
                    // reminder limits; the first used or unsuitable slot ends it.
                    while (i + 1 + extra < day.Slots.Count)
                    {
                        var next = day.Slots[i + 1 + extra];
                        if (next.TimeUsedUp != 0 || next.NoOverload || !IsFreeAndSuitable(next, task, notBeforeToday, notAfterToday))
                            break;
                        extra++;
                    }

                    // Large tasks count a full 15 minutes for the first slot because they only
                    // start in empty slots.
                    int slotFreeMin = largeTask ? 15 : free;
                    // Example: 5 free minutes in the first slot and 3 more empty slots give 5 + 45
                    // = 50 minutes.
                    int capacityMinutes = slotFreeMin + (extra * 15);
                    var lastSlot = day.Slots[i + extra];
                    var adjacency = AnalyzeSameTaskOnDay(day, task, i, 1 + extra);
                    int minGap = MinGapToSameTaskRun(day, task, i, 1 + extra);

                    var candidate = new SlotBlockCandidate
                    {
                        Day = day,
                        Date = day.Date,
                        StartIdx = i,
                        SlotCount = 1 + extra,
                        FirstSlotFreeMinutes = slotFreeMin,
                        CapacityMinutes = capacityMinutes,
                        ExtendsExisting = adjacency.AdjacentLeft || adjacency.AdjacentRight,
                        AdjacentLeft = adjacency.AdjacentLeft,
                        AdjacentRight = adjacency.AdjacentRight,
                        GapSlotsLeft = adjacency.GapSlotsLeft,
                        GapSlotsRight = adjacency.GapSlotsRight,
                        RunsOnDay = adjacency.RunsOnDay,
                        DistMeetLeft  = s.DistToMeetingLeft,
                        DistMeetRight = lastSlot.DistToMeetingRight,
                        DistLunchLeft  = s.DistToLunchLeft,
                        DistLunchRight = lastSlot.DistToLunchRight,
                        MinGapSlotsSameTask = minGap,
                        DateContention = dateContention,
                    };

                    // Score the whole block.
                    candidate.Score = ScoreCandidate(task, candidate, day, ctx, null)
                                     + (s.TimeUsedUp > 0 ? 0.25 : 0.0); // nudge: filling existing buckets before fresh ones

                    if (candidate.CapacityMinutes > 0)
                        results.Add(candidate);
                }
            }

            return results;
        }

        private bool IsSlotSuitableForHead(TaskSlot slot, OutlookTask task, TimeSpan? notBefore, TimeSpan? notAfter)
        {
            if (notBefore.HasValue && slot.Start < notBefore.Value) return false;
            if (notAfter.HasValue && slot.End > notAfter.Value) return false;
            return true;
        }

        private bool IsFreeAndSuitable(TaskSlot slot, OutlookTask task, TimeSpan? notBefore, TimeSpan? notAfter)
        {
            if (slot.TimeUsedUp != 0) return false;
            if (slot.NoOverload) return false;
            return IsSlotSuitableForHead(slot, task, notBefore, notAfter);
        }

        // ---------------------------------------------------------------
        // Soft term primitives
        //
        // Pure helpers used by candidate scoring. Distances are in slots.
        // ---------------------------------------------------------------

        // Hyperbolic falloff: distance 0 → 1.0, falling as 1/(1+d); 0 at
        // 1,000,000 slots or more.
        private static double Falloff(int d)
        {
            // Large distances act as "no neighbour" sentinels and contribute nothing.
            if (d >= 1000000) return 0.0;
            return 1.0 / (1 + d);
        }

        // Category of the nearest occupied slot before startIdx (Left) or
        // after endIdx (Right) on the day, or null when there is none.
        private static string NearestOccupiedCategoryLeft(TaskDay day, int startIdx)
        {
            for (int i = startIdx - 1; i >= 0; i--)
                if (day.Slots[i].Tasks.Count > 0) return day.Slots[i].Tasks[0].Category ?? "";
            return null;
        }
        private static string NearestOccupiedCategoryRight(TaskDay day, int endIdx)
        {
            for (int i = endIdx + 1; i < day.Slots.Count; i++)
                if (day.Slots[i].Tasks.Count > 0) return day.Slots[i].Tasks[0].Category ?? "";
            return null;
        }

        // Whether the task already occupies any slot on the day.
        private static bool HasAnyOnDay(TaskDay day, OutlookTask task)
        {
            for (int i = 0; i < day.Slots.Count; i++)
                if (day.Slots[i].Tasks.Contains(task)) return true;
            return false;
        }

        // Falloff for spacing signals: 1/(1+d), or 0 when there is no such
        // neighbour (int.MaxValue).
        private static double FalloffLinear(int d)
        {
            // int.MaxValue marks a missing neighbour, which gives no signal rather than a tiny
            // one.
            if (d == int.MaxValue) return 0.0;
            return 1.0 / (1 + d);
        }
        
        // Strongest intensity among the tasks in a slot: 2 = high,
        // 1 = medium, 0 = low, -1 = empty or no intensity set. Any
        // high-intensity task makes the slot high.
        private static int SlotDominantIntensity(TaskSlot s)
        {
            if (s.Tasks == null || s.Tasks.Count == 0) return -1;
            bool anyMedium = false, anyLow = false;
            foreach (var t in s.Tasks)
            {
                if (t != null && t.Intensity == 2) return 2;
                if (t != null && t.Intensity == 1) anyMedium = true;
                if (t != null && t.Intensity == 0) anyLow = true;
            }
            // Medium outranks low; slots whose tasks have none of 0, 1 or 2 report -1 like empty
            // ones.
            return anyMedium ? 1 : (anyLow ? 0 : -1);
        }

        // Count of consecutive high-intensity slots directly left of
        // startIdx (or right of endIdx), up to scan; stops at the first
        // slot that is not high.
        
        private static int HighRunLeft(TaskDay day, int startIdx, int scan = 4)
        {
            int run = 0;
            for (int i = startIdx - 1; i >= 0 && run < scan; i--)
            {
                int di = SlotDominantIntensity(day.Slots[i]);
                if (di == 2) { run++; continue; }
                break;
            }
            return run;
        }
        private static int HighRunRight(TaskDay day, int endIdx, int scan = 4)
        {
            int run = 0;
            for (int i = endIdx + 1; i < day.Slots.Count && run < scan; i++)
            {
                int di = SlotDominantIntensity(day.Slots[i]);
                if (di == 2) { run++; continue; }
                break;
            }
            return run;
        }

        private static int LeftNeighborIntensity(TaskDay day, int startIdx)
        {
            if (startIdx <= 0) return -1;
            return SlotDominantIntensity(day.Slots[startIdx - 1]);
        }

        private static int RightNeighborIntensity(TaskDay day, int endIdx)
        {
            if (endIdx + 1 >= day.Slots.Count) return -1;
            return SlotDominantIntensity(day.Slots[endIdx + 1]);
        }

        private static double HighRunWeight(int run)
        {
            if (run <= 0) return 0.0;
            // Grows with the run but stays below 1. Example: runs of 1, 2 and 4 give 0.5, 0.67 and
            // 0.8.
            return (double)run / (run + 1);
        }

        // Penalty for a gap of gapSlots to another run of the same task:
        // magnitude by intensity, halving with distance. Returns 0 when
        // there is no such run (int.MaxValue).
        private static double AbaPenaltyByDistance(int gapSlots, int taskIntensity)
        {
            if (gapSlots == int.MaxValue) return 0.0;
            // Intensity → penalty magnitude weight: 2=2.0, 1=1.2, 0=0.8
            double penaltyMag = taskIntensity == 2 ? 2.0 : taskIntensity == 1 ? 1.2 : 0.8;
            // Half-life in slots: 6 for high, 4 for med/low.
            double halfLife = taskIntensity == 2 ? 6.0 : 4.0;
            // Example: a high-intensity task with a gap of 6 slots gets 2.0 * 0.5 = 1.0; a medium
            // one 4 slots away gets 1.2 * 0.5 = 0.6.
            double span = Math.Pow(0.5, gapSlots / halfLife);
            return penaltyMag * span;
        }
    }
}
