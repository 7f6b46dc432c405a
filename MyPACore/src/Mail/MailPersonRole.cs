namespace MyPA.Mail
{
    /// <summary>How a searched person took part: sent it, received it, or either.</summary>
    public enum MailPersonRole
    {
        With,
        From,
        To
    }
}
