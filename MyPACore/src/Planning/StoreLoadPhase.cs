namespace MyPA.Planning
{
    /// <summary>
    /// The step a store load has reached; <see cref="StoreLoadProgressText"/> words each one.
    /// </summary>
    public enum StoreLoadPhase
    {
        Counting = 0,
        ReadingTasks,
        ReadingCalendars,
        ReadingContacts,
        KeyContacts,
        CatchingUpSentMail,
        ScanningNames,
        Planning,
        Finished,
    }
}
