namespace MyPA.Planning
{
    /// <summary>What a queued <see cref="AppointmentWrite"/> does to its appointment.</summary>
    public enum AppointmentWriteKind
    {
        Create = 0,
        Update,
        Delete,
    }
}
