namespace MyPA
{
    /// <summary>What a column clear-out does with the tasks it selects.</summary>
    public enum ClearOutTaskAction
    {
        MarkComplete,
        Delete
    }

    /// <summary>What a column clear-out does with the flagged messages it selects.</summary>
    public enum ClearOutMailAction
    {
        /// <summary>The flag is cleared; only this one may archive the messages.</summary>
        Clear,
        MarkComplete
    }
}
