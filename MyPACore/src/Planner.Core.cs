using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MyPA.Contacts;
using MyPA.Mail;
using MyPA.Mail.Reader;
using MyPA.MachineLearning;
using MyPA.Planning;
using Newtonsoft.Json.Linq;

using OutlookApp = Microsoft.Office.Interop.Outlook.Application;

namespace MyPA
{
    public partial class Planner
    {
        public static Planner Singleton;

        private Microsoft.Office.Interop.Outlook.Application _outlookApp;
        private MyPACore.Properties.Settings _settings;
        private bool _isSyncing = false;
        private DateTime? _lastSyncTime;
        private DateTime _cachedLunchDate;
        private DateTime? _cachedLunchTime;
        private DateTime _cachedCheckpointDate;
        private List<TimeSpan> _cachedCheckpointTimes = new List<TimeSpan>();
        // Filled while a sync runs. Sync() swaps these in once the sync has finished,
        // so the lists cannot be seen half updated.
        private List<OutlookTask> _pendingOutOfTimeTasks;
        private List<OutlookTask> _pendingReviewTasks;
        private List<TaskDay> _pendingUnplannedDays;
        private HashSet<string> _pendingFullyScheduledTaskIds;

        private List<OutlookTask> _outOfTimeTasks = new List<OutlookTask>();
        private List<OutlookTask> _reviewTasks = new List<OutlookTask>();
        private List<TaskDay> _unplannedDays = new List<TaskDay>();
        private HashSet<string> _fullyScheduledTaskIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object _reviewTasksLock = new object();

        // A tidier app through scheduling fewer items, so only tasks that were
        // going to get a planned slot are kept.  Computed in PublishSyncResult.
        private int _scheduledTaskCount;
        private int _scheduledMinutes;
        private bool _hasTasksWithDuration;
        private int _plannableTaskCount;
        private DateTime? _earliestTaskStart;

        /// <summary>The arrangement the plug-in presents — a value swapped in
        /// atomically, so a reader never sees half a plan.</summary>
        private volatile MyPA.Planning.Plan _plan = MyPA.Planning.Plan.Empty;

        /// <summary>The arrangement the plug-in is working towards right now — the
        /// scheduling core writes tasks onto its slots and off them as it goes.</summary>
        private readonly PlanningStore _store = new PlanningStore();
        /// <summary>Who the people scheduling with behave like.</summary>
        public ContactBook Contacts { get; } = new ContactBook();
        private ContactFeed _contactFeed;

        /// <summary>One gateway for all Outlook work.</summary>
        internal MyPA.Planning.OutlookPlanningGateway Outlook { get; private set; }

        /// <summary>Every folder that reads as mail, across all accounts, sorted.</summary>
        internal MyPA.Planning.MailFolderResolver MailFolders { get; private set; }

        private readonly object _storeGate = new object();
        private DateTime _storeCompletedFrom = DateTime.MaxValue;
        private bool _storeStale = true;

        /// <summary>
        /// Slot length in minutes. Planning works in 15-minute steps, so 60 minutes is 4 slots.
        /// </summary>
        private const int _timescale = 15;

        private const string ExternalAccountPrimary = "Primary";
        private const string ExternalAccountSecondary = "Secondary";
        private const string ExternalAccountPersonal = "Personal";

        private const string AttachmentHiddenProperty =
            "http://schemas.microsoft.com/mapi/proptag/0x7FFE000B";
        private const string AttachmentContentIdProperty =
            "http://schemas.microsoft.com/mapi/proptag/0x3712001E";
        private const string AttachmentContentLocationProperty =
            "http://schemas.microsoft.com/mapi/proptag/0x3713001F";

        private readonly SweepTrainingManager _sweepTrainingManager;

        public const string AutoAppointmentCategory = "MyPA Scheduled Time";

