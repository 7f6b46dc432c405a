using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Tasks
{
    /// <summary>The dash from today up to a chosen target date, typed day by day
    /// (usual working day, work session, not working, travelling or off) and grouped
    /// into blocks and months.</summary>
    public sealed class TargetDateTimeline
    {
        private TargetDateTimeline(DateTime today, DateTime end, IReadOnlyList<TargetDay> days,
            IReadOnlyList<TargetBlock> blocks, IReadOnlyList<TargetMonth> months)
        {
            Today = today;
            End = end;
            Days = days;
            Blocks = blocks;
            Months = months;
        }

        public DateTime Today { get; }

        /// <summary>The end of next month — so the rest of this month and one
        /// whole month after it.</summary>
        public DateTime End { get; }

        /// <summary>Every day from today to <see cref="End"/> that is not off, and
        /// today in any case.</summary>
        public IReadOnlyList<TargetDay> Days { get; }

        public IReadOnlyList<TargetBlock> Blocks { get; }
        public IReadOnlyList<TargetMonth> Months { get; }

        public TargetDay DayOn(DateTime date)
        {
            date = date.Date;
            foreach (var day in Days)
                if (day.Date == date) return day;
            return null;
        }

        /// <param name="hours">One working-hours array per calendar.  An empty
        /// enumerable means Monday to Friday.</param>
        public static TargetDateTimeline Build(DateTime today, IEnumerable<float[,]> hours,
            IEnumerable<OutlookAppointment> appointments)
        {
            // Only the date part is used, so a time of day passed as today cannot shift which days
            // are laid out or whether today is the first of them.
            today = today.Date;
            var end = TaskScheduleResolver.GetEndOfMonth(
                TaskScheduleResolver.GetStartOfNextMonth(today));

            // Null arrays are dropped, so a list holding only nulls falls back to Monday to Friday
            // just as an empty one does.
            var arrays = (hours ?? Enumerable.Empty<float[,]>()).Where(h => h != null).ToList();
            bool IsUsual(DateTime date) => arrays.Count != 0
                ? arrays.Any(h => TimesheetWorkingHours.IsWorkingDay(h, date))
                : date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday;

            var offDates = new HashSet<DateTime>();
            var travelDates = new HashSet<DateTime>();
            var sessionDates = new HashSet<DateTime>();
            foreach (var appt in appointments ?? Enumerable.Empty<OutlookAppointment>())
            {
                // A generated entry never marks a day off, travelling or a session, so the
                // forecast of a task cannot change the days it is measured against.
                if (appt is null || appt.Generated) continue; // forecast one of our own tasks
                HashSet<DateTime> bucket;
                if (appt.IsWorkLocation)
                {
                    // A working-location entry only counts when it says not working or
                    // travelling.
                    if (appt.WorkLocation == WorkLocation.NotWorking) bucket = offDates;
                    else if (appt.WorkLocation == WorkLocation.Travelling) bucket = travelDates;
                    else continue;
                }
                else if (appt.AllDayEvent && appt.IsOutOfOffice) bucket = offDates;
                else if (appt.WorkingElsewhere) bucket = sessionDates;
                else continue;

                var (from, to) = CoveredDates(appt);
                // Dates are clamped to today and the end, so a long absence adds only the days the
                // dash shows, and one wholly outside it adds none.
                if (from < today) from = today;
                if (to > end) to = end;
                for (var day = from; day <= to; day = day.AddDays(1))
                    bucket.Add(day);
            }

            var days = new List<TargetDay>();
            for (var date = today; date <= end; date = date.AddDays(1))
            {
                var usual = IsUsual(date);
                var session = sessionDates.Contains(date);
                var off = offDates.Contains(date);
                var traveling = travelDates.Contains(date);

                TargetDayKind kind;
                // A working-elsewhere period turns even a weekend or an off day into a session,
                // and it outranks not working and travelling on a usual day.
                if (!usual && !session) kind = TargetDayKind.Off;
                else if (session && (!usual || off || traveling)) kind = TargetDayKind.WorkSession;
                else if (off) kind = TargetDayKind.NotWorking;
                else if (traveling) kind = TargetDayKind.Travelling;
                else kind = TargetDayKind.Working;

                // Today's weekend is the one Off day worth naming: if they open the
                // picker on a Saturday they still get a date to work towards.
                if (kind != TargetDayKind.Off || date == today)
                    days.Add(new TargetDay(date, kind, usual));
            }

            // Days always holds today, so days[0] in the block builder is today's entry.
            return new TargetDateTimeline(today, end, days, BuildBlocks(today, end, days),
                BuildMonths(days));
        }

        /// <summary>The first and last dates an appointment covers.  An end of exactly
        /// midnight, or the end of an all-day event, belongs to the day before, unless
        /// the appointment starts on that same day.</summary>
        private static (DateTime First, DateTime Last) CoveredDates(OutlookAppointment appt)
        {
            // From 10:00 to 00:00 the next day covers only the first date, while from 00:00 to
            // 00:00 on the same date still covers that one date.
            var from = appt.AgendaStart.Date;
            var to = appt.AgendaEnd.Date;
            if (appt.AllDayEvent || appt.AgendaEnd.TimeOfDay == TimeSpan.Zero)
            {
                if (to > from) to = to.AddDays(-1);
            }
            return (from, to);
        }

        private static IReadOnlyList<TargetBlock> BuildBlocks(DateTime today, DateTime end,
            List<TargetDay> days)
        {
            // Built only from Build, where days[0] is always today, so this index never fails.
            var blocks = new List<TargetBlock> { new TargetBlock(TargetBlockKind.Today, new[] { days[0] }) };
            var i = 1;

            // Tomorrow on its own line, just below today, whichever weekday it falls
            // on — someone at 17:00 on a Friday is looking at their next day of work,
            // not at Monday's end of what is "this week".
            if (i < days.Count && days[i].Date == today.AddDays(1))
            {
                blocks.Add(new TargetBlock(TargetBlockKind.Tomorrow, new[] { days[i] }));
                i++;
            }

            // Then this whole calendar week.  Non-working days stay on their own line
            // so that Friday and Monday are not printed side by side as though the
            // weekend had nothing in it.
            var weekEnd = TaskScheduleResolver.GetEndOfCalendarWeek(today);
            var stretch = new List<TargetDay>();
            // The loop counter carries on from the tomorrow check and into the weekly loop, so
            // each day lands in exactly one block.
            for (; i < days.Count && days[i].Date <= weekEnd; i++)
            {
                if (days[i].IsUsualWorkingDay) { stretch.Add(days[i]); continue; }
                if (stretch.Count > 0)
                {
                    blocks.Add(new TargetBlock(TargetBlockKind.ThisWeek, stretch));
                    stretch = new List<TargetDay>();
                }
                // Any day that is not a usual working day gets its own line here, whatever its
                // kind.
                blocks.Add(new TargetBlock(TargetBlockKind.SessionDay, new[] { days[i] }));
            }
            if (stretch.Count > 0)
                blocks.Add(new TargetBlock(TargetBlockKind.ThisWeek, stretch));

            // Then whole calendar weeks starting with next week.  The first of them
            // that holds any days is "next week".
            var first = true;
            for (var weekStart = TaskScheduleResolver.GetStartOfNextWeek(today);
                weekStart <= end; weekStart = weekStart.AddDays(7))
            {
                var weekFinish = weekStart.AddDays(6);
                var stretch2 = new List<TargetDay>();
                // Days between the end of this week and the start of next week would fall into the
                // first week block, because only the upper bound is checked.
                for (; i < days.Count && days[i].Date <= weekFinish; i++)
                    stretch2.Add(days[i]);
                if (stretch2.Count > 0)
                {
                    blocks.Add(new TargetBlock(
                        first ? TargetBlockKind.NextWeek : TargetBlockKind.Week, stretch2));
                    first = false;
                }
            }

            return blocks;
        }

        /// <summary>
        /// Months are keyed by their first day, and they come out in date order because GroupBy
        /// keeps the order in which keys first appear.
        /// </summary>
        private static IReadOnlyList<TargetMonth> BuildMonths(List<TargetDay> days) =>
            days.GroupBy(day => new DateTime(day.Date.Year, day.Date.Month, 1))
                .Select(group => new TargetMonth(group.Key, group.ToList()))
                .ToList();
    }
}
