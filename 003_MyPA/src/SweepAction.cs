namespace MyPA
{
    /// <summary>
    /// What the sweep suggests, and the user chooses, for one message.
    /// </summary>
    public enum SweepAction
    {
        /// <summary>No action: the default, and what a tie or an empty result reads as.</summary>
        Unspecified = 0,
        None = Unspecified,
        Delete,
        Archive,
        Flag,
        Hold,
        Leave,
        Complete,
        LinkToTask,
        CompleteTask,
        BackToMe,
        Task,
        Link,
        Keep,
        MarkComplete,
        MarkDone,
        NeedsReply,
        Reopen,
        Schedule,
        Calendar,
        Block,
        CreateTask,
        LinkToTaskOrMeeting,
        CompleteThreadTask,
        HandTaskBack,
        LeaveInInbox,
        CreateStickyNote,
        Continue
    }
}
