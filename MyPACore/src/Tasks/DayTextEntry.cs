using System;
using System.Collections.Generic;

namespace MyPA.Tasks
{
    /// <summary>One line of the day's plain text: the values written down for one
    /// entry, detached from the calendar's own types so they stay testable on their own.</summary>
    public sealed class DayTextEntry
    {
        /// <param name="start">Local start.</param>
        /// <param name="end">Local end.</param>
        /// <param name="title">The entry's title.</param>
        /// <param name="isAllDay">Whether the entry lasts all day.</param>
        /// <param name="location">Where it happens.</param>
        /// <param name="tasks">Its checklist, in order; empty where null.</param>
        public DayTextEntry(DateTime start, DateTime end, string title,
            bool isAllDay = false, string location = null,
            IReadOnlyList<string> tasks = null)
        {
            Start = start;
            End = end;
            Title = title;
            IsAllDay = isAllDay;
            Location = location;
            // Tasks is never null, so readers can enumerate it without a check.
            Tasks = tasks ?? Array.Empty<string>();
        }

        /// <summary>
        /// Start and End are kept as given; nothing checks that End follows Start.
        /// </summary>
        public DateTime Start { get; }
        public DateTime End { get; }
        public string Title { get; }
        /// <summary>True for an all-day entry.</summary>
        public bool IsAllDay { get; }
        /// <summary>Where it happens.</summary>
        public string Location { get; }
        /// <summary>The entry's checklist, in order.</summary>
        public IReadOnlyList<string> Tasks { get; }
    }
}