        private const int DefaultMorningHour = 10;
        private const int DefaultAfternoonHour = 15;
        private const int DefaultCheckpointMinutes = 10;
        private const int MaxCheckpointMinutes = 30;
        private const int LargeTaskPreferredMinSlots = 2;
        private const int DeepWorkPreferredMinSlots = 4;
        /// <summary>
        /// 180 minutes equals 12 slots at the 15-minute timescale.
        /// </summary>
        internal const int MaxSingleSessionMinutes = 180;
        internal const double MaxOverrunPenalty = 2d;
        private const double OverrunHalfWeightSlots = 3d;
        private const double CriticalSlackRatio = 0.25;
        private const double TightSlackRatio = 1d;
        private const double ComfortableSlackRatio = 3d;
        private const int CommitmentHorizonDays = 2;
        private const double SpreadRampDays = 2d;
        private const double RelaxationLoadBand = 0.25;
        private const double PriorityContentionWeight = 0.5;
        private const double DayFillForwardWeight = 0.35;
        private const int EarlinessContiguityMins = 240;
        private const double PriorityEarlinessWeight = 0.5;
        private const double DeadlineContentionWeight = 2.5;
        private const double BufferBeforeWeight = 6d;
        private const double BufferAfterWeight = 4d;
        /// <summary>
        /// 60 minutes equals 4 slots at the 15-minute timescale.
        /// </summary>
        private const int LargeTaskThresholdMins = 60;

        public bool IsOutlookConnected()
        {
            // With no gateway, as in the test constructors, this reports connected rather than
            // disconnected.
            return this.Outlook?.IsConnected() ?? true;
        }

        public Planner(OutlookApp outlookApp, MyPACore.Properties.Settings settings)
            : this(outlookApp, settings, offline: false)
        { }

        private Planner(OutlookApp outlookApp, MyPACore.Properties.Settings settings,
            bool offline)
        {
            _outlookApp = outlookApp;
            _settings = settings;
            IsOffline = offline;
            Outlook = new MyPA.Planning.OutlookPlanningGateway(outlookApp, settings);
            // Offline mode swaps the Outlook drain for an offline one. The gateway and folder
            // resolver are still built, but the constructor returns before the sweep and follow-up
            // watchers are created.
            Drain = offline ? CreateOfflineDrain()
                : new MyPA.Planning.OutlookDrain(_store, this.Outlook,
                    (task, write) => ApplyWriteToOutlook(task, write),
                    (accountEntryId, outcome, committed)
                        => AdoptCommittedBlockIds(accountEntryId, outcome, committed),
                    (appointment, write)
                        => ApplyAppointmentWriteToOutlook(appointment, write),
                    write => ApplyJournalWriteToOutlook(write));
            _contactFeed = new ContactFeed(_store, this.Contacts, null);
            MailFolders = new MyPA.Planning.MailFolderResolver(settings,
                LookupStoreForAccount,
                entryId => _outlookApp.Session.GetFolderFromID(entryId));
            MailFolders.ArchiveFolderCreated += OnArchiveFolderCreated;
            // A dropped stale commit is turned into a mini-replan suggestion rather than an error.
            // The account argument is ignored.
            Drain.StaleCommitDropped += account =>
                OnMiniReplanSuggested(
                    "The calendar changed while the plan was being written");
            Logger.Initialize(settings);
            // Offline returns early, so _sweepTrainingManager stays null in that mode.
            if (offline) return;

            _sweepTrainingManager = new SweepTrainingManager(
                this, _outlookApp, _settings, _sweepLearningStore);
            InitializeSweepFolderWatchers();

            InitializeFollowUpWatchers();
        }

        internal Planner() : this(null)
        { }

        internal Planner(MyPACore.Properties.Settings settings)
        {
            _settings = settings;
            // This constructor opens a pending collection at once and never finalizes it, so
            // results written through the Current* properties stay in the pending lists.
            BeginPlannerResultCollection();
        }

        internal void PlanTaskSlotsForTests(DateTime today, IList<OutlookTask> tasks,
            IList<TaskDay> days, int taskSetId = 0, int? peakStart = null, int? peakEnd = null,
            int? dipStart = null, int? dipEnd = null)
        {
            MarkBoundarySlots(days);
            ComputeBoundaryDistances(days);
            var context = PlanTaskSlotsRoundRobinScoredBlocks(today, tasks, days, taskSetId,
                peakStart, peakEnd, dipStart, dipEnd);
            // Repair and the snapshot run only when the round-robin pass returned a context.
            // Otherwise _lastPlan keeps its earlier value.
            if (context != null)
            {
                RepairSchedule(days, context.Tasks, context);
                _lastPlan = PlanSnapshot.Of(days, context.Tasks);
            }
        }

        internal IReadOnlyList<OutlookTask> OutOfTimeTasksForTests => CurrentOutOfTimeList;

