/*
 * Part of the task board window that keeps the board in step with the Planner and with the user's
 * filters. RefreshDataAsync is the central path: on the first run it loads the accounts and
 * Done-column timeframes, it does the task, alert and category loading on a worker thread, caches
 * the results, and then applies them to the board either in full or incrementally. Notifications
 * from other threads are marshalled to the UI thread. While a refresh is running they are recorded
 * in flags, and the refresh's finally block turns those flags into at most one follow-up. The
 * _isRefreshing flag, a counted wait cursor and the loading overlay are shared across these paths.
 * Search typing is debounced by a timer before it reaches the board, and one text box is moved
 * between cards for duration editing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MyPA;
using MyPA.Agenda;
using MyPA.Tasks;

namespace MyPA
{
    /// <summary>
    /// The task board window: columns of task cards with account, category, alert and search filters.
    /// </summary>
    public partial class AgendaWindow : ModernWindow, ITaskMenuHost
    {
        /// <summary>
        /// Copies the board's search text into the box, hopping to the UI thread with a blocking
        /// Invoke when called from elsewhere.
        /// </summary>
        private void UpdateSearchTextBox()
        {
            // Ensure UI updates happen on the UI thread
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(UpdateSearchTextBox);
                return;
            }

            if (SearchTextBox == null)
            {
                return;
            }

            // The flag makes SearchTextBox_TextChanged skip the debounce for this programmatic
            // change, so the board's own text is not queued to be written back to it; filter
            // highlights still update.
            _suppressSearchBoxUpdate = true;
            SearchTextBox.Text = _board.SearchText ?? string.Empty;
            _suppressSearchBoxUpdate = false;
        }

        /// <summary>
        /// Builds the single duration text box that AttachSharedDurationEditor moves from card to
        /// card; its handlers are attached once here, so moving the box does not attach them again.
        /// </summary>
        private TextBox CreateSharedDurationEditor()
        {
            var textBox = new TextBox
            {
                BorderThickness = new Thickness(0),
                Width = 60,
                FontSize = 11,
                TextAlignment = TextAlignment.Right,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Padding = new Thickness(0)
            };

            textBox.LostFocus += DurationTextBox_LostFocus;
            textBox.KeyDown += DurationTextBox_KeyDown;

            return textBox;
        }

        private void AttachSharedDurationEditor(TaskCardViewModel card, ContentControl host)
        {
            if (card == null || host == null)
            {
                return;
            }

            // Moving to a different host first empties the old one, since a WPF element can be the
            // content of only one parent at a time; re-attaching to the same host skips that step.
            if (!ReferenceEquals(_activeDurationEditorHost, host))
            {
                DetachSharedDurationEditor();
            }

            _activeDurationEditorHost = host;
            host.Content = _sharedDurationTextBox;

            // Tag records which card the text belongs to; DetachSharedDurationEditor clears it and
            // the text again.
            _sharedDurationTextBox.Tag = card;
            _sharedDurationTextBox.Text = card.DurationText ?? string.Empty;

            // Focus is deferred to Loaded priority so the box is in its new host's visual tree
            // first; if another attach or a detach has replaced the host in the meantime, the
            // stale request does nothing.
            _sharedDurationTextBox.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!ReferenceEquals(_activeDurationEditorHost, host))
                {
                    return;
                }

                _sharedDurationTextBox.Focus();
                _sharedDurationTextBox.SelectAll();
            }), DispatcherPriority.Loaded);
        }

        private void DetachSharedDurationEditor()
        {
            if (_activeDurationEditorHost != null)
            {
                _activeDurationEditorHost.Content = null;
                _activeDurationEditorHost = null;
            }

            if (_sharedDurationTextBox != null)
            {
                _sharedDurationTextBox.Tag = null;
                _sharedDurationTextBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Called at the start of RefreshDataAsync so no card is left in duration-edit mode while
        /// the board is reloaded; the card is switched off and then passed to
        /// ClearActiveDurationEditor.
        /// </summary>
        private void CloseInlineEditors()
        {
            if (_activeDurationEditor != null)
            {
                var editor = _activeDurationEditor;
                editor.IsDurationEditing = false;
                ClearActiveDurationEditor(editor);
            }
        }

        /// <summary>
        /// True only when the window is really on screen: visible, with Visibility set to Visible,
        /// and not minimized. A hidden window therefore never gets the overlay from a refresh.
        /// </summary>
        private bool ShouldShowProgressWindow()
        {
            return IsVisible && Visibility == Visibility.Visible && WindowState != WindowState.Minimized;
        }
        /// <summary>
        /// Runs synchronously on the UI thread, then dims and disables ContentGrid behind the
        /// overlay; the visibility flag set at the end is what HideLoadingOverlay checks.
        /// </summary>
        private void ShowLoadingOverlay(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ShowLoadingOverlay(message));
                return;
            }

            // The named controls are null until InitializeComponent has run; until then nothing is
            // shown.
            if (LoadingOverlay == null || LoadingOverlayMessage == null || ContentGrid == null)
            {
                return;
            }

            // While a replan overlay is active, this overlay is not stacked on top of it: any
            // loading overlay is hidden instead, and the call ends.
            if (_isReplanOverlayActive)
            {
                HideLoadingOverlay();
                return;
            }

            LoadingOverlayMessage.Text = string.IsNullOrWhiteSpace(message)
                ? "Loading tasks..."
                : message;

            LoadingOverlay.Visibility = Visibility.Visible;
            LoadingOverlay.IsHitTestVisible = true;
            LoadingOverlay.Opacity = 1;

            if (LoadingOverlayProgress != null)
            {
                LoadingOverlayProgress.IsIndeterminate = true;
            }

            // ContentGrid is disabled so clicks cannot reach the board during loading, and the
            // overlay is made hit-testable so it takes them instead.
            ContentGrid.IsEnabled = false;
            ContentGrid.Opacity = LoadingOverlayDimOpacity;
            _isLoadingOverlayVisible = true;
        }

        /// <summary>
        /// Undoes ShowLoadingOverlay. It returns early unless the flag is set, so the frequent
        /// calls made when no overlay is shown leave ContentGrid's state alone.
        /// </summary>
        private void HideLoadingOverlay()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(HideLoadingOverlay);
                return;
            }

            if (!_isLoadingOverlayVisible)
            {
                return;
            }

            if (ContentGrid != null)
            {
                ContentGrid.IsEnabled = true;
                ContentGrid.Opacity = 1;
            }

            if (LoadingOverlay != null)
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
                LoadingOverlay.IsHitTestVisible = false;
            }

            _isLoadingOverlayVisible = false;
        }
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Highlights are updated for every change, programmatic ones included, before the
            // suppression check.
            UpdateFilterHighlights();
            if (_suppressSearchBoxUpdate)
            {
                return;
            }

            _pendingSearchText = (sender as TextBox)?.Text ?? string.Empty;

            // Restart the debounce timer for each keystroke so rapid typing
            // does not trigger expensive board-wide filtering for every character.
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        // Frozen so one brush can be shared by every control that uses it.
        private static SolidColorBrush FreezeBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private void UpdateFilterHighlights()
        {
            // Skip during the InitializeComponent() call — the named controls aren't assigned yet.
            if (categoryCombo == null || alertsFilterCombo == null || SearchTextBox == null)
            {
                return;
            }

            // A filter counts as active when a category other than the All entry is selected, or
            // an alert mode other than All is chosen, or the box holds non-whitespace text. Search
            // reads the box rather than _board.SearchText, so it lights up before the debounce
            // applies the text.
            bool categoryActive = _board?.SelectedCategory != null && !_board.SelectedCategory.IsAll;
            bool alertActive = _board?.SelectedAlertFilter?.Mode != null && _board.SelectedAlertFilter.Mode != AlertFilterMode.All;
            bool searchActive = !string.IsNullOrWhiteSpace(SearchTextBox.Text);

            SetFilterHighlight(categoryCombo, categoryActive, "Filtering by category — showing one category only");
            SetFilterHighlight(alertsFilterCombo, alertActive, "Filtering by alert — showing a subset of tasks");
            SetFilterHighlight(SearchTextBox, searchActive, "Filtering by search text");
        }

        /// <summary>
        /// The inactive branch uses ClearValue to drop the local values set by the active branch,
        /// so the control falls back to its style or inherited values instead of to hard-coded
        /// ones.
        /// </summary>
        private static void SetFilterHighlight(System.Windows.Controls.Control control, bool active, string activeTooltip)
        {
            if (active)
            {
                control.BorderBrush = FilterActiveBorderBrush;
                control.BorderThickness = new Thickness(2);
                control.Background = FilterActiveBackgroundBrush;
                control.ToolTip = activeTooltip;
            }
            else
            {
                control.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
                control.ClearValue(System.Windows.Controls.Control.BorderThicknessProperty);
                control.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
                control.ClearValue(System.Windows.FrameworkElement.ToolTipProperty);
            }
        }

        private void SearchClearButton_Click(object sender, RoutedEventArgs e)
        {
            if (SearchTextBox == null)
            {
                return;
            }

            // Stop any in-flight debounce tick so it can't re-apply a stale prefix after the user cleared.
            _searchDebounceTimer.Stop();
            _pendingSearchText = string.Empty;

            // Suppressed so that clearing the box does not restart the debounce timer that was
            // just stopped.
            _suppressSearchBoxUpdate = true;
            SearchTextBox.Text = string.Empty;
            _suppressSearchBoxUpdate = false;

            var stopwatch = Stopwatch.StartNew();
            // The board is updated directly rather than through the timer, so the cleared filter
            // applies at once.
            _board.SearchText = string.Empty;
            LogInteractionTime("clear search", stopwatch);
            SearchTextBox.Focus();
        }

        /// <summary>
        /// Runs once per burst of typing: the timer is stopped so it does not tick again until the
        /// next keystroke restarts it, then the last captured text is applied and its cost is
        /// logged.
        /// </summary>
        private void SearchDebounceTimer_Tick(object sender, EventArgs e)
        {
            _searchDebounceTimer.Stop();

            var stopwatch = Stopwatch.StartNew();
            _board.SearchText = _pendingSearchText ?? string.Empty;
            LogInteractionTime("apply search", stopwatch, $"\"{_pendingSearchText}\"");
        }

        /// <summary>Selects an account by EntryId, or the first real account when empty (default for fresh screen).</summary>
        public void SelectAccount(string accountEntryId)
        {
            if (string.IsNullOrEmpty(accountEntryId))
            {
                // With no id, the first entry that is not the All option is chosen, falling back
                // to the first entry, or null when the list is empty.
                accountCombo.SelectedItem = _board.Accounts.FirstOrDefault(a => !a.IsAll) ?? _board.Accounts.FirstOrDefault();
                return;
            }

            // Ids are matched case-insensitively; an unknown id leaves the current selection
            // unchanged.
            var option = _board.Accounts.FirstOrDefault(a => string.Equals(a.EntryId, accountEntryId, StringComparison.OrdinalIgnoreCase));
            if (option != null)
            {
                accountCombo.SelectedItem = option;
            }
        }

        /// <summary>Marks the cards as reviewed on the board and removes them from the Planner's review list.</summary>
        private void ConfirmReviewed(Planner planner, IReadOnlyList<TaskCardViewModel> cards)
        {
            if (cards == null || cards.Count == 0)
            {
                return;
            }

            // Restamp the in-memory copies too, so the Review alert clears at once.
            _board.MarkTasksConfirmed(cards);
            // The board is updated even without a Planner; in that case only the Planner's review
            // list and the badge stay as they were.
            if (planner == null)
            {
                return;
            }

            // A null card or null source passes a null id to RemoveFromReview; the badge is then
            // recounted from the Planner.
            planner.RemoveFromReview(cards.Select(c => c?.Source?.Id));
            PublishAlertCount();
        }

        private void ColumnAddButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while a refresh is running.
            if (_isRefreshing)
            {
                return;
            }

            if (!(sender is FrameworkElement fe) || !(fe.Tag is TaskBoardColumn column))
            {
                return;
            }

            // Each column opens the composer with its own preset. Backlog gets no date and no
            // number. InProgress, Waiting and Done get today's date with 1, 3 and 2 respectively.
            // Any other column gets today's date with no number.
            switch (column)
            {
                case TaskBoardColumn.Backlog:
                    ShowTaskComposer(sender, null, null);
                    break;
                case TaskBoardColumn.InProgress:
                    ShowTaskComposer(sender, DateTime.Today, 1);
                    break;
                case TaskBoardColumn.Waiting:
                    ShowTaskComposer(sender, DateTime.Today, 3);
                    break;
                case TaskBoardColumn.Done:
                    ShowTaskComposer(sender, DateTime.Today, 2);
                    break;
                default:
                    ShowTaskComposer(sender, DateTime.Today, null);
                    break;
            }
        }

        /// <summary>
        /// Shows an owned dialog anchored next to the current mouse position, when one is available.
        /// </summary>
        private bool? ShowBoardDialog(Window dialog)
        {
            Point? anchor = null;
            // PointToScreen throws when the window has no presentation source; the dialog is then
            // shown without an anchor.
            try { anchor = PointToScreen(Mouse.GetPosition(this)); } catch { /* no current mouse position */ }
            return DialogAnchor.ShowAnchored(dialog, this, anchor);
        }

        /// <summary>Publishes the Planner's alert tally to the alert count badge and logs its breakdown.</summary>
        private void PublishAlertCount()
        {
            Planner planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            // The badge shows OnTheBoard, computed from the Planner's current lists. The logged
            // _cached counts come from the last board load, so the log line shows both sides when
            // they differ.
            Planning.PlanAlerts alerts = Planning.PlanAlerts.From(planner.OutOfTimeTasks, planner.ReviewTasks, planner.UnplannedDays.Count);
            Logger.LogInfo($"Alerts: {alerts.OnTheBoard} on the board = {alerts.OutOfTimeIds.Count} out of time, "
                + $"{alerts.NeedsReviewIds.Count} to review, {alerts.NoDurationIds.Count} without a duration. "
                + $"Not shown here: {alerts.UnplannedDayCount} unplanned day(s). "
                + $"Board holds {_cachedOutOfTimeIds?.Count ?? 0} out of time, {_cachedReviewIds?.Count ?? 0} to review.");
            _viewModel?.SetAlertCount(alerts.OnTheBoard);
        }

        /// <summary>
        /// Switches the view to the alert tasks only.
        /// </summary>
        private void AlertsChip_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.IsBoardHeavy = true;
            // The filter is queued at Loaded priority rather than run inline, so it runs after the
            // click and any work already queued at higher priority.
            Dispatcher.BeginInvoke(new Action(ShowAlertsOnly), DispatcherPriority.Loaded);

        }

        public void ShowAlertsOnly()
        {
            // This public entry can be called before the window has loaded. In that case a
            // one-shot Loaded handler applies the filter and removes itself, so it runs once even
            // if Loaded fires again.
            if (!IsLoaded)
            {
                RoutedEventHandler handler = null;
                handler = (s, args) =>
                {
                    Loaded -= handler;
                    ApplyAlertsOnlyFilter();
                };
                Loaded += handler;
                return;
            }

            ApplyAlertsOnlyFilter();
        }

        private void LoadAccounts()
        {
            // The list is cleared first, so without a Planner the account combo ends up empty.
            _board.Accounts.Clear();
            // PlannerAccountInfo records already expose friendly names; no additional lookup needed.
            Planner planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            // A null account list counts as none configured. The All option, with an empty EntryId
            // and task set 0, goes first and is added only when at least one account exists.
            var configured = planner.GetConfiguredAccounts()?.ToList() ?? new List<PlannerAccountInfo>();
            // Add an "All accounts" option whenever any account is configured.
            if (configured.Count > 0)
            {
                _board.Accounts.Add(new AccountOption(string.Empty, "All accounts", 0, isAll: true));
            }
            foreach (PlannerAccountInfo info in configured)
            {
                _board.Accounts.Add(new AccountOption(info.EntryId, info.DisplayName, info.TaskSetId));
            }
        }

        private void LoadTimeframes()
        {
            _board.DoneTimeframes.Clear();
            // Each option stores a function rather than fixed dates, so its range follows
            // DateTime.Today at the time it is evaluated. Each range ends at midnight after its
            // last day: with today the 10th, Last 7 days gives the 4th up to the 11th, covering
            // the 4th through the 10th.
            _board.DoneTimeframes.Add(new DoneTimeframeOption("Today", () => (DateTime.Today, DateTime.Today.AddDays(1))));
            _board.DoneTimeframes.Add(new DoneTimeframeOption("Yesterday", () => (DateTime.Today.AddDays(-1), DateTime.Today)));
            _board.DoneTimeframes.Add(new DoneTimeframeOption(ThisWeekTimeframe, () =>
            {
                var start = WeekBoundary.StartOfWeek(DateTime.Today);
                return (start, start.AddDays(7));
            }));
            _board.DoneTimeframes.Add(new DoneTimeframeOption("Last 7 days", () => (DateTime.Today.AddDays(-6), DateTime.Today.AddDays(1))));
            _board.DoneTimeframes.Add(new DoneTimeframeOption("Last 30 days", () => (DateTime.Today.AddDays(-29), DateTime.Today.AddDays(1))));

            // This week is the default; the fallback to the first option applies only if no option
            // has that name.
            _board.SelectedTimeframe = _board.DoneTimeframes.FirstOrDefault(t =>
                    string.Equals(t.Name, ThisWeekTimeframe, StringComparison.Ordinal))
                ?? _board.DoneTimeframes.FirstOrDefault();
        }

        private void UpdateLastWorkingDayOfWeek(Planner planner)
        {
            // Friday is used when there is no Planner, when no single account is selected (none,
            // or the All option), and when the Planner lookup throws; only a specific account's
            // task set gets its own setting.
            if (planner == null) { _lastWorkingDayOfWeek = DayOfWeek.Friday; return; }
            try
            {
                if (_board.SelectedAccount == null || _board.SelectedAccount.IsAll)
                {
                    _lastWorkingDayOfWeek = DayOfWeek.Friday;
                    return;
                }
                _lastWorkingDayOfWeek = planner.GetLastWorkingDayOfWeekForTaskSet(_board.SelectedAccount.TaskSetId);
            }
            catch { _lastWorkingDayOfWeek = DayOfWeek.Friday; }
        }

        /// <summary>
        /// A call made while another refresh is running returns at once and records nothing;
        /// callers that must not lose a request set _refreshRequestedWhileBusy themselves.
        /// forceFullRebind invalidates the Planner's planning store and rebuilds the board with
        /// Apply instead of ApplyIncremental.
        /// </summary>
        private async Task RefreshDataAsync(bool showProgress = false, string progressMessage = null, bool forceFullRebind = false)
        {
            if (_isRefreshing)
            {
                return;
            }

            Planner planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            if (forceFullRebind)
            {
                planner.InvalidatePlanningStore();
            }

            // The flag and the wait cursor are undone in finally, which runs even when loading
            // throws.
            _isRefreshing = true;
            PushWaitCursor();
            try
            {
                CloseInlineEditors();

                if (showProgress && ShouldShowProgressWindow())
                {
                    string message = string.IsNullOrEmpty(progressMessage)
                        ? (_hasLoadedInitialData ? "Loading your tasks..." : "Loading your tasks...")
                        : progressMessage;

                    ShowLoadingOverlay(message);
                }
                else
                {
                    HideLoadingOverlay();
                }

                // First load only: fill in accounts and timeframes and pick the initial account
                // and category. Later refreshes keep whatever the user has chosen.
                if (!_hasLoadedInitialData)
                {
                    LoadAccounts();
                    LoadTimeframes();

                    if (_board.SelectedTimeframe == null && _board.DoneTimeframes.Count > 0)
                    {
                        _board.SelectedTimeframe = _board.DoneTimeframes[0];
                    }

                    if (!string.IsNullOrEmpty(_initialAccountId))
                    {
                        SelectAccount(_initialAccountId);
                    }
                    else
                    {
                        AccountOption first = _board.Accounts.FirstOrDefault(a => !a.IsAll) ?? _board.Accounts.FirstOrDefault();
                        if (first != null)
                        {
                            _board.SelectedAccount = first;
                        }
                    }

                    // The category defaults to the first entry when none is selected and
                    // categories exist.
                    if (_board.SelectedCategory == null && _board.Categories.Count > 0)
                    {
                        _board.SelectedCategory = _board.Categories[0];
                    }
                }

                UpdateLastWorkingDayOfWeek(planner);

                (DateTime start, DateTime end) = _board.SelectedTimeframe.GetRange();
                Logger.LogInfo($"Task Board: Done column loading '{_board.SelectedTimeframe.Name}' " +
                               $"({start:d} to {end:d}).");

                string loadAccountEntryId = string.Empty;

                // The board is loaded with an empty account id, and category account ids are
                // resolved from an empty id on the UI thread; the worker lambda uses only these
                // locals and the Planner.
                List<string> categoryAccountIds = ResolveCategoryAccountIds(string.Empty);

                // Heavy work — the task lists, the alert state sets and the category caches — stays off
                // the UI thread.
                (TaskBoardLoadResult result, HashSet<string> outOfTimeIds, HashSet<string> reviewIds, HashSet<string> fullyScheduledIds, IDictionary<string, Brush> categoryBrushes, Dictionary<string, IReadOnlyList<OutlookCategoryInfo>> accountCategories) =
                    await Task.Run(() =>
                    {
                        TaskBoardLoadResult loaded = planner.LoadTaskBoard(loadAccountEntryId, start, end);

                        (HashSet<string> outOfTime, HashSet<string> review, HashSet<string> fullyScheduled) = BoardLoader.CaptureAlertStateSnapshot(planner);

                        Dictionary<string, IReadOnlyList<OutlookCategoryInfo>> builtAccountCategories =
                            BoardLoader.BuildAccountCategoryCache(planner, categoryAccountIds);

                        IDictionary<string, Brush> colors =
                            BoardLoader.BuildCategoryColorMap(builtAccountCategories);

                        return (loaded, outOfTime, review, fullyScheduled, colors, builtAccountCategories);
                    });

                // Back on the UI thread after the await. Null sets become empty case-insensitive
                // sets, and the brushes are copied into a case-insensitive dictionary, so these
                // caches are not null after a successful load.
                _cachedData = result;
                _cachedOutOfTimeIds = outOfTimeIds ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _cachedReviewIds = reviewIds ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _cachedFullyScheduledIds = fullyScheduledIds ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _cachedCategoryBrushes = categoryBrushes != null
                    ? new Dictionary<string, Brush>(categoryBrushes, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
                // The account-category cache is cleared and refilled in place, with null lists
                // stored as empty arrays, before the board receives it.
                _cachedAccountCategories.Clear();
                if (accountCategories != null)
                {
                    foreach (KeyValuePair<string, IReadOnlyList<OutlookCategoryInfo>> accountCategory in accountCategories)
                    {
                        _cachedAccountCategories[accountCategory.Key] = accountCategory.Value ?? Array.Empty<OutlookCategoryInfo>();
                    }
                }

                _board.SetAccountCategories(_cachedAccountCategories);

                // The first load and forced rebinds rebuild the board with Apply; every other
                // refresh passes the same arguments to ApplyIncremental.
                if (!_hasLoadedInitialData || forceFullRebind)
                {
                    _board.Apply(
                        _cachedData,
                        _board.SelectedAccount,
                        _board.SelectedCategory,
                        _cachedOutOfTimeIds,
                        _cachedCategoryBrushes,
                        _cachedReviewIds,
                        _cachedFullyScheduledIds);
                }
                else
                {
                    _board.ApplyIncremental(
                        _cachedData,
                        _board.SelectedAccount,
                        _board.SelectedCategory,
                        _cachedOutOfTimeIds,
                        _cachedCategoryBrushes,
                        _cachedReviewIds,
                        _cachedFullyScheduledIds);
                }
                UpdateCategoryMenuOptions(_cachedCategoryBrushes, _board.SelectedAccount?.EntryId, _board.SelectedAccount?.IsAll == false);

                PublishAlertCount();

                // Set only after a load succeeds, so a failed first load repeats the account and
                // timeframe setup on the next refresh.
                _hasLoadedInitialData = true;
            }
            catch (Exception ex)
            {
                // Any failure is shown in a message box owned by this window; the finally block
                // still runs afterwards.
                MessageBox.Show(this,
                    "Failed to load tasks: " + ex.Message,
                    "Task Board",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                _isRefreshing = false;
                PopWaitCursor();

                // Deferred requests are taken and cleared now. _isRefreshing is already false, so
                // the follow-up started below is not turned away.
                bool runPendingRefresh = _refreshRequestedWhileBusy;
                bool runAlertRefresh = _alertRefreshRequestedWhileBusy;
                _refreshRequestedWhileBusy = false;
                _alertRefreshRequestedWhileBusy = false;

                // Hide the loading overlay first; nothing after may prevent it.
                try { HideLoadingOverlay(); }
                catch (Exception ex)
                {
                    Logger.LogError("Task Board: failed to hide loading overlay during cleanup.", ex);
                }

                // Each cleanup step has its own try, so a failure in one does not stop the next
                // step or the follow-up scheduling.
                try { ApplyPendingSweepTasks(); }
                catch (Exception ex)
                {
                    Logger.LogError("Task Board: failed to apply pending sweep tasks during cleanup.", ex);
                }

                if (runPendingRefresh)
                {
                    // At most one follow-up is queued, at Background priority; a full refresh
                    // takes precedence and runs without the overlay.
                    Dispatcher.BeginInvoke(new Func<Task>(() => RefreshDataAsync()), DispatcherPriority.Background);
                }
                else if (runAlertRefresh)
                {
                    // One count-only follow-up for alert changes requested while this refresh ran.
                    // Scheduled only because no full refresh is pending.
                    Dispatcher.BeginInvoke(new Func<Task>(() => RefreshAlertStatesAsync()), DispatcherPriority.Background);
                }
            }
        }


        public void RequestRefreshAfterReplan(bool forceFullRebind)
        {
            // Invoked from worker threads. Never block the caller waiting for (possibly abandoned) UI work.
            if (!Dispatcher.CheckAccess())
            {
                UiThread.TryInvoke(Dispatcher, () => RequestRefreshAfterReplan(forceFullRebind),
                    "asking the Planner to refresh after a replan");
                return;
            }

            // Set before the checks below, so the request is recorded even when nothing can run
            // yet.
            _pendingAlertRefresh = true;

            // Don't start a refresh before the first load has completed.
            if (!_initialLoadCompleted)
            {
                return;
            }

            if (_isRefreshing)
            {
                // Let the in-flight refresh run one count-only pass when it finishes.
                _alertRefreshRequestedWhileBusy = true;
                return;
            }

            // Only the alert states are refreshed, not the whole board, and the returned task is
            // not awaited.
            _ = RefreshAlertStatesAsync();
        }

        /// <summary>
        /// A task changed somewhere outside the board. Refreshes the board, showing the loading overlay
        /// when this window is on screen; when a refresh is already running the request is deferred
        /// until it finishes instead of being dropped.
        /// </summary>
        public void NotifyExternalTasksChanged()
        {
            if (!Dispatcher.CheckAccess())
            {
                UiThread.TryInvoke(Dispatcher, NotifyExternalTasksChanged,
                    "telling the Planner that external tasks changed");
                return;
            }

            // Requests that arrive before the first load has completed are dropped.
            if (!_initialLoadCompleted)
            {
                return;
            }

            if (_isRefreshing)
            {
                _refreshRequestedWhileBusy = true;
                return;
            }
            bool showProgress = ShouldShowProgressWindow();
            _ = RefreshDataAsync(showProgress, "Updating external tasks...");
        }

        /// <summary>
        /// One task was completed outside the board. Updates that card in place instead of refreshing
        /// the whole board; while a refresh is running, a refresh is requested for when it finishes.
        /// </summary>
        public void NotifyTaskCompleted(string taskId, DateTime? completedDate = null)
        {
            if (!Dispatcher.CheckAccess())
            {
                UiThread.TryInvoke(Dispatcher, () => NotifyTaskCompleted(taskId, completedDate),
                    "telling the Planner that a task was completed");
                return;
            }

            if (string.IsNullOrWhiteSpace(taskId))
            {
                return;
            }

            // During a refresh the card is not touched; a full refresh is run afterwards instead.
            if (_isRefreshing)
            {
                _refreshRequestedWhileBusy = true;
                return;
            }

            // Unknown or already completed cards are ignored, so a repeated notification has no
            // effect.
            TaskCardViewModel card = _board.FindCardById(taskId);
            if (card == null || card.IsCompleted)
            {
                return;
            }

            const int olTaskComplete = 2;

            // Captured before the status changes so HandlePlacementChange can compare where the
            // card was with where it ends up.
            TaskPlacement previousPlacement = _board.LocateCard(card);

            card.Source.Status = olTaskComplete;
            // Without a completion date, the current local time is used.
            card.Source.DateCompleted = completedDate ?? DateTime.Now;
            card.SetCompletionState(true, card.Source.DateCompleted);

            TaskPlacement updatedPlacement = _board.UpdateCardPlacement(card, card.Source.Id, false, false);
            HandlePlacementChange(card, previousPlacement, updatedPlacement, true);

            // Under a specific alert filter the completed card fades out where it sits.
            if ((_board.SelectedAlertFilter?.Mode ?? AlertFilterMode.All) != AlertFilterMode.All)
            {
                BeginFadeOutForCompletedCard(card);
            }

            // Recurring handling receives the estimated minutes, or 0 when they are missing, and
            // is not awaited.
            _ = HandleRecurringTaskCompletionAsync(card, card.Source?.EstimatedMinutes ?? 0);
        }

        /// <summary>
        /// Runs the action synchronously and returns an already completed task. Both the window
        /// cursor and the global override are restored if the action throws, and the exception
        /// still reaches the caller.
        /// </summary>
        private Task RunWithWaitCursorAsync(Action action)
        {
            if (action == null)
            {
                return Task.CompletedTask;
            }

            Cursor previousCursor = Cursor;
            Cursor = Cursors.Wait;
            PushWaitCursor();
            try
            {
                action();
            }
            finally
            {
                Cursor = previousCursor;
                PopWaitCursor();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Nesting counter: only the outermost push sets Mouse.OverrideCursor, so overlapping
        /// refreshes and actions share one wait cursor.
        /// </summary>
        private void PushWaitCursor()
        {
            if (_waitCursorDepth++ == 0)
            {
                Mouse.OverrideCursor = Cursors.Wait;
            }
        }

        /// <summary>
        /// The depth never drops below zero. At zero the override is cleared now and again after
        /// queued Input work, unless a new push has raised the depth by then.
        /// </summary>
        private void PopWaitCursor()
        {
            if (_waitCursorDepth > 0)
            {
                _waitCursorDepth--;
            }

            if (_waitCursorDepth == 0)
            {
                Mouse.OverrideCursor = null;
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    if (_waitCursorDepth == 0)
                    {
                        Mouse.OverrideCursor = null;
                    }
                }));
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // When the window is activated with no refresh or alert refresh running, the depth is
            // forced to zero and any override is cleared, so a count left above zero cannot keep
            // the wait cursor showing.
            if (!_isRefreshing && !_isAlertRefreshInProgress)
            {
                _waitCursorDepth = 0;
                if (Mouse.OverrideCursor != null)
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }

        /// <summary>
        /// Null counts as empty: null equals an empty set but not a non-empty one. Non-null sets
        /// are compared by count first, then by HashSet.SetEquals.
        /// </summary>
        private static bool SetEquals(HashSet<string> first, HashSet<string> second)
        {
            if (ReferenceEquals(first, second))
            {
                return true;
            }

            if (first == null || second == null)
            {
                return (first?.Count ?? 0) == (second?.Count ?? 0);
            }

            return first.Count == second.Count && first.SetEquals(second);
        }
    }    
}
