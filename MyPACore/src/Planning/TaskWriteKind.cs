namespace MyPA.Planning
{
    /// <summary>
    /// Which part of a task a queued <see cref="TaskWrite"/> writes back. The queue keeps one
    /// write per task and kind.
    /// </summary>
    public enum TaskWriteKind
    {
        Create = 0,
        Delete,
        ClearFlag,
        Duration,
        Status,
        Schedule,
        Due,
        Priority,
        Intensity,
        Category,
        Title,
        Reminder,
        Contacts,
        ConfirmReview,
        TaskKey,
        RecordedWork,
    }
}