        internal static int DailyTargetForTests(OutlookTask task, DateTime date, IList<TaskDay> days)
        {
            return GetDailyTargetForTask(task, date, _timescale, new Planner.DayCapacityProfile(days));
        }

        public DateTime? LastSyncTime => _lastSyncTime;

        public DateTime? TodayLunchTime
        {
            get
            {
                // The cached lunch time is per day. After midnight it reads as null until it is
                // cached again for the new date.
                if (_cachedLunchDate != DateTime.Today) return null;
                return _cachedLunchTime;
            }
        }

        public IReadOnlyList<TimeSpan> TodayCheckpointTimes
        {
            get
            {
                // After midnight this returns an empty list rather than yesterday's checkpoints.
                if (_cachedCheckpointDate != DateTime.Today) return Array.Empty<TimeSpan>();
                return _cachedCheckpointTimes;
            }
        }

        public event EventHandler SyncCompleted;
        public event EventHandler<MiniReplanSuggestedEventArgs> MiniReplanSuggested;

        /// <summary>The arrangement a plug-in presents — read lock-free.</summary>
        public Plan CurrentPlan => _plan;

        public IReadOnlyList<OutlookTask> OutOfTimeTasks => _outOfTimeTasks;
        public IReadOnlyList<OutlookTask> ReviewTasks => _reviewTasks;

        /// <summary>Test seam: seeds the review list with no Outlook run.</summary>
        internal void SeedReviewTasksForTests(IEnumerable<OutlookTask> tasks)
        {
            lock (_reviewTasksLock)
                _reviewTasks = tasks?.Where(t => t != null).ToList() ?? new List<OutlookTask>();
        }

        /// <summary>Drops the given ids from the review list in one locked
        /// swap. Returns how many it took.</summary>
        public int RemoveFromReview(IEnumerable<string> taskIds)
        {
            if (taskIds == null) return 0;
            // Ids match case-insensitively, and empty ids are ignored on both sides, so a task
            // without an id is never removed.
            var wanted = new HashSet<string>(
                taskIds.Where(id => !string.IsNullOrEmpty(id)),
                StringComparer.OrdinalIgnoreCase);
            if (wanted.Count == 0) return 0;
            lock (_reviewTasksLock)
            {
                var kept = _reviewTasks
                    .Where(t => t == null || string.IsNullOrEmpty(t.Id)
                        || !wanted.Contains(t.Id))
                    .ToList();
                int removed = _reviewTasks.Count - kept.Count;
                // A new list is assigned only when something was taken, so an unchanged call
                // leaves the current list reference alone.
                if (removed > 0) _reviewTasks = kept;
                return removed;
            }
        }
        public IReadOnlyList<TaskDay> UnplannedDays => _unplannedDays;

        /// <summary>Tasks that were found fully scheduled.</summary>
        public IReadOnlyCollection<string> FullyScheduledTaskIds =>
            _fullyScheduledTaskIds;

        public IReadOnlyList<string> SyncWarnings => _syncWarnings;
        private readonly List<string> _syncWarnings = new List<string>();

        /// <summary>How many of the plannable tasks actually got scheduled.</summary>
        public int ScheduledTaskCount => _scheduledTaskCount;

        /// <summary>Minutes of scheduled work.</summary>
        public int ScheduledMinutes => _scheduledMinutes;

        /// <summary>Whether any planned task has a duration at all.</summary>
        public bool HasTasksWithDuration => _hasTasksWithDuration;

        /// <summary>The number of tasks the planner considered.</summary>
        public int PlannableTaskCount => _plannableTaskCount;

        /// <summary>True while at least one task is in scope.</summary>
        public bool HasAnyTasks => _plannableTaskCount > 0;

        /// <summary>The earliest time a scheduled generated block starts on.</summary>
        public DateTime? EarliestScheduledStart => _earliestTaskStart;

        public bool IsSyncing => _isSyncing;

        // The lists reads go through: the pending ones while a sync builds, else the
        // live ones.
        private List<OutlookTask> CurrentOutOfTimeList => _pendingOutOfTimeTasks ?? _outOfTimeTasks;
        private List<OutlookTask> CurrentReviewList => _pendingReviewTasks ?? _reviewTasks;
        private List<TaskDay> CurrentUnplannedDayList => _pendingUnplannedDays ?? _unplannedDays;
        private HashSet<string> CurrentFullyScheduledTaskIds => _pendingFullyScheduledTaskIds ?? _fullyScheduledTaskIds;

