namespace MyPA.Mail.Reader
{
    /// <summary>An answer to a meeting message.</summary>
    public enum MeetingReply
    {
        Accept,
        Tentative,
        Decline,
        RemoveFromCalendar,
        AcceptProposal
    }
}
