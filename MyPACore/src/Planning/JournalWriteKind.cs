namespace MyPA.Planning
{
    /// <summary>What a queued <see cref="JournalWrite"/> does to its work log entry.</summary>
    public enum JournalWriteKind
    {
        Create = 0,
        Update,
        Delete,
    }
}
