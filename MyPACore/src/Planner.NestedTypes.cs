/*
 * Nested types for the Planner: small data holders and helpers, with little logic of their own.
 * One group supports slot placement. Block candidates, per-task deadline slack, per-date free
 * capacity and energy windows are bundled into a PlacementContext, and ScoreTrace and
 * PlacementTrace record how each score was summed. Other types carry Outlook state: slot task
 * summaries, the auto-appointment trim context, presentation fields, folder watchers that must be
 * kept alive and later released, and category cache entries. The rest are Json.NET shapes for
 * paged task and issue query responses, plus the sweep and held-meeting results passed back to
 * callers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using HtmlAgilityPack;
using MyPA.Mail;
using MyPA.Contacts;
using MyPA.Planning;
using Newtonsoft.Json;
using OL = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    public partial class Planner
    {
        /// <summary>
        /// A run of SlotCount consecutive slots on one TaskDay, starting at StartIdx, together with
        /// the measurements used to score it. BlockStart and BlockEnd read straight from Day.Slots.
        /// For example, StartIdx 3 and SlotCount 2 span from the start of slot 3 to the end of slot
        /// 4. StartIdx + SlotCount - 1 must be a valid slot index. With SlotCount 0, BlockEnd would
        /// read the end of the slot before StartIdx.
        /// </summary>
        private sealed class SlotBlockCandidate
        {
            public TaskDay Day;
            public DateTime Date;
            public int StartIdx;
            public int SlotCount;
            public int FirstSlotFreeMinutes;
            public int CapacityMinutes;
            public bool ExtendsExisting;
            public double Score;
            /// <summary>
            /// The remaining fields through DistLunchRight are per-candidate scoring inputs.
            /// AdjacentLeft through RunsOnDay mirror the five fields of SameDayTaskContext.
            /// </summary>
            public int MinGapSlotsSameTask;
            public double DateContention;
            public bool AdjacentLeft;
            public bool AdjacentRight;
            public int GapSlotsLeft;
            public int GapSlotsRight;
            public int RunsOnDay;
            public int DistMeetLeft, DistMeetRight;
            public int DistLunchLeft, DistLunchRight;

            public TimeSpan BlockStart => Day.Slots[StartIdx].Start;
            public TimeSpan BlockEnd => Day.Slots[StartIdx + SlotCount - 1].End;

            /// <summary>
            /// MemberwiseClone makes a shallow copy. The value fields are duplicated, but Day still
            /// refers to the same TaskDay object, so changes to its slots are seen through both
            /// copies.
            /// </summary>
            public SlotBlockCandidate Copy() => (SlotBlockCandidate)MemberwiseClone();
        }

        /// <summary>
        /// Deadline pressure for one task: capacity and committed minutes before its due date, the
        /// resulting slack, a tier, and the days left in its window.
        /// </summary>
        private sealed class TaskDeadlineSlack
        {
            public int CapacityBeforeDue;

            public int CommittedBeforeDue;

            public int SlackMinutes;

            public double SlackRatio;

            public int Tier;

            public int WindowDaysRemaining;

            public double SpreadFreedom;

            /// <summary>
            /// True for two or fewer remaining days, including zero or negative values. It is never
            /// true for Comfortable, whose value is int.MaxValue.
            /// </summary>
            public bool IsDeadlineImminent => WindowDaysRemaining <= 2;

            /// <summary>
            /// One shared instance for tasks with no deadline pressure: unlimited capacity and
            /// slack, infinite ratio, tier 3, full spread freedom, and CommittedBeforeDue left at
            /// 0. Its fields are public and mutable, so a change made through any reference is seen
            /// by every holder.
            /// </summary>
            public static readonly TaskDeadlineSlack Comfortable = new TaskDeadlineSlack
            {
                CapacityBeforeDue = int.MaxValue,
                SlackMinutes = int.MaxValue,
                SlackRatio = double.PositiveInfinity,
                Tier = 3,
                WindowDaysRemaining = int.MaxValue,
                SpreadFreedom = 1.0
            };
        }

        // Free (non-negative) workday minutes per calendar date.
        private sealed class DayCapacityProfile
        {
            /// <summary>
            /// Keyed by each TaskDay's Date exactly as given. FreeMinutesOn looks up date.Date, so
            /// a key carrying a time of day would never be found.
            /// </summary>
            private readonly Dictionary<DateTime, int> _freeMinutes = new Dictionary<DateTime, int>();

            public DayCapacityProfile(IList<TaskDay> days)
            {
                if (days == null)
                    return;

                // If a date appears twice, the later day overwrites the earlier one. Negative
                // availability is stored as 0. A null list leaves the profile empty, so every
                // lookup returns 0.
                foreach (TaskDay day in days)
                    _freeMinutes[day.Date] = Math.Max(0, day.TotalMinutesAvailable);
            }

            // Free workday minutes on `date` (0 for dates not in the profile).
            public int FreeMinutesOn(DateTime date)
            {
                int remaining;
                return _freeMinutes.TryGetValue(date.Date, out remaining) ? remaining : 0;
            }
        }

        /// <summary>
        /// Shared inputs for one placement pass: the free capacity per date, slack per task, a
        /// per-date value keyed by date, the task list, and optional peak and dip hour windows.
        /// </summary>
        private sealed class PlacementContext
        {
            public DayCapacityProfile Capacity;

            public Dictionary<OutlookTask, TaskDeadlineSlack> Slack;

            public Dictionary<DateTime, int> HeatExtraPerLarge;

            public IList<OutlookTask> Tasks;

            // Peak / dip energy windows in hour-of-day form [Start, End).
            public int? PeakStart;
            public int? PeakEnd;
            public int? DipStart;
            public int? DipEnd;

            /// <summary>
            /// Comparisons on nullable ints are false when either side is null. A window therefore
            /// counts only when both ends are set and End &gt; Start. For example, PeakStart 9 and
            /// PeakEnd 12 make hours 9, 10 and 11 peak hours. A range that wraps past midnight,
            /// such as 22 to 2, never counts.
            /// </summary>
            public bool HasEnergyProfile =>
                PeakEnd > PeakStart || DipEnd > DipStart;

            public bool IsPeakHour(int hour) =>
                PeakEnd > PeakStart && hour >= PeakStart.Value && hour < PeakEnd.Value;

            public bool IsDipHour(int hour) =>
                DipEnd > DipStart && hour >= DipStart.Value && hour < DipEnd.Value;

            /// <summary>
            /// Hands this context's Slack dictionary and the task to Planner's LookupSlack.
            /// </summary>
            public TaskDeadlineSlack SlackFor(OutlookTask task) =>
                LookupSlack(Slack, task);
        }

        // One scoring pass's worth of inputs: the total is a plain sum, and the
        // terms read back in descending absolute magnitude.
        internal sealed class ScoreTrace
        {
            /// <summary>
            /// Terms are kept in insertion order, and duplicate names are allowed. Only ToString
            /// sorts them, and it sorts a projection, so the stored list keeps its order.
            /// </summary>
            private readonly List<KeyValuePair<string, double>> _terms =
                new List<KeyValuePair<string, double>>();

            public double Total { get; private set; }
            public IReadOnlyList<KeyValuePair<string, double>> Terms => _terms;

            public void Add(string term, double delta)
            {
                _terms.Add(new KeyValuePair<string, double>(term, delta));
                Total += delta;
            }

            public override string ToString()
            {
                // OrderByDescending is a stable sort, so terms with equal magnitude keep the order
                // they were added in. The two-section format prints zero with the positive
                // section, as "+0.00".
                IEnumerable<string> ordered = _terms
                    .OrderByDescending(t => Math.Abs(t.Value))
                    .Select(t => string.Format(CultureInfo.InvariantCulture, "{0} {1:+0.00;-0.00}", t.Key, t.Value));
                // For example, Add("a", 2) and then Add("b", -3) give "total -1.00 = b -3.00, a
                // +2.00". With no terms, the result is "total 0.00 = ".
                return string.Format(CultureInfo.InvariantCulture, "total {0:0.00} = ", Total) + string.Join(", ", ordered);
            }
        }

        internal sealed class PlacementTrace
        {
            public OutlookTask Task;
            public DateTime Date;
            public TimeSpan Start;
            public ScoreTrace Score;

            /// <summary>
            /// A null Task prints as an empty title. Date is written as abbreviated weekday,
            /// two-digit day and abbreviated month in the invariant culture. For a TimeSpan, hh is
            /// the hours component, so a start of 14:30 prints as "14:30".
            /// </summary>
            public override string ToString() =>
                string.Format(
                    CultureInfo.InvariantCulture,
                    @"{0} -> {1:ddd dd MMM} {2:hh\:mm}: {3}",
                    Task?.Title,
                    Date,
                    Start,
                    Score);
        }

        /// <summary>
        /// Holds the same five neighbour measurements as SlotBlockCandidate, for a task on a single
        /// day.
        /// </summary>
        private sealed class SameDayTaskContext
        {
            public bool AdjacentLeft;
            public bool AdjacentRight;
            public int GapSlotsLeft;
            public int GapSlotsRight;
            public int RunsOnDay;
        }

        private sealed class LiftedBlock
        {
            public TaskDay Day;
            public OutlookTask Task;
            public int StartIndex;
            public int Minutes;
            public List<KeyValuePair<int, int>> SlotMinutes = new List<KeyValuePair<int, int>>();
        }

        /// <summary>
        /// An immutable summary of the tasks in one slot. HasTasks and RawTaskCount are set
        /// independently by the caller, which is why CanGroup checks both.
        /// </summary>
        private readonly struct SlotTaskInfo
        {
            public SlotTaskInfo(
                bool hasTasks,
                int rawTaskCount,
                bool containsCheckpoint,
                bool containsHighPriority,
                bool containsHighIntensity,
                bool containsRealTask,
                bool anyPrivate,
                OutlookTask firstTask,
                OutlookTask primaryTask,
                OutlookTask singleTask)
            {
                HasTasks = hasTasks;
                RawTaskCount = rawTaskCount;
                ContainsCheckpoint = containsCheckpoint;
                ContainsHighPriority = containsHighPriority;
                ContainsHighIntensity = containsHighIntensity;
                ContainsRealTask = containsRealTask;
                AnyPrivate = anyPrivate;
                FirstTask = firstTask;
                PrimaryTask = primaryTask;
                SingleTask = singleTask;
            }

            // Whether the slot carries any task at all.
            public bool HasTasks { get; }

            public int RawTaskCount { get; }

            public bool ContainsCheckpoint { get; }
            public bool ContainsHighPriority { get; }
            public bool ContainsHighIntensity { get; }

            public bool ContainsRealTask { get; }

            public OutlookTask FirstTask { get; }

            public OutlookTask PrimaryTask { get; }

            public OutlookTask SingleTask { get; }

            public bool AnyPrivate { get; }

            public bool HasMultipleTasks => RawTaskCount > 1;

            /// <summary>
            /// Grouping needs more than one raw task and none of the checkpoint, high-priority or
            /// high-intensity flags. For example, a count of 2 with no flags allows grouping, while
            /// a single task never does.
            /// </summary>
            public bool CanGroup
            {
                get
                {
                    return HasTasks
                           && HasMultipleTasks
                           && !ContainsCheckpoint
                           && !ContainsHighPriority
                           && !ContainsHighIntensity;
                }
            }

            /// <summary>
            /// Every field is false, 0 or null, which matches default(SlotTaskInfo).
            /// </summary>
            public static readonly SlotTaskInfo Empty =
                new SlotTaskInfo(false, 0, false, false, false, false, false, null, null, null);
        }

        /// <summary>
        /// HashSet&lt;DateTime&gt; compares full ticks, so a lookup with a time-of-day part never
        /// matches an entry stored as a bare date, and the reverse is also true.
        /// </summary>
        private sealed class DailyMarkerStatus
        {
            public HashSet<DateTime> LunchCompletedDates { get; } = new HashSet<DateTime>();
            public HashSet<DateTime> MorningCheckpointCompletedDates { get; } = new HashSet<DateTime>();
            public HashSet<DateTime> AfternoonCheckpointCompletedDates { get; } = new HashSet<DateTime>();
        }

        private sealed class CurrentAutoAppointmentContext
        {
            /// <summary>
            /// A null appointment throws immediately. An empty singleTaskId becomes null, so
            /// readers only need a null check.
            /// </summary>
            public CurrentAutoAppointmentContext(
                OutlookAppointment appointment,
                DateTime trimBoundary,
                bool? isMultiTask,
                string singleTaskId)
            {
                Appointment = appointment ?? throw new ArgumentNullException("appointment");
                TrimBoundary = trimBoundary;
                IsMultiTask = isMultiTask;
                SingleTaskId = string.IsNullOrEmpty(singleTaskId) ? null : singleTaskId;
            }

            public OutlookAppointment Appointment { get; }
            public DateTime TrimBoundary { get; }
            public bool? IsMultiTask { get; }
            public string SingleTaskId { get; }

            /// <summary>
            /// Starts false and is set only by MarkConsumed. Nothing in this class resets it.
            /// </summary>
            public bool Consumed { get; private set; }

            /// <summary>
            /// Matching uses only the calendar date and the slot start. For example, a boundary at
            /// 10:00:20 is 0.33 minutes from a 10:00 slot, so that slot matches, while a 10:01 slot
            /// does not.
            /// </summary>
            public bool MatchesSlot(DateTime day, TaskSlot slot, SlotTaskInfo slotInfo)
            {
                if (day.Date != TrimBoundary.Date)
                    return false;

                // Only a slot starting within half a minute of the boundary matches.
                if (Math.Abs((slot.Start - TrimBoundary.TimeOfDay).TotalMinutes) > 0.5)
                    return false;

                return true;
            }

            public void MarkConsumed()
            {
                Consumed = true;
            }
        }

        /// <summary>
        /// The Outlook subject, categories, busy status, importance, sensitivity and body text to
        /// apply to one generated slot appointment.
        /// </summary>
        private sealed class SlotPresentation
        {
            public string Subject;
            public string Categories;
            public OL.OlBusyStatus BusyStatus;
            public OL.OlImportance Importance;
            public OL.OlSensitivity Sensitivity;
            public bool IsOOO;
            public string BodyLines;
            public bool HideDetails;
        }

        /// <summary>
        /// The two lists are exposed read-only but stay mutable, so callers fill them in place.
        /// </summary>
        internal sealed class GeneratedBlockClassification
        {
            public List<MyPA.Planning.ExistingBlock> Rewritable { get; } = new List<MyPA.Planning.ExistingBlock>();
            public List<OutlookAppointment> Superseded { get; } = new List<OutlookAppointment>();
        }

        private readonly struct BodyLineInfo
        {
            public BodyLineInfo(string duration, string prefix, string title, int minutes)
            {
                Duration = duration;
                Prefix = prefix;
                Title = title;
                Minutes = minutes;
            }

            public string Duration { get; }
            public string Prefix { get; }
            public string Title { get; }
            public int Minutes { get; }
        }

        /// <summary>
        /// Maps the "results" array of a task query response.
        /// </summary>
        public class HubSpotTaskQueryResult
        {
            [JsonProperty(PropertyName = "results")]
            public List<HubSpotTask> Tasks { get; set; }
        }

        public class HubSpotTask
        {
            [JsonProperty(PropertyName = "id")]
            public long Id { get; set; }

            [JsonProperty(PropertyName = "properties")]
            public HubSpotTaskProperties Properties { get; set; }
        }

        public class HubSpotTaskProperties
        {
            /// <summary>
            /// Json.NET parses this timestamp into a DateTime. A missing property leaves
            /// default(DateTime).
            /// </summary>
            [JsonProperty(PropertyName = "hs_timestamp")]
            public DateTime DueDate { get; set; }

            [JsonProperty(PropertyName = "hs_task_subject")]
            public string Subject { get; set; }

            [JsonProperty(PropertyName = "hs_task_priority")]
            public HubSpotTaskPriority Priority { get; set; }

            [JsonProperty(PropertyName = "hs_lastmodifieddate")]
            public DateTime LastModifiedDate { get; set; }
        }

        public class JiraIssue
        {
            [JsonProperty(PropertyName = "key")]
            public string Key { get; set; }

            [JsonProperty(PropertyName = "fields")]
            public JiraIssueFields Fields { get; set; }
        }

        public class JiraIssueFields
        {
            [JsonProperty(PropertyName = "summary")]
            public string Summary { get; set; }

            /// <summary>
            /// Deserialized as a list of strings, one per array element.
            /// </summary>
            [JsonProperty(PropertyName = "customfield_10014")]
            public List<string> SprintInfo { get; set; }

            /// <summary>
            /// With NullValueHandling.Ignore, a JSON null leaves the property unset, so it stays
            /// null. The value is in seconds.
            /// </summary>
            [JsonProperty(PropertyName = "timeestimate", NullValueHandling = NullValueHandling.Ignore)]
            public int? TimeEstimateInSeconds { get; set; }

            [JsonProperty(PropertyName = "updated")]
            public DateTime LastUpdated { get; set; }

            /// <summary>
            /// These date fields stay as raw strings rather than DateTime, so any parsing happens
            /// wherever they are read.
            /// </summary>
            [JsonProperty(PropertyName = "duedate", NullValueHandling = NullValueHandling.Ignore)]
            public string DueDateRaw { get; set; }

            [JsonProperty(PropertyName = "customfield_10015", NullValueHandling = NullValueHandling.Ignore)]
            public string CustomStartDateRaw { get; set; }

            [JsonProperty(PropertyName = "customfield_10016", NullValueHandling = NullValueHandling.Ignore)]
            public string CustomDueDateRaw { get; set; }

            [JsonProperty(PropertyName = "startDate", NullValueHandling = NullValueHandling.Ignore)]
            public string StartDateRaw { get; set; }

            [JsonProperty(PropertyName = "endDate", NullValueHandling = NullValueHandling.Ignore)]
            public string EndDateRaw { get; set; }
        }

        /// <summary>
        /// Paging fields: the offset of the first issue, the page size, and the total count across
        /// all pages.
        /// </summary>
        public class JiraQueryResult
        {
            [JsonProperty(PropertyName = "startAt")]
            public int StartAt { get; set; }

            [JsonProperty(PropertyName = "maxResults")]
            public int MaxResults { get; set; }

            [JsonProperty(PropertyName = "total")]
            public int Total { get; set; }

            [JsonProperty(PropertyName = "issues")]
            public List<JiraIssue> Issues { get; set; }
        }

        public sealed class AttachTargetDescriptor
        {
            /// <summary>
            /// Only Subject is normalized, with null becoming empty, which is why ToString never
            /// returns null. The id, message class and store id are kept exactly as given.
            /// </summary>
            public AttachTargetDescriptor(string entryId, string subject, string messageClass, string storeId)
            {
                EntryId = entryId;
                Subject = subject ?? string.Empty;
                MessageClass = messageClass;
                StoreId = storeId;
            }

            public string EntryId { get; }
            public string Subject { get; }
            public string MessageClass { get; }

            // Where the item lives.
            public string StoreId { get; }

            public override string ToString() => Subject ?? string.Empty;
        }

        // One per watched folder: the folder, the Items collection the event is
        // hung off of (it has to be kept alive for the COM event to keep firing),
        // and the handler so it can be detached again.
        private sealed class SweepFolderWatcher
        {
            public SweepFolderWatcher(OL.MAPIFolder folder, OL.Items items, OL.ItemsEvents_ItemAddEventHandler handler)
            {
                Folder = folder;
                Items = items;
                Handler = handler;
            }

            public OL.MAPIFolder Folder { get; }
            public OL.Items Items { get; }
            public OL.ItemsEvents_ItemAddEventHandler Handler { get; }

            /// <summary>
            /// Each step has its own try, so a failed detach does not prevent the wrappers from
            /// being released. The handler is removed before Items is released. Only the detach
            /// failure is logged. Afterwards the properties still point at released COM wrappers,
            /// so the watcher must not be used again.
            /// </summary>
            public void Release()
            {
                try
                {
                    Items.ItemAdd -= Handler;
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("Could not detach a sweep folder watcher: " + ex.Message);
                }

                try
                {
                    Marshal.ReleaseComObject(Items);
                }
                catch { }

                try
                {
                    Marshal.ReleaseComObject(Folder);
                }
                catch { }
            }
        }

        private sealed class CategoryCacheEntry
        {
            /// <summary>
            /// A null list is stored as an empty array. The refresh time is stored exactly as
            /// passed.
            /// </summary>
            public CategoryCacheEntry(
                IReadOnlyList<OutlookCategoryInfo> categories,
                DateTime refreshedUtc)
            {
                Categories = categories ?? Array.Empty<OutlookCategoryInfo>();
                RefreshedUtc = refreshedUtc;
            }

            public IReadOnlyList<OutlookCategoryInfo> Categories { get; }
            public DateTime RefreshedUtc { get; }
        }

        private sealed class ExpectedRemovals
        {
            public int Count;
            public DateTime Until;
        }

        /// <summary>
        /// Counts from one sweep. AnythingChanged looks only at the ingested and removed counts and
        /// ignores PlanInvalidated.
        /// </summary>
        public sealed class SweepResult
        {
            public int Ingested { get; internal set; }
            public int Removed { get; internal set; }
            public bool PlanInvalidated { get; internal set; }

            public bool AnythingChanged => Ingested > 0 || Removed > 0;
        }

        public sealed class HeldMeeting
        {
            /// <summary>
            /// Null subject and location become empty strings, so ToString never returns null.
            /// </summary>
            public HeldMeeting(string subject, string location, int reminderMinutesBeforeStart, bool isPrivate)
            {
                Subject = subject ?? string.Empty;
                Location = location ?? string.Empty;
                ReminderMinutesBeforeStart = reminderMinutesBeforeStart;
                IsPrivate = isPrivate;
            }

            public string Subject { get; }
            public string Location { get; }
            public int ReminderMinutesBeforeStart { get; }
            public bool IsPrivate { get; }

            public override string ToString() => Subject;
        }
    }
}
