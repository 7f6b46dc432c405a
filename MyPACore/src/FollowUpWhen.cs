namespace MyPA
{
    /// <summary>When a sent message is to be chased if no answer comes.</summary>
    public enum FollowUpWhen
    {
        Today,
        Tomorrow,
        ThisWeek,
        NextWeek,
        ThisMonth,
        NextMonth,
        OnDate
    }
}