        private void BeginPlannerResultCollection()
        {
            _pendingOutOfTimeTasks = new List<OutlookTask>();
            _pendingReviewTasks = new List<OutlookTask>();
            _pendingUnplannedDays = new List<TaskDay>();
            // The pending collections use the same case-insensitive comparer as the live set they
            // replace, so lookups keep behaving the same after the swap.
            _pendingFullyScheduledTaskIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Publishes the finished task-derived result, or drops it untouched.</summary>
        /// <remarks>
        /// When commit is false the lists keep their previous contents. The next sync will
        /// build them again from the same inputs.
        /// </remarks>
        private void FinalizePlannerResultCollection(bool commit)
        {
            if (commit)
            {
                // Each swap is a single reference assignment, so a reader sees either the whole
                // old list or the whole new one. A null pending list leaves the live one in place.
                if (_pendingOutOfTimeTasks != null) _outOfTimeTasks = _pendingOutOfTimeTasks;
                if (_pendingReviewTasks != null)
                {
                    // The review list is also edited by RemoveFromReview and the test seam under
                    // this lock, so the swap takes the same lock. Without it a removal could be
                    // written onto the list just replaced and be lost.
                    lock (_reviewTasksLock) _reviewTasks = _pendingReviewTasks;
                }
                if (_pendingUnplannedDays != null) _unplannedDays = _pendingUnplannedDays;
                if (_pendingFullyScheduledTaskIds != null) _fullyScheduledTaskIds = _pendingFullyScheduledTaskIds;
            }

            // The pending fields are cleared on both paths. If they were left set, the Current*
            // properties would keep reading a half-built or dropped result after the sync.
            _pendingOutOfTimeTasks = null;
            _pendingReviewTasks = null;
            _pendingUnplannedDays = null;
            _pendingFullyScheduledTaskIds = null;
        }

        /// <summary>
        /// Builds the arrangement from the given appointments and swaps it in
        /// without announcing it yet.
        /// </summary>
        private void PublishPlan(IList<OutlookAppointment> appts, DateTime now)
        {
            // Merge the arrangement forming with what already works from here on;
            // past days and blocks move away move with it (see BuildPlan).
            SwapPlan(BuildPlan(_plan, appts, now), false);
        }

        /// <summary>Swaps the plan in and either announces it at once or
        /// marks it to be announced later.</summary>
        private void SwapPlan(Plan next, bool announceNow = true)
        {
            // A null plan becomes Plan.Empty, so CurrentPlan and later BuildPlan calls never see
            // null.
            _plan = next ?? Plan.Empty;
            // Interlocked keeps the version count exact even if swaps race. The plan is assigned
            // first, so a reader that sees the new version also sees a plan at least that new.
            long version = System.Threading.Interlocked.Increment(ref _planVersion);
            Logger.LogInfo($"Plan changed (version {version}): {_plan.Blocks.Count} block(s).");
            if (announceNow) AnnouncePlanChange();
            else _planChangeToAnnounce = true;
        }

        /// <summary>Announces a plan swap to the subscribers.</summary>
        private void AnnouncePlanChange()
        {
            // The flag is cleared before subscribers run, so a subscriber that swaps again sets it
            // afresh rather than having its request wiped afterwards.
            _planChangeToAnnounce = false;
            // A throwing subscriber is logged and swallowed so that it cannot abort the caller
            // that swapped the plan. It still stops the subscribers after it in the invocation
            // list.
            try { PlanChanged?.Invoke(this, EventArgs.Empty); }
            catch (Exception ex) { Logger.LogError("A plan-changed subscriber failed.", ex); }
        }

        /// <summary>Raised when the Planner has swapped its arrangement.</summary>
        public event EventHandler PlanChanged;

        private long _planVersion;

        /// <summary>Bumps by one on every arrangement swap.</summary>
        public long PlanVersion => System.Threading.Interlocked.Read(ref _planVersion);

        /// <summary>
        /// PlanBlocks carrying every generated appointment the arrangement forming
        /// holds. A block from the previous plan that has already started today and
        /// that the forming arrangement neither names nor overlaps is carried
        /// forward.
        /// </summary>
        internal static Plan BuildPlan(Plan previous, IList<OutlookAppointment> appts, DateTime now)
        {
            previous = previous ?? Plan.Empty;

            var previousById = new Dictionary<string, PlanBlock>(StringComparer.Ordinal);
            foreach (var b in previous.Blocks)
                if (!string.IsNullOrEmpty(b.BlockId)) previousById[b.BlockId] = b;

            var blocks = new List<PlanBlock>();
            var formedIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var a in appts ?? Array.Empty<OutlookAppointment>())
            {
                // Only generated appointments become plan blocks. User appointments in the same
                // list are skipped, and so are nulls.
                if (a == null || !a.Generated) continue;
                var block = ToPlanBlock(a);
                // A block formed without contents still names its block: carry the
                // contents already known rather than publishing an empty block.
                if (block.Tasks.Count == 0 && !string.IsNullOrEmpty(block.BlockId)
                    && previousById.TryGetValue(block.BlockId, out var known)
                    && known.Tasks.Count > 0)
                {
                    block.Tasks = known.Tasks;
                    // The known slots are used only when the new block has none of its own. Any
                    // slots the new block does have are kept.
                    block.Slots = block.Slots ?? known.Slots;
                }
                blocks.Add(block);
                if (!string.IsNullOrEmpty(block.BlockId)) formedIds.Add(block.BlockId);
            }

            foreach (var block in previous.Blocks)
            {
                // Carry-forward covers only blocks that have already started and end today or
                // later. For example, with now at 11:00, a 10:00–12:00 block qualifies; a 14:00
                // block, or one from yesterday, does not.
                if (block.Start > now) continue;                    // still today's future
                if (block.End.Date < now.Date) continue;            // a past day: nothing to do with it
                if (!string.IsNullOrEmpty(block.BlockId) && formedIds.Contains(block.BlockId))
                    continue;                                       // the forming one answered for it
                // Overlap is checked per account, so a block in another account at the same time
                // does not displace this one.
                if (blocks.Any(b => Overlaps(b, block))) continue;   // the forming one answered for it
                blocks.Add(block);
            }

            return new Plan(blocks);
        }

