using System;

namespace MyPA.Planning
{
    public sealed class WorkLogEntry
    {
        /// <summary>
        /// Identity within one person's log.
        /// </summary>
        public string EntryId { get; set; }

        /// <summary>
        /// Stable identity, separate from <see cref="EntryId"/>.
        /// </summary>
        public string LocalId { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>The employee stash this entry belongs to.</summary>
        public string AccountEntryId { get; set; }

        public DateTime Start { get; set; }
        public DateTime End { get; set; }

        public string Title { get; set; }
        public string Category { get; set; }
        public WorkLogKind Kind { get; set; }
        public WorkLogSource Source { get; set; }

        /// <summary>
        /// Which task this entry is charged to, when that is known at
        /// observation time.
        /// </summary>
        public string TaskId { get; set; }

        /// <summary>
        /// Rounded whole minutes, never negative; an End before Start gives 0.
        /// </summary>
        public int Minutes => Math.Max(0, (int)Math.Round((End - Start).TotalMinutes));

        public DateTime Date => Start.Date;

        public override string ToString()
            => $"{Start:HH:mm}-{End:HH:mm} {Title} ({Kind}, {Source}, {Minutes} min)";
    }
}
