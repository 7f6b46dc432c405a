/*
 * Holds a message's identifying fields and, optionally, the task it is worked on for. The task
 * fields have private setters and are filled only through ForTask, which builds a new instance, so
 * once made an instance never changes.
 */
namespace MyPA.Planning
{
    /// <summary>
    /// A message on screen, and the task it belongs to when it has one.
    /// </summary>
    public sealed class PlannerActivityMessage
    {
        public PlannerActivityMessage(string entryId, string subject, string category, string accountEntryId)
        {
            EntryId = entryId;
            Subject = subject;
            Category = category;
            AccountEntryId = accountEntryId;
        }

        public string EntryId { get; }
        public string Subject { get; }
        public string Category { get; }
        public string AccountEntryId { get; }

        /// <summary>
        /// An empty or null task id passed to ForTask leaves this false, even when a title or
        /// category was given.
        /// </summary>
        public bool HasTask => !string.IsNullOrEmpty(TaskId);
        public string TaskId { get; private set; }
        public string TaskTitle { get; private set; }
        public string TaskCategory { get; private set; }
        public string TaskAccountEntryId { get; private set; }

        /// <summary>The same message, worked on for the given task.</summary>
        public PlannerActivityMessage ForTask(string taskId, string title, string category, string accountEntryId)
        {
            // Copies the message fields into a fresh instance and leaves this one as it was, so a
            // message with no task can be reused for several tasks.
            return new PlannerActivityMessage(EntryId, Subject, Category, AccountEntryId)
            {
                TaskId = taskId,
                TaskTitle = title,
                TaskCategory = category,
                TaskAccountEntryId = accountEntryId
            };
        }
    }
}