        private static bool Overlaps(PlanBlock a, PlanBlock b)
        {
            if (a == null || b == null) return false;
            if (!string.Equals(a.AccountEntryId, b.AccountEntryId, StringComparison.OrdinalIgnoreCase))
                return false;
            // Intervals are half-open: a block ending at 10:00 does not overlap one starting at
            // 10:00.
            return a.Start < b.End && b.Start < a.End;
        }

        /// <summary>
        /// The drain's hand-back: the blocks a commit created now have their
        /// EntryIds, and the plan's blocks that share those BlockIds take them.
        /// </summary>
        private void AdoptCommittedBlockIds(string accountEntryId,
            BlockCommitOutcome outcome, IEnumerable<OutlookAppointment> committed)
        {
            // Removals are credited before the early returns, so deletions count even when the
            // commit created nothing.
            ExpectRemovals(accountEntryId, outcome?.Deleted ?? 0);

            if (committed == null) return;
            var byBlock = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var a in committed)
                if (a != null && a.Generated && !string.IsNullOrEmpty(a.BlockId)
                    && !string.IsNullOrEmpty(a.Id))
                    byBlock[a.BlockId] = a.Id;
            if (byBlock.Count == 0) return;
            foreach (var b in _plan.Blocks)
            {
                if (!string.IsNullOrEmpty(b.BlockId) && byBlock.TryGetValue(
                        b.BlockId, out var entry)) b.EntryId = entry;
            }
        }

        /// <summary>Builds a block for the plug-in's arrangement from a generated
        /// appointment.</summary>
        private static PlanBlock ToPlanBlock(OutlookAppointment appt)
        {
            return new PlanBlock
            {
                BlockId = appt.BlockId,
                EntryId = appt.Id,
                ContentHash = appt.BlockContentHash,
                AccountEntryId = appt.AccountEntryId,
                TaskSetId = appt.TaskSetId,
                Start = appt.AgendaStart,
                End = appt.AgendaEnd,
                Title = appt.Title,
                Categories = appt.Category,
                IsOutOfOffice = appt.Priority == 1,
                HiddenDate = appt.AgendaHiddenDate,
                // Copies, so the arrangement kept across syncs is never the same
                // list a later sync edits.
                Slots = appt.AgendaSlots != null ? new List<TaskSlot>(appt.AgendaSlots) : null,
                Tasks = ToTaskShares(appt)
            };
        }

