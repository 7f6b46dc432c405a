/*
 * Carries the state of an archive training run to event handlers as one outcome value with an
 * optional exception, and exposes flag properties derived from that outcome.
 */
using System;

namespace MyPA
{
    public sealed class ArchiveTrainingStatusEventArgs : EventArgs
    {
        /// <summary>
        /// Maps the flags with running first, then failed, then completed, and all false gives
        /// Cancelled, so (false, true, true) yields Failed.
        /// </summary>
        public ArchiveTrainingStatusEventArgs(bool isRunning, bool completed, bool failed, Exception error)
            : this(isRunning
                ? ArchiveTrainingOutcome.Running
                : failed
                    ? ArchiveTrainingOutcome.Failed
                    : completed
                        ? ArchiveTrainingOutcome.Completed
                        : ArchiveTrainingOutcome.Cancelled, error)
        {
        }

        public ArchiveTrainingStatusEventArgs(ArchiveTrainingOutcome outcome, Exception error = null)
        {
            Outcome = outcome;
            Error = error;
        }

        public ArchiveTrainingOutcome Outcome { get; }
        public bool IsRunning => Outcome == ArchiveTrainingOutcome.Running;
        public bool Completed => Outcome == ArchiveTrainingOutcome.Completed;
        public bool Failed => Outcome == ArchiveTrainingOutcome.Failed;
        public Exception Error { get; }
    }
}
