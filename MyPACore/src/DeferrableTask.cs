/*
 * Carries one task's identity, dates and scheduling values as plain settable properties, with no
 * logic of its own.
 */
using System;

namespace MyPA
{
    public class DeferrableTask
    {
        public string EntryId { get; set; }
        public string StoreId { get; set; }
        public string Title { get; set; }
        public string AccountName { get; set; }
        public string Categories { get; set; }
        /// <summary>
        /// StartDate and DueDate are nullable, so a task may have neither; IsOverdue is a separate
        /// stored flag, not derived from DueDate here.
        /// </summary>
        public DateTime? StartDate { get; set; }
        public DateTime? DueDate { get; set; }
        public bool IsOverdue { get; set; }
        public bool HasDuration { get; set; }
        public int DurationMinutes { get; set; }
        public bool IsMailItem { get; set; }
        public bool IsRecurring { get; set; }
        public int TaskSetId { get; set; }
        public DateTime NextWorkingDay { get; set; }
        public DateTime NextWorkingWeekStart { get; set; }
    }
}
