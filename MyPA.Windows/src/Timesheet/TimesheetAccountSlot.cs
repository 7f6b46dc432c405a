/*
 * Names three timesheet account slots: primary, secondary and personal.
 */
namespace MyPA.Timesheet
{
    internal enum TimesheetAccountSlot
    {
        Primary,
        Secondary,
        Personal,
    }
}