        internal bool _capturePlacementTraces;
        private const int MaxPlacementTraces = 500;

        // Upper bound on the moves the repair pass accepts on one sync.
        private const int MaxRepairMoves = 200;

        // How many candidate days each block tries during repair.
        private const int RepairTargetDaysPerBlock = 4;

        // Positions to try for each (block, day).
        private const int RepairPositionsPerDay = 3;

        // A move is only worth making if it improves the plan by more than float
        // noise - not merely "not worse".
        private const double RepairMinimumGain = 0.01;
        /// <summary>
        /// The write counter feeds only the log and has no effect on scheduling.
        /// </summary>
        private int _meetingTaskChanges; // counts writes to Outlook, for the log only

        // The plan as last drawn; read by the smokes.
        private PlanSnapshot _lastPlan;


        /// <summary>The furthest ahead a prep task may be, in days.</summary>
        public const int MaxMeetingTaskLeadDays = 90;

        /// <summary>The figure used when a store never holds a different one.</summary>
        public const int DefaultMeetingTaskLeadDays = 7;

        private const string MeetingTaskCategory = "Meetings";

        private const string MeetingTaskDateFormat = "ddd dd MMM";

        // DASL names for the per-task MyPA properties.
        private const string DASL_MyPA_Duration  = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Duration";
        private const string DASL_MyPA_Status    = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Status";
        private const string DASL_MyPA_Intensity = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Intensity";

        // DASL names for PidLidTaskStartDate and PidLidTaskDueDate.
        private const string DASL_START = "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81040040";
        private const string DASL_DUE   = "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81050040";

        // PidLidTaskRecurring; true on a recurring series' master.
        private const string DASL_TASK_RECURRING = "http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/8126000B";

        // PR_SEARCH_KEY.
        private const string SearchKeyProperty =
            "http://schemas.microsoft.com/mapi/proptag/0x300B0102";

        // A long first run should show that it is still working.
        private const int ArchiveProgressInterval = 20;

        private const int MinimumCompletedHistoryDays = 14;
        private const int CompletedMeetingTaskHistoryDays = 180;


        // Folder hooks for the task, calendar, contact and sent items folders.
        private MyPA.Planning.OutlookPlanningGateway.FolderSubscription _taskFolderWatch;
        private MyPA.Planning.OutlookPlanningGateway.FolderSubscription _calendarFolderWatch;
        private MyPA.Planning.OutlookPlanningGateway.FolderSubscription _contactFolderWatch;
        private MyPA.Planning.OutlookPlanningGateway.FolderSubscription _sentItemsWatch;

        // Sweep tracking
        private readonly object _sweepSuggestionEngineSync = new object();
        private SweepSuggestionEngine _sweepSuggestionEngine;
        private readonly List<SweepFolderWatcher> _sweepFolderWatchers = new List<SweepFolderWatcher>();
        private readonly HashSet<string> _sweepFolderHookKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private readonly object _categoryCacheLock = new object();
        private readonly Dictionary<string, Planner.CategoryCacheEntry> _categoryCacheByStore =
            new Dictionary<string, Planner.CategoryCacheEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _categoryRefreshWanted =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private const string DefaultCategoryStoreKey = "__default__";
        private const string MasterCategoryListProperty =
            "http://schemas.microsoft.com/mapi/proptag/0x7C080102";
        // Account-display-name cache keyed by AccountEntryId.
        private readonly object _accountDisplayNameCacheLock = new object();
        private readonly Dictionary<string, string> _accountDisplayNameCache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // guarded by _accountDisplayNameCacheLock
        private readonly object _configuredAccountsCacheLock = new object();
        private IReadOnlyList<PlannerAccountInfo> _configuredAccountsCache;
        private string _configuredAccountsCacheKey;

        // Optional trace of accepted placements, read after a sync when
        // `_capturePlacementTraces` is set.
        private readonly List<Planner.PlacementTrace> _placementTraces = new List<Planner.PlacementTrace>();

        // Optional record of every repair move accepted on a sync, in the order
        // the repair pass took them.
        private readonly List<string> _repairTraces = new List<string>();
        private bool _planChangeToAnnounce;

        // Meeting rooms per account.
        private readonly Dictionary<string, IReadOnlyList<MeetingRoom>> _roomsByAccount =
            new Dictionary<string, IReadOnlyList<MeetingRoom>>(StringComparer.OrdinalIgnoreCase);

