/*
 * Builds the state for one calendar day of a WPF agenda timeline. Appointments or prebuilt blocks
 * are split into timed backdrop blocks, foreground blocks, and the timed and all-day subsets of
 * those. Timed blocks then get overlap lanes and gap connectors, and the code derives header
 * lines, a capacity colour, a day strip and a free-time sentence from the day's working hours.
 * Update rebuilds from fresh appointments and reconciles the existing collections in place, so
 * unchanged block instances survive. It then raises change notifications for every derived
 * property, because those properties are recomputed rather than observed. Working hours come from
 * settings, or default to 9:00–17:00, and for today the window start is moved up to the current
 * time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using MyPA.Collections;

namespace MyPA.Agenda
{
    /// <summary>
    /// One instance per displayed day. Blocks, TimelineBlocks, AllDayBlocks and BackdropBlocks
    /// share block instances. Every summary property is a snapshot, refreshed only by the
    /// constructors or by Update.
    /// </summary>
    internal sealed class AgendaDayViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Pixels per minute of the timeline. It drives TimelineHeight and is handed to every time
        /// marker, so changing it rescales the whole canvas.
        /// </summary>
        public const double MinuteHeight = 2.4;
        /// <summary>
        /// Passed to each time marker. BuildConnectors also uses it as the smallest gap worth
        /// drawing: two blocks must be more than 2.1 units apart to get a between-connector.
        /// </summary>
        public const double BlockSpacing = 2;
        public const double TimelineBlockWidth = 250d;
        /// <summary>
        /// End connectors are capped at the smaller of this and TimelineHeight. With MinuteHeight
        /// 2.4, TimelineHeight is 3456, so this 3420 is the effective cap.
        /// </summary>
        private const double EndOfDayConnectorOffset = 3420d;
        /// <summary>
        /// Free gaps shorter than this are left out of the free-time sentence. A gap of exactly 15
        /// minutes is kept, because the check uses &gt;=.
        /// </summary>
        private const int FreeGapMinutesThreshold = 15;

        /// <summary>
        /// Static, so it is built once and the same collection object is handed to every day.
        /// Anything added to it shows on all days.
        /// </summary>
        private static readonly ObservableCollection<AgendaTimeMarkerViewModel> SharedMarkers = BuildMarkers();
        private string _workLocationDisplay;
        /// <summary>
        /// Null means no work-location appointment was seen. The glyph, brush and Is* flags read
        /// this field directly, so anything that changes it must raise their notifications itself.
        /// </summary>
        private WorkLocation? _workLocationValue;

        /// <summary>
        /// Builds from existing block view models. A null collection counts as empty, and null or
        /// hidden blocks are dropped. Only the timed backdrops are sorted by Start; foreground,
        /// timeline and all-day blocks keep the incoming order. No work location is read from
        /// blocks, so the display falls back to the default text and _workLocationValue stays null.
        /// </summary>
        public AgendaDayViewModel(AgendaViewModel root, DateTime date, ObservableCollection<AgendaBlockViewModel> blocks)
        {
            Root = root ?? throw new ArgumentNullException(nameof(root));
            Date = date.Date;

            var source = (blocks ?? new ObservableCollection<AgendaBlockViewModel>()).Where(b => b != null && !b.ShouldHideBlock).ToList();
            var backdrops = source.Where(b => b.IsBackdrop && !b.IsAllDay).ToList();
            // All-day backdrop blocks are not in the backdrop list, so they land here with the
            // foreground.
            var foreground = source.Where(b => !backdrops.Contains(b)).ToList();
            BackdropBlocks = new ObservableCollection<AgendaBlockViewModel>(backdrops.OrderBy(b => b.Start).ToList());
            Blocks = new ObservableCollection<AgendaBlockViewModel>(foreground);
            TimelineBlocks = new ObservableCollection<AgendaBlockViewModel>(foreground.Where(b => !b.IsAllDay));
            AllDayBlocks = new ObservableCollection<AgendaBlockViewModel>(foreground.Where(b => b.IsAllDay));
            // Lanes are assigned before connectors and summaries are built, so those later steps
            // see the final lane values.
            AssignTimelineLanes(TimelineBlocks);
            TimelineConnectors = BuildConnectors(TimelineBlocks);
            TimeMarkers = SharedMarkers;
            EnsureWorkLocationDisplay();
            // The summary is created from this instance, so every block collection must already be
            // filled when it runs.
            TimesheetSummary = DayTimesheetSummaryViewModel.Create(this);
            BuildDayStrip();
            BuildHeaderSummaries();
        }

        /// <summary>
        /// Builds from raw appointments. Null entries are skipped, work-location entries set the
        /// location instead of becoming blocks, and every list is sorted by Start before it is
        /// wrapped.
        /// </summary>
        public AgendaDayViewModel(AgendaViewModel root, DateTime date, IEnumerable<OutlookAppointment> appointments)
        {
            Root = root ?? throw new ArgumentNullException(nameof(root));
            Date = date.Date;

            var blocksList = new List<AgendaBlockViewModel>();
            var timedList = new List<AgendaBlockViewModel>();
            var allDayList = new List<AgendaBlockViewModel>();
            var backdropList = new List<AgendaBlockViewModel>();

            if (appointments != null)
            {
                foreach (OutlookAppointment appointment in appointments)
                {
                    if (appointment == null)
                    {
                        continue;
                    }

                    // The first work-location appointment with non-empty display text wins. If its
                    // text comes out empty, _workLocationValue is still set from it, and a later
                    // work-location appointment can overwrite both.
                    if (appointment.IsWorkLocation)
                    {
                        if (string.IsNullOrEmpty(WorkLocationDisplay))
                        {
                            _workLocationValue = appointment.WorkLocation;
                            WorkLocationDisplay = BuildWorkLocationDisplay(appointment);
                        }

                        continue;
                    }

                    // The block receives this parent before any collection here is assigned, so it
                    // must not read them during construction.
                    var block = new AgendaBlockViewModel(this, appointment);
                    if (block.ShouldHideBlock)
                    {
                        continue;
                    }

                    if (block.IsBackdrop && !block.IsAllDay)
                    {
                        // Timed backdrop blocks are kept apart from the day's foreground blocks.
                        backdropList.Add(block);
                        continue;
                    }

                    // Blocks receives both timed and all-day foreground blocks; the two sublists
                    // below split them.
                    blocksList.Add(block);
                    if (block.IsAllDay)
                    {
                        allDayList.Add(block);
                    }
                    else
                    {
                        timedList.Add(block);
                    }
                }
            }

            // List.Sort is not stable, so blocks with equal Start may come out in any relative
            // order.
            blocksList.Sort((a, b) => a.Start.CompareTo(b.Start));
            timedList.Sort((a, b) => a.Start.CompareTo(b.Start));
            allDayList.Sort((a, b) => a.Start.CompareTo(b.Start));
            backdropList.Sort((a, b) => a.Start.CompareTo(b.Start));

            BackdropBlocks = new ObservableCollection<AgendaBlockViewModel>(backdropList);
            Blocks = new ObservableCollection<AgendaBlockViewModel>(blocksList);
            TimelineBlocks = new ObservableCollection<AgendaBlockViewModel>(timedList);
            AllDayBlocks = new ObservableCollection<AgendaBlockViewModel>(allDayList);
            AssignTimelineLanes(TimelineBlocks);
            TimelineConnectors = BuildConnectors(TimelineBlocks);
            TimeMarkers = SharedMarkers;
            EnsureWorkLocationDisplay();
            TimesheetSummary = DayTimesheetSummaryViewModel.Create(this);
            BuildDayStrip();
            BuildHeaderSummaries();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stays empty until BuildDayStrip runs at the end of construction.
        /// </summary>
        public IReadOnlyList<MyPA.Tasks.DayStripSegment> DayStrip { get; private set; } = Array.Empty<MyPA.Tasks.DayStripSegment>();

        public string DayStripTooltip { get; private set; } = string.Empty;

        public AgendaViewModel Root { get; }

        public DateTime Date { get; }

        public DateTime StartOfDay => Date;

        public DateTime EndOfDay => Date.AddDays(1);

        public ObservableCollection<AgendaBlockViewModel> BackdropBlocks { get; }

        /// <summary>
        /// Meeting hold reservations among this day's backdrop blocks, recomputed on each access.
        /// </summary>
        public IReadOnlyList<AgendaBlockViewModel> MeetingHolds
            => BackdropBlocks?.Where(b => b != null && b.IsMeetingHold).ToList() ?? Enumerable.Empty<AgendaBlockViewModel>().ToList();

        public ObservableCollection<AgendaBlockViewModel> Blocks { get; }

        public ObservableCollection<AgendaBlockViewModel> TimelineBlocks { get; }

        public ObservableCollection<AgendaBlockViewModel> AllDayBlocks { get; }

        public ObservableCollection<AgendaBlockConnectorViewModel> TimelineConnectors { get; }

        /// <summary>
        /// Computed on read, so Update raises its notification by hand after AllDayBlocks is
        /// reconciled.
        /// </summary>
        public bool HasAllDayBlocks => AllDayBlocks.Count > 0;

        public bool HasWorkLocation => !string.IsNullOrWhiteSpace(WorkLocationDisplay);

        /// <summary>
        /// The setter compares ordinally and does nothing when the text is unchanged. Otherwise it
        /// raises HasWorkLocation too, because that property is derived from this text.
        /// </summary>
        public string WorkLocationDisplay
        {
            get => _workLocationDisplay;
            private set
            {
                if (string.Equals(_workLocationDisplay, value, StringComparison.Ordinal))
                {
                    return;
                }

                _workLocationDisplay = value;
                OnPropertyChanged(nameof(WorkLocationDisplay));
                OnPropertyChanged(nameof(HasWorkLocation));
            }
        }

        /// <summary>
        /// The glyph and brush are looked up from the palette by the nullable location. A null
        /// value is passed through to the palette unchanged.
        /// </summary>
        public string WorkLocationGlyph => WorkLocationPalette.GlyphFor(_workLocationValue);

        public Brush WorkLocationBrush => WorkLocationPalette.BrushFor(_workLocationValue);

        /// <summary>
        /// All four Is* flags are false while the location is null.
        /// </summary>
        public bool IsWorkingAtHome => _workLocationValue == WorkLocation.Home;

        public bool IsWorkingAtOffice => _workLocationValue == WorkLocation.Office;

        public bool IsTravelling => _workLocationValue == WorkLocation.Travelling;

        public bool IsNotWorking => _workLocationValue == WorkLocation.NotWorking;

        /// <summary>
        /// Changes only this instance's location field and display text; the display comes from the
        /// palette name, not from an appointment title. The header lines and day strip are not
        /// rebuilt here.
        /// </summary>
        public void ApplyWorkLocationLocally(WorkLocation location)
        {
            _workLocationValue = location;
            WorkLocationDisplay = WorkLocationPalette.NameFor(location);
            OnPropertyChanged(nameof(WorkLocationGlyph));
            OnPropertyChanged(nameof(WorkLocationBrush));
            OnPropertyChanged(nameof(IsWorkingAtHome));
            OnPropertyChanged(nameof(IsWorkingAtOffice));
            OnPropertyChanged(nameof(IsTravelling));
            OnPropertyChanged(nameof(IsNotWorking));
        }

        public ObservableCollection<AgendaTimeMarkerViewModel> TimeMarkers { get; }

        public DayTimesheetSummaryViewModel TimesheetSummary { get; private set; }

        public string HeaderLine1 { get; private set; }

        public string HeaderLine2 { get; private set; }

        public string HeaderLine3 { get; private set; }

        public Brush CapacityIndicatorBrush { get; private set; }

        public Brush CapacityIndicatorBorderBrush { get; private set; }

        public double TimelineHeight => 24 * 60 * MinuteHeight; // 24 hours x 60 minutes x 2.4 pixels/minute = 3456 pixels

        /// <summary>
        /// Searches only foreground Blocks, so backdrop blocks are never returned. Ids compare
        /// case-insensitively and the first match wins. A null or empty id returns null at once.
        /// </summary>
        public AgendaBlockViewModel FindBlockByAppointmentId(string appointmentId)
        {
            if (string.IsNullOrEmpty(appointmentId))
            {
                return null;
            }

            foreach (AgendaBlockViewModel block in Blocks)
            {
                if (block?.Appointment != null && string.Equals(block.Appointment.Id, appointmentId, StringComparison.OrdinalIgnoreCase))
                {
                    return block;
                }
            }

            return null;
        }

        /// <summary>
        /// Only foreground blocks get the time-state update; BackdropBlocks are not visited.
        /// </summary>
        public void UpdateTimeFadeState(DateTime now)
        {
            foreach (AgendaBlockViewModel block in Blocks)
            {
                block?.UpdateTimeState(now);
            }
        }

        /// <summary>
        /// Returns the first timed block, in collection order, whose Contains accepts the time.
        /// When blocks overlap, the one earlier in the list wins.
        /// </summary>
        public AgendaBlockViewModel FindBlockAt(DateTime dateTime)
        {
            foreach (AgendaBlockViewModel block in TimelineBlocks)
            {
                if (block != null && block.Contains(dateTime))
                {
                    return block;
                }
            }

            return null;
        }

        /// <summary>
        /// Distance is measured from each block's Start only. Example: A runs 9:00–12:00 and B
        /// 11:30–12:00, and the query is 11:00. A is 120 minutes away and B 30 minutes, so B is
        /// returned even though A contains 11:00. Ties keep the earlier block because the test is
        /// strict.
        /// </summary>
        public AgendaBlockViewModel FindBlockNearest(DateTime dateTime)
        {
            AgendaBlockViewModel nearest = null;
            long bestDistance = long.MaxValue;
            foreach (AgendaBlockViewModel block in TimelineBlocks)
            {
                if (block == null)
                {
                    continue;
                }

                long distance = Math.Abs((block.Start - dateTime).Ticks);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    nearest = block;
                }
            }

            return nearest;
        }

        /// <summary>
        /// Returns the first block in list order with Start at or after the time. This is the
        /// earliest-starting such block only when TimelineBlocks is in Start order, as the
        /// appointment constructor and Update leave it.
        /// </summary>
        public AgendaBlockViewModel FindNextBlock(DateTime dateTime)
        {
            foreach (AgendaBlockViewModel block in TimelineBlocks)
            {
                if (block != null && block.Start >= dateTime)
                {
                    return block;
                }
            }

            return null;
        }

        public void UpdateActiveTaskState(string taskId)
        {
            foreach (AgendaBlockViewModel block in Blocks)
            {
                block?.UpdateActiveTaskState(taskId);
            }
        }

        /// <summary>
        /// Assigns overlap lanes to the timed blocks so that overlapping blocks sit side by side.
        /// </summary>
        private static void AssignTimelineLanes(IEnumerable<AgendaBlockViewModel> blocks)
        {
            // Lanes are computed on plain intervals. The map carries each interval back to its
            // block so that LaneIndex and LaneCount can be copied onto it afterwards.
            var map = new Dictionary<MyPA.Tasks.TimelineInterval, AgendaBlockViewModel>();
            var intervals = new List<MyPA.Tasks.TimelineInterval>();
            foreach (AgendaBlockViewModel block in blocks)
            {
                // Null blocks get no interval and therefore no lane.
                if (block == null) continue;
                var interval = new MyPA.Tasks.TimelineInterval(block.Start, block.End);
                intervals.Add(interval);
                map[interval] = block;
            }

            // All intervals are passed in one call, so each lane count reflects every overlap. The
            // loop below then reads the lane values from these same list entries.
            MyPA.Tasks.TimelineLaneAssigner.AssignLanes(intervals);

            foreach (MyPA.Tasks.TimelineInterval interval in intervals)
            {
                map[interval].SetLane(interval.LaneIndex, interval.LaneCount);
            }
        }

        public void UpdateHighlightedTaskState(string taskId)
        {
            foreach (AgendaBlockViewModel block in Blocks)
            {
                block?.UpdateHighlightedTaskState(taskId);
            }
        }

        /// <summary>
        /// Timed blocks are searched before all-day blocks, so a task present in both resolves to
        /// the timed one. Backdrop blocks are never searched. A null or empty id returns null.
        /// </summary>
        public AgendaBlockViewModel FindBlockForTask(string taskId)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                return null;
            }

            foreach (AgendaBlockViewModel block in TimelineBlocks)
            {
                if (block != null && block.ContainsTask(taskId))
                {
                    return block;
                }
            }

            foreach (AgendaBlockViewModel block in AllDayBlocks)
            {
                if (block != null && block.ContainsTask(taskId))
                {
                    return block;
                }
            }

            return null;
        }

        public void MarkTaskCompleted(string taskId)
        {
            foreach (AgendaBlockViewModel block in Blocks)
            {
                block?.MarkTaskCompleted(taskId);
            }
        }

        /// <summary>
        /// With no task id, every task item in every foreground block refreshes. With an id, only
        /// items that match it refresh. Non-task items and blocks without Items are skipped.
        /// </summary>
        public void RefreshPendingStates(string taskId = null)
        {
            foreach (AgendaBlockViewModel block in Blocks)
            {
                if (block?.Items == null)
                {
                    continue;
                }

                foreach (AgendaBlockItemViewModel item in block.Items)
                {
                    if (item == null || !item.IsTask)
                    {
                        continue;
                    }

                    if (taskId == null || item.MatchesTaskId(taskId))
                    {
                        item.RefreshPendingState();
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the day from fresh appointments while keeping existing block instances whose
        /// content is unchanged. The lists are classified as in the constructor, reconciled into
        /// the live collections, then lanes, connectors, the work location and all summaries are
        /// recomputed. Each derived property gets a notification because none of them observes the
        /// collections.
        /// </summary>
        public void Update(IEnumerable<OutlookAppointment> appointments)
        {
            var timedList = new List<AgendaBlockViewModel>();
            var allDayList = new List<AgendaBlockViewModel>();
            var backdropList = new List<AgendaBlockViewModel>();

            // Cleared first, so a refresh whose appointments no longer include a work location
            // ends up null and shows the default text.
            _workLocationValue = default;
            // Collected in a local, so the property setter runs once at the end instead of during
            // the loop.
            string workLocationDisplay = null;

            if (appointments != null)
            {
                foreach (OutlookAppointment appointment in appointments)
                {
                    if (appointment == null)
                    {
                        continue;
                    }

                    if (appointment.IsWorkLocation)
                    {
                        if (string.IsNullOrEmpty(workLocationDisplay))
                        {
                            _workLocationValue = appointment.WorkLocation;
                            workLocationDisplay = BuildWorkLocationDisplay(appointment);
                        }

                        continue;
                    }

                    var block = new AgendaBlockViewModel(this, appointment);
                    if (block.ShouldHideBlock)
                    {
                        continue;
                    }

                    if (block.IsBackdrop && !block.IsAllDay)
                    {
                        // Timed backdrop blocks are kept apart from the day's foreground blocks.
                        backdropList.Add(block);
                        continue;
                    }

                    if (block.IsAllDay)
                    {
                        allDayList.Add(block);
                    }
                    else
                    {
                        timedList.Add(block);
                    }
                }
            }

            // Holds old instances keyed ordinally by ContentKey. Foreground blocks are indexed
            // before backdrops, so on a duplicate key the foreground instance is the one kept.
            // TimelineBlocks and AllDayBlocks are not indexed separately because their blocks are
            // already in Blocks.
            var existing = new Dictionary<string, AgendaBlockViewModel>(StringComparer.Ordinal);

            foreach (AgendaBlockViewModel block in Blocks)
            {
                Remember(existing, block);
            }

            foreach (AgendaBlockViewModel block in BackdropBlocks)
            {
                Remember(existing, block);
            }

            // An unchanged block keeps its VM instance, so its per-block state survives a refresh.
            // Only changed or new blocks get replaced.
            List<AgendaBlockViewModel> timedResult =
                timedList
                    .OrderBy(b => b.Start)
                    .Select(fresh => existing.TryGetValue(fresh.ContentKey, out AgendaBlockViewModel current) && current.SameContentAs(fresh) ? current : fresh)
                    .ToList();

            // A fresh block whose key is known but whose content differs replaces the old
            // instance, because SameContentAs fails.
            List<AgendaBlockViewModel> allDayResult =
                allDayList
                    .OrderBy(b => b.Start)
                    .Select(fresh => existing.TryGetValue(fresh.ContentKey, out AgendaBlockViewModel current) && current.SameContentAs(fresh) ? current : fresh)
                    .ToList();

            List<AgendaBlockViewModel> backdropResult =
                backdropList
                    .OrderBy(b => b.Start)
                    .Select(fresh => existing.TryGetValue(fresh.ContentKey, out AgendaBlockViewModel current) && current.SameContentAs(fresh) ? current : fresh)
                    .ToList();

            // OrderBy is stable. At equal Start, timed blocks therefore stay ahead of all-day
            // blocks, since timedResult is concatenated first.
            List<AgendaBlockViewModel> foregroundResult =
                timedResult.Concat(allDayResult)
                    .OrderBy(b => b.Start)
                    .ToList();

            // All four collections are reconciled from lists that share instances, so a reused
            // block stays the same object in every collection it belongs to.
            Reconcile(Blocks, foregroundResult);
            Reconcile(TimelineBlocks, timedResult);
            Reconcile(AllDayBlocks, allDayResult);
            Reconcile(BackdropBlocks, backdropResult);
            // Lanes are reassigned on the reconciled collection, so reused instances also get
            // fresh lane values.
            AssignTimelineLanes(TimelineBlocks);
            // Connectors are freshly built and matched by Key. A matching key always counts as
            // unchanged, so the existing connector instance is kept whenever its key already
            // exists.
            ObservableCollectionReconciler.Reconcile(TimelineConnectors, BuildConnectors(TimelineBlocks), c => c.Key, (a, b) => true);
            // The setter skips identical text, and EnsureWorkLocationDisplay then fills the
            // default when no location was found.
            WorkLocationDisplay = workLocationDisplay;
            EnsureWorkLocationDisplay();
            // These getters read _workLocationValue, which the setter above does not announce, so
            // each is raised here.
            OnPropertyChanged(nameof(WorkLocationGlyph));
            OnPropertyChanged(nameof(WorkLocationBrush));
            OnPropertyChanged(nameof(IsWorkingAtHome));
            OnPropertyChanged(nameof(IsWorkingAtOffice));
            OnPropertyChanged(nameof(IsTravelling));
            OnPropertyChanged(nameof(IsNotWorking));
            // Created after lanes and collections are final, because it reads this instance.
            TimesheetSummary = DayTimesheetSummaryViewModel.Create(this);
            OnPropertyChanged(nameof(TimesheetSummary));
            BuildDayStrip();
            OnPropertyChanged(nameof(DayStrip));
            OnPropertyChanged(nameof(DayStripTooltip));
            BuildHeaderSummaries();
            OnPropertyChanged(nameof(HeaderLine1));
            OnPropertyChanged(nameof(HeaderLine2));
            OnPropertyChanged(nameof(HeaderLine3));
            OnPropertyChanged(nameof(CapacityIndicatorBrush));
            OnPropertyChanged(nameof(CapacityIndicatorBorderBrush));
            OnPropertyChanged(nameof(HasAllDayBlocks));
            // MeetingHolds builds a new list on every read, so this notification makes bindings
            // read it again.
            OnPropertyChanged(nameof(MeetingHolds));
        }

        /// <summary>Indexes a block under its content key unless an earlier block already holds that key.</summary>
        private static void Remember(Dictionary<string, AgendaBlockViewModel> existing, AgendaBlockViewModel block)
        {
            // Null entries are ignored. When keys collide, the first block indexed keeps the key,
            // which the caller relies on to prefer foreground blocks.
            if (block == null)
            {
                return;
            }

            string key = block.ContentKey;
            if (!existing.ContainsKey(key))
            {
                existing[key] = block;
            }
        }

        /// <summary>Reconciles a block collection by ContentKey, keeping VM identity for unchanged blocks.</summary>
        private static void Reconcile(ObservableCollection<AgendaBlockViewModel> target, IReadOnlyList<AgendaBlockViewModel> wanted)
        {
            // Identity, not Equals.
            ObservableCollectionReconciler.Reconcile(target, wanted, b => b.ContentKey, (a, b) => ReferenceEquals(a, b));
        }

        /// <summary>
        /// Only timed foreground blocks feed the strip; all-day blocks and backdrops are left out.
        /// A block whose appointment is generated is drawn as a task block. Every other block,
        /// including one with no appointment, is drawn as a meeting.
        /// </summary>
        private void BuildDayStrip()
        {
            var window = GetEffectiveWorkingWindow();
            IReadOnlyList<MyPA.Tasks.DayStripInterval> intervals = TimelineBlocks
                .Where(b => b != null)
                .Select(b => new MyPA.Tasks.DayStripInterval(
                    b.Start,
                    b.End,
                    b.Appointment?.Generated == true
                        ? MyPA.Tasks.DayStripKind.TaskBlock
                        : MyPA.Tasks.DayStripKind.Meeting))
                .ToList();

            DayStrip = MyPA.Tasks.DayStripBuilder.Build(window.start, window.end, intervals);

            // The committed fraction is rounded to a whole percent. Example: 0.333 gives 33. Any
            // fraction below 0.005 rounds to 0 and takes the "nothing committed" wording.
            int percent = (int)Math.Round(MyPA.Tasks.DayStripBuilder.CommittedFraction(DayStrip) * 100d);
            string range = MyPA.Tasks.TimeFormat.Range(window.start, window.end, " to ");
            DayStripTooltip = percent == 0
                ? $"{range} - nothing committed."
                : $"{range} - {percent}% committed.";
        }

        /// <summary>
        /// Fills the three header lines and both capacity brushes. Example for a past or future day
        /// with 9:00–17:00 hours and 300 scheduled minutes: 480 minutes are available, the fill
        /// ratio is 0.625, the brush is the lowest-load colour and the label is "Steady day".
        /// </summary>
        private void BuildHeaderSummaries()
        {
            // Counts task items across all foreground blocks, timed and all-day.
            int taskCount = Blocks?.SelectMany(b => b?.Items ?? new ObservableCollection<AgendaBlockItemViewModel>())
                .Count(i => i?.IsTask == true) ?? 0;
            // Counts meeting blocks unless their appointment is generated. A meeting with no
            // appointment is counted, because Generated != true holds for null.
            int meetingCount = Blocks?.Count(b => b?.IsMeeting == true && b.Appointment?.Generated != true) ?? 0;
            var workingWindow = GetEffectiveWorkingWindow();
            int remainingWorkMinutes = CalculateRemainingScheduledMinutes(workingWindow);
            int availableMinutes = CalculateAvailableMinutes(workingWindow);
            double fillRatio = availableMinutes > 0 ? remainingWorkMinutes / (double)availableMinutes : 0;
            CapacityIndicatorBrush = ResolveCapacityBrush(fillRatio, availableMinutes > 0);
            // Frozen so the brush cannot be changed and can be shared across threads, as WPF
            // Freezable objects allow once frozen.
            var borderBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0));
            borderBrush.Freeze();
            CapacityIndicatorBorderBrush = borderBrush;

            // Only today can be free for the rest of the day. In that case the other two lines are
            // blanked rather than showing counts.
            bool restOfDayFree = IsRestOfDayFree();
            if (restOfDayFree)
            {
                HeaderLine1 = $"{Date:ddd dd MMM} • Free rest of day";
                HeaderLine2 = string.Empty;
                HeaderLine3 = string.Empty;
            }
            else
            {
                // Duration counts only scheduled time inside the effective working window, not
                // every block of the day.
                string durationText = FormatDurationText(remainingWorkMinutes);
                HeaderLine1 = $"{Date:ddd dd MMM} • {taskCount} tasks + {meetingCount} meetings • {durationText}";

                string capacityLabel = BuildCapacityLabel(fillRatio, availableMinutes);
                if (capacityLabel != null)
                {
                    HeaderLine1 += $" • {capacityLabel}";
                }

                HeaderLine2 = BuildLine2Summary();
                HeaderLine3 = BuildFreeTimeSummary();
            }
        }

        /// <summary>
        /// Parts are joined in a fixed order: commute, then external meeting, then after-hours.
        /// When none applies, a fixed sentence replaces them.
        /// </summary>
        private string BuildLine2Summary()
        {
            var parts = new List<string>();

            string commuteSummary = BuildCommuteSummary();
            if (!string.IsNullOrWhiteSpace(commuteSummary))
            {
                parts.Add(commuteSummary);
            }

            string externalSummary = BuildExternalMeetingSummary();
            if (!string.IsNullOrWhiteSpace(externalSummary))
            {
                parts.Add(externalSummary);
            }

            string afterHoursSummary = BuildAfterHoursSummary();
            if (!string.IsNullOrWhiteSpace(afterHoursSummary))
            {
                parts.Add(afterHoursSummary);
            }

            if (parts.Count == 0)
            {
                return "No commuting to meetings or after-hours meetings";
            }

            return string.Join(" • ", parts);
        }

        /// <summary>
        /// Uses the first commute block in list order. Its length is rounded and floored at 1
        /// minute, so 22.4 minutes shows 22 and 20 seconds shows 1. The meeting mentioned is the
        /// earliest one starting at or after the commute ends.
        /// </summary>
        private string BuildCommuteSummary()
        {
            AgendaBlockViewModel commuteBlock = TimelineBlocks?.FirstOrDefault(b => b?.IsCommute == true);
            if (commuteBlock == null)
            {
                return string.Empty;
            }

            int minutes = (int)Math.Max(1, Math.Round((commuteBlock.End - commuteBlock.Start).TotalMinutes));
            AgendaBlockViewModel nextMeeting = FindNextMeetingAfter(commuteBlock.End);

            if (nextMeeting != null)
            {
                // U+FE0E asks for text rather than emoji presentation of the preceding symbol.
                return $"🚶\uFE0E {minutes} min commute to meeting at {FormatCompactTime(nextMeeting.Start)}";
            }

            return $"🚶\uFE0E {minutes} min commute";
        }

        /// <summary>
        /// Reports only the earliest timed external meeting; later ones are not mentioned.
        /// </summary>
        private string BuildExternalMeetingSummary()
        {
            AgendaBlockViewModel externalBlock = TimelineBlocks?
                .Where(b => b?.IsMeeting == true && b.Appointment?.ExternalMeeting == true)
                .OrderBy(b => b.Start)
                .FirstOrDefault();

            if (externalBlock == null)
            {
                return string.Empty;
            }

            return $"📍\uFE0E External meeting at {FormatCompactTime(externalBlock.Start)}";
        }

        /// <summary>
        /// Uses the configured hours without moving the start to now, so a meeting that already
        /// happened before hours still counts. Example with 9:00–17:00: a 16:30–17:30 meeting is
        /// after-hours because it ends past 17:00.
        /// </summary>
        private string BuildAfterHoursSummary()
        {
            var workingWindow = ResolveWorkingHours();
            AgendaBlockViewModel afterHoursBlock = TimelineBlocks?
                .Where(b => b?.IsMeeting == true && IsAfterHours(b, workingWindow.start, workingWindow.end))
                .OrderBy(b => b.Start)
                .FirstOrDefault();

            if (afterHoursBlock == null)
            {
                return string.Empty;
            }

            return $"🌙\uFE0E Meeting after-hours at {FormatCompactTime(afterHoursBlock.Start)}";
        }

        /// <summary>
        /// For today, the start moves to the current time once that is past the configured start.
        /// The clamp below turns a window that has passed into an empty one. Example: today at
        /// 18:00 with 9:00–17:00 gives (17:00, 17:00), which later yields zero available minutes.
        /// </summary>
        private (DateTime start, DateTime end) GetEffectiveWorkingWindow()
        {
            var hours = ResolveWorkingHours();
            DateTime start = hours.start;
            DateTime end = hours.end;

            if (Date == DateTime.Today)
            {
                DateTime now = DateTime.Now;
                if (now > start)
                {
                    start = now;
                }
            }

            if (start > end)
            {
                start = end;
            }

            return (start, end);
        }

        /// <summary>
        /// An empty or inverted window gives 0, which callers read as no capacity. Otherwise the
        /// length is rounded with a floor of 1. Example: 9:00–17:00 gives 480, and a 20-second
        /// window gives 1.
        /// </summary>
        private int CalculateAvailableMinutes((DateTime start, DateTime end) workingWindow)
        {
            if (workingWindow.end <= workingWindow.start)
            {
                return 0;
            }

            return (int)Math.Max(1, Math.Round((workingWindow.end - workingWindow.start).TotalMinutes));
        }

        /// <summary>
        /// Sums each timed block's overlap with the window. Example with 9:00–17:00: a block from
        /// 8:30 to 9:30 adds 30 minutes.
        /// </summary>
        private int CalculateRemainingScheduledMinutes((DateTime start, DateTime end) workingWindow)
        {
            if (workingWindow.end <= workingWindow.start)
            {
                return 0;
            }

            var blocks = TimelineBlocks?
                .Where(b => b != null && b.End > workingWindow.start && b.Start < workingWindow.end)
                .ToList() ?? new List<AgendaBlockViewModel>();

            double totalMinutes = 0;
            foreach (AgendaBlockViewModel block in blocks)
            {
                DateTime overlapStart = block.Start < workingWindow.start ? workingWindow.start : block.Start;
                DateTime overlapEnd = block.End > workingWindow.end ? workingWindow.end : block.End;
                TimeSpan overlap = overlapEnd - overlapStart;
                if (overlap.TotalMinutes > 0)
                {
                    totalMinutes += overlap.TotalMinutes;
                }
            }

            // A zero total stays 0, so the header shows "0 mins". Any positive total rounds with a
            // floor of 1.
            if (totalMinutes <= 0)
            {
                return 0;
            }

            return (int)Math.Max(1, Math.Round(totalMinutes));
        }

        /// <summary>
        /// Configured hours win; otherwise the day runs 9:00–17:00 on this instance's date.
        /// </summary>
        private (DateTime start, DateTime end) ResolveWorkingHours()
        {
            (DateTime start, DateTime end)? configuredHours = GetConfiguredWorkingHours();
            if (configuredHours != null)
            {
                return configuredHours.Value;
            }

            return (Date.AddHours(9), Date.AddHours(17));
        }

        /// <summary>
        /// Only used when UsePrimaryAccount is true. The row index is DayOfWeek, with Sunday as 0.
        /// Column 0 is the start and column 1 the end, as fractional hours, so 8.5 means 08:30.
        /// Both columns are read without a length check, so each row needs at least two. A missing
        /// row or an end not after the start falls back to the default hours.
        /// </summary>
        private (DateTime start, DateTime end)? GetConfiguredWorkingHours()
        {
            var settings = MyPACore.Properties.Settings.Default;
            if (settings?.UsePrimaryAccount != true)
            {
                return null;
            }

            float[,] hoursArray = settings.PrimaryWorkHoursArray;
            int dayIndex = (int)Date.DayOfWeek;
            if (hoursArray == null || hoursArray.GetLength(0) <= dayIndex)
            {
                return null;
            }

            float startHour = hoursArray[dayIndex, 0];
            float endHour = hoursArray[dayIndex, 1];
            if (endHour <= startHour)
            {
                return null;
            }

            return (Date.AddHours(startHour), Date.AddHours(endHour));
        }

        /// <summary>
        /// A block is after-hours if any part of it falls outside the window, either by starting
        /// early or ending late.
        /// </summary>
        private bool IsAfterHours(AgendaBlockViewModel block, DateTime workingStart, DateTime workingEnd)
        {
            if (block == null)
            {
                return false;
            }

            return block.Start < workingStart || block.End > workingEnd;
        }

        private AgendaBlockViewModel FindNextMeetingAfter(DateTime dateTime)
        {
            return TimelineBlocks?
                .Where(b => b?.IsMeeting == true && b.Start >= dateTime)
                .OrderBy(b => b.Start)
                .FirstOrDefault();
        }

        /// <summary>
        /// Walks the relevant blocks in Start order with a cursor that only moves forward,
        /// collecting gaps of at least 15 minutes. Example for a future day, with hours 9:00–17:00
        /// and blocks 9:00–10:00, 10:10–11:00 and 13:00–14:00: the 10-minute gap is dropped,
        /// 11:00–13:00 and 14:00–17:00 are kept, and the sentence names those two.
        /// </summary>
        private string BuildFreeTimeSummary()
        {
            var workingHours = ResolveWorkingHours();
            DateTime now = DateTime.Now;
            DateTime effectiveStart = (Date == System.DateTime.Today && now > workingHours.start) ? now : workingHours.start;

            if (effectiveStart >= workingHours.end)
            {
                return "No free time";
            }

            List<AgendaBlockViewModel> relevant = (TimelineBlocks ?? new ObservableCollection<AgendaBlockViewModel>())
                .Where(b => b != null && b.End > effectiveStart && b.Start < workingHours.end)
                .OrderBy(b => b.Start)
                .ToList();

            DateTime cursor = effectiveStart;
            var gaps = new List<(DateTime start, DateTime end)>();

            foreach (AgendaBlockViewModel block in relevant)
            {
                // A block starting before working hours is clipped to the start. A block that
                // began before the cursor gives a negative gap and adds nothing. The cursor never
                // moves back, so a block nested inside a longer one does not reopen time.
                DateTime blockStart = block.Start < workingHours.start ? workingHours.start : block.Start;
                if (blockStart - cursor >= TimeSpan.FromMinutes(FreeGapMinutesThreshold))
                {
                    gaps.Add((cursor, blockStart));
                }

                if (block.End > cursor)
                {
                    cursor = block.End;
                }
            }

            // If a block runs past the end of working hours, the cursor ends up beyond it and no
            // trailing gap is added.
            if (workingHours.end - cursor >= TimeSpan.FromMinutes(FreeGapMinutesThreshold))
            {
                gaps.Add((cursor, workingHours.end));
            }

            if (gaps.Count == 0)
            {
                return "No free time";
            }

            var gapStrings = gaps.Select(window => FormatRange(window.start, window.end)).ToList();
            if (gapStrings.Count == 1)
            {
                return $"Free time between {gapStrings[0]}";
            }

            if (gapStrings.Count == 2)
            {
                return $"Free time between {string.Join(" and ", gapStrings)}";
            }

            // Beyond two gaps, only the first two are named and the rest are summarised.
            return $"Free time between {string.Join(" and ", gapStrings.Take(2))} and others later";
        }

        private string FormatRange(DateTime start, DateTime end)
        {
            return $"{FormatCompactTime(start)}–{FormatCompactTime(end)}";
        }

        private string FormatCompactTime(DateTime time)
        {
            // "t" is the short time pattern of the current culture, so the output follows the
            // user's locale.
            return time.ToString("t", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Splits minutes into hour and minute parts and leaves out a zero part. Examples: 135
        /// gives "2 hrs 15 mins", 60 gives "1 hrs", and 0 or less gives "0 mins".
        /// </summary>
        private static string FormatDurationText(int minutes)
        {
            if (minutes <= 0)
            {
                return "0 mins";
            }

            var span = TimeSpan.FromMinutes(minutes);
            var parts = new List<string>();
            if (span.Hours > 0)
            {
                parts.Add($"{span.Hours} hrs");
            }

            if (span.Minutes > 0)
            {
                parts.Add($"{span.Minutes} mins");
            }

            if (parts.Count == 0)
            {
                return "0 mins";
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Maps the fill ratio to one of four fixed colours. A neutral colour is used with no
        /// capacity, and the remaining colours step up at 0.8 and 0.95. The brush is frozen like
        /// the border brush.
        /// </summary>
        private Brush ResolveCapacityBrush(double fillRatio, bool hasCapacity)
        {
            Color color;
            if (!hasCapacity)
            {
                color = Color.FromRgb(0xA0, 0xA0, 0xA0);
            }
            else if (fillRatio >= 0.95)
            {
                color = Color.FromRgb(0xD1, 0x34, 0x38);
            }
            else if (fillRatio >= 0.8)
            {
                color = Color.FromRgb(0xD9, 0x8C, 0x00);
            }
            else
            {
                color = Color.FromRgb(0x10, 0x7C, 0x10);
            }

            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Uses the same 0.8 and 0.95 steps as the brush, plus a 0.45 split between Steady and
        /// Light. Null means no label is appended, which happens when no minutes are available.
        /// </summary>
        private string BuildCapacityLabel(double fillRatio, int availableMinutes)
        {
            if (availableMinutes <= 0)
            {
                return null;
            }

            if (fillRatio >= 0.95)
            {
                return ResolveCapacityLabel("Full");
            }

            if (fillRatio >= 0.8)
            {
                return ResolveCapacityLabel("Busy");
            }

            if (fillRatio >= 0.45)
            {
                return ResolveCapacityLabel("Steady");
            }

            return ResolveCapacityLabel("Light");
        }

        /// <summary>
        /// False for any date other than today. Today counts as free when no foreground block
        /// ending after now is a meeting or holds tasks.
        /// </summary>
        private bool IsRestOfDayFree()
        {
            if (Date != System.DateTime.Today)
            {
                return false;
            }

            DateTime now = System.DateTime.Now;
            bool hasRemainingMeetingOrTask = Blocks?.Any(block => block != null && block.End > now && (block.IsMeeting || block.HasTasks)) == true;
            return !hasRemainingMeetingOrTask;
        }

        /// <summary>
        /// Other days always get "day". For today, the suffix is "day" before 12:00, "afternoon"
        /// from 12:00 up to 14:00, and "rest of day" after that. Example: at 13:00 a busy day reads
        /// "Busy afternoon".
        /// </summary>
        private string ResolveCapacityLabel(string descriptor)
        {
            if (Date != System.DateTime.Today)
            {
                return $"{descriptor} day";
            }

            TimeSpan timeOfDay = System.DateTime.Now.TimeOfDay;
            if (timeOfDay < TimeSpan.FromHours(12))
            {
                return $"{descriptor} day";
            }

            if (timeOfDay < TimeSpan.FromHours(14))
            {
                return $"{descriptor} afternoon";
            }

            return $"{descriptor} rest of day";
        }

        /// <summary>
        /// Runs once, to initialise the shared static marker collection.
        /// </summary>
        private static ObservableCollection<AgendaTimeMarkerViewModel> BuildMarkers()
        {
            var markers = new ObservableCollection<AgendaTimeMarkerViewModel>();
            // 15-minute intervals: 24 hours x 4 intervals/hour = 96 markers.
            for (TimeSpan time = TimeSpan.Zero; time < TimeSpan.FromHours(24); time = time.Add(TimeSpan.FromMinutes(15)))
            {
                markers.Add(new AgendaTimeMarkerViewModel(time, MinuteHeight, BlockSpacing));
            }

            return markers;
        }

        /// <summary>
        /// Fills the default text when no usable location text was found. The location value itself
        /// is left unchanged.
        /// </summary>
        private void EnsureWorkLocationDisplay()
        {
            if (string.IsNullOrWhiteSpace(WorkLocationDisplay))
            {
                WorkLocationDisplay = BuildDefaultWorkLocationDisplay();
            }
        }

        /// <summary>
        /// Builds connectors for the gap above the first timed block, the gaps between consecutive
        /// blocks, and the gap below the last block.
        /// </summary>
        private ObservableCollection<AgendaBlockConnectorViewModel> BuildConnectors(IList<AgendaBlockViewModel> timelineBlocks)
        {
            var connectors = new ObservableCollection<AgendaBlockConnectorViewModel>();
            if (timelineBlocks == null || timelineBlocks.Count == 0)
            {
                return connectors;
            }

            AgendaBlockViewModel first = timelineBlocks.FirstOrDefault(b => b != null);
            if (first != null)
            {
                // A first block sitting at the top of the canvas (0.1 or less) gets no start
                // connector. Otherwise the connector reaches up to 108 units above the block,
                // clamped at 0. Example: a top of 50 gives 0–50, and 1296 gives 1188–1296.
                double firstTop = first.CanvasTop;
                if (firstTop > 0.1)
                {
                    const double leaveTravelDurationMinutes = 108d;
                    double gapBottom = firstTop;
                    double gapTop = Math.Max(0d, gapBottom - leaveTravelDurationMinutes);
                    if (gapBottom - gapTop > 0.1)
                    {
                        connectors.Add(AgendaBlockConnectorViewModel.CreateStartConnector(gapTop, gapBottom));
                    }
                }
            }

            // With zero or one entry, there are no pairs to join, so only an end connector is
            // considered for the single block.
            if (timelineBlocks.Count < 2)
            {
                AgendaBlockViewModel single = timelineBlocks.FirstOrDefault(b => b != null);
                if (single != null)
                {
                    AddEndConnectorIfNeeded(connectors, single);
                }

                return connectors;
            }

            // Pairs are taken in collection order. Overlapping or nearly touching blocks give a
            // gap of 2.1 or less and are skipped. A pair containing a null is skipped, so no
            // connector is drawn next to a null entry.
            for (int i = 0; i < timelineBlocks.Count - 1; i++)
            {
                AgendaBlockViewModel current = timelineBlocks[i];
                AgendaBlockViewModel next = timelineBlocks[i + 1];
                if (current == null || next == null)
                {
                    continue;
                }

                double gapTop = current.CanvasTop + current.CanvasHeight;
                double gapBottom = next.CanvasTop;
                if (gapBottom - gapTop <= BlockSpacing + 0.1)
                {
                    continue;
                }

                connectors.Add(AgendaBlockConnectorViewModel.CreateBetweenConnector(gapTop, gapBottom));
            }

            AgendaBlockViewModel lastBlock = timelineBlocks.LastOrDefault(b => b != null);
            if (lastBlock != null)
            {
                AddEndConnectorIfNeeded(connectors, lastBlock);
            }

            return connectors;
        }

        /// <summary>
        /// The connector extends 108 units below the block, capped at the end-of-day offset.
        /// Example: a block bottom at 3400 gives 3400–3420, and a bottom at or past 3420 gives
        /// nothing.
        /// </summary>
        private void AddEndConnectorIfNeeded(ICollection<AgendaBlockConnectorViewModel> connectors, AgendaBlockViewModel block)
        {
            if (block == null)
            {
                return;
            }

            double gapTop = block.CanvasTop + block.CanvasHeight;
            double endOfDay = Math.Min(EndOfDayConnectorOffset, TimelineHeight);
            const double returnTravelDurationMinutes = 108d;
            double gapBottom = Math.Min(gapTop + returnTravelDurationMinutes, endOfDay);

            if (gapBottom - gapTop > 0.1)
            {
                connectors.Add(AgendaBlockConnectorViewModel.CreateEndConnector(gapTop, gapBottom));
            }
        }

        /// <summary>
        /// Starts from the enum's name and replaces it with the title whenever the title has text.
        /// A leading "Work location:" prefix is removed, ignoring case, and then leading
        /// non-alphanumeric characters are stripped. Example: "Work location: 🏠 Home" becomes "🏠
        /// Home", then "Home".
        /// </summary>
        private static string BuildWorkLocationDisplay(OutlookAppointment appointment)
        {
            if (appointment == null)
            {
                return string.Empty;
            }

            string fallback = null;
            switch (appointment.WorkLocation)
            {
                case WorkLocation.Home:
                    fallback = "Home";
                    break;
                case WorkLocation.Office:
                    fallback = "Office";
                    break;
                case WorkLocation.Travelling:
                    fallback = "Travelling";
                    break;
                case WorkLocation.NotWorking:
                    fallback = "Not working";
                    break;
            }

            if (!string.IsNullOrWhiteSpace(appointment.Title))
            {
                fallback = appointment.Title.Trim();
                if (fallback.StartsWith("Work location:", StringComparison.OrdinalIgnoreCase))
                {
                    fallback = fallback.Substring("Work location:".Length).Trim();
                }
            }

            if (string.IsNullOrEmpty(fallback))
            {
                return string.Empty;
            }

            return StripLeadingSymbols(fallback);
        }

        /// <summary>
        /// Skips characters until the first letter or digit. Text with no letter or digit is only
        /// trimmed, so "--" stays "--".
        /// </summary>
        private static string StripLeadingSymbols(string text)
        {
            int i = 0;
            while (i < text.Length && !char.IsLetterOrDigit(text[i]))
            {
                i++;
            }

            if (i < text.Length)
            {
                return text.Substring(i).Trim();
            }

            return text.Trim();
        }

        private static string BuildDefaultWorkLocationDisplay()
        {
            return "(Work location not set - assuming home)";
        }

        /// <summary>
        /// CallerMemberName fills the name only when none is passed; every call in this class
        /// passes one explicitly.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
