using System;

namespace MyPA.Tasks
{
    /// <summary>
    /// The start and due dates to give a task, with an optional reminder.
    /// </summary>
    public readonly struct TargetSchedule
    {
        public TargetSchedule(DateTime? start, DateTime? due) : this(start, due, null, false) { }

        public TargetSchedule(DateTime? start, DateTime? due, DateTime? reminder, bool clearReminder)
        {
            Start = start;
            Due = due;
            Reminder = reminder;
            ClearReminder = clearReminder;
        }

        /// <summary>Null leaves the start unset.</summary>
        public DateTime? Start { get; }
        public DateTime? Due { get; }

        /// <summary>Where it is not null, the reminder is set to this.</summary>
        public DateTime? Reminder { get; }

        public bool ClearReminder { get; }
    }

    /// <summary>
    /// Date expressions such as "today and tomorrow" or "this week" become a
    /// window for the schedule to offer work on, and nothing more precise: the
    /// agenda works out when within it.
    /// </summary>
    public static class TaskScheduleResolver
    {
        /// <summary>End of the calendar week - always on or after <paramref name="date"/>.</summary>
        public static DateTime GetEndOfCalendarWeek(DateTime date)
        {
            // Sunday is 0, so on a Sunday this gives the same day, and a Monday gives six days on.
            var daysUntilEnd = ((int)DayOfWeek.Sunday - (int)date.DayOfWeek + 7) % 7;
            return date.AddDays(daysUntilEnd).Date;
        }

        public static DateTime GetStartOfNextWeek(DateTime reference)
        {
            var offset = ((int)DayOfWeek.Monday - (int)reference.DayOfWeek + 7) % 7;
            // On a Monday this means the following Monday, never today.
            if (offset == 0) offset = 7;
            return reference.AddDays(offset).Date;
        }

        public static DateTime GetWorkingDayInWeek(DateTime weekEnd, DayOfWeek lastWorkingDay, DateTime notBefore)
        {
            // Expects weekEnd to be a Sunday, so the week runs Monday to Sunday.
            var weekStart = weekEnd.AddDays(-6);
            // Moves the week's last working day to a Monday-based offset: Friday gives 4, Sunday
            // gives 6.
            var offset = ((int)lastWorkingDay + 6) % 7;
            var result = weekStart.AddDays(offset);
            if (result > weekEnd) result = weekEnd;
            // Late in the week the working day may already be past; today is then the due date, so
            // the range never runs backwards.
            if (result < notBefore) result = notBefore;
            return result;
        }

        /// <summary>
        /// Either the end of the calendar week or the last working day of the
        /// calendar week.
        /// </summary>
        public static DateTime GetWeekEnd(DateTime reference, bool workWeek, DayOfWeek lastWorkingDay)
        {
            var calendarWeekEnd = GetEndOfCalendarWeek(reference);
            // Only the current week is clamped to today; a later week starts after it anyway.
            return workWeek ? GetWorkingDayInWeek(calendarWeekEnd, lastWorkingDay, reference.Date) : calendarWeekEnd;
        }

        /// <summary>The day before the weekend's end: the Saturday before a Sunday.</summary>
        public static DateTime GetWeekendStart(DateTime weekendEnd) => weekendEnd.AddDays(-1).Date;

        public static DateTime GetEndOfMonth(DateTime reference) =>
            new DateTime(reference.Year, reference.Month, DateTime.DaysInMonth(reference.Year, reference.Month));

        /// <summary>
        /// The day after the month's last day, so December rolls into January of the next year.
        /// </summary>
        public static DateTime GetStartOfNextMonth(DateTime reference) => GetEndOfMonth(reference).AddDays(1);

        /// <summary>
        /// What a command means as a window for the schedule to work within,
        /// relative to <paramref name="today"/> - or null where a command
        /// gives no dates to resolve, so the dates already on the card are
        /// left exactly as they were. Today itself is included.
        /// </summary>
        public static TargetSchedule? Resolve(TaskTargetCommand command, DayOfWeek lastWorkingDay, DateTime today,
            DateTime? currentStart = null)
        {
            // Any time of day is dropped so every date below is a plain date.
            today = today.Date;

            switch (command)
            {
                // Dates only, never a time of day.
                case TaskTargetCommand.Today:
                    return new TargetSchedule(today, today);

                case TaskTargetCommand.Tomorrow:
                    var tomorrow = today.AddDays(1);
                    return new TargetSchedule(tomorrow, tomorrow);

                case TaskTargetCommand.TodayAndTomorrow:
                    return new TargetSchedule(today, today.AddDays(1));

                case TaskTargetCommand.ThisWeek:
                    // On a Saturday after a Friday last working day, the due date is today.
                    return new TargetSchedule(today, GetWeekEnd(today, workWeek: true, lastWorkingDay));

                case TaskTargetCommand.NextWeek:
                    var nextWeekStart = GetStartOfNextWeek(today);
                    return new TargetSchedule(nextWeekStart, GetWeekEnd(nextWeekStart, workWeek: true, lastWorkingDay));

                case TaskTargetCommand.ThisWeekAndWeekend:
                    return new TargetSchedule(today, GetWeekEnd(today, workWeek: false, lastWorkingDay));

                case TaskTargetCommand.ThisWeekend:
                    var thisWeekEnd = GetWeekEnd(today, workWeek: false, lastWorkingDay);
                    var thisWeekendStart = GetWeekendStart(thisWeekEnd);
                    // On a Sunday the weekend's start would be yesterday, so it becomes today.
                    if (thisWeekendStart < today) thisWeekendStart = today;
                    return new TargetSchedule(thisWeekendStart, thisWeekEnd);

                case TaskTargetCommand.NextWeekAndWeekend:
                    var followingWeekStart = GetStartOfNextWeek(today);
                    return new TargetSchedule(followingWeekStart, GetWeekEnd(followingWeekStart, workWeek: false, lastWorkingDay));

                case TaskTargetCommand.EndOfNextWeek:
                    // The start stays where it was, but never after the new due date.
                    var followingWeekEnd = GetWeekEnd(GetStartOfNextWeek(today), workWeek: true, lastWorkingDay);

                    // No current start leaves the start unset; a start later than the new due date
                    // is brought back to it.
                    DateTime? start = currentStart?.Date;
                    if (start.HasValue && start.Value > followingWeekEnd) start = followingWeekEnd;
                    return new TargetSchedule(start, followingWeekEnd);

                case TaskTargetCommand.ThisMonth:
                    return new TargetSchedule(today, GetEndOfMonth(today));

                case TaskTargetCommand.NextMonth:
                    var nextMonthStart = GetStartOfNextMonth(today);
                    return new TargetSchedule(nextMonthStart, GetEndOfMonth(nextMonthStart));

                default:
                    // A command that gives no dates leaves the card's dates exactly as they are.
                    return null;
            }
        }
    }
}
