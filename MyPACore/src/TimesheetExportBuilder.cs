/*
 * Turns one day's timesheet result into text exports: three tab-separated tables (task totals,
 * category totals and per-category items) and two readable day listings. BuildExport picks a
 * private builder for the requested format, and each builder reads only the parts of
 * TimesheetDayResult it needs. All builders format durations through FormatDuration as
 * hours:minutes. Free-text cells in the tables go through Sanitize so embedded tabs or line breaks
 * cannot add columns or rows. The builders share no state, so they can be called in any order.
 */
using System;
using System.Linq;
using System.Text;

namespace MyPA
{
    public static class TimesheetExportBuilder
    {
        /// <summary>
        /// Returns an empty string for a null result and for a format value that has no builder, so
        /// callers never get null.
        /// </summary>
        public static string BuildExport(TimesheetDayResult result, TimesheetExportFormat format)
        {
            if (result == null)
            {
                return string.Empty;
            }

            switch (format)
            {
                case TimesheetExportFormat.TaskTotalsTsv:
                    return BuildTaskTotalsTsv(result);
                case TimesheetExportFormat.CategoryTotalsTsv:
                    return BuildCategoryTotalsTsv(result);
                case TimesheetExportFormat.CategoryItemsTsv:
                    return BuildCategoryItemsTsv(result);
                case TimesheetExportFormat.ChronologicalText:
                    return BuildChronologicalText(result);
                case TimesheetExportFormat.DayWithGapsText:
                    return BuildDayWithGapsText(result);
                default:
                    return string.Empty;
            }
        }

        private static string BuildTaskTotalsTsv(TimesheetDayResult result)
        {
            var builder = new StringBuilder();
            // Every row repeats the day's date in invariant yyyy-MM-dd form so rows from several
            // days can be joined; a null or empty TaskSummaries list yields just this header.
            builder.AppendLine("Date\tItemType\tTitle\tDurationMinutes\tDurationHHMM\tPrimaryCategory");
            foreach (var task in result.TaskSummaries ?? Array.Empty<TimesheetTaskSummary>())
            {
                builder.AppendLine(string.Join("\t",
                    result.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    "Task",
                    Sanitize(task.Title),
                    task.TotalMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    FormatDuration(task.TotalMinutes),
                    string.IsNullOrWhiteSpace(task.PrimaryCategory) ? UncategorizedLabel : task.PrimaryCategory));
            }
            // TrimEnd drops the final line break, so the text ends at the last row's last cell.
            return builder.ToString().TrimEnd();
        }

        private static string BuildCategoryTotalsTsv(TimesheetDayResult result)
        {
            var builder = new StringBuilder();
            builder.AppendLine("Date\tCategory\tTotalMinutes\tTotalHHMM");
            foreach (var summary in result.CategorySummaries ?? Array.Empty<TimesheetCategorySummary>())
            {
                builder.AppendLine(string.Join("\t",
                    result.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    Sanitize(summary.Category),
                    summary.TotalMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    FormatDuration(summary.TotalMinutes)));
            }
            return builder.ToString().TrimEnd();
        }

        private static string BuildCategoryItemsTsv(TimesheetDayResult result)
        {
            var builder = new StringBuilder();
            builder.AppendLine("Date\tCategory\tItemType\tTitle\tMinutes\tHHMM\tSourceId");
            foreach (var item in result.CategoryItemSummaries ?? Array.Empty<TimesheetCategoryItemSummary>())
            {
                builder.AppendLine(string.Join("\t",
                    result.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    Sanitize(item.Category),
                    item.ItemType,
                    Sanitize(item.Title),
                    item.Minutes.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    FormatDuration(item.Minutes),
                    item.SourceId ?? string.Empty));
            }
            return builder.ToString().TrimEnd();
        }

