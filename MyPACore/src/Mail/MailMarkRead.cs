namespace MyPA.Mail
{
    /// <summary>When a message shown in the reading pane is marked read.</summary>
    public enum MailMarkRead
    {
        OnSelectionChange,
        WhenViewed,
        Never
    }
}
