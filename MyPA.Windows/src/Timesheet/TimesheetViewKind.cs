/*
 * Views a timesheet can switch between, from entries to per-category items.
 */
namespace MyPA.Timesheet
{
    internal enum TimesheetViewKind
    {
        Entries,
        Timeline,
        Tasks,
        Meetings,
        Categories,
        CategoryItems,
    }
}
