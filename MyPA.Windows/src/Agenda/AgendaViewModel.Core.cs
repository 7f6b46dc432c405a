/*
 * Runs the day-plan screen: it holds Outlook tasks and one day's appointments, and from them
 * builds the board, the inventory list, the day's task panel and the block canvas, along with the
 * tab weighting, the triage chips, the mail view and the contact book. Refresh loads a board
 * snapshot and the target day's appointments off the UI thread, checks with a render gate that no
 * later refresh or navigation has claimed the screen, and then ApplyRefresh lays down tasks,
 * inventory and day in that order. Day navigation takes the shorter path of LoadDay and
 * LoadDayCore into the same ShowDay. All of these share the _shown snapshot, the highlighted task
 * id, the per-day done sets and the suppression flags that stop selection echoes from re-entering
 * SetHighlightedTask. AttachTriage must run before the triage chips can read anything, and
 * CreateMailView and CreateContactBook each build their view only once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using MyPA.Collections;
using MyPA.Contacts;
using MyPA.Mail;
using MyPA.Mail.View;
using MyPA.Planning;
using MyPA.Tasks;
using MyPA.Timesheet;
using OlTaskStatus = Microsoft.Office.Interop.Outlook.OlTaskStatus;

namespace MyPA.Agenda
{
    /// <summary>
    /// Most derived properties here have no backing field of their own, so every setter that
    /// changes an input raises change notices by hand for each property that reads it. Adding a
    /// derived property means adding its name to those setters.
    /// </summary>
    internal sealed class AgendaViewModel : INotifyPropertyChanged
    {
        // What the screen currently holds: the day, its appointments and the
        // tasks they are drawn against.
        private sealed class AgendaSnapshot
        {
            /// <summary>
            /// A null list becomes an empty array, so readers of Tasks and Appointments need no
            /// null checks. Instances are never changed after construction: WithTasks and WithDay
            /// build a new snapshot, and _shown is replaced rather than edited.
            /// </summary>
            public AgendaSnapshot(
                DateTime date,
                IReadOnlyList<OutlookTask> tasks,
                IReadOnlyList<OutlookAppointment> appointments)
            {
                Date = date;
                Tasks = tasks ?? Array.Empty<OutlookTask>();
                Appointments = appointments ?? Array.Empty<OutlookAppointment>();
            }

            /// <summary>
            /// A date of DateTime.MinValue marks the state in which no day has been shown yet.
            /// RefreshTaskCards tests for exactly this value before it rebuilds the day panel.
            /// </summary>
            public static readonly AgendaSnapshot Empty = new AgendaSnapshot(
                DateTime.MinValue, Array.Empty<OutlookTask>(), Array.Empty<OutlookAppointment>());

            public DateTime Date { get; }
            public IReadOnlyList<OutlookTask> Tasks { get; }
            public IReadOnlyList<OutlookAppointment> Appointments { get; }

            public AgendaSnapshot WithTasks(IReadOnlyList<OutlookTask> tasks) =>
                new AgendaSnapshot(Date, tasks, Appointments);

            public AgendaSnapshot WithDay(
                DateTime date, IReadOnlyList<OutlookAppointment> appointments) =>
                new AgendaSnapshot(date, Tasks, appointments);
        }

        private string _highlightedTaskId;
        private string _replanActivityText;
        private bool _isBoardLoaded;
        private AgendaWeighting _weighting;
        private TriageViewModel _triage;
        private bool _suppressHighlightSync;
        private DateTime _selectedDate;
        private bool _suppressDateChange;
        private AgendaDayViewModel _currentDay;
        private AgendaBlockViewModel _selectedBlock;

        // Set when the screen is opened with a time: the block for the task
        // in hand sits next to where you are. Cleared the moment the day has
        // chosen a block, so it never drags the selection back round after
        // the user has found their own.
        private bool _preferCurrentBlock;

        // The next day drawn selects the block nearest this start, when it
        // falls on that day.
        private DateTime? _preferredBlockStart;

        /// <summary>
        /// Asks the next day drawn to select the block nearest the given start.
        /// </summary>
        internal void PreferBlockNear(DateTime? start) => _preferredBlockStart = start;
        /// <summary>
        /// Task ids marked done in this session, grouped by calendar day and compared without
        /// regard to case. IsTaskDone reads these sets for tasks whose Outlook status is not yet
        /// complete. UnmarkHandledToday removes an id from every day at once.
        /// </summary>
        private readonly Dictionary<DateTime, HashSet<string>> _doneByDate = new Dictionary<DateTime, HashSet<string>>();
        /// <summary>
        /// Days that ShowDay has drawn at least once. LoadDayCore shows the loading state only for
        /// a day missing from this set that is also not today. ResetLoadedDays empties it.
        /// </summary>
        private readonly HashSet<DateTime> _loadedDates = new HashSet<DateTime>();
        /// <summary>
        /// Keys built by SittingKey, one per block start and task pair. A task that sits in two
        /// blocks can therefore have one sitting settled while the other stays open.
        /// </summary>
        private readonly HashSet<string> _settledSittings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids of tasks changed from this screen whose effect has not yet come back through a
        /// refresh. ApplyRefresh empties the set once a refresh has been drawn.
        /// </summary>
        private readonly HashSet<string> _pendingTaskIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private double _currentTimeOffset;
        private bool _showCurrentTimeLine;
        private double _currentTimeLabelOffset;
        private string _currentTimeLabel;
        private string _activeTaskId;
        private DateTime? _nextWorkingDay;
        private InventoryLens _selectedLens = InventoryLens.Scheduled;
        private bool _isCategorySummaryExpanded;
        private bool _canExpandCategorySummary;
        private double _categorySummaryMaxHeight = double.PositiveInfinity;
        private bool _isDayLoading;
        /// <summary>
        /// The nesting depth of BusyCursor scopes. BusyChanged fires only when the depth goes from
        /// 0 to 1 and from 1 back to 0, so overlapping loads show one continuous busy state.
        /// </summary>
        private int _busyDepth;
        private DateTime? _lastUpdated;
        private ReplanPause _replanPause;
        private AgendaRangeSelection _selectedRange;
        /// <summary>
        /// Selecting a block that takes at least this many milliseconds, counted from the selection
        /// flags to the completion refresh, gets written to the log.
        /// </summary>
        private const long SlowSelectionMs = 50;
        /// <summary>
        /// The scale of the current-time line: one hour is 60 × 2.4 = 144 pixels from the top of
        /// the day.
        /// </summary>
        private const double PixelsPerMinute = 2.4;
        /// <summary>
        /// The time label is drawn this many pixels above the line, so that its middle sits on it.
        /// </summary>
        private const double CurrentTimeLabelHalfHeight = 14;
        /// <summary>
        /// The height the category summary is cut to while it could expand but has not been.
        /// </summary>
        private const double CollapsedCategorySummaryHeight = 48;
        private bool _showTimeLogStatus;
        private string _timeLogStatusText;
        public TaskBoardViewModel Board { get; } = new TaskBoardViewModel();
        public TimesheetViewModel Timesheet { get; } = new TimesheetViewModel();
        private bool _warmingTabs;
        /// <summary>
        /// _alertsCounted and _plannedThisSession both start false, and AllClearChipVisibility
        /// stays hidden until both have turned true. The all-clear chip therefore never shows
        /// before a replan and an alert count have both come in.
        /// </summary>
        private int _alertCount;
        private bool _alertsCounted;
        private bool _plannedThisSession;
        public ObservableCollection<DayTaskViewModel> DayTasks { get; } = new ObservableCollection<DayTaskViewModel>();
        public ObservableCollection<DayConditionViewModel> DayConditions { get; } = new ObservableCollection<DayConditionViewModel>();

        // Day Plan's freshness guard, like the one the Board has. A new refresh
        // makes an older one stand down before it draws, and a late ruling
        // about a day the screen is no longer on is set aside.
        private readonly RenderGate _renderGate = new RenderGate("Day Plan");

        // Your typed text, applied whenever the inventory is built.
        private string _inventoryFilter = string.Empty;

        // What the screen is showing now.
        private AgendaSnapshot _shown = AgendaSnapshot.Empty;
        /// <summary>
        /// The planner store snapshot last taken into _shown. AdoptStoreTasks compares it by
        /// reference, so a store that hands back the same instance again causes no rebuild.
        /// </summary>
        private MyPA.Planning.PlanningSnapshot _shownStoreSnapshot;

        // Set when an appointment is asked for on another day, so its block is
        // revealed once that day has been drawn.
        private bool _revealPreferredBlock;

        // The last day navigation's own redraw, done but not yet on screen.
        // Counted rather than flagged: a second step before the first redraw
        // lands must not clear the marker the first has put up, and a redraw
        // that does not land at all must not leave it up.
        private int _navigationsShowing;

        /// <summary>
        /// The inventory source builds each card through BuildInventoryCard and keys it by task id.
        /// A null task gives a null key.
        /// </summary>
        public AgendaViewModel()
        {
            _selectedDate = DateTime.Today;
            InventorySource = new VirtualizingItemSource<OutlookTask, InventoryTaskViewModel>(
                BuildInventoryCard, task => task?.Id, 512);
        }

        /// <summary>
        /// A day navigation is under way, or done and only waiting for its
        /// redraw to be taken up and drawn. Nothing on screen has changed until
        /// then — so the screen says as much, rather than sitting still while
        /// the draw has yet to start.
        /// </summary>
        public bool IsNavigatingDay => _navigationsShowing > 0;

        /// <summary>
        /// The post-increment test raises the change only when the count goes from 0 to 1. Nested
        /// navigations then raise nothing more until the last of them ends.
        /// </summary>
        private void BeginNavigationShown()
        {
            if (_navigationsShowing++ == 0)
            {
                OnPropertyChanged(nameof(IsNavigatingDay));
            }
        }

        /// <summary>
        /// Guards against going below zero: an unmatched end is ignored, so the marker can never be
        /// left needing an extra begin before it shows again.
        /// </summary>
        private void EndNavigationShown()
        {
            if (_navigationsShowing == 0)
            {
                return;
            }

            if (--_navigationsShowing == 0)
            {
                OnPropertyChanged(nameof(IsNavigatingDay));
            }
        }

        /// <summary>
        /// Only the date part is kept, so two values on the same day compare equal and do nothing.
        /// Unless _suppressDateChange is set, a new date starts LoadDay in the background through
        /// UiThread.Observe.
        /// </summary>
        public DateTime SelectedDate
        {
            get => _selectedDate;
            set
            {
                var normalized = value.Date;
                if (_selectedDate == normalized)
                {
                    return;
                }

                _selectedDate = normalized;
                OnPropertyChanged(nameof(SelectedDate));
                OnPropertyChanged(nameof(IsShowingToday));

                // Callers that already hold the appointments (ApplyRefresh, ShowAppointment) set
                // this flag around the assignment. It keeps the setter from starting a second load
                // that would compete with theirs.
                if (_suppressDateChange)
                {
                    return;
                }

                UiThread.Observe(LoadDay(_selectedDate, null), "loading the day");
            }
        }

        public bool IsShowingToday => _selectedDate.Date == DateTime.Today;

        /// <summary>
        /// Replacing the day with another object for the same date keeps the range selection. Only
        /// a change of date, or a change to or from null, clears it. Each change also resets the
        /// category summary and moves the time line to the new day.
        /// </summary>
        public AgendaDayViewModel CurrentDay
        {
            get => _currentDay;
            private set
            {
                if (Equals(_currentDay, value))
                {
                    return;
                }

                var previousDate = _currentDay?.Date;
                _currentDay = value;

                if (previousDate != value?.Date)
                {
                    SelectedRange = null;
                }

                OnPropertyChanged(nameof(CurrentDay));
                OnPropertyChanged(nameof(TimesheetSummary));
                ResetCategorySummaryExpansion();
                UpdateCurrentTimeIndicator(DateTime.Now);
                _currentDay?.UpdateActiveTaskState(_activeTaskId);
                OnPropertyChanged(nameof(CanNavigatePrevious));
                OnPropertyChanged(nameof(CanNavigateNext));
            }
        }

        public bool IsDayLoading
        {
            get => _isDayLoading;
            private set
            {
                if (_isDayLoading == value)
                {
                    return;
                }

                _isDayLoading = value;
                OnPropertyChanged(nameof(IsDayLoading));
            }
        }

        /// <summary>
        /// The old block is marked not selected before the new one is marked selected, so no two
        /// blocks are flagged at once. Equals short-circuits a reselect, which is why ShowDay
        /// refreshes completion states by hand when the block stays the same.
        /// </summary>
        public AgendaBlockViewModel SelectedBlock
        {
            get => _selectedBlock;
            private set
            {
                if (Equals(_selectedBlock, value))
                {
                    return;
                }

                if (_selectedBlock != null)
                {
                    _selectedBlock.IsSelected = false;
                }

                _selectedBlock = value;

                // The timer covers only the flag changes and RefreshCompletionStates, so the
                // logged cost leaves out the change notices that follow.
                var stopwatch = Stopwatch.StartNew();
                if (_selectedBlock != null)
                {
                    _selectedBlock.IsSelected = true;
                    _selectedBlock.RefreshCompletionStates();
                }
                stopwatch.Stop();

                if (stopwatch.ElapsedMilliseconds >= SlowSelectionMs)
                {
                    Logger.LogInfo($"Day Plan: marking '{_selectedBlock?.Title}' selected took " +
                                   $"{stopwatch.ElapsedMilliseconds}ms before the cards were asked for.");
                }

                OnPropertyChanged(nameof(SelectedBlock));
                OnPropertyChanged(nameof(HasSelectedBlock));
                OnPropertyChanged(nameof(CanNavigatePrevious));
                OnPropertyChanged(nameof(CanNavigateNext));
            }
        }

        public bool HasSelectedBlock => SelectedBlock != null;

        /// <summary>
        /// Two ranges count as equal by their Start and End alone, and null against null is equal
        /// too. Setting an identical range again raises nothing.
        /// </summary>
        public AgendaRangeSelection SelectedRange
        {
            get => _selectedRange;
            private set
            {
                if (Equals(_selectedRange?.Start, value?.Start) && Equals(_selectedRange?.End, value?.End))
                {
                    return;
                }

                _selectedRange = value;
                OnPropertyChanged(nameof(SelectedRange));
                OnPropertyChanged(nameof(HasSelectedRange));
                OnPropertyChanged(nameof(SelectedRangeText));
            }
        }

        public bool HasSelectedRange => _selectedRange != null;

        public string SelectedRangeText => _selectedRange?.Describe() ?? string.Empty;

        public void SetSelectedRange(AgendaRangeSelection range)
        {
            SelectedRange = range;
        }

        public void ClearSelectedRange()
        {
            SelectedRange = null;
        }

        /// <summary>
        /// Both properties are worked out by CanNavigate on each read. The SelectedBlock and
        /// CurrentDay setters raise their change notices.
        /// </summary>
        public bool CanNavigatePrevious => CanNavigate(-1);

        public bool CanNavigateNext => CanNavigate(1);

        /// <summary>
        /// A change of 0.1 pixel or less is dropped. This keeps periodic clock ticks from raising a
        /// notice for an offset that has barely moved.
        /// </summary>
        public double CurrentTimeOffset
        {
            get => _currentTimeOffset;
            private set
            {
                if (Math.Abs(_currentTimeOffset - value) <= 0.1)
                {
                    return;
                }

                _currentTimeOffset = value;
                OnPropertyChanged(nameof(CurrentTimeOffset));
            }
        }

        public double CurrentTimeLabelOffset
        {
            get => _currentTimeLabelOffset;
            private set
            {
                if (Math.Abs(_currentTimeLabelOffset - value) <= 0.1)
                {
                    return;
                }

                _currentTimeLabelOffset = value;
                OnPropertyChanged(nameof(CurrentTimeLabelOffset));
            }
        }

        public string CurrentTimeLabel
        {
            get => _currentTimeLabel;
            private set
            {
                if (string.Equals(_currentTimeLabel, value, StringComparison.Ordinal))
                {
                    return;
                }

                _currentTimeLabel = value;
                OnPropertyChanged(nameof(CurrentTimeLabel));
            }
        }

        public bool ShowCurrentTimeLine
        {
            get => _showCurrentTimeLine;
            private set
            {
                if (_showCurrentTimeLine == value)
                {
                    return;
                }

                _showCurrentTimeLine = value;
                OnPropertyChanged(nameof(ShowCurrentTimeLine));
            }
        }

        public DayTimesheetSummaryViewModel TimesheetSummary => CurrentDay?.TimesheetSummary;

        public string LastUpdatedLabel
        {
            get
            {
                if (!_lastUpdated.HasValue)
                {
                    return string.Empty;
                }

                return MyPA.Tasks.LastUpdatedLabel.For(_lastUpdated.Value, DateTime.Now);
            }
        }

        public string ReplanPauseReason => MyPA.Tasks.LastUpdatedLabel.PauseReason(_replanPause);

        /// <summary>
        /// The getter also needs a non-empty status text, so turning the flag on while the text is
        /// empty still reads false. The text setter raises this property's dependents for the same
        /// reason.
        /// </summary>
        public bool ShowTimeLogStatus
        {
            get => _showTimeLogStatus && !string.IsNullOrEmpty(_timeLogStatusText);
            set
            {
                if (_showTimeLogStatus == value)
                {
                    return;
                }

                _showTimeLogStatus = value;
                OnPropertyChanged(nameof(ShowTimeLogStatus));
                OnPropertyChanged(nameof(LastUpdatedVisibility));
                OnPropertyChanged(nameof(TimeLogStatusVisibility));
            }
        }

        public string TimeLogStatusText
        {
            get => _timeLogStatusText;
            set
            {
                if (_timeLogStatusText == value)
                {
                    return;
                }

                _timeLogStatusText = value;
                OnPropertyChanged(nameof(TimeLogStatusText));
                OnPropertyChanged(nameof(LastUpdatedVisibility));
                OnPropertyChanged(nameof(TimeLogStatusVisibility));
            }
        }

        /// <summary>
        /// The last-updated label gives way to the time-log status and to any replan activity text.
        /// It shows only when neither has anything to say.
        /// </summary>
        public Visibility LastUpdatedVisibility =>
            ShowTimeLogStatus || !string.IsNullOrEmpty(_replanActivityText)
                ? Visibility.Collapsed
                : Visibility.Visible;
        public Visibility TimeLogStatusVisibility => ShowTimeLogStatus ? Visibility.Visible : Visibility.Collapsed;

        public Visibility ReplanPauseVisibility => ReplanPauseReason != null
            ? Visibility.Visible
            : Visibility.Collapsed;

        public Brush LastUpdatedBrush => IsLastUpdatedStale()
            ? StaleLastUpdatedBrush
            : DefaultLastUpdatedBrush;


        /// <summary>
        /// Asking to expand when the summary cannot expand stores false.
        /// UpdateCategorySummaryExpansionAvailability collapses it again if expansion stops being
        /// possible later.
        /// </summary>
        public bool IsCategorySummaryExpanded
        {
            get => _isCategorySummaryExpanded;
            set
            {
                var desired = _canExpandCategorySummary && value;
                if (_isCategorySummaryExpanded == desired)
                {
                    return;
                }

                _isCategorySummaryExpanded = desired;
                OnPropertyChanged(nameof(IsCategorySummaryExpanded));
                OnPropertyChanged(nameof(CategorySummaryExpansionIcon));
                UpdateCategorySummaryMaxHeight();
            }
        }

        public bool CanExpandCategorySummary => _canExpandCategorySummary;

        public double CategorySummaryMaxHeight => _categorySummaryMaxHeight;

        public string CategorySummaryExpansionIcon => IsCategorySummaryExpanded
            ? "\uE70E" // ChevronUp
            : "\uE70D"; // ChevronDown

        public Visibility CategorySummaryToggleVisibility => _canExpandCategorySummary
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The standing plan-reading of what is in the list. Built by Planner;
        // its raising and clearing are never guessed at here.
        public TriageViewModel Triage
        {
            get => _triage;
            private set
            {
                if (!ReferenceEquals(_triage, value))
                {
                    _triage = value;
                    OnPropertyChanged(nameof(Triage));
                }
            }
        }

        /// <summary>
        /// Puts the triage reading into the screen and keeps its chip and its
        /// alert from drifting apart. Called once Planner has the screen and
        /// has built the read the screen must carry.
        /// </summary>
        internal void AttachTriage(TriageViewModel triage)
        {
            // The handler is moved from the old triage to the new one, so a replaced triage no
            // longer drives this screen's chips. Passing null detaches without attaching anything.
            if (Triage != null)
            {
                Triage.PropertyChanged -= Triage_PropertyChanged;
            }

            Triage = triage;

            if (Triage != null)
            {
                Triage.PropertyChanged += Triage_PropertyChanged;
            }
        }

        /// <summary>
        /// An empty property name is the INotifyPropertyChanged signal that every property changed,
        /// so it refreshes the apply text. It then leaves at the second test, because only an
        /// explicit DisruptionCount or HasDisruption change updates the meeting chip.
        /// </summary>
        private void Triage_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TriageViewModel.SweepButtonText) ||
                e.PropertyName == nameof(TriageViewModel.CanApply) ||
                string.IsNullOrEmpty(e.PropertyName))
            {
                OnPropertyChanged(nameof(SweepApplyText));
            }

            // Every other property name returns here, before the chip and flash logic below.
            if (e.PropertyName != nameof(TriageViewModel.DisruptionCount) &&
                e.PropertyName != nameof(TriageViewModel.HasDisruption))
            {
                return;
            }

            // The chip, nothing else. It used to set AlertCount, which flashed
            // the alerts button and counted a conflict as an alert again.
            OnPropertyChanged(nameof(MeetingAlertChipText));
            OnPropertyChanged(nameof(MeetingAlertChipVisibility));
            OnPropertyChanged(nameof(AllClearChipVisibility));

            // A flash must not outlive what it announced: once there is
            // nothing left to announce it is switched off.
            if (Triage?.HasDisruption != true)
            {
                SetTriageBadgeFlashing(false);
            }
        }

        public string TriageBadgeText { get; private set; }

        public Visibility TriageBadgeVisibility =>
            string.IsNullOrEmpty(TriageBadgeText) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// A count of exactly one reads "Meeting today". Any other count, including 0 when Triage
        /// is null, reads like "3 meetings today".
        /// </summary>
        public string MeetingAlertChipText => ((Triage?.DisruptionCount ?? 0) != 1)
            ? $"{Triage?.DisruptionCount ?? 0} meetings today"
            : "Meeting today";
        public Visibility MeetingAlertChipVisibility =>
            Triage?.HasDisruption == true ? Visibility.Visible : Visibility.Collapsed;

        public bool IsTriageBadgeFlashing { get; private set; }

        internal void SetTriageBadgeFlashing(bool flashing)
        {
            if (IsTriageBadgeFlashing == flashing)
            {
                return;
            }

            IsTriageBadgeFlashing = flashing;
            OnPropertyChanged(nameof(IsTriageBadgeFlashing));
        }

        /// <summary>
        /// Zero or a negative count clears the badge to null, which hides it. A count above 999
        /// shows "999+", and anything else is formatted with N0, so 42 reads "42".
        /// </summary>
        internal void UpdateTriageBadge(int waiting)
        {
            // The count of mail awaiting a reply, learned in passing.
            TriageBadgeText = waiting <= 0 ? null : waiting > 999 ? "999+" : waiting.ToString("N0");
            OnPropertyChanged(nameof(TriageBadgeText));
            OnPropertyChanged(nameof(TriageBadgeVisibility));
        }

        public bool IsBoardLoaded => _isBoardLoaded;

        /// <summary>
        /// Every tab flag and tab visibility depends on this one value, so all of them are raised
        /// together on any change.
        /// </summary>
        public AgendaWeighting Weighting
        {
            get => _weighting;
            set
            {
                if (_weighting == value)
                {
                    return;
                }

                _weighting = value;
                OnPropertyChanged(nameof(Weighting));
                OnPropertyChanged(nameof(IsDayHeavy));
                OnPropertyChanged(nameof(IsBoardHeavy));
                OnPropertyChanged(nameof(IsTriageHeavy));
                OnPropertyChanged(nameof(IsTimesheetHeavy));
                OnPropertyChanged(nameof(IsContactsHeavy));
                OnPropertyChanged(nameof(IsMailHeavy));
                OnPropertyChanged(nameof(IsMailTabSelected));
                OnPropertyChanged(nameof(MailVisibility));
                OnPropertyChanged(nameof(DayViewVisibility));
                OnPropertyChanged(nameof(BoardVisibility));
                OnPropertyChanged(nameof(TriageVisibility));
                OnPropertyChanged(nameof(TimesheetVisibility));
                OnPropertyChanged(nameof(ContactsVisibility));
            }
        }

        /// <summary>
        /// The same pattern is used for each tab flag: setting true switches the weighting, and
        /// setting false is ignored. Bound as radio options, unchecking one tab leaves the
        /// weighting to whichever tab is checked next.
        /// </summary>
        public bool IsBoardHeavy
        {
            get => _weighting == AgendaWeighting.Board;
            set
            {
                if (value)
                {
                    Weighting = AgendaWeighting.Board;
                }
            }
        }

        public bool IsDayHeavy
        {
            get => _weighting == AgendaWeighting.Day;
            set
            {
                if (value)
                {
                    Weighting = AgendaWeighting.Day;
                }
            }
        }

        public bool IsTriageHeavy
        {
            get => _weighting == AgendaWeighting.Triage;
            set
            {
                if (value)
                {
                    Weighting = AgendaWeighting.Triage;
                }
            }
        }

        public bool IsTimesheetHeavy
        {
            get => _weighting == AgendaWeighting.Timesheet;
            set
            {
                if (value)
                {
                    Weighting = AgendaWeighting.Timesheet;
                }
            }
        }

        // Warm the Day, Board and Contacts tabs on first show, so whichever
        // one is not on top is already sitting in its visual tree. Without
        // this, the first click on a hidden tab pays for building that tab.
        //
        // Triage and Timesheet are never warmed: they are empty standing by.
        public void SetWarmingTabs(bool warming)
        {
            if (_warmingTabs == warming)
            {
                return;
            }

            _warmingTabs = warming;
            OnPropertyChanged(nameof(DayViewVisibility));
            OnPropertyChanged(nameof(BoardVisibility));
            OnPropertyChanged(nameof(ContactsVisibility));
        }

        public Visibility DayViewVisibility => (_weighting == AgendaWeighting.Day || _warmingTabs)
            ? Visibility.Visible
            : Visibility.Collapsed;

        public Visibility BoardVisibility => (_weighting == AgendaWeighting.Board || _warmingTabs)
            ? Visibility.Visible
            : Visibility.Collapsed;

        public Visibility TriageVisibility => _weighting == AgendaWeighting.Triage
            ? Visibility.Visible
            : Visibility.Collapsed;

        public Visibility TimesheetVisibility => _weighting == AgendaWeighting.Timesheet
            ? Visibility.Visible
            : Visibility.Collapsed;

        public bool IsContactsHeavy
        {
            get => _weighting == AgendaWeighting.Contacts;
            set
            {
                if (value)
                {
                    Weighting = AgendaWeighting.Contacts;
                }
            }
        }

        public Visibility ContactsVisibility => (_weighting == AgendaWeighting.Contacts || _warmingTabs)
            ? Visibility.Visible
            : Visibility.Collapsed;

        public bool IsMailHeavy
        {
            get => _weighting == AgendaWeighting.Mail;
            set
            {
                if (value)
                {
                    Weighting = AgendaWeighting.Mail;
                }
            }
        }

        public Visibility MailVisibility => IsMailTabSelected ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Reads true for both Mail and Triage, so the mail tab stays selected while triage is on
        /// top. Setting true while Triage is already active leaves Triage in place instead of
        /// switching to Mail.
        /// </summary>
        public bool IsMailTabSelected
        {
            get => _weighting == AgendaWeighting.Mail || _weighting == AgendaWeighting.Triage;
            set
            {
                if (value && !IsMailTabSelected)
                    Weighting = AgendaWeighting.Mail;
            }
        }

        /// <summary>
        /// With Triage null the lifted comparison is false, so the text falls back to "Apply". With
        /// 4 pending it reads "Apply 4".
        /// </summary>
        public string SweepApplyText => Triage?.PendingCount > 0
            ? "Apply " + Triage.PendingCount
            : "Apply";

        // The second read of the mail in place: your folders, searched and
        // stepped through a few at a time. Built once, and never rebuilt
        // while it is there.
        public MailViewViewModel MailView { get; private set; }

        /// <summary>
        /// Every source delegate goes through Planner.Singleton when it is called, and each returns
        /// an empty result when there is no planner. A planner that comes up after the view is
        /// built is used without rebuilding the view.
        /// </summary>
        internal void CreateMailView(Dispatcher dispatcher)
        {
            if (MailView != null)
            {
                return;
            }

            // The first page, asked for with no before marker, reads 50 rows and passes true as
            // the final argument. Each later page reads 500 and passes false.
            var sources = new MailViewSources
            {
                Accounts = () => Planner.Singleton?.GetConfiguredAccounts()
                    ?? Array.Empty<PlannerAccountInfo>(),

                Folders = (store, cancel) => Planner.Singleton?.GetMailFolders(store, cancel)
                    ?? Array.Empty<MailFolderInfo>(),

                Recount = (folders, cancel) => Planner.Singleton?.RecountMailFolders(folders, cancel),

                Page = (folder, before, shown, cancel) => Planner.Singleton?.ReadMailPage(
                    folder, before, before == null ? 50 : 500, shown, cancel,
                    before == null) ?? MailPage.Empty,

                Previews = (folder, windows, cancel) => Planner.Singleton?.ReadMailPreviews(folder, windows, cancel)
                    ?? new Dictionary<string, string>(),

                Book = () => Planner.Singleton?.Contacts?.Snapshot() ?? ContactBookSnapshot.Empty,

                Categories = store => Planner.Singleton?.GetOutlookCategories(store)
                    ?? Array.Empty<OutlookCategoryInfo>(),

                Search = (store, folders, query, cancel) => Planner.Singleton?.SearchMail(
                    store, folders, query, cancel) ?? Array.Empty<MailRow>(),

                Conversation = (message, cancel) => Planner.Singleton?.ReadMailConversation(message, cancel)
                    ?? Array.Empty<MailRow>(),

                RecentAttachments = (store, folders, messages, cancel) => Planner.Singleton?.ReadRecentAttachments(
                    store, folders, messages, cancel) ?? Array.Empty<MailAttachmentItem>(),
            };

            MailView = new MailViewViewModel(sources, dispatcher);
            OnPropertyChanged(nameof(MailView));
        }

        // The contact book: everyone you actually correspond with, with where
        // you are with them and a way to send something now or remind
        // yourself to later. Like the mail view it is built once.
        public ContactBookViewModel ContactBook { get; private set; }

        /// <summary>
        /// Only the first call builds the book. Later calls return at once whatever dispatcher they
        /// pass, so the dispatcher given first is the one captured by Waiting.
        /// </summary>
        internal void CreateContactBook(Dispatcher dispatcher)
        {
            if (ContactBook != null)
            {
                return;
            }

            var sources = new ContactBookSources
            {
                // The whole history of who writes to you.
                Book = () => Planner.Singleton?.Contacts?.Snapshot() ?? ContactBookSnapshot.Empty,

                // The day's plan, to read where you are with each of them.
                Plan = () => Planner.Singleton?.Store?.Snapshot(),

                Accounts = () => Planner.Singleton?.GetConfiguredAccounts()
                    ?? Array.Empty<PlannerAccountInfo>(),

                // Your tags, whichever mailbox they are defined on, with blank
                // names left out.
                Categories = () => Planner.Singleton is Planner p
                    ? p.GetConfiguredAccounts()
                        .SelectMany(a => p.GetOutlookCategories(a.EntryId) ?? Array.Empty<OutlookCategoryInfo>())
                        .Select(c => c?.Name)
                        .Where(n => !string.IsNullOrWhiteSpace(n))
                        .ToList()
                    : Enumerable.Empty<string>(),

                // The ball that is in your court, read from the triage
                // suggestions. Taken on the screen's thread, where that list
                // is built.
                Waiting = () => dispatcher.Invoke(() =>
                        (Triage?.Suggestions ?? new ObservableCollection<SweepSuggestionViewModel>())
                        .Where(s => s?.Suggestion != null)
                        .Select(s => new WaitingMessage(s.Suggestion.People, s.Suggestion.ReceivedTime))
                        .ToList()),

                // One of your mailboxes, searched on the Outlook worker; the
                // caller waits for the result.
                SearchMail = (request, cancel) =>
                {
                    // The contact book calls this and waits synchronously: the search is queued on
                    // the Outlook worker with a 60-second limit, and GetResult blocks until it
                    // ends. A missing planner, or a cancellation already requested, returns the
                    // empty result at once.
                    var planner = Planner.Singleton;
                    if (planner == null || cancel.IsCancellationRequested)
                    {
                        return MailSearchResult.Empty;
                    }

                    MailSearchResult result = null;
                    OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.Watchdog, TimeSpan.FromSeconds(60),
                        () => result = planner.SearchMailFor(request.AccountEntryId, request.Addresses,
                        request.DisplayName, request.Max, cancel, request.Options), "Searching mail for a contact", null, true)
                        .GetAwaiter().GetResult();

                    return result ?? MailSearchResult.Empty;
                },

                // The listed mailbox is handed to Outlook itself, so the hit is
                // one opened rather than one reported.
                SearchInOutlook = (account, query) =>
                {
                    // The task is started with a 30-second limit and not awaited, so this returns
                    // before Outlook has opened its search.
                    var planner = Planner.Singleton;
                    if (planner == null)
                    {
                        return;
                    }

                    // Fire and forget.
                    OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.Watchdog, TimeSpan.FromSeconds(30),
                        () => planner.SearchMailInOutlook(account, query), "Opening Outlook's search for a contact", null, true);
                },
            };

            ContactBook = new ContactBookViewModel(sources, dispatcher);
            OnPropertyChanged(nameof(ContactBook));
        }

        public bool HasDayTasks => DayTasks.Count > 0;

        public VirtualizingItemSource<OutlookTask, InventoryTaskViewModel> InventorySource { get; }
        public bool HasInventoryTasks => InventorySource.Count > 0;

        /// <summary>
        /// Changing the lens rebuilds the inventory right away, and the empty-state text follows
        /// the new lens label.
        /// </summary>
        public InventoryLens SelectedLens
        {
            get => _selectedLens;
            set
            {
                if (_selectedLens == value)
                {
                    return;
                }

                _selectedLens = value;
                OnPropertyChanged(nameof(SelectedLens));
                OnPropertyChanged(nameof(SelectedLensLabel));
                OnPropertyChanged(nameof(InventoryEmptyText));
                RebuildInventory();
            }
        }

        public string SelectedLensLabel => InventoryTaskViewModel.LensLabel(_selectedLens);

        public string InventoryEmptyText => $"Nothing in {SelectedLensLabel}.";

        /// <summary>
        /// Only the Everything scope loads a fresh board snapshot here. Other scopes keep the tasks
        /// already in the store. PlanOnly also skips the busy cursor. The render-gate token is
        /// claimed before any await, so a refresh that starts later always holds the newer claim.
        /// </summary>
        public async Task Refresh(DateTime? preferredDate, string preferredAppointmentId, bool preferCurrentTime,
            AgendaRefreshScope scope = AgendaRefreshScope.Everything)
        {
            var what = scope == AgendaRefreshScope.PlanOnly ? "plan" : "refresh";
            var token = _renderGate.Claim(what);
            var planner = Planner.Singleton;
            var totalWatch = Stopwatch.StartNew();

            // With its data handed over already the screen has only to be
            // reasoned about and drawn; the busy cursor is for the load it is
            // doing on its own.
            var snapshot = scope == AgendaRefreshScope.Everything ? await LoadAllTasksSnapshotAsync(planner) : null;
            // The task-load time is read now, before the working-day lookup, so the logged "day"
            // figure includes that lookup as well as the appointment gather.
            var tasksMs = totalWatch.ElapsedMilliseconds;
            var resolvedNextWorkingDay = await ResolveNextWorkingDay(planner);
            var today = DateTime.Today;
            var targetDate = DetermineTargetDate(preferredDate, resolvedNextWorkingDay);

            IReadOnlyList<OutlookAppointment> appointments = null;
            // A using statement accepts a null resource and disposes nothing, so the PlanOnly path
            // runs the same body without a busy scope.
            using (scope == AgendaRefreshScope.PlanOnly ? null : BusyCursor())
            {
                // The appointment read runs on the thread pool. A missing planner gives an empty
                // list, so the day is still drawn, with no blocks.
                await Task.Run(() =>
                {
                    appointments = planner?.GetAgendaAppointments(targetDate) ?? new List<OutlookAppointment>();
                });
                var gatherMs = totalWatch.ElapsedMilliseconds;

                // Its own freshness guard. Two refreshes settling together
                // would redraw the day a second time, and a drag or expand in
                // between would not survive it. Nothing is applied until this
                // is sure it owns the screen.
                if (!_renderGate.IsCurrent(token, what, DescribeGather(targetDate, appointments)))
                {
                    return;
                }

                // ApplyRefresh hands back three cumulative cost splits. They travel on with the
                // phase times taken here, so the log can give each step its own figure.
                var (tasksApply, inventoryBuild, workingDayCanvas) = ApplyRefresh(
                    snapshot, resolvedNextWorkingDay, targetDate, today, preferredAppointmentId, preferCurrentTime, appointments);
                var builtMs = totalWatch.ElapsedMilliseconds;

                ReportRefreshCost(what, token, totalWatch, tasksMs, gatherMs, builtMs,
                    (tasksApply, inventoryBuild, workingDayCanvas));
            }
        }

        // Logs what a refresh cost, once the screen has had the chance to
        // draw it.
        private void ReportRefreshCost(string what, long token, Stopwatch totalWatch,
            long tasksMs, long gatherMs, long builtMs,
            (long tasksApplyMs, long inventoryBuildMs, long workingDayCanvasMs) built)
        {
            // ContextIdle priority runs after render and layout work already queued, so the final
            // "draw" figure covers the time to paint what ApplyRefresh built.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                totalWatch.Stop();
                Logger.LogInfo($"Day Plan {what} #{token}: {totalWatch.ElapsedMilliseconds}ms - " +
                               $"{tasksMs}ms tasks, {gatherMs - tasksMs}ms day, " +
                               $"{built.tasksApplyMs}ms board, {built.inventoryBuildMs}ms inventory, " +
                               $"{built.workingDayCanvasMs}ms canvas, {totalWatch.ElapsedMilliseconds - builtMs}ms draw.");
            }), DispatcherPriority.ContextIdle);
        }

        // What the gather brought back, for the log line that follows it.
        private static string DescribeGather(DateTime target, IReadOnlyList<OutlookAppointment> appointments)
        {
            // Only appointments flagged Generated count as blocks, and a null entry counts as
            // neither. A null list reports 0 appointments and 0 blocks.
            var blocks = appointments == null ? 0 : appointments.Count(a => a != null && a.Generated);
            return $"for {target:d}: {appointments?.Count ?? 0} appointment(s), {blocks} block(s)";
        }

        // Applying the refresh: the board, the inventory and the day itself.
        // It returns the cost of each, for the log.
        private (long, long, long) ApplyRefresh(BoardSnapshot snapshot, DateTime? resolvedNextWorkingDay,
            DateTime target, DateTime today, string preferredAppointmentId, bool preferCurrentTime,
            IReadOnlyList<OutlookAppointment> appointments)
        {
            // One stopwatch runs through all three steps. Each cost is the difference between
            // readings: with readings of 12, 30 and 75 ms the result is (12, 18, 45).
            var applyWatch = Stopwatch.StartNew();

            // What was loaded, where anything was; otherwise what planner's
            // store already holds.
            if (snapshot != null)
            {
                ApplyLoadedTasks(snapshot);
                _shownStoreSnapshot = Planner.Singleton?.Store?.Snapshot();
            }
            else
            {
                AdoptStoreTasks();
            }
            var tasksApplyMs = applyWatch.ElapsedMilliseconds;

            RebuildInventory();
            var inventoryBuildMs = applyWatch.ElapsedMilliseconds;

            _nextWorkingDay = resolvedNextWorkingDay;

            // The flag keeps the SelectedDate setter from starting its own LoadDay. ShowDay below
            // draws the appointments this refresh has already fetched.
            _suppressDateChange = true;
            SelectedDate = target;
            _suppressDateChange = false;

            // This request is one-shot, and only for today: ShowDay reads it when choosing a block
            // and then clears it.
            _preferCurrentBlock = preferCurrentTime && target == today;

            ShowDay(target, preferredAppointmentId, appointments);
            // A refresh that has just been applied carries the changes that were pending, so every
            // pending marker is dropped and the day's blocks are redrawn.
            ClearPendingTasks();
            applyWatch.Stop();

            return (tasksApplyMs, inventoryBuildMs - tasksApplyMs, applyWatch.ElapsedMilliseconds - inventoryBuildMs);
        }

        private async Task<BoardSnapshot> LoadAllTasksSnapshotAsync(Planner planner)
        {
            if (planner == null)
            {
                return null;
            }

            BoardSnapshot snapshot = null;
            try
            {
                var today = DateTime.Today;
                // The board is loaded for fourteen days either side of today, across every
                // configured account. With no accounts an empty sequence is passed.
                snapshot = await BoardLoader.LoadAsync(
                    planner,
                    today.AddDays(-14),
                    today.AddDays(14),
                    planner.GetConfiguredAccounts()?.Select(account => account.EntryId) ?? Enumerable.Empty<string>());
            }
            catch (Exception ex)
            {
                // A failed load yields null, and ApplyRefresh then falls back to the tasks the
                // planner store already holds.
                Logger.LogError("Day Plan: failed to load tasks.", ex);
                snapshot = null;
            }

            return snapshot;
        }

        private void ApplyLoadedTasks(BoardSnapshot snapshot)
        {
            // A snapshot that arrives without data empties the task list but leaves the board as
            // it was.
            if (snapshot?.Data == null)
            {
                _shown = _shown.WithTasks(Array.Empty<OutlookTask>());
                return;
            }

            var combined = new List<OutlookTask>(snapshot.Data.ActiveTasks);
            combined.AddRange(snapshot.Data.CompletedTasks);
            _shown = _shown.WithTasks(combined);

            PopulateBoard(snapshot);
        }

        /// <summary>
        /// Tasks that are not complete always pass. A completed task passes only when its
        /// completion time falls in the half-open window, from Start inclusive to End exclusive. A
        /// completed task with no completion date is left out.
        /// </summary>
        private static bool IsWithinDoneWindow(OutlookTask task, (DateTime Start, DateTime End) window)
        {
            if (task.Status != (int)OlTaskStatus.olTaskComplete)
            {
                return true;
            }

            var completed = task.DateCompleted;
            if (completed == null)
            {
                return false;
            }

            return completed.Value >= window.Start && completed.Value < window.End;
        }

        private void PopulateBoard(BoardSnapshot snapshot)
        {
            try
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // With no timeframe selected the window is null and no task is filtered out by
                // completion date.
                var doneWindow = Board.SelectedTimeframe?.GetRange();

                using (Board.BeginBulkUpdate())
                {
                    Board.SetCategoryBrushes(snapshot.CategoryBrushes);
                    Board.SetAccountCategories(snapshot.AccountCategories);
                    Board.UpdateAlertStates(snapshot.OutOfTimeIds, snapshot.ReviewIds, snapshot.FullyScheduledIds);
                    // The board gets the full task list here. The loop below decides which tasks
                    // get cards.
                    Board.SetTasks(snapshot.Data.ActiveTasks.Concat(snapshot.Data.CompletedTasks).ToList());

                    foreach (var task in snapshot.Data.ActiveTasks.Concat(snapshot.Data.CompletedTasks))
                    {
                        if (task == null || string.IsNullOrEmpty(task.Id))
                        {
                            continue;
                        }

                        if (doneWindow != null && !IsWithinDoneWindow(task, doneWindow.Value)) continue;

                        // An id is added to seen before the backlog and completed skip. Those
                        // tasks get no new card, but their existing cards are also not removed by
                        // the sweep below.
                        seen.Add(task.Id);

                        if (TaskBoardViewModel.IsBacklogTask(task) ||
                            task.Status == (int)OlTaskStatus.olTaskComplete)
                        {
                            continue;
                        }

                        Board.UpsertCard(
                            task,
                            snapshot.OutOfTimeIds.Contains(task.Id),
                            snapshot.ReviewIds.Contains(task.Id),
                            snapshot.FullyScheduledIds.Contains(task.Id),
                            snapshot.CategoryBrushes);
                    }

                    // Every card whose id was not seen this pass is removed: missing tasks, and
                    // completed tasks outside the done window. The list is materialised first so
                    // the board is not changed while it is being read.
                    var removals = Board.GetKnownTaskIds()
                        .Where(id => !seen.Contains(id))
                        .ToList();

                    foreach (var id in removals)
                    {
                        Board.RemoveCardById(id);
                    }
                }

                Board.RefreshCategories();
                // Set only after a populate that has got past every step. A populate that throws
                // is logged and leaves the flag as it was.
                _isBoardLoaded = true;
                OnPropertyChanged(nameof(IsBoardLoaded));
            }
            catch (Exception ex)
            {
                Logger.LogError("Day Plan: failed to populate the board columns.", ex);
            }
        }

        public string ReplanActivityText => _replanActivityText;

        public Visibility ReplanActivityVisibility => string.IsNullOrEmpty(_replanActivityText)
            ? Visibility.Collapsed
            : Visibility.Visible;

        public int AlertCount
        {
            get => _alertCount;
            private set
            {
                if (_alertCount == value)
                {
                    return;
                }

                _alertCount = value;
                OnPropertyChanged(nameof(AlertCount));
                OnPropertyChanged(nameof(AlertChipText));
                OnPropertyChanged(nameof(AlertChipVisibility));
                OnPropertyChanged(nameof(AllClearChipVisibility));
            }
        }

        /// <summary>
        /// A single alert reads "1 alert". Zero and any other count use the plural, for example "0
        /// alerts".
        /// </summary>
        public string AlertChipText => AlertCount == 1 ? "1 alert" : $"{AlertCount} alerts";

        public Visibility AlertChipVisibility => AlertCount > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

        /// <summary>
        /// Shown only once a replan has been marked this session and an alert count has arrived,
        /// and only while there are no alerts and triage reports no disruption.
        /// </summary>
        public Visibility AllClearChipVisibility =>
            _plannedThisSession && _alertsCounted && AlertCount == 0 && Triage?.HasDisruption != true
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>
        /// A negative count is stored as 0. The first call ever also raises the all-clear chip,
        /// even when the count itself has not changed.
        /// </summary>
        public void SetAlertCount(int count)
        {
            AlertCount = Math.Max(0, count);
            if (!_alertsCounted)
            {
                _alertsCounted = true;
                OnPropertyChanged(nameof(AllClearChipVisibility));
            }
        }

        /// <summary>
        /// An empty string is stored as null, so "" and null count as the same and changing between
        /// them raises nothing.
        /// </summary>
        public void SetReplanActivity(string text)
        {
            var normalized = string.IsNullOrEmpty(text) ? null : text;
            if (string.Equals(_replanActivityText, normalized, StringComparison.Ordinal))
            {
                return;
            }

            _replanActivityText = normalized;
            OnPropertyChanged(nameof(ReplanActivityText));
            OnPropertyChanged(nameof(ReplanActivityVisibility));
            OnPropertyChanged(nameof(LastUpdatedVisibility));
        }

        public string HighlightedTaskId => _highlightedTaskId;

        public event EventHandler BlockRevealRequested;

        private void RequestBlockReveal() => BlockRevealRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// This returns at once while a rebuild holds _suppressHighlightSync, so selection echoes
        /// from cards being built or reconciled cannot move the highlight. Ids are compared without
        /// regard to case, and an empty id clears the highlight.
        /// </summary>
        public void SetHighlightedTask(string taskId, bool revealBlock = true)
        {
            if (_suppressHighlightSync)
            {
                return;
            }

            var normalized = string.IsNullOrEmpty(taskId) ? null : taskId;
            if (string.Equals(_highlightedTaskId, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _highlightedTaskId = normalized;
            OnPropertyChanged(nameof(HighlightedTaskId));

            var watch = Stopwatch.StartNew();

            // Before anything that goes and finds the task's block among all
            // the blocks: a card that is on screen should report to its screen
            // and be framed, even when there is no block left to scroll to.
            SyncPanelSelection(normalized);
            var syncedMs = watch.ElapsedMilliseconds;

            // The exact card to true, everything else to false.
            _currentDay?.UpdateHighlightedTaskState(normalized);
            var markedMs = watch.ElapsedMilliseconds;

            if (!revealBlock)
            {
                ReportHighlight(normalized, watch, syncedMs, markedMs, "block left alone");
                return;
            }

            // Only with revealBlock does the highlight move the block selection and ask the view
            // to scroll. When the task has no block on this day, the selected block stays where it
            // was.
            var block = _currentDay?.FindBlockForTask(normalized);
            if (block != null)
            {
                SelectedBlock = block;
                RequestBlockReveal();
                ReportHighlight(normalized, watch, syncedMs, markedMs,
                    $"block at {block.Start:HH:mm} selected");
            }
            else
            {
                ReportHighlight(normalized, watch, syncedMs, markedMs,
                    "no block on this day");
            }
        }

        // Logs what a highlight cost, once it has been drawn. Every click is
        // logged, not only the slow ones.
        private static void ReportHighlight(string taskId, Stopwatch watch,
            long syncedMs, long markedMs, string outcome)
        {
            // Clearing the highlight is not logged. The timer for a cleared highlight is left
            // running and simply dropped.
            if (string.IsNullOrEmpty(taskId))
            {
                return;
            }

            var selectedMs = watch.ElapsedMilliseconds;
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                watch.Stop();
                Logger.LogInfo($"Day Plan: highlight - {outcome}; {syncedMs}ms syncing the panels, " +
                               $"{markedMs - syncedMs}ms marking the canvas, {selectedMs - markedMs}ms selecting, " +
                               $"{watch.ElapsedMilliseconds - selectedMs}ms drawing.");
            }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Clears only when the given id is the one highlighted. A card releasing a task that
        /// another card has since taken leaves the newer highlight in place.
        /// </summary>
        public void ClearHighlightedTask(string taskId)
        {
            if (_suppressHighlightSync || string.IsNullOrEmpty(taskId))
            {
                return;
            }

            if (string.Equals(_highlightedTaskId, taskId, StringComparison.OrdinalIgnoreCase))
            {
                SetHighlightedTask(null);
            }
        }

        /// <summary>
        /// Only inventory cards already built are told. Cards built later read the highlight for
        /// themselves through MatchesHighlight in BuildInventoryCard.
        /// </summary>
        private void SyncPanelSelection(string taskId)
        {
            foreach (var dayTask in DayTasks)
            {
                dayTask.ReflectSelection(MatchesId(dayTask.Task, taskId));
            }

            foreach (var cardVm in InventorySource.BuiltItems)
            {
                cardVm.ReflectSelection(MatchesId(cardVm.Task, taskId));
            }
        }

        /// <summary>
        /// An empty id matches no task, so clearing the highlight sets every row to not selected.
        /// </summary>
        private static bool MatchesId(OutlookTask task, string taskId) =>
            !string.IsNullOrEmpty(taskId) &&
            string.Equals(task?.Id, taskId, StringComparison.OrdinalIgnoreCase);

        // Builds the inventory from the tasks held, narrowed by the lens and
        // the filter.
        private void RebuildInventory()
        {
            // The lens picks the tasks first and the filter narrows them after, so the filter can
            // only hide tasks the lens has already produced.
            var source = new List<OutlookTask>();
            foreach (var task in InventoryTaskViewModel.Select(_shown.Tasks, _selectedLens))
            {
                if (MatchesInventoryFilter(task))
                    source.Add(task);
            }

            // Cards already built are refreshed in place from the task they
            // show.
            if (InventorySource.BuiltCount > 0)
            {
                // When two tasks share an id, the later one in the list wins, and cards are
                // refreshed from that one.
                var tasks = new Dictionary<string, OutlookTask>(StringComparer.OrdinalIgnoreCase);
                foreach (var task in source)
                    if (!string.IsNullOrEmpty(task.Id)) tasks[task.Id] = task;

                foreach (var card in InventorySource.BuiltItems)
                {
                    var id = card?.Task?.Id;
                    if (!string.IsNullOrEmpty(id) && tasks.TryGetValue(id, out var task))
                        card.RefreshFrom(task, InventoryTaskViewModel.ComputeOverdue(task, _selectedLens));
                }
            }

            // Applying the new list can build, reuse or drop cards. While it runs, any call to
            // SetHighlightedTask or ClearHighlightedTask returns at once. The finally clause lifts
            // the flag even if Apply throws.
            _suppressHighlightSync = true;
            try
            {
                InventorySource.Apply(source);
            }
            finally
            {
                _suppressHighlightSync = false;
            }
            OnPropertyChanged(nameof(HasInventoryTasks));
        }

        /// <summary>
        /// The earlier flag value is restored rather than set to false, because this builder can
        /// run inside RebuildInventory's suppressed window, and clearing the flag there would
        /// reopen it too early.
        /// </summary>
        private InventoryTaskViewModel BuildInventoryCard(OutlookTask task)
        {
            var wasSuppression = _suppressHighlightSync;
            _suppressHighlightSync = true;
            try
            {
                var card = InventoryTaskViewModel.Create(this, task, _selectedLens);
                card.ReflectSelection(MatchesHighlight(task));
                return card;
            }
            finally
            {
                _suppressHighlightSync = wasSuppression;
            }
        }

        // Applied by rebuilding the inventory from the data already held.
        // Nothing is fetched and nothing is asked of Outlook: a filter can
        // only ever hide what the current lens already produced.
        public void SetInventoryFilter(string text)
        {
            // Filters that differ only in case or surrounding spaces count as unchanged, so "
            // Report " after "report" causes no rebuild.
            var normalized = (text ?? string.Empty).Trim();
            if (string.Equals(_inventoryFilter, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _inventoryFilter = normalized;
            RebuildInventory();
        }

        private bool MatchesInventoryFilter(OutlookTask task)
        {
            // An empty filter lets everything through. Otherwise the title is searched for the
            // text without regard to case: "rep" matches "Weekly Report", and a task with no title
            // matches only the empty filter.
            if (_inventoryFilter.Length == 0)
            {
                return true;
            }
            var title = task?.Title ?? string.Empty;
            return title.IndexOf(_inventoryFilter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool MatchesHighlight(OutlookTask task)
        {
            return !string.IsNullOrEmpty(_highlightedTaskId) &&
                   string.Equals(task?.Id, _highlightedTaskId, StringComparison.OrdinalIgnoreCase);
        }

        // Rebuild both the inventory and the day task panel from the already-
        // fetched data, without re-querying Outlook. Used when something
        // external has changed the task set in place between refreshes.
        public void RefreshTaskCards()
        {
            AdoptStoreTasks();
            RebuildInventory();

            // With no day shown yet there are no appointments to total against, so only the
            // inventory is rebuilt.
            if (_shown.Date == DateTime.MinValue)
            {
                return;
            }

            RebuildDayTasks(_shown);
        }

        // The controller keeps its snapshot current. Asking it here keeps the
        // screen level with it; a snapshot already adopted is left alone.
        private void AdoptStoreTasks()
        {
            // With no planner or store, or with the same snapshot object as last time, _shown
            // keeps its tasks and nothing is rebuilt from them.
            var snapshot = Planner.Singleton?.Store?.Snapshot();
            if (snapshot == null || ReferenceEquals(snapshot, _shownStoreSnapshot))
            {
                return;
            }

            _shownStoreSnapshot = snapshot;
            _shown = _shown.WithTasks(snapshot.Tasks);
        }

        /// <summary>
        /// Each task's minutes are summed over every appointment of the day, and its earliest chunk
        /// start is kept. A task given 30 minutes in the 09:00 block and 45 in the 14:00 block
        /// totals 75 minutes, with 09:00 as its first chunk.
        /// </summary>
        private void RebuildDayTasks(AgendaSnapshot shown)
        {
            _shown = shown;
            var date = shown.Date;
            var appointments = shown.Appointments;
            var taskMinutes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var firstChunkByTask = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

            // The same read as everywhere else: each appointment through
            // AppointmentTaskMinutes, once per appointment.
            if (appointments != null)
            {
                foreach (var appointment in appointments)
                {
                    if (appointment == null)
                    {
                        continue;
                    }

                    var chunkStart = appointment.AgendaStart;
                    foreach (var share in AppointmentTaskMinutes.For(appointment))
                    {
                        var taskId = share.Key?.Id;
                        if (string.IsNullOrEmpty(taskId))
                        {
                            continue;
                        }

                        // TryGetValue leaves existing at 0 for a task not seen before, so the
                        // first share is stored as it stands.
                        taskMinutes.TryGetValue(taskId, out var existing);
                        taskMinutes[taskId] = existing + share.Value;

                        if (!firstChunkByTask.TryGetValue(taskId, out var earliest) ||
                            chunkStart < earliest)
                        {
                            firstChunkByTask[taskId] = chunkStart;
                        }
                    }
                }
            }

            _suppressHighlightSync = true;
            try
            {
                // One call each for the two sets the marks are drawn from,
                // rather than asking per row.
                var plannedIds = Planner.Singleton?.GetPlannedTaskIds();
                var outOfTimeIds = Planner.Singleton?.GetOutOfTimeTaskIds();

                // With no planner both id sets are null and are passed on as null. The row builder
                // receives the day's tasks together with the minute and first-chunk maps built
                // above.
                var built = DayTaskViewModel.Build(
                    this, shown.Tasks, taskMinutes, firstChunkByTask, date, plannedIds, outOfTimeIds);

                // Reconciled in rather than replaced, so the rows that survive
                // a refresh keep their place and their state.
                ObservableCollectionReconciler.Reconcile(
                    DayTasks, built,
                    t => t.Task?.Id,
                    (held, fresh) => held.SameAs(fresh));
                // Rows that survive the reconcile keep their state, so each one is matched against
                // the current highlight again here, still under suppression.
                foreach (var dayTask in DayTasks)
                {
                    dayTask.ReflectSelection(MatchesHighlight(dayTask.Task));
                }
            }
            finally
            {
                _suppressHighlightSync = false;
            }

            // Conditions are rebuilt in full from the reconciled rows. Unlike DayTasks, they are
            // not reconciled, so their items are new objects on every rebuild.
            DayConditions.Clear();
            foreach (var condition in DayConditionViewModel.Build(DayTasks))
            {
                DayConditions.Add(condition);
            }
            OnPropertyChanged(nameof(HasDayTasks));
        }

        // Forget what has been shown, so the next day shown is read and drawn
        // afresh.
        public void ResetLoadedDays()
        {
            // The selection is cleared before the day, and setting the day to null hides the
            // current-time line, so nothing from the old day stays on screen.
            _loadedDates.Clear();

            IsDayLoading = false;
            SelectedBlock = null;
            CurrentDay = null;
        }

        /// <summary>
        /// The line shows only when the current day is the calendar day of now. For any other day,
        /// or no day, every line value goes back to zero and empty.
        /// </summary>
        public void UpdateCurrentTimeIndicator(DateTime now)
        {
            CurrentDay?.UpdateTimeFadeState(now);

            if (CurrentDay == null)
            {
                ShowCurrentTimeLine = false;
                CurrentTimeOffset = 0;
                CurrentTimeLabelOffset = 0;
                CurrentTimeLabel = string.Empty;
                return;
            }

            if (CurrentDay.Date != now.Date)
            {
                ShowCurrentTimeLine = false;
                CurrentTimeOffset = 0;
                CurrentTimeLabelOffset = 0;
                CurrentTimeLabel = string.Empty;
                return;
            }

            // Minutes are counted from the day's StartOfDay and clamped to between 0 and 1440.
            // With the day starting 08:00 and now 09:30 this gives 90 minutes, a line offset of 90
            // × 2.4 = 216 pixels and a label offset of 202.
            var minutesSinceStart = (now - CurrentDay.StartOfDay).TotalMinutes;
            minutesSinceStart = Math.Max(0, Math.Min(1440, minutesSinceStart));

            var offset = minutesSinceStart * PixelsPerMinute;
            CurrentTimeOffset = offset;
            CurrentTimeLabelOffset = Math.Max(0, offset - CurrentTimeLabelHalfHeight);
            CurrentTimeLabel = FormatCompactTime(now);
            ShowCurrentTimeLine = true;
        }

        private DateTime DetermineTargetDate(DateTime? preferredDate, DateTime? resolvedNextWorkingDay)
        {
            // Prefer the explicitly resolved next working day rather than the
            // currently-selected date: when the task being rolled over has a
            // constraint, the caller passes a preferredDate that can differ
            // from what's still sitting in SelectedDate. Otherwise the screen
            // could jump back to the previously-selected day instead of
            // landing on the next working day that actually satisfies the
            // constraint.
            var today = DateTime.Today;
            var target = preferredDate?.Date ?? SelectedDate.Date;

            // Only without a preferred date does the target move. If the selected day is neither
            // today nor the resolved next working day, it goes to that working day, or to today
            // when there is none. Selected Thursday with today Monday and next working day Tuesday
            // gives Tuesday.
            if (preferredDate == null && target != today)
            {
                if (!resolvedNextWorkingDay.HasValue || target != resolvedNextWorkingDay.Value)
                {
                    target = resolvedNextWorkingDay ?? today;
                }
            }

            return target;
        }

        /// <summary>
        /// The planner lookup runs on the thread pool, and its result is cut to the date part. A
        /// missing planner, or a null answer, gives null.
        /// </summary>
        private static async Task<DateTime?> ResolveNextWorkingDay(Planner planner)
        {
            if (planner == null)
            {
                return null;
            }

            DateTime? nextWorkingDay = null;
            await Task.Run(() => nextWorkingDay = planner.GetNextWorkingDayAcrossAccounts());
            return nextWorkingDay?.Date;
        }

        /// <summary>
        /// Null is ignored, so a click outside any block leaves the current selection alone.
        /// </summary>
        public void SelectBlock(AgendaBlockViewModel block)
        {
            if (block == null)
            {
                return;
            }

            if (!Equals(block, SelectedBlock))
            {
                SelectedBlock = block;
            }
        }

        /// <summary>
        /// With nothing selected this picks the last block. At the first block, or when the
        /// selected block is no longer among the day's blocks, nothing changes.
        /// </summary>
        public void SelectPreviousBlock()
        {
            var blocks = GetOrderedBlocks();
            if (blocks.Count == 0)
            {
                return;
            }

            if (SelectedBlock == null)
            {
                SelectedBlock = blocks[blocks.Count - 1];
                return;
            }

            var index = blocks.IndexOf(SelectedBlock);
            if (index > 0)
            {
                SelectedBlock = blocks[index - 1];
            }
        }

        /// <summary>
        /// With nothing selected this picks the first block. At the last block, or when the
        /// selection has gone, the selection stays as it is.
        /// </summary>
        public void SelectNextBlock()
        {
            var blocks = GetOrderedBlocks();
            if (blocks.Count == 0)
            {
                return;
            }

            if (SelectedBlock == null)
            {
                SelectedBlock = blocks[0];
                return;
            }

            var index = blocks.IndexOf(SelectedBlock);
            if (index >= 0 && index < blocks.Count - 1)
            {
                SelectedBlock = blocks[index + 1];
            }
        }

        /// <summary>
        /// When no block carries the id, the current selection is kept.
        /// </summary>
        public void SelectBlockByAppointment(string appointmentId)
        {
            if (CurrentDay == null)
            {
                return;
            }

            var block = CurrentDay.FindBlockByAppointmentId(appointmentId);
            if (block != null)
            {
                SelectedBlock = block;
            }
        }

        // Marks a task done from its block. With adjustDuration the sitting's
        // minutes come off the estimate: only when nothing is left is the
        // task complete, otherwise just this sitting is settled.
        public void MarkTaskDone(AgendaBlockItemViewModel item, bool adjustDuration = true)
        {
            // With adjustDuration and a scheduled share, the share comes off the estimate.
            // Estimate 90 with 30 scheduled leaves 60, so only this sitting is settled and the
            // task is marked pending. Estimate 30 with 45 scheduled leaves 0, so the task is
            // completed. If the duration write returns false, completesTask stays true and the
            // item is registered as done.
            if (item?.Task == null)
            {
                return;
            }

            // The work timer for the task is closed first, whichever path follows.
            WorkTimerController.CloseTimerForCompletedTask(item.Task.Id);

            var completesTask = true;
            if (adjustDuration && Planner.Singleton != null)
            {
                // A negative scheduled share counts as 0, so it skips the adjustment altogether
                // and leaves completesTask true.
                var scheduledMinutes = Math.Max(0, item.ScheduledMinutes);
                if (scheduledMinutes > 0)
                {
                    var remaining = Math.Max(0, item.Task.EstimatedMinutes - scheduledMinutes);
                    var durationSet = TaskCommands.SetDuration(item.Task, remaining);
                    if (durationSet && remaining == 0)
                    {
                        TaskCommands.SetStatus(item.Task, OlTaskStatus.olTaskComplete);
                    }
                    else if (durationSet)
                    {
                        completesTask = false;
                    }
                }
            }

            if (completesTask)
            {
                RegisterTaskDone(item);
                return;
            }

            MarkSittingSettled(item);
            MarkTaskPending(item.Task.Id);
        }

        /// <summary>
        /// A Complete status goes through MarkTaskDone with its duration adjustment. Any other
        /// status is written, removes the task from every day's done set, settles this sitting and
        /// marks the task pending. Without a planner, a non-complete status changes nothing.
        /// </summary>
        public void SetTaskStatus(AgendaBlockItemViewModel item, OlTaskStatus status)
        {
            if (item?.Task == null)
            {
                return;
            }

            if (status == OlTaskStatus.olTaskComplete)
            {
                MarkTaskDone(item);
                return;
            }

            if (Planner.Singleton == null)
            {
                return;
            }

            TaskCommands.SetStatus(item.Task, status);
            UnmarkHandledToday(item.Task.Id);
            MarkSittingSettled(item);
            MarkTaskPending(item.Task.Id);
        }

        /// <summary>
        /// The id is removed from every day's set, not only today's, so a task set back to in
        /// progress is no longer reported done on any day.
        /// </summary>
        private void UnmarkHandledToday(string taskId)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                return;
            }

            foreach (var done in _doneByDate.Values)
            {
                done.Remove(taskId);
            }
        }

        /// <summary>
        /// The board window is told only when the task has an id. The item's state is refreshed in
        /// every case, so its done look follows IsTaskDone.
        /// </summary>
        private void RegisterTaskDone(AgendaBlockItemViewModel item)
        {
            if (item?.Task == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(item.Task.Id))
            {
                MarkHandledToday(item.Task.Id);
                TaskBoardWindowController.NotifyTaskCompleted(item.Task.Id, item.Task.DateCompleted);
            }

            item.RefreshState();
        }

        /// <summary>
        /// The done mark goes under SelectedDate, while HandleTaskCompletion files under
        /// CurrentDay's date. The set for a day is created on first use.
        /// </summary>
        private void MarkHandledToday(string taskId)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                return;
            }

            var date = SelectedDate.Date;
            if (!_doneByDate.TryGetValue(date, out var done))
            {
                done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _doneByDate[date] = done;
            }

            done.Add(taskId);
        }

        /// <summary>
        /// The key is the block start in round-trip format, a bar, then the task id. The task in
        /// two different blocks gives two keys, and the set compares them without regard to case.
        /// </summary>
        private static string SittingKey(DateTime blockStart, string taskId) =>
            blockStart.ToString("O", CultureInfo.InvariantCulture) + "|" + taskId;

        public void MarkSittingSettled(AgendaBlockItemViewModel item)
        {
            if (item?.Task == null || item.Block == null || string.IsNullOrEmpty(item.Task.Id))
            {
                return;
            }

            _settledSittings.Add(SittingKey(item.Block.Start, item.Task.Id));
            item.RefreshState();
        }

        /// <summary>
        /// A sitting counts as settled only once its block has started. A settled mark on a block
        /// still in the future reads false until the clock reaches it.
        /// </summary>
        public bool IsSittingSettled(DateTime blockStart, string taskId) =>
            !string.IsNullOrEmpty(taskId) &&
            blockStart <= DateTime.Now &&
            _settledSittings.Contains(SittingKey(blockStart, taskId));

        public bool IsTaskPending(string taskId) =>
            !string.IsNullOrEmpty(taskId) && _pendingTaskIds.Contains(taskId);

        /// <summary>
        /// Add returns false for an id already pending, so a repeat call does not redraw the day's
        /// blocks again.
        /// </summary>
        public void MarkTaskPending(string taskId)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                return;
            }

            if (!_pendingTaskIds.Add(taskId))
            {
                return;
            }

            _currentDay?.RefreshPendingStates(taskId);
        }

        /// <summary>
        /// Passing null to RefreshPendingStates asks the day to refresh for every task, not for one
        /// id.
        /// </summary>
        private void ClearPendingTasks()
        {
            if (_pendingTaskIds.Count == 0)
            {
                return;
            }

            _pendingTaskIds.Clear();
            _currentDay?.RefreshPendingStates(null);
        }

        /// <summary>
        /// An Outlook status of complete counts as done on any date. Otherwise the task needs an id
        /// and an entry in that day's done set. A null task or an empty id is not done.
        /// </summary>
        public bool IsTaskDone(DateTime date, OutlookTask task)
        {
            if (task == null)
            {
                return false;
            }

            if (task.Status == (int)OlTaskStatus.olTaskComplete)
            {
                return true;
            }

            if (string.IsNullOrEmpty(task.Id))
            {
                return false;
            }

            return _doneByDate.TryGetValue(date.Date, out var done) && done.Contains(task.Id);
        }

        /// <summary>
        /// An empty id is stored as null, which leaves no task active on the day.
        /// </summary>
        public void SetActiveTask(string taskId)
        {
            _activeTaskId = string.IsNullOrEmpty(taskId) ? null : taskId;
            _currentDay?.UpdateActiveTaskState(_activeTaskId);
        }

        /// <summary>
        /// The active marker is dropped when it points at this task. The done mark is kept only
        /// when a day is shown, but the board window is told in every case, with now as the
        /// completion time.
        /// </summary>
        public void HandleTaskCompletion(string taskId)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                return;
            }

            if (!string.IsNullOrEmpty(_activeTaskId) &&
                string.Equals(_activeTaskId, taskId, StringComparison.OrdinalIgnoreCase))
            {
                _activeTaskId = null;
            }

            if (CurrentDay != null)
            {
                var date = CurrentDay.Date;
                if (!_doneByDate.TryGetValue(date, out var done))
                {
                    done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _doneByDate[date] = done;
                }

                done.Add(taskId);
                CurrentDay.MarkTaskCompleted(taskId);
            }

            _currentDay?.UpdateActiveTaskState(_activeTaskId);
            TaskBoardWindowController.NotifyTaskCompleted(taskId, DateTime.Now);
        }

        // Shows a day's already-fetched appointments against the already-built
        // task list — the one step both a refresh and a day change end with —
        // and chooses the block to select on it.
        private void ShowDay(DateTime date, string preferredAppointmentId, IReadOnlyList<OutlookAppointment> appointments)
        {
            // The finally clause turns the loading state off even when drawing throws, so the
            // spinner cannot stay up after a failure.
            var normalized = date.Date;
            try
            {
                appointments = appointments ?? new List<OutlookAppointment>();
                // A day object already showing the same date is updated in place rather than
                // replaced. Its drag, expansion and range state therefore survive a refresh.
                var sameDay = CurrentDay != null && CurrentDay.Date == normalized;

                AgendaDayViewModel day;
                if (sameDay)
                {
                    day = CurrentDay;
                    day.Update(appointments);
                }
                else
                {
                    day = new AgendaDayViewModel(this, date, appointments);
                    CurrentDay = day;
                }

                // The task panel is rebuilt against the new appointments before a block is chosen,
                // because the block search and the highlight read the rebuilt day.
                RebuildDayTasks(_shown.WithDay(normalized, appointments));
                day.UpdateHighlightedTaskState(_highlightedTaskId);

                AgendaBlockViewModel block = null;
                if (!string.IsNullOrEmpty(preferredAppointmentId))
                {
                    block = day.FindBlockByAppointmentId(preferredAppointmentId);
                }

                // The reveal flag is one-shot and is consumed on every call. It only takes effect
                // when the preferred appointment was actually found.
                var revealPreferred = _revealPreferredBlock && block != null;
                _revealPreferredBlock = false;

                // The preferred start is consumed whether or not it is used. It counts only when
                // no appointment matched and it falls on the day being drawn.
                var preferredStart = _preferredBlockStart;
                _preferredBlockStart = null;
                if (block == null && preferredStart.HasValue && preferredStart.Value.Date == normalized)
                {
                    block = day.FindBlockNearest(preferredStart.Value);
                }

                var revealHighlighted = false;
                if (block == null)
                {
                    block = day.FindBlockForTask(_highlightedTaskId);
                    revealHighlighted = block != null;
                }

                // Choice order: preferred appointment, nearest to the preferred start, the
                // highlighted task's block, the block at or next after now (today only, when
                // asked), then the first timeline block, then the first all-day block. A day with
                // no blocks ends with none selected.
                if (block == null && _preferCurrentBlock && normalized == DateTime.Today)
                {
                    var now = DateTime.Now;
                    block = day.FindBlockAt(now) ?? day.FindNextBlock(now);
                }
                _preferCurrentBlock = false;

                if (block == null)
                {
                    block = day.TimelineBlocks.FirstOrDefault() ?? day.AllDayBlocks.FirstOrDefault();
                }

                // Reselecting the same block is a no-op in the SelectedBlock setter, so after an
                // in-place update its completion states are refreshed here instead.
                if (sameDay && ReferenceEquals(block, SelectedBlock))
                {
                    block?.RefreshCompletionStates();
                }

                SelectedBlock = block;
                if (revealHighlighted || revealPreferred)
                {
                    RequestBlockReveal();
                }

                // The day is recorded as drawn and the last-updated time set only after the block
                // choice has completed without an exception.
                _loadedDates.Add(normalized);
                SetLastUpdated(DateTime.Now);
            }
            finally
            {
                IsDayLoading = false;
            }
        }

        /// <summary>
        /// For another day the date is set with the setter's own load suppressed, so that LoadDay
        /// can pass on the appointment and the reveal flag. On the current day the block is
        /// selected and revealed at once, and an unknown id changes nothing.
        /// </summary>
        public Task ShowAppointment(DateTime date, string appointmentId)
        {
            var normalized = date.Date;

            if (normalized != _selectedDate)
            {
                _revealPreferredBlock = !string.IsNullOrEmpty(appointmentId);
                _suppressDateChange = true;
                SelectedDate = normalized;
                _suppressDateChange = false;

                return LoadDay(normalized, appointmentId);
            }

            var block = CurrentDay?.FindBlockByAppointmentId(appointmentId);
            if (block != null)
            {
                SelectedBlock = block;
                RequestBlockReveal();
            }

            return Task.CompletedTask;
        }

        // Reads a day's appointments and shows them, keeping the navigation
        // marker up until that day's redraw has been done.
        private async Task LoadDay(DateTime date, string preferredAppointmentId)
        {
            // The marker goes up before any await. It comes down in the finally clause only when
            // no draw was scheduled: when LoadDayCore threw, or when its render-gate check came
            // back false. Otherwise the scheduled draw callback takes it down.
            BeginNavigationShown();
            var drawScheduled = false;
            try
            {
                drawScheduled = await LoadDayCore(date, preferredAppointmentId);
            }
            finally
            {
                if (!drawScheduled)
                {
                    EndNavigationShown();
                }
            }
        }

        private async Task<bool> LoadDayCore(DateTime date, string preferredAppointmentId)
        {
            var normalizedDate = date.Date;
            // Its own claim: a navigation while another day is still being
            // read makes that earlier answer stand down rather than put its
            // own picture on top.
            var token = _renderGate.Claim("navigation");
            // Today and days already drawn show no loading state, so going back to them keeps the
            // old picture until the new one lands.
            if (!_loadedDates.Contains(normalizedDate) && normalizedDate != DateTime.Today)
            {
                IsDayLoading = true;
            }

            var planner = Planner.Singleton;
            IReadOnlyList<OutlookAppointment> appointments = null;
            var watch = Stopwatch.StartNew();

            using (BusyCursor())
            {
                await Task.Run(() => appointments = planner?.GetAgendaAppointments(date)
                                                    ?? new List<OutlookAppointment>());
                var gatherMs = watch.ElapsedMilliseconds;

                // A navigation that has been overtaken stands down without
                // drawing.
                if (!_renderGate.IsCurrent(token, "navigation", DescribeGather(normalizedDate, appointments)))
                {
                    // A load that has been overtaken stands down without drawing, and clears the
                    // loading state it may have raised.
                    IsDayLoading = false;
                    return false;
                }

                // The original date is passed in, and ShowDay trims it to its date part itself.
                ShowDay(date, preferredAppointmentId, appointments);
                var builtMs = watch.ElapsedMilliseconds;

                // Logs the cost once the draw is done, and only then takes the
                // navigation marker down.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                {
                    watch.Stop();
                    Logger.LogInfo($"Day Plan navigation #{token} to {normalizedDate:d}: " +
                                   $"{watch.ElapsedMilliseconds}ms - " +
                                   $"{gatherMs}ms gather, {builtMs - gatherMs}ms build, " +
                                   $"{watch.ElapsedMilliseconds - builtMs}ms draw.");

                    EndNavigationShown();
                }), DispatcherPriority.ContextIdle);

                return true;
            }
        }

        public event EventHandler<bool> BusyChanged;

        /// <summary>
        /// Each call must be matched by one Dispose of the returned scope. Only the outermost scope
        /// raises the busy and not-busy events.
        /// </summary>
        private IDisposable BusyCursor()
        {
            _busyDepth++;
            if (_busyDepth == 1)
            {
                BusyChanged?.Invoke(this, true);
            }

            return new BusyScope(this);
        }

        /// <summary>
        /// Dispose clears the owner before releasing it, so disposing the same scope twice releases
        /// the cursor only once.
        /// </summary>
        private sealed class BusyScope : IDisposable
        {
            private AgendaViewModel _owner;

            public BusyScope(AgendaViewModel owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                var owner = _owner;
                _owner = null;
                owner?.ReleaseBusyCursor();
            }
        }

        /// <summary>
        /// The zero check keeps an extra release from driving the depth negative, which would leave
        /// the next busy scope without an event.
        /// </summary>
        private void ReleaseBusyCursor()
        {
            if (_busyDepth == 0)
            {
                return;
            }

            _busyDepth--;
            if (_busyDepth == 0)
            {
                BusyChanged?.Invoke(this, false);
            }
        }

        /// <summary>
        /// Fewer than two blocks allows no navigation. With nothing selected, or with a selection
        /// no longer on the day, either direction is allowed, since there are at least two blocks
        /// to land on.
        /// </summary>
        private bool CanNavigate(int direction)
        {
            var blocks = GetOrderedBlocks();
            if (blocks.Count <= 1)
            {
                return false;
            }

            if (SelectedBlock == null)
            {
                return true;
            }

            var index = blocks.IndexOf(SelectedBlock);
            if (index < 0)
            {
                return blocks.Count > 0;
            }

            if (direction < 0)
            {
                return index > 0;
            }

            return index < blocks.Count - 1;
        }

        /// <summary>
        /// Blocks are put in start order and nulls are dropped. OrderBy is stable, so blocks with
        /// the same start keep the order the day gives them.
        /// </summary>
        private List<AgendaBlockViewModel> GetOrderedBlocks()
        {
            if (CurrentDay?.Blocks == null)
            {
                return new List<AgendaBlockViewModel>();
            }

            return CurrentDay.Blocks
                .Where(block => block != null)
                .OrderBy(block => block.Start)
                .ToList();
        }

        /// <summary>
        /// Losing the ability to expand also collapses the summary, and the height cap is worked
        /// out again in every case.
        /// </summary>
        internal void UpdateCategorySummaryExpansionAvailability(bool requiresExpansion)
        {
            if (_canExpandCategorySummary != requiresExpansion)
            {
                _canExpandCategorySummary = requiresExpansion;
                OnPropertyChanged(nameof(CanExpandCategorySummary));
                OnPropertyChanged(nameof(CategorySummaryToggleVisibility));
            }

            if (!_canExpandCategorySummary && _isCategorySummaryExpanded)
            {
                _isCategorySummaryExpanded = false;
                OnPropertyChanged(nameof(IsCategorySummaryExpanded));
                OnPropertyChanged(nameof(CategorySummaryExpansionIcon));
            }

            UpdateCategorySummaryMaxHeight();
        }

        /// <summary>
        /// The pause reason, its visibility and the brush are raised as well, because the stale
        /// check reads this time.
        /// </summary>
        private void SetLastUpdated(DateTime timestamp)
        {
            _lastUpdated = timestamp;
            OnPropertyChanged(nameof(LastUpdatedLabel));
            OnPropertyChanged(nameof(ReplanPauseReason));
            OnPropertyChanged(nameof(ReplanPauseVisibility));
            OnPropertyChanged(nameof(LastUpdatedBrush));
        }

        // Hours passing are not a replan. Shift the last one by the same
        // amount so the label keeps reading correctly (still ~X minutes ago) –
        // otherwise the stale check re-paints a pause that nobody chose and
        // nothing in the day has actually changed to cause.
        internal void FollowClockShift(TimeSpan shift)
        {
            // Nothing happens before the first update, since there is no time to move.
            if (_lastUpdated != null) SetLastUpdated(_lastUpdated.Value + shift);
        }

        /// <summary>
        /// DateTime.MinValue is ignored completely, so it does not even count as a replan for the
        /// all-clear chip.
        /// </summary>
        public void MarkReplanned(DateTime completedAt)
        {
            if (completedAt == DateTime.MinValue)
            {
                return;
            }

            if (!_plannedThisSession)
            {
                _plannedThisSession = true;
                OnPropertyChanged(nameof(AllClearChipVisibility));
            }

            // MarkReplanned only ever moves the timestamp forward. When Planner and
            // any other screen-level report of work both know the packer
            // finished, both route through here; without the guard the later
            // report would just roll the timestamp backwards over a real,
            // fresher packer result someone had already seen.
            if (_lastUpdated.HasValue && _lastUpdated.Value >= completedAt)
            {
                return;
            }

            SetLastUpdated(completedAt);
        }

        /// <summary>
        /// Every label that reads the pause is raised, including the brush, since the stale check
        /// takes the pause into account.
        /// </summary>
        public void SetReplanPause(ReplanPause pause)
        {
            if (_replanPause == pause)
            {
                return;
            }

            _replanPause = pause;
            OnPropertyChanged(nameof(LastUpdatedLabel));
            OnPropertyChanged(nameof(ReplanPauseReason));
            OnPropertyChanged(nameof(ReplanPauseVisibility));
            OnPropertyChanged(nameof(LastUpdatedBrush));
        }

        /// <summary>
        /// The "t" format uses the current culture's short time pattern.
        /// </summary>
        private string FormatCompactTime(DateTime time)
        {
            // Compact, locale-appropriate time (e.g. "h:mm tt" or "HH:mm"); avoids hard-coded date formats
            return time.ToString("t", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// With no update yet the label is never stale, so the default brush shows.
        /// </summary>
        private bool IsLastUpdatedStale()
        {
            return _lastUpdated != null && MyPA.Tasks.LastUpdatedLabel.IsStale(_lastUpdated.Value, DateTime.Now, _replanPause);
        }

        /// <summary>
        /// Raises the label group again without changing any state, so relative wording such as
        /// minutes ago is read afresh.
        /// </summary>
        public void RefreshLastUpdatedDisplay()
        {
            OnPropertyChanged(nameof(LastUpdatedLabel));
            OnPropertyChanged(nameof(ReplanPauseReason));
            OnPropertyChanged(nameof(ReplanPauseVisibility));
            OnPropertyChanged(nameof(LastUpdatedBrush));
        }

        /// <summary>
        /// Called by the day rollover loop after advancing into a new day: IsShowingToday
        /// depends on what *Today* is, which nothing else re-evaluates when the date ticks
        /// over while the panel stays open.
        /// </summary>
        public void RefreshTodayDependentDisplay()
        {
            OnPropertyChanged(nameof(IsShowingToday));
        }

        /// <summary>
        /// Today reads "Today". The resolved next working day gets a "Next: " prefix in front of
        /// the short day and month form. Any other day gets the plain short form.
        /// </summary>
        internal string GetSummaryDayLabel(DateTime date)
        {
            var normalized = date.Date;

            if (normalized == DateTime.Today)
            {
                return "Today";
            }

            if (_nextWorkingDay != null && normalized == _nextWorkingDay.Value.Date)
            {
                return $"Next: {normalized:ddd, dd MMM}";
            }

            return normalized.ToString("ddd, dd MMM");
        }

        /// <summary>
        /// Runs on every day change. The summary collapses and loses its expand option until the
        /// view reports again, and the height is capped again before the notices go out.
        /// </summary>
        private void ResetCategorySummaryExpansion()
        {
            var changed = false;

            if (_isCategorySummaryExpanded)
            {
                _isCategorySummaryExpanded = false;
                changed = true;
            }

            var availabilityChanged = false;
            if (_canExpandCategorySummary)
            {
                _canExpandCategorySummary = false;
                availabilityChanged = true;
            }

            UpdateCategorySummaryMaxHeight();

            if (availabilityChanged)
            {
                OnPropertyChanged(nameof(CanExpandCategorySummary));
                OnPropertyChanged(nameof(CategorySummaryToggleVisibility));
            }

            if (changed)
            {
                OnPropertyChanged(nameof(IsCategorySummaryExpanded));
                OnPropertyChanged(nameof(CategorySummaryExpansionIcon));
            }
        }

        /// <summary>
        /// The summary is capped at the collapsed height only while it could expand but has not.
        /// Otherwise it has no limit.
        /// </summary>
        private void UpdateCategorySummaryMaxHeight()
        {
            var desired = _canExpandCategorySummary && !_isCategorySummaryExpanded
                ? CollapsedCategorySummaryHeight
                : double.PositiveInfinity;

            if (AreClose(_categorySummaryMaxHeight, desired))
            {
                return;
            }

            _categorySummaryMaxHeight = desired;
            OnPropertyChanged(nameof(CategorySummaryMaxHeight));
        }

        /// <summary>
        /// Two infinities are close and one infinity against a finite value is not. Finite heights
        /// within half a pixel of each other count as equal, so 47.8 against 48 raises no change.
        /// </summary>
        private static bool AreClose(double left, double right)
        {
            if (double.IsInfinity(left) || double.IsInfinity(right))
            {
                return double.IsInfinity(left) && double.IsInfinity(right);
            }

            return Math.Abs(left - right) < 0.5;
        }

        /// <summary>
        /// Both brushes are static and shared by every instance of the view model.
        /// </summary>
        private static readonly Brush DefaultLastUpdatedBrush = new SolidColorBrush(Color.FromRgb(102, 102, 102));
        private static readonly Brush StaleLastUpdatedBrush = Brushes.Firebrick;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every call in this class names its property explicitly. CallerMemberName only fills in
        /// the name when it is left out.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
