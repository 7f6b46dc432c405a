using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    /// <summary>
    /// One request for changing an existing Task item.
    /// Null fields leave their current values untouched.
    /// </summary>
    public sealed class TaskUpdateRequest
    {
        public TaskScheduleChange ScheduleChange { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? DueDate { get; set; }
        public OlTaskStatus? Status { get; set; }

        /// <summary>
        /// Changing StartDate or DueDate alone does not count as a change unless ScheduleChange is
        /// set too.
        /// </summary>
        public bool HasChanges =>
            ScheduleChange != TaskScheduleChange.None ||
            Status != null;
    }

    /// <summary>
    /// The result of a first Task List load: the active and completed tasks, and the
    /// categories met while reading them.
    /// </summary>
    public sealed class TaskBoardLoadResult
    {
        public List<OutlookTask> ActiveTasks { get; } = new List<OutlookTask>();
        public List<OutlookTask> CompletedTasks { get; } = new List<OutlookTask>();

        private readonly HashSet<string> _categories =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyCollection<string> Categories => _categories;

        public void RegisterCategories(string categories)
        {
            if (string.IsNullOrWhiteSpace(categories)) { return; }
            // Categories may be separated by ';' or ','. Duplicates that differ only in case are
            // stored once.
            foreach (var category in categories.Split(new[] { ';', ',' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = category.Trim();
                if (trimmed.Length > 0) { _categories.Add(trimmed); }
            }
        }

        internal bool WantsRetry { get; set; }
    }

    public sealed class PlannerAccountInfo
    {
        public PlannerAccountInfo(string entryId, string displayName, int taskSetId)
        {
            EntryId = entryId ?? throw new ArgumentNullException(nameof(entryId));
            // A blank display name falls back to the entry id.
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? entryId : displayName.Trim();
            TaskSetId = taskSetId;
        }

        /// <summary>The account's entry id.</summary>
        public string EntryId { get; }

        public string DisplayName { get; }

        /// <summary>
        /// The per-account key that tasks and appointments carry.
        /// </summary>
        public int TaskSetId { get; }
    }

    /// <summary>Describes a change in a calendar.</summary>
    public sealed class CalendarChangeEventArgs : EventArgs
    {
        public CalendarChangeEventArgs(string accountEntryId, bool isGeneratedBlock)
        {
            AccountEntryId = accountEntryId;
            IsGeneratedBlock = isGeneratedBlock;
        }

        /// <summary>The calendar's account.</summary>
        public string AccountEntryId { get; }
        /// <summary>True when the changed appointment is one the Planner generated.</summary>
        public bool IsGeneratedBlock { get; }
    }

    public sealed class TaskFolderChangeEventArgs : EventArgs
    {
        public TaskFolderChangeEventArgs(string accountEntryId, bool mayHaveRemoved)
        {
            AccountEntryId = accountEntryId;
            MayHaveRemoved = mayHaveRemoved;
        }

        public string AccountEntryId { get; }
        public bool MayHaveRemoved { get; }
    }

    /// <summary>Carries the reason a replan is suggested.</summary>
    public sealed class MiniReplanSuggestedEventArgs : EventArgs
    {
        public MiniReplanSuggestedEventArgs(string reason) { Reason = reason; }
        public string Reason { get; }
    }

    public class OutlookAppointment
    {
        public DateTime StartTime;
        public DateTime EndTime;
        // The times the calendar displays. Default when unset, in which case the raw
        // StartTime/EndTime are used (see AgendaStart/AgendaEnd).
        public DateTime DisplayStartTime;
        public DateTime DisplayEndTime;
        public string Title;
        public string Category;
        public string Body;
        public string Location;
        public bool ExternalMeeting;
        public bool InPersonMeeting;
        public bool OfficeMeeting;
        public string Id;
        /// <summary>Entry identity of the account this copy was loaded from.</summary>
        public string AccountEntryId;
        public int ReminderMinutes;
        public bool AllDayEvent;
        public string StartTimeZoneId;
        public string EndTimeZoneId;
        public string SourceTimeZoneId;
        public bool IsMeeting;
        public bool Recurring;
        internal AppointmentItem OutlookItem;
        public bool WorkingElsewhere;
        // Outlook BusyStatus; defaults to olBusy (2), so an appointment built without one
        // blocks its slot.
        public int BusyStatus = 2;
        public bool IsTentative;
        public bool IsOutOfOffice;
        public bool IsPrivate;
        /// <summary>
        /// The task-space id of the calendar the appointment was loaded from.
        /// </summary>
        public int TaskSetId;
        public bool PrepTaskGenerated;
        public int Priority;
        public bool IsWorkLocation;
        public WorkLocation WorkLocation;
        // True when the Planner created this appointment as a generated block rather than
        // reading it from Outlook.
        public bool Generated;
        // Stable block identity for generated appointments.
        public string BlockId;
        // Content hash of a generated block.
        public string BlockContentHash;
        public DateTime? AgendaHiddenDate;
        // The task slots placed at this appointment.
        public List<TaskSlot> AgendaSlots;
        // Minutes each task was given at this appointment; read by AppointmentTaskMinutes.
        public Dictionary<OutlookTask, int> AgendaMinutesByTask;
        // The order tasks were placed at this appointment; null where no placement has reached.
        public List<OutlookTask> AgendaTaskOrder;
        /// <summary>Outlook's LastModificationTime.</summary>
        public DateTime LastModified;
        internal string ClassificationStamp;
        public bool PlanAroundOnly;
        /// <summary>The calendar's visible folder name.</summary>
        public string SourceCalendarName;
        public int MeetingStatus;

        /// <summary>
        /// The occurrence identity: the entry id alone for a non-recurring appointment, and the
        /// entry id plus the occurrence start's home-time round trip for a recurring one, since
        /// all occurrences of a series share one entry id.
        /// </summary>
        public string StoreKey => Recurring && !string.IsNullOrEmpty(Id)
            ? Id + "@" + Planning.HomeTime.HomeRoundTrip(StartTime)
            : Id;

        public IReadOnlyList<string> Hyperlinks { get; set; }

        public IReadOnlyList<OutlookTaskAttachment> Attachments { get; set; }

        /// <summary>
        /// A shallow copy: lists, dictionaries and OutlookItem are shared with the original.
        /// </summary>
        public OutlookAppointment Clone() => (OutlookAppointment)MemberwiseClone();

        // The time the calendar grid draws this appointment at: the display times when they are
        // set, falling back to the raw times otherwise.
        public DateTime AgendaStart => DisplayStartTime != default(DateTime) ? DisplayStartTime : StartTime;
        public DateTime AgendaEnd => DisplayEndTime != default(DateTime) ? DisplayEndTime : EndTime;

        // Attendees of the appointment.
        public IReadOnlyList<Contacts.ContactRef> Attendees { get; set; } = Array.Empty<Contacts.ContactRef>();
    }

    /// <summary>
    /// One found occurrence of a text in the calendar. The date is the calendar day of the
    /// occurrence.
    /// </summary>
    public sealed class AppointmentSearchHit
    {
        public AppointmentSearchHit(DateTime date, string appointmentId, DateTime start, string title)
        {
            Date = date.Date;
            AppointmentId = appointmentId;
            Start = start;
            Title = title ?? string.Empty;
        }

        public DateTime Date { get; }
        public string AppointmentId { get; }
        public DateTime Start { get; }
        public string Title { get; }
    }

    /// <summary>
    /// Which minutes each task claimed at an appointment.
    /// </summary>
    public static class AppointmentTaskMinutes
    {
        /// <summary>
        /// The in-appointment minutes per task: the stored map when it holds entries, otherwise
        /// the appointment's length split evenly over its placed task order.
        /// </summary>
        /// <returns>
        /// One pair per task: the task and its minutes at the appointment.
        /// </returns>
        public static List<KeyValuePair<OutlookTask, int>> For(OutlookAppointment appointment)
        {
            var results = new List<KeyValuePair<OutlookTask, int>>();
            if (appointment == null) { return results; }

            // An empty stored map counts as missing, and the minutes are shared out evenly
            // instead.
            if (appointment.AgendaMinutesByTask != null && appointment.AgendaMinutesByTask.Count > 0)
            {
                // Each entry is one task's recorded minutes at this appointment.
                foreach (var entry in appointment.AgendaMinutesByTask)
                {
                    if (entry.Key == null) { continue; }
                    results.Add(entry);
                }
                return results;
            }

            var tasks = appointment.AgendaTaskOrder?.Where(t => t != null).ToList();
            if (tasks == null || tasks.Count == 0) { return results; }
            int totalMinutes = (int)Math.Round((appointment.AgendaEnd - appointment.AgendaStart).TotalMinutes);
            // Split with integer division and a floor of 1 minute. For example, 50 minutes over 3
            // tasks gives 16 each, and the 2 left over are not assigned. A length of zero or less
            // gives 0 each.
            int each = totalMinutes > 0 ? Math.Max(1, totalMinutes / tasks.Count) : 0;
            foreach (var task in tasks)
            {
                results.Add(new KeyValuePair<OutlookTask, int>(task, each));
            }
            return results;
        }
    }

    /// <summary>A reference to a task block: its start, end and minutes.</summary>
    public sealed class TaskBlockReference
    {
        public DateTime Start;
        public DateTime End;
        public int Minutes;
    }

    public class TaskSlot
    {
        public TimeSpan Start;
        public TimeSpan End;
        public List<OutlookTask> Tasks = new List<OutlookTask>();
        public List<string> Categories = new List<string>();
        // How many tasks are placed into this slot.
        public int FillCount;
        public bool NoOverload;
        // Whether this slot sits before / after the agenda's busy span.
        public bool PreBufferZone;
        public bool PostBufferZone;
        internal bool MarkOutOfOffice;
        // Set when the slot lies near a meeting or lunch.
        public bool BeforeMeeting;
        public bool AfterMeeting;
        public bool BeforeLunch;
        public bool AfterLunch;
        // True for lunch slots.
        public bool IsLunch;
        // True for slots that came from a real Outlook appointment.
        public bool IsAppointment;
        public string AppointmentTitle;

        public int TimeUsedUp;
        public int? MaxIntensity;

        /// <summary>
        /// Markers set on this slot, as flags.
        /// </summary>
        public TaskSlotMarker Markers { get; private set; }

        /// <summary>
        /// Markers are flags, so adding one keeps the others already set.
        /// </summary>
        public void AddMarker(TaskSlotMarker marker) => Markers |= marker;
        public bool HasMarker(TaskSlotMarker marker) => (Markers & marker) != 0;

        public int DistToMeetingLeft;
        public int DistToMeetingRight;
        public int DistToLunchLeft;
        public int DistToLunchRight;


        /// <summary>
        /// How many minutes of each task's estimate fall in this slot. Absent keys mean zero.
        /// </summary>
        public Dictionary<OutlookTask, int> MinutesByTask = new Dictionary<OutlookTask, int>();
    }

    public class TaskSummary
    {
        public string Title { get; set; }
        public TimeSpan TimeSpent { get; set; }
        public string TimeSpentText
        {
            get
            {
                return string.Format("{0} mins", (int)TimeSpent.TotalMinutes);
            }
        }
        public string AccountEntryId { get; set; }
        public string Categories { get; set; }
        public bool ScheduledBeforeNow { get; set; }
    }

    public class MeetingSummary
    {
        public string Title { get; set; }
        public TimeSpan Duration { get; set; }
        public string DurationText
        {
            get
            {
                return string.Format("{0} mins", (int)Duration.TotalMinutes);
            }
        }
        public string AccountEntryId { get; set; }
        public string Categories { get; set; }
    }
}
