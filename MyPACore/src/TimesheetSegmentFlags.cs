using System;

namespace MyPA
{
    /// <summary>Marks on a timesheet segment.</summary>
    [Flags]
    public enum TimesheetSegmentFlags
    {
        None = 0,
        AllDay = 1,
        /// <summary>Time logged beyond the block it belongs to.</summary>
        ExtraTime = 2,
        /// <summary>Comes from a work-log entry.</summary>
        ActualLog = 4,
        /// <summary>A manual log entry not yet seen in the calendar.</summary>
        Unreflected = 8,
        Uncategorised = 16,
        Overlap = 32
    }
}
