namespace MyPA
{
    /// <summary>
    /// What a message's conversation already is (see <see cref="SweepThreadRules.Classify"/>): plain,
    /// a task (a flag outside the swept folder), or linked to an open task or meeting.
    /// </summary>
    public enum SweepThreadKind
    {
        /// <summary>Not part of a task: the default.</summary>
        None = 0,
        Plain = None,
        Unknown = None,
        NotPartOfATask = None,
        Task,
        TaskThread = Task,
        OnYourTask = Task,
        Linked,
        LinkedThread = Linked,
        FiledUnder = Linked
    }
}
