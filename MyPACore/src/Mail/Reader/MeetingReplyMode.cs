namespace MyPA.Mail.Reader
{
    /// <summary>Whether a meeting answer is sent at once, opened to edit first, or not sent.</summary>
    public enum MeetingReplyMode
    {
        Send,
        Edit,
        DoNotSend
    }
}
