namespace MyPA.Reminders
{
    /// <summary>
    /// Category of a calendar reminder: appointment, online, travel or all-day.
    /// </summary>
    public enum ReminderKind
    {
        Appointment = 0,
        Online = 1,
        Travel = 2,
        AllDay = 3,
        /// <summary>A block of work MyPA put in the calendar.</summary>
        WorkBlock = 4,
        /// <summary>Time the user kept for themselves.</summary>
        MyTime = 5,
    }
}
