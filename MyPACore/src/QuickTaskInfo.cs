using System;
using System.Collections.Generic;

namespace MyPA
{
    /// <summary>A task read from the quick task line or form; what is not given stays null.</summary>
    public class QuickTaskInfo
    {
        public string Title;
        public DateTime? StartDate;
        public DateTime? DueDate;
        public DateTime? ReminderTime;
        public bool HasDateRange;
        public int? DurationMinutes;
        public int? Priority;
        public int? Intensity;
        public int? Status;
        public string Account;
        public string RecurrenceText;
        public string Notes;
        public List<string> Categories = new List<string>();
        public List<QuickTaskSpan> Spans = new List<QuickTaskSpan>();
    }
}
