using System;
using System.Collections.Generic;
using System.Linq;
using MyPA.Tasks;

namespace MyPA.Agenda
{
    /// <summary>
    /// Which condition a <see cref="DayConditionViewModel"/> row reports.
    /// </summary>
    public enum DayConditionKind
    {
        MissingDuration,
        NoTimeToday,
        Overdue,
    }

    /// <summary>
    /// One row of the Day Plan's attention strip — a single condition that
    /// applies to one or more of the day's Tasks. A plain data object.
    /// </summary>
    internal sealed class DayConditionViewModel
    {
        public DayConditionViewModel(DayConditionKind kind, IReadOnlyList<OutlookTask> tasks, int withSomeTimePlanned = 0)
        {
            Kind = kind;
            Tasks = tasks ?? Array.Empty<OutlookTask>();
            // Clamped to 0..Count, so Text never reports a negative count of tasks that got none.
            WithSomeTimePlanned = Math.Max(0, Math.Min(withSomeTimePlanned, Tasks.Count));
        }

        public DayConditionKind Kind { get; }

        /// <summary>
        /// The Tasks this condition applies to, in the order they were found.
        /// </summary>
        public IReadOnlyList<OutlookTask> Tasks { get; }

        public int Count => Tasks.Count;

        /// <summary>
        /// Of <see cref="Tasks"/>, how many had at least some time planned. Only
        /// meaningful for <see cref="DayConditionKind.NoTimeToday"/>; drives the
        /// row's wording: nothing-at-all versus some-but-not-enough.
        /// </summary>
        public int WithSomeTimePlanned { get; }

        public string Text => Kind switch
        {
            DayConditionKind.MissingDuration => Count == 1
                ? "1 has no time needed set — cannot be scheduled"
                : $"{Count} have no time needed set — cannot be scheduled",

            // Split by whether anything of each one got placed at all.
            DayConditionKind.NoTimeToday => WithSomeTimePlanned == 0
                ? (Count == 1 ? "1 got no time at all" : $"{Count} got no time at all")
                : Count - WithSomeTimePlanned == 0
                    ? (Count == 1 ? "1 did not get enough time" : $"{Count} did not get enough time")
                    : $"{Count} are short of time — {Count - WithSomeTimePlanned} got none at all",

            DayConditionKind.Overdue => Count == 1 ? "1 is overdue" : $"{Count} are overdue",
            _ => string.Empty,
        };

        public string ActionLabel => Kind switch
        {
            DayConditionKind.MissingDuration => "Set time needed",
            DayConditionKind.NoTimeToday => "Defer Start",
            DayConditionKind.Overdue => "Bring to today",
            _ => string.Empty,
        };

        /// <summary>
        /// Whether <see cref="ActionLabel"/> is a menu of choices rather than one
        /// fixed action.
        /// </summary>
        public bool HasActionMenu => Kind == DayConditionKind.NoTimeToday;

        public string ActionToolTip => Kind switch
        {
            DayConditionKind.MissingDuration => $"Set the time needed on all {Count} so the planner can schedule them.",
            DayConditionKind.NoTimeToday => $"Move only these {Count} on - pick how far.",
            DayConditionKind.Overdue => $"Re-date these {Count} to today.",
            _ => null,
        };

        /// <summary>
        /// Builds the rows to show for one refresh of the plan — one per
        /// <see cref="DayConditionKind"/> that has at least one applicable Task.
        /// Empty when none do, so the strip renders nothing rather than a
        /// header over an empty list.
        /// </summary>
        public static List<DayConditionViewModel> Build(IEnumerable<DayTaskViewModel> dayTasks)
        {
            var rows = new List<DayConditionViewModel>();
            if (dayTasks == null) { return rows; }

            // Null entries are dropped here; entries whose Task is null are dropped later in Add.
            var all = dayTasks.Where(v => v != null).ToList();

            // Tasks with no duration can't be placed at all.
            Add(rows, DayConditionKind.MissingDuration, all.Where(v => v.State == DayTaskState.NoDuration));

            // Tasks likely to end up overdue that are not overdue yet.
            Add(rows, DayConditionKind.NoTimeToday, all.Where(v => v.State == DayTaskState.LikelyOverdue && !v.IsOverdue));

            // Overdue Tasks that are not settled.
            Add(rows, DayConditionKind.Overdue, all.Where(v => v.IsOverdue && v.State != DayTaskState.Settled));

            return rows;
        }

        private static void Add(List<DayConditionViewModel> rows, DayConditionKind kind, IEnumerable<DayTaskViewModel> matches)
        {
            var tasks = new List<OutlookTask>();
            var withSomeTimePlanned = 0;
            foreach (var match in matches)
            {
                if (match.Task == null) { continue; }
                tasks.Add(match.Task);
                if (match.HasTimePlanned) { withSomeTimePlanned++; }
            }
            // A kind with no tasks adds no row, so every row has Count of at least one.
            if (tasks.Count == 0) { return; }
            rows.Add(new DayConditionViewModel(kind, tasks, withSomeTimePlanned));
        }
    }
}
