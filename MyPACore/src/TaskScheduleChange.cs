namespace MyPA
{
    /// <summary>
    /// Which dates a <see cref="TaskUpdateRequest"/> writes.
    /// </summary>
    public enum TaskScheduleChange
    {
        // The dates are left as they are.
        None,
        // Start and due date are both written; null clears one.
        SetSchedule,
        // Only the due date is written; the start follows it when it would lie after it.
        SetDueDate,

        // Other names the views use for the same changes.
        Replace = SetSchedule,
        Clear = SetSchedule,
        ClearDue = SetDueDate,
        GroupOnly = SetDueDate
    }
}
