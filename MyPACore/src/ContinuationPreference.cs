namespace MyPA
{
    /// <summary>
    /// When a task that was stopped part-way is picked up again. The first two values follow the
    /// order of the stop-work window's list ("Continue later", "Finished").
    /// </summary>
    public enum ContinuationPreference
    {
        LaterToday = 0,
        // Finished for now: the task keeps its due date.
        KeepDue = 1,
        NextWorkingDay,
        LaterThisWeek,
        NextWorkingWeek,
        LaterThisMonth,
        NextMonth,
        // No choice was asked for.
        Unasked,

        NextWorkday = NextWorkingDay
    }
}
