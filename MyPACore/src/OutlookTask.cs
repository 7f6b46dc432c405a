using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA
{
    public class OutlookTask
    {
        public DateTime StartDate;
        public DateTime DueDate;
        public int EstimatedMinutes;
        public int Priority;
        public int? Intensity;
        public int Status;
        public string Title;
        public string Category;
        public string Id;
        public DateTime? ReminderTime;
        public DateTime CreatedDate;
        public OutlookTaskType Type;
        public bool Private;
        public int MinutesNotScheduled;
        public bool ScheduledDuringRun;
        public bool Overdue;
        // Stable identity of the folder this task was loaded from.
        public int TaskSetId;
        // The entry identity of the account this task was loaded from.
        public string AccountEntryId;
        public string SenderName;
        // When the task was marked Complete.
        public DateTime? DateCompleted;
        // Outlook's LastModificationTime.
        public DateTime LastModified;
        // Mirror of Outlook TaskItem.IsRecurring.
        public bool Recurring;
        // Urgency score, set by CalculatePressure.
        public double Pressure;

        /// <summary>
        /// Links read from the task.
        /// </summary>
        public IReadOnlyList<string> Hyperlinks { get; set; }

        public IReadOnlyList<OutlookTaskAttachment> Attachments { get; set; }

        /// <summary>The task's joining key; empty when it has none.</summary>
        public string TaskKey { get; set; }

        /// <summary>The running total of minutes recorded against the task.</summary>
        public int RecordedMinutes { get; set; }

        /// <summary>When time was last recorded against the task.</summary>
        public DateTime? RecordedOn { get; set; }

        /// <summary>
        /// Whether this task can have linked emails: an Outlook task that has a key.
        /// </summary>
        public bool HasLinkedEmails => Type == OutlookTaskType.OUTLOOK_CODE && !string.IsNullOrEmpty(TaskKey);

        /// <summary>
        /// Reminder time is used only when it falls on the due day; otherwise the due time is 23:45
        /// on that day.
        /// </summary>
        public DateTime DueDateAndTime
        {
            get
            {
                if (ReminderTime.HasValue && ReminderTime.Value.Date == DueDate.Date)
                {
                    return ReminderTime.Value;
                }
                else
                {
                    return DueDate.Date + TimeSpan.FromHours(23.75);
                }
            }
        }

        /// <summary>
        /// A shallow copy, for snapshot and comparison.
        /// </summary>
        public OutlookTask Clone() => (OutlookTask)MemberwiseClone();

        /// <summary>
        /// Whether <paramref name="other"/> carries the same identifying and schedulable content,
        /// contact identity included. Transient state, Hyperlinks and Attachments are not compared.
        /// Self-comparison short-circuits to true.
        /// </summary>
        public bool HasSameContentAs(OutlookTask other)
        {
            if (other == null) return false;
            // Reference equality is checked before the field comparisons, so comparing an object
            // with itself is quick.
            if (object.ReferenceEquals(this, other)) return true;
            return string.Equals(Id, other.Id, StringComparison.OrdinalIgnoreCase)
                && StartDate == other.StartDate
                && DueDate == other.DueDate
                && EstimatedMinutes == other.EstimatedMinutes
                && Priority == other.Priority
                && Intensity == other.Intensity
                && Status == other.Status
                && string.Equals(Title ?? string.Empty, other.Title ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(Category ?? string.Empty, other.Category ?? string.Empty, StringComparison.Ordinal)
                && ReminderTime == other.ReminderTime
                && CreatedDate == other.CreatedDate
                && Type == other.Type
                && Private == other.Private
                && TaskSetId == other.TaskSetId
                && string.Equals(AccountEntryId ?? string.Empty, other.AccountEntryId ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && string.Equals(SenderName ?? string.Empty, other.SenderName ?? string.Empty, StringComparison.Ordinal)
                && DateCompleted == other.DateCompleted
                && Recurring == other.Recurring
                && string.Equals(TaskKey ?? string.Empty, other.TaskKey ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && RecordedMinutes == other.RecordedMinutes
                && RecordedOn == other.RecordedOn
                && SameKeys(DeclaredContacts, other.DeclaredContacts)
                && Contacts.ContactRef.SameAs(Participants, other.Participants);
        }

        private static bool SameKeys(IReadOnlyList<string> a, IReadOnlyList<string> b)
        {
            // Null lists are treated as empty. Order matters, so the same keys in a different
            // order do not match.
            a = a ?? Array.Empty<string>();
            b = b ?? Array.Empty<string>();
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>
        /// Scores the task's urgency from its priority, the time left to its due date, the daily
        /// effort it needs, its age and its status.
        /// </summary>
        public void CalculatePressure(DateTime today)
        {
            // The priority fraction is clamped to 0 to 1. Priority 2 or more gives 1.0, priority 1
            // gives 0.5.
            double priorityFraction = Math.Min(1.0, Math.Max(0.0, Priority / 2.0));
            double daysRemaining = (DueDateAndTime - today).TotalDays;
            // A due time that is now or past counts as fully urgent. Two days left gives 0.5, and
            // under a day is capped at 1.0.
            double urgencyFraction = daysRemaining <= 0 ? 1.0 : Math.Min(1.0, 1.0 / daysRemaining);
            // The divisor is at least 1 day. For example, 120 minutes over 4 days is 30 minutes a
            // day, a fraction of 0.5.
            double minsPerDay = EstimatedMinutes / Math.Max(1.0, daysRemaining);
            double dedicatedFraction = Math.Min(1.0, minsPerDay / 60.0);
            // A creation date in 2100 or later counts as no age at all.
            double ageDays = CreatedDate.Year < 2100 ? (today - CreatedDate).TotalDays : 0.0;
            double ageFraction = Math.Min(1.0, ageDays / 14.0);
            double notStartedPenalty = Status == 0 ? 0.5 : 0.0;
            // Status 3 takes 1.0 off the score. The scale runs from about -1 for a completed task
            // up to about 8.5.
            double completedBonus = Status == 3 ? -1.0 : 0.0;
            double sameStartDate = DueDate.Date == StartDate.Date ? 1.0 : 0.0;

            Pressure = 3.0 * priorityFraction
                     + 2.0 * urgencyFraction
                     + 1.0 * dedicatedFraction
                     + 1.0 * ageFraction
                     + notStartedPenalty
                     + completedBonus
                     + sameStartDate;
        }

        public int CalculateTotalTimeToFill(int timescale)
        {
            // Estimates of at least one timescale are rounded up to a whole number of timescales.
            // With a timescale of 30, 70 becomes 90, while 20 stays 20.
            return EstimatedMinutes >= timescale
                ? ((int)Math.Ceiling((double)EstimatedMinutes / timescale)) * timescale
                : EstimatedMinutes;
        }

        // The task's time spread over its window, in quarter hours, weighted up for
        // high-intensity tasks and for the later half of the window.
        public int CalculateDailyMinutesToFill(int dayNum, int timescale)
        {
            // The window counts both ends. A due date before the start is treated as a one-day
            // window.
            double totalDays = (DueDate.Date - StartDate.Date).TotalDays + 1;
            if (totalDays < 1) totalDays = 1;
            int totalToFill = CalculateTotalTimeToFill(timescale);
            double bias = DailyBias(dayNum, totalDays);
            // Rounded to quarter hours and never more than the total. For example, 90 minutes over
            // 3 days with bias 1.2 gives 36, which rounds to 30.
            return Math.Min(
                (int)(Math.Round(totalToFill / totalDays * bias / 15.0) * 15.0),
                totalToFill);
        }

        internal double DailyBias(int dayNum, double totalDays)
        {
            // Days from the middle of the window onward get 1.2. For a 3-day window, that means
            // days 2 and later, if dayNum counts from 0.
            return (Intensity == (int)TaskIntensity.High || dayNum >= totalDays / 2) ? 1.2 : 0.8;
        }

        public int CalculateMaxSlotsToFill(int dayNum, int timescale)
        {
            const int planningGrainMinutes = 15;
            // At least one slot, even when the daily minutes round to 0.
            return Math.Max(1, (int)Math.Round(
                CalculateDailyMinutesToFill(dayNum, timescale) / (double)planningGrainMinutes));
        }

        // Attendees and recipients of the task.
        public IReadOnlyList<Contacts.ContactRef> Participants { get; set; } = Array.Empty<Contacts.ContactRef>();

        /// <summary>
        /// Contact keywords the task's subject or body names. Compared like the rest of the
        /// contact identity.
        /// </summary>
        public IReadOnlyList<string> DeclaredContacts { get; set; } = Array.Empty<string>();

    }

    /// <summary>
    /// A task attachment, identified by the Attachment.Index it is read under.
    /// </summary>
    public sealed class OutlookTaskAttachment
    {
        public OutlookTaskAttachment(int index, string displayName)
        {
            Index = index;
            DisplayName = displayName ?? string.Empty;
        }

        /// <summary>The Attachment.Index this attachment is read under.</summary>
        public int Index { get; }

        public string DisplayName { get; }
    }
}
