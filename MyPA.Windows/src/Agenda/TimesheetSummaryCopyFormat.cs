/*
 * Four output formats for copying a timesheet summary.
 */
namespace MyPA.Agenda
{
    internal enum TimesheetSummaryCopyFormat
    {
        PlainText,
        Markdown,
        Csv,
        Html,
    }
}
