/*
 * Code-behind for a WPF window that shows the planner's tasks for one account or all accounts,
 * with a done-timeframe choice, a category filter and a search box. On load it fills the account
 * and timeframe options, picks defaults and calls RefreshDataAsync, which reads from
 * Planner.Singleton on a background task and hands the results to the view model through Apply.
 * The _isRefreshing and _refreshRequestedWhileBusy flags let only one refresh run at a time, and a
 * replan request that arrives during a refresh becomes one follow-up refresh. Search typing passes
 * through a one-second debounce timer before it reaches the view model. Static helpers turn due
 * dates into due groups and back, using a last working day that each refresh writes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using OlCategoryColor = Microsoft.Office.Interop.Outlook.OlCategoryColor;

namespace MyPA
{
    public partial class TaskBoardWindow : Window
    {
        /// <summary>
        /// Attached bool property registered on this window type so any element can be marked in
        /// XAML. It defaults to false, so unmarked elements read as false.
        /// </summary>
        public static readonly DependencyProperty IsInteractiveElementProperty =
            DependencyProperty.RegisterAttached(
                "IsInteractiveElement",
                typeof(bool),
                typeof(TaskBoardWindow),
                new PropertyMetadata(false));

        /// <summary>
        /// Returns false for a null object instead of throwing, so callers can pass a lookup result
        /// straight in.
        /// </summary>
        public static bool GetIsInteractiveElement(DependencyObject obj)
        {
            return obj != null && (bool)obj.GetValue(IsInteractiveElementProperty);
        }

        /// <summary>
        /// A null target is ignored through the null-conditional call.
        /// </summary>
        public static void SetIsInteractiveElement(DependencyObject obj, bool value)
        {
            obj?.SetValue(IsInteractiveElementProperty, value);
        }

        /// <summary>
        /// Entry id given to the constructor. Window_Loaded applies it once, after the accounts are
        /// loaded. When it is null or empty, the first real account is chosen instead.
        /// </summary>
        private readonly string _initialAccountId;

        /// <summary>
        /// The only view model, set as DataContext in the constructor. Its PropertyChanged is
        /// watched so SearchText can be copied back into the text box.
        /// </summary>
        private readonly TaskBoardViewModel _viewModel = new TaskBoardViewModel();
        private Point _dragStartPoint;
        private bool _isDragSuppressed;
        /// <summary>
        /// Re-entrancy guard that stays true for a whole RefreshDataAsync run. While it is set, new
        /// refresh calls return at once, and RequestRefreshAfterReplan records a pending request
        /// instead.
        /// </summary>
        private bool _isRefreshing;

        private DragAdorner _dragAdorner;
        private AdornerLayer _dragAdornerLayer;
        private bool _suppressDurationLostFocusCommit;
        private bool _suppressTitleLostFocusCommit;
        private bool _suppressDueLostFocusCommit;
        private TaskCardViewModel _activeDueEditor;
        /// <summary>
        /// Static, so every window instance shares it, and the static due-date helpers read it.
        /// Each refresh overwrites it from the selected account's task set. It is Friday for the
        /// all-accounts option or when the lookup throws.
        /// </summary>
        private static DayOfWeek _lastWorkingDayOfWeek = DayOfWeek.Friday;
        private bool _initialPlacementApplied;
        /// <summary>
        /// Set when a replan refresh is requested during a refresh. The finally block of
        /// RefreshDataAsync reads and clears it and schedules a single follow-up refresh, so
        /// several requests in one run collapse into one.
        /// </summary>
        private bool _refreshRequestedWhileBusy;
        /// <summary>
        /// Each keystroke restarts this one-second timer, so the view model's SearchText changes
        /// only after typing pauses for a second.
        /// </summary>
        private readonly DispatcherTimer _searchDebounceTimer;
        /// <summary>
        /// Latest typed text, held until the debounce timer ticks.
        /// </summary>
        private string _pendingSearchText = string.Empty;
        /// <summary>
        /// Raised around code-driven writes to SearchTextBox.Text so that TextChanged does not
        /// treat them as typing and restart the debounce.
        /// </summary>
        private bool _suppressSearchBoxUpdate;
        private readonly List<CategoryMenuOption> _categoryMenuOptions = new List<CategoryMenuOption>();
        private TaskCardViewModel _categoryMenuPrimary;
        private List<TaskCardViewModel> _categoryMenuSelection;
        private readonly Dictionary<PlacementKey, int> _lastSelectedIndices = new Dictionary<PlacementKey, int>();
        private readonly ContextMenu _taskCardContextMenu;
        private HashSet<TaskCardViewModel> _selectionContextCards;
        private bool _suppressSelectionSnapshotUpdates;
        /// <summary>
        /// Upper bound on the starting width. Smaller screens get 85% of the work-area width
        /// instead.
        /// </summary>
        private const double DefaultWindowWidth = 1280;
        private const double DefaultWindowHeight = 720;
        private const string NoCategoryTooltipText = "(no category)";

        /// <summary>
        /// RGB values for each Outlook category color. A color missing from this table resolves to
        /// FallbackCategoryBrush.
        /// </summary>
        private static readonly Dictionary<OlCategoryColor, Color> CategoryColorMap = new Dictionary<OlCategoryColor, Color>
        {
            { OlCategoryColor.olCategoryColorNone, Colors.Transparent },
            { OlCategoryColor.olCategoryColorRed, Color.FromRgb(232, 17, 35) },
            { OlCategoryColor.olCategoryColorOrange, Color.FromRgb(255, 140, 0) },
            { OlCategoryColor.olCategoryColorPeach, Color.FromRgb(247, 99, 12) },
            { OlCategoryColor.olCategoryColorYellow, Color.FromRgb(255, 185, 0) },
            { OlCategoryColor.olCategoryColorGreen, Color.FromRgb(16, 124, 16) },
            { OlCategoryColor.olCategoryColorTeal, Color.FromRgb(0, 130, 114) },
            { OlCategoryColor.olCategoryColorOlive, Color.FromRgb(132, 117, 69) },
            { OlCategoryColor.olCategoryColorBlue, Color.FromRgb(0, 99, 177) },
            { OlCategoryColor.olCategoryColorPurple, Color.FromRgb(128, 52, 173) },
            { OlCategoryColor.olCategoryColorMaroon, Color.FromRgb(164, 38, 44) },
            { OlCategoryColor.olCategoryColorSteel, Color.FromRgb(0, 91, 112) },
            { OlCategoryColor.olCategoryColorDarkSteel, Color.FromRgb(52, 67, 75) },
            { OlCategoryColor.olCategoryColorGray, Color.FromRgb(118, 118, 118) },
            { OlCategoryColor.olCategoryColorDarkGray, Color.FromRgb(76, 74, 72) },
            { OlCategoryColor.olCategoryColorBlack, Colors.Black },
            { OlCategoryColor.olCategoryColorDarkRed, Color.FromRgb(117, 11, 28) },
            { OlCategoryColor.olCategoryColorDarkOrange, Color.FromRgb(199, 92, 14) },
            { OlCategoryColor.olCategoryColorDarkPeach, Color.FromRgb(198, 74, 17) },
            { OlCategoryColor.olCategoryColorDarkYellow, Color.FromRgb(152, 111, 11) },
            { OlCategoryColor.olCategoryColorDarkGreen, Color.FromRgb(11, 106, 11) },
            { OlCategoryColor.olCategoryColorDarkTeal, Color.FromRgb(0, 79, 89) },
            { OlCategoryColor.olCategoryColorDarkOlive, Color.FromRgb(97, 85, 49) },
            { OlCategoryColor.olCategoryColorDarkBlue, Color.FromRgb(0, 78, 140) },
            { OlCategoryColor.olCategoryColorDarkPurple, Color.FromRgb(92, 46, 145) },
            { OlCategoryColor.olCategoryColorDarkMaroon, Color.FromRgb(107, 34, 50) }
        };

        /// <summary>
        /// Brushes built once in the static constructor and frozen. Frozen brushes are immutable
        /// and usable from any thread, which matters because BuildCategoryColorMap runs inside
        /// Task.Run and its brushes are then used on the UI thread.
        /// </summary>
        private static readonly Dictionary<OlCategoryColor, SolidColorBrush> CategoryBrushCache = new Dictionary<OlCategoryColor, SolidColorBrush>();

        /// <summary>
        /// Runs after the static field initializers, so CategoryColorMap is already filled. The
        /// brush created here for FallbackCategoryBrush is not replaced by its later declaration,
        /// which has no initializer.
        /// </summary>
        static TaskBoardWindow()
        {
            foreach (KeyValuePair<OlCategoryColor, Color> pair in CategoryColorMap)
            {
                var brush = new SolidColorBrush(pair.Value);
                brush.Freeze();
                CategoryBrushCache[pair.Key] = brush;
            }

            // The table already holds the None entry. This keeps a transparent brush for None even
            // if that row is taken out of the table.
            if (!CategoryBrushCache.ContainsKey(OlCategoryColor.olCategoryColorNone))
            {
                var transparent = new SolidColorBrush(Colors.Transparent);
                transparent.Freeze();
                CategoryBrushCache[OlCategoryColor.olCategoryColorNone] = transparent;
            }

            // Same gray as the Gray table entry, frozen for cross-thread use. Unknown enum values
            // get this brush.
            FallbackCategoryBrush = new SolidColorBrush(Color.FromRgb(118, 118, 118));
            FallbackCategoryBrush.Freeze();
        }

        private static readonly SolidColorBrush FallbackCategoryBrush;

        /// <summary>
        /// The order of steps matters. Named elements such as SearchTextBox exist only after
        /// InitializeComponent, and UpdateSearchTextBox writes to that box. Size and placement are
        /// set before the window is shown.
        /// </summary>
        public TaskBoardWindow(string initialAccountId = null)
        {
            _initialAccountId = initialAccountId;
            InitializeComponent();
            _taskCardContextMenu = CreateTaskCardContextMenu();
            DataContext = _viewModel;
            _searchDebounceTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _searchDebounceTimer.Tick += SearchDebounceTimer_Tick;
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            // A static event holds a reference to this window until OnClosed removes the handler.
            SmartSweepWindow.SweepsApplied += SmartSweepWindow_SweepsApplied;
            UpdateSearchTextBox();
            EnsureInitialSizeAndPlacement();
        }

        /// <summary>
        /// Async void because it is an event handler. Accounts and timeframes must be loaded before
        /// anything is selected from them. Load failures are caught inside RefreshDataAsync.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadAccounts();
            LoadTimeframes();

            if (_viewModel.SelectedTimeframe == null && _viewModel.DoneTimeframes.Count > 0)
            {
                _viewModel.SelectedTimeframe = _viewModel.DoneTimeframes[0];
            }

            // A non-empty id that matches no account leaves the combo box selection as it was.
            if (!string.IsNullOrEmpty(_initialAccountId))
            {
                SelectAccount(_initialAccountId);
            }
            else
            {
                // Skips the All option, so the first configured account wins. When no accounts are
                // configured the list is empty and nothing is selected.
                var defaultAccount = _viewModel.Accounts.FirstOrDefault(a => !a.IsAll) ?? _viewModel.Accounts.FirstOrDefault();
                if (defaultAccount != null)
                {
                    _viewModel.SelectedAccount = defaultAccount;
                }
            }

            // Picks the first category when none is selected yet.
            if (_viewModel.SelectedCategory == null && _viewModel.Categories.Count > 0)
            {
                _viewModel.SelectedCategory = _viewModel.Categories[0];
            }

            await RefreshDataAsync(showProgress: true);
        }

        /// <summary>
        /// Removes the static handler so the closed window is no longer called and is no longer
        /// kept alive by SmartSweepWindow.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            SmartSweepWindow.SweepsApplied -= SmartSweepWindow_SweepsApplied;
            base.OnClosed(e);
        }

        /// <summary>
        /// Centres the window on the primary work area at 85% of its height, with the width capped
        /// at 1280. For a 1920x1040 work area at the origin: Width = min(1632, 1280) = 1280 and
        /// Height = 884. Left = (1920 - 1280) / 2 = 320 and Top = (1040 - 884) / 2 = 78. The flag
        /// makes this run only once.
        /// </summary>
        private void EnsureInitialSizeAndPlacement()
        {
            if (_initialPlacementApplied)
            {
                return;
            }

            Rect workArea = SystemParameters.WorkArea;
            Width = Math.Min(workArea.Width * 0.85, DefaultWindowWidth);
            Height = workArea.Height * 0.85;
            Left = workArea.Left + (workArea.Width - Width) / 2;
            Top = workArea.Top + (workArea.Height - Height) / 2;
            _initialPlacementApplied = true;
        }

        /// <summary>
        /// Only SearchText is copied into the text box. Other property changes are left to
        /// bindings.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.Equals(e.PropertyName, nameof(TaskBoardViewModel.SearchText), StringComparison.Ordinal))
            {
                UpdateSearchTextBox();
            }
        }

        /// <summary>
        /// May be reached from a non-UI thread through PropertyChanged, so it re-enters itself
        /// synchronously on the dispatcher. The suppress flag stops the write from coming back in
        /// as typing.
        /// </summary>
        private void UpdateSearchTextBox()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(UpdateSearchTextBox);
                return;
            }

            if (SearchTextBox == null)
            {
                return;
            }

            _suppressSearchBoxUpdate = true;
            SearchTextBox.Text = _viewModel.SearchText ?? string.Empty;
            _suppressSearchBoxUpdate = false;
        }

        /// <summary>
        /// Stop followed by Start resets the full interval. Typing "abc" quickly therefore gives
        /// one SearchText assignment of "abc", one second after the last key.
        /// </summary>
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressSearchBoxUpdate)
            {
                return;
            }

            _pendingSearchText = (sender as TextBox)?.Text ?? string.Empty;
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        /// <summary>
        /// Clears at once instead of waiting for the debounce. Stopping the timer first keeps a
        /// pending tick from putting back the old text. The box is cleared under suppression, and
        /// then the view model is set directly.
        /// </summary>
        private void SearchClearButton_Click(object sender, RoutedEventArgs e)
        {
            if (SearchTextBox == null)
            {
                return;
            }

            _searchDebounceTimer.Stop();
            _pendingSearchText = string.Empty;
            _suppressSearchBoxUpdate = true;
            SearchTextBox.Text = string.Empty;
            _suppressSearchBoxUpdate = false;
            _viewModel.SearchText = string.Empty;
            SearchTextBox.Focus();
        }

        /// <summary>
        /// Stops itself so it fires only once per pause in typing.
        /// </summary>
        private void SearchDebounceTimer_Tick(object sender, EventArgs e)
        {
            _searchDebounceTimer.Stop();
            _viewModel.SearchText = _pendingSearchText ?? string.Empty;
        }

        /// <summary>
        /// A null or empty id selects the first real account, or the first entry if every entry is
        /// All. Ids match case-insensitively, and an unknown id is ignored.
        /// </summary>
        public void SelectAccount(string accountEntryId)
        {
            if (string.IsNullOrEmpty(accountEntryId))
            {
                accountCombo.SelectedItem = _viewModel.Accounts.FirstOrDefault(a => !a.IsAll) ?? _viewModel.Accounts.FirstOrDefault();
                return;
            }

            AccountOption match = _viewModel.Accounts.FirstOrDefault(a => string.Equals(a.EntryId, accountEntryId, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                accountCombo.SelectedItem = match;
            }
        }
        /// <summary>
        /// Before the window has loaded, the filter is deferred to the Loaded event. The handler
        /// removes itself so it runs once.
        /// </summary>
        public void ShowAlertsOnly()
        {
            if (!IsLoaded)
            {
                RoutedEventHandler handler = null;
                handler = (s, e) =>
                {
                    Loaded -= handler;
                    ApplyAlertsOnlyFilter();
                };
                Loaded += handler;
                return;
            }

            ApplyAlertsOnlyFilter();
        }

        /// <summary>
        /// Rebuilds the list from scratch. It stays empty when Planner.Singleton is null, and a
        /// null result from GetConfiguredAccounts counts as no accounts.
        /// </summary>
        private void LoadAccounts()
        {
            _viewModel.Accounts.Clear();

            Planner planner = Planner.Singleton;
            if (planner == null) return;


            List<PlannerAccountInfo> configuredAccounts = planner.GetConfiguredAccounts()?.ToList() ?? new List<PlannerAccountInfo>();
            if (configuredAccounts.Count > 0)
            {
                // The All option has an empty entry id and task set 0. ResolveCategoryAccountIds
                // reads an empty id as every configured account.
                _viewModel.Accounts.Add(new AccountOption(string.Empty, "All accounts", 0, isAll: true));
            }

            foreach (var account in configuredAccounts)
            {
                _viewModel.Accounts.Add(new AccountOption(account.EntryId, account.DisplayName, account.TaskSetId, isAll: false));
            }

        }

        /// <summary>
        /// Each option holds a lambda that RefreshDataAsync evaluates, so ranges follow the current
        /// date rather than the date the window opened. Each end is the midnight after the last
        /// included day.
        /// </summary>
        private void LoadTimeframes()
        {
            _viewModel.DoneTimeframes.Clear();

            _viewModel.DoneTimeframes.Add(new DoneTimeframeOption("Today", () =>
            {
                DateTime today = DateTime.Today;
                return (today, today.AddDays(1));
            }));

            _viewModel.DoneTimeframes.Add(new DoneTimeframeOption("Yesterday", () =>
            {
                DateTime today = DateTime.Today;
                return (today.AddDays(-1), today);
            }));

            // Weeks start on Monday: (DayOfWeek + 6) % 7 is the number of days since Monday. On a
            // Wednesday (3) that is 2, and on a Sunday (0) it is 6, which steps back to the
            // previous Monday.
            _viewModel.DoneTimeframes.Add(new DoneTimeframeOption("This week", () =>
            {
                DateTime today = DateTime.Today;
                DateTime start = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                return (start, start.AddDays(7));
            }));

            // Today plus the six days before it make seven days. The 30-day option works the same
            // way with 29 earlier days.
            _viewModel.DoneTimeframes.Add(new DoneTimeframeOption("Last 7 days", () =>
            {
                DateTime today = DateTime.Today;
                return (today.AddDays(-6), today.AddDays(1));
            }));

            _viewModel.DoneTimeframes.Add(new DoneTimeframeOption("Last 30 days", () =>
            {
                DateTime today = DateTime.Today;
                return (today.AddDays(-29), today.AddDays(1));
            }));

            // Makes Today the default selection.
            if (_viewModel.DoneTimeframes.Count > 0)
            {
                _viewModel.SelectedTimeframe = _viewModel.DoneTimeframes[0];
            }
        }

        /// <summary>
        /// Returns without doing anything when a refresh is running, or when no timeframe, account
        /// or planner is available. Such a call is dropped, not queued. The account id is captured
        /// before any await, so the account loaded is the one selected when the refresh started.
        /// </summary>
        private async Task RefreshDataAsync(bool showProgress = false)
        {
            if (_isRefreshing) return;
            if (_viewModel.SelectedTimeframe == null || _viewModel.SelectedAccount == null)
                return;

            Planner planner = Planner.Singleton;
            if (planner == null) return;

            string accountEntryId = _viewModel.SelectedAccount.EntryId;

            _isRefreshing = true;
            BusyProgressWindow progressWindow = null;

            try
            {
                // Application-wide wait cursor, reset in the finally block.
                Mouse.OverrideCursor = Cursors.Wait;


                if (showProgress)
                {
                    progressWindow = await ShowProgressWindowAsync("Loading tasks...");
                }

                // Updates the shared last working day before loading. A failed lookup falls back
                // to Friday and does not abort the refresh.
                try
                {
                    if (_viewModel.SelectedAccount.IsAll)
                    {
                        _lastWorkingDayOfWeek = DayOfWeek.Friday;
                    }
                    else
                    {
                        _lastWorkingDayOfWeek = planner.GetLastWorkingDayOfWeekForTaskSet(_viewModel.SelectedAccount.TaskSetId);
                    }
                }
                catch
                {
                    _lastWorkingDayOfWeek = DayOfWeek.Friday;
                }

                (DateTime start, DateTime end) = _viewModel.SelectedTimeframe.GetRange();
                // Resolved here on the UI thread, so the background task works on a plain list
                // instead of reading the view model's Accounts collection.
                List<string> categoryAccountIds = ResolveCategoryAccountIds(accountEntryId);

                (TaskBoardLoadResult data, HashSet<string> outOfTimeIds, HashSet<string> reviewIds, IReadOnlyDictionary<string, Brush> categoryColors) = await Task.Run(() =>
                {
                    // Background work: loads the board, collects out-of-time and review task ids
                    // into case-insensitive sets that skip empty ids, and builds the category
                    // brush map. Null task collections become empty sets.
                    TaskBoardLoadResult boardData = planner.LoadTaskBoard(accountEntryId, start, end);
                    HashSet<string> outOfTimeTaskIds = planner.OutOfTimeTasks?.Where(t => !string.IsNullOrEmpty(t.Id)).Select(t => t.Id).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> reviewTaskIds = planner.ReviewTasks?.Where(t => !string.IsNullOrEmpty(t?.Id)).Select(t => t.Id).ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    IReadOnlyDictionary<string, Brush> colors = BuildCategoryColorMap(planner, categoryAccountIds);
                    return (boardData, outOfTimeTaskIds, reviewTaskIds, colors);
                });

                // The category is read after the await, so the filter is whatever is selected when
                // loading finishes. None or All means no filter, passed as null.
                CategoryOption selectedCategory = _viewModel.SelectedCategory;
                string filter = selectedCategory != null && !selectedCategory.IsAll ? selectedCategory.Name : null;
                _viewModel.Apply(data, filter, outOfTimeIds, categoryColors, reviewIds);
                UpdateCategoryMenuOptions(categoryColors);
            }
            catch (System.Exception ex)
            {
                // Any exception, including one from the background task that resurfaces at the
                // await, is reported here and ends the refresh.
                MessageBox.Show(this, "Failed to load tasks: " + ex.Message, "Task Board", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (progressWindow != null)
                {
                    await CloseProgressWindowAsync(progressWindow);
                }

                // Yields at Loaded priority, which is below DataBind and Render. The layout and
                // render work queued by Apply is therefore processed before the cursor is restored
                // and the guard is released.
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                Mouse.OverrideCursor = null;
                // The pending flag is read and cleared before _isRefreshing is released. The
                // follow-up is posted at Background priority and runs without the progress window.
                bool shouldQueueRefresh = _refreshRequestedWhileBusy;
                _refreshRequestedWhileBusy = false;
                _isRefreshing = false;

                if (shouldQueueRefresh)
                {
                    Dispatcher.BeginInvoke(new Func<Task>(() => RefreshDataAsync()), DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// Callable from any thread; it marshals synchronously to the UI thread. During a refresh
        /// it only marks a follow-up. Otherwise it starts a refresh without awaiting it, and that
        /// refresh reports its own load failures.
        /// </summary>
        public void RequestRefreshAfterReplan()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(RequestRefreshAfterReplan);
                return;
            }

            if (_isRefreshing)
            {
                _refreshRequestedWhileBusy = true;
                return;
            }

            RefreshDataAsync();
        }

        /// <summary>
        /// Shows an owned, non-modal progress window and then yields at Background priority, which
        /// is below Render. The window therefore gets drawn before the caller starts the long load.
        /// </summary>
        private async Task<BusyProgressWindow> ShowProgressWindowAsync(string message)
        {
            var progressWindow = new BusyProgressWindow(message)
            {
                Owner = this
            };

            progressWindow.Show();
            progressWindow.ResetProgress();
            progressWindow.Activate();

            await progressWindow.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);

            return progressWindow;
        }

        /// <summary>
        /// Closes on the progress window's own dispatcher: directly when already on that thread,
        /// otherwise queued at Background priority. Close is called only while the window is
        /// visible.
        /// </summary>
        private static Task CloseProgressWindowAsync(BusyProgressWindow progressWindow)
        {
            if (progressWindow == null)
            {
                return Task.CompletedTask;
            }

            if (progressWindow.Dispatcher.CheckAccess())
            {
                if (progressWindow.IsVisible)
                {
                    progressWindow.Close();
                }
                return Task.CompletedTask;
            }

            return progressWindow.Dispatcher.InvokeAsync(() =>
            {
                if (progressWindow.IsVisible)
                {
                    progressWindow.Close();
                }
            }, DispatcherPriority.Background).Task;
        }

        /// <summary>
        /// An empty id (the All option) gives every configured account's non-empty id. Otherwise it
        /// gives a one-item list with the stored id, or an empty list when no account matches.
        /// </summary>
        private List<string> ResolveCategoryAccountIds(string accountEntryId)
        {
            if (string.IsNullOrEmpty(accountEntryId))
            {
                return _viewModel.Accounts.Where(a => !a.IsAll && !string.IsNullOrEmpty(a.EntryId)).Select(a => a.EntryId).ToList();
            }

            return _viewModel.Accounts.Where(a => string.Equals(a.EntryId, accountEntryId, StringComparison.OrdinalIgnoreCase)).Select(a => a.EntryId).ToList();
        }

        /// <summary>
        /// Merges category colors across accounts. The first account that defines a name wins,
        /// compared case-insensitively. If "Work" is red in the first account and blue in the
        /// second, it stays red. Blank names are skipped, and a null planner or id list gives an
        /// empty map.
        /// </summary>
        private static IReadOnlyDictionary<string, Brush> BuildCategoryColorMap(Planner planner, IEnumerable<string> accountEntryIds)
        {
            var categoryBrushMap = new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
            if (planner == null || accountEntryIds == null)
            {
                return categoryBrushMap;
            }

            foreach (string accountEntryId in accountEntryIds.Where(id => !string.IsNullOrEmpty(id)))
            {
                try
                {
                    IReadOnlyList<OutlookCategoryInfo> categories = planner.GetOutlookCategories(accountEntryId);
                    if (categories == null)
                    {
                        continue;
                    }

                    foreach (OutlookCategoryInfo category in categories)
                    {
                        if (string.IsNullOrWhiteSpace(category?.Name))
                        {
                            continue;
                        }

                        if (!categoryBrushMap.ContainsKey(category.Name))
                        {
                            categoryBrushMap[category.Name] = ResolveCategoryBrush(category.Color);
                        }
                    }
                }
                catch
                {
                    // Ignore per-account category lookup failures.
                }
            }

            return categoryBrushMap;
        }

        /// <summary>
        /// Cached frozen brush for a known color, gray fallback otherwise.
        /// </summary>
        private static Brush ResolveCategoryBrush(OlCategoryColor color)
        {
            if (CategoryBrushCache.TryGetValue(color, out SolidColorBrush brush))
            {
                return brush;
            }
            return FallbackCategoryBrush;
        }

        /// <summary>
        /// Turns a due group back into a date: null or unknown gives today, ThisWeek gives the
        /// coming last working day, and Later gives the last working day on or after seven days
        /// out. With Friday as the last working day and today a Wednesday, ThisWeek is 2 days ahead
        /// and Later is 9 days ahead.
        /// </summary>
        private static DateTime ResolveDueDate(TaskDueGroup? group)
        {
            DateTime today = DateTime.Today;
            if (group == null)
            {
                return today;
            }

            switch (group.Value)
            {
                case TaskDueGroup.Today:
                    return today;
                case TaskDueGroup.Tomorrow:
                    return today.AddDays(1);
                case TaskDueGroup.ThisWeek:
                    return GetUpcomingWeekEnd(today);
                case TaskDueGroup.Later:
                    return GetUpcomingWeekEnd(today.AddDays(7));
                default:
                    return today;
            }
        }

        /// <summary>
        /// (last - weekday + 7) % 7 is always between 0 and 6, so the result is on or after the
        /// date. With Friday (5) as the last working day: a Saturday (6) gives 6, which is next
        /// Friday, and a Friday gives 0.
        /// </summary>
        private static DateTime GetUpcomingWeekEnd(DateTime date)
        {
            int diffDays = ((int)_lastWorkingDayOfWeek - (int)date.DayOfWeek + 7) % 7;
            return date.AddDays(diffDays).Date;
        }

        /// <summary>
        /// Years before 1900 count as no due date and give Later. Overdue dates fall into Today.
        /// Tomorrow is tested before ThisWeek. When today is itself the last working day,
        /// GetUpcomingWeekEnd(today) is today, so no date falls into ThisWeek.
        /// </summary>
        private static TaskDueGroup DetermineGroup(OutlookTask task)
        {
            DateTime dueDate = task.DueDate.Year < 1900 ? DateTime.MinValue : task.DueDate.Date;
            if (dueDate == DateTime.MinValue)
            {
                return TaskDueGroup.Later;
            }

            DateTime today = DateTime.Today;
            if (dueDate <= today) return TaskDueGroup.Today;
            if (dueDate == today.AddDays(1)) return TaskDueGroup.Tomorrow;
            if (dueDate <= GetUpcomingWeekEnd(today)) return TaskDueGroup.ThisWeek;
            return TaskDueGroup.Later;
        }

        /// <summary>
        /// Shows the progress window. If a refresh is already running, the click has no effect.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshDataAsync(showProgress: true);
        }
    }
}