        private static string BuildDayWithGapsText(TimesheetDayResult result)
        {
            // Rows and the gap total come from the precomputed day shape; without one there is
            // nothing to render and the export is empty.
            var shape = result.Shape;
            if (shape == null || shape.Rows == null)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            builder.AppendLine($"{result.Date:yyyy-MM-dd}");
            foreach (var row in shape.Rows)
            {
                // Gap rows have no segment and show Unaccounted; entry rows fall back to
                // (untitled) when the title is blank.
                string label = row.Kind == TimesheetDayRowKind.Gap
                    ? "Unaccounted"
                    : string.IsNullOrWhiteSpace(row.Segment?.Title) ? "(untitled)" : row.Segment.Title;

                // Listed-only rows print All day followed by an empty duration column, which keeps
                // the label in the third column; other rows print start-end, duration and label,
                // e.g. 09:00-09:45 then 0:45.
                builder.Append(row.IsListedOnly
                    ? "All day\t\t" + label
                    : $"{row.Start:HH:mm}-{row.End:HH:mm}\t{FormatDuration(row.Minutes)}\t{label}");

                // The category column is appended only when present, so gap rows and uncategorised
                // entries have one column fewer.
                var category = row.Segment?.PrimaryCategory;
                if (!string.IsNullOrWhiteSpace(category))
                {
                    builder.Append("\t" + category);
                }
                builder.AppendLine();
            }
            // A blank line separates the rows from the totals; unlike the TSV builders, this
            // output keeps its trailing line break.
            builder.AppendLine();
            // Tracked time comes from the day summary, or 0 when it is missing, while unaccounted
            // time is the shape's gap total, which also includes gaps too short to get a row of
            // their own.
            builder.AppendLine("Tracked\t" + FormatDuration(result.Summary?.TotalTrackedMinutes ?? 0));
            builder.AppendLine("Unaccounted\t" + FormatDuration(shape.GapMinutes));
            return builder.ToString();
        }
        private static string BuildChronologicalText(TimesheetDayResult result)
        {
            var builder = new StringBuilder();
            // Meetings, tasks and other segments are collected into one flat list first so they
            // can be interleaved by start time before printing.
            var entries = new System.Collections.Generic.List<TimelineEntry>();

            foreach (var meeting in result.MeetingSummaries ?? Array.Empty<TimesheetMeetingSummary>())
            {
                // A meeting header spans from its earliest segment start to its latest segment
                // end; with no segments it falls back to Start plus TotalMinutes, e.g. 10:00 and
                // 45 gives 10:00–10:45. Its printed duration is always TotalMinutes, not the span.
                var ordered = meeting.Segments?.OrderBy(s => s.Start).ToList() ?? new System.Collections.Generic.List<TimesheetSegment>();
                var start = ordered.Count > 0 ? ordered.First().Start : meeting.Start;
                var end = ordered.Count > 0 ? ordered.Last().End : meeting.Start.AddMinutes(meeting.TotalMinutes);
                entries.Add(new TimelineEntry
                {
                    Start = start,
                    End = end,
                    Title = "Meeting: " + meeting.Title,
                    DurationMinutes = meeting.TotalMinutes,
                    Category = meeting.PrimaryCategory
                });
                // Each meeting segment becomes an indented child line; the leading spaces in its
                // title are what the final sort uses to keep children after their header.
                foreach (var segment in ordered)
                {
                    entries.Add(new TimelineEntry
                    {
                        Start = segment.Start,
                        End = segment.End,
                        Title = $"  - {segment.Type}: {segment.Title}",
                        DurationMinutes = segment.DurationMinutes,
                        Category = segment.PrimaryCategory
                    });
                }
            }

            // Segments of types other than TaskWork, Lunch, Checkpoint and Other reach this
            // listing only through meeting summaries.
            foreach (var taskSegment in result.Segments.Where(s => s.Type == TimesheetSegmentType.TaskWork))
            {
                entries.Add(new TimelineEntry
                {
                    Start = taskSegment.Start,
                    End = taskSegment.End,
                    Title = FormatStandaloneSegmentTitle(taskSegment),
                    DurationMinutes = taskSegment.DurationMinutes,
                    Category = taskSegment.PrimaryCategory
                });
            }

            foreach (var segment in result.Segments.Where(s =>
                         s.Type == TimesheetSegmentType.Lunch ||
                         s.Type == TimesheetSegmentType.Checkpoint ||
                         s.Type == TimesheetSegmentType.Other))
            {
                entries.Add(new TimelineEntry
                {
                    Start = segment.Start,
                    End = segment.End,
                    Title = FormatStandaloneSegmentTitle(segment),
                    DurationMinutes = segment.DurationMinutes,
                    Category = segment.PrimaryCategory,
                    IsAllDay = segment.Flags.HasFlag(TimesheetSegmentFlags.AllDay)
                });
            }

            // Entries starting at the same time are ordered by title. The meeting header sorts
            // before its indented children because indented lines are placed after the others.
            foreach (var entry in entries.OrderBy(e => e.Start).ThenBy(e => e.Title.StartsWith(" ", StringComparison.Ordinal)).ThenBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase))
            {
                // A blank category prints as the Uncategorised label in brackets.
                var category = string.IsNullOrWhiteSpace(entry.Category) ? UncategorizedLabel : entry.Category;
                builder.AppendLine(entry.IsAllDay
                    ? $"All day  {entry.Title} [{category}]"
                    : $"{entry.Start:HH:mm}–{entry.End:HH:mm}  {entry.Title} ({FormatDuration(entry.DurationMinutes)}) [{category}]");
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Negative input is clamped to zero and hours do not wrap at a day: 125 gives 2:05 and
        /// 1500 gives 25:00.
        /// </summary>
        private static string FormatDuration(int minutes)
        {
            minutes = Math.Max(0, minutes);
            int hours = minutes / 60;
            int mins = minutes % 60;
            return $"{hours}:{mins:D2}";
        }

        /// <summary>
        /// Prefixes the title with a readable type label; types not listed fall back to the enum
        /// member name. A null segment gives an empty string.
        /// </summary>
        private static string FormatStandaloneSegmentTitle(TimesheetSegment segment)
        {
            if (segment == null)
            {
                return string.Empty;
            }

            switch (segment.Type)
            {
                case TimesheetSegmentType.TaskWork:
                    return "Task: " + segment.Title;
                case TimesheetSegmentType.Lunch:
                    return "Lunch: " + segment.Title;
                case TimesheetSegmentType.Checkpoint:
                    return "Checkpoint: " + segment.Title;
                case TimesheetSegmentType.Other:
                    return "Other: " + segment.Title;
                default:
                    return $"{segment.Type}: {segment.Title}";
            }
        }

        /// <summary>
        /// Shown in the task totals table and the chronological listing when a category is blank;
        /// the category tables instead leave that cell empty.
        /// </summary>
        private static string UncategorizedLabel => "Uncategorised";

        /// <summary>
        /// One line of the chronological listing, flattened so that meetings, their children and
        /// standalone segments can be sorted together.
        /// </summary>
        private sealed class TimelineEntry
        {
            public DateTime Start { get; set; }
            public DateTime End { get; set; }
            public string Title { get; set; }
            public int DurationMinutes { get; set; }
            public string Category { get; set; }
            public bool IsAllDay { get; set; }
        }
        /// <summary>
        /// Replaces tabs and line breaks with spaces and then trims, so A, tab, B, newline becomes
        /// "A B"; null or empty input gives an empty string.
        /// </summary>
        private static string Sanitize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        }
    }
}
