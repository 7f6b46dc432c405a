namespace MyPA.Mail.Reader
{
    /// <summary>What a meeting message is: an invitation, an answer to one, or a cancellation.</summary>
    public enum MeetingMessageKind
    {
        Request,
        Response,
        Cancellation
    }
}
