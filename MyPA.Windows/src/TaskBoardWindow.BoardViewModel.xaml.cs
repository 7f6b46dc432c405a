/*
 * Holds the state that a WPF task board binds to: column collections, header texts, per-column
 * alert flags, and the account, category, timeframe, alert-filter and search selections, each
 * raising PropertyChanged through OnPropertyChanged. Apply is the main entry point. It stores the
 * brushes and the out-of-time and review id sets, rebuilds Categories, clears and refills every
 * column from a TaskBoardLoadResult, sorts them, fills Done, then calls
 * ApplyAlertFilterToAllCards, shows the content and calls UpdateColumnCounts. CreateCard builds
 * one card from the brushes and id sets kept by the last Apply, so it should run after Apply.
 * Changing SelectedAlertFilter or SearchText calls ApplyAlertFilterToAllCards again across the
 * loaded cards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Office.Interop.Outlook;
using MyPA.BusinessLogic.Services;
using MyPA.Logging;
using MyPA.Shared;
using WpfWindow = System.Windows.Window;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseButtonState = System.Windows.Input.MouseButtonState;
using WpfColor = System.Windows.Media.Color;
using WpfBrush = System.Windows.Media.Brush;
using Path = System.IO.Path;

namespace MyPA
{
    public partial class TaskBoardWindow : WpfWindow
    {
        private sealed partial class TaskBoardViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Option lists behind SelectedAccount, SelectedCategory and SelectedTimeframe. Apply
            /// clears and refills Categories on every call.
            /// </summary>
            public ObservableCollection<AccountOption> Accounts { get; } = new ObservableCollection<AccountOption>();
            public ObservableCollection<CategoryOption> Categories { get; } = new ObservableCollection<CategoryOption>();
            public ObservableCollection<DoneTimeframeOption> DoneTimeframes { get; } = new ObservableCollection<DoneTimeframeOption>();
            /// <summary>
            /// The four due-date buckets are created once and never replaced; Apply only clears and
            /// refills each group's Tasks, so bindings to these group objects survive reloads.
            /// Apply looks a bucket up with First on the value DetermineGroup returns, so every
            /// such value needs a matching entry here, or First throws InvalidOperationException.
            /// </summary>
            public ObservableCollection<TaskGroupViewModel> ScheduledGroups { get; } = new ObservableCollection<TaskGroupViewModel>(new[]
            {
                new TaskGroupViewModel("Due today", TaskDueGroup.Today, VisibleCardFilter),
                new TaskGroupViewModel("Due tomorrow", TaskDueGroup.Tomorrow, VisibleCardFilter),
                new TaskGroupViewModel("Due this week", TaskDueGroup.ThisWeek, VisibleCardFilter),
                new TaskGroupViewModel("Due later", TaskDueGroup.Later, VisibleCardFilter)
            });

            /// <summary>
            /// A separate set of the same four buckets for in-progress tasks, so a card sits in
            /// exactly one column's group.
            /// </summary>
            public ObservableCollection<TaskGroupViewModel> InProgressGroups { get; } = new ObservableCollection<TaskGroupViewModel>(new[]
            {
                new TaskGroupViewModel("Due today", TaskDueGroup.Today, VisibleCardFilter),
                new TaskGroupViewModel("Due tomorrow", TaskDueGroup.Tomorrow, VisibleCardFilter),
                new TaskGroupViewModel("Due this week", TaskDueGroup.ThisWeek, VisibleCardFilter),
                new TaskGroupViewModel("Due later", TaskDueGroup.Later, VisibleCardFilter)
            });

            /// <summary>
            /// Filled by Apply with active tasks that are neither waiting nor in progress and have
            /// no due date, then ordered by title.
            /// </summary>
            public ObservableCollection<TaskCardViewModel> BacklogTasks { get; } = new ObservableCollection<TaskCardViewModel>();

            /// <summary>
            /// Filled by Apply with tasks whose Outlook status is olTaskWaiting, then ordered by
            /// due date and title.
            /// </summary>
            public ObservableCollection<TaskCardViewModel> WaitingTasks { get; } = new ObservableCollection<TaskCardViewModel>();

            /// <summary>
            /// Filled by Apply with completed tasks, newest completion first.
            /// </summary>
            public ObservableCollection<TaskCardViewModel> DoneTasks { get; } = new ObservableCollection<TaskCardViewModel>();

            /// <summary>
            /// Headers get their text from FormatHeader with a count of zero, so they have text
            /// before the first Apply.
            /// </summary>
            private string _backlogHeaderText = FormatHeader("Backlog", 0);
            private string _scheduledHeaderText = FormatHeader("Scheduled", 0);
            private string _inProgressHeaderText = FormatHeader("In Progress", 0);
            private string _waitingHeaderText = FormatHeader("Waiting", 0);
            private string _doneHeaderText = FormatHeader("Done", 0);
            /// <summary>
            /// Starts empty and case-insensitive. When Apply is given a dictionary, that instance
            /// is stored as it is, so its own comparer then governs lookups.
            /// </summary>
            private IReadOnlyDictionary<string, Brush> _categoryBrushes = new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Apply replaces this with a new case-insensitive copy of the caller's set, so later
            /// edits to the caller's set do not change which cards are marked.
            /// </summary>
            private HashSet<string> _outOfTimeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Same copy rule as _outOfTimeIds. Done cards never consult this set.
            /// </summary>
            private HashSet<string> _reviewIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Never null: the SearchText setter turns null into an empty string.
            /// </summary>
            private string _searchText = string.Empty;

            /// <summary>
            /// Order matters: the first entry, All items, is the default chosen by the constructor
            /// and the fallback used by SelectedAlertFilter and SelectAlertFilter.
            /// </summary>
            public ObservableCollection<AlertFilterOption> AlertFilters { get; } = new ObservableCollection<AlertFilterOption>
            {
                new AlertFilterOption("All items", AlertFilterMode.All),
                new AlertFilterOption("Red alerts (insufficient time)", AlertFilterMode.RedOnly),
                new AlertFilterOption("Amber alerts (confirmation needed)", AlertFilterMode.AmberOnly),
                new AlertFilterOption("All alerts", AlertFilterMode.AlertsOnly)
            };

            public TaskBoardViewModel()
            {
                // FirstOrDefault yields the All items entry from the initializer. The ?? branch
                // would only run if AlertFilters were empty.
                _selectedAlertFilter = AlertFilters.FirstOrDefault() ?? new AlertFilterOption("All items", AlertFilterMode.All);
                // The flat columns are wrapped in filtered views here. The grouped columns instead
                // pass VisibleCardFilter to each TaskGroupViewModel.
                _backlogTasksView = CreateCollectionView(BacklogTasks);
                _waitingTasksView = CreateCollectionView(WaitingTasks);
                _doneTasksView = CreateCollectionView(DoneTasks);
            }

            public string BacklogHeaderText
            {
                get => _backlogHeaderText;
                private set
                {
                    // An ordinal comparison means only a real text change notifies the view;
                    // setting the same header again raises nothing. The other header setters
                    // follow the same rule.
                    if (!string.Equals(_backlogHeaderText, value, StringComparison.Ordinal))
                    {
                        _backlogHeaderText = value;
                        OnPropertyChanged(nameof(BacklogHeaderText));
                    }
                }
            }

            public int BacklogVisibleCount
            {
                get => _backlogVisibleCount;
                private set
                {
                    // Notifies only when the count differs, so a reload that leaves the count
                    // unchanged raises no event.
                    if (_backlogVisibleCount != value)
                    {
                        _backlogVisibleCount = value;
                        OnPropertyChanged(nameof(BacklogVisibleCount));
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
                        OnPropertyChanged(nameof(ScheduledHeaderText));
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
                        OnPropertyChanged(nameof(InProgressHeaderText));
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
                        OnPropertyChanged(nameof(WaitingHeaderText));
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
                        OnPropertyChanged(nameof(WaitingVisibleCount));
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
                        OnPropertyChanged(nameof(DoneHeaderText));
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
                        OnPropertyChanged(nameof(DoneVisibleCount));
                    }
                }
            }

            public IReadOnlyDictionary<string, Brush> CategoryBrushes => _categoryBrushes;

            public AlertFilterOption SelectedAlertFilter
            {
                get => _selectedAlertFilter;
                set
                {
                    // Equals compares the option references unless AlertFilterOption overrides it.
                    // If null is assigned while All items is selected, Equals(current, null) is
                    // false, so the setter stores the first option again, raises the event and
                    // refilters anyway.
                    if (!Equals(_selectedAlertFilter, value))
                    {
                        // Null is replaced by the first option, so the selection stays non-null
                        // while AlertFilters has entries.
                        _selectedAlertFilter = value ?? AlertFilters.FirstOrDefault();
                        OnPropertyChanged(nameof(SelectedAlertFilter));
                        // Changing the filter calls ApplyAlertFilterToAllCards over the loaded
                        // cards right away, without a reload.
                        ApplyAlertFilterToAllCards();
                    }
                }
            }

            public string SearchText
            {
                get => _searchText;
                set
                {
                    // Null is normalised before the comparison, so setting null while the text is
                    // already empty is a no-op.
                    var normalized = value ?? string.Empty;
                    if (!string.Equals(_searchText, normalized, StringComparison.Ordinal))
                    {
                        _searchText = normalized;
                        OnPropertyChanged(nameof(SearchText));
                        // Search and alert filter share ApplyAlertFilterToAllCards, which is
                        // called again whenever either changes.
                        ApplyAlertFilterToAllCards();
                    }
                }
            }

            public void SelectAlertFilter(AlertFilterMode mode)
            {
                // A mode with no matching option falls back to the first entry; match is null only
                // if AlertFilters is empty, and then the selection is left alone.
                var match = AlertFilters.FirstOrDefault(f => f.Mode == mode) ?? AlertFilters.FirstOrDefault();
                if (match != null)
                {
                    SelectedAlertFilter = match;
                }
            }

            public bool BacklogHasAmber
            {
                get => _backlogHasAmber;
                private set
                {
                    if (_backlogHasAmber != value)
                    {
                        _backlogHasAmber = value;
                        OnPropertyChanged(nameof(BacklogHasAmber));
                        // ShowBacklogMissingDurationsButton depends on this flag, so its change is
                        // raised as well; without it the bound button would not re-evaluate.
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
                        OnPropertyChanged(nameof(BacklogHasOverdue));
                        OnPropertyChanged(nameof(ShowBacklogOverdueButton));
                    }
                }
            }

            /// <summary>
            /// Mirrors BacklogHasOverdue. Its change notification is raised by that property's
            /// setter.
            /// </summary>
            public bool ShowBacklogOverdueButton => BacklogHasOverdue;

            public bool BacklogHasMissingDurations
            {
                get => _backlogHasMissingDurations;
                private set
                {
                    if (_backlogHasMissingDurations != value)
                    {
                        _backlogHasMissingDurations = value;
                        OnPropertyChanged(nameof(BacklogHasMissingDurations));
                        OnPropertyChanged(nameof(ShowBacklogMissingDurationsButton));
                    }
                }
            }

            /// <summary>
            /// The missing-durations button is hidden while amber alerts exist. Example: missing =
            /// true and amber = true gives false; missing = true and amber = false gives true.
            /// </summary>
            public bool ShowBacklogMissingDurationsButton => BacklogHasMissingDurations && !BacklogHasAmber;

            public bool ScheduledHasMissingDurations
            {
                get => _scheduledHasMissingDurations;
                private set
                {
                    if (_scheduledHasMissingDurations != value)
                    {
                        _scheduledHasMissingDurations = value;
                        OnPropertyChanged(nameof(ScheduledHasMissingDurations));
                        // Raises the derived button property together with the flag it reads.
                        OnPropertyChanged(nameof(ShowScheduledMissingDurationsButton));
                    }
                }
            }

            /// <summary>
            /// Same rule as the backlog button: shown only when durations are missing and no amber
            /// alert exists in Scheduled.
            /// </summary>
            public bool ShowScheduledMissingDurationsButton => ScheduledHasMissingDurations && !ScheduledHasAmber;

            public bool ScheduledHasAmber
            {
                get => _scheduledHasAmber;
                private set
                {
                    if (_scheduledHasAmber != value)
                    {
                        _scheduledHasAmber = value;
                        OnPropertyChanged(nameof(ScheduledHasAmber));
                        // The amber flag also feeds ShowScheduledMissingDurationsButton, so its
                        // change is raised too.
                        OnPropertyChanged(nameof(ShowScheduledMissingDurationsButton));
                    }
                }
            }

            public bool ScheduledHasOverdue
            {
                get => _scheduledHasOverdue;
                private set
                {
                    if (_scheduledHasOverdue != value)
                    {
                        _scheduledHasOverdue = value;
                        OnPropertyChanged(nameof(ScheduledHasOverdue));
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
                        OnPropertyChanged(nameof(InProgressHasMissingDurations));
                        OnPropertyChanged(nameof(ShowInProgressMissingDurationsButton));
                    }
                }
            }

            /// <summary>
            /// Shown only when in-progress cards lack durations and the column has no amber alert.
            /// </summary>
            public bool ShowInProgressMissingDurationsButton => InProgressHasMissingDurations && !InProgressHasAmber;

            public bool InProgressHasAmber
            {
                get => _inProgressHasAmber;
                private set
                {
                    if (_inProgressHasAmber != value)
                    {
                        _inProgressHasAmber = value;
                        OnPropertyChanged(nameof(InProgressHasAmber));
                        OnPropertyChanged(nameof(ShowInProgressMissingDurationsButton));
                    }
                }
            }

            public bool InProgressHasOverdue
            {
                get => _inProgressHasOverdue;
                private set
                {
                    if (_inProgressHasOverdue != value)
                    {
                        _inProgressHasOverdue = value;
                        OnPropertyChanged(nameof(InProgressHasOverdue));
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
                        OnPropertyChanged(nameof(WaitingHasMissingDurations));
                        OnPropertyChanged(nameof(ShowWaitingMissingDurationsButton));
                    }
                }
            }

            /// <summary>
            /// Shown only when waiting cards lack durations and the column has no amber alert.
            /// </summary>
            public bool ShowWaitingMissingDurationsButton => WaitingHasMissingDurations && !WaitingHasAmber;

            public bool WaitingHasAmber
            {
                get => _waitingHasAmber;
                private set
                {
                    if (_waitingHasAmber != value)
                    {
                        _waitingHasAmber = value;
                        OnPropertyChanged(nameof(WaitingHasAmber));
                        OnPropertyChanged(nameof(ShowWaitingMissingDurationsButton));
                    }
                }
            }

            public bool WaitingHasOverdue
            {
                get => _waitingHasOverdue;
                private set
                {
                    if (_waitingHasOverdue != value)
                    {
                        _waitingHasOverdue = value;
                        OnPropertyChanged(nameof(WaitingHasOverdue));
                        OnPropertyChanged(nameof(ShowWaitingOverdueButton));
                    }
                }
            }

            public bool ShowWaitingOverdueButton => WaitingHasOverdue;

            /// <summary>
            /// No derived button depends on this flag, so only its own change is raised.
            /// </summary>
            public bool DoneHasAmber
            {
                get => _doneHasAmber;
                private set
                {
                    if (_doneHasAmber != value)
                    {
                        _doneHasAmber = value;
                        OnPropertyChanged(nameof(DoneHasAmber));
                    }
                }
            }

            public AccountOption SelectedAccount
            {
                get => _selectedAccount;
                set
                {
                    // Only notifies. Unlike the alert filter or search text, it does not re-run
                    // any filtering.
                    if (!Equals(_selectedAccount, value))
                    {
                        _selectedAccount = value;
                        OnPropertyChanged(nameof(SelectedAccount));
                    }
                }
            }

            public CategoryOption SelectedCategory
            {
                get => _selectedCategory;
                set
                {
                    // Apply assigns this before it filters tasks. Setting it from outside only
                    // notifies and does not rebuild the columns.
                    if (!Equals(_selectedCategory, value))
                    {
                        _selectedCategory = value;
                        OnPropertyChanged(nameof(SelectedCategory));
                    }
                }
            }

            public DoneTimeframeOption SelectedTimeframe
            {
                get => _selectedTimeframe;
                set
                {
                    if (!Equals(_selectedTimeframe, value))
                    {
                        _selectedTimeframe = value;
                        OnPropertyChanged(nameof(SelectedTimeframe));
                    }
                }
            }

            /// <summary>
            /// Apply sets this to true once every column is filled.
            /// </summary>
            public bool IsContentVisible
            {
                get => _isContentVisible;
                private set
                {
                    if (_isContentVisible != value)
                    {
                        _isContentVisible = value;
                        OnPropertyChanged(nameof(IsContentVisible));
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public void Apply(TaskBoardLoadResult data, string categoryFilter, HashSet<string> outOfTimeIds, IReadOnlyDictionary<string, Brush> categoryBrushes, HashSet<string> reviewIds)
            {
                // A null argument becomes an empty case-insensitive dictionary, so card
                // construction and later CreateCard calls always receive a dictionary.
                _categoryBrushes = categoryBrushes ?? new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
                _outOfTimeIds = outOfTimeIds != null
                                   ? new HashSet<string>(outOfTimeIds, StringComparer.OrdinalIgnoreCase)
                                   : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                _reviewIds = reviewIds != null
                                   ? new HashSet<string>(reviewIds, StringComparer.OrdinalIgnoreCase)
                                   : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Only null or empty map to AllCategoriesKey. A whitespace-only value trims to an
                // empty string; if no option has that name, the selection below falls back to
                // allOption.
                var normalizedFilter = string.IsNullOrEmpty(categoryFilter)
                    ? AllCategoriesKey
                    : categoryFilter.Trim();

                // Categories is rebuilt in a fixed order: the all-categories option first, then
                // named categories in sorted order, then the no-category option last when it is
                // needed.
                Categories.Clear();
                // The all-categories option uses the cached brush for olCategoryColorNone, or
                // FallbackCategoryBrush when the cache has none.
                var allBrush = CategoryBrushCache.TryGetValue(OlCategoryColor.olCategoryColorNone, out var cachedColor)
                    ? cachedColor
                    : FallbackCategoryBrush;
                var allOption = new CategoryOption(AllCategoriesKey, AllCategoriesLabel, allBrush, isAllCategoriesOption: true);
                Categories.Add(allOption);

                // The no-category option is added if a blank appears in the category list, the
                // active tasks or the completed tasks. The ?.Any(...) == true form treats a null
                // list as having none.
                var includeNoCategory = data.Categories?.Any(string.IsNullOrWhiteSpace) == true
                                        || data.ActiveTasks?.Any(t => string.IsNullOrWhiteSpace(t.Category)) == true
                                        || data.CompletedTasks?.Any(t => string.IsNullOrWhiteSpace(t.Category)) == true;

                // Names are trimmed, de-duplicated ignoring case and sorted. Example: "Work", "
                // work ", "Home" becomes "Home", "Work"; Distinct keeps the first spelling it
                // meets after trimming.
                var categoryValues = data.Categories?
                                          .Where(c => !string.IsNullOrWhiteSpace(c))
                                          .Select(c => c.Trim())
                                          .Distinct(StringComparer.OrdinalIgnoreCase)
                                          .OrderBy(c => c, StringComparer.OrdinalIgnoreCase);

                foreach (var category in categoryValues ?? Enumerable.Empty<string>())
                {
                    var brush = TaskCardViewModel.ResolveCategoryBrush(category, categoryBrushes);
                    Categories.Add(new CategoryOption(category, category, brush));
                }

                if (includeNoCategory)
                {
                    var noCategoryBrush = CategoryBrushCache.TryGetValue(OlCategoryColor.olCategoryColorNone, out var cached)
                        ? cached
                        : FallbackCategoryBrush;
                    // Uses the same brush rule as the all-categories option, so both special
                    // entries share the cached olCategoryColorNone brush or the fallback.
                    Categories.Add(new CategoryOption(NoCategoryKey, NoCategoryLabel, noCategoryBrush,
                        isNoCategoryOption: true));
                }

                // Matches on Name ignoring case. When nothing matches, for example a filter naming
                // a category no longer in the data, the board shows all categories.
                var selected = Categories.FirstOrDefault(c => string.Equals(c.Name, normalizedFilter, StringComparison.OrdinalIgnoreCase));
                SelectedCategory = selected ?? allOption;

                // Existing cards are removed, but the group objects stay, so the view keeps the
                // same containers across loads.
                foreach (var group in ScheduledGroups)
                    group.Tasks.Clear();
                foreach (var group in InProgressGroups)
                    group.Tasks.Clear();
                BacklogTasks.Clear();
                WaitingTasks.Clear();
                DoneTasks.Clear();

                // SelectedCategory is already assigned when this runs. The query is deferred and
                // is evaluated by the foreach that follows.
                var filtered = data.ActiveTasks
                                .Where(task => MatchesCategoryFilter(task.Category));

                foreach (var task in filtered)
                {
                    // Out-of-time and review flags are looked up by task id. A null id is looked
                    // up as an empty string, so it matches only if that string is in the set.
                    var card = new TaskCardViewModel(
                        task,
                        _outOfTimeIds.Contains(task.Id ?? string.Empty),
                        _categoryBrushes,
                        isDoneTask: false,
                        isReviewTask: _reviewIds.Contains(task.Id ?? string.Empty));

                    // Routing order: waiting, then in progress, then no due date to Backlog, then
                    // everything else with a due date to Scheduled. Any other status, such as not
                    // started or deferred, lands in Backlog or Scheduled by due date alone.
                    var status = (OlTaskStatus)task.Status;

                    if (status == OlTaskStatus.olTaskWaiting)
                    {
                        // Waiting, in-progress and scheduled cards show the alert override only
                        // when their duration is missing.
                        card.SetAlertVisibilityOverride(card.IsDurationMissing);
                        WaitingTasks.Add(card);
                    }
                    else if (status == OlTaskStatus.olTaskInProgress)
                    {
                        card.SetAlertVisibilityOverride(card.IsDurationMissing);
                        // DetermineGroup is called again for each group compared; the card joins
                        // the first group whose Group equals the result.
                        var inProgressGroup = InProgressGroups.First(g => g.Group == DetermineGroup(task));
                        inProgressGroup.Tasks.Add(card);
                    }
                    else if (!card.HasDueDate)
                    {
                        // Backlog cards never get the alert override, whatever their duration.
                        card.SetAlertVisibilityOverride(false);
                        BacklogTasks.Add(card);
                    }
                    else
                    {
                        card.SetAlertVisibilityOverride(card.IsDurationMissing);
                        var schedGroup = ScheduledGroups.First(g => g.Group == DetermineGroup(task));
                        schedGroup.Tasks.Add(card);
                    }
                }

                // Sorting runs once after all cards are added rather than on each insert.
                foreach (var group in ScheduledGroups)
                {
                    group.Sort();
                }

                foreach (var group in InProgressGroups)
                {
                    group.Sort();
                }

                // Backlog is ordered by title ignoring case, so "alpha" and "Beta" sort as alpha,
                // Beta.
                ReorderCollection(BacklogTasks, BacklogTasks.OrderBy(t => t.Title, StringComparer.OrdinalIgnoreCase));
                // A waiting card with no due date takes DateTime.MaxValue and sorts after every
                // dated card; cards with equal dates are ordered by title.
                ReorderCollection(WaitingTasks, WaitingTasks
                                                     .OrderBy(t => t.DueDate ?? DateTime.MaxValue)
                                                     .ThenBy(t => t.Title, StringComparer.OrdinalIgnoreCase));

                DoneTasks.Clear();
                // Completed tasks use the same category filter as active ones. A missing
                // DateCompleted becomes DateTime.MinValue, so those cards go to the end of the
                // newest-first order.
                var completedFiltered = data.CompletedTasks
                                             .Where(task => MatchesCategoryFilter(task.Category))
                                             .OrderByDescending(task => task.DateCompleted ?? DateTime.MinValue);

                foreach (var task in completedFiltered)
                {
                    // Done cards are built with out-of-time and review both false, so those id
                    // sets never mark them.
                    var card = new TaskCardViewModel(
                        task,
                        outOfTime: false,
                        categoryBrushes: _categoryBrushes,
                        isDoneTask: true,
                        isReviewTask: false);
                    // Done cards never get the alert override.
                    card.SetAlertVisibilityOverride(false);
                    DoneTasks.Add(card);
                }

                // Runs after every column is filled, so the filter pass sees every loaded card,
                // done cards included.
                ApplyAlertFilterToAllCards();

                // Content is shown before UpdateColumnCounts runs, and that call comes last, after
                // all collections are final.
                IsContentVisible = true;
                UpdateColumnCounts();
            }

            /// <summary>
            /// Builds a card for one task outside a full reload, using the brushes and id sets
            /// stored by the last Apply; before any Apply those sets are empty. It returns null for
            /// a null task or one outside the category filter, so callers must check. The card is
            /// not added to any column here, and unlike Apply no alert override is set on it.
            /// </summary>
            public TaskCardViewModel CreateCard(OutlookTask task)
            {
                if (task == null || !MatchesCategoryFilter(task.Category))
                {
                    return null;
                }

                var card = new TaskCardViewModel(
                    task,
                    _outOfTimeIds.Contains(task.Id ?? string.Empty),
                    _categoryBrushes,
                    isDoneTask: false,
                    isReviewTask: _reviewIds.Contains(task.Id ?? string.Empty));
                // Only this card goes through ApplyAlertFilter, so the current alert filter is
                // applied before the caller places it.
                ApplyAlertFilter(card);
                return card;
            }

            private static ListCollectionView CreateCollectionView(ObservableCollection<TaskCardViewModel> source)
            {
                // ListCollectionView follows adds, removes and Clear on the ObservableCollection,
                // and VisibleCardFilter decides which of those cards appear.
                var view = new ListCollectionView(source)
                {
                    Filter = VisibleCardFilter
                };

                return view;
            }
        }
    }
}
