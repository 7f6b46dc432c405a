namespace MyPA.Mail
{
    /// <summary>A search's date range, counted back from now.</summary>
    public enum MailWhen
    {
        Any,
        Today,
        ThisWeek,
        ThisMonth,
        ThisYear
    }
}
