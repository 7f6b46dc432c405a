/*
 * Holds one day's task summaries in three lists and its meetings in a fourth.
 */
using System.Collections.Generic;

namespace MyPA
{
    public class DaySummary
    {
        /// <summary>
        /// Getter-only, so each list is never replaced and never null.
        /// </summary>
        public List<TaskSummary> CompletedTasks { get; } = new List<TaskSummary>();
        public List<TaskSummary> ProgressedTasks { get; } = new List<TaskSummary>();
        public List<TaskSummary> UnworkedTasks { get; } = new List<TaskSummary>();
        public List<MeetingSummary> Meetings { get; } = new List<MeetingSummary>();
    }
}
