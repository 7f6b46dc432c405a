/*
 * Names the field a piece of quick-entry text fills; Unknown, listed first, is the zero value an
 * unset field reads as.
 */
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
        Duration,
        Priority,
        Intensity,
        Category,
        Account,
        Recurrence,
        Location,
        Private,
        Reminder,
        TimeZone,
        Online,
        DueTime,
        ReminderTime
    }
}
