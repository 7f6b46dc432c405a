/*
 * Five target day kinds numbered 0 to 4; Working, value zero, is the default.
 */
namespace MyPA.Tasks
{
    public enum TargetDayKind
    {
        Working = 0,
        WorkSession = 1,
        NotWorking = 2,
        Travelling = 3,
        Off = 4,
    }
}
