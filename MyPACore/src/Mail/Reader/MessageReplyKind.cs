namespace MyPA.Mail.Reader
{
    /// <summary>Which answer the reading pane starts.</summary>
    public enum MessageReplyKind
    {
        Reply,
        ReplyAll,
        Forward
    }
}
