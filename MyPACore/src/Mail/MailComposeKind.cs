namespace MyPA.Mail
{
    /// <summary>What a composer window is writing: a new message, an answer to one, or the
    /// reply that goes with a meeting response.</summary>
    public enum MailComposeKind
    {
        New,
        Reply,
        ReplyAll,
        Forward,
        AcceptMeeting,
        TentativeMeeting,
        DeclineMeeting
    }
}
