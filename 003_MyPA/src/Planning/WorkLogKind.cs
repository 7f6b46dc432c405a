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
        Email,
        Triage,
        Planning,
        Meeting,
        ExtraTime,
        OtherWork,
        Activity,
    }
}
