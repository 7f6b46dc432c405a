/*
 * Lists the sources a work log entry can record; members after Stated take 2 through 8.
 */
namespace MyPA.Planning
{
    public enum WorkLogSource
    {
        Timer = 0,
        Stated = 1,
        Manual,
        Measured,
        Estimated,
        TaskMeasured,
        TaskEstimated,
        TaskCompleted,
        TimerStopped,
    }
}
