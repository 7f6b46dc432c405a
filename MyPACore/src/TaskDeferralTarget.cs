namespace MyPA
{
    /// <summary>Where a deferred task is pushed: the next working day or the start of next working week.</summary>
    public enum TaskDeferralTarget
    {
        NextWorkingDay,
        NextWorkingWeek
    }
}
