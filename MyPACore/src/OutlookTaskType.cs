namespace MyPA
{
    /// <summary>
    /// What Outlook item an <see cref="OutlookTask"/> stands for.
    /// </summary>
    public enum OutlookTaskType
    {
        // An Outlook task item.
        Todo,
        // A flagged mail the user received.
        ReceivedEmail,
        // A flagged mail the user sent.
        SentEmail,
        // A checkpoint step the planner adds to a day.
        Checkpoint,

        // Other names the code uses for the same kinds.
        Task = Todo,
        Loose = Todo,
        Normal = Todo,
        olTaskTypeNormal = Todo,
        OUTLOOK_CODE = Todo,
        Email = ReceivedEmail,
        Mail = ReceivedEmail,
        IncomingEmail = ReceivedEmail,
        StoredEmail = ReceivedEmail,
        OutgoingEmail = SentEmail,
        EmailSent = SentEmail,
        CheckpointStep = Checkpoint
    }
}
