namespace MyPA.Updates
{
    /// <summary>How a check for updates ended.</summary>
    public enum UpdateCheckStatus
    {
        UpToDate,
        UpdateAvailable,
        Skipped,
        InProgress,
        Failed,
    }
}
