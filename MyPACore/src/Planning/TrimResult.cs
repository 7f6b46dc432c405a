namespace MyPA.Planning
{
    /// <summary>What cutting a block in progress down to a new end did.</summary>
    public enum TrimResult
    {
        Unchanged = 0,
        Trimmed,

        /// <summary>The block was left with no length and was deleted.</summary>
        Removed,
    }
}
