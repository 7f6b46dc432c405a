/*
 * Shared enums for alert filtering, progress bars, date picks, popup placement, reminder requests,
 * the task board, task changes, due groups, timer origins and work-log prompts.
 */
namespace MyPA
{
    public enum AlertFilterMode
    {
        All,
        RedOnly,
        AmberOnly,
        AlertsOnly,
        HighPriorityOrDueToday,
        EmailsOlderThan7Days,
        EmailsOlderThan14Days,
    }

    public enum BarKind
    {
        Recorded,
        Spent,
        Booked,
        Left,
        Needed,
    }

    public enum DatePicks
    {
        Upcoming,
        Past,
    }

    internal enum PhraseMarkKind
    {
        Reading,
        Impossible,
        Rejected,
    }

    public enum PopupPlacement
    {
        Below,
        UnderCard,
        Beside,
    }

    internal enum ReminderRequest
    {
        Act,
        Dismiss,
        DismissAll,
        StopTimer,
        OpenInOutlook,
        ShowInDayPlan,
    }

    /// <summary>
    /// Has the same five members, in the same order, as InventoryLens in the Agenda code.
    /// </summary>
    public enum TaskBoardColumn
    {
        Backlog,
        Scheduled,
        InProgress,
        Waiting,
        Done,
    }

    public enum TaskChangeType
    {
        Added,
        Updated,
        Removed,
    }

    public enum TaskDueGroup
    {
        Today,
        Tomorrow,
        ThisWeek,
        NextWeek,
        Later,
    }

    public enum TimerOrigin
    {
        Outlook,
        DayPlan,
        TaskBoard,
    }

    public enum WorkLogPromptKind
    {
        Work,
        Meeting,
        Commute,
        OutOfOffice,
    }
}
