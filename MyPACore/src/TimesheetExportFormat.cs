namespace MyPA
{
    /// <summary>The shapes a timesheet day can be exported in.</summary>
    public enum TimesheetExportFormat
    {
        TaskTotalsTsv,
        CategoryTotalsTsv,
        CategoryItemsTsv,
        ChronologicalText,
        DayWithGapsText
    }
}
