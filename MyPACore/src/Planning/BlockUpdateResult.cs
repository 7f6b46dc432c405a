namespace MyPA.Planning
{
    /// <summary>How rewriting one existing planned block turned out.</summary>
    public enum BlockUpdateResult
    {
        Written = 0,

        /// <summary>The block was not where it was expected; it may be made again.</summary>
        NotFound,

        Failed,
    }
}
