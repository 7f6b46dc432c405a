using System;
using System.Collections.Generic;
using System.Linq;
using MyPA.Planning;

namespace MyPA.Tasks
{
    /// <summary>How much working time one date still holds for a task.</summary>
    public sealed class FreeDay
    {
        public FreeDay(DateTime date, int freeMinutes, TargetDayKind kind)
        {
            Date = date;
            FreeMinutes = freeMinutes;
            Kind = kind;
        }

        public DateTime Date { get; }

        /// <summary>What the task could still use on this date, after appointments and
        /// other planned work have taken theirs.</summary>
        public int FreeMinutes { get; }

        public TargetDayKind Kind { get; }
    }

    /// <summary>How much of a task is booked on one date.</summary>
    public sealed class BookedDay
    {
        public BookedDay(DateTime date, int minutes)
        {
            Date = date;
            Minutes = minutes;
        }

        public DateTime Date { get; }

        public int Minutes { get; }
    }

    public static class TaskTime
    {
        /// <summary>How much of a task is booked on each date from now onwards — the
        /// bars under the dash.  Shares count at their size; what has already ended
        /// is skipped.</summary>
        public static IReadOnlyList<BookedDay> BookedByDay(
            Plan plan, string taskId, DateTime now, bool skipUnderWay = false)
        {
            if (plan is null || string.IsNullOrEmpty(taskId)) return Array.Empty<BookedDay>();

            var byDate = new SortedDictionary<DateTime, double>();
            foreach (var block in plan.BlocksForTask(taskId))
            {
                if (block.End <= now) continue;
                // Shares count at their size, so a block split between tasks books only this
                // task's part.
                double minutes = Plan.MinutesFor(block, taskId);
                if (minutes <= 0) continue;
                // A share already under way is skipped when asked, or else counts only
                // for what is left of it.
                if (block.Start < now && skipUnderWay) continue;
                if (block.Start < now)
                {
                    var length = (block.End - block.Start).TotalMinutes;
                    // Only what is left is counted: a 60-minute share of a 09:00–10:00 block at
                    // 09:45 counts as 15.
                    if (length > 0) minutes *= (block.End - now).TotalMinutes / length;
                }
                // Blocks on the same date add up. A missing date starts from 0.
                byDate.TryGetValue(block.Date, out var soFar);
                byDate[block.Date] = soFar + minutes;
            }
            return byDate.Select(pair => new BookedDay(pair.Key, (int)Math.Round(pair.Value)))
                .Where(day => day.Minutes > 0)
                .ToList();
        }

        /// <summary>How much working time each working day or work session from
        /// <paramref name="now"/> to <paramref name="lastDay"/> holds for this task:
        /// the working window and any working-elsewhere periods, minus busy
        /// appointments and drawn plan blocks, and today only its part from
        /// <paramref name="now"/> on.</summary>
        /// <param name="excludeTaskId">A task is not blocked by its own earlier
        /// booking.</param>
        public static IReadOnlyList<FreeDay> FreeByDay(
            DateTime now, DateTime lastDay,
            IReadOnlyList<float[,]> hours,
            IEnumerable<OutlookAppointment> appointments,
            IEnumerable<PlanBlock> planned,
            string excludeTaskId = null)
        {
            var first = now.Date;
            // A last day before today is moved up to today, so today is always measured.
            var last = lastDay.Date < first ? first : lastDay.Date;

            // Only what can still touch the days being measured.
            var busyAppointments = (appointments ?? Enumerable.Empty<OutlookAppointment>())
                .Where(a => a != null && a.AgendaEnd > now && a.AgendaStart.Date <= last).ToList();
            var drawn = (planned ?? Enumerable.Empty<PlanBlock>())
                .Where(b => b != null && Plan.IsDrawn(b) && b.End > now && b.Start.Date <= last)
                .Where(b => excludeTaskId is null
                    || !b.Tasks.Any(t => t.TaskId == excludeTaskId)).ToList();
            var arrays = (hours ?? Array.Empty<float[,]>()).Where(h => h != null).ToList();
            var timeline = TargetDateTimeline.Build(first, arrays, busyAppointments);

            var result = new List<FreeDay>();
            for (var date = first; date <= last; date = date.AddDays(1))
            {
                var day = timeline.DayOn(date);
                TargetDayKind kind;
                // Days past the timeline's end are not typed by appointments, and fall back on
                // working hours alone.
                if (day != null) kind = day.Kind;
                else if (date <= timeline.End) continue;
                else kind = IsUsual(arrays, date) ? TargetDayKind.Working : TargetDayKind.Off;

                if (kind != TargetDayKind.Working && kind != TargetDayKind.WorkSession) continue;
                var windows = Windows(date, kind, arrays, busyAppointments);
                if (date == first)
                    windows = windows.Select(w => (Max(w.Start, now), w.End))
                        .Where(w => w.Item2 > w.Item1).ToList();

                var busy = new List<(DateTime, DateTime)>();
                foreach (var appt in busyAppointments)
                {
                    // An appointment of our own is the drawn block we already subtract;
                    // a working-elsewhere period is part of the window itself; free
                    // time blocks nothing.
                    if (appt.Generated || appt.IsWorkLocation || appt.WorkingElsewhere) continue;
                    // All-day events take no minutes, and they are not subtracted as busy time.
                    if (appt.AllDayEvent || appt.BusyStatus == (int)Microsoft.Office.Interop.Outlook.OlBusyStatus.olFree) continue;
                    busy.Add((appt.AgendaStart, appt.AgendaEnd));
                }
                foreach (var block in drawn) busy.Add((block.Start, block.End));

                var free = 0;
                // Busy spans are merged before subtracting so overlapping appointments are not
                // counted twice.
                foreach (var window in windows) free += (int)Math.Round(Subtract(window, busy));
                result.Add(new FreeDay(date, free, kind));
            }
            return result;
        }

