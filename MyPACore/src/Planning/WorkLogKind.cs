namespace MyPA.Planning
{
    /// <summary>
    /// What a work log entry records. Stored in Outlook by name, so names must not change;
    /// an unknown name reads back as <see cref="Task"/>.
    /// </summary>
    public enum WorkLogKind
    {
        Task = 0,
        Work,
        Ticketing,
        Triage,
        // The activity clock's mail time: the timesheet and the journal read it as triage.
        Email = Triage,
        Planning,
        Meeting,
        ExtraTime,
        OtherWork,
        Activity,
    }
}
