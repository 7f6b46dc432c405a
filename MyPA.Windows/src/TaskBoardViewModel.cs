/*
 * Keeps a five-column task board (Backlog, Not Started, In Progress, Waiting, Done) over one flat
 * list of Outlook tasks, and builds card view models only for the rows a column's virtualizing
 * source asks for. A full load goes through Apply or ApplyIncremental, then SetTasks and
 * RefreshColumns, and each column is rebuilt from _allTasks under CurrentFilter. A single-task
 * edit goes through UpsertCard and UpdateCardPlacement to PlaceTask, which takes the task out of
 * every column and inserts it again by binary search. Three of the columns are grouped: due-group
 * header rows each come before that group's task rows, and a collapsed group still keeps its tasks
 * in the model. Bulk scopes hold rebuilds back until the outermost scope ends, and
 * UpdateColumnCounts then refreshes the header texts, the counts and the indicator flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Office.Interop.Outlook;
using MyPA.Board;
using MyPA.Collections;
using Brushes = System.Windows.Media.Brushes;

namespace MyPA;

/// <summary>
/// Every public property setter below raises PropertyChanged only when the value actually changes,
/// so bindings are not refreshed by repeated writes of the same value.
/// </summary>
internal sealed class TaskBoardViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// One entry of the alert picker. The class does not override Equals, so SelectedAlertFilter
    /// compares options by reference: a new option with the same mode still counts as a change.
    /// </summary>
    public sealed class AlertFilterOption
    {
        public AlertFilterOption(string name, AlertFilterMode mode)
        {
            // A null name throws at once, so every option in AlertFilters has a label the picker
            // can show.
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Mode = mode;
        }

        public string Name { get; }

        public AlertFilterMode Mode { get; }
    }

    /// <summary>
    /// The labels are what the picker shows; category options carry the keys below as their Name,
    /// so lookups by Name find the All and No Category rows through the keys and never through
    /// these labels.
    /// </summary>
    public const string AllCategoriesLabel = "All categories";
    public const string NoCategoryLabel = "No Category";

    /// <summary>
    /// Both keys sit in CategoryOption.Name. RefreshCategoriesForAccount falls back to
    /// AllCategoriesKey when no category is wanted, which selects the All row.
    /// </summary>
    private const string AllCategoriesKey = "__ALL__";
    private const string NoCategoryKey = "__NO_CATEGORY__";

    /// <summary>
    /// Passes only cards whose IsVisible is true. Any other item, including a group header object,
    /// is filtered out.
    /// </summary>
    private static readonly Predicate<object> VisibleCardFilter =
        static item => item is TaskCardViewModel { IsVisible: true };

    // The order the grouped columns' groups render in.
    private static readonly TaskDueGroup[] DueGroupOrder =
    {
        TaskDueGroup.Today,
        TaskDueGroup.Tomorrow,
        TaskDueGroup.ThisWeek,
        TaskDueGroup.NextWeek,
        TaskDueGroup.Later
    };

    // One of the board's grouped columns: its tasks split into due-date groups and
    // shown as virtualizing rows, each group with a header row that can collapse it.
    private sealed class GroupedColumn
    {
        /// <summary>
        /// Expansion is the same dictionary object as the matching public *GroupExpansionStates
        /// property, so ToggleGroup and LocateInGrouped write straight into what IsExpanded reads.
        /// ByGroup starts with one empty list per due group, so Held and RefreshHeader can index
        /// any group before the first rebuild.
        /// </summary>
        public GroupedColumn(
            TaskBoardColumn column,
            string name,
            VirtualizingItemSource<BoardRow, object> source,
            Dictionary<TaskDueGroup, bool> expansion,
            Comparison<OutlookTask> comparison,
            Func<OutlookTask, bool> belongsHere)
        {
            Column = column;
            Name = name;
            Source = source;
            Expansion = expansion;
            Comparison = comparison;
            BelongsHere = belongsHere;
            ByGroup = EmptyGroups();
        }

        public TaskBoardColumn Column { get; }

        public string Name { get; }

        public VirtualizingItemSource<BoardRow, object> Source { get; }

        public Dictionary<TaskDueGroup, bool> Expansion { get; }

        public Comparison<OutlookTask> Comparison { get; }

        public Func<OutlookTask, bool> BelongsHere { get; }

        // What this column holds, group by group, after the filter but before
        // expansion: a collapsed group still knows its tasks.
        public Dictionary<TaskDueGroup, List<OutlookTask>> ByGroup { get; private set; }

        // Entry id to due group: lets a removal find the group a task is in
        // without searching every list.
        public Dictionary<string, TaskDueGroup> GroupOf { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

        // A memo, not state: rebuilt whenever ByGroup is replaced and cleared by the
        // few edits that touch it directly.
        private IReadOnlyList<OutlookTask>? _held;

        /// <summary>
        /// Set by Rebuild when it is called inside a bulk scope; EndBulkUpdate clears it and
        /// rebuilds the column once.
        /// </summary>
        public bool TouchedInBulk { get; set; }

        /// <summary>
        /// Concatenates the groups in DueGroupOrder (Today first, Later last), collapsed groups
        /// included. The list is cached, so GetTasksForColumn hands out this same instance until
        /// Replace or Invalidate drops it.
        /// </summary>
        public IReadOnlyList<OutlookTask> Held
        {
            get
            {
                // A cached list is returned as is; edits to ByGroup only show up here after
                // Invalidate or Replace.
                if (_held is not null)
                {
                    return _held;
                }

                var all = new List<OutlookTask>();
                foreach (var group in DueGroupOrder)
                {
                    all.AddRange(ByGroup[group]);
                }

                _held = all;
                return all;
            }
        }

        /// <summary>
        /// A group with no entry counts as expanded: an empty dictionary gives true for every
        /// group, and only an explicit false collapses one.
        /// </summary>
        public bool IsExpanded(TaskDueGroup group)
        {
            return !Expansion.TryGetValue(group, out var expanded) || expanded;
        }

        /// <summary>
        /// Rebuild passes in brand-new group lists and an id map built from them; the memo is
        /// cleared so Held is recomputed from them.
        /// </summary>
        public void Replace(Dictionary<TaskDueGroup, List<OutlookTask>> byGroup, Dictionary<string, TaskDueGroup> groupOf)
        {
            ByGroup = byGroup;
            GroupOf = groupOf;
            _held = null;
        }

        /// <summary>
        /// Used after ByGroup's lists are edited in place by InsertGrouped and RemoveFromGrouped,
        /// so the next read of Held sees the edit.
        /// </summary>
        public void Invalidate()
        {
            _held = null;
        }

        /// <summary>
        /// One fresh, empty list for each of the five due groups, keyed in DueGroupOrder.
        /// </summary>
        public static Dictionary<TaskDueGroup, List<OutlookTask>> EmptyGroups()
        {
            var byGroup = new Dictionary<TaskDueGroup, List<OutlookTask>>();
            foreach (var group in DueGroupOrder)
            {
                byGroup[group] = new List<OutlookTask>();
            }

            return byGroup;
        }
    }

    /// <summary>
    /// The grouped sources hold BoardRow models and build either a header view model or a card for
    /// each row; the flat sources hold tasks and build cards directly.
    /// </summary>
    public VirtualizingItemSource<BoardRow, object> ScheduledSource { get; }
    public VirtualizingItemSource<BoardRow, object> InProgressSource { get; }
    public VirtualizingItemSource<OutlookTask, TaskCardViewModel> BacklogSource { get; }
    public VirtualizingItemSource<BoardRow, object> WaitingSource { get; }
    public VirtualizingItemSource<OutlookTask, TaskCardViewModel> DoneSource { get; }
    public ObservableCollection<AccountOption> Accounts { get; } = new();
    /// <summary>
    /// Rebuilt by RefreshCategoriesForAccount; its rows are only replaced when the option list or
    /// the selection would change.
    /// </summary>
    public ObservableCollection<CategoryOption> Categories { get; } = new();

    public ObservableCollection<DoneTimeframeOption> DoneTimeframes { get; } = new();

    /// <summary>
    /// The board's model. Every column rebuild scans it in full; UpsertTaskModel appends unseen
    /// tasks to its end.
    /// </summary>
    private List<OutlookTask> _allTasks = new();
    /// <summary>
    /// Each task id's position in _allTasks. Any removal shifts the positions, so ReindexTasks must
    /// run after one.
    /// </summary>
    private readonly Dictionary<string, int> _taskIndexById = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every group starts expanded. ToggleGroup flips an entry, and LocateInGrouped forces one back
    /// to true to reveal a task.
    /// </summary>
    public Dictionary<TaskDueGroup, bool> ScheduledGroupExpansionStates { get; } = CreateGroupExpansionStates();

    public Dictionary<TaskDueGroup, bool> InProgressGroupExpansionStates { get; } = CreateGroupExpansionStates();

    public Dictionary<TaskDueGroup, bool> WaitingGroupExpansionStates { get; } = CreateGroupExpansionStates();

    /// <summary>
    /// Holds cards made through CreateCard and UpsertCard. Cards that a source builds on its own
    /// through BuildRow, BuildBacklogCard or BuildDoneCard are not added, which is why
    /// RemoveCardById also searches GetAllCards.
    /// </summary>
    private readonly Dictionary<string, TaskCardViewModel> _cardsById = new(StringComparer.OrdinalIgnoreCase);
    private string _backlogHeaderText = FormatHeader("Backlog", 0);
    private string _scheduledHeaderText = FormatHeader("Not Started", 0);
    private string _inProgressHeaderText = FormatHeader("In Progress", 0);
    private string _waitingHeaderText = FormatHeader("Waiting", 0);
    private string _doneHeaderText = FormatHeader("Done", 0);
    private int _backlogVisibleCount;
    private int _scheduledVisibleCount;
    private int _inProgressVisibleCount;
    private int _waitingVisibleCount;
    private int _doneVisibleCount;
    private bool _isContentVisible;
    /// <summary>
    /// Case-insensitive when the default is used; a dictionary passed in by a caller keeps whatever
    /// comparer it was made with.
    /// </summary>
    private IReadOnlyDictionary<string, Brush> _categoryBrushes = new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Account entry id to the trimmed, non-blank category names of that account; filled only by
    /// SetAccountCategories.
    /// </summary>
    private readonly Dictionary<string, List<string>> _accountCategoryNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Apply, ApplyIncremental and UpdateAlertStates always copy the caller's sets into new
    /// case-insensitive sets, so ClearAlertState and MarkTaskConfirmed change only these copies.
    /// </summary>
    private HashSet<string> _outOfTimeIds = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _fullyScheduledIds = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _reviewIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Never null: the SearchText setter turns null into an empty string.
    /// </summary>
    private string _searchText = string.Empty;

    private readonly GroupedColumn _scheduled;
    private readonly GroupedColumn _inProgress;
    private readonly GroupedColumn _waiting;

    /// <summary>
    /// How many bulk scopes are open. The flags below, like GroupedColumn.TouchedInBulk, record
    /// which flat columns were asked to rebuild while it was above zero.
    /// </summary>
    private int _bulkDepth;
    private bool _bulkTouchedBacklog;
    private bool _bulkTouchedDone;

    /// <summary>
    /// The first entry, "All items", is the default selection and the fallback for a null selection
    /// or an unknown mode.
    /// </summary>
    public ObservableCollection<AlertFilterOption> AlertFilters { get; } = new(new[]
    {
        new AlertFilterOption("All items", AlertFilterMode.All),
        new AlertFilterOption("Red alerts (insufficient time)", AlertFilterMode.RedOnly),
        new AlertFilterOption("Amber alerts (confirmation needed)", AlertFilterMode.AmberOnly),
        new AlertFilterOption("All alerts", AlertFilterMode.AlertsOnly),
        new AlertFilterOption("High importance + due today", AlertFilterMode.HighPriorityOrDueToday),
        new AlertFilterOption("Emails older than 7 days", AlertFilterMode.EmailsOlderThan7Days),
        new AlertFilterOption("Emails older than 14 days", AlertFilterMode.EmailsOlderThan14Days)
    });
    private AlertFilterOption _selectedAlertFilter;

    /// <summary>
    /// The field is set directly rather than through SelectedAlertFilter, so construction triggers
    /// no rebuild. Other code passes task ids to the grouped sources' IndexOfKey and RemoveKey, so
    /// a task row's key is expected to match its task id, and header rows use BoardRow.HeaderKey.
    /// </summary>
    public TaskBoardViewModel()
    {
        _selectedAlertFilter = AlertFilters.FirstOrDefault()
            ?? new AlertFilterOption("All items", AlertFilterMode.All);

        ScheduledSource = new VirtualizingItemSource<BoardRow, object>(
            BuildRow,
            row => row?.Key,
            512);
        InProgressSource = new VirtualizingItemSource<BoardRow, object>(
            BuildRow,
            row => row?.Key,
            512);
        BacklogSource = new VirtualizingItemSource<OutlookTask, TaskCardViewModel>(
            BuildBacklogCard,
            task => task?.Id,
            512);
        WaitingSource = new VirtualizingItemSource<BoardRow, object>(
            BuildRow,
            row => row?.Key,
            512);
        DoneSource = new VirtualizingItemSource<OutlookTask, TaskCardViewModel>(
            BuildDoneCard,
            task => task?.Id,
            512);

        // Not Started needs a due date as well as an active, not-started status. In Progress and
        // Waiting need only their status, so a task with no date still lands there and gets
        // whatever group AgendaWindow.DetermineGroup gives it.
        _scheduled = new GroupedColumn(
            TaskBoardColumn.Scheduled,
            "Not Started",
            ScheduledSource,
            ScheduledGroupExpansionStates,
            CompareScheduledTasks,
            task => BoardTaskFilter.HasDueDate(task) && IsActiveStatus(task, OlTaskStatus.olTaskNotStarted));
        _inProgress = new GroupedColumn(
            TaskBoardColumn.InProgress,
            "In progress",
            InProgressSource,
            InProgressGroupExpansionStates,
            CompareScheduledTasks,
            task => IsActiveStatus(task, OlTaskStatus.olTaskInProgress));
        _waiting = new GroupedColumn(
            TaskBoardColumn.Waiting,
            "Waiting",
            WaitingSource,
            WaitingGroupExpansionStates,
            CompareWaitingTasks,
            task => IsActiveStatus(task, OlTaskStatus.olTaskWaiting));
    }

    /// <summary>
    /// Each column gets its own dictionary, so collapsing a group in one column leaves the others
    /// alone.
    /// </summary>
    private static Dictionary<TaskDueGroup, bool> CreateGroupExpansionStates()
    {
        return new Dictionary<TaskDueGroup, bool>
        {
            [TaskDueGroup.Today] = true,
            [TaskDueGroup.Tomorrow] = true,
            [TaskDueGroup.ThisWeek] = true,
            [TaskDueGroup.NextWeek] = true,
            [TaskDueGroup.Later] = true
        };
    }

    /// <summary>
    /// Today gives 0 and NextWeek gives 3; anything else, Later included, gives 4.
    /// </summary>
    public static int GetDueGroupOrder(TaskDueGroup group)
    {
        return group switch
        {
            TaskDueGroup.Today => 0,
            TaskDueGroup.Tomorrow => 1,
            TaskDueGroup.ThisWeek => 2,
            TaskDueGroup.NextWeek => 3,
            _ => 4
        };
    }

    /// <summary>
    /// The header label of a group; any value other than the first four is shown as "Due later".
    /// </summary>
    public static string FormatDueGroup(TaskDueGroup group)
    {
        return group switch
        {
            TaskDueGroup.Today => "Due today",
            TaskDueGroup.Tomorrow => "Due tomorrow",
            TaskDueGroup.ThisWeek => "Due this week",
            TaskDueGroup.NextWeek => "Due next week",
            _ => "Due later"
        };
    }

    /// <summary>
    /// With live filtering, a card that flips IsVisible joins or leaves the view without a manual
    /// Refresh. When the view cannot live-filter, the filter is only re-run on a refresh.
    /// </summary>
    private static ListCollectionView CreateCollectionView(ObservableCollection<TaskCardViewModel> source)
    {
        var view = new ListCollectionView(source)
        {
            Filter = VisibleCardFilter
        };
        if (view.CanChangeLiveFiltering)
        {
            view.LiveFilteringProperties.Add(nameof(TaskCardViewModel.IsVisible));
            view.IsLiveFiltering = true;
        }
        return view;
    }

    private static ListCollectionView CreateScheduledCollectionView(ObservableCollection<TaskCardViewModel> source)
    {
        return CreateGroupedCollectionView(source, CompareScheduledCards);
    }

    /// <summary>
    /// The group names are added up front, so a WPF grouped view keeps all five groups in this
    /// order even while a group has no cards. CustomSort then orders cards inside the view with the
    /// given comparison.
    /// </summary>
    private static ListCollectionView CreateGroupedCollectionView(
        ObservableCollection<TaskCardViewModel> source,
        Comparison<TaskCardViewModel> comparison)
    {
        var view = CreateCollectionView(source);
        var groupDescription = new PropertyGroupDescription(nameof(TaskCardViewModel.DueGroup));
        groupDescription.GroupNames.Add(TaskDueGroup.Today);
        groupDescription.GroupNames.Add(TaskDueGroup.Tomorrow);
        groupDescription.GroupNames.Add(TaskDueGroup.ThisWeek);
        groupDescription.GroupNames.Add(TaskDueGroup.NextWeek);
        groupDescription.GroupNames.Add(TaskDueGroup.Later);
        view.GroupDescriptions.Add(groupDescription);
        view.CustomSort = Comparer<TaskCardViewModel>.Create(comparison);
        return view;
    }

    /// <summary>
    /// Ordinal comparison, so a change in letter case alone still counts as a change and is raised.
    /// </summary>
    public string BacklogHeaderText
    {
        get => _backlogHeaderText;
        private set
        {
            if (!string.Equals(_backlogHeaderText, value, StringComparison.Ordinal))
            {
                _backlogHeaderText = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Set by UpdateColumnCounts from the source's row count; only a real change is raised.
    /// </summary>
    public int BacklogVisibleCount
    {
        get => _backlogVisibleCount;
        private set
        {
            if (_backlogVisibleCount != value)
            {
                _backlogVisibleCount = value;
                OnPropertyChanged();
            }
        }
    }

    public int ScheduledVisibleCount
    {
        get => _scheduledVisibleCount;
        private set
        {
            if (_scheduledVisibleCount != value)
            {
                _scheduledVisibleCount = value;
                OnPropertyChanged();
            }
        }
    }

    public string ScheduledHeaderText
    {
        get => _scheduledHeaderText;
        private set
        {
            if (!string.Equals(_scheduledHeaderText, value, StringComparison.Ordinal))
            {
                _scheduledHeaderText = value;
                OnPropertyChanged();
            }
        }
    }
    public string InProgressHeaderText
    {
        get => _inProgressHeaderText;
        private set
        {
            if (!string.Equals(_inProgressHeaderText, value, StringComparison.Ordinal))
            {
                _inProgressHeaderText = value;
                OnPropertyChanged();
            }
        }
    }

    public int InProgressVisibleCount
    {
        get => _inProgressVisibleCount;
        private set
        {
            if (_inProgressVisibleCount != value)
            {
                _inProgressVisibleCount = value;
                OnPropertyChanged();
            }
        }
    }

    public string WaitingHeaderText
    {
        get => _waitingHeaderText;
        private set
        {
            if (!string.Equals(_waitingHeaderText, value, StringComparison.Ordinal))
            {
                _waitingHeaderText = value;
                OnPropertyChanged();
            }
        }
    }
    public int WaitingVisibleCount
    {
        get => _waitingVisibleCount;
        private set
        {
            if (_waitingVisibleCount != value)
            {
                _waitingVisibleCount = value;
                OnPropertyChanged();
            }
        }
    }

    public string DoneHeaderText
    {
        get => _doneHeaderText;
        private set
        {
            if (!string.Equals(_doneHeaderText, value, StringComparison.Ordinal))
            {
                _doneHeaderText = value;
                OnPropertyChanged();
            }
        }
    }
    public int DoneVisibleCount
    {
        get => _doneVisibleCount;
        private set
        {
            if (_doneVisibleCount != value)
            {
                _doneVisibleCount = value;
                OnPropertyChanged();
            }
        }
    }

    public IReadOnlyDictionary<string, Brush> CategoryBrushes => _categoryBrushes;

    /// <summary>
    /// Null falls back to the first option. Any real change runs ApplyAlertFilterToAllCards, which
    /// rebuilds every column with the new mode and re-applies the filter to every built card.
    /// </summary>
    public AlertFilterOption SelectedAlertFilter
    {
        get => _selectedAlertFilter;
        set
        {
            if (!Equals(_selectedAlertFilter, value))
            {
                _selectedAlertFilter = value ?? AlertFilters.FirstOrDefault()!;
                OnPropertyChanged();
                ApplyAlertFilterToAllCards();
            }
        }
    }

    /// <summary>
    /// Null is stored as an empty string, so setting null while the text is already empty changes
    /// nothing. A real change rebuilds all columns, as with the alert filter.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            var normalized = value ?? string.Empty;
            if (!string.Equals(_searchText, normalized, StringComparison.Ordinal))
            {
                _searchText = normalized;
                OnPropertyChanged();
                ApplyAlertFilterToAllCards();
            }
        }
    }

    /// <summary>
    /// An unknown mode falls back to the first option; the option is only null if AlertFilters was
    /// emptied.
    /// </summary>
    public void SelectAlertFilter(AlertFilterMode mode)
    {
        var option = AlertFilters.FirstOrDefault(f => f.Mode == mode)
                     ?? AlertFilters.FirstOrDefault();
        if (option is not null)
        {
            SelectedAlertFilter = option;
        }
    }

    /// <summary>
    /// Per-column flags for the header buttons, all written by UpdateAmberStates and
    /// UpdateBacklogIndicators through the setters below.
    /// </summary>
    private bool _backlogHasAmber;
    private bool _backlogHasOverdue;
    private bool _backlogHasMissingDurations;
    private bool _scheduledHasMissingDurations;
    private bool _scheduledHasAmber;
    private bool _scheduledHasOverdue;
    private bool _inProgressHasMissingDurations;
    private bool _inProgressHasAmber;
    private bool _inProgressHasOverdue;
    private bool _waitingHasMissingDurations;
    private bool _waitingHasAmber;
    private bool _waitingHasOverdue;
    private bool _doneHasAmber;

    /// <summary>
    /// Besides its own name, this setter also raises ShowBacklogMissingDurationsButton, so bindings
    /// to that button re-read it.
    /// </summary>
    public bool BacklogHasAmber
    {
        get => _backlogHasAmber;
        private set
        {
            if (_backlogHasAmber != value)
            {
                _backlogHasAmber = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowBacklogMissingDurationsButton));
            }
        }
    }

    public bool BacklogHasOverdue
    {
        get => _backlogHasOverdue;
        private set
        {
            if (_backlogHasOverdue != value)
            {
                _backlogHasOverdue = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowBacklogOverdueButton));
            }
        }
    }

    /// <summary>
    /// Mirrors BacklogHasOverdue; its setter raises both names.
    /// </summary>
    public bool ShowBacklogOverdueButton => BacklogHasOverdue;

    /// <summary>
    /// Its setter raises both its own name and the matching Show property, so a binding to either
    /// one updates.
    /// </summary>
    public bool BacklogHasMissingDurations
    {
        get => _backlogHasMissingDurations;
        private set
        {
            if (_backlogHasMissingDurations != value)
            {
                _backlogHasMissingDurations = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowBacklogMissingDurationsButton));
            }
        }
    }

    public bool ShowBacklogMissingDurationsButton => BacklogHasMissingDurations;

    public bool ScheduledHasMissingDurations
    {
        get => _scheduledHasMissingDurations;
        private set
        {
            if (_scheduledHasMissingDurations != value)
            {
                _scheduledHasMissingDurations = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowScheduledMissingDurationsButton));
            }
        }
    }

    public bool ShowScheduledMissingDurationsButton => ScheduledHasMissingDurations;

    public bool ScheduledHasAmber
    {
        get => _scheduledHasAmber;
        private set
        {
            if (_scheduledHasAmber != value)
            {
                _scheduledHasAmber = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowScheduledMissingDurationsButton));
            }
        }
    }

    /// <summary>
    /// Set from SetGroupedIndicators for Not Started; ShowScheduledOverdueButton reads it.
    /// </summary>
    public bool ScheduledHasOverdue
    {
        get => _scheduledHasOverdue;
        private set
        {
            if (_scheduledHasOverdue != value)
            {
                _scheduledHasOverdue = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowScheduledOverdueButton));
            }
        }
    }

    public bool ShowScheduledOverdueButton => ScheduledHasOverdue;

    public bool InProgressHasMissingDurations
    {
        get => _inProgressHasMissingDurations;
        private set
        {
            if (_inProgressHasMissingDurations != value)
            {
                _inProgressHasMissingDurations = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowInProgressMissingDurationsButton));
            }
        }
    }

    public bool ShowInProgressMissingDurationsButton => InProgressHasMissingDurations;

    public bool InProgressHasAmber
    {
        get => _inProgressHasAmber;
        private set
        {
            if (_inProgressHasAmber != value)
            {
                _inProgressHasAmber = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowInProgressMissingDurationsButton));
            }
        }
    }

    /// <summary>
    /// Set from SetGroupedIndicators for In Progress.
    /// </summary>
    public bool InProgressHasOverdue
    {
        get => _inProgressHasOverdue;
        private set
        {
            if (_inProgressHasOverdue != value)
            {
                _inProgressHasOverdue = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowInProgressOverdueButton));
            }
        }
    }

    public bool ShowInProgressOverdueButton => InProgressHasOverdue;

    public bool WaitingHasMissingDurations
    {
        get => _waitingHasMissingDurations;
        private set
        {
            if (_waitingHasMissingDurations != value)
            {
                _waitingHasMissingDurations = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowWaitingMissingDurationsButton));
            }
        }
    }

    public bool ShowWaitingMissingDurationsButton => WaitingHasMissingDurations;

    public bool WaitingHasAmber
    {
        get => _waitingHasAmber;
        private set
        {
            if (_waitingHasAmber != value)
            {
                _waitingHasAmber = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowWaitingMissingDurationsButton));
            }
        }
    }

    /// <summary>
    /// Set from SetGroupedIndicators for Waiting.
    /// </summary>
    public bool WaitingHasOverdue
    {
        get => _waitingHasOverdue;
        private set
        {
            if (_waitingHasOverdue != value)
            {
                _waitingHasOverdue = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ShowWaitingOverdueButton));
            }
        }
    }

    public bool ShowWaitingOverdueButton => WaitingHasOverdue;

    /// <summary>
    /// UpdateAmberStates always sets this to false.
    /// </summary>
    public bool DoneHasAmber
    {
        get => _doneHasAmber;
        private set
        {
            if (_doneHasAmber != value)
            {
                _doneHasAmber = value;
                OnPropertyChanged();
            }
        }
    }

    private AccountOption? _selectedAccount;

    /// <summary>
    /// Setting this alone does not refilter anything. ApplyAccountFilter sets it and then rebuilds,
    /// and Apply sets it before the columns are rebuilt.
    /// </summary>
    public AccountOption? SelectedAccount
    {
        get => _selectedAccount;
        set
        {
            if (!Equals(_selectedAccount, value))
            {
                _selectedAccount = value;
                OnPropertyChanged();
            }
        }
    }

    private CategoryOption? _selectedCategory;

    /// <summary>
    /// Setting this alone does not refilter; ApplyCategoryFilter re-applies the filters afterwards.
    /// </summary>
    public CategoryOption? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (!Equals(_selectedCategory, value))
            {
                _selectedCategory = value;
                OnPropertyChanged();
            }
        }
    }

    private DoneTimeframeOption? _selectedTimeframe;

    /// <summary>
    /// Read by RebuildDone, PlaceTask and DescribeTask. A change here does not rebuild Done on its
    /// own.
    /// </summary>
    public DoneTimeframeOption? SelectedTimeframe
    {
        get => _selectedTimeframe;
        set
        {
            if (!Equals(_selectedTimeframe, value))
            {
                _selectedTimeframe = value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Goes true on the first Apply or ApplyIncremental; nothing in this class sets it back to
    /// false.
    /// </summary>
    public bool IsContentVisible
    {
        get => _isContentVisible;
        private set
        {
            if (_isContentVisible != value)
            {
                _isContentVisible = value;
                OnPropertyChanged();
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Full load. The alert sets and brushes are replaced first, and SelectedAccount is set before
    /// SetTasks, because the column rebuilds read both through CurrentFilter. Categories are
    /// rebuilt only after the columns.
    /// </summary>
    public void Apply(
        TaskBoardLoadResult data,
        AccountOption? selectedAccount,
        CategoryOption? desiredCategory,
        HashSet<string>? outOfTimeIds,
        IReadOnlyDictionary<string, Brush>? categoryBrushes,
        HashSet<string>? reviewIds,
        HashSet<string>? fullyScheduledIds)
    {
        // A null result is treated as an empty load, which empties every column.
        data ??= new TaskBoardLoadResult();
        _categoryBrushes = categoryBrushes
            ?? new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
        _outOfTimeIds = outOfTimeIds is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(outOfTimeIds, StringComparer.OrdinalIgnoreCase);
        _reviewIds = reviewIds is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(reviewIds, StringComparer.OrdinalIgnoreCase);
        _fullyScheduledIds = fullyScheduledIds is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(fullyScheduledIds, StringComparer.OrdinalIgnoreCase);

        SelectedAccount = selectedAccount;

        // Only the id map is cleared. Cards that the sources already built stay in their sources
        // and are refreshed by RefreshBuiltCards.
        _cardsById.Clear();
        var allTasks = new List<OutlookTask>();
        // A null task list is skipped, and null entries inside the lists are dropped.
        if (data.ActiveTasks is not null)
        {
            allTasks.AddRange(data.ActiveTasks.Where(t => t is not null));
        }
        if (data.CompletedTasks is not null)
        {
            allTasks.AddRange(data.CompletedTasks.Where(t => t is not null));
        }

        // Cards already built are refreshed in place rather than built again.
        RefreshBuiltCards(allTasks);
        SetTasks(allTasks);

        // The category wanted by the caller is kept when the current account still has it;
        // otherwise the picker falls back to All.
        RefreshCategoriesForAccount(desiredCategory?.Name);
        IsContentVisible = true;
        // Recounts with refreshViews true, which also calls RefreshCollectionViews before the
        // counts and indicators are set.
        UpdateColumnCounts();
    }

    // The incremental counterpart to Apply: the card map is kept, and the recount
    // leaves the collection views alone.
    public void ApplyIncremental(
        TaskBoardLoadResult data,
        AccountOption? selectedAccount,
        CategoryOption? desiredCategory,
        HashSet<string>? outOfTimeIds,
        IReadOnlyDictionary<string, Brush>? categoryBrushes,
        HashSet<string>? reviewIds,
        HashSet<string>? fullyScheduledIds)
    {
        data ??= new TaskBoardLoadResult();
        _categoryBrushes = categoryBrushes
            ?? new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
        _outOfTimeIds = outOfTimeIds is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(outOfTimeIds, StringComparer.OrdinalIgnoreCase);
        _reviewIds = reviewIds is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(reviewIds, StringComparer.OrdinalIgnoreCase);
        _fullyScheduledIds = fullyScheduledIds is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(fullyScheduledIds, StringComparer.OrdinalIgnoreCase);

        SelectedAccount = selectedAccount;

        var allTasks = new List<OutlookTask>();
        if (data.ActiveTasks is not null)
        {
            allTasks.AddRange(data.ActiveTasks.Where(t => t is not null));
        }
        if (data.CompletedTasks is not null)
        {
            allTasks.AddRange(data.CompletedTasks.Where(t => t is not null));
        }

        // Built cards refresh in place instead of being dropped and built again.
        RefreshBuiltCards(allTasks);
        SetTasks(allTasks);

        RefreshCategoriesForAccount(desiredCategory?.Name);
        IsContentVisible = true;
        // Unlike Apply, this passes false, so RefreshCollectionViews is not called; the counts,
        // headers and indicators are still recomputed.
        UpdateColumnCounts(false);
    }

    // Refreshes every built card from the matching task in the new data; a task
    // whose card was never built has nothing to refresh.
    private void RefreshBuiltCards(IReadOnlyList<OutlookTask> tasks)
    {
        // When two tasks share an id, the later one in the list is the one cards refresh from.
        var byId = new Dictionary<string, OutlookTask>(StringComparer.OrdinalIgnoreCase);
        foreach (var task in tasks)
        {
            if (!string.IsNullOrEmpty(task?.Id))
            {
                byId[task.Id] = task;
            }
        }

        // The cards are collected first, so GetAllCards' walk over the sources finishes before any
        // card is refreshed. A card whose id is missing from the new data is left as it was; the
        // rebuild that follows decides whether its row stays.
        foreach (var card in GetAllCards().ToList())
        {
            var id = card?.Source?.Id;
            if (string.IsNullOrEmpty(id) || !byId.TryGetValue(id, out var task))
            {
                continue;
            }

            card.RefreshFrom(
                task,
                _categoryBrushes,
                _outOfTimeIds.Contains(id),
                _reviewIds.Contains(id),
                _fullyScheduledIds.Contains(id));
        }
    }

    /// <summary>
    /// Returns the registered card for the task's id, refreshed, or a new card that is then
    /// registered. Either way, base visibility comes from the account and category filters, and the
    /// alert filter and search are applied. The card is not put into any column here.
    /// </summary>
    public TaskCardViewModel? CreateCard(OutlookTask? task)
    {
        if (task is null)
        {
            return null;
        }

        // An empty or null id is never registered, so each call for such a task makes a new card.
        var id = task.Id ?? string.Empty;
        if (!string.IsNullOrEmpty(id) && _cardsById.TryGetValue(id, out var existingCard))
        {
            existingCard.RefreshFrom(
                task,
                _categoryBrushes,
                _outOfTimeIds.Contains(id),
                _reviewIds.Contains(id),
                _fullyScheduledIds.Contains(id));
            // Base visibility is recomputed after the refresh, because the task's account or
            // category may have changed.
            existingCard.SetBaseVisibility(MatchesAccountFilter(existingCard)
                                           && MatchesCategoryFilter(existingCard.Source?.Category));
            ApplyAlertFilter(existingCard);
            return existingCard;
        }

        var card = new TaskCardViewModel(
            task,
            _outOfTimeIds.Contains(task.Id ?? string.Empty),
            _categoryBrushes,
            requiresConfirmation: _reviewIds.Contains(task.Id ?? string.Empty),
            isFullyScheduled: _fullyScheduledIds.Contains(task.Id ?? string.Empty));

        if (!string.IsNullOrEmpty(card.Source?.Id))
        {
            _cardsById[card.Source.Id] = card;
        }

        card.SetBaseVisibility(MatchesAccountFilter(card) && MatchesCategoryFilter(card.Source?.Category));
        ApplyAlertFilter(card);
        return card;
    }

    // Routes the card's task to the column it now belongs in and returns where it
    // landed, or null when the filters hide it or its group is collapsed.
    public TaskPlacement? UpdateCardPlacement(
        TaskCardViewModel card,
        string originalEntryId = "",
        bool deferAlertFilter = false,
        bool isNewCard = false)
    {
        if (card is null)
        {
            return null;
        }

        // The default "" is not null, so ??= leaves it as is. The id-change branch then only runs
        // when a caller passes an old id that differs from the card's current one.
        originalEntryId ??= card.Source.Id;
        var newEntryId = card.Source?.Id;
        // On an id change, the map entry moves to the new id only when the old entry points at
        // this very card. The old rows leave every column, and the model index follows the id
        // without moving the task in _allTasks.
        if (!string.IsNullOrEmpty(originalEntryId) &&
            !string.Equals(originalEntryId, newEntryId, StringComparison.OrdinalIgnoreCase))
        {
            if (_cardsById.TryGetValue(originalEntryId, out var existing) &&
                ReferenceEquals(existing, card))
            {
                _cardsById.Remove(originalEntryId);
            }

            if (!string.IsNullOrEmpty(newEntryId))
            {
                _cardsById[newEntryId] = card;
            }

            RemoveFromColumns(originalEntryId, true);
            RekeyTaskModel(originalEntryId, newEntryId);
        }

        // The model first: the routing below reads what the tasks say, so a task
        // that moved between columns has its destination before it is drawn.
        UpsertTaskModel(card.Source);

        // The Outlook status decides both the card's state here and the column PlaceTask picks
        // below.
        var status = (OlTaskStatus)card.Source.Status;
        // Account and category only; search and alert mode are applied inside PlaceTask through
        // CurrentFilter.
        var isVisible = IsCardVisible(card);

        // A completed card drops every alert state and the missing-duration override, so Done
        // shows it as a plain completed task.
        if (status == OlTaskStatus.olTaskComplete)
        {
            card.SetFullyScheduledState(false);
            card.SetCompletionState(true, card.Source.DateCompleted);
            card.SetOutOfTimeState(false);
            card.UpdateRequiresConfirmation(false);
            card.SetAlertVisibilityOverride(false);
        }
        else
        {
            // Waiting, In Progress and dated tasks sit in grouped columns and need a due group.
            // The override lets a card with a missing duration show even when the alert filter
            // would hide it, but only while account and category let it show.
            PrepareCardForActiveState(card);
            if (status == OlTaskStatus.olTaskWaiting
                || status == OlTaskStatus.olTaskInProgress
                || card.HasDueDate)
            {
                card.SetDueGroup(AgendaWindow.DetermineGroup(card.Source!));
                card.SetAlertVisibilityOverride(isVisible && card.IsDurationMissing);
            }
            else
            {
                card.SetAlertVisibilityOverride(false);
            }
        }

        // The card is passed along so its rows reuse it rather than having the source build
        // another.
        var placement = PlaceTask(card.Source, card);
        card.SetBaseVisibility(isVisible);
        // UpsertCard passes true and applies the alert filter and the recount itself after its own
        // visibility step.
        if (!deferAlertFilter)
        {
            ApplyAlertFilter(card);
            UpdateColumnCounts(false);
        }

        return placement;
    }

    /// <summary>
    /// The category selected before the change is kept when the new account has one with the same
    /// name, else the picker falls back to All. Base visibility is then recomputed and every column
    /// rebuilt.
    /// </summary>
    public void ApplyAccountFilter(AccountOption? account)
    {
        var previousKey = SelectedCategory?.Name;
        SelectedAccount = account;
        RefreshCategoriesForAccount(previousKey);
        UpdateBaseVisibilityForAllCards();
        ApplyAlertFilterToAllCards();
    }

    /// <summary>
    /// Call after SelectedCategory changes: base visibility first, then a full rebuild with the new
    /// category.
    /// </summary>
    public void ApplyCategoryFilter()
    {
        UpdateBaseVisibilityForAllCards();
        ApplyAlertFilterToAllCards();
    }

    /// <summary>
    /// Rebuilds the category list while keeping the current selection where possible.
    /// </summary>
    public void RefreshCategories()
    {
        RefreshCategoriesForAccount(SelectedCategory?.Name);
    }

    // The ids of the cards built so far.
    public HashSet<string> GetKnownTaskIds()
    {
        // A copy, so callers can hold or edit it without touching the map. Only cards in
        // _cardsById are counted.
        return new HashSet<string>(_cardsById.Keys, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks only in _cardsById, so a card that a source built on its own is not found here.
    /// </summary>
    public TaskCardViewModel? FindCardById(string entryId)
    {
        if (string.IsNullOrEmpty(entryId))
        {
            return null;
        }

        return _cardsById.TryGetValue(entryId, out var card) ? card : null;
    }

    // Whether the model holds this id, whether or not a card was built for it.
    public bool KnowsTask(string entryId)
    {
        return !string.IsNullOrEmpty(entryId) && _taskIndexById.ContainsKey(entryId);
    }

    // Takes the task out of the model and the card's rows out of every column.
    public TaskCardViewModel? RemoveCardById(string entryId)
    {
        if (string.IsNullOrEmpty(entryId))
        {
            return null;
        }

        // Falls back to scanning built cards, since those cards may not be in the map. The removal
        // below runs even when no card is found, and the card returned may then be null.
        var card = FindCardById(entryId)
                   ?? GetAllCards().FirstOrDefault(c =>
                       string.Equals(c?.Source?.Id, entryId, StringComparison.OrdinalIgnoreCase));

        RemoveTasks(new[] { entryId });
        return card;
    }

    /// <summary>
    /// Returns the card with its placement before and after the update. A null task gives a null
    /// card and no placements.
    /// </summary>
    public (TaskCardViewModel card, TaskPlacement? oldPlacement, TaskPlacement? newPlacement) UpsertCard(
        OutlookTask task,
        bool isOutOfTime,
        bool requiresConfirmation,
        bool isFullyScheduled,
        IReadOnlyDictionary<string, Brush> categoryBrushes)
    {
        if (task is null)
        {
            return (null!, null, null);
        }

        // The model is updated before any card work, so the placement below routes from the new
        // task data.
        UpsertTaskModel(task);

        TaskCardViewModel card;
        TaskPlacement? oldPlacement = null;
        var isNewCard = false;

        if (!string.IsNullOrEmpty(task.Id) && _cardsById.TryGetValue(task.Id, out var existingCard))
        {
            card = existingCard;
            // The old placement is read before the refresh, while the card still sits where the
            // previous data put it.
            oldPlacement = LocateCard(existingCard);
            card.RefreshFrom(
                task,
                categoryBrushes ?? _categoryBrushes,
                isOutOfTime,
                requiresConfirmation,
                isFullyScheduled);
        }
        else
        {
            // A new card starts completed only when the task's status is complete, and is
            // registered when the task has an id.
            card = new TaskCardViewModel(
                task,
                isOutOfTime,
                categoryBrushes ?? _categoryBrushes,
                completed: (OlTaskStatus)task.Status == OlTaskStatus.olTaskComplete,
                requiresConfirmation: requiresConfirmation,
                isFullyScheduled: isFullyScheduled);
            if (!string.IsNullOrEmpty(task.Id))
            {
                _cardsById[task.Id] = card;
            }
            isNewCard = true;
        }

        // Placed before the visibility and alert recompute below, which then applies
        // to the card where it landed.
        var newPlacement = UpdateCardPlacement(card, task.Id, true, isNewCard);

        // Base visibility and the alert filter are applied here, after placement, because the
        // deferred call above skipped them.
        card.SetBaseVisibility(MatchesAccountFilter(card) && MatchesCategoryFilter(card.Source?.Category));
        ApplyAlertFilter(card);
        UpdateColumnCounts(false);
        return (card, oldPlacement, newPlacement);
    }

    // Where a built card's row sits in its column, or null when no column holds it.
    public TaskPlacement? LocateCard(TaskCardViewModel card)
    {
        if (card is null)
        {
            return null;
        }

        // Looked up by item, so only a card that the source itself holds is found; a transient
        // card of equal data is not.
        var index = BacklogSource.IndexOf(card);
        if (index >= 0)
        {
            return new TaskPlacement(TaskBoardColumn.Backlog, index);
        }

        index = ScheduledSource.IndexOf(card);
        if (index >= 0)
        {
            // Not Started and In Progress placements carry the card's due group; the Waiting
            // placement below does not.
            return new TaskPlacement(TaskBoardColumn.Scheduled, index, card.DueGroup);
        }

        index = InProgressSource.IndexOf(card);
        if (index >= 0)
        {
            return new TaskPlacement(TaskBoardColumn.InProgress, index, card.DueGroup);
        }

        index = WaitingSource.IndexOf(card);
        if (index >= 0)
        {
            return new TaskPlacement(TaskBoardColumn.Waiting, index);
        }

        index = DoneSource.IndexOf(card);
        if (index >= 0)
        {
            return new TaskPlacement(TaskBoardColumn.Done, index);
        }

        return null;
    }

    /// <summary>
    /// The key comes from the caller, then the current selection, then the All key. With no account
    /// or the All account, categories come from every account.
    /// </summary>
    private void RefreshCategoriesForAccount(string? desiredCategoryKey)
    {
        var previousKey = desiredCategoryKey ?? SelectedCategory?.Name ?? AllCategoriesKey;
        var accountEntryId = SelectedAccount is { IsAll: false, EntryId: { } id } ? id : null;
        var rebuilt = BuildCategoryOptions(accountEntryId);

        // What the picker should show once the rebuild is applied; the rows are not
        // replaced when they already say the same.
        var wanted = rebuilt.FirstOrDefault(c =>
                         string.Equals(c.Name, previousKey, StringComparison.OrdinalIgnoreCase))
                     ?? rebuilt.FirstOrDefault(c => c.IsAll)
                     ?? rebuilt.FirstOrDefault();

        // BuildCategoryOptions always returns at least the All and No Category rows, so wanted is
        // never null here.
        if (SameOptions(rebuilt) && SameSelection(wanted))
        {
            // Same categories, same selection: nothing to do.
            return;
        }

        // The rows are replaced in full, and the selection is then matched by name among the new
        // rows, so SelectedCategory always points at an object in Categories.
        Categories.Clear();
        foreach (var option in rebuilt)
        {
            Categories.Add(option);
        }

        var applied = Categories.FirstOrDefault(c =>
                          string.Equals(c.Name, wanted?.Name, StringComparison.OrdinalIgnoreCase))
                      ?? Categories.FirstOrDefault(c => c.IsAll)
                      ?? Categories.FirstOrDefault();

        SelectedCategory = applied;
    }

    /// <summary>
    /// Order matters, and the compare is ordinal: the same names in another order, or in another
    /// letter case, count as different.
    /// </summary>
    private bool SameOptions(List<CategoryOption> rebuilt)
    {
        if (rebuilt.Count != Categories.Count)
        {
            return false;
        }

        for (var i = 0; i < rebuilt.Count; i++)
        {
            var current = Categories[i];
            var next = rebuilt[i];
            if (!string.Equals(current.Name, next.Name, StringComparison.Ordinal)
                || !string.Equals(current.DisplayName, next.DisplayName, StringComparison.Ordinal)
                || current.IsAll != next.IsAll
                || current.IsNoCategory != next.IsNoCategory)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Names are compared ordinally, so "work" against "Work" counts as a different selection and
    /// leads to a rebuild.
    /// </summary>
    private bool SameSelection(CategoryOption? wanted)
    {
        if (wanted is null)
        {
            return SelectedCategory is null;
        }

        if (SelectedCategory is null)
        {
            return false;
        }

        return string.Equals(SelectedCategory.Name, wanted.Name, StringComparison.Ordinal);
    }

    private List<CategoryOption> BuildCategoryOptions(string? accountEntryId)
    {
        // Case-insensitive and sorted, so "Work" and "work" collapse into one option, spelled as
        // first added.
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        // With no account, every account's categories and every brush key are offered. With an
        // account, only that account's names; an account with no entry gives just All and No
        // Category.
        if (string.IsNullOrEmpty(accountEntryId))
        {
            foreach (var list in _accountCategoryNames.Values)
            {
                names.UnionWith(list);
            }

            foreach (var key in _categoryBrushes.Keys)
            {
                if (!string.IsNullOrWhiteSpace(key))
                {
                    names.Add(key.Trim());
                }
            }
        }
        else if (_accountCategoryNames.TryGetValue(accountEntryId, out var accountCategories))
        {
            names.UnionWith(accountCategories);
        }

        // The All and No Category rows use the red category brush when the cache has one, else the
        // fallback brush.
        var defaultBrush = AgendaWindow.CategoryBrushCache.TryGetValue(OlCategoryColor.olCategoryColorRed, out var brush)
            ? brush
            : AgendaWindow.FallbackCategoryBrush;

        // The order is fixed: All first, then the names sorted, then No Category last. Two names,
        // for example, give four options.
        var options = new List<CategoryOption>(names.Count + 2)
        {
            new(AllCategoriesKey, AllCategoriesLabel, defaultBrush, isAll: true)
        };

        foreach (var name in names)
        {
            options.Add(new CategoryOption(name, name, TaskCardViewModel.ResolveCategoryBrush(name, _categoryBrushes)));
        }

        options.Add(new CategoryOption(NoCategoryKey, NoCategoryLabel, defaultBrush, isNoCategory: true));

        return options;
    }

    /// <summary>
    /// Only built cards are touched; rows not yet built get their visibility from the builder when
    /// a source builds them.
    /// </summary>
    private void UpdateBaseVisibilityForAllCards()
    {
        foreach (var card in GetAllCards())
        {
            var baseVisible = MatchesAccountFilter(card) && MatchesCategoryFilter(card.Source?.Category);
            card.SetBaseVisibility(baseVisible);
        }

    }

    /// <summary>
    /// Replaces the whole model: nulls are dropped, the id index is rebuilt, and then every column
    /// is rebuilt. A null list empties the board.
    /// </summary>
    public void SetTasks(IReadOnlyList<OutlookTask> tasks)
    {
        _allTasks = tasks is null
            ? new List<OutlookTask>()
            : tasks.Where(t => t is not null).ToList();
        ReindexTasks();
        RefreshColumns();
    }

    private void ReindexTasks()
    {
        // For a repeated id, the later position wins: for A, B, A' where A' has A's id, the id
        // maps to 2.
        _taskIndexById.Clear();
        for (var i = 0; i < _allTasks.Count; i++)
        {
            var id = _allTasks[i]?.Id;
            if (!string.IsNullOrEmpty(id))
            {
                _taskIndexById[id!] = i;
            }
        }
    }

    /// <summary>
    /// Inside a bulk scope each call only marks its column, and EndBulkUpdate rebuilds them later.
    /// </summary>
    public void RefreshColumns()
    {
        RebuildBacklog();
        RebuildDone();
        RebuildScheduled();
        RebuildInProgress();
        RebuildWaiting();
    }

    /// <summary>
    /// A task without an id is left out of the model. A known id replaces the task at its old
    /// position, and an unknown one is appended and indexed.
    /// </summary>
    private void UpsertTaskModel(OutlookTask? task)
    {
        if (string.IsNullOrEmpty(task?.Id))
        {
            return;
        }

        if (_taskIndexById.TryGetValue(task!.Id, out var index))
        {
            if (!ReferenceEquals(_allTasks[index], task))
            {
                _allTasks[index] = task;
            }

            return;
        }

        _taskIndexById[task.Id] = _allTasks.Count;
        _allTasks.Add(task);
    }

    // Follows a task whose entry id changed under the old one: moves the model, the
    // card map and every column's key to the new id and returns it, or null when the
    // id did not change. A task that already sits under the new id drops the older copy.
    public string? FollowIdChange(string oldId)
    {
        if (string.IsNullOrEmpty(oldId) || !_taskIndexById.TryGetValue(oldId, out var index))
        {
            return null;
        }

        // Guards against an index that no longer fits the list.
        if (index < 0 || index >= _allTasks.Count)
        {
            return null;
        }

        // Reads the id that the task object now reports: the task under the old key has changed
        // its own Id.
        var newId = _allTasks[index]?.Id;
        if (string.IsNullOrEmpty(newId) || string.Equals(oldId, newId, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A duplicate means another entry already holds the new id. This copy is then dropped, and
        // the whole index rebuilt because the positions shift.
        var duplicate = _taskIndexById.TryGetValue(newId!, out var existingIndex) && existingIndex != index;
        if (duplicate)
        {
            _allTasks.RemoveAt(index);
            ReindexTasks();
        }
        else
        {
            RekeyTaskModel(oldId, newId);
        }

        // The card moves to the new id unless one is already registered there; in that case the
        // card under the old id just leaves the map.
        if (_cardsById.TryGetValue(oldId, out var card))
        {
            _cardsById.Remove(oldId);
            if (!_cardsById.ContainsKey(newId!))
            {
                _cardsById[newId!] = card;
            }
        }

        // Every source renames its key, and the grouped columns also move their GroupOf entry, so
        // later removals find the rows.
        BacklogSource.Rekey(oldId, newId);
        DoneSource.Rekey(oldId, newId);
        RekeyGrouped(_scheduled, oldId, newId!);
        RekeyGrouped(_inProgress, oldId, newId!);
        RekeyGrouped(_waiting, oldId, newId!);

        // With a duplicate dropped from the model, every column is rebuilt so no row points at the
        // removed copy.
        if (duplicate)
        {
            RefreshColumns();
        }

        return newId;
    }

    private static void RekeyGrouped(GroupedColumn column, string oldId, string newId)
    {
        column.Source.Rekey(oldId, newId);
        if (column.GroupOf.TryGetValue(oldId, out var group))
        {
            column.GroupOf.Remove(oldId);
            column.GroupOf[newId] = group;
        }
    }

    /// <summary>
    /// Moves an index entry from the old id to the new one; with no new id, the old entry is simply
    /// dropped.
    /// </summary>
    private void RekeyTaskModel(string? oldId, string? newId)
    {
        if (string.IsNullOrEmpty(oldId) || !_taskIndexById.TryGetValue(oldId!, out var index))
        {
            return;
        }

        _taskIndexById.Remove(oldId!);
        if (!string.IsNullOrEmpty(newId))
        {
            _taskIndexById[newId!] = index;
        }
    }

    /// <summary>
    /// Empty ids are ignored, and a set of only empty ids is a no-op. Ids that the model does not
    /// hold still have their cards and rows removed.
    /// </summary>
    public void RemoveTasks(ICollection<string> entryIds)
    {
        if (entryIds is null || entryIds.Count == 0)
        {
            return;
        }

        var gone = new HashSet<string>(entryIds.Where(id => !string.IsNullOrEmpty(id)), StringComparer.OrdinalIgnoreCase);
        if (gone.Count == 0)
        {
            return;
        }

        // RemoveAll returns how many were taken out; the index is only rebuilt when that is above
        // zero.
        if (_allTasks.RemoveAll(task => task?.Id is not null && gone.Contains(task.Id)) > 0)
        {
            ReindexTasks();
        }

        foreach (var id in gone)
        {
            _cardsById.Remove(id);
            // Passing false removes the rows without keeping their cards, since the tasks are
            // gone.
            RemoveFromColumns(id, false);
        }

        UpdateColumnCounts(false);
    }

    /// <summary>
    /// Holds the active, dateless tasks that pass the filter, sorted by title then id, and
    /// recomputes the Backlog indicators from that list. Inside a bulk scope it only marks Backlog.
    /// </summary>
    public void RebuildBacklog(BoardTaskFilter? filter = null)
    {
        if (IsBulkUpdating)
        {
            _bulkTouchedBacklog = true;
            return;
        }

        // The rebuild-everything callers pass one filter so all columns use the same one; a single
        // rebuild makes its own.
        filter ??= CurrentFilter();
        var held = new List<OutlookTask>();
        foreach (var task in _allTasks)
        {
            if (IsBacklogTask(task) && filter.Matches(task))
            {
                held.Add(task);
            }
        }

        held.Sort(CompareBacklogTasks);
        BacklogSource.Apply(held);
        UpdateBacklogIndicators(held, filter);
    }

    public void RebuildScheduled(BoardTaskFilter? filter = null)
    {
        Rebuild(_scheduled, filter);
    }

    public void RebuildInProgress(BoardTaskFilter? filter = null)
    {
        Rebuild(_inProgress, filter);
    }

    public void RebuildWaiting(BoardTaskFilter? filter = null)
    {
        Rebuild(_waiting, filter);
    }

    /// <summary>
    /// Stops the watch, and logs only rebuilds of 5 ms or more.
    /// </summary>
    private static void ReportRebuild(string column, Stopwatch watch, int rows)
    {
        watch.Stop();
        if (watch.ElapsedMilliseconds < 5)
        {
            return;
        }

        Logger.LogInfo("Task Board timing: rebuilding " + column + " took " + $"{watch.ElapsedMilliseconds}ms for {rows} row(s).");
    }

    // Not Started holds every active status that is neither in progress nor waiting.
    private static bool IsActiveStatus(OutlookTask? task, OlTaskStatus wanted)
    {
        if (task is null)
        {
            return false;
        }

        // Any status value other than in progress, waiting or complete counts as not started.
        var status = (OlTaskStatus)task.Status;
        if (status == OlTaskStatus.olTaskComplete)
        {
            return false;
        }

        if (wanted == OlTaskStatus.olTaskNotStarted)
        {
            return status != OlTaskStatus.olTaskInProgress && status != OlTaskStatus.olTaskWaiting;
        }

        return status == wanted;
    }

    // Rebuilds a grouped column from the model: a header row per group, followed by
    // its sorted tasks when the group is expanded.
    private void Rebuild(GroupedColumn column, BoardTaskFilter? filter = null)
    {
        // Inside a bulk scope the column is only marked; EndBulkUpdate rebuilds it once.
        if (IsBulkUpdating)
        {
            column.TouchedInBulk = true;
            return;
        }

        var watch = Stopwatch.StartNew();
        filter ??= CurrentFilter();
        // The groups are filled from the whole model, collapsed groups included, so the counts and
        // Held cover every task that passes the filter.
        var byGroup = GroupedColumn.EmptyGroups();
        var groupOf = new Dictionary<string, TaskDueGroup>(StringComparer.OrdinalIgnoreCase);
        foreach (var task in _allTasks)
        {
            if (column.BelongsHere(task) && filter.Matches(task))
            {
                byGroup[AgendaWindow.DetermineGroup(task)].Add(task);
            }
        }

        var rows = new List<BoardRow>();
        foreach (var group in DueGroupOrder)
        {
            var tasks = byGroup[group];
            // A header is added for every group, empty ones included. Today with 2 tasks expanded
            // and Later with 1 collapsed gives 7 rows: Today's header, its 2 tasks, then the 4
            // other headers.
            rows.Add(BoardRow.Header(group));
            tasks.Sort(column.Comparison);
            foreach (var task in tasks)
            {
                // The id map covers collapsed groups too, so RemoveFromGrouped can find a task
                // that has no row.
                if (!string.IsNullOrEmpty(task?.Id))
                {
                    groupOf[task.Id] = group;
                }
            }

            if (column.IsExpanded(group))
            {
                foreach (var task in tasks)
                {
                    rows.Add(BoardRow.For(task, group));
                }
            }
        }

        // The model is replaced before the rows, so the header refresh below reads the new counts.
        column.Replace(byGroup, groupOf);
        column.Source.Apply(rows);
        foreach (var group in DueGroupOrder)
        {
            RefreshHeader(column, group);
        }

        ReportRebuild(column.Name, watch, rows.Count);
    }

    /// <summary>
    /// Only a header that the source has already built is updated; a header not yet built has
    /// nothing to refresh.
    /// </summary>
    private static void RefreshHeader(GroupedColumn column, TaskDueGroup group)
    {
        if (!column.Source.TryGetBuilt(BoardRow.HeaderKey(group), out var built))
        {
            return;
        }

        if (built is not BoardGroupHeaderViewModel header)
        {
            return;
        }

        header.Count = column.ByGroup[group].Count;
        header.IsExpanded = column.IsExpanded(group);
    }

    // Takes the task out of every column and inserts it, in sort order, into the one
    // its status and dates put it in, if the filters let it show.
    private TaskPlacement? PlaceTask(OutlookTask? task, TaskCardViewModel? card)
    {
        var id = task?.Id;
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        // The task first leaves every column, so a status change cannot leave it in two columns.
        RemoveFromColumns(id!, card is not null);
        TaskPlacement? placement = null;
        // The full current filter, search and alert mode included. A task that fails it leaves
        // every column and gets no placement.
        if (CurrentFilter().Matches(task))
        {
            // The checks run in this order: complete, waiting, in progress, no due date, and
            // otherwise Not Started, matching IsBacklogTask and the columns' BelongsHere tests.
            var status = (OlTaskStatus)task!.Status;
            if (status == OlTaskStatus.olTaskComplete)
            {
                // A completed task goes to Done only inside the selected timeframe; outside it, no
                // column takes it.
                if (IsInDoneWindow(task, SelectedTimeframe?.GetRange()))
                {
                    placement = InsertFlat(TaskBoardColumn.Done, DoneSource, task, CompareDoneTasks, card);
                }
            }
            else if (status == OlTaskStatus.olTaskWaiting)
            {
                placement = InsertGrouped(_waiting, task, card);
            }
            else if (status == OlTaskStatus.olTaskInProgress)
            {
                placement = InsertGrouped(_inProgress, task, card);
            }
            else if (!BoardTaskFilter.HasDueDate(task))
            {
                placement = InsertFlat(TaskBoardColumn.Backlog, BacklogSource, task, CompareBacklogTasks, card);
            }
            else
            {
                placement = InsertGrouped(_scheduled, task, card);
            }
        }

        // Each source is then given the id through ForgetIfAbsent, the columns that do not hold it
        // included.
        BacklogSource.ForgetIfAbsent(id);
        DoneSource.ForgetIfAbsent(id);
        _scheduled.Source.ForgetIfAbsent(id);
        _inProgress.Source.ForgetIfAbsent(id);
        _waiting.Source.ForgetIfAbsent(id);
        return placement;
    }

    private void RemoveFromColumns(string id, bool keepCard)
    {
        if (string.IsNullOrEmpty(id))
        {
            return;
        }

        BacklogSource.RemoveKey(id, keepCard);
        DoneSource.RemoveKey(id, keepCard);
        RemoveFromGrouped(_scheduled, id, keepCard);
        RemoveFromGrouped(_inProgress, id, keepCard);
        RemoveFromGrouped(_waiting, id, keepCard);
    }

    private static void RemoveFromGrouped(GroupedColumn column, string id, bool keepCard)
    {
        // The row goes first. A task that is not in GroupOf ends there, since the column's model
        // never held it.
        column.Source.RemoveKey(id, keepCard);
        if (!column.GroupOf.TryGetValue(id, out var group))
        {
            return;
        }

        column.GroupOf.Remove(id);
        var tasks = column.ByGroup[group];
        var index = tasks.FindIndex(t => string.Equals(t?.Id, id, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            tasks.RemoveAt(index);
        }

        // The model list was edited in place, so the memo is cleared and the group's header count
        // refreshed.
        column.Invalidate();
        RefreshHeader(column, group);
    }

    private static TaskPlacement InsertFlat(
        TaskBoardColumn column,
        VirtualizingItemSource<OutlookTask, TaskCardViewModel> source,
        OutlookTask task,
        Comparison<OutlookTask> comparison,
        TaskCardViewModel? card)
    {
        // Inserted at its sorted place in the column's models; the index returned is the row it
        // landed on.
        var index = SortedIndex(source.Models, task, comparison);
        source.Insert(index, task, card);
        return new TaskPlacement(column, index);
    }

    private TaskPlacement? InsertGrouped(GroupedColumn column, OutlookTask task, TaskCardViewModel? card)
    {
        // The task is added to its group's model list even when the group is collapsed, so the
        // count and Held include it.
        var group = AgendaWindow.DetermineGroup(task);
        var tasks = column.ByGroup[group];
        var position = SortedIndex(tasks, task, column.Comparison);
        tasks.Insert(position, task);
        column.GroupOf[task.Id] = group;
        column.Invalidate();
        RefreshHeader(column, group);
        // A collapsed group has no task rows, so the task is in the model but not drawn, and there
        // is no placement.
        if (!column.IsExpanded(group))
        {
            return null;
        }

        // With no header row, the rows do not match the model, so the column is rebuilt in full
        // and the task looked up again.
        var headerIndex = column.Source.IndexOfKey(BoardRow.HeaderKey(group));
        if (headerIndex < 0)
        {
            Rebuild(column);
            var rebuiltIndex = column.Source.IndexOfKey(task.Id);
            if (rebuiltIndex < 0)
            {
                return null;
            }

            return new TaskPlacement(column.Column, rebuiltIndex, group);
        }

        // The group's rows are its model list in order, right after its header. A header at row 4
        // and position 2 in the group give row 7.
        var index = headerIndex + 1 + position;
        column.Source.Insert(index, BoardRow.For(task, group), card);
        return new TaskPlacement(column.Column, index, group);
    }

    /// <summary>
    /// Lower bound: the first index whose item does not compare below the task, so an equal item
    /// stays ahead of it. In [1,3,3,5], inserting 3 gives 1.
    /// </summary>
    private static int SortedIndex(IReadOnlyList<OutlookTask> list, OutlookTask task, Comparison<OutlookTask> comparison)
    {
        var low = 0;
        var high = list.Count;
        while (low < high)
        {
            // Halving the distance avoids the overflow that low + high could hit.
            var middle = low + ((high - low) >> 1);
            if (comparison(list[middle], task) < 0)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        return low;
    }

    /// <summary>
    /// No timeframe lets every completed task in. With a timeframe, a task with no completion date
    /// is left out, and the range includes its start but not its end.
    /// </summary>
    private static bool IsInDoneWindow(OutlookTask? task, (DateTime, DateTime)? window)
    {
        if (!window.HasValue)
        {
            return true;
        }

        var completed = task?.DateCompleted;
        if (!completed.HasValue)
        {
            return false;
        }

        return completed.Value >= window.Value.Item1 && completed.Value < window.Value.Item2;
    }

    // A grouped column's tasks as cards, one section per non-empty due group.
    public IEnumerable<(string, IEnumerable<TaskCardViewModel>)> GetGroupSections(TaskBoardColumn column)
    {
        // Backlog and Done have no groups, so they yield nothing.
        var source = column == TaskBoardColumn.Scheduled ? ScheduledSource
            : column == TaskBoardColumn.InProgress ? InProgressSource
            : column == TaskBoardColumn.Waiting ? WaitingSource
            : null;
        if (source is null)
        {
            yield break;
        }

        var byGroup = new Dictionary<TaskDueGroup, List<TaskCardViewModel>>();
        foreach (var group in DueGroupOrder)
        {
            byGroup[group] = new List<TaskCardViewModel>();
        }

        foreach (var task in GetTasksForColumn(column))
        {
            if (task is null)
            {
                continue;
            }

            // Transient cards are not registered anywhere and are built each time the sequence is
            // walked.
            var card = FindBuiltCard(source, task.Id) ?? BuildTransientCard(task, false);
            // The group is recomputed from the task now, not read from GroupOf.
            byGroup[AgendaWindow.DetermineGroup(task)].Add(card);
        }

        foreach (var group in DueGroupOrder)
        {
            if (byGroup[group].Count > 0)
            {
                yield return (FormatDueGroup(group), byGroup[group]);
            }
        }
    }

    /// <summary>
    /// Flat columns give a copy of their models. Grouped columns give the cached Held list itself,
    /// collapsed groups included, as filtered at the last rebuild.
    /// </summary>
    public IReadOnlyList<OutlookTask> GetTasksForColumn(TaskBoardColumn column)
    {
        switch (column)
        {
            case TaskBoardColumn.Backlog:
                return new List<OutlookTask>(BacklogSource.Models);
            case TaskBoardColumn.Done:
                return new List<OutlookTask>(DoneSource.Models);
            case TaskBoardColumn.Scheduled:
                return _scheduled.Held;
            case TaskBoardColumn.InProgress:
                return _inProgress.Held;
            case TaskBoardColumn.Waiting:
                return _waiting.Held;
            default:
                return Array.Empty<OutlookTask>();
        }
    }

    /// <summary>
    /// For grouped columns this counts tasks in collapsed groups too, not just drawn rows.
    /// </summary>
    private int CountTasks(TaskBoardColumn column)
    {
        return GetTasksForColumn(column).Count;
    }

    /// <summary>
    /// Each flag goes true on the first task that shows it, and the scan stops once all three are
    /// found. Amber here means the task id is in the review set.
    /// </summary>
    private void SetGroupedIndicators(
        TaskBoardColumn column,
        Action<bool> overdue,
        Action<bool> missingDuration,
        Action<bool> amber)
    {
        var hasOverdue = false;
        var hasMissingDurations = false;
        var hasAmber = false;
        var today = DateTime.Today;
        foreach (var task in GetTasksForColumn(column))
        {
            if (task is null)
            {
                continue;
            }

            if (!hasOverdue && BoardTaskFilter.IsOverdue(task, today)) hasOverdue = true;
            if (!hasMissingDurations && BoardTaskFilter.IsDurationMissing(task)) hasMissingDurations = true;
            if (!hasAmber && _reviewIds.Contains(task.Id ?? string.Empty)) hasAmber = true;
            if (hasOverdue && hasMissingDurations && hasAmber) break;
        }

        overdue(hasOverdue);
        missingDuration(hasMissingDurations);
        amber(hasAmber);
    }

    // Builds a grouped column's row: a header for a group, a card for a task.
    private object BuildRow(BoardRow row)
    {
        if (row is null)
        {
            return null!;
        }

        // A new header view model per build, carrying the group and its label; RefreshHeader sets
        // its count and expansion later.
        if (row.IsHeader)
        {
            return new BoardGroupHeaderViewModel(row.Group, FormatDueGroup(row.Group));
        }

        // A card built here is never completed, since grouped columns hold only active tasks. It
        // is visible, because a row only exists once the filters let the task in, and it is not
        // added to _cardsById.
        var id = row.Task.Id ?? string.Empty;
        var card = new TaskCardViewModel(
            row.Task,
            _outOfTimeIds.Contains(id),
            _categoryBrushes,
            false,
            _reviewIds.Contains(id),
            _fullyScheduledIds.Contains(id));
        card.SetDueGroup(row.Group);
        // A card with a missing duration stays visible whatever the alert filter says.
        card.SetAlertVisibilityOverride(card.IsDurationMissing);
        card.SetBaseVisibility(true);
        return card;
    }

    /// <summary>
    /// Backlog and Done have no groups, so toggling them does nothing.
    /// </summary>
    public void ToggleGroup(TaskBoardColumn column, TaskDueGroup group)
    {
        var expansion = column switch
        {
            TaskBoardColumn.Waiting => WaitingGroupExpansionStates,
            TaskBoardColumn.InProgress => InProgressGroupExpansionStates,
            TaskBoardColumn.Scheduled => ScheduledGroupExpansionStates,
            _ => null
        };
        if (expansion is null)
        {
            return;
        }

        // A group with no entry counts as expanded, so its first toggle collapses it.
        var expanded = !expansion.TryGetValue(group, out var current) || current;
        expansion[group] = !expanded;
        if (column == TaskBoardColumn.Scheduled)
        {
            RebuildScheduled();
            return;
        }

        if (column == TaskBoardColumn.InProgress)
        {
            RebuildInProgress();
            return;
        }

        RebuildWaiting();
    }

    // Where a task's row sits now, or null when no column holds a row for it. A task
    // in a collapsed group has its group expanded so that its row can be found.
    public TaskPlacement? LocateTask(string taskId)
    {
        if (string.IsNullOrEmpty(taskId))
        {
            return null;
        }

        // The flat columns are searched first, then the grouped ones in the order Not Started, In
        // Progress, Waiting.
        var index = BacklogSource.IndexOfKey(taskId);
        if (index >= 0)
        {
            return new TaskPlacement(TaskBoardColumn.Backlog, index);
        }

        index = DoneSource.IndexOfKey(taskId);
        if (index >= 0)
        {
            return new TaskPlacement(TaskBoardColumn.Done, index);
        }

        return LocateInGrouped(TaskBoardColumn.Scheduled, ScheduledSource, ScheduledGroupExpansionStates, taskId)
               ?? LocateInGrouped(TaskBoardColumn.InProgress, InProgressSource, InProgressGroupExpansionStates, taskId)
               ?? LocateInGrouped(TaskBoardColumn.Waiting, WaitingSource, WaitingGroupExpansionStates, taskId);
    }

    private TaskPlacement? LocateInGrouped(
        TaskBoardColumn column,
        VirtualizingItemSource<BoardRow, object> source,
        Dictionary<TaskDueGroup, bool> expansion,
        string taskId)
    {
        var index = source.IndexOfKey(taskId);
        // The row's own group is returned; a header row never shares a task's key.
        if (index >= 0)
        {
            var row = source.Models[index];
            return new TaskPlacement(column, index, row?.Group);
        }

        // No row: the task's group may be collapsed. If the column holds the task,
        // expand its group, rebuild the column and look again.
        OutlookTask? task = null;
        // Searches the filtered model, so a task hidden by the filters is not revealed this way.
        foreach (var candidate in GetTasksForColumn(column))
        {
            if (string.Equals(candidate?.Id, taskId, StringComparison.OrdinalIgnoreCase))
            {
                task = candidate;
                break;
            }
        }

        if (task is null)
        {
            return null;
        }

        var group = AgendaWindow.DetermineGroup(task);
        expansion[group] = true;
        // Inside a bulk scope the rebuild only marks the column, so the second lookup fails and
        // null is returned.
        if (column == TaskBoardColumn.Scheduled)
        {
            RebuildScheduled();
        }
        else if (column == TaskBoardColumn.InProgress)
        {
            RebuildInProgress();
        }
        else
        {
            RebuildWaiting();
        }

        index = source.IndexOfKey(taskId);
        return index >= 0 ? new TaskPlacement(column, index, group) : null;
    }

    /// <summary>
    /// The source is passed as object so one helper serves both source types; a grouped source's
    /// built item may be a header, which gives null.
    /// </summary>
    private TaskCardViewModel? FindBuiltCard(object source, string id)
    {
        if (string.IsNullOrEmpty(id))
        {
            return null;
        }

        if (source is VirtualizingItemSource<OutlookTask, TaskCardViewModel> flat)
        {
            return flat.TryGetBuilt(id, out var card) ? card : null;
        }

        if (source is VirtualizingItemSource<BoardRow, object> grouped)
        {
            return grouped.TryGetBuilt(id, out var built) ? built as TaskCardViewModel : null;
        }

        return null;
    }

    // A card for a task whose row has not been built.
    private TaskCardViewModel BuildTransientCard(OutlookTask task, bool completed)
    {
        var id = task.Id ?? string.Empty;
        return new TaskCardViewModel(
            task,
            _outOfTimeIds.Contains(id),
            _categoryBrushes,
            completed: completed,
            requiresConfirmation: _reviewIds.Contains(id),
            isFullyScheduled: _fullyScheduledIds.Contains(id));
    }

    /// <summary>
    /// Only cards already built; rows not yet built do not appear. With visibleOnly, cards whose
    /// IsVisible is false are left out.
    /// </summary>
    public IEnumerable<TaskCardViewModel> GetCardsForColumn(TaskBoardColumn column, bool visibleOnly)
    {
        var cards = column switch
        {
            TaskBoardColumn.Done => DoneSource.BuiltItems,
            TaskBoardColumn.Waiting => WaitingSource.BuiltItems.OfType<TaskCardViewModel>(),
            TaskBoardColumn.InProgress => InProgressSource.BuiltItems.OfType<TaskCardViewModel>(),
            TaskBoardColumn.Scheduled => ScheduledSource.BuiltItems.OfType<TaskCardViewModel>(),
            TaskBoardColumn.Backlog => BacklogSource.BuiltItems,
            _ => Enumerable.Empty<TaskCardViewModel>()
        };

        return visibleOnly ? cards.Where(c => c.IsVisible) : cards;
    }

    /// <summary>
    /// Removes the id from the review set so later rebuilds and indicator scans no longer count it
    /// as amber. Nothing is recounted here; MarkTasksConfirmed recounts once after its loop.
    /// </summary>
    public void MarkTaskConfirmed(TaskCardViewModel card)
    {
        if (card is null || card.Source?.Id is null)
        {
            return;
        }

        _reviewIds.Remove(card.Source.Id);
        card.UpdateRequiresConfirmation(false);
        ApplyAlertFilter(card);
    }

    public void ClearAlertState(TaskCardViewModel card)
    {
        if (card is null)
        {
            return;
        }

        // A card with no id only has its planning status marked unknown; nothing is recounted.
        if (card.Source?.Id is null)
        {
            card.MarkPlanningStatusUnknown();
            return;
        }

        var id = card.Source.Id;
        var changed = false;
        // All three sets are tried, and changed records whether any of them held the id.
        if (_outOfTimeIds.Remove(id)) changed = true;
        if (_reviewIds.Remove(id)) changed = true;
        if (_fullyScheduledIds.Remove(id)) changed = true;

        // A card in none of the sets is left as it was.
        if (!changed)
        {
            return;
        }

        card.MarkPlanningStatusUnknown();
        card.SetAlertVisibilityOverride(false);
        ApplyAlertFilter(card);
        UpdateColumnCounts(false);
    }

    public void MarkTasksConfirmed(IEnumerable<TaskCardViewModel> cards)
    {
        if (cards is null)
        {
            return;
        }

        foreach (var card in cards)
        {
            MarkTaskConfirmed(card);
        }

        UpdateColumnCounts(false);
    }

    /// <summary>
    /// Applies the current mode and search to one card without touching any column.
    /// </summary>
    public void ApplyAlertFilter(TaskCardViewModel card)
    {
        if (card is null)
        {
            return;
        }

        var mode = _selectedAlertFilter?.Mode ?? AlertFilterMode.All;
        card.ApplyAlertFilter(mode, _searchText);
    }

    private void ApplyAlertFilterToAllCards(bool reshapeColumns = true)
    {
        // Reshaping rebuilds every column with the current filter; then every built
        // card re-applies the alert filter and search.
        if (reshapeColumns)
        {
            var filter = CurrentFilter();
            RebuildBacklog(filter);
            RebuildDone(filter);
            RebuildScheduled(filter);
            RebuildInProgress(filter);
            RebuildWaiting(filter);
        }

        // Runs after the rebuild, so it also covers cards the rebuild built. It counts and logs
        // every pass, with no time threshold.
        var sw = Stopwatch.StartNew();
        var count = 0;
        var mode = _selectedAlertFilter?.Mode ?? AlertFilterMode.All;
        foreach (var card in GetAllCards())
        {
            count++;
            card.ApplyAlertFilter(mode, _searchText);
        }
        UpdateColumnCounts(false);
        sw.Stop();
        Logger.LogInfo($"Task Board timing: alert-filter pass over {count} cards took "
                       + $"{sw.ElapsedMilliseconds} ms"
                       + (reshapeColumns ? ", columns reshaped." : ", columns left alone."));
    }

    /// <summary>
    /// Only the stored brushes change; cards and categories pick them up on their next refresh or
    /// rebuild.
    /// </summary>
    public void SetCategoryBrushes(IReadOnlyDictionary<string, Brush> categoryBrushes)
    {
        _categoryBrushes = categoryBrushes ?? new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The map is replaced in full: a null input leaves it empty. Entries with an empty key or a
    /// null list are skipped, and blank names are dropped. The picker is not rebuilt here;
    /// RefreshCategories does that.
    /// </summary>
    public void SetAccountCategories(IEnumerable<KeyValuePair<string, IReadOnlyList<OutlookCategoryInfo>>>? categoriesByAccount)
    {
        _accountCategoryNames.Clear();
        if (categoriesByAccount is null)
        {
            return;
        }

        foreach (var pair in categoriesByAccount)
        {
            if (string.IsNullOrEmpty(pair.Key) || pair.Value is null)
            {
                continue;
            }

            _accountCategoryNames[pair.Key] = pair.Value
                .Where(category => !string.IsNullOrWhiteSpace(category?.Name))
                .Select(category => category.Name.Trim())
                .ToList();
        }
    }

    /// <summary>
    /// Only the built cards are refreshed; the columns are not rebuilt, so rows keep the due groups
    /// they were built in until the next rebuild.
    /// </summary>
    public void RefreshForNewDay()
    {
        foreach (var card in GetAllCards())
        {
            card.RefreshForNewDay();
        }

        UpdateColumnCounts(false);
    }

    /// <summary>
    /// A recount is what recomputes the amber and other indicators.
    /// </summary>
    public void RefreshAmberStates()
    {
        UpdateColumnCounts(false);
    }

    /// <summary>
    /// The columns are rebuilt only when the alert mode can change which tasks they hold; otherwise
    /// only the built cards re-apply the filter.
    /// </summary>
    public void RefreshAlertStates()
    {
        ApplyAlertFilterToAllCards(AlertsDecideMembership);
    }

    // Only an alert mode other than "All items" decides which tasks a column holds,
    // so only then does an alert change reshape the columns.
    private bool AlertsDecideMembership => (_selectedAlertFilter?.Mode ?? AlertFilterMode.All) != AlertFilterMode.All;

    public void UpdateAlertStates(
        HashSet<string>? outOfTimeIds,
        HashSet<string>? reviewIds,
        HashSet<string>? fullyScheduledIds)
    {
        _outOfTimeIds = outOfTimeIds is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(outOfTimeIds, StringComparer.OrdinalIgnoreCase);
        _reviewIds = reviewIds is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(reviewIds, StringComparer.OrdinalIgnoreCase);
        _fullyScheduledIds = fullyScheduledIds is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(fullyScheduledIds, StringComparer.OrdinalIgnoreCase);

        // The new states are pushed to every built card before the filter pass, so the pass reads
        // them.
        foreach (var card in GetAllCards())
        {
            if (card is null)
            {
                continue;
            }

            var cardId = card.Source?.Id;
            if (cardId is not null)
            {
                card.SetOutOfTimeState(_outOfTimeIds.Contains(cardId));
                card.UpdateRequiresConfirmation(_reviewIds.Contains(cardId));
                card.SetFullyScheduledState(_fullyScheduledIds.Contains(cardId));
            }
        }

        ApplyAlertFilterToAllCards(AlertsDecideMembership);
    }

    private void UpdateAmberStates()
    {
        // The indicators are read from the column models, not from built cards.
        UpdateBacklogIndicators(BacklogSource.Models, CurrentFilter());
        // Each grouped column is scanned through its Held list, so tasks in collapsed groups count
        // towards the flags.
        SetGroupedIndicators(TaskBoardColumn.Scheduled, v => ScheduledHasOverdue = v,
            v => ScheduledHasMissingDurations = v, v => ScheduledHasAmber = v);
        SetGroupedIndicators(TaskBoardColumn.InProgress, v => InProgressHasOverdue = v,
            v => InProgressHasMissingDurations = v, v => InProgressHasAmber = v);
        SetGroupedIndicators(TaskBoardColumn.Waiting, v => WaitingHasOverdue = v,
            v => WaitingHasMissingDurations = v, v => WaitingHasAmber = v);
        // Done cards are completed tasks - never amber.
        DoneHasAmber = false;
    }

    // A card returning to an active state must drop its Done treatment before the
    // caller re-applies the active one.
    private void PrepareCardForActiveState(TaskCardViewModel card)
    {
        if (card?.Source is null)
        {
            return;
        }

        card.SetCompletionState(false, card.Source.DateCompleted);
        var entryId = card.Source.Id ?? string.Empty;
        card.SetOutOfTimeState(_outOfTimeIds.Contains(entryId));
        card.UpdateRequiresConfirmation(_reviewIds.Contains(entryId));
        card.SetFullyScheduledState(_fullyScheduledIds.Contains(entryId));
    }

    // Inside the scope, rebuilds only mark their column as touched; the end of the
    // outermost scope rebuilds each touched column once and recounts.
    public IDisposable BeginBulkUpdate()
    {
        return new BulkUpdateScope(this);
    }

    private sealed class BulkUpdateScope : IDisposable
    {
        /// <summary>
        /// Cleared on the first Dispose, so disposing the same scope twice lowers the depth only
        /// once.
        /// </summary>
        private TaskBoardViewModel? _owner;

        public BulkUpdateScope(TaskBoardViewModel owner)
        {
            _owner = owner;
            _owner._bulkDepth++;
        }

        public void Dispose()
        {
            var owner = _owner;
            if (owner is null)
            {
                return;
            }

            _owner = null;
            owner._bulkDepth--;
            // Only the outermost scope ends the bulk update. With two nested scopes, the depth
            // goes 1, 2, back to 1 on the inner Dispose, and 0 on the outer one, which rebuilds.
            if (owner._bulkDepth > 0)
            {
                return;
            }

            owner.EndBulkUpdate();
        }
    }

    public bool IsBulkUpdating => _bulkDepth > 0;

    /// <summary>
    /// Runs with the depth already at 0, so the rebuilds below really run. Each flag is cleared
    /// before its rebuild, and the recount comes once at the end.
    /// </summary>
    private void EndBulkUpdate()
    {
        var sw = Stopwatch.StartNew();

        if (_bulkTouchedBacklog)
        {
            _bulkTouchedBacklog = false;
            RebuildBacklog();
        }
        if (_bulkTouchedDone)
        {
            _bulkTouchedDone = false;
            RebuildDone();
        }
        if (_scheduled.TouchedInBulk)
        {
            _scheduled.TouchedInBulk = false;
            RebuildScheduled();
        }
        if (_inProgress.TouchedInBulk)
        {
            _inProgress.TouchedInBulk = false;
            RebuildInProgress();
        }
        if (_waiting.TouchedInBulk)
        {
            _waiting.TouchedInBulk = false;
            RebuildWaiting();
        }

        var total = BacklogSource.Count + ScheduledSource.Count + InProgressSource.Count + WaitingSource.Count + DoneSource.Count;
        UpdateColumnCounts(refreshViews: true);
        sw.Stop();
        // The timing is logged only for boards of more than 500 rows.
        if (total > 500)
        {
            Logger.LogInfo($"Task Board: sorted, refreshed and counted {total:N0} cards in {sw.ElapsedMilliseconds}ms.");
        }
    }

    /// <summary>
    /// Skipped during a bulk update, since EndBulkUpdate recounts. Flat columns count source rows;
    /// grouped columns count their Held tasks, collapsed groups included.
    /// </summary>
    private void UpdateColumnCounts(bool refreshViews = true)
    {
        if (IsBulkUpdating)
        {
            return;
        }

        if (refreshViews)
        {
            RefreshCollectionViews();
        }

        var backlogCount = BacklogSource.Count;
        var scheduledCount = CountTasks(TaskBoardColumn.Scheduled);
        var inProgressCount = CountTasks(TaskBoardColumn.InProgress);
        var waitingCount = CountTasks(TaskBoardColumn.Waiting);
        var completedCount = DoneSource.Count;

        BacklogHeaderText = FormatHeader("Backlog", backlogCount);
        ScheduledHeaderText = FormatHeader("Not Started", scheduledCount);
        InProgressHeaderText = FormatHeader("In Progress", inProgressCount);
        WaitingHeaderText = FormatHeader("Waiting", waitingCount);
        DoneHeaderText = FormatHeader("Done", completedCount);
        BacklogVisibleCount = backlogCount;
        ScheduledVisibleCount = scheduledCount;
        InProgressVisibleCount = inProgressCount;
        WaitingVisibleCount = waitingCount;
        DoneVisibleCount = completedCount;

        UpdateAmberStates();
    }

    private void RefreshCollectionViews()
    {
        // Nothing to refresh: the columns are virtualizing sources, not collection views.
    }

    /// <summary>
    /// The header text is the title alone; count takes no part in it.
    /// </summary>
    private static string FormatHeader(string title, int count)
    {
        return title;
    }

    /// <summary>
    /// Account and category only; search and alert mode are decided by the column filter.
    /// </summary>
    private bool IsCardVisible(TaskCardViewModel card)
    {
        if (card is null)
        {
            return false;
        }

        if (!MatchesAccountFilter(card))
        {
            return false;
        }

        return MatchesCategoryFilter(card.Source?.Category);
    }

    private bool MatchesAccountFilter(TaskCardViewModel card)
    {
        if (card is null)
        {
            return false;
        }

        // No account, the All account, or an account with no entry id lets every card through. A
        // task with no account id never matches a real one.
        if (SelectedAccount is null || SelectedAccount.IsAll || string.IsNullOrEmpty(SelectedAccount.EntryId))
        {
            return true;
        }

        var accountId = card.Source?.AccountEntryId ?? string.Empty;
        return string.Equals(accountId, SelectedAccount.EntryId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// No selection or All lets every task through, and No Category lets through only blank
    /// categories.
    /// </summary>
    private bool MatchesCategoryFilter(string? category)
    {
        if (SelectedCategory is null || SelectedCategory.IsAll)
        {
            return true;
        }

        if (SelectedCategory.IsNoCategory)
        {
            return string.IsNullOrWhiteSpace(category);
        }

        if (string.IsNullOrWhiteSpace(category))
        {
            return false;
        }

        // A task's category field may hold several names. "Work; Home, " splits into Work and
        // Home, so a selected "home" matches it.
        var candidates = category!
            .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim())
            .Where(part => !string.IsNullOrEmpty(part));

        return candidates.Any(part => string.Equals(part, SelectedCategory.Name, StringComparison.OrdinalIgnoreCase));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // Tie-break for cards that match on every other criterion, so the order of such
    // cards does not depend on the order they arrived in.
    private static int CompareByTitleThenId(TaskCardViewModel left, TaskCardViewModel right)
    {
        var result = string.Compare(left.Title, right.Title, StringComparison.OrdinalIgnoreCase);
        return result != 0
            ? result
            : string.Compare(left.Source?.Id, right.Source?.Id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Orders by due group, then due date with a missing date last, then higher priority first,
    /// then title and id. A null card sorts before any card.
    /// </summary>
    private static int CompareScheduledCards(TaskCardViewModel? left, TaskCardViewModel? right)
    {
        if (ReferenceEquals(left, right))
        {
            return 0;
        }

        if (left is null)
        {
            return -1;
        }

        if (right is null)
        {
            return 1;
        }

        var comparison = GetDueGroupOrder(left.DueGroup).CompareTo(GetDueGroupOrder(right.DueGroup));
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = DateTime.Compare(left.DueDate ?? DateTime.MaxValue, right.DueDate ?? DateTime.MaxValue);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = right.Priority.CompareTo(left.Priority);
        if (comparison != 0)
        {
            return comparison;
        }

        return CompareByTitleThenId(left, right);
    }

    /// <summary>
    /// Orders by due date with a missing date last, then title and id; due groups play no part.
    /// </summary>
    private static int CompareWaitingCards(TaskCardViewModel? left, TaskCardViewModel? right)
    {
        if (ReferenceEquals(left, right))
        {
            return 0;
        }

        if (left is null)
        {
            return -1;
        }

        if (right is null)
        {
            return 1;
        }

        var comparison = DateTime.Compare(left.DueDate ?? DateTime.MaxValue, right.DueDate ?? DateTime.MaxValue);
        if (comparison != 0)
        {
            return comparison;
        }

        return CompareByTitleThenId(left, right);
    }

    /// <summary>
    /// Title then id only; a null card sorts first.
    /// </summary>
    private static int CompareBacklogCards(TaskCardViewModel? left, TaskCardViewModel? right)
    {
        if (ReferenceEquals(left, right))
        {
            return 0;
        }

        if (left is null)
        {
            return -1;
        }

        if (right is null)
        {
            return 1;
        }

        return CompareByTitleThenId(left, right);
    }

    /// <summary>
    /// The most recent completion comes first. A missing date counts as the earliest, so such cards
    /// go last.
    /// </summary>
    private static int CompareCompletedCards(TaskCardViewModel? left, TaskCardViewModel? right)
    {
        if (ReferenceEquals(left, right))
        {
            return 0;
        }

        if (left is null)
        {
            return -1;
        }

        if (right is null)
        {
            return 1;
        }

        DateTime leftCompleted = left.Source?.DateCompleted ?? DateTime.MinValue;
        DateTime rightCompleted = right.Source?.DateCompleted ?? DateTime.MinValue;

        var comparison = rightCompleted.CompareTo(leftCompleted);
        if (comparison != 0)
        {
            return comparison;
        }

        return CompareByTitleThenId(left, right);
    }

    private static int CompareScheduledTasks(OutlookTask? left, OutlookTask? right)
    {
        // Within a group every task has the same due group, so only the due date,
        // title and id are compared.
        var comparison = (left?.DueDate ?? DateTime.MaxValue).CompareTo(right?.DueDate ?? DateTime.MaxValue);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = string.Compare(left?.Title, right?.Title, StringComparison.OrdinalIgnoreCase);
        if (comparison == 0)
        {
            return string.Compare(left?.Id, right?.Id, StringComparison.OrdinalIgnoreCase);
        }

        return comparison;
    }

    /// <summary>
    /// Waiting uses the same order as Not Started.
    /// </summary>
    private static int CompareWaitingTasks(OutlookTask? left, OutlookTask? right)
    {
        return CompareScheduledTasks(left, right);
    }

    /// <summary>
    /// Holds the completed tasks that pass the filter and fall in the selected timeframe, newest
    /// first. Inside a bulk scope it only marks Done; no indicators are computed for Done.
    /// </summary>
    public void RebuildDone(BoardTaskFilter? filter = null)
    {
        if (IsBulkUpdating)
        {
            _bulkTouchedDone = true;
            return;
        }

        filter ??= CurrentFilter();
        var timeframe = SelectedTimeframe?.GetRange();
        var held = new List<OutlookTask>();
        foreach (var task in _allTasks)
        {
            if (task is not null && (OlTaskStatus)task.Status == OlTaskStatus.olTaskComplete
                && filter.Matches(task) && IsInDoneWindow(task, timeframe))
            {
                held.Add(task);
            }
        }

        held.Sort(CompareDoneTasks);
        DoneSource.Apply(held);
    }

    private static int CompareDoneTasks(OutlookTask? left, OutlookTask? right)
    {
        // A missing completion date counts as the earliest, so such tasks go to the end; equal
        // dates fall back to title and id.
        DateTime leftCompleted = left?.DateCompleted ?? DateTime.MinValue;
        DateTime rightCompleted = right?.DateCompleted ?? DateTime.MinValue;

        var comparison = rightCompleted.CompareTo(leftCompleted);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = string.Compare(left?.Title, right?.Title, StringComparison.OrdinalIgnoreCase);
        if (comparison == 0)
        {
            return string.Compare(left?.Id, right?.Id, StringComparison.OrdinalIgnoreCase);
        }

        return comparison;
    }

    /// <summary>
    /// Done cards are built completed, with every alert state and the override off, and visible.
    /// </summary>
    private TaskCardViewModel BuildDoneCard(OutlookTask task)
    {
        var card = new TaskCardViewModel(
            task,
            false,
            _categoryBrushes,
            completed: true);
        card.SetCompletionState(true, task?.DateCompleted);
        card.SetOutOfTimeState(false);
        card.UpdateRequiresConfirmation(false);
        card.SetAlertVisibilityOverride(false);
        card.SetBaseVisibility(true);
        return card;
    }

    /// <summary>
    /// Describes where one task stands: whether the board holds it, which column its
    /// status and dates put it in, which filters hide it, and where its card is.
    /// </summary>
    public string DescribeTask(string entryId)
    {
        if (string.IsNullOrEmpty(entryId))
        {
            return "Board: no entry id to look for.";
        }

        if (!_taskIndexById.TryGetValue(entryId, out var index))
        {
            return $"Board: not among the {_allTasks.Count} task(s) the board was given.";
        }

        var task = _allTasks[index];
        var description = new System.Text.StringBuilder();
        description.Append("Board: holds it. ");

        // The first test that claims the task names the column: Backlog, Not Started, In Progress,
        // Waiting, then Done by timeframe.
        var wanted = IsBacklogTask(task) ? "Backlog"
            : _scheduled.BelongsHere(task) ? "Not Started"
            : _inProgress.BelongsHere(task) ? "In Progress"
            : _waiting.BelongsHere(task) ? "Waiting"
            : (OlTaskStatus)task.Status == OlTaskStatus.olTaskComplete
                ? (IsInDoneWindow(task, SelectedTimeframe?.GetRange()) ? "Done" : "Done, but completed outside the Done timeframe selected on the column")
            : "no column - a status and dates no column claims";
        description.Append($"Column by status and dates: {wanted}. ");

        // When the task fails, every failing part is listed, so more than one cause can be named.
        var filter = CurrentFilter();
        if (filter.Matches(task))
        {
            description.Append("Passes the current filters. ");
        }
        else
        {
            var causes = new List<string>();
            if (!filter.MatchesAccount(task))
            {
                causes.Add($"account (showing '{SelectedAccount?.DisplayName}')");
            }

            if (!filter.MatchesCategory(task))
            {
                causes.Add($"category (showing '{SelectedCategory?.DisplayName}')");
            }

            if (!filter.MatchesSearch(task))
            {
                causes.Add($"search ('{_searchText}')");
            }

            if (!filter.MatchesAlertMode(task))
            {
                causes.Add($"alert filter ({_selectedAlertFilter?.Mode})");
            }

            description.Append($"HIDDEN by the {string.Join(" and ", causes)} filter. ");
        }

        // Only _cardsById is consulted, so a card that a source built on its own is reported as
        // not built.
        var card = FindCardById(entryId);
        if (card is null)
        {
            description.Append("No card built yet, which is normal for a row nobody has scrolled to.");
        }
        else
        {
            var placement = LocateCard(card);
            description.Append(placement is null
                ? "A card exists but is in no column's rows (its group may be collapsed)."
                : $"Card is in {placement.Column} at row {placement.Index}.");
        }

        return description.ToString();
    }

    // Backlog: a task that is not completed, waiting or in progress and has no due date.
    public static bool IsBacklogTask(OutlookTask? task)
    {
        if (task is null)
        {
            return false;
        }

        var status = (OlTaskStatus)task.Status;
        if (status == OlTaskStatus.olTaskComplete || status == OlTaskStatus.olTaskWaiting || status == OlTaskStatus.olTaskInProgress)
        {
            return false;
        }

        return !BoardTaskFilter.HasDueDate(task);
    }

    /// <summary>
    /// Title, then id, both case-insensitive; tasks with equal titles keep a fixed order by id.
    /// </summary>
    private static int CompareBacklogTasks(OutlookTask? left, OutlookTask? right)
    {
        var comparison = string.Compare(left?.Title, right?.Title, StringComparison.OrdinalIgnoreCase);
        return comparison != 0 ? comparison : string.Compare(left?.Id, right?.Id, StringComparison.OrdinalIgnoreCase);
    }

    // The filter the column rebuilds, the placement and the indicator scans all use,
    // built from the current account, category, alert mode and search.
    private BoardTaskFilter CurrentFilter()
    {
        // No account or the All account gives a null account id. The category goes by display
        // name, with the All and No Category flags passed alongside.
        return new BoardTaskFilter(
            SelectedAccount is { IsAll: false } ? SelectedAccount.EntryId : null,
            SelectedCategory?.DisplayName,
            SelectedCategory is null || SelectedCategory.IsAll,
            SelectedCategory?.IsNoCategory ?? false,
            ToBoardAlertMode(_selectedAlertFilter?.Mode ?? AlertFilterMode.All),
            _searchText,
            _outOfTimeIds,
            _reviewIds,
            null);
    }

    /// <summary>
    /// Each alert mode maps to the board mode of the same name; any other value maps to All.
    /// </summary>
    private static BoardAlertMode ToBoardAlertMode(AlertFilterMode mode)
    {
        return mode switch
        {
            AlertFilterMode.RedOnly => BoardAlertMode.RedOnly,
            AlertFilterMode.AmberOnly => BoardAlertMode.AmberOnly,
            AlertFilterMode.AlertsOnly => BoardAlertMode.AlertsOnly,
            AlertFilterMode.HighPriorityOrDueToday => BoardAlertMode.HighPriorityOrDueToday,
            AlertFilterMode.EmailsOlderThan7Days => BoardAlertMode.EmailsOlderThan7Days,
            AlertFilterMode.EmailsOlderThan14Days => BoardAlertMode.EmailsOlderThan14Days,
            _ => BoardAlertMode.All
        };
    }

    /// <summary>
    /// Backlog cards are never completed and never get the missing-duration override; they are
    /// visible because the row passed the filter.
    /// </summary>
    private TaskCardViewModel BuildBacklogCard(OutlookTask task)
    {
        var card = new TaskCardViewModel(
            task,
            _outOfTimeIds.Contains(task?.Id ?? string.Empty),
            _categoryBrushes,
            false,
            _reviewIds.Contains(task?.Id ?? string.Empty),
            _fullyScheduledIds.Contains(task?.Id ?? string.Empty));
        card.SetAlertVisibilityOverride(false);
        card.SetBaseVisibility(true);
        return card;
    }

    // The backlog's header indicators, read from the column's models.
    private void UpdateBacklogIndicators(IReadOnlyList<OutlookTask> models, BoardTaskFilter filter)
    {
        var hasOverdue = false;
        var hasMissingDurations = false;
        var hasAmber = false;
        var today = DateTime.Today;
        foreach (var task in models)
        {
            if (!hasOverdue && BoardTaskFilter.IsOverdue(task, today)) hasOverdue = true;
            if (!hasMissingDurations && BoardTaskFilter.IsDurationMissing(task)) hasMissingDurations = true;
            // Amber here is decided by the filter's own test, which sees the same review set,
            // unlike the grouped scan, which reads the set directly.
            if (!hasAmber && filter.RequiresConfirmation(task)) hasAmber = true;
            if (hasOverdue && hasMissingDurations && hasAmber) break;
        }

        BacklogHasOverdue = hasOverdue;
        BacklogHasMissingDurations = hasMissingDurations;
        BacklogHasAmber = hasAmber;
    }

    /// <summary>
    /// Every card built so far, column by column.
    /// </summary>
    public IEnumerable<TaskCardViewModel> GetAllCards()
    {
        // A lazy walk in column order: Backlog, Not Started, In Progress, Waiting, Done. Grouped
        // sources also hold built headers, which OfType skips.
        foreach (var card in BacklogSource.BuiltItems)
        {
            yield return card;
        }

        foreach (var row in ScheduledSource.BuiltItems.OfType<TaskCardViewModel>())
        {
            yield return row;
        }

        foreach (var row in InProgressSource.BuiltItems.OfType<TaskCardViewModel>())
        {
            yield return row;
        }

        foreach (var row in WaitingSource.BuiltItems.OfType<TaskCardViewModel>())
        {
            yield return row;
        }

        foreach (var card in DoneSource.BuiltItems)
        {
            yield return card;
        }
    }

    // Every task in the column as a card: the built one where there is one, a
    // transient one otherwise.
    public IEnumerable<TaskCardViewModel> GetEveryCardForColumn(TaskBoardColumn column)
    {
        // For a column outside these five, GetTasksForColumn yields nothing, so the null source is
        // never passed on.
        var source = column switch
        {
            TaskBoardColumn.Backlog => (object)BacklogSource,
            TaskBoardColumn.Done => DoneSource,
            TaskBoardColumn.Scheduled => ScheduledSource,
            TaskBoardColumn.InProgress => InProgressSource,
            TaskBoardColumn.Waiting => WaitingSource,
            _ => null
        };
        // Only Done's transient cards are built completed.
        var completed = column == TaskBoardColumn.Done;

        foreach (var task in GetTasksForColumn(column))
        {
            if (task is null)
            {
                continue;
            }

            yield return FindBuiltCard(source!, task.Id) ?? BuildTransientCard(task, completed);
        }
    }
}
