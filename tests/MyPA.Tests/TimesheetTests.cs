/*
 * Checks the timesheet code end to end. An offline planner seeded with a work log is used to test
 * day totals. Appointment titles are checked for how they sort into segment types. The export
 * builder is checked for its TSV and text output, including tab handling, hours past 24 and empty
 * input. Each test builds its own planner or day result, so no state carries between tests.
 */
using System;
using System.Linq;
using MyPA.Planning;
using Xunit;

namespace MyPA.Tests
{
    public class TimesheetTests
    {
        static readonly DateTime Day10 = new DateTime(2026, 3, 10);

        /// <summary>
        /// Times are fractional hours after midnight on Day10, so 9 to 10.5 gives an entry from
        /// 09:00 to 10:30.
        /// </summary>
        static WorkLogEntry Log(double from, double to, string title, string category, WorkLogKind kind = WorkLogKind.Task) =>
            new WorkLogEntry { Start = Day10.AddHours(from), End = Day10.AddHours(to), Title = title, Category = category, Kind = kind };

        [Fact]
        public void DayTotalsComeFromTheWorkLog()
        {
            var planner = Planner.CreateOffline(MyPACore.Properties.Settings.Default);
            // Coverage runs from the day before to the day after, so Day10 lies fully inside the
            // seeded range.
            var seed = new OfflineSeed { CoverageFrom = Day10.AddDays(-1), CoverageTo = Day10.AddDays(1) };
            seed.WorkLog.Add(Log(9, 10.5, "Write report", "Finance"));
            seed.WorkLog.Add(Log(11, 11.5, "Write report", "Finance"));
            seed.WorkLog.Add(Log(13, 13.25, "Inbox", null, WorkLogKind.Triage));
            // With SplitEven, this 30-minute entry with two categories gives 15 minutes each to
            // Finance and Ops. Finance totals 90 + 30 + 15 = 135.
            seed.WorkLog.Add(Log(14, 14.5, "Budget call", "Finance; Ops"));
            // A zero-length entry adds no minutes, so Ops stays at 15.
            seed.WorkLog.Add(Log(15, 15, "Nothing", "Ops"));
            planner.SeedOffline(seed);

            var day = new TimesheetService(planner).BuildDay(Day10,
                new TimesheetFilterOptions { MultiCategoryPolicy = TimesheetMultiCategoryPolicy.SplitEven });

            // The two "Write report" entries merge into one summary: 90 + 30 = 120 minutes over 2
            // slots.
            var report = Assert.Single(day.TaskSummaries.Where(t => t.Title == "Write report"));
            Assert.Equal(120, report.TotalMinutes);
            Assert.Equal(2, report.SlotCount);
            // The 15-minute Triage entry is counted as email time. Having no category, it also
            // gives the 15 Uncategorised minutes.
            Assert.Equal(15, day.Summary.EmailMinutes);
            Assert.Equal(135, day.CategorySummaries.Single(c => c.Category == "Finance").TotalMinutes);
            Assert.Equal(15, day.CategorySummaries.Single(c => c.Category == "Ops").TotalMinutes);
            Assert.Equal(15, day.CategorySummaries.Single(c => c.Category == "Uncategorised").TotalMinutes);
            Assert.Contains("Write report\t120\t2:00\tFinance", TimesheetExportBuilder.BuildExport(day, TimesheetExportFormat.TaskTotalsTsv));
        }

        /// <summary>
        /// The fixture has a title with an embedded tab, a task with no category, and a category
        /// total longer than a day.
        /// </summary>
        static TimesheetDayResult Day() => new TimesheetDayResult
        {
            Date = new DateTime(2026, 3, 10),
            TaskSummaries = new[]
            {
                new TimesheetTaskSummary { Title = "Report\tdraft", TotalMinutes = 135, PrimaryCategory = "Finance" },
                new TimesheetTaskSummary { Title = "Inbox", TotalMinutes = 20 },
            },
            CategorySummaries = new[] { new TimesheetCategorySummary { Category = "Finance", TotalMinutes = 1500 } },
        };

