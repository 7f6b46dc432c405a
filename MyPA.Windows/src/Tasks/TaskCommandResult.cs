namespace MyPA.Tasks {
    /// <summary>
    /// The outcome of one task command: how many items succeeded and failed.
    /// </summary>
    public sealed class TaskCommandResult {
        /// <summary>
        /// Succeeded and Failed are set only inside the assembly, so callers read them without
        /// being able to change the tally.
        /// </summary>
        public int Succeeded { get; internal set; }

        public int Failed { get; internal set; }

        /// <summary>First failure's message; null when nothing failed.</summary>
        public string FirstError { get; internal set; }

        /// <summary>
        /// A mixed result can report true for both AnySucceeded and AnyFailed.
        /// </summary>
        public bool AnySucceeded => Succeeded > 0;

        public bool AnyFailed => Failed > 0;
    }
}
