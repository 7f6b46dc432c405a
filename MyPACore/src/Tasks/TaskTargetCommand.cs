/*
 * Names where a task can be aimed, from Today through NextMonth or a SpecificDate; Today is the
 * default zero value.
 */
namespace MyPA.Tasks
{
    public enum TaskTargetCommand
    {
        Today,
        Tomorrow,
        TodayAndTomorrow,
        ThisWeek,
        NextWeek,
        ThisWeekAndWeekend,
        ThisWeekend,
        NextWeekAndWeekend,
        EndOfNextWeek,
        ThisMonth,
        NextMonth,
        SpecificDate
    }
}
