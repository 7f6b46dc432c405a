namespace MyPA
{
    /// <summary>What a recognised piece of quick-entry text sets.</summary>
    public enum QuickTaskField
    {
        Unknown,
        Title,
        StartDate,
        StartTime,
        DueDate,
        DueTime,
        Duration,
        Priority,
        Intensity,
        Category,
        Account,
        Recurrence,
        Location,
        Private,
        Reminder,
        ReminderTime,
        TimeZone,
        Online
    }
}
