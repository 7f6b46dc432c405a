namespace MyPA.Mail
{
    /// <summary>A message's importance, numbered as Outlook numbers it (olImportanceLow = 0).</summary>
    public enum MailImportance
    {
        Low = 0,
        Normal = 1,
        High = 2
    }
}
