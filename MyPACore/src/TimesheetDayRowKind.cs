namespace MyPA
{
    /// <summary>A row of the day view: a segment, or a gap with nothing logged.</summary>
    public enum TimesheetDayRowKind
    {
        Entry,
        Gap
    }
}
