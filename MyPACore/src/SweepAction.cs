namespace MyPA
{
    /// <summary>
    /// What the sweep suggests, and the user chooses, for one message. The windows name some
    /// actions their own way (a flagged mail "becomes a task", "Keep" leaves it in the inbox);
    /// those names stand for the same actions the planner carries out.
    /// </summary>
    public enum SweepAction
    {
        /// <summary>No action: the default, and what a tie or an empty result reads as.</summary>
        Unspecified = 0,
        None = Unspecified,
        Delete,
        Archive,
        Flag,
        Task = Flag,
        CreateTask = Flag,
        Schedule = Flag,
        Hold,
        Leave,
        Keep = Leave,
        LeaveInInbox = Leave,
        Complete,
        MarkDone = Complete,
        LinkToTask,
        Link = LinkToTask,
        LinkToTaskOrMeeting = LinkToTask,
        CompleteTask,
        CompleteThreadTask = CompleteTask,
        BackToMe,
        HandTaskBack = BackToMe,
        Reopen = BackToMe,
        MarkComplete,
        NeedsReply,
        Calendar,
        Block,
        CreateStickyNote,
        Continue
    }
}
