namespace MyPA
{
    /// <summary>
    /// How much the log records. Each level records itself and everything more significant;
    /// the stored setting holds the number.
    /// </summary>
    public enum LoggingLevel
    {
        None = 0,
        Errors = 1,
        Warnings = 2,
        Basic = 3,

        /// <summary>The same level as <see cref="Basic"/>.</summary>
        Normal = Basic,

        Verbose = 4,
    }
}