        /// <summary>
        /// Titles not matching any known kind fall to Other. A travel title counts as Commute.
        /// </summary>
        [Theory]
        [InlineData("🥪 Lunch", TimesheetSegmentType.Lunch)]
        [InlineData("🚆 Commuting", TimesheetSegmentType.Commute)]
        [InlineData("🚶 Travel to Client visit", TimesheetSegmentType.Commute)]
        [InlineData("Checkpoint", TimesheetSegmentType.Checkpoint)]
        [InlineData("Out of office", TimesheetSegmentType.OutOfOffice)]
        [InlineData("Dentist", TimesheetSegmentType.Other)]
        public void DayBlocksAreToldApartByTitle(string title, TimesheetSegmentType type)
        {
            var block = new OutlookAppointment { Id = "a1", Title = title, StartTime = Day10.AddHours(12), EndTime = Day10.AddHours(13) };
            // The window runs from Day10 to the next midnight, so the 12:00–13:00 block is a
            // single 60-minute segment.
            var segment = Assert.Single(TimesheetService.BuildOtherSegments(new[] { block }, Day10, Day10.AddDays(1)));
            Assert.Equal(type, segment.Type);
            Assert.Equal(60, segment.DurationMinutes);
        }

        [Fact]
        public void TaskTotalsExportAsTsv()
        {
            var lines = TimesheetExportBuilder.BuildExport(Day(), TimesheetExportFormat.TaskTotalsTsv).Split('\n');

            // The output is one header line plus one row per task, with no trailing newline.
            Assert.Equal(3, lines.Length);
            // The tab inside the title becomes a space so the columns stay intact. 135 minutes
            // shows as 2:15. TrimEnd allows CRLF line ends.
            Assert.Equal("2026-03-10\tTask\tReport draft\t135\t2:15\tFinance", lines[1].TrimEnd('\r'));
            // A task with no category is exported as Uncategorised.
            Assert.Equal("2026-03-10\tTask\tInbox\t20\t0:20\tUncategorised", lines[2]);
        }

        [Fact]
        public void CategoryHoursAreNotCappedAtADay()
        {
            var text = TimesheetExportBuilder.BuildExport(Day(), TimesheetExportFormat.CategoryTotalsTsv);
            // 1500 minutes shows as 25:00, because hours do not wrap at 24.
            Assert.EndsWith("Finance\t1500\t25:00", text);
        }

        [Fact]
        public void MeetingHeaderComesBeforeItsFirstSegment()
        {
            var segment = new TimesheetSegment { Start = Day10.AddHours(10), End = Day10.AddHours(10.5), DurationMinutes = 30, Type = TimesheetSegmentType.Meeting, Title = "Agenda" };
            var day = new TimesheetDayResult
            {
                Date = Day10,
                MeetingSummaries = new[] { new TimesheetMeetingSummary { Title = "Weekly", Start = Day10.AddHours(10), TotalMinutes = 30, Segments = new[] { segment } } },
            };

            // The meeting header line must come before its indented segment lines.
            var lines = TimesheetExportBuilder.BuildExport(day, TimesheetExportFormat.ChronologicalText).Split('\n');

            Assert.Contains("Meeting: Weekly", lines[0]);
            Assert.Contains("  - Meeting: Agenda", lines[1]);
        }

        [Fact]
        public void NothingToExportGivesNothing()
        {
            // A null day gives empty text, and a gap view with no segments gives empty text too.
            // An empty day in TSV form gives only the header row.
            Assert.Equal(string.Empty, TimesheetExportBuilder.BuildExport(null, TimesheetExportFormat.TaskTotalsTsv));
            Assert.Equal(string.Empty, TimesheetExportBuilder.BuildExport(Day(), TimesheetExportFormat.DayWithGapsText));
            Assert.Equal("Date\tItemType\tTitle\tDurationMinutes\tDurationHHMM\tPrimaryCategory",
                TimesheetExportBuilder.BuildExport(new TimesheetDayResult(), TimesheetExportFormat.TaskTotalsTsv));
        }
    }
}
