using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MyPA
{
    /// <summary>
    /// The cost of one schedule: every way in which a plan is judged worse than it could be. <see cref="RescheduleOptimizer"/> minimises it.
    ///
    /// <para>Each term is in hours of remaining work and corresponds to an observation about the schedule rather than an implementation detail, so
    /// the weights read as judgements:</para>
    ///
    /// <list type="bullet">
    /// <item><description><b>Unplaced work</b> (10): task-hours the scheduler could not find anywhere to put. Dominating everything else guarantees
    /// a placement is never traded away for a prettier arrangement.</description></item>
    /// <item><description><b>Saturation</b> (1): time used beyond <see cref="SaturationThreshold"/> of a day, quadratic in the overflow.</description></item>
    /// <item><description><b>Context switching</b> (1): the number of distinct tasks on a day in excess of
    /// <see cref="ComfortableTasksPerDay"/>, quadratic.</description></item>
    /// <item><description><b>Fragmentation</b> (0.5, plus 0.25 per extra time on a day already holding that task): work too thinly divided, measured
    /// against <see cref="UsefulBlockMinutes"/> and by the number of separate pieces of one task.</description></item>
    /// <item><description><b>Short deep work</b> (0.5): deep work scheduled in a block under <see cref="DeepWorkBlockMinutes"/>.</description></item>
    /// <item><description><b>Overlong sessions</b> (0.75): continuous work beyond <see cref="SessionMinutes"/>.</description></item>
    /// <item><description><b>Sessions too close</b> (0.5): sessions on the same task separated by less than
    /// <see cref="MinimumBreakMinutes"/>.</description></item>
    /// <item><description><b>Churn</b> (0.3): a task moved to a different day than in the previous plan.</description></item>
    /// </list>
    ///
    /// <para><see cref="Add"/> folds another measurement into this one, which is how per-day entries turn into one number for ranking a
    /// pass.</para>
    /// </summary>
    public sealed class ScheduleQuality
    {
        /// <summary>Fraction of a day above which additional work counts as saturation.</summary>
        public const double SaturationThreshold = 0.85;

        /// <summary>Distinct tasks a day can hold before context switching counts against it.</summary>
        public const int ComfortableTasksPerDay = 5;

        /// <summary>A block shorter than this is fragmentation rather than work.</summary>
        public const int UsefulBlockMinutes = 30;

        /// <summary>Deep work shorter than this is penalised.</summary>
        public const int DeepWorkBlockMinutes = 60;

        /// <summary>Continuous work beyond this is an overlong session.</summary>
        public const int SessionMinutes = 180;

        /// <summary>Sessions on one task closer together than this are penalised—no mental reset between them.</summary>
        public const int MinimumBreakMinutes = 45;

        /// <summary>Task-hours not scheduled weigh this much—far more than anything else, so placement always wins.</summary>
        public const double UnplacedWeight = 10.0;

        public const double SaturationWeight = 1.0;
        public const double ContextSwitchWeight = 1.0;
        public const double CrumbWeight = 0.5;
        public const double SameDaySplitWeight = 0.25;
        public const double ShortDeepWorkWeight = 0.5;
        public const double OverlongSessionWeight = 0.75;
        public const double SessionsTooCloseWeight = 0.5;
        public const double ChurnWeight = 0.3;

        /// <summary>Hours of work that could not be placed, weighted up.</summary>
        public double Unplaced { get; private set; }

        public double Saturation { get; private set; }
        public double ContextSwitching { get; private set; }
        public double Fragmentation { get; private set; }
        public double ShortDeepWork { get; private set; }
        public double OverlongSessions { get; private set; }
        public double SessionsTooClose { get; private set; }
        public double Churn { get; private set; }

        /// <summary>The comparable number: every term added together.</summary>
        public double Total
        {
            get
            {
                return Unplaced + Saturation + ContextSwitching + Fragmentation + ShortDeepWork + OverlongSessions + SessionsTooClose + Churn;
            }
        }

        /// <summary>Adds <paramref name="other"/>'s terms to this one's.</summary>
        public void Add(ScheduleQuality other)
        {
            if (other == null)
                return;
            Unplaced += other.Unplaced;
            Saturation += other.Saturation;
            ContextSwitching += other.ContextSwitching;
            Fragmentation += other.Fragmentation;
            ShortDeepWork += other.ShortDeepWork;
            OverlongSessions += other.OverlongSessions;
            SessionsTooClose += other.SessionsTooClose;
            Churn += other.Churn;
        }

        public override string ToString()
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "total {0:0.00} (unplaced {1:0.00}, saturation {2:0.00}, switching {3:0.00}, fragmentation {4:0.00}, short deep work {5:0.00}, overlong {6:0.00}, sessions too close {7:0.00}, churn {8:0.00})",
                Total, Unplaced, Saturation, ContextSwitching, Fragmentation, ShortDeepWork, OverlongSessions, SessionsTooClose, Churn);
        }

        /// <summary>
        /// Every block of work in the plan, with adjacent slots on one task for one day counted once.
        ///
        /// <para>That merge matters: a two-hour block built from four consecutive half-hour slots is one decision and one interruption. Counting the
        /// slots would make any task that needs a full slot register as maximally fragmented.</para>
        ///
        /// <para>Only tasks in <paramref name="tasks"/> are enumerated.</para>
        /// </summary>
        public static List<ScheduledBlock> EnumerateBlocks(IEnumerable<TaskDay> days, IEnumerable<OutlookTask> tasks)
        {
            var blocks = new List<ScheduledBlock>();
            // Membership is checked once per slot entry, so the task list becomes a set; entries
            // for tasks outside it never start or extend a block.
            var owned = new HashSet<OutlookTask>(tasks as IList<OutlookTask> ?? tasks.ToList());
            var endingOn = new Dictionary<OutlookTask, ScheduledBlock>();

            // Days are walked in date order and open blocks are cleared at each new day, so a
            // block never runs past midnight into the next day.
            foreach (var day in days.OrderBy(d => d.Date))
            {
                endingOn.Clear();
                for (int s = 0; s < day.Slots.Count; s++)
                {
                    var slot = day.Slots[s];
                    // Closing tasks are gathered first and removed afterwards, because a
                    // dictionary cannot be changed while its keys are being enumerated.
                    var carried = new List<OutlookTask>();
                    foreach (var open in endingOn.Keys)
                    {
                        int minutes;
                        // A task with no entry, or with zero or negative minutes, in this slot
                        // ends its open block. A later slot on the same day then starts a new
                        // block.
                        if (slot.MinutesByTask == null || !slot.MinutesByTask.TryGetValue(open, out minutes) || minutes <= 0)
                            carried.Add(open);
                    }
                    foreach (var task in carried)
                        endingOn.Remove(task);

                    // A slot with no task map has already closed every open block above, and it
                    // adds nothing.
                    if (slot.MinutesByTask == null)
                        continue;

                    foreach (var entry in slot.MinutesByTask)
                    {
                        if (entry.Value <= 0 || !owned.Contains(entry.Key))
                            continue;

                        ScheduledBlock block;
                        // A task still open from the previous slot adds to the same block. For
                        // example, four 30-minute slots in a row give one 120-minute block.
                        if (!endingOn.TryGetValue(entry.Key, out block))
                        {
                            block = new ScheduledBlock
                            {
                                Task = entry.Key,
                                Date = day.Date,
                                StartIndex = s,
                                Start = slot.Start,
                                Minutes = 0
                            };
                            blocks.Add(block);
                            endingOn[entry.Key] = block;
                        }
                        block.Minutes += entry.Value;
                    }
                }
            }

            // Blocks are added in slot order within each day. The final sort puts the result
            // strictly in date and start order for the caller.
            return blocks.OrderBy(b => b.Date).ThenBy(b => b.Start).ToList();
        }

        /// <summary>Measures a whole plan. <paramref name="previous"/> enables the churn term; without it nothing is judged against a baseline.</summary>
        public static ScheduleQuality Measure(IEnumerable<TaskDay> days, IEnumerable<OutlookTask> tasks, PlanSnapshot previous = null)
        {
            var dayList = days as IList<TaskDay> ?? days.ToList();
            var taskList = tasks as IList<OutlookTask> ?? tasks.ToList();
            var owned = new HashSet<OutlookTask>(taskList);
            // Unplaced work covers the whole task set and is counted once. The day terms are then
            // added on top.
            var quality = MeasureUnplaced(taskList);
            quality.Add(MeasureCore(dayList, owned, previous));
            return quality;
        }

        /// <summary>Just the unplaced-work term, over a whole task set. One number per task, so this is cheap and is how the schedule's unplaced work is
        /// kept live on the <see cref="QualityLedger"/> as moves are made and unmade.</summary>
        public static ScheduleQuality MeasureUnplaced(IEnumerable<OutlookTask> tasks)
        {
            // Negative unscheduled minutes are clamped to zero. For example, 90 unplaced minutes
            // give 10 × 90 / 60 = 15.
            return new ScheduleQuality { Unplaced = UnplacedWeight * tasks.Sum(t => Math.Max(0, t.MinutesNotScheduled)) / 60.0 };
        }

        /// <summary>Just the terms that one day decides—saturation, context switching, fragmentation, deep work, session length and churn. Unplaced
        /// work spans more than one day and is left out; the ledger keeps that total itself.</summary>
        public static ScheduleQuality MeasureDay(TaskDay subject, ISet<OutlookTask> owned, PlanSnapshot previous = null)
        {
            // A null day contributes an all-zero measurement, so callers can sum without checking.
            return subject == null ? new ScheduleQuality() : MeasureCore(new[] { subject }, owned, previous);
        }

        private static ScheduleQuality MeasureCore(IList<TaskDay> dayList, ISet<OutlookTask> owned, PlanSnapshot previous)
        {
            var quality = new ScheduleQuality();

            // Capacity is the total length of the day's slots. Overflow beyond the threshold is normalised so that a completely full day scores one.
            foreach (var day in dayList)
            {
                int capacity = 0;
                int used = 0;
                var tasksSeen = new HashSet<OutlookTask>();
                foreach (var slot in day.Slots)
                {
                    // Slot length is truncated to whole minutes. Time used is clamped to
                    // 0..length, so no slot can report more than full.
                    int length = (int)(slot.End - slot.Start).TotalMinutes;
                    capacity += length;
                    used += Math.Max(0, Math.Min(length, slot.TimeUsedUp));
                    if (slot.MinutesByTask != null)
                    {
                        foreach (var entry in slot.MinutesByTask)
                            if (entry.Value > 0 && owned.Contains(entry.Key))
                                tasksSeen.Add(entry.Key);
                    }
                }

                // A day with no slot time has nothing to saturate and would divide by zero, so it
                // is skipped.
                if (capacity == 0)
                    continue;

                // Use at 95% gives over = 0.10, and the penalty is (0.10 / 0.15)² ≈ 0.44. A
                // completely full day gives (0.15 / 0.15)² = 1.
                double over = (double)used / capacity - SaturationThreshold;
                if (over > 0)
                    quality.Saturation += SaturationWeight * over * over / (1.0 - SaturationThreshold) / (1.0 - SaturationThreshold);

                // Seven distinct tasks give excess 2, so the penalty is 2² / 5² = 0.16. Ten tasks
                // give exactly 1.
                int excess = tasksSeen.Count - ComfortableTasksPerDay;
                if (excess > 0)
                    quality.ContextSwitching += ContextSwitchWeight * excess * excess / (ComfortableTasksPerDay * ComfortableTasksPerDay);
            }

            var blocks = EnumerateBlocks(dayList, owned);
            foreach (var block in blocks)
            {
                // A block under 30 minutes adds a flat amount, but only when the task's estimate
                // is longer than the block. A task that is simply short is not treated as
                // fragmented.
                if (block.Minutes < UsefulBlockMinutes && block.Minutes < block.Task.EstimatedMinutes)
                    quality.Fragmentation += ShortDeepWorkWeight;

                // A 240-minute block is 60 minutes over, which adds 0.75 × 60 / 180 = 0.25.
                if (block.Minutes > SessionMinutes)
                    quality.OverlongSessions += OverlongSessionWeight * (block.Minutes - SessionMinutes) / SessionMinutes;

                // Churn applies only to tasks the previous plan knew about and did not hold on
                // this date. New tasks never count as moved.
                if (previous != null && previous.Knew(block.Task) && !previous.Held(block.Task, block.Date))
                    quality.Churn += ChurnWeight;

                // A 30-minute deep-work block adds half the weight: 1 − 30 / 60 = 0.5.
                if (block.Task.Intensity == (int)TaskIntensity.High && block.Minutes < DeepWorkBlockMinutes)
                    quality.ShortDeepWork += CrumbWeight * (1 - (double)block.Minutes / DeepWorkBlockMinutes);
            }

            // Splits on one day, and work too close together.
            foreach (var byTaskDay in blocks.GroupBy(b => new { b.Task, b.Date }))
            {
                // The number of extra pieces of one task on one day. A single block costs nothing
                // here.
                int pieces = byTaskDay.Count() - 1;
                if (pieces <= 0)
                    continue;

                int minutes = byTaskDay.Sum(b => b.Minutes);
                // When the day's total for the task is within one session, splitting it is pure
                // fragmentation. Only longer totals are judged on the breaks between pieces.
                if (minutes <= SessionMinutes)
                {
                    quality.Fragmentation += SameDaySplitWeight * pieces;
                    continue;
                }

                var ordered = byTaskDay.OrderBy(b => b.Start).ToList();
                for (int i = 1; i < ordered.Count; i++)
                {
                    // The gap runs from the end of the earlier block to the start of the next. A
                    // 60-minute block at 9:00 followed by one at 10:30 leaves a 30-minute gap,
                    // costing 0.5 × 15 / 45 ≈ 0.17.
                    int gap = (int)(ordered[i].Start - ordered[i - 1].Start).TotalMinutes - ordered[i - 1].Minutes;
                    if (gap < MinimumBreakMinutes)
                        quality.SessionsTooClose += SessionsTooCloseWeight * (MinimumBreakMinutes - Math.Max(0, gap)) / MinimumBreakMinutes;
                }
            }

            return quality;
        }
    }

    /// <summary>
    /// A schedule's quality broken down by day, kept current as the optimiser makes and unmakes a move. Only the one or two days a move actually
    /// touches are re-measured here; everything else is already counted.
    ///
    /// <para>The one number it cannot keep per day is unplaced work, which is recounted in full every time. See <see cref="TotalIfChanged"/> and
    /// <see cref="Commit"/>, which both fold it in the same way round.</para>
    /// </summary>
    internal sealed class QualityLedger
    {
        private readonly IList<TaskDay> _days;
        private readonly IList<OutlookTask> _tasks;
        private readonly HashSet<OutlookTask> _owned;
        private readonly PlanSnapshot _previous;

        // The measurement as of the last rebuild.
        private ScheduleQuality _total;

        // Cached per-day measurements, keyed by date.
        private readonly Dictionary<DateTime, ScheduleQuality> _byDate = new Dictionary<DateTime, ScheduleQuality>();

        public QualityLedger(IList<TaskDay> days, IList<OutlookTask> tasks, PlanSnapshot previous)
        {
            // Null inputs become empty lists, so the ledger always holds a usable, zero-cost
            // state.
            _days = days ?? new List<TaskDay>();
            _tasks = tasks ?? new List<OutlookTask>();
            _owned = new HashSet<OutlookTask>(_tasks);
            _previous = previous;

            // Each day is cached under its date. Two days with the same date keep only the later
            // measurement.
            foreach (var day in _days)
                if (day != null)
                    _byDate[day.Date] = ScheduleQuality.MeasureDay(day, _owned, _previous);

            // The starting total is the unplaced sum plus every cached day. Commit rebuilds it in
            // exactly the same way.
            Rebuild();
        }

        public ScheduleQuality Total { get { return _total; } }

        public double TotalIfChanged(TaskDay first, TaskDay second = null)
        {
            // The stored unplaced term is swapped for a fresh count, because a move can place or
            // unplace work on any task, not only on the touched days.
            double total = _total.Total - _total.Unplaced + UnplacedNow();
            foreach (var day in Distinct(first, second))
            {
                // Each touched day's cached cost is replaced by a new measurement. A date with no
                // cache counts as zero, so a new day simply adds its cost.
                total -= CachedTotal(day.Date);
                total += ScheduleQuality.MeasureDay(day, _owned, _previous).Total;
            }
            return total;
        }

        /// <summary>
        /// The cache is updated only here. TotalIfChanged leaves it alone, so a move that is tried
        /// and undone needs no rollback.
        /// </summary>
        public ScheduleQuality Commit(TaskDay first, TaskDay second = null)
        {
            foreach (var day in Distinct(first, second))
                _byDate[day.Date] = ScheduleQuality.MeasureDay(day, _owned, _previous);

            Rebuild();
            return _total;
        }

        private static IEnumerable<TaskDay> Distinct(TaskDay first, TaskDay second)
        {
            if (first != null)
                yield return first;
            // When both arguments share one date, that day is yielded only once, so a move within
            // one day is not subtracted and re-added twice.
            if (second != null && !ReferenceEquals(second, first) && (first == null || second.Date != first.Date))
                yield return second;
        }

        private double CachedTotal(DateTime date)
        {
            ScheduleQuality quality;
            return _byDate.TryGetValue(date, out quality) ? quality.Total : 0;
        }

        private double UnplacedNow()
        {
            return ScheduleQuality.MeasureUnplaced(_tasks).Unplaced;
        }

        private void Rebuild()
        {
            // Unplaced work is counted afresh rather than kept per day, and per-day entries hold
            // no unplaced term, so the sum does not count it twice.
            var total = ScheduleQuality.MeasureUnplaced(_tasks);
            foreach (var quality in _byDate.Values)
                total.Add(quality);
            _total = total;
        }
    }
}
