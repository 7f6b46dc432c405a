namespace MyPA.Reminders
{
    /// <summary>
    /// Reminder escalation steps, numbered in the order a reminder advances toward its start time.
    /// </summary>
    public enum ReminderStage
    {
        ComingUp = 0,
        GetReady = 1,
        TimeToGo = 2,
        Late = 3,
        /// <summary>Put away by the user; shown no more.</summary>
        Dismissed = 4,
    }
}
