using System;

namespace MyPA
{
    public sealed class WorkTimerStateChangedEventArgs : EventArgs
    {
        public WorkTimerStateChangedEventArgs(bool isRunning, string outlookItemId, bool completed)
        {
            IsRunning = isRunning;
            OutlookItemId = outlookItemId;
            Completed = completed;
        }

        public bool IsRunning { get; }

        public string OutlookItemId { get; }

        /// <summary>
        /// The stop is a precursor to completing the task: the banner reports both together.
        /// </summary>
        public bool Completed { get; }
    }
}