        /// <summary>The first date by which <paramref name="minutes"/> of work fit into
        /// the free time of <paramref name="days"/>, or <c>null</c> if they never
        /// do.</summary>
        public static DateTime? DoneBy(IReadOnlyList<FreeDay> days, int minutes)
        {
            if (days is null || minutes <= 0) return null;
            var sum = 0;
            foreach (var day in days)
            {
                // Free time adds up from the first day: 120, then 0, then 300 covers 400 minutes
                // on the third day.
                sum += day.FreeMinutes;
                if (minutes <= sum) return day.Date;
            }
            return null;
        }

        private static bool IsUsual(List<float[,]> arrays, DateTime date) =>
            arrays.Count != 0
                ? arrays.Any(h => TimesheetWorkingHours.IsWorkingDay(h, date))
                : date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday;

        /// <summary>The working time a date holds: on a usual working day the working
        /// window, across calendars the earliest start and the latest finish (9:00 to
        /// 17:00 without any), plus every working-elsewhere period on that date,
        /// merged.</summary>
        private static List<(DateTime Start, DateTime End)> Windows(
            DateTime date, TargetDayKind kind, List<float[,]> arrays, List<OutlookAppointment> appts)
        {
            var result = new List<(DateTime, DateTime)>();
            if (IsUsual(arrays, date))
            {
                TimeSpan? from = null, until = null;
                if (arrays.Count == 0) { from = TimeSpan.FromHours(9); until = TimeSpan.FromHours(17); }
                foreach (var h in arrays)
                {
                    var (start, end) = TimesheetWorkingHours.ForDay(h, date);
                    if (end <= start) continue;
                    // Across calendars the window takes the earliest start and the latest finish,
                    // so any gap between calendars' hours is still counted as working time.
                    if (from is null || start < from.Value) from = start;
                    if (until is null || end > until.Value) until = end;
                }
                if (from.HasValue && until.HasValue)
                    result.Add((date + from.Value, date + until.Value));
            }
            foreach (var appt in appts)
            {
                if (!appt.WorkingElsewhere || appt.Generated || appt.IsWorkLocation) continue;
                var start = Max(appt.AgendaStart, date);
                // Periods running past midnight are cut to this date.
                var end = Min(appt.AgendaEnd, date.AddDays(1));
                if (end > start) result.Add((start, end));
            }
            return Merge(result);
        }

        private static double Subtract((DateTime Start, DateTime End) window,
            List<(DateTime Start, DateTime End)> busy)
        {
            var taken = Merge(busy
                .Select(b => (Start: Max(b.Start, window.Start), End: Min(b.End, window.End)))
                .Where(b => b.End > b.Start).ToList()).Sum(b => (b.End - b.Start).TotalMinutes);
            return Math.Max(0, (window.End - window.Start).TotalMinutes - taken);
        }

        private static List<(DateTime Start, DateTime End)> Merge(
            List<(DateTime Start, DateTime End)> spans)
        {
            var result = new List<(DateTime, DateTime)>();
            foreach (var span in spans.OrderBy(s => s.Start))
            {
                // Spans that touch at the end are merged as well, so 9–10 and 10–11 become 9–11.
                if (result.Count > 0 && span.Start <= result[result.Count - 1].Item2)
                {
                    var last = result[result.Count - 1];
                    result[result.Count - 1] = (last.Item1, Max(last.Item2, span.End));
                }
                else result.Add(span);
            }
            return result;
        }

        private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;
        private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
    }
}
