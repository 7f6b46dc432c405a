/*
 * Part of the task board window: one method switches the board to alerts across all accounts and
 * brings the window forward, and the rest are small nested types. Option classes carry what the
 * account, category, menu and done-timeframe pickers show and select. A drag adorner floats a card
 * title over the board. A scope object swaps the window's selection-context fields and puts them
 * back on dispose. Value types describe a target schedule and a column-and-group placement, and
 * the view model opens with its per-column views, counts and alert flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace MyPA
{
    public partial class TaskBoardWindow : Window
    {
        /// <summary>
        /// Sets the alert filter first, then makes sure the "all accounts" option is chosen, then
        /// restores and activates the window; if no option has IsAll set, only the filter changes
        /// before the window is brought forward.
        /// </summary>
        private void ShowAlertsForAllAccounts()
        {
            _viewModel.SelectAlertFilter(AlertFilterMode.AlertsOnly);

            AccountOption allAccounts = _viewModel.Accounts.FirstOrDefault(option => option.IsAll);
            if (allAccounts != null)
            {
                // Computed before the combo check but read only in the else branch, which runs
                // when the combo is null or already shows the all-accounts option.
                bool accountChanged = !Equals(_viewModel.SelectedAccount, allAccounts);
                if (accountCombo != null && !Equals(accountCombo.SelectedItem, allAccounts))
                {
                    // In this branch the method neither assigns SelectedAccount nor queues a
                    // refresh itself.
                    accountCombo.SelectedItem = allAccounts;
                }
                else if (accountChanged)
                {
                    _viewModel.SelectedAccount = allAccounts;
                    if (!_isRefreshing)
                    {
                        // The refresh is queued at Background priority, so it runs after the
                        // current dispatcher work; the Task returned by RefreshDataAsync is not
                        // awaited here, and nothing is queued while _isRefreshing is set.
                        Dispatcher.BeginInvoke(new Func<Task>(() => RefreshDataAsync(true)), DispatcherPriority.Background);
                    }
                }
            }

            if (WindowState == WindowState.Minimized)
            {
                // Restoring from minimized before Activate lets the activated window actually be
                // shown.
                WindowState = WindowState.Normal;
            }

            Activate();
            Focus();
        }

        /// <summary>
        /// The constructor normalizes its input: a null entryId becomes empty, and a blank display
        /// name falls back to "All accounts" for the all option or to EntryId otherwise. For
        /// example, (null, "  ", 0) gives an empty DisplayName, while " Work " is trimmed to
        /// "Work".
        /// </summary>
        private sealed class AccountOption
        {
            public AccountOption(string entryId, string displayName, int taskSetId, bool isAll = false)
            {
                EntryId = entryId ?? string.Empty;
                DisplayName = string.IsNullOrWhiteSpace(displayName)
                    ? isAll
                        ? "All accounts"
                        : EntryId
                    : displayName.Trim();
                TaskSetId = taskSetId;
                IsAll = isAll;
            }

            public string EntryId { get; }

            public string DisplayName { get; }

            public int TaskSetId { get; }

            public bool IsAll { get; }
        }

        /// <summary>
        /// A plain holder whose IsAll and IsNoCategory flags mark the two special entries; Brush
        /// may be null.
        /// </summary>
        private sealed class CategoryOption
        {
            public CategoryOption(string name, string displayName, Brush? brush, bool isAll, bool isNoCategory = false)
            {
                Name = name;
                DisplayName = displayName;
                Brush = brush;
                IsAll = isAll;
                IsNoCategory = isNoCategory;
            }

            public string Name { get; }

            public string DisplayName { get; }

            public Brush? Brush { get; }

            public bool IsAll { get; }

            public bool IsNoCategory { get; }
        }

        /// <summary>
        /// Like CategoryOption but without the all/none flags, for entries offered in a menu.
        /// </summary>
        private sealed class CategoryMenuOption
        {
            public CategoryMenuOption(string name, string displayName, Brush? brush)
            {
                Name = name;
                DisplayName = displayName;
                Brush = brush;
            }

            public string Name { get; }

            public string DisplayName { get; }

            public Brush? Brush { get; }
        }

        /// <summary>
        /// Stores a factory rather than a range, so each GetRange call computes the start and end
        /// afresh at call time; a null name or factory throws at construction.
        /// </summary>
        private sealed class DoneTimeframeOption
        {
            private readonly Func<(DateTime Start, DateTime End)> _rangeFactory;

            public DoneTimeframeOption(string name, Func<(DateTime Start, DateTime End)> rangeFactory)
            {
                Name = name ?? throw new ArgumentNullException(nameof(name));
                _rangeFactory = rangeFactory ?? throw new ArgumentNullException(nameof(rangeFactory));
            }

            public string Name { get; }

            public (DateTime Start, DateTime End) GetRange() => _rangeFactory();
        }

        private sealed class DragAdorner : Adorner
        {
            private readonly ContentPresenter _contentPresenter;

            public DragAdorner(UIElement adornedElement, string text)
                : base(adornedElement)
            {
                // A rounded, semi-transparent black box with white semibold text, trimmed with an
                // ellipsis past 220 pixels; a blank title shows "(No title)".
                var border = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8, 4, 8, 4),
                    Child = new TextBlock
                    {
                        Text = string.IsNullOrWhiteSpace(text) ? "(No title)" : text,
                        Foreground = Brushes.White,
                        FontWeight = FontWeights.SemiBold,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        MaxWidth = 220
                    }
                };

                _contentPresenter = new ContentPresenter
                {
                    Content = border,
                    Opacity = 0.8
                };

                // Registering the presenter as a visual child, together with the
                // VisualChildrenCount and GetVisualChild overrides, is what makes WPF render it.
                AddVisualChild(_contentPresenter);
                // With hit testing off, mouse input passes through the adorner to the elements
                // beneath it during a drag.
                IsHitTestVisible = false;
            }

            public void SetPosition(double left, double top)
            {
                // Reuses the presenter's TranslateTransform when one is already set and creates it
                // only on the first call, so repeated moves allocate nothing.
                if (!(_contentPresenter.RenderTransform is TranslateTransform transform))
                {
                    transform = new TranslateTransform();
                    _contentPresenter.RenderTransform = transform;
                }

                transform.X = left;
                transform.Y = top;
            }

            protected override int VisualChildrenCount => 1;

            /// <summary>
            /// The index is ignored because the count is fixed at 1.
            /// </summary>
            protected override Visual GetVisualChild(int index) => _contentPresenter;

            protected override Size MeasureOverride(Size constraint)
            {
                _contentPresenter.Measure(constraint);
                return _contentPresenter.DesiredSize;
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                // The presenter is always arranged at the origin; its visible offset comes only
                // from the render transform set in SetPosition, so moving it does not require a
                // new layout pass.
                _contentPresenter.Arrange(new Rect(_contentPresenter.DesiredSize));
                return finalSize;
            }
        }

        private readonly struct TargetSchedule
        {
            /// <summary>
            /// Leaves Reminder null and ClearReminder false, so no reminder change is requested.
            /// </summary>
            public TargetSchedule(DateTime? start, DateTime? due)
                : this(start, due, null, false)
            {
            }

            public TargetSchedule(DateTime? start, DateTime? due, DateTime? reminder, bool clearReminder)
            {
                Start = start;
                Due = due;
                Reminder = reminder;
                // ClearReminder is a separate flag, so a null Reminder alone does not mean the
                // reminder is cleared.
                ClearReminder = clearReminder;
            }

            public DateTime? Start { get; }

            public DateTime? Due { get; }

            public DateTime? Reminder { get; }

            public bool ClearReminder { get; }
        }

        private sealed class SelectionContextScope : IDisposable
        {
            private readonly TaskBoardWindow _owner;
            private readonly HashSet<TaskCardViewModel>? _previousCards;
            private readonly bool _previousSuppress;
            private readonly bool _applied;

            /// <summary>
            /// Captures the owner's current card set and suppress flag before changing anything, so
            /// Dispose can restore them; nested scopes unwind correctly when they are disposed in
            /// reverse order.
            /// </summary>
            public SelectionContextScope(TaskBoardWindow owner, HashSet<TaskCardViewModel>? cards)
            {
                _owner = owner;
                _previousCards = owner._selectionContextCards;
                _previousSuppress = owner._suppressSelectionSnapshotUpdates;

                // A null or empty set leaves the owner untouched, and Dispose then does nothing.
                if (cards != null && cards.Count > 0)
                {
                    owner._selectionContextCards = cards;
                    owner._suppressSelectionSnapshotUpdates = true;
                    _applied = true;
                }
            }

            public void Dispose()
            {
                if (_applied)
                {
                    _owner._selectionContextCards = _previousCards;
                    _owner._suppressSelectionSnapshotUpdates = _previousSuppress;
                }
            }
        }

        private readonly struct PlacementKey : IEquatable<PlacementKey>
        {
            public PlacementKey(TaskBoardColumn column, TaskDueGroup? group)
            {
                Column = column;
                Group = group;
            }

            public TaskBoardColumn Column { get; }

            public TaskDueGroup? Group { get; }

            public bool Equals(PlacementKey other)
            {
                // Nullable.Equals treats two missing groups as equal, so keys with the same column
                // and no group match.
                return Column == other.Column && Nullable.Equals(Group, other.Group);
            }

            public override bool Equals(object? obj)
            {
                return obj is PlacementKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // unchecked lets the multiplications wrap instead of throwing. For a column
                    // whose underlying value is 2 and no group, the hash is (2*397)^17 = 794^17 =
                    // 779.
                    int hash = ((int)Column * 397) ^ 17;
                    if (Group.HasValue)
                    {
                        hash = (hash * 31) ^ Group.Value.GetHashCode();
                    }

                    return hash;
                }
            }
        }

        /// <summary>
        /// Records where a task sits: its column, its position index, and an optional due group.
        /// </summary>
        private sealed class TaskPlacement
        {
            public TaskPlacement(TaskBoardColumn column, int index, TaskDueGroup? group = null)
            {
                Column = column;
                Index = index;
                Group = group;
            }

            public TaskBoardColumn Column { get; }

            public int Index { get; }

            public TaskDueGroup? Group { get; }
        }

        private sealed partial class TaskBoardViewModel : INotifyPropertyChanged
        {
            public const string AllCategoriesLabel = "All categories";
            public const string NoCategoryLabel = "No Category";
            /// <summary>
            /// Private sentinel keys, kept apart from the public display labels above.
            /// </summary>
            private const string AllCategoriesKey = "__ALL__";
            private const string NoCategoryKey = "__NO_CATEGORY__";
            /// <summary>
            /// The views are held as ListCollectionView but exposed below only as ICollectionView.
            /// </summary>
            private readonly ListCollectionView _backlogTasksView;
            private readonly ListCollectionView _waitingTasksView;
            private readonly ListCollectionView _doneTasksView;
            /// <summary>
            /// Each of these counts belongs to one of the three views above.
            /// </summary>
            private int _backlogVisibleCount;
            private int _waitingVisibleCount;
            private int _doneVisibleCount;
            private bool _isContentVisible;
            private AlertFilterOption _selectedAlertFilter;
            /// <summary>
            /// One flag per column and alert kind; the done column has only an amber flag.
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
            private AccountOption _selectedAccount;
            private CategoryOption? _selectedCategory;
            private DoneTimeframeOption _selectedTimeframe;

            public ICollectionView BacklogTasksView => _backlogTasksView;

            public ICollectionView WaitingTasksView => _waitingTasksView;

            public ICollectionView DoneTasksView => _doneTasksView;

        }
    }
}
