using System;

namespace MyPA
{
    /// <summary>
    /// Describes a change to one task in one account's store.
    /// </summary>
    public sealed class TaskChangeEventArgs : EventArgs
    {
        /// <summary>
        /// Values are stored exactly as given; no argument is checked for null.
        /// </summary>
        public TaskChangeEventArgs(string accountEntryId, string taskEntryId, TaskChangeType changeType)
        {
            AccountEntryId = accountEntryId;
            TaskEntryId = taskEntryId;
            ChangeType = changeType;
        }

        public string AccountEntryId { get; }

        public string TaskEntryId { get; }

        public TaskChangeType ChangeType { get; }
    }
}
