namespace MyPA
{
    /// <summary>How a run of archive training ended, or that it is running.</summary>
    public enum ArchiveTrainingOutcome
    {
        Running,
        Completed,
        Failed,
        Cancelled,
        Paused,
        NoArchiveFolder,
        NothingToTrain
    }
}
