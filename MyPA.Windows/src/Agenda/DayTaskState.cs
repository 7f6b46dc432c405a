/*
 * Day-plan states for a Task; the attention strip builds its rows from NoDuration, LikelyOverdue
 * and Settled.
 */
namespace MyPA.Agenda
{
    public enum DayTaskState
    {
        InFlight,
        Settled,
        LikelyOverdue,
        PlannedElsewhere,
        NoDuration,
    }
}
