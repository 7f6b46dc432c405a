namespace MyPA.Mail
{
    /// <summary>Which of a store's folders this is; Other is any folder Outlook gives no role.</summary>
    public enum MailFolderKind
    {
        Other,
        Inbox,
        Drafts,
        Sent,
        Outbox,
        Deleted,
        Junk,
        Archive,
        /// <summary>A folder Smart Sweep files into.</summary>
        SweepTarget
    }
}
