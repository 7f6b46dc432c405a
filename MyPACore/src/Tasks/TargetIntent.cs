using System;
using System.Collections.Generic;

namespace MyPA.Tasks
{
    /// <summary>
    /// One day a commitment could be timed to.
    /// </summary>
    public sealed class TargetDay
    {
        internal TargetDay(DateTime date, TargetDayKind kind, bool isUsualWorkingDay)
        {
            Date = date;
            Kind = kind;
            IsUsualWorkingDay = isUsualWorkingDay;
        }

        public DateTime Date { get; }
        public TargetDayKind Kind { get; }
        public bool IsUsualWorkingDay { get; }
        /// <summary>
        /// Only working days and work sessions can be targeted; other kinds are shown but skipped.
        /// </summary>
        public bool CanTarget => Kind == TargetDayKind.Working || Kind == TargetDayKind.WorkSession;
    }

    public sealed class TargetBlock
    {
        internal TargetBlock(TargetBlockKind kind, IReadOnlyList<TargetDay> days)
        {
            Kind = kind;
            Days = days;
            Target = LastTargetable(days);
        }

        public TargetBlockKind Kind { get; }
        public IReadOnlyList<TargetDay> Days { get; }
        public DateTime First => Days[0].Date;
        public DateTime Last => Days[Days.Count - 1].Date;

        /// <summary>
        /// The last day in the block that work could target, or the block's
        /// last day when there is none.
        /// </summary>
        public DateTime Target { get; }

        /// <summary>
        /// Needs at least one day; an empty list fails on the final index.
        /// </summary>
        internal static DateTime LastTargetable(IReadOnlyList<TargetDay> days)
        {
            for (var i = days.Count - 1; i >= 0; i--)
                if (days[i].CanTarget) return days[i].Date;

            // With no targetable day, the block's last day is used so there is still a target.
            return days[days.Count - 1].Date;
        }
    }

    /// <summary>One month's days, with the last one work could target.</summary>
    public sealed class TargetMonth
    {
        internal TargetMonth(DateTime month, IReadOnlyList<TargetDay> days)
        {
            Month = month;
            Days = days;
            Target = TargetBlock.LastTargetable(days);
        }

        public DateTime Month { get; }
        public IReadOnlyList<TargetDay> Days { get; }
        public DateTime Target { get; }
    }
}
