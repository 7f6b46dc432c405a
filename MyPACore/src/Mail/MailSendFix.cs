namespace MyPA.Mail
{
    /// <summary>What the button on a send-check warning does.</summary>
    public enum MailSendFix
    {
        None,
        Attach,
        Subject,
        Text,
        AddMentioned,
        AddDropped,
        SenderOnly,
        SendNextMorning
    }
}
