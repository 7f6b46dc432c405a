namespace MyPA.Updates
{
    /// <summary>
    /// Where the installer of a downloaded update stands. The reminder windows name some states
    /// in other words; each of those is the same value.
    /// </summary>
    public enum UpdateInstallationStatus
    {
        NotStarted = 0,

        /// <summary>The same state as <see cref="NotStarted"/>.</summary>
        Idle = NotStarted,

        Running = 1,

        /// <summary>The same state as <see cref="Running"/>.</summary>
        InProgress = Running,

        Completed = 2,

        /// <summary>The same state as <see cref="Completed"/>.</summary>
        Succeeded = Completed,

        Failed = 3,
    }
}
