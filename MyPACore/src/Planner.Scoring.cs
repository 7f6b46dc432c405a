using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace MyPA
{
    public partial class Planner
    {
        /// <summary>
        /// The scoring function itself, with per-term traces for --explain.
        /// A null trace costs nothing: every term stays a plain addition.
        ///
        /// Terms:
        /// - urgency-weighted value of the slot, scaled by the task's deadline slack;
        /// - deadline contention on the candidate's date;
        /// - time-of-day and energy alignment with the task's intensity;
        /// - earliness, meeting and lunch boundaries, meeting buffer zones;
        /// - category clustering, packing, day headroom and coverage;
        /// - weekend, daily target overrun, same-task spacing,
        ///   neighbouring intensity and large-task contiguity.
        /// </summary>
        private double ScoreCandidate(
            OutlookTask task,
            SlotBlockCandidate c,
            TaskDay day,
            PlacementContext ctx,
            ScoreTrace trace = null)
        {
            double score = 0.0;
            double acc = 0.0;
            TaskDeadlineSlack slack = ctx != null ? ctx.SlackFor(task) : null;
            double spreadFreedom = slack != null ? slack.SpreadFreedom : 1.0;
            // Higher-value heavy work toward the front of its shrinking window
            score += UrgencyFrontload(task, c, spreadFreedom); acc = TraceTerm(trace, "urgency", score, acc);
            // Deadline contention: every contended day costs, scaled by how
            // freely the task can spread.
            score -= DeadlineContentionWeight * spreadFreedom * c.DateContention; acc = TraceTerm(trace, "contention", score, acc);
            // 4. Time-of-day energy reward aligning Intensity task levels to target hours
            int startHour = c.BlockStart.Hours;
            if (ctx != null && ctx.HasEnergyProfile)
            {
                bool isPeak = ctx.IsPeakHour(startHour);
                bool isDip = ctx.IsDipHour(startHour);

                if (task.Intensity == 2) // Heavy
                {
                    if (isPeak) score += 0.8;
                    if (isDip) score -= 0.8;
                }
                else if (task.Intensity == 0) // Light
                {
                    if (isDip) score += 0.4;
                    if (isPeak) score -= 0.3;
                }
            }
            else
            {
                if (task.Intensity == 2) // Heavy tasks prefer 8am-11am, then 11am-1pm (higher cognitive ability in the morning)
                {
                    if (startHour >= 8 && startHour < 11) score += 0.8;
                    else if (startHour >= 11 && startHour < 13) score += 0.4;

                    // Degradation for placing heavy tasks late (after 4pm)
                    if (startHour >= 16) score -= 0.4;
                }
                else if (task.Intensity == 0) // Light tasks prefer 2pm-5pm (relatively diminished cognitive capacity)
                {
                    if (startHour >= 14 && startHour < 17) score += 0.4;
                    else if (startHour >= 17) score += 0.2; // Use remaining day slack flexibly
                }
            }

            // 4b. Heavy work gets a small bonus on home days
            if (task.Intensity == 2 && day.Location == WorkLocation.Home) score += Math.Abs(0.2);

            acc = TraceTerm(trace, "time-of-day", score, acc);

            // 4c. Earliness: the day fills from the front.
            score += EarlinessBonus(
                c.BlockStart, day,
                task.Priority, task.MinutesNotScheduled);

            acc = TraceTerm(trace, "earliness", score, acc);

            // 5. Meeting Boundary avoidance (task-intensity-sensitive)
            if (task.Intensity >= 1)
            {
                double wRight = task.Intensity == 2 ? 0.9 : 0.3;
                double wLeft = task.Intensity == 2 ? 0.7 : 0.2;
                double wLunchR = task.Intensity == 2 ? 0.6 : 0.2;
                double wLunchL = task.Intensity == 2 ? 0.6 : 0.2;

                score -= wRight * Falloff(c.DistMeetRight);
                score -= wLeft  * Falloff(c.DistMeetLeft);
                score -= wLunchR * Falloff(c.DistLunchRight);
                score -= wLunchL * Falloff(c.DistLunchLeft);
            }
            acc = TraceTerm(trace, "boundaries", score, acc);

            // 5.5 Meeting buffer zone avoidance (halo around calendar appointments)
            if (c.SlotCount > 0)
            {
                int candidateSlots = c.SlotCount;
                if (task.MinutesNotScheduled > 0)
                {
                    // The piece is cut to the slots the remaining minutes actually need, so
                    // buffers past the task's end are not charged. Example: 40 minutes left in an
                    // 8-slot block checks ceil(40/15) = 3 slots.
                    int minutesNeeded = (int)Math.Ceiling(task.MinutesNotScheduled / 15.0);
                    candidateSlots = Math.Max(1, Math.Min(c.SlotCount, minutesNeeded));
                }
                int pre = 0;
                int post = 0;
                int slotEnd = Math.Min(c.StartIdx + candidateSlots, day.Slots.Count);
                for (int i = Math.Max(0, c.StartIdx); i < slotEnd; i++)
                {
                    if (day.Slots[i].PreBufferZone) pre++;
                    else if (day.Slots[i].PostBufferZone) post++;
                }
                score -= 6.0 * pre;
                score -= 4.0 * post;
            }

            acc = TraceTerm(trace, "meeting-buffers", score, acc);

            // 6. Category Clustering (priority-sensitive: Priority 2 and above resolves to weight 0)
            double priorityWeight = (task.Priority >= 2) ? 0.0 : 1.0;
            // Index of the block's last slot; a zero-slot candidate is treated as ending on its
            // start slot rather than one before it.
            int candEndIdx = c.StartIdx + Math.Max(0, c.SlotCount - 1);

            string leftCat = NearestOccupiedCategoryLeft(day, c.StartIdx) ?? "";
            string rightCat = NearestOccupiedCategoryRight(day, candEndIdx) ?? "";

            if (!string.IsNullOrEmpty(task.Category))
            {
                double catScore = 0.0;
                if (task.Category == leftCat) catScore += 0.3;
                if (task.Category == rightCat) catScore += 0.3;

                // Sandwich penalty: forms a sandwich with a neighboring category
                if (!string.IsNullOrEmpty(leftCat) && !string.IsNullOrEmpty(rightCat))
                {
                    // Any mismatch on either side costs 0.25, even when one side matches and has
                    // already earned its 0.3.
                    if (leftCat != task.Category || rightCat != task.Category)
                    {
                        catScore -= 0.25; // Breaks up a homogeneous category cluster!
                    }
                }

                score += priorityWeight * catScore;
            }
            acc = TraceTerm(trace, "category", score, acc);

            // 7. Packing (priority-sensitive)
            if (c.StartIdx > 0)
            {
                TaskSlot prevSlot = day.Slots[c.StartIdx - 1];
                if (prevSlot.TimeUsedUp > 0 && !prevSlot.IsAppointment && !prevSlot.IsLunch)
                {
                    score += priorityWeight * 0.2;
                }
            }
            acc = TraceTerm(trace, "packing", score, acc);

            // 8. Sqrt free-day headroom term
            // Also penalizes days that are over 85% or 75% packed
            int dayMinsFree = Math.Max(0, day.TotalMinutesAvailable);
            int dayTotalMins = day.Slots.Count * 15;
            // A day with no slots counts as fully packed (fracFree 0), so it also takes the 0.6
            // low-headroom penalty.
            double fracFree = dayTotalMins > 0 ? (dayMinsFree / (double)dayTotalMins) : 0.0;
            // The square root favours freeing up nearly full days. Example: 25% free adds 0.25,
            // 100% free adds only 0.5.
            score += 0.5 * Math.Sqrt(Math.Max(0.0, fracFree));

            // Penalty for low headroom (insufficient slack for other tasks)
            if (fracFree < 0.15) score -= 0.6;
            else if (fracFree < 0.25) score -= 0.3;
            acc = TraceTerm(trace, "day-headroom", score, acc);

            // 9. Coverage parity: prioritise candidates that can fit ALL remaining task minutes.
            // If a candidate cannot fit all remaining time, give a light proportional incentive.
            int remainingMins = Math.Max(0, task.MinutesNotScheduled);
            int neededMins = Math.Max(0, c.CapacityMinutes);
            if (remainingMins > 0 && neededMins > 0)
            {
                // Coverage is capped at 1, so a candidate larger than the remaining work earns no
                // more than one that fits it exactly.
                double coverage = Math.Min(1.0, neededMins / (double)remainingMins);
                score += 0.8 * coverage;

                // extra penalty to avoid fragmenting a big task into many tiny pieces
                if (neededMins < Math.Min(15, Math.Max(15, remainingMins * 0.2)))
                    score -= 0.2;
            }

            acc = TraceTerm(trace, "coverage", score, acc);

            // 10. Weekend penalty
            if (c.Date.DayOfWeek == DayOfWeek.Saturday || c.Date.DayOfWeek == DayOfWeek.Sunday)
                score -= 0.5;

            acc = TraceTerm(trace, "weekend", score, acc);

            // 11. Overrun penalty.
            // Day-target gate: time already allocated to this task on this
            // day plus the candidate should not exceed the daily target.
            int allocatedThisDay = GetAllocatedMinutesForTaskOnDay(day, task);
            int dayTarget = GetDailyTargetForTask(task, c.Date, _timescale, ctx?.Capacity);
            // Only the minutes this candidate would really book count toward the overrun: never
            // more than the remainder, the block or the daily target.
            int candMins = Math.Min(task.MinutesNotScheduled,
                Math.Min(c.CapacityMinutes, dayTarget));
            int overrun = allocatedThisDay + candMins - dayTarget;
            if (overrun < 0) overrun = 0;

            // Both day-target costs are scaled by spread freedom, so a task that is tight against
            // its deadline is barely held back from overfilling a day.
            score -= spreadFreedom * OverrunPenalty(overrun, _timescale);

            acc = TraceTerm(trace, "overrun", score, acc);

            // Day target already reached: the task can still be placed, at a cost
            if (allocatedThisDay >= dayTarget)
            {
                score -= spreadFreedom * 0.4;
            }
            acc = TraceTerm(trace, "day-target", score, acc);

            // 12. Aba penalty (anti alternating A-B-A) sensitive to task intensity
            score -= AbaPenaltyByDistance(c.MinGapSlotsSameTask, task.Intensity ?? 1);

            // Reward a wide gap from the same task's other pieces
            if (c.MinGapSlotsSameTask != int.MaxValue &&
                c.MinGapSlotsSameTask >= 12) // 12 slots = 3 hours
            {
                score += 0.2;
            }

            // 13. Local intensity mix (head-to-tail)
            int leftInt = LeftNeighborIntensity(day, c.StartIdx);
            int rightInt = RightNeighborIntensity(day, candEndIdx);
            int heavyRunLeft = HighRunLeft(day, c.StartIdx, 4);
            int heavyRunRight = HighRunRight(day, candEndIdx, 4);

            if (task.Intensity == 2) // HIGH intensity
            {
                // Strong burnout prevention
                if (leftInt == 2) score -= 0.8;
                if (rightInt == 2) score -= 0.8;

                // Penalty for high runs
                score -= 0.5 * HighRunWeight(heavyRunLeft);
                score -= 0.5 * HighRunWeight(heavyRunRight);

                // Small reward for buffering (not preferring, only when we're already a 'buffer')
                if (leftInt <= 1 && leftInt >= 0) score += 0.15;
                if (rightInt <= 1 && rightInt >= 0) score += 0.15;
            }
            else if (task.Intensity == 1) // MEDIUM intensity
            {
                // Buffer away from HIGH bookends
                if (leftInt == 2 || rightInt == 2) score += 0.25;

                // Mild repulsion toward LOW bookends
                if (leftInt == 1) score -= 0.15;
                if (rightInt == 1) score -= 0.15;
            }
            else if (task.Intensity == 0) // Light intensity
            {
                // Light work fills in around heavy neighbours; light next to
                // light is mildly discouraged
                if (leftInt == 2) score += DayFillForwardWeight;
                if (rightInt == 2) score += DayFillForwardWeight;
                if (leftInt == 0) score -= 0.10;
                if (rightInt == 0) score -= 0.10;
            }
            acc = TraceTerm(trace, "intensity-mix", score, acc);

            // 14. Large-task contiguity: reward blocks of several slots,
            //     penalize a single-slot piece
            if (IsLargeTask(task))
            {
                int swallows = Math.Max(1, c.CapacityMinutes / 15);
                // A sub-slot capacity still counts as one slot, so a large task's 10-minute
                // candidate takes the -1.2 penalty. The reward caps at 1.8 from four slots upward.
                if (swallows >= 2)
                    score += 0.6 * Math.Min(3, swallows - 1);
                else
                    score -= 1.2;
            }

            // The last trace's running total is not needed, so its return value is dropped.
            TraceTerm(trace, "large-contiguity", score, acc);
            return score;
        }

        private double UrgencyFrontload(
            OutlookTask task,
            SlotBlockCandidate c,
            double spreadFreedom)
        {
            // The span is at least one day, so a task starting and ending on the same date does
            // not divide by zero.
            double span = Math.Max(1.0, (task.DueDate.Date - task.StartDate.Date).TotalDays);
            // Nearness is 1 on the start date and falls to 0 at the due date. Dates past due clamp
            // to 0. The 0.75 power keeps mid-window days higher than a straight line would.
            double nearness = Math.Pow(Math.Max(0.0,
                (task.DueDate.Date - c.Date).TotalDays) / span, 0.75);
            // The amount term stays within 0.25..1, so even a nearly finished task keeps 70% of
            // the full boost (0.6 + 0.4 x 0.25).
            double amount = task.EstimatedMinutes > 0
                ? Math.Min(1.0,
                    Math.Max(0.25, task.MinutesNotScheduled / (double)task.EstimatedMinutes))
                : 1.0;
            // The boost runs from 0.72 with full freedom up to 1.2 with none.
            double valueBoost = (0.6 + 0.4 * (1.0 - spreadFreedom)) * 1.2;
            return valueBoost * nearness * (0.6 + 0.4 * amount);
        }
        private static int GetAllocatedMinutesForTaskOnDay(TaskDay day, OutlookTask task)
        {
            int total = 0;
            foreach (var slot in day.Slots)
            {
                if (slot.MinutesByTask != null &&
                    slot.MinutesByTask.TryGetValue(task, out int mins))
                {
                    total += mins;
                }
            }
            return total;
        }
        /// <summary>
        /// Daily target for a task on a date, rounded to a slot boundary.
        /// With a capacity profile the total is shared across the task's
        /// window in proportion to each day's free time.
        /// </summary>
        private static int GetDailyTargetForTask(OutlookTask task,
            DateTime date, int timescale,
            DayCapacityProfile capacity)
        {
            int total = task.CalculateTotalTimeToFill(timescale);
            // Despite its name, this counts days since the task's start date, not days left until
            // the due date.
            int daysLeft = (int)(date.Date - task.StartDate.Date).TotalDays;

            // Each day takes its share in proportion to the free time on offer.
            if (capacity != null)
            {
                var start = task.StartDate.Date;
                var due = task.DueDate.Date;
                // The span is inclusive of both ends: start and due on the same date gives 1.
                double span = Math.Max(1.0, (due - start).TotalDays + 1.0);

                double today = 0.0;
                double window = 0.0;
                for (var d = start; d <= due; d = d.AddDays(1.0))
                {
                    int free = capacity.FreeMinutesOn(d);
                    // Days with no free time add no weight to the window. If the requested date is
                    // one of them, it falls through to the flat daily split below.
                    if (free <= 0) continue;
                    // Weight each day's free time by the task's daily bias
                    double w = free * task.DailyBias(
                        (int)(d - start).TotalDays, span);
                    window += w;
                    if (d == date.Date) today = w;
                }

                if (window > 0.0 && today > 0.0)
                {
                    // Rounded to whole timescale units. Example: 300 total with today holding 0.3
                    // of the window gives 90 → round(6) x 15 = 90. The result is then clamped to
                    // between one slot and the whole total.
                    int share = (int)(Math.Round(total * (today / window) / timescale) * timescale);
                    return Math.Max(timescale, Math.Min(total, share));
                }
            }

            return Math.Max(timescale, task.CalculateDailyMinutesToFill(daysLeft, timescale));
        }
        private SameDayTaskContext AnalyzeSameTaskOnDay(TaskDay day, OutlookTask task, int startIdx, int slotCount)
        {
            var ctx = new SameDayTaskContext();
            int candEndIdx = startIdx + Math.Max(0, slotCount - 1);

            // Count blocks (contiguous runs) for this task on the day
            bool inBlock = false;
            int blocks = 0;
            for (int i = 0; i < day.Slots.Count; i++)
            {
                bool isThis = day.Slots[i].MinutesByTask != null &&
                              day.Slots[i].MinutesByTask.ContainsKey(task);
                // A run counts once however many slots it covers, so one contiguous block gives
                // RunsOnDay = 1.
                if (isThis && !inBlock) { inBlock = true; blocks++; }
                else if (!isThis && inBlock) { inBlock = false; }
            }
            ctx.RunsOnDay = blocks;

            ctx.AdjacentLeft = startIdx > 0 &&
                day.Slots[startIdx - 1].MinutesByTask != null &&
                day.Slots[startIdx - 1].MinutesByTask.ContainsKey(task);

            ctx.AdjacentRight = candEndIdx + 1 < day.Slots.Count &&
                day.Slots[candEndIdx + 1].MinutesByTask != null &&
                day.Slots[candEndIdx + 1].MinutesByTask.ContainsKey(task);

            // Gap to left
            int gapLeft = int.MaxValue;
            for (int i = startIdx - 1; i >= 0; i--)
            {
                if (day.Slots[i].MinutesByTask != null && day.Slots[i].MinutesByTask.ContainsKey(task))
                {
                    // The gap counts the empty slots between the pieces. An immediately adjacent
                    // piece gives 0.
                    gapLeft = startIdx - (i + 1);
                    break;
                }
            }
            ctx.GapSlotsLeft = gapLeft;

            // Gap to right
            int gapRight = int.MaxValue;
            for (int i = candEndIdx + 1; i < day.Slots.Count; i++)
            {
                if (day.Slots[i].MinutesByTask != null && day.Slots[i].MinutesByTask.ContainsKey(task))
                {
                    gapRight = i - (candEndIdx + 1);
                    break;
                }
            }
            ctx.GapSlotsRight = gapRight;

            return ctx;
        }
        private int AllocateBlockAcrossSlots(TaskDay day, OutlookTask task, int startIdx, int minutes,
            int headFreeOverride = -1, bool wholeSlotsOnly = false)
        {
            if (minutes <= 0) return 0;

            // Large tasks never scavenge partial slots: every piece starts
            // on an empty slot and spans whole slots.
            if (IsLargeTask(task)) wholeSlotsOnly = true;

            int minutesLeft = minutes;
            // A whole-slot run below 15 minutes would book nothing; it returns 0 before any slot
            // is touched.
            if (wholeSlotsOnly && minutesLeft < 15) return 0;

            for (int i = startIdx; i < day.Slots.Count && minutesLeft > 0; i++)
            {
                TaskSlot slot = day.Slots[i];
                int cap = Math.Max(0, 15 - slot.TimeUsedUp);
                bool isHead = i == startIdx;

                if (wholeSlotsOnly)
                {
                    // Only empty slots are used, and nothing else shares them
                    if (slot.TimeUsedUp != 0) break;
                    cap = 15;
                }
                else
                {
                    // Past the head, never run into a slot that is already
                    // used or closed to others
                    if (!isHead && (slot.TimeUsedUp != 0 || slot.NoOverload)) break;
                    if (isHead && headFreeOverride >= 0)
                        cap = Math.Min(cap, headFreeOverride);
                    if (!isHead) cap = 15;
                }
                if (cap <= 0) break;

                int take;
                if (wholeSlotsOnly)
                {
                    if (minutesLeft < 15) break;
                    take = 15;
                }
                else
                {
                    take = Math.Min(cap, minutesLeft);
                }

                if (!string.IsNullOrEmpty(task.Category))
                {
                    if (slot.Categories == null) slot.Categories = new List<string>();
                    if (slot.Categories?.Contains(task.Category) != true)
                        slot.Categories.Add(task.Category);
                }
                if (slot.Tasks == null) slot.Tasks = new List<OutlookTask>();
                slot.Tasks.Add(task);

                if (slot.MinutesByTask == null) slot.MinutesByTask = new Dictionary<OutlookTask, int>();
                slot.MinutesByTask.TryGetValue(task, out int prev);
                slot.MinutesByTask[task] = prev + take;

                // Capped at 15 so that overlapping takes in the head slot never report more than a
                // full slot used.
                slot.TimeUsedUp = Math.Min(15, slot.TimeUsedUp + take);

                // Only a complete slot is barred from others; a run that
                // stops mid-way leaves the remainder allocatable too
                if (slot.TimeUsedUp >= 15) slot.NoOverload = true;

                // Written back into the list in case TaskSlot is a value type, so the changes
                // above persist.
                day.Slots[i] = slot;
                minutesLeft -= take;

                // A partial take past the head slot ends the run
                if (!isHead && !wholeSlotsOnly && take < 15) break;
            }

            // Returns the minutes actually booked, which can be fewer than requested. Callers
            // compare this with the request to detect a shortfall.
            return minutes - minutesLeft;
        }
        private int DetermineDailyQuantumForSlots(
            OutlookTask task,
            int remaining,
            DateTime date,
            PlacementContext ctx,
            TaskDay day)
        {
            // Use heatmap to clamp quantum so large tasks spread evenly
            var heat = ctx?.HeatExtraPerLarge;
            var slack = ctx?.SlackFor(task);

            int baseDailyTarget = GetDailyTargetForTask(task, date, _timescale, ctx?.Capacity);

            // A small remainder that fits in today's free time is taken whole.
            if (remaining <= 180 && baseDailyTarget < remaining)
            {
                int freeToday = day != null ? Math.Max(0, day.TotalMinutesAvailable) : remaining;
                if (freeToday >= remaining) baseDailyTarget = remaining;
            }

            // Deadline-critical work (low spread freedom) takes more of
            // the day's free time; heat still caps large tasks.
            double spreadFreedom = slack?.SpreadFreedom ?? 1.0;
            if (spreadFreedom < 1.0)
            {
                int freeToday = day != null ? Math.Max(0, day.TotalMinutesAvailable) : remaining;
                int freedomCap = freeToday;
                if (IsLargeTask(task) && heat != null &&
                    heat.TryGetValue(date.Date, out int cap2) && cap2 > 0)
                {
                    // Interpolates between the heat cap (freedom 1) and all of today's free time
                    // (freedom 0). Example: free 240, heat 60, freedom 0.5 → 150.
                    freedomCap = (int)Math.Round(
                        freeToday + (Math.Min(cap2, freeToday) - freeToday) * spreadFreedom);
                }

                int cap = Math.Min(remaining, Math.Max(baseDailyTarget, freedomCap));
                if (cap > baseDailyTarget)
                    baseDailyTarget += (int)Math.Round((cap - baseDailyTarget) * (1.0 - spreadFreedom));
            }
            if (IsLargeTask(task))
            {
                // Whole slots only
                if (remaining >= 15)
                    baseDailyTarget = Math.Max(15, 15 * (baseDailyTarget / 15));
                else
                    baseDailyTarget = remaining; // sub-slot tail rides along untouched
            }

            // Never more than remains, so the small-tail case and the rounding never overshoot.
            return Math.Min(remaining, baseDailyTarget);
        }
        private Dictionary<DateTime, int> BuildSlotsHeatmap(
    IList<TaskDay> days,
    IList<OutlookTask> tasks,
    int taskSetId)
        {
            var heat = new Dictionary<DateTime, int>();

            foreach (var day in days)
            {
                int freeMins = Math.Max(0, day.TotalMinutesAvailable);
                // Only large tasks of this task set that still have unscheduled minutes and whose
                // start-to-due window covers the day are counted.
                int largeCompUnscheduled = tasks.Count(t =>
                    t.TaskSetId == taskSetId &&
                    t.MinutesNotScheduled > 0 &&
                    t.EstimatedMinutes >= LargeTaskThresholdMins &&
                    t.StartDate.Date <= day.Date &&
                    day.Date <= t.DueDate.Date);

                if (largeCompUnscheduled <= 0 || freeMins == 0)
                {
                    heat[day.Date] = 0;
                    continue;
                }

                // Even share of remaining free minutes per due large task,
                // rounded to whole slots
                int step = (int)(Math.Round(freeMins / (double)largeCompUnscheduled / 15.0) * 15);
                if (step <= 0) step = 15;
                heat[day.Date] = Math.Min(step, freeMins);
            }

            return heat;
        }
        internal IReadOnlyList<string> RepairTraces => _repairTraces;
        /// <summary>
        /// Local repair after the greedy pass: reorder adjacent blocks and
        /// relocate blocks from costly days while that improves the
        /// measured schedule quality. Rejected moves restore their slots.
        /// </summary>
        private void RepairSchedule(
            IList<TaskDay> days, IList<OutlookTask> tasks, PlacementContext ctx)
        {
            if (days == null || days.Count == 0 || tasks == null || tasks.Count == 0) return;

            var ledger = new QualityLedger(days, tasks, _lastPlan);
            var current = ledger.Total;
            int moves = 0;

            bool improvedAny = true;
            // Each pass commits at most one move and then restarts, because a committed change
            // alters the pairs and block lists built from the old slots.
            while (improvedAny && moves < MaxRepairMoves)
            {
                improvedAny = false;

                // Reorders first: the same minutes in a better order
                foreach (var pair in ConsecutivePairs(days, tasks))
                {
                    if (moves >= MaxRepairMoves) break;
                    if (!TryReorderPair(pair.Key, pair.Value, days, ledger, current, out var after)) continue;
                    RecordRepair($"reordered '{pair.Value.Task.Title}' before '{pair.Key.Task.Title}' " +
                        $"on {pair.Key.Date:ddd dd MMM}", current, after);
                    current = after;
                    moves++;
                    improvedAny = true;
                    break;
                }
                // Relocations are tried only after a full pass finds no reorder that helps.
                if (improvedAny) continue;

                foreach (var block in BlocksWorthMoving(days, tasks))
                {
                    if (moves >= MaxRepairMoves) break;
                    if (!TryRelocateBlock(block, days, ledger, ctx, current, out var after)) continue;
                    RecordRepair(string.Format(CultureInfo.InvariantCulture,
                        "moved {0}m of '{1}' off {2:ddd dd MMM}", block.Minutes, block.Task.Title, block.Date),
                        current, after);
                    current = after;
                    moves++;
                    improvedAny = true;
                    break;
                }
            }
            if (moves > 0)
                Logger.LogVerbose(
                    $"Repair made {moves} move(s); schedule quality now {current}");
        }

        private void RecordRepair(string what, ScheduleQuality before, ScheduleQuality after)
        {
            // Traces stop growing once full; moves beyond the limit are still applied, just not
            // recorded.
            if (_repairTraces.Count >= MaxPlacementTraces) return;
            _repairTraces.Add(string.Format(CultureInfo.InvariantCulture,
                "{0}: {1:0.000} -> {2:0.000}", what, before.Total, after.Total));
        }

        /// <summary>
        /// Adjacent blocks of different tasks in time order, per day,
        /// with only free slots between them.
        /// </summary>
        private static List<KeyValuePair<ScheduledBlock, ScheduledBlock>> ConsecutivePairs(
            IList<TaskDay> days, IList<OutlookTask> tasks)
        {
            var pairs = new List<KeyValuePair<ScheduledBlock, ScheduledBlock>>();
            foreach (var perDay in ScheduleQuality.EnumerateBlocks(days, tasks).GroupBy(b => b.Date))
            {
                var day = days.FirstOrDefault(d => d.Date == perDay.Key);
                if (day == null) continue;
                var ordered = perDay.OrderBy(b => b.StartIndex).ToList();
                for (int i = 1; i < ordered.Count; i++)
                {
                    var first = ordered[i - 1];
                    var second = ordered[i];
                    // Two pieces of the same task are never swapped, since swapping them changes
                    // nothing.
                    if (ReferenceEquals(first.Task, second.Task)) continue;
                    if (!IsClearBetween(day, first, second)) continue;
                    pairs.Add(new KeyValuePair<ScheduledBlock, ScheduledBlock>(first, second));
                }
            }
            return pairs;
        }

        /// <summary>
        /// A block must end before a reminder on the due date and must not
        /// start before a reminder on the start date.
        /// </summary>
        internal bool FitsWithinReminder(OutlookTask task, TaskDay day,
            int startIdx, int slots)
        {
            if (task?.ReminderTime == null) return true;
            if (day?.Slots == null) return false;
            // A range outside the day is rejected even for a task with no reminder? No: a
            // reminderless task returns true above without any range check.
            if (startIdx < 0 || slots <= 0 || startIdx + slots > day.Slots.Count) return false;

            DateTime reminder = task.ReminderTime.Value;
            DateTime slotDay = day.Date.Date;

            // The end limit applies only when both the slot day and the reminder date fall on the
            // due date. A reminder on any other date constrains nothing.
            if (slotDay == task.DueDate.Date &&
                reminder.Date == task.DueDate.Date &&
                day.Slots[startIdx + slots - 1].End > reminder.TimeOfDay)
                return false;

            if (slotDay == task.StartDate.Date &&
                reminder.Date == task.StartDate.Date &&
                day.Slots[startIdx].Start < reminder.TimeOfDay)
                return false;

            return true;
        }

        private static bool IsClearBetween(TaskDay day, ScheduledBlock first, ScheduledBlock second)
        {
            // Scanning starts after the slots the first block covers, ceil(minutes/15). Example:
            // 40 minutes at index 4 → checks from index 7.
            for (int i = first.StartIndex + (int)Math.Ceiling(first.Minutes / 15.0); i < second.StartIndex; i++)
                if (day.Slots[i].TimeUsedUp != 0) return false;
            return true;
        }

        private static int PriorityOf(OutlookTask task) => task == null ? 0 : task.Priority;

        private bool TryReorderPair(ScheduledBlock first, ScheduledBlock second,
            IList<TaskDay> days, QualityLedger ledger, ScheduleQuality current, out ScheduleQuality after)
        {
            after = current;
            // Never let the more important work wait behind the less:
            // the later block may move forward only if its priority is
            // at least that of the earlier one
            if (PriorityOf(second.Task) < PriorityOf(first.Task)) return false;

            var day = days.FirstOrDefault(d => d.Date == first.Date);
            if (day == null) return false;

            int firstSlots = (int)Math.Ceiling(first.Minutes / 15.0);
            int secondSlots = (int)Math.Ceiling(second.Minutes / 15.0);

            // Reminders are checked for both new positions before any slot is touched, so an
            // ill-fitting swap costs no lift and restore.
            if (!FitsWithinReminder(first.Task, day, first.StartIndex + secondSlots, firstSlots)) return false;
            if (!FitsWithinReminder(second.Task, day, first.StartIndex, secondSlots)) return false;

            var liftedSecond = LiftBlockOut(day, second.Task, second.StartIndex, second.Minutes);
            if (liftedSecond == null) return false;
            var liftedFirst = LiftBlockOut(day, first.Task, first.StartIndex, first.Minutes);
            // The first lift failed after the second succeeded, so the second block is put back
            // before giving up.
            if (liftedFirst == null) { PutBlockBack(liftedSecond); return false; }

            int start = first.StartIndex;
            // The first block starts right after the slots the second now takes, closing any free
            // gap that was between them.
            int firstStarts = (int)Math.Ceiling(second.Minutes / 15.0);
            // A shortfall fails the swap instead of spilling into the
            // next slot and out of this block
            int placedSecond = AllocateBlockAcrossSlots(day, second.Task, start, second.Minutes,
                headFreeOverride: 15, wholeSlotsOnly: IsLargeTask(second.Task));
            int placedFirst = placedSecond == second.Minutes
                ? AllocateBlockAcrossSlots(day, first.Task, start + firstStarts, first.Minutes,
                    headFreeOverride: 15, wholeSlotsOnly: IsLargeTask(first.Task))
                : 0;

            if (placedSecond == second.Minutes && placedFirst == first.Minutes &&
                ledger.TotalIfChanged(day, null) < current.Total - RepairMinimumGain)
            {
                after = ledger.Commit(day, null);
                return true;
            }

            // Any shortfall or non-improvement: put the slots back exactly
            if (placedFirst > 0) LiftBlockOut(day, first.Task, start + firstStarts, placedFirst);
            if (placedSecond > 0) LiftBlockOut(day, second.Task, start, placedSecond);
            PutBlockBack(liftedFirst);
            PutBlockBack(liftedSecond);
            return false;
        }

        private List<ScheduledBlock> BlocksWorthMoving(IList<TaskDay> days, IList<OutlookTask> tasks)
        {
            var tasksSet = new HashSet<OutlookTask>(tasks);
            var costly = new Dictionary<DateTime, double>();
            foreach (var day in days)
            {
                var dq = ScheduleQuality.MeasureDay(day, tasksSet, _lastPlan);
                if (dq.Total > 0.0) costly[day.Date] = dq.Total;
            }
            if (costly.Count == 0) return new List<ScheduledBlock>();

            // The costliest days come first, and within a day the smallest blocks, which are
            // likeliest to fit elsewhere.
            return ScheduleQuality.EnumerateBlocks(days, tasks)
                .Where(b => costly.ContainsKey(b.Date))
                .OrderByDescending(b => costly[b.Date])
                .ThenBy(b => b.Minutes)
                .ToList();
        }

        // A day the task may be placed on: inside its start-to-due window and with slots.
        private static bool IsDayOpenFor(OutlookTask task, TaskDay day) =>
            task != null && day != null && day.Slots.Count > 0 &&
            day.Date >= task.StartDate.Date && day.Date <= task.DueDate.Date;

        // How much of the day is still free, from 0 (full) to 1 (empty); days with the most room
        // are tried first.
        private static double DayFillForwardMetric(TaskDay day, PlacementContext ctx) =>
            day.Slots.Count == 0 ? 0.0 : day.TotalMinutesAvailable / (double)(day.Slots.Count * 15);

        // The candidate holds at least the task's minimum chunk.
        private static bool HitsMinimum(OutlookTask task, TaskDay day, SlotBlockCandidate candidate) =>
            candidate != null && candidate.CapacityMinutes >= MinChunkMinutes(task);

        /// <summary>
        /// Try to move a block to one of up to four other days, using at
        /// most three candidates per day. A move is committed only if the
        /// measured schedule quality improves; otherwise the slots are
        /// restored.
        /// </summary>
        private bool TryRelocateBlock(ScheduledBlock block, IList<TaskDay> days, QualityLedger ledger,
            PlacementContext ctx, ScheduleQuality current, out ScheduleQuality after)
        {
            after = current;
            var byDate = days.FirstOrDefault(d => d.Date == block.Date);
            if (byDate == null) return false;

            // Urgent priority work only moves to earlier days.
            bool onlyEarlier = IsUrgentPriorityWork(block.Task, ctx);

            var source = days
                .Where(d => d.Date != block.Date)
                .Where(d => IsDayOpenFor(block.Task, d))
                .Where(d => !onlyEarlier || d.Date < block.Date);

            // Only the four best-ranked days are tried, which bounds the cost of each attempt.
            foreach (var target in source.OrderByDescending(d => DayFillForwardMetric(d, ctx)).Take(4))
            {
                var candidates = BuildSlotBlockCandidates(block.Task, new[] { target }, ctx)
                    .Where(c => HitsMinimum(block.Task, target, c))
                    .Where(c => FitsWithinReminder(block.Task, target, c.StartIdx, c.SlotCount))
                    .Where(c => c.BlockStart < block.Start + TimeSpan.FromMinutes(block.Minutes) || c.BlockEnd > block.Start)
                    .OrderByDescending(c => c.Score).Take(3).ToList();

                foreach (var candidate in candidates)
                {
                    var lifted = LiftBlockOut(byDate, block.Task, block.StartIndex, block.Minutes);
                    if (lifted == null) return false;

                    int placed = AllocateBlockAcrossSlots(target, block.Task, candidate.StartIdx, block.Minutes,
                        headFreeOverride: candidate.FirstSlotFreeMinutes,
                        wholeSlotsOnly: IsLargeTask(block.Task));

                    if (placed == block.Minutes &&
                        ledger.TotalIfChanged(byDate, target) < current.Total - RepairMinimumGain)
                    {
                        after = ledger.Commit(byDate, target);
                        return true;
                    }

                    if (placed > 0) LiftBlockOut(target, block.Task, candidate.StartIdx, placed);
                    PutBlockBack(lifted);
                }
            }
            return false;
        }
    }
}
