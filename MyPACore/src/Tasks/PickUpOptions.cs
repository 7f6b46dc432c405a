using System.Collections.Generic;
using MyPA.Planning;

namespace MyPA.Tasks;

/// <summary>
/// The choices shown when resuming work on a task that carries forward.
/// Smaller steps are offered first: later today only when there is time left,
/// then the next working day, later this week, next week, and the rest of the
/// month or the next month.
/// </summary>
public static class PickUpOptions
{
    /// <summary>
    /// The fewest days left in the month, counted from the start of next week,
    /// for 'later this month' to be offered.
    /// </summary>
    public const int LaterThisMonthMinimumDays = 7;

    /// <param name="today">The working day carry-forward runs on.</param>
    /// <param name="nextWorkingDay">The day incomplete work would move to.</param>
    /// <param name="lastWorkingDay">The last working day of the week.</param>
    /// <param name="canContinueLaterToday">
    /// Whether there is practical time left in today for started work.
    /// </param>
    public static IReadOnlyList<(ContinuationPreference Choice, string Label)> Choices(
        System.DateTime today,
        System.DateTime nextWorkingDay,
        System.DayOfWeek lastWorkingDay,
        bool canContinueLaterToday)
    {
        // The time of day is dropped so week and month boundaries compare whole days only.
        today = today.Date;
        var choices = new List<(ContinuationPreference, string)>();
        if (canContinueLaterToday)
            choices.Add((ContinuationPreference.LaterToday, "Later today"));
        choices.Add((ContinuationPreference.NextWorkingDay, "Next working day"));
        // Later this week only when the week end comes after the next
        // working day.
        var weekEnd = TaskScheduleResolver.GetWeekEnd(today, true, lastWorkingDay);
        // When the next working day is already the week end, "Later this week" would name the same
        // day as "Next working day", so it is left out.
        if (nextWorkingDay.Date < weekEnd)
            choices.Add((ContinuationPreference.LaterThisWeek, "Later this week"));

        // Exactly one of "Later this month" and "Next month" is added, so the list always ends
        // with a monthly choice.
        choices.Add((ContinuationPreference.NextWorkingWeek, "Next week"));
        // The rest of the month when there are a few days left in it,
        // otherwise the next month.
        choices.Add(HasRoomThisMonth(today)
            ? (ContinuationPreference.LaterThisMonth, "Later this month")
            : (ContinuationPreference.NextMonth, "Next month"));
        return choices;
    }

    /// <summary>
    /// Whether enough days of the month remain, after next week begins, for
    /// "later this month" to be offered.
    /// </summary>
    public static bool HasRoomThisMonth(System.DateTime today)
    {
        var nextWeek = TaskScheduleResolver.GetStartOfNextWeek(today.Date);
        // Both ends count: a next week starting on the 25th of a 30-day month gives 30 - 25 + 1 =
        // 6 days, one short of the minimum.
        var daysLeft = (TaskScheduleResolver.GetEndOfMonth(today.Date) - nextWeek).TotalDays + 1;
        return daysLeft >= LaterThisMonthMinimumDays;
    }

    /// <summary>
    /// The planning window a choice translates to, or null when the choice has
    /// no schedule of its own (LaterToday is placed at the current time rather
    /// than into a window).
    /// </summary>
    public static TargetSchedule? Schedule(ContinuationPreference choice, System.DateTime today, System.DateTime nextWorkingDay, System.DayOfWeek lastWorkingDay)
    {
        today = today.Date;
        switch (choice)
        {
            case ContinuationPreference.NextWorkingDay:
                return new TargetSchedule(nextWorkingDay.Date, nextWorkingDay.Date);
            case ContinuationPreference.LaterThisWeek:
            {
                // From the next working day to the week end, never ending
                // before it starts.
                var weekEnd = TaskScheduleResolver.GetWeekEnd(today, true, lastWorkingDay);
                // Clamped so the window never ends before it starts when the next working day
                // falls after this week's end.
                var end = weekEnd < nextWorkingDay.Date ? nextWorkingDay.Date : weekEnd;
                return new TargetSchedule(nextWorkingDay.Date, end);
            }
            case ContinuationPreference.NextWorkingWeek:
            {
                // The next full work week, running to its own last working day,
                // not to the end of the month.
                var nextWeek = TaskScheduleResolver.GetStartOfNextWeek(today);
                var weekEnd = TaskScheduleResolver.GetWeekEnd(nextWeek, true, lastWorkingDay);
                return new TargetSchedule(nextWeek, weekEnd);
            }
            case ContinuationPreference.LaterThisMonth:
            {
                // The rest of this month, from the start of next week to the
                // month's end. An empty window (nothing left in the month)
                // falls back to the next month.
                var nextWeek = TaskScheduleResolver.GetStartOfNextWeek(today);
                var monthEnd = TaskScheduleResolver.GetEndOfMonth(today);
                // This fallback covers callers that ask for LaterThisMonth even when it was not
                // offered.
                if (nextWeek > monthEnd)
                    return Schedule(ContinuationPreference.NextMonth, today, nextWorkingDay, lastWorkingDay);
                return new TargetSchedule(nextWeek, monthEnd);
            }
            case ContinuationPreference.NextMonth:
            {
                var start = TaskScheduleResolver.GetStartOfNextMonth(today);
                // The end is taken from the next month's start, so the window spans all of that
                // month.
                return new TargetSchedule(start, TaskScheduleResolver.GetEndOfMonth(start));
            }
            default:
                // LaterToday and any other value land here and get no window.
                return null;
        }
    }
}
