/*
 * Drives the agenda window's opening load, its reactions to planner, store and replan events, and
 * its block and card interactions. The opening load is started at most once through
 * RunInitialLoadAsync, which Loaded, EnsureInitialLoad or the visibility handler may trigger;
 * _initialLoadCompleted then gates most later handlers. Store and planner events are queued onto
 * the dispatcher and coalesced through flags, id sets and a settle timer, so a burst of changes
 * costs one redraw. Opening a completion question takes a replan hold through
 * BeginCompletionSuspension, and the Saved, Cancelled and Closed handlers release it. The Closed
 * handler detaches every hooked event and completes _initialLoadSignal with false so pending waits
 * end.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using MyPA.Agenda;
using MyPA.Collections;
using MyPA.Tasks;
using MyPA.Planning;
using MyPACore.Properties;

namespace MyPA
{
    public partial class AgendaWindow : ModernWindow, ITaskMenuHost
    {
        /// <summary>
        /// Only a change to visible goes on; a hide returns at once.
        /// </summary>
        private void AgendaWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(e.NewValue is bool visible) || !visible) return;

            // A shown window must get its plan: if nothing has started the opening load yet,
            // start it now.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The state is read again when the queued work runs, because in the meantime the
                // load may have started or the window may have closed or been hidden.
                if (_initialLoad != null || _isClosed || !IsVisible) return;
                Logger.LogInfo("The Planner was shown without its opening load starting; starting it.");
                EnsureInitialLoad();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Hooks the interaction, planner and reading-pane handlers, restores a saved tab
        /// weighting, then starts the opening load or, when loading is deferred, leaves it for
        /// EnsureInitialLoad.
        /// </summary>
        private async void AgendaWindow_Loaded(object sender, RoutedEventArgs e)
        {
            HookInteractionEvents();
            HookPlannerActivity();
            HookReadingPane();
            // The saved weighting is cleared before it is applied, so it takes effect only once.
            if (_tabToRestoreOnLoad is { } restoredWeighting && _viewModel != null)
            {
                _tabToRestoreOnLoad = null;
                _viewModel.Weighting = restoredWeighting;
            }
            if (_deferInitialLoad)
            {
                // The load is deferred until EnsureInitialLoad is called.
                _initialLoadPending = true;
                return;
            }
            // The task is discarded here; a failure is logged by the continuation that
            // RunInitialLoadAsync attaches.
            _ = RunInitialLoadAsync();
        }

        /// <summary>
        /// Starts the opening load from any thread. Off the UI thread it re-enters itself through a
        /// synchronous Dispatcher.Invoke, so the load fields are read and written only on the UI
        /// thread. Once the load has completed it does nothing; otherwise it clears the deferral
        /// flags and starts the load or rejoins the one already running.
        /// </summary>
        public void EnsureInitialLoad()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke((Action)EnsureInitialLoad);
                return;
            }
            if (_initialLoadCompleted) return;

            _deferInitialLoad = false;
            if (_initialLoadPending) _initialLoadPending = false;

            // While a load is running this returns the same task, so repeated calls start no
            // second load.
            RunInitialLoadAsync();
        }

        private Task RunInitialLoadAsync()
        {
            // Every caller has to see the very same load, so it is started only once.
            if (_initialLoad != null) return _initialLoad;

            _initialLoad = RunInitialLoadOnceAsync();

            // The continuation runs only when the load faults and runs on the thread pool; it logs
            // the error and hides the startup curtain on the UI thread so the window is still
            // usable. It is skipped once the dispatcher is shutting down.
            _ = _initialLoad.ContinueWith(
                t =>
                {
                    Logger.LogError("The Planner's opening load failed; showing the window as it is.", t.Exception);
                    if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke((Action)HideStartupCurtain);
                },
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);

            // The load task itself is returned, not the continuation, so awaiting code sees the
            // load's own outcome.
            return _initialLoad;
        }

        /// <summary>
        /// The opening load: hooks the planner events, waits for startup and any running replan,
        /// then loads the day, the board and the tabs (see <see cref="InitialLoad"/>).
        /// </summary>
        private Task RunInitialLoadOnceAsync() => new InitialLoad { window = this }.RunAsync();

        /// <summary>
        /// Stops the progress animations and detaches every hooked handler. Handlers on the static
        /// ReplanCoordinator and WorkTimerController events would otherwise keep a reference to
        /// this window after it closes.
        /// </summary>
        private void AgendaWindow_Closed(object sender, EventArgs e)
        {	
            StartupCurtainProgress?.Stop();
            DayStripProgress?.Stop();
            UnhookInteractionEvents();
            UnhookPlannerActivity();
            UnhookContactBook();
            if (_currentTimeTimer != null)
            {
                _currentTimeTimer.Stop();
                _currentTimeTimer.Tick -= CurrentTimeTimer_Tick;
            }
            ReplanCoordinator.CurrentDateChanged -= ReplanCoordinator_CurrentDateChanged;
            ReplanCoordinator.LocalClockShifted -= ReplanCoordinator_LocalClockShifted;
            UnhookReplanEvents();
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
                _viewModel.BlockRevealRequested -= ViewModel_BlockRevealRequested;
                _viewModel.BusyChanged -= ViewModel_BusyChanged;
                _viewModel.MailView.SweepViewRequested -= MailView_SweepViewRequested;
                _viewModel.MailView.FolderOpened -= MailView_FolderOpened;
            }
            WorkTimerController.TimerStateChanged -= WorkTimerController_TimerStateChanged;
            // Called unconditionally, so a hold taken by a completion question still open at close
            // is released.
            EndCompletionSuspension();
            // _isClosed is set before the signal completes; an OpenCompletionForTaskAsync waiting
            // on it then gets false and returns. TrySetResult does nothing if the signal has
            // already completed.
            _isClosed = true;
            _initialLoadSignal.TrySetResult(false);
        }

        private void ReplanCoordinator_ReplanCompleted(object sender, ReplanLifecycleEventArgs e)
        {
            // Queued onto the dispatcher because the work touches window elements.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // Only a replan this window showed as in progress has its busy state cleared.
                if (_isReplanInProgress)
                {
                    SetReplanInProgress(false);
                }
                ApplyPlanAvailability();
            }));
        }

        private void ReplanCoordinator_ReplanFailed(object sender, EventArgs e)
        {
            // A failure clears more than a completion does: the overlay text is emptied, the
            // overlay marked inactive and hidden, and then the cursor, the activity line and plan
            // availability are refreshed.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (_isReplanInProgress) SetReplanInProgress(false);
                if (ReplanOverlayMessage != null) ReplanOverlayMessage.Text = string.Empty;
                _isReplanOverlayActive = false;
                UpdateReplanOverlay(false, false);
                UpdateWindowCursor();
                UpdateReplanActivity();
                ApplyPlanAvailability();
            }));
        }

        private void ReplanCoordinator_ReplanStarting(object sender, ReplanLifecycleEventArgs e)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // The starting-state changes are applied by a ReplanStartingUpdate given the event
                // arguments and this window.
                new ReplanStartingUpdate { e = e, window = this }.Apply();
            }));
        }

        private void ReplanCoordinator_ReplanPendingChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke((Action)UpdateReplanActivity);
        }
        private void HeaderSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            AccountConfigurationHelper.ShowSettingsDialog(this);
        }

        private void HeaderHelpButton_Click(object sender, RoutedEventArgs e)
        {
            HelpWindowController.Show();
        }

        private void ReplanCoordinator_HealthChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke((Action)UpdateOutlookHealthChip);
        }

        /// <summary>
        /// Sends each store change down one of two paths. Example: TaskIds empty and AppointmentIds
        /// holding one id is dropped; TaskIds and AppointmentIds both null gives namesNothing true
        /// but touchesCalendar false, so the change goes on, and from a non-local origin it asks
        /// for a full board reload.
        /// </summary>
        private void PlanningStore_Changed(object sender, StoreChangedEventArgs e)
        {
            if (e == null) return;

            // A change that names no tasks but only calendar entries is ignored here.
            bool namesNothing = e.TaskIds == null || e.TaskIds.Count == 0;
            bool touchesCalendar = e.AppointmentIds != null && e.AppointmentIds.Count > 0;
            if (namesNothing && touchesCalendar) return;

            // Local changes redraw the panels and catch up the named cards through coalesced
            // dispatcher calls; all other origins go through the debounced ingest path below.
            if (e.Origin == ChangeOrigin.Local)
            {
                RequestPanelRedraw();
                RequestBoardCatchUp(e.TaskIds);
                return;
            }

            // The id list is held in a local so the queued action keeps the list this event
            // carried.
            IReadOnlyList<string> taskIds = e.TaskIds;
            Dispatcher.BeginInvoke((Action)(() => CoalesceIngestedChange(taskIds, namesNothing)), DispatcherPriority.Background);
        }

        /// <summary>
        /// Debounces changes that came from outside: ids and a reload flag build up, and each call
        /// restarts the settle timer, so the work runs once, IngestSettleDelay after the last
        /// change. Changes that arrive before the opening load completes are dropped.
        /// </summary>
        private void CoalesceIngestedChange(IReadOnlyList<string> taskIds, bool namesNothing)
        {
            if (!_initialLoadCompleted) return;

            // The OR keeps a reload asked for by an earlier change in the same burst.
            _ingestNeedsReload |= namesNothing;
            if (taskIds != null)
            {
                foreach (string id in taskIds)
                {
                    if (!string.IsNullOrEmpty(id)) _ingestedIds.Add(id);
                }
            }

            // The timer is made once and reused, so its Tick handler is attached only once.
            if (_ingestSettleTimer == null)
            {
                _ingestSettleTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
                {
                    Interval = IngestSettleDelay,
                };
                _ingestSettleTimer.Tick += (_, _) =>
                {
                    _ingestSettleTimer.Stop();
                    RequestPanelRedraw();

                    // The batch is copied and reset before any work, so changes that arrive during
                    // the reload start a fresh batch.
                    bool reload = _ingestNeedsReload;
                    List<string> ids = new List<string>(_ingestedIds);
                    _ingestNeedsReload = false;
                    _ingestedIds.Clear();

                    // A full reload covers every card, so the per-id catch-up is skipped when one
                    // is due.
                    if (reload)
                    {
                        UiThread.Observe(
                            RefreshDataAsync(false, null, false),
                            "reloading the board after tasks changed in Outlook");
                        return;
                    }

                    if (ids.Count > 0) CatchUpBoardCards(ids, fromOutlook: true);
                };
            }

            // Stop then Start restarts the interval. Example: with a delay of D, changes at 0 and
            // 0.5D give one Tick at 1.5D.
            _ingestSettleTimer.Stop();
            _ingestSettleTimer.Start();
        }

        /// <summary>
        /// Coalesces redraw requests: while one is queued, further calls return at once. The flag
        /// is cleared inside the queued action, so a request made after it has run queues a new
        /// one.
        /// </summary>
        private void RequestPanelRedraw()
        {
            if (_panelRedrawQueued) return;
            _panelRedrawQueued = true;

            Dispatcher.BeginInvoke((Action)(() =>
            {
                _panelRedrawQueued = false;
                if (!_initialLoadCompleted) return;

                // Outside the Day Plan tab the panels are only marked stale and redrawn when it is shown.
                if (_viewModel == null || _viewModel.Weighting != AgendaWeighting.Day)
                {
                    _panelsStale = true;
                    return;
                }

                _panelsStale = false;
                _viewModel.RefreshTaskCards();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Ids are added to _boardCatchUpIds on every call, but only the first call queues the
        /// work, so a burst of local changes is caught up in one CatchUpBoardCards call. A null or
        /// empty list returns before touching the queue.
        /// </summary>
        private void RequestBoardCatchUp(IReadOnlyList<string> taskIds)
        {
            if (taskIds == null || taskIds.Count == 0) return;
            foreach (string id in taskIds)
            {
                if (!string.IsNullOrEmpty(id)) _boardCatchUpIds.Add(id);
            }
            if (_boardCatchUpQueued) return;
            _boardCatchUpQueued = true;

            Dispatcher.BeginInvoke((Action)(() =>
            {
                _boardCatchUpQueued = false;
                // The set is copied and cleared before the catch-up, so ids added during it wait
                // for the next queued pass.
                List<string> ids = new List<string>(_boardCatchUpIds);
                _boardCatchUpIds.Clear();
                CatchUpBoardCards(ids, fromOutlook: false);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Called when the tab becomes visible: redraws the day only if something wrote while the
        /// tab was away, so a plain tab switch costs nothing. A plan published while another tab
        /// was showing left a pending redraw, which runs first.
        /// </summary>
        private void CatchUpDayPlanIfStale()
        {
            // Nothing is done unless the Day Plan tab is the current one.
            if (_viewModel == null || _viewModel.Weighting != AgendaWeighting.Day) return;

            Func<Task> pendingPlanRedraw = _pendingPlanRedraw;
            _pendingPlanRedraw = null;
            if (pendingPlanRedraw != null)
            {
                // The pending redraw covers the stale panels too, so the flag is cleared and the
                // plain card refresh is skipped.
                _panelsStale = false;
                UiThread.Observe(
                    pendingPlanRedraw(),
                    "redrawing the day for a plan published while another tab was showing");
                return;
            }

            if (!_panelsStale) return;

            _panelsStale = false;
            _viewModel.RefreshTaskCards();
        }

        private void Planner_LinkedAppointmentsChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // Only the cards of the selected block have their linked emails refreshed.
                ObservableCollection<AgendaBlockItemViewModel> items = _viewModel?.SelectedBlock?.Items;
                if (items == null) return;

                foreach (AgendaBlockItemViewModel item in items) item?.RefreshLinkedEmails();
            }));
        }

        /// <summary>
        /// Redraws the day after the plan changes, using the selected date and the selected block's
        /// appointment, or the initial appointment when no block is selected.
        /// </summary>
        private void Planner_PlanChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (!_initialLoadCompleted) return;

                DateTime currentDate = _viewModel.SelectedDate;
                string appointmentId = _viewModel.SelectedBlock?.Appointment?.Id ?? _initialAppointmentId;
                // While the window waits for its first plan, preferCurrent forces an immediate
                // redraw even on another tab.
                bool preferCurrent = _waitingForInitialPlan;

                if (_viewModel.Weighting != AgendaWeighting.Day && !preferCurrent)
                {
                    // The redraw runs as soon as the Day Plan tab is shown.
                    _pendingPlanRedraw = () => RefreshAgendaAfterMiniReplanAsync(currentDate, appointmentId, preferCurrent);
                }
                else
                {
                    _pendingPlanRedraw = null;
                    _ = RefreshAgendaAfterMiniReplanAsync(currentDate, appointmentId, preferCurrent);
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Shows or hides the Outlook health chip. Any state other than Online shows it with text
        /// and tooltip, records when it was shown and stops any pending hide.
        /// </summary>
        private void UpdateOutlookHealthChip()
        {
            if (OutlookHealthChip == null) return;

            OutlookHealth health = ReplanCoordinator.Health;
            OutlookHealthState state = health.State;

            if (state == OutlookHealthState.Online)
            {
                // A chip that has only just appeared stays up long enough to be read.
                HideHealthChipAfterDwell();
                return;
            }

            _healthChipShownAt = DateTime.UtcNow;
            _healthChipHideTimer?.Stop();

            if (OutlookHealthChipText != null)
            {
                bool hung = state == OutlookHealthState.Offline;
                // Offline counts as hung; any other non-Online state is shown as slow. The fixed
                // text is used only when the reason comes back null.
                OutlookHealthChipText.Text = WithoutMeasurement(health.Reason)
                    ?? (hung ? "Outlook is not responding." : "Outlook is answering slowly.");
                OutlookHealthChip.ToolTip = hung
                    ? "MyPA has paused until Outlook answers again. Your changes are queued and nothing is lost."
                    : "Outlook is taking its time. MyPA is still working, just more slowly than usual.";
            }

            OutlookHealthChip.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Drops a trailing measurement - the parenthesised millisecond figures the
        /// connection layer appends for diagnostics - leaving just the plain spoken reason.
        /// </summary>
        private static string WithoutMeasurement(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) return reason;

            int open = reason.IndexOf('(');
            if (open < 0) return reason;

            string trimmed = reason.Substring(0, open).TrimEnd();
            if (trimmed.Length == 0) return reason;
            return trimmed.EndsWith(".", StringComparison.Ordinal) ? trimmed : trimmed + ".";
        }

        /// <summary>
        /// Hides the health chip, but keeps a visible one on screen for HealthChipDwell before
        /// letting it go. Waits whatever is left of the dwell, rather than hiding at once,
        /// when the chip has only just appeared.
        /// </summary>
        private void HideHealthChipAfterDwell()
        {
            if (OutlookHealthChip == null) return;

            // A hidden chip needs no hide, so only a pending timer is stopped.
            if (OutlookHealthChip.Visibility != Visibility.Visible)
            {
                _healthChipHideTimer?.Stop();
                return;
            }

            // Example: with a dwell of 3 s and the chip shown 1 s ago, the timer is set for 2 s.
            // Its Tick calls UpdateOutlookHealthChip, which comes back here if health is still
            // Online and now hides the chip; if health went bad meanwhile, the chip stays and its
            // shown time resets.
            TimeSpan elapsed = DateTime.UtcNow - _healthChipShownAt;
            if (elapsed >= HealthChipDwell)
            {
                _healthChipHideTimer?.Stop();
                OutlookHealthChip.Visibility = Visibility.Collapsed;
                return;
            }

            if (_healthChipHideTimer == null)
            {
                // Created once and reused; each pass sets a new interval and restarts it.
                _healthChipHideTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher);
                _healthChipHideTimer.Tick += (_, _) =>
                {
                    _healthChipHideTimer.Stop();
                    UpdateOutlookHealthChip();
                };
            }

            _healthChipHideTimer.Interval = HealthChipDwell - elapsed;
            _healthChipHideTimer.Stop();
            _healthChipHideTimer.Start();
        }

        /// <summary>
        /// Surfaces replanning in the chrome no matter what content tab is open.
        /// </summary>
        private void UpdateReplanActivity()
        {
            // The status stays null when idle and when the running replan is Quiet, so nothing
            // shows. "Queued" shows only when no replan is running. The pause is worked out from
            // the local clock now.
            if (_viewModel == null) return;

            string status = null;
            if (ReplanCoordinator.IsReplanInProgress)
            {
                if (ReplanCoordinator.CurrentReplanVisibility != ReplanVisibility.Quiet)
                {
                    status = "Adjusting the plan…";
                }
            }
            else if (ReplanCoordinator.IsReplanPending)
            {
                status = "Plan update queued…";
            }

            _viewModel.SetReplanActivity(status);
            _viewModel.SetReplanPause(ReplanCoordinator.CurrentPause(DateTime.Now));
            ClearStaleReplanOverlay();
        }

        /// <summary>
        /// If the overlay is still up but no replan is running and nothing is queued,
        /// the overlay is taken down: idle state is authoritative here.
        /// </summary>
        private void ClearStaleReplanOverlay()
        {
            // Acts only when this window shows a replan in progress after its opening load, and
            // only when the coordinator reports none running and none running or scheduled.
            if (!_isReplanInProgress || !_initialLoadCompleted) return;
            if (ReplanCoordinator.IsReplanInProgress) return;
            if (ReplanCoordinator.IsReplanRunningOrScheduled) return;

            SetReplanInProgress(false);
            ApplyPlanAvailability();
        }

        private void Block_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a double click opens the appointment; single-click selection is done on button
            // up.
            if (e.ClickCount < 2) return;

            if (sender is not Border border) return;
            if (border.DataContext is not AgendaBlockViewModel item) return;
            ShowAppointmentInspectorWithWait(item.Appointment?.Id);
            e.Handled = true;
        }

        private void Backdrop_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border border) return;
            if (border.DataContext is not AgendaBlockViewModel item) return;
            ClearRangeSelection();
            // The wait cursor is held only when a different block is being selected.
            if (!ReferenceEquals(item, _viewModel.SelectedBlock)) HoldWaitCursorUntilSettled();
            _viewModel.SelectBlock(item);
            e.Handled = true;
        }

        private void Block_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Any range selection is taken down before a block is selected.
            ClearRangeSelection();

            if (sender is not Border border) return;
            if (border.DataContext is not AgendaBlockViewModel item) return;
            // Only a switch to another block holds the wait cursor.
            if (!ReferenceEquals(item, _viewModel.SelectedBlock)) HoldWaitCursorUntilSettled();
            _viewModel.SelectBlock(item);
        }

        /// <summary>
        /// Choosing a task row in the block's details highlights that task; non-task rows and tasks
        /// without an id are ignored.
        /// </summary>
        private void DetailsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_viewModel == null) return;

            if (sender is not ListBox listBox) return;
            if (listBox.SelectedItem is not AgendaBlockItemViewModel item) return;
            if (!item.IsTask || string.IsNullOrEmpty(item.Task?.Id)) return;

            _viewModel.SetHighlightedTask(item.Task.Id, false);
        }

        /// <summary>
        /// Brings the highlighted task's card into view in the day's task list and in the inventory.
        /// </summary>
        private void ScrollPanelsToHighlight()
        {
            string taskId = _viewModel?.HighlightedTaskId;
            if (string.IsNullOrEmpty(taskId)) return;

            ScrollListToTask(DayTasksList, taskId);
            ScrollInventoryToTask(taskId);
        }

        /// <summary>
        /// Scans the list in order for a day task whose id matches without regard to case, scrolls
        /// to the first match and stops. Entries of other types are skipped.
        /// </summary>
        private static void ScrollListToTask(ListBox list, string taskId)
        {
            if (list?.Items == null) return;

            foreach (object entry in list.Items)
            {
                OutlookTask task = (entry as DayTaskViewModel)?.Task;
                if (string.Equals(task?.Id, taskId, StringComparison.OrdinalIgnoreCase))
                {
                    list.ScrollIntoView(entry);
                    return;
                }
            }
        }

        /// <summary>
        /// The inventory is virtualized, so the row index comes from the source's key lookup and is
        /// then used on InventoryList.Items. A missing key or an index past the end scrolls
        /// nothing.
        /// </summary>
        private void ScrollInventoryToTask(string taskId)
        {
            VirtualizingItemSource<OutlookTask, InventoryTaskViewModel> source = _viewModel?.InventorySource;
            if (source == null || InventoryList?.Items == null) return;

            int index = source.IndexOfKey(taskId);
            if (index < 0 || index >= InventoryList.Items.Count) return;

            object container = InventoryList.Items[index];
            if (container != null) InventoryList.ScrollIntoView(container);
        }

        private void DetailsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ListBox listBox) return;
            if (listBox.SelectedItem is not AgendaBlockItemViewModel item) return;

            // A completion question already open is a confirmation, not a card to open.
            if (item.IsCompletionOpen)
            {
                e.Handled = true;
                return;
            }

            // Task rows open the task inspector, appointment rows the appointment inspector; other
            // rows do nothing.
            if (item.IsTask)
            {
                OpenTaskInspector(item.Task);
            }
            else if (item.IsAppointment)
            {
                ShowAppointmentInspectorWithWait(item.Appointment?.Id);
            }
        }

        /// <summary>
        /// Starts a task from the block card, or stops it when it is the active work.
        /// </summary>
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            // The pattern requires a Button whose Tag is a card; anything else is ignored.
            if (sender is not Button { Tag: AgendaBlockItemViewModel item }) return;

            if (item.IsActiveWork)
            {
                WorkTimerController.StopTimer();
            }
            else
            {
                StartTask(item);
            }
        }

        private void CompleteButton_Click(object sender, RoutedEventArgs e)
        {
            // The click was taken by the button, so select the card explicitly.
            if (sender is not Button { Tag: AgendaBlockItemViewModel item }) return;
            SelectCardFor(sender);

            // The active task finishes through its running timer.
            if (item.Task != null && WorkTimerController.IsTimerRunningFor(item.Task.Id))
            {
                WorkTimerController.CompleteTimer();
                return;
            }

            // Other open questions are closed first, so only one card asks at a time. Here no
            // minutes are worked and no status is preset.
            CloseOpenCompletionPanels();
            item.OpenCompletion(
                DateTime.Now, StartOfWorkingDay(), EndOfWorkingDay(),
                minutesWorked: 0,
                presetStatus: null);
            BeginCompletionSuspension();
        }

        /// <summary>
        /// Opens the completion question on the task's card in today's plan. Returns false when
        /// the task has no card in a block of the current day - the caller then asks with the popup.
        /// </summary>
        internal async Task<bool> OpenCompletionForTaskAsync(string taskId, int minutesWorked, bool completedWork = false)
        {
            if (string.IsNullOrEmpty(taskId) || _viewModel == null) return false;

            // The day has to be loaded before its blocks can be searched.
            EnsureInitialLoad();
            // The signal completes with false when the window closes, so this also covers a close
            // before the load finished.
            if (!await _initialLoadSignal.Task) return false;
            _viewModel.IsDayHeavy = true;

            AgendaDayViewModel day = _viewModel.CurrentDay;
            if (day == null || day.Date != DateTime.Today)
            {
                await _viewModel.Refresh(DateTime.Today, null, true, AgendaRefreshScope.Everything);
                day = _viewModel.CurrentDay;
            }

            AgendaBlockViewModel block = day?.FindBlockForTask(taskId);
            if (block == null)
            {
                Logger.LogInfo(
                    $"No block for task {taskId} on " +
                    (day == null ? "a day that did not load" : $"{day.Date:yyyy-MM-dd}, which has {day.TimelineBlocks.Count} block(s)") +
                    "; the completion question goes to the popup instead.");
                return false;
            }

            AgendaBlockItemViewModel item = null;
            foreach (AgendaBlockItemViewModel candidate in block.Items)
            {
                // The first task card whose id matches is used.
                if (candidate != null && candidate.IsTask && candidate.MatchesTaskId(taskId))
                {
                    item = candidate;
                    break;
                }
            }
            if (item == null)
            {
                Logger.LogError(
                    $"The block at {block.Start:HH:mm} was found for task {taskId} but holds no card " +
                    $"for it among its {block.Items.Count} item(s); asking in the popup instead.",
                    null);
                return false;
            }

            // The window may have closed during the awaits above, so this is checked before any
            // card is touched.
            if (_isClosed) return false;
            _viewModel.SelectBlock(block);
            CloseOpenCompletionPanels();
            item.OpenCompletion(
                DateTime.Now, StartOfWorkingDay(), EndOfWorkingDay(),
                minutesWorked,
                presetStatus: completedWork ? CardCompletionStatus.Done : CardCompletionStatus.InProgress);
            BeginCompletionSuspension();
            // Activate brings the window forward so the open question is seen.
            Activate();
            return true;
        }

        /// <summary>
        /// Marks a task's card Done without asking how long was spent. Returns false when the
        /// task has no card in the current day.
        /// </summary>
        internal bool TryMarkTaskDone(string taskId)
        {
            if (string.IsNullOrEmpty(taskId) || _viewModel == null) return false;

            AgendaDayViewModel day = _viewModel.CurrentDay;
            AgendaBlockViewModel block = day?.FindBlockForTask(taskId);
            if (block == null) return false;

            foreach (AgendaBlockItemViewModel item in block.Items)
            {
                if (item != null && item.IsTask && item.MatchesTaskId(taskId))
                {
                    _viewModel.MarkTaskDone(item, true);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Paired with EndCompletionSuspension, which the Saved, Cancelled and Closed handlers
        /// call.
        /// </summary>
        private static void BeginCompletionSuspension()
        {
            // Replanning is held while the completion question is open.
            ReplanCoordinator.BeginCompletionHold();
        }

        private static void EndCompletionSuspension()
        {
            ReplanCoordinator.EndCompletionHold();
        }

        /// <summary>
        /// Shown in place of the working replan spinner while the startup plan is still
        /// underway, with a note that updates as the wait grows.
        /// </summary>
        private void ShowWaitingForPlanMessage()
        {
            if (ReplanOverlayMessage == null) return;

            ReplanOverlayMessage.Text = DefaultOverlayMessage;
            DateTime started = DateTime.UtcNow;

            DispatcherTimer ticker = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher) { Interval = TimeSpan.FromSeconds(3) };
            ticker.Tick += (_, _) =>
            {
                if (!_isReplanInProgress || ReplanOverlayMessage == null)
                {
                    ticker.Stop();
                    return;
                }
                int seconds = (int)(DateTime.UtcNow - started).TotalSeconds;
                ReplanOverlayMessage.Text = seconds < 6
                    ? "Scanning your calendar and tasks..."
                    : $"Still working - a first plan takes a moment on a busy mailbox ({seconds}s)";
            };
            ticker.Start();
        }

        // The working day's bounds come from the Workday settings' start and end hours.
        private static DateTime EndOfWorkingDay()
        {
            int hour = Settings.Default.LocalBlockWorkEndHour;
            // The hour is clamped to 0..24. Example: a setting of 30 gives Today plus 24 hours,
            // which is midnight at the end of today; -1 gives the start of today.
            return DateTime.Today.AddHours(Math.Max(0, Math.Min(24, hour)));
        }

        private static DateTime StartOfWorkingDay()
        {
            int hour = Settings.Default.LocalBlockWorkStartHour;
            return DateTime.Today.AddHours(Math.Max(0, Math.Min(24, hour)));
        }

        /// <summary>
        /// Closes the question on every card of every block in the current day; a null block yields
        /// an empty list and is passed over.
        /// </summary>
        private void CloseOpenCompletionPanels()
        {
            if (_viewModel?.CurrentDay?.Blocks == null) return;
            foreach (AgendaBlockViewModel block in _viewModel.CurrentDay.Blocks)
            {
                foreach (AgendaBlockItemViewModel item in block?.Items ?? new ObservableCollection<AgendaBlockItemViewModel>())
                {
                    item?.CloseCompletion();
                }
            }
        }

        private void FocusCard_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // No menu for anything but a task card.
            if (!((sender as FrameworkElement)?.DataContext is AgendaBlockItemViewModel item) || !item.IsTask)
                e.Handled = true;
        }

        /// <summary>
        /// Records the session, saves the answer to the task and updates the card.
        /// </summary>
        private async void CompletionOverlay_Saved(object sender, EventArgs e)
        {
            // A sender whose DataContext is not a task card does nothing, and the hold is not
            // released.
            AgendaBlockItemViewModel item = (sender as FrameworkElement)?.DataContext as AgendaBlockItemViewModel;
            if (item == null) return;
            if (item.Task == null) return;

            // Status, time left and continuation are read before the card is closed. The
            // continuation is null when the card has continuation switched off.
            CardCompletionStatus status = item.CompletionStatus;
            int timeLeft = CardCompletion.TimeLeftFor(status, item.CompletionTimeLeftMinutes);
            ContinuationPreference? continuation = item.IsContinuationEnabled
                ? item.CompletionContinuation
                : (ContinuationPreference?)null;

            // The work is recorded, the card closed and the hold released before the save, so a
            // failed save leaves the card closed and replanning free.
            RecordCompletionWork(item);
            item.CloseCompletion();
            EndCompletionSuspension();

            TaskCommandResult saved;
            try
            {
                // Only the card's own task is passed, as a one-element array.
                saved = TaskCommands.ApplyCompletion(new[] { item.Task }, status, timeLeft, continuation);
            }
            catch (Exception error)
            {
                MessageBox.Show(this, "Unable to save: " + error.Message, "Day Plan",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // A finished task is marked done; anything else settles the sitting and stays pending.
            if (status == CardCompletionStatus.Done) _viewModel.MarkTaskDone(item, false);
            else
            {
                _viewModel.MarkSittingSettled(item);
                _viewModel.MarkTaskPending(item.Task.Id);
            }
            // The result is reported and the view refreshed only after the local card state has
            // been updated.
            await ReportAndRefresh(saved);
        }

        private void CompletionOverlay_Cancelled(object sender, EventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is AgendaBlockItemViewModel item)
            {
                item.CloseCompletion();
            }
            // The hold is released even when the sender's DataContext is not a card.
            EndCompletionSuspension();
        }



        /// <summary>
        /// Selects the clicked card in the block's details list, when the list holds it.
        /// </summary>
        private void SelectCardFor(object sender)
        {
            if (!((sender as FrameworkElement)?.DataContext is AgendaBlockItemViewModel item)) return;
            // The card is selected only when the details list currently holds it.
            if (DetailsList != null && DetailsList.Items.Contains(item)) DetailsList.SelectedItem = item;
        }

        /// <summary>
        /// Shows a running bar across the day strip while the view model navigates days and the
        /// window is open; otherwise it stops and collapses the bar.
        /// </summary>
        private void UpdateDayStripProgress()
        {
            ThreadedProgressBar day = DayStripProgress;
            if (day == null) return;

            if ((_viewModel?.IsNavigatingDay ?? false) && !_isClosed)
            {
                // A bar already running is left alone, and one is not started until the strip has
                // been laid out with a width above zero.
                if (day.IsRunning) return;
                double width = DayStrip?.ActualWidth ?? 0;
                if (width <= 0) return;
                day.Width = width;
                day.Visibility = Visibility.Visible;
                day.Start();
            }
            else
            {
                day.Stop();
                day.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows the wait cursor until the dispatcher has run the work already queued.
        /// </summary>
        internal void HoldWaitCursorUntilSettled()
        {
            // Each call pushes once and queues exactly one pop, so overlapping holds unwind one by
            // one.
            PushWaitCursor();
            // ContextIdle is below Normal and Background: the hold ends once the switch itself
            // and anything already queued alongside it has run.
            Dispatcher.BeginInvoke((Action)PopWaitCursor, DispatcherPriority.ContextIdle);
        }

        private void TaskCardItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Pressing a card that is not selected yet holds the wait cursor; pressing the
            // selected card does not.
            if (sender is ListBoxItem container && !container.IsSelected) HoldWaitCursorUntilSettled();
        }

        private void PreviousBlockButton_Click(object sender, RoutedEventArgs e)
        {
            HoldWaitCursorUntilSettled();
            AgendaBlockViewModel before = _viewModel?.SelectedBlock;
            _viewModel?.SelectPreviousBlock();
            // The selection is compared before and after, so nothing scrolls when there is no
            // earlier block to move to.
            if (!ReferenceEquals(before, _viewModel?.SelectedBlock)) ScrollBlockIntoView(_viewModel.SelectedBlock);
        }

        private void NextBlockButton_Click(object sender, RoutedEventArgs e)
        {
            HoldWaitCursorUntilSettled();
            AgendaBlockViewModel before = _viewModel?.SelectedBlock;
            _viewModel?.SelectNextBlock();
            // As with the previous button, scrolling happens only when the selection actually
            // moved.
            if (!ReferenceEquals(before, _viewModel?.SelectedBlock)) ScrollBlockIntoView(_viewModel.SelectedBlock);
        }
    }
}
