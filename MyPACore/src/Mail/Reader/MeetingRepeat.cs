namespace MyPA.Mail.Reader
{
    /// <summary>A meeting series' pattern, as Outlook's recurrence types.</summary>
    public enum MeetingRepeat
    {
        Daily,
        Weekly,
        Monthly,
        MonthlyNth,
        Yearly,
        YearlyNth
    }
}
