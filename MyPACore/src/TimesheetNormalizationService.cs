/*
 * Defines the plain data types that make up one normalized timesheet day: the segments, per-task,
 * per-meeting and per-category roll-ups, a minute breakdown, work windows, and the
 * TimesheetDayResult that bundles them. They hold no logic; the export builder and the day-shape
 * builder read them. List properties start as empty arrays and Summary starts as a new object, so
 * readers see empty data rather than null unless a caller assigns null.
 */
using System;
using System.Collections.Generic;

namespace MyPA
{
    /// <summary>
    /// Canonical slot model for timesheet reporting.
    /// Consolidated output of meeting/task/buffer/category normalization and events.
    /// </summary>
    public sealed class TimesheetSegment
    {
        public string Id { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        /// <summary>
        /// Stored apart from Start and End; the listings print this value rather than the
        /// difference between the two times.
        /// </summary>
        public int DurationMinutes { get; set; }
        public TimesheetSegmentType Type { get; set; }
        public string Title { get; set; }
        public string SourceId { get; set; }
        public string PrimaryCategory { get; set; }
        public IReadOnlyList<string> OutlookCategories { get; set; } = Array.Empty<string>();
        public string RelatedToId { get; set; }
        /// <summary>
        /// The export prints a lunch, checkpoint or other segment that has the AllDay flag as a
        /// line with no times.
        /// </summary>
        public TimesheetSegmentFlags Flags { get; set; }
        public bool IsExternalMeeting { get; set; }
        public bool IsInPersonMeeting { get; set; }
    }

    public sealed class TimesheetTaskSummary
    {
        public string TaskId { get; set; }
        public string Title { get; set; }
        public int TotalMinutes { get; set; }
        public int SlotCount { get; set; }
        public DateTime EarliestStart { get; set; }
        public string PrimaryCategory { get; set; }
        public IReadOnlyList<string> Categories { get; set; } = Array.Empty<string>();
        public IReadOnlyList<TimesheetSegment> Segments { get; set; } = Array.Empty<TimesheetSegment>();
    }

    public sealed class TimesheetMeetingSummary
    {
        public string MeetingId { get; set; }
        public string Title { get; set; }
        public int TotalMinutes { get; set; }
        public DateTime Start { get; set; }
        public string PrimaryCategory { get; set; }
        public bool IsExternalMeeting { get; set; }
        public bool IsInPersonMeeting { get; set; }
        public IReadOnlyList<string> Categories { get; set; } = Array.Empty<string>();
        /// <summary>
        /// When not empty, the chronological export takes the meeting's printed span from these
        /// segments and lists each one under the meeting.
        /// </summary>
        public IReadOnlyList<TimesheetSegment> Segments { get; set; } = Array.Empty<TimesheetSegment>();
    }

    public sealed class TimesheetCategorySummary
    {
        public string Category { get; set; }
        public int TotalMinutes { get; set; }
    }

    public sealed class TimesheetCategoryItemSummary
    {
        public string Category { get; set; }
        /// <summary>
        /// Written as-is into the ItemType column of the category items table.
        /// </summary>
        public string ItemType { get; set; }
        public string Title { get; set; }
        public int Minutes { get; set; }
        public string SourceId { get; set; }
    }

    public sealed class TimesheetDaySummary
    {
        public int TotalTrackedMinutes { get; set; }
        public int MeetingMinutes { get; set; }
        public int TaskMinutes { get; set; }
        public int LunchMinutes { get; set; }
        public int CheckpointMinutes { get; set; }
        public int OtherMinutes { get; set; }
        public int CommuteMinutes { get; set; }
        public int OutOfOfficeMinutes { get; set; }
        public int EmailMinutes { get; set; }
        public int PlanningMinutes { get; set; }
        public int BufferMinutes { get; set; }
        public int UnallocatedMinutes { get; set; }
        public int OverlapMinutes { get; set; }
    }

    public sealed class TimesheetWorkWindow
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }

    /// <summary>
    /// Shape has no default and stays null until assigned; the gaps export then returns an empty
    /// string.
    /// </summary>
    public sealed class TimesheetDayResult
    {
        public DateTime Date { get; set; }
        public IReadOnlyList<TimesheetSegment> Segments { get; set; } = Array.Empty<TimesheetSegment>();
        public IReadOnlyList<TimesheetTaskSummary> TaskSummaries { get; set; } = Array.Empty<TimesheetTaskSummary>();
        public IReadOnlyList<TimesheetMeetingSummary> MeetingSummaries { get; set; } = Array.Empty<TimesheetMeetingSummary>();
        public IReadOnlyList<TimesheetCategorySummary> CategorySummaries { get; set; } = Array.Empty<TimesheetCategorySummary>();
        public IReadOnlyList<TimesheetCategoryItemSummary> CategoryItemSummaries { get; set; } = Array.Empty<TimesheetCategoryItemSummary>();
        public TimesheetDaySummary Summary { get; set; } = new TimesheetDaySummary();
        /// <summary>
        /// The same type the day-shape builder accepts as extra work spans, which it merges with
        /// the standard workday hours.
        /// </summary>
        public IReadOnlyList<TimesheetWorkWindow> WorkWindows { get; set; } = Array.Empty<TimesheetWorkWindow>();
        public TimesheetDayShape Shape { get; set; }
    }
}
