/*
 * Six target block kinds numbered 0 to 5; Today, value zero, is the default.
 */
namespace MyPA.Tasks
{
    public enum TargetBlockKind
    {
        Today = 0,
        Tomorrow = 1,
        ThisWeek = 2,
        SessionDay = 3,
        NextWeek = 4,
        Week = 5,
    }
}
