using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Planning
{
    /// <summary>
    /// A task's share of a block: a task by id, or an inline task, with the
    /// minutes allocated to it in this block.
    /// </summary>
    public sealed class PlanTaskShare
    {
        public string TaskId { get; set; }
        public OutlookTask Inline { get; set; }
        public int Minutes { get; set; }

        /// <summary>
        /// A share with no TaskId is treated as inline, whether or not Inline is set.
        /// </summary>
        public bool IsInline => string.IsNullOrEmpty(TaskId);
    }

    /// <summary>
    /// A block of time on one account's calendar, together with the tasks
    /// allocated to it.
    /// </summary>
    public sealed class PlanBlock
    {
        public string BlockId { get; set; }
        public string EntryId { get; set; }
        public string ContentHash { get; set; }
        public string AccountEntryId { get; set; }

        /// <summary>
        /// Read by no code in these files; its meaning is set elsewhere.
        /// </summary>
        public int TaskSetId { get; set; }

        /// <summary>
        /// When set to the block's own start date, the block is not drawn.
        /// </summary>
        public DateTime? HiddenDate { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Title { get; set; }
        public string Categories { get; set; }
        public bool IsOutOfOffice { get; set; }
        public IReadOnlyList<PlanTaskShare> Tasks { get; set; } = Array.Empty<PlanTaskShare>();
        /// <summary>
        /// Unlike Tasks this may be null; nothing here defaults it.
        /// </summary>
        public IReadOnlyList<TaskSlot> Slots { get; set; }

        /// <summary>
        /// The local date the block starts on.
        /// </summary>
        public DateTime Date => Start.Date;
    }

    /// <summary>
    /// The result of an allocation pass: blocks (each carrying its tasks and
    /// the slots it time-boxes), grouped by every day they cover.
    /// </summary>
    public sealed class Plan
    {
        public static readonly Plan Empty = new Plan(Array.Empty<PlanBlock>());

        private readonly List<PlanBlock> _blocks;
        private readonly Dictionary<DateTime, List<PlanBlock>> _byDate;

        public Plan(IEnumerable<PlanBlock> blocks)
        {
            // Null blocks are dropped and the rest sorted by Start, so every per-day list is also
            // in start order.
            _blocks = (blocks ?? Enumerable.Empty<PlanBlock>())
                .Where(b => b != null)
                .OrderBy(b => b.Start)
                .ToList();

            _byDate = new Dictionary<DateTime, List<PlanBlock>>();
            foreach (PlanBlock block in _blocks)
            {
                // A block ending exactly at midnight does not cover the day
                // that midnight starts.
                DateTime endExclusive = block.End <= block.Start
                    ? block.End.Date.AddDays(1) // zero-length or reversed: up to the end's day
                    : (block.End.TimeOfDay == TimeSpan.Zero ? block.End.Date : block.End.Date.AddDays(1));

                // A block spanning several days is added to each day's list, so Blocks and
                // BlocksOn can disagree on counts.
                for (DateTime day = block.Date; day < endExclusive; day = day.AddDays(1))
                {
                    if (!_byDate.TryGetValue(day, out List<PlanBlock> list))
                    {
                        list = new List<PlanBlock>();
                        _byDate[day] = list;
                    }

                    list.Add(block);
                }
            }
        }

        public IReadOnlyList<PlanBlock> Blocks => _blocks;
        public bool IsEmpty => _blocks.Count == 0;

        /// <summary>Every block that covers any part of the given date, in time order.</summary>
        public IReadOnlyList<PlanBlock> BlocksOn(DateTime date)
        {
            // The key is the date part only, so any time of day finds the same list. Hidden blocks
            // are included.
            return _byDate.TryGetValue(date.Date, out var list) ? (IReadOnlyList<PlanBlock>)list : Array.Empty<PlanBlock>();
        }

        /// <summary>
        /// Every drawn block that carries the given task, in time order.
        /// </summary>
        public IReadOnlyList<PlanBlock> BlocksForTask(string taskId)
        {
            if (string.IsNullOrEmpty(taskId))
                return Array.Empty<PlanBlock>();

            // Hidden blocks are left out here, unlike in BlocksOn; inline shares never match an
            // id.
            return _blocks
                .Where(IsDrawn)
                .Where(b => b.Tasks.Any(t => !t.IsInline && string.Equals(t.TaskId, taskId, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        /// <summary>
        /// Whether MyPA draws this block at all: a block whose
        /// <see cref="PlanBlock.HiddenDate"/> is its own start date is not drawn.
        /// </summary>
        public static bool IsDrawn(PlanBlock block)
        {
            if (block == null)
                return false;

            // Hiding applies only when HiddenDate is exactly midnight of the start day, as Date
            // has no time part.
            return !block.HiddenDate.HasValue || block.HiddenDate.Value != block.Date;
        }

        public IEnumerable<DateTime> Dates => _byDate.Keys.OrderBy(d => d);

        public static int MinutesFor(PlanBlock block, string taskId)
        {
            // Only the first matching share counts; a task listed twice in one block reports the
            // first share's minutes.
            var share = block?.Tasks?.FirstOrDefault(t => !t.IsInline && string.Equals(t.TaskId, taskId, StringComparison.OrdinalIgnoreCase));
            return share?.Minutes ?? 0;
        }
    }
}
