/*
 * Gives the reason replanning is paused; None, value zero, is the default.
 */
namespace MyPA.Tasks
{
    public enum ReplanPause
    {
        None = 0,
        TaskTimer = 1,
        OutOfHours = 2,
    }
}
