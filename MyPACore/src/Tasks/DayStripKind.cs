/*
 * Classifies a day strip entry as free time, a task block or a meeting.
 */
namespace MyPA.Tasks
{
    public enum DayStripKind
    {
        Free = 0,
        TaskBlock = 1,
        Meeting = 2,
    }
}
