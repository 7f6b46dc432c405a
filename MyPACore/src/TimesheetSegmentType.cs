namespace MyPA
{
    /// <summary>What a stretch of the timesheet day was spent on.</summary>
    public enum TimesheetSegmentType
    {
        TaskWork,
        EmailProcessing,
        Planning,
        Meeting,
        Lunch,
        Commute,
        OutOfOffice,
        Checkpoint,
        Buffer,
        Other
    }
}
