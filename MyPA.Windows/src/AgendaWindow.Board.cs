/*
 * Keeps the agenda window's task board in step with the planner and Outlook, and handles the
 * board's buttons, menus and filter combos. Alert badges come from a planner snapshot that is
 * captured off the UI thread and compared with three cached id sets, which are shared with every
 * card upsert. New or changed tasks are merged into the cached load result (_cachedData) before
 * their cards are upserted, so the cache and the board keep the same tasks. Category refreshes
 * always run with _suppressFilterReapply set, so CategoryCombo_SelectionChanged ignores the
 * selection changes they cause. Due groups are turned into concrete dates and back through the
 * calendar-week helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MyPA.Agenda;
using MyPA.Planning;
using Microsoft.Web.WebView2.Core;
using WinForms = System.Windows.Forms;

namespace MyPA
{
    public partial class AgendaWindow : ModernWindow
    {
        /// <summary>
        /// Recomputes alert badges without overlapping runs. The loop only runs while
        /// _pendingAlertRefresh is set, so a caller must raise that flag before calling. The flag
        /// is cleared at the top of each pass, so a request that arrives during the awaited
        /// snapshot triggers one more pass instead of being lost.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshAlertStatesAsync()
        {
            // A pass is already running, and its loop will see any pending flag, so there is
            // nothing to do here.
            if (_isAlertRefreshInProgress)
            {
                return;
            }

            // A full data refresh owns the board right now, so the request is only recorded in
            // _alertRefreshRequestedWhileBusy.
            if (_isRefreshing)
            {
                _alertRefreshRequestedWhileBusy = true;
                return;
            }

            // Before the first successful load there are no cards to badge, so the only possible
            // action is retrying that load.
            if (!_hasLoadedInitialData)
            {
                if (_initialLoadCompleted)
                {
                    // The first board load was interrupted (for example by a
                    // transient COM/Outlook error or an explicit cancellation).
                    // Bring-to-front activation should retry the load instead of
                    // permanently leaving the UI on the loading screen.
                    _ = RefreshDataAsync();
                }

                return;
            }

            Planner? planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            // Set before the first await so that any call made while the snapshot is captured
            // returns at the first guard.
            _isAlertRefreshInProgress = true;
            try
            {
                while (_pendingAlertRefresh)
                {
                    _pendingAlertRefresh = false;

                    (HashSet<string> outOfTimeIds, HashSet<string> reviewIds, HashSet<string> fullyScheduledIds) =
                        await System.Threading.Tasks.Task.Run(() =>
                            BoardLoader.CaptureAlertStateSnapshot(planner));

                    // Each set is compared separately so that only the sets that actually changed
                    // are replaced.
                    bool outOfTimeChanged = !SetEquals(_cachedOutOfTimeIds, outOfTimeIds);
                    bool reviewChanged = !SetEquals(_cachedReviewIds, reviewIds);
                    bool fullyScheduledChanged = !SetEquals(_cachedFullyScheduledIds, fullyScheduledIds);

                    if (outOfTimeChanged)
                    {
                        // The copy uses OrdinalIgnoreCase so later Contains lookups by task id
                        // ignore case, whatever comparer the snapshot used.
                        _cachedOutOfTimeIds = new HashSet<string>(outOfTimeIds, StringComparer.OrdinalIgnoreCase);
                    }

                    if (reviewChanged)
                    {
                        _cachedReviewIds = new HashSet<string>(reviewIds, StringComparer.OrdinalIgnoreCase);
                    }

                    if (fullyScheduledChanged)
                    {
                        _cachedFullyScheduledIds = new HashSet<string>(fullyScheduledIds, StringComparer.OrdinalIgnoreCase);
                    }

                    // When any alert set has changed we already need to run the full
                    // UpdateAlertStates path (which internally calls RefreshAlertStates),
                    // so avoid running the extra per-card COM property reads from
                    // RefreshAlertStates for those cards; only call RefreshAlertStates
                    // when nothing changed on the snapshot.
                    if (outOfTimeChanged || reviewChanged || fullyScheduledChanged)
                    {
                        _board.UpdateAlertStates(_cachedOutOfTimeIds, _cachedReviewIds, _cachedFullyScheduledIds);
                    }
                    else
                    {
                        _board.RefreshAlertStates();
                    }

                    // The count is published after every pass, including passes where nothing
                    // changed.
                    PublishAlertCount();
                }
            }
            catch
            {
                // Swallow COM hiccups during background status refresh; the next
                // activation or valid planner query will recapture the snapshot.
            }
            finally
            {
                // The flag is cleared before the pending check, so the restart below is not
                // rejected by the first guard. This also recovers when an exception ended the loop
                // after a new request arrived.
                _isAlertRefreshInProgress = false;
                if (_pendingAlertRefresh)
                {
                    _ = RefreshAlertStatesAsync();
                }
            }
        }

        /// <summary>
        /// With no account id, returns the entry ids of every real account, skipping the "All"
        /// entry and accounts without an id. Otherwise it returns the ids that match
        /// case-insensitively, in their stored casing. An unknown id gives an empty list.
        /// </summary>
        private List<string> ResolveCategoryAccountIds(string? accountEntryId)
        {
            if (string.IsNullOrEmpty(accountEntryId))
            {
                return _board.Accounts
                    .Where(a => !a.IsAll && !string.IsNullOrEmpty(a.EntryId))
                    .Select(a => a.EntryId)
                    .ToList();
            }

            return _board.Accounts
                .Where(a => string.Equals(a.EntryId, accountEntryId, StringComparison.OrdinalIgnoreCase))
                .Select(a => a.EntryId)
                .ToList();
        }

        internal static System.Windows.Media.Brush ResolveCategoryBrush(Microsoft.Office.Interop.Outlook.OlCategoryColor color)
        {
            // Colors that are not in the cache all share the single fallback brush.
            if (CategoryBrushCache.TryGetValue(color, out var brush))
            {
                return brush;
            }

            return FallbackCategoryBrush;
        }

        /// <summary>
        /// Prefers the last working day of the task's task set. A null task, a missing planner, a
        /// TaskSetId of 0 or less, or a planner exception all fall back to the window-wide
        /// _lastWorkingDayOfWeek.
        /// </summary>
        private static DayOfWeek ResolveLastWorkingDayForTask(OutlookTask? task)
        {
            if (task == null)
            {
                return _lastWorkingDayOfWeek;
            }

            Planner? planner = Planner.Singleton;
            if (planner == null)
            {
                return _lastWorkingDayOfWeek;
            }

            try
            {
                if (task.TaskSetId > 0)
                {
                    return planner.GetLastWorkingDayOfWeekForTaskSet(task.TaskSetId);
                }
            }
            catch
            {
                // Fall back to the window-wide working week.
            }

            return _lastWorkingDayOfWeek;
        }

        /// <summary>
        /// Turns a due group back into a date. Suppose this calendar week ends on day N. ThisWeek
        /// then picks a working day between today and N, NextWeek one between N+1 and N+7, and
        /// Later one between N+8 and N+14. A null group and any unknown group give today.
        /// </summary>
        private static DateTime ResolveDueDate(TaskDueGroup? group, OutlookTask? task)
        {
            DateTime today = DateTime.Today;
            // This is resolved before the null check, so a planner lookup happens even when the
            // result is today.
            DayOfWeek lastWorkingDay = ResolveLastWorkingDayForTask(task);
            if (!group.HasValue)
            {
                return today;
            }

            DateTime weekEnd = GetEndOfCalendarWeek(today);
            switch (group.Value)
            {
                case TaskDueGroup.Today:
                    return today;
                case TaskDueGroup.Tomorrow:
                    return today.AddDays(1);
                case TaskDueGroup.ThisWeek:
                    return GetWorkingDayInWeek(weekEnd, lastWorkingDay, today);
                case TaskDueGroup.NextWeek:
                    return GetWorkingDayInWeek(weekEnd.AddDays(7), lastWorkingDay, weekEnd.AddDays(1));
                case TaskDueGroup.Later:
                    return GetWorkingDayInWeek(weekEnd.AddDays(14), lastWorkingDay, weekEnd.AddDays(8));
                default:
                    return today;
            }
        }

        /// <summary>
        /// Adds tasks created from the board or delivered by an Outlook sweep. Each task joins the
        /// cache if its id is new, and gets a card carrying its current alert flags. After the
        /// whole batch, categories are refreshed once and at most one placement change is reported.
        /// </summary>
        private void HandleCreatedQuickTasks(IEnumerable<OutlookTask> tasks)
        {
            if (tasks == null)
            {
                return;
            }

            if (_cachedData == null)
            {
                // The cache is created on demand so tasks created before the first load still have
                // a list to join.
                _cachedData = new TaskBoardLoadResult();
            }

            // One category refresh per batch : most callers pass at most one task, but
            // Outlook sweeps deliver many at once.
            var any = false;
            TaskCardViewModel? lastAdded = null;
            TaskPlacement? oldToDo = null;

            // Null tasks and tasks without an id are skipped, because every lookup below is keyed
            // by id.
            foreach (OutlookTask task in tasks)
            {
                if (task == null || string.IsNullOrEmpty(task.Id))
                {
                    continue;
                }

                // This is a case-insensitive linear scan. A task already in the cache keeps its
                // cached entry, and its categories are not registered again, but its card is still
                // upserted below.
                if (_cachedData.ActiveTasks.All(t => t == null ||
                    !string.Equals(t.Id, task.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    _cachedData.ActiveTasks.Add(task);
                    _cachedData.RegisterCategories(task.Category);
                }

                // UpsertCard returns a non-null card when one was added, and the placement the new
                // card was given. The second value is not used here.
                var (added, _, createdPlacement) = _board.UpsertCard(
                    task,
                    _cachedOutOfTimeIds.Contains(task.Id ?? string.Empty),
                    _cachedReviewIds.Contains(task.Id ?? string.Empty),
                    _cachedFullyScheduledIds.Contains(task.Id ?? string.Empty),
                    _cachedCategoryBrushes);

                if (added != null)
                {
                    if (createdPlacement != null)
                    {
                        // Only the last non-null placement is kept, and it is reported together
                        // with the card that landed there, so a batch triggers at most one
                        // placement change.
                        oldToDo = createdPlacement;
                        lastAdded = added;
                    }

                    any = true;
                }
            }

            if (any)
            {
                // Refreshing categories can change the category combo's selection. While this flag
                // is set, CategoryCombo_SelectionChanged returns early instead of reapplying
                // filters.
                _suppressFilterReapply = true;
                try
                {
                    _board.RefreshCategories();
                    UpdateCategoryMenuOptions(_cachedCategoryBrushes, _board.SelectedAccount?.EntryId, _board.SelectedAccount?.IsAll == false);
                }
                finally
                {
                    _suppressFilterReapply = false;
                }

                // Reports the placement for the last card that received one, with null as the new
                // placement argument and true as the final flag.
                if (lastAdded != null && oldToDo != null)
                {
                    HandlePlacementChange(lastAdded, null, oldToDo, true);
                }
            }
        }

        /// <summary>
        /// Reconciles the board with the planning store for the given task ids. Cards whose task is
        /// missing are removed, tasks with no card are added, and cards whose data no longer
        /// matches are rebuilt. Removal and promotion happen only for changes reported by Outlook
        /// (fromOutlook). Rebuilds of existing cards happen for any caller.
        /// </summary>
        private void CatchUpBoardCards(IReadOnlyList<string> taskIds, bool fromOutlook = false)
        {
            if (taskIds == null || taskIds.Count == 0)
            {
                return;
            }

            // Nothing is done before the first load or during a full refresh, because that refresh
            // rebuilds every card anyway.
            if (!_hasLoadedInitialData || _isRefreshing || _board == null)
            {
                return;
            }

            PlanningStore? store = Planner.Singleton?.Store;
            if (store == null)
            {
                return;
            }

            // Board-membership checks honour the active "Show Done" timeframe : a task
            // done outside the selected range does not belong on the board.
            var range = _board.SelectedTimeframe?.GetRange()
                        ?? (Start: DateTime.MinValue, End: DateTime.MaxValue);

            var toUpsert = new List<(string Id, OutlookTask Task)>();
            var gone = new List<string>();
            var anyNewCategory = false;
            foreach (var id in taskIds)
            {
                // FollowIdChange runs for the whole batch before any lookup, so the KnowsTask and
                // FindCardById calls below see ids only after every follow in the batch has run.
                _board.FollowIdChange(id);
            }

            foreach (var id in taskIds)
            {
                var hasCard = _board.KnowsTask(id);
                var task = store.GetTask(id);

                if (task == null)
                {
                    // Details unavailable : a change reported by Outlook clears the card,
                    // while any other caller leaves it displayed unchanged.
                    if (hasCard && fromOutlook)
                    {
                        gone.Add(id);
                    }

                    continue;
                }

                if (!hasCard)
                {
                    // A task with no card yet : promote it when Outlook reported it
                    // and it belongs on the board.
                    if (fromOutlook
                        && Planner.BelongsOnTaskBoard(task, range.Start, range.End, out var taskCompleted))
                    {
                        if (_cachedData == null)
                        {
                            _cachedData = new TaskBoardLoadResult();
                        }
                        (taskCompleted ? _cachedData.CompletedTasks : _cachedData.ActiveTasks).Add(task);
                        _cachedData.RegisterCategories(task.Category);
                        toUpsert.Add((id, task));
                        // This is set for every promoted task, even when its categories were
                        // already known.
                        anyNewCategory = true;
                    }

                    continue;
                }

                TaskCardViewModel? cardForLinks = _board.FindCardById(id);
                // Linked emails are noted for every existing card, including cards that are not
                // rebuilt below.
                cardForLinks?.NoteLinkedEmails(task);

                // Cheap comparison first : only changed cards get rebuilt.
                if (cardForLinks == null || !cardForLinks.Reflects(task))
                {
                    toUpsert.Add((id, task));
                }
            }

            if (gone.Count > 0)
            {
                // Removal matches ids case-insensitively against both cached lists, so the cache
                // keeps the same tasks as the board.
                _cachedData?.ActiveTasks.RemoveAll(t => t != null && gone.Contains(t.Id, StringComparer.OrdinalIgnoreCase));
                _cachedData?.CompletedTasks.RemoveAll(t => t != null && gone.Contains(t.Id, StringComparer.OrdinalIgnoreCase));
                _board.RemoveTasks(gone);
            }

            if (toUpsert.Count > 0)
            {
                // Defer rebuilds while a large batch is applied, so the card grid is restacked once instead of after every card.
                using (toUpsert.Count > BoardCatchUpBulkThreshold ? _board.BeginBulkUpdate() : null)
                {
                    foreach (var (id, task) in toUpsert)
                    {
                        // Alert flags come from the cached snapshot sets, which
                        // RefreshAlertStatesAsync keeps up to date.
                        _board.UpsertCard(task, _cachedOutOfTimeIds.Contains(id), _cachedReviewIds.Contains(id), _cachedFullyScheduledIds.Contains(id), _cachedCategoryBrushes);
                    }
                }
            }

            if (anyNewCategory)
            {
                // This uses the same suppression as the quick-task path, so the category refresh
                // does not reapply filters.
                _suppressFilterReapply = true;
                try
                {
                    _board.RefreshCategories();
                    UpdateCategoryMenuOptions(_cachedCategoryBrushes, _board.SelectedAccount?.EntryId, _board.SelectedAccount?.IsAll == false);
                }
                finally
                {
                    _suppressFilterReapply = false;
                }
            }

            // Log only when something landed.
            if (toUpsert.Count > 0 || gone.Count > 0)
            {
                Logger.LogVerbose($"Task Board: {toUpsert.Count} card(s) moved and {gone.Count} removed for tasks changed {(fromOutlook ? "in Outlook" : "elsewhere in the window")}.");
            }
        }

        /// <summary>
        /// Takes a copy of both queues and clears them before applying. Anything queued while
        /// ApplySweepChanges runs stays in the emptied queues for the next call instead of being
        /// lost by a later Clear.
        /// </summary>
        private void ApplyPendingSweepTasks()
        {
            if (_pendingSweepTasks.Count == 0 && _pendingSweepRetirements.Count == 0)
            {
                return;
            }

            var tasks = _pendingSweepTasks.ToList();
            var retired = _pendingSweepRetirements.ToList();
            _pendingSweepTasks.Clear();
            _pendingSweepRetirements.Clear();
            ApplySweepChanges(tasks, retired);
        }

    /// <summary>
    /// Refreshes the board data first, then every part of the agenda for the selected date, and
    /// then asks for a user-initiated replan.
    /// </summary>
    private async void RefreshFromOutlookMenuItem_Click(object sender, RoutedEventArgs e)
        {
            await RefreshDataAsync(true, null, true);
            await RefreshAgenda(_viewModel?.SelectedDate, null, false, false, AgendaRefreshScope.Everything);
            ReplanCoordinator.RequestReplan(CreateReplanRequest("Refresh from Outlook", isUserInitiated: true));
        }

        /// <summary>
        /// Runs an incremental external-task sync on the thread pool. While it runs, _isRefreshing
        /// blocks the other board handlers and replanning is suspended. A failure is shown in a
        /// message box. The board is rebuilt only after a successful sync.
        /// </summary>
        private async void RefreshExternalTasksMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }

            Planner? planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            bool syncCompleted = false;

            _isRefreshing = true;
            // Each PushWaitCursor is matched by the PopWaitCursor in the finally block, whatever
            // the outcome.
            PushWaitCursor();

            try
            {
                CloseInlineEditors();

                if (ShouldShowProgressWindow())
                {
                    ShowLoadingOverlay("Syncing external tasks...");
                }
                else
                {
                    HideLoadingOverlay();
                }

                // Disposing the suspension at the end of the using block ends the pause in
                // replanning once the sync finishes or throws.
                using (ReplanCoordinator.SuspendReplanning(true))
                {
                    await Task.Run(() => planner.SyncExternalTasksIncremental(DateTime.MinValue));
                }

                syncCompleted = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    $"Failed to sync external tasks: {ex.Message}",
                    "Task Board",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                _isRefreshing = false;
                PopWaitCursor();

                // A failure while hiding the overlay is logged rather than thrown, so it cannot
                // hide the sync result or stop the rebuild below.
                try
                {
                    HideLoadingOverlay();
                }
                catch (Exception overlayEx)
                {
                    Logger.LogError("Task Board: failed to hide overlay during external-task sync cleanup.", overlayEx);
                }
            }

            // This runs after the finally block has cleared _isRefreshing and the overlay, and it
            // forces a full rebind with its own progress text.
            if (syncCompleted)
            {
                await RefreshDataAsync(showProgress: true, progressMessage: "Updating external tasks...", forceFullRebind: true);
            }
        }

        private void AgendaButton_Click(object sender, RoutedEventArgs e)
        {
            AgendaWindowController.ShowAgenda();
        }

        private void NewTaskButton_Click(object sender, RoutedEventArgs e)
        {
            // While a refresh is running, new tasks, emails and appointments cannot be composed;
            // the three buttons share this guard.
            if (_isRefreshing)
                return;

            ShowTaskComposer(sender);
        }

        private void BoardNewEmail_Click(object sender, RoutedEventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }

            ShowEmailComposer(sender);
        }

        private void NewAppointmentButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isRefreshing)
                return;

            ShowAppointmentComposer(sender);
        }

    // Implemented once in the ViewModel.
    internal static string FormatDueGroupHeader(TaskDueGroup group) => TaskBoardViewModel.FormatDueGroup(group);

        // Undated tasks fall under Later; anything due today or earlier under Today.
        internal static TaskDueGroup DetermineGroup(OutlookTask task)
        {
            if (task == null)
            {
                return TaskDueGroup.Later;
            }

            // Years before 1900 are treated as no date at all.
            DateTime due = task.DueDate.Year < 1900 ? DateTime.MinValue : task.DueDate.Date;
            if (due == DateTime.MinValue)
            {
                return TaskDueGroup.Later;
            }

            DateTime today = DateTime.Today;
            if (due <= today)
            {
                return TaskDueGroup.Today;
            }

            // Tomorrow is tested before ThisWeek. On the last day of a calendar week, tomorrow
            // falls in the next week but is still grouped as Tomorrow.
            if (due == today.AddDays(1))
            {
                return TaskDueGroup.Tomorrow;
            }

            DateTime endOfThisWeek = GetEndOfCalendarWeek(today);
            DateTime endOfNextWeek = endOfThisWeek.AddDays(7);
            if (due <= endOfThisWeek)
            {
                return TaskDueGroup.ThisWeek;
            }

            if (due <= endOfNextWeek)
            {
                return TaskDueGroup.NextWeek;
            }

            return TaskDueGroup.Later;
        }

        /// <summary>
        /// Only these three columns group their cards by due date.
        /// </summary>
        private static bool IsDueGroupedColumn(TaskBoardColumn column)
            => column is TaskBoardColumn.Scheduled
                      or TaskBoardColumn.InProgress
                      or TaskBoardColumn.Waiting;

        // Wrappers over the scheduling core's calendar-week helpers.
        private static DateTime GetEndOfCalendarWeek(DateTime date) => MyPA.Tasks.TaskScheduleResolver.GetEndOfCalendarWeek(date);

        private static DateTime GetWorkingDayInWeek(DateTime weekEnd, DayOfWeek lastWorkingDay, DateTime notBefore)
            => MyPA.Tasks.TaskScheduleResolver.GetWorkingDayInWeek(weekEnd, lastWorkingDay, notBefore);

        /// <summary>
        /// Rebuilds the category items only when the menu owner or the option version has changed
        /// since the last build, then updates the check marks for the current selection. An option
        /// with a null Name stands for "no category" and is checked only when every selected card
        /// has no category. With an empty selection, only that option is checked.
        /// </summary>
        private void SyncCategoryMenu(MenuItem owner, IReadOnlyList<TaskCardViewModel> selection)
        {
            if (owner == null)
            {
                return;
            }

            var rebuilt = false;
            if (!ReferenceEquals(owner, _categoryMenuOwner) || _categoryMenuBuiltVersion != _categoryMenuVersion)
            {
                RebuildCategoryMenuItems(owner);
                _categoryMenuOwner = owner;
                _categoryMenuBuiltVersion = _categoryMenuVersion;
                rebuilt = true;
            }

            var shared = BuildSharedCategorySet(selection, out var allWithoutCategory);
            foreach (var item in owner.Items.OfType<MenuItem>())
            {
                if (item.Tag is not CategoryMenuOption option)
                {
                    continue;
                }

                item.IsChecked = option.Name == null
                    ? allWithoutCategory
                    : shared.Contains(option.Name);
            }

            // Records whether this opening rebuilt the items.
            _categoryMenuRebuiltLastOpen = rebuilt;
        }

        private void RebuildCategoryMenuItems(MenuItem owner)
        {
            // Handlers are detached before clearing, so the discarded items no longer hold
            // CategoryMenuItem_Click.
            foreach (var child in owner.Items.OfType<MenuItem>())
            {
                child.Click -= CategoryMenuItem_Click;
            }

            owner.Items.Clear();

            if (_categoryMenuOptions.Count == 0)
            {
                // The placeholder has no Tag, so SyncCategoryMenu's check-mark loop skips it.
                owner.Items.Add(new MenuItem { Header = "No categories available", IsEnabled = false });
                return;
            }

            foreach (var option in _categoryMenuOptions)
            {
                var menuItem = new MenuItem
                {
                    Tag = option,
                    Header = CreateCategoryMenuHeader(option),
                    IsCheckable = true,
                    StaysOpenOnClick = true
                };
                menuItem.Click += CategoryMenuItem_Click;
                owner.Items.Add(menuItem);
            }
        }

        /// <summary>
        /// Returns the categories that every selected card shares, by intersecting case-insensitive
        /// sets. For example, "Red;Blue" and "blue, Green" give {Blue}, with the first card's
        /// casing. allWithoutCategory turns false as soon as any card has a category.
        /// </summary>
        private static HashSet<string> BuildSharedCategorySet(
            IReadOnlyList<TaskCardViewModel>? selection,
            out bool allWithoutCategory)
        {
            allWithoutCategory = true;

            if (selection == null || selection.Count == 0)
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }

            HashSet<string>? shared = null;
            foreach (TaskCardViewModel card in selection)
            {
                HashSet<string> parts = ExtractCategoryParts(card);
                if (parts.Count > 0)
                {
                    allWithoutCategory = false;
                }

                if (shared == null)
                {
                    // The first card's set is a fresh set, so it can be narrowed in place by the
                    // intersections that follow.
                    shared = parts;
                }
                else
                {
                    shared.IntersectWith(parts);
                }
            }

            return shared ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits a card's category string on semicolons and commas, trims each part and drops
        /// empty ones. For example, "Red; Blue ,,Green" gives {Red, Blue, Green}. A null card,
        /// source or category gives an empty set.
        /// </summary>
        private static HashSet<string> ExtractCategoryParts(TaskCardViewModel? card)
        {
            var parts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string raw = card?.Source?.Category ?? string.Empty;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return parts;
            }

            foreach (string segment in raw.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = segment.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                {
                    parts.Add(trimmed);
                }
            }

            return parts;
        }

        /// <summary>
        /// Builds a horizontal header: a 12 by 12 rounded swatch in the option's brush, a 6-pixel
        /// gap, and the display name centered vertically.
        /// </summary>
        private static FrameworkElement CreateCategoryMenuHeader(CategoryMenuOption option)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };

            var swatch = new Border
            {
                Width = 12,
                Height = 12,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 6, 0),
                Background = option.Brush
            };

            var text = new TextBlock
            {
                Text = option.DisplayName,
                VerticalAlignment = VerticalAlignment.Center
            };

            panel.Children.Add(swatch);
            panel.Children.Add(text);

            return panel;
        }
    /// <summary>
    /// Switching account refreshes the last working day first, then applies the account filter
    /// under _suppressFilterReapply. This keeps the category combo changes caused by
    /// UpdateCategoryMenuOptions from running a second filter pass, and the whole switch is timed.
    /// </summary>
    private async void AccountCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isRefreshing)
            {
                return;
            }

            var planner = Planner.Singleton;
            if (planner != null)
            {
                UpdateLastWorkingDayOfWeek(planner);
            }
            await RunWithWaitCursorAsync(() =>
            {
                var interactionTimer = Stopwatch.StartNew();
                _suppressFilterReapply = true;
                try
                {
                    // Only the filter changes : no view is rebuilt.
                    _board.ApplyAccountFilter(_board.SelectedAccount);
                    UpdateCategoryMenuOptions(_cachedCategoryBrushes, _board.SelectedAccount?.EntryId, _board.SelectedAccount?.IsAll == false);
                }
                finally
                {
                    _suppressFilterReapply = false;
                }

                LogInteractionTime("account switch", interactionTimer);
            });
        }

        private async void CategoryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early during refreshes and during code paths that rebuild category options,
            // so only a selection made by the user reapplies the filter.
            if (_isRefreshing || _suppressFilterReapply)
            {
                return;
            }

            await RunWithWaitCursorAsync(() =>
            {
                var interactionTimer = Stopwatch.StartNew();
                _board.ApplyCategoryFilter();
                UpdateCategoryMenuOptions(_cachedCategoryBrushes, _board.SelectedAccount?.EntryId, _board.SelectedAccount?.IsAll == false);
                UpdateFilterHighlights();
                LogInteractionTime("category switch", interactionTimer);
            });
        }

        private void AlertsFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateFilterHighlights();
        }

        /// <summary>
        /// Language-level answer to "what does the board show for this task?".
        /// </summary>
        public string DescribeTaskOnBoard(string entryId)
        {
            // Before the board exists, a fixed "not loaded" text is returned instead of a
            // description.
            return _board != null ? _board.DescribeTask(entryId) : "Board: not loaded yet.";
        }

        // Reports how long a window interaction blocked the UI thread, how long the
        // layout took to settle afterwards, how many card containers were realised,
        // which dispatcher priority levels ran in between, and how many card view
        // models were actually built.
        private void LogInteractionTime(string label, Stopwatch? timer, string? detail = null)
        {
            if (timer == null)
            {
                return;
            }

            timer.Stop();
            var synchronousMs = timer.ElapsedMilliseconds;
            var suffix = string.IsNullOrEmpty(detail) ? string.Empty : $" ({detail})";

            // Sample the dispatcher work that lands after this method returns but
            // before the window has finished laying out - BeginInvoke at Loaded
            // runs after every pending Render and Layout operation, so this window
            // closes once that settling has happened.
            var byPriority = new Dictionary<DispatcherPriority, (int Count, long TotalMs)>();
            // Keyed by operation, so the completion handler can find the start time of that
            // operation. Operations already running before the hooks were attached are ignored.
            var running = new Dictionary<DispatcherOperation, Stopwatch>();
            // TaskCardViewModel.Constructed is read before and after the settle window, and the
            // difference is the number of card view models built.
            var cardsBuiltBefore = TaskCardViewModel.Constructed;
            var hooks = Dispatcher.Hooks;
            DispatcherHookEventHandler started = (s, args) =>
            {
                if (args.Operation != null)
                {
                    running[args.Operation] = Stopwatch.StartNew();
                }
            };
            DispatcherHookEventHandler completed = (s, args) =>
            {
                if (args.Operation == null || !running.TryGetValue(args.Operation, out var opTimer))
                {
                    return;
                }

                running.Remove(args.Operation);
                byPriority.TryGetValue(args.Operation.Priority, out var entry);
                // When the priority is not in the dictionary yet, TryGetValue leaves the entry as
                // (0, 0), so the first completion stores (1, its elapsed ms).
                byPriority[args.Operation.Priority] = (entry.Count + 1, entry.TotalMs + opTimer.ElapsedMilliseconds);
            };
            hooks.OperationStarted += started;
            hooks.OperationCompleted += completed;

            var settleTimer = Stopwatch.StartNew();
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                settleTimer.Stop();
                hooks.OperationStarted -= started;
                hooks.OperationCompleted -= completed;

                var dispatcher = string.Join(", ", byPriority
                    .OrderByDescending(p => p.Value.TotalMs)
                    .Where(p => p.Value.TotalMs > 0)
                    .Select(p => $"{p.Key} {p.Value.TotalMs}ms/{p.Value.Count}"));

                // Generator containers per list.
                var perList = string.Join(", ", EnumerateTaskLists()
                    .Select(list => $"{list.Tag} {CountDescendants<ListBoxItem>(list)}"));

                Logger.LogInfo(
                    $"Task Board timing: {label} took {synchronousMs} ms" +
                    $" + {settleTimer.ElapsedMilliseconds} ms to lay out" +
                    $", {CountRealisedCards()} card containers realised{suffix}." +
                    $" Cards built: {TaskCardViewModel.Constructed - cardsBuiltBefore}." +
                    $" Containers: {perList}." +
                    $" Dispatcher: {dispatcher}.");
            }));
        }

        // Number of card containers currently realised across all lists - a cheap
        // measure of recent rendering activity.
        private int CountRealisedCards()
        {
            var count = 0;

            foreach (var list in EnumerateTaskLists())
            {
                count += CountDescendants<ListBoxItem>(list);
            }

            return count;
        }

        /// <summary>
        /// Counts every T in the visual tree below the parent, depth first, including T elements
        /// nested inside other T elements. The parent itself is not counted, and a null parent
        /// gives 0.
        /// </summary>
        private static int CountDescendants<T>(DependencyObject parent)
            where T : DependencyObject
        {
            if (parent == null)
            {
                return 0;
            }

            var count = 0;

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child is T)
                {
                    count++;
                }

                count += CountDescendants<T>(child);
            }

            return count;
        }

        /// <summary>
        /// Commits the duration edit when a card's duration box loses focus, unless
        /// _suppressDurationLostFocusCommit is set. Boxes not tagged with a card view model are
        /// ignored.
        /// </summary>
        private void DurationTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb && tb.Tag is TaskCardViewModel)
            {
                if (_suppressDurationLostFocusCommit)
                {
                    return;
                }

                CommitDurationEdit(tb);
            }
        }
        /// <summary>
        /// Same rule for the title box: it commits on lost focus unless
        /// _suppressTitleLostFocusCommit is set.
        /// </summary>
        private void Title_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb && tb.Tag is TaskCardViewModel)
            {
                if (_suppressTitleLostFocusCommit)
                {
                    return;
                }

                CommitTitleEdit(tb);
            }
        }
    }
}