        // Short-lived free/busy window cache.
        private readonly Dictionary<string, (AvailabilityMap Map, DateTime From)> _freeBusyCache =
            new Dictionary<string, (AvailabilityMap, DateTime)>(StringComparer.Ordinal);

        // Follow-up watching.
        private readonly FollowUpRegistry _followUps = new FollowUpRegistry();
        private readonly List<SweepFolderWatcher> _sentFolderWatchers =
            new List<SweepFolderWatcher>();

        /// <summary>Single-flight guard for store hydration.</summary>
        private readonly object _hydrateGate = new object();

        // The task currently inside the scheduler, or null when the planner is
        // between tasks.
        private volatile OutlookTask _placingTask;

        private readonly OwnWriteEchoes _ownTaskWrites = new OwnWriteEchoes();

        private readonly object _removalCreditGate = new object();
        private readonly Dictionary<string, ExpectedRemovals> _expectedRemovals =
            new Dictionary<string, ExpectedRemovals>(StringComparer.OrdinalIgnoreCase);
        private bool _storeIsSynthetic;
        private readonly Dictionary<string, AppointmentFingerprint> _appointmentFingerprints =
            new Dictionary<string, AppointmentFingerprint>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Work-log entries are kept for this many distinct days.
        /// </summary>
        private const int WorkLogDaysKept = 10;                         // days covered by the window

        private readonly object _workLogGate = new object();
        private readonly List<DateTime> _workLogDays = new List<DateTime>();
        private readonly Dictionary<DateTime, List<WorkLogEntry>> _workLogByDate =
            new Dictionary<DateTime, List<WorkLogEntry>>();

        private volatile List<string> _workLogAccounts;

        private readonly object _conversationsGate = new object();
        private readonly Dictionary<string, int> _linkedAppointmentCounts =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly object _linkedAppointmentGate = new object();

        private readonly object _mailReaderGate = new object();
        private readonly HashSet<string> _offlineRead = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Not readonly, unlike the other offline maps, because the whole category list is
        /// replaced.
        /// </summary>
        private List<OutlookCategoryInfo> _offlineCategories = new List<OutlookCategoryInfo>();
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _planAroundReadAt =
            new System.Collections.Concurrent.ConcurrentDictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _planAroundReportedFailing =
            new System.Collections.Concurrent.ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
        private readonly object _recordedGate = new object();
        private readonly Dictionary<string, (string, int)> _recordedByEntry =
            new Dictionary<string, (string, int)>(StringComparer.OrdinalIgnoreCase);
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyList<MessageAttachment>> _attachmentLists =
            new System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyList<MessageAttachment>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _offlineBodies =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, MailImportance> _offlineImportance =
            new Dictionary<string, MailImportance>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _offlineResponses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool> _plannedStoreAnswers = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private string _plannedStoreAnswersFor;
        /// <summary>
        /// The prefix includes the trailing space, so matching a title needs the exact six
        /// characters.
        /// </summary>
        public const string HoldPrefix = "HOLD: ";

        private const int OnDemandFetchRadiusDays = 3;

        private MyPA.Planning.ConversationReader _conversations;

        private MyPA.Planning.MailFolderReader _mailReader;

        private const string ThreadFlagStatusColumn =
            "http://schemas.microsoft.com/mapi/proptag/0x10900003";
        private const string ThreadParentColumn =
            "http://schemas.microsoft.com/mapi/proptag/0x0E090102";
        private const string ThreadMessageFlagsColumn =
            "http://schemas.microsoft.com/mapi/proptag/0x0E070003";
        private const string ComposeHtmlProperty = "MyPA-ComposeHtml";
        private const string ComposeChecksumProperty = "MyPA-ComposeChecksum";
        private const string SmtpAddressProperty =
            "http://schemas.microsoft.com/mapi/proptag/0x39FE001F";

        private const string AttachContentIdProperty =
            "http://schemas.microsoft.com/mapi/proptag/0x3712001F";
        private const string AttachMimeTagProperty =
            "http://schemas.microsoft.com/mapi/proptag/0x370E001F";
        private const string ResponseRequestProperty = "MyPA-MeetingRequest";
        private const string ResponseReplyProperty = "MyPA-MeetingReply";
    }
}
