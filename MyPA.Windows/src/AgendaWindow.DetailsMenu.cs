/*
 * Builds the agenda window's timeline helpers, replan overlay and task context menu, and turns
 * menu clicks into task, timer and Outlook actions. When a row's context menu opens, the row's
 * view model is stored in every menu item's Tag, and the items are shown or enabled from that
 * row's state. Each click handler reads the Tag back and calls Planner.Singleton,
 * WorkTimerController, TaskCommands or the view model. Work-timer events arrive through a
 * dispatcher hop and update the active or completed task in the view model. Edits that write task
 * data run inside a ReplanCoordinator.SuspendReplanning scope.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MyPA.Agenda;
using MyPA.Planning;
using MyPA.Tasks;
using System.Windows.Threading;
using Interop = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    public partial class AgendaWindow : ModernWindow, ITaskMenuHost
    {
        private void UpdateCurrentTimeButtonVisibility()
        {
            // Returns quietly while controls or the current day are not yet available, so early
            // scroll or size events leave the button as it is.
            if (ScrollToNowButton == null || TimelineScrollViewer == null || _viewModel?.CurrentDay == null)
            {
                return;
            }

            if (!_viewModel.ShowCurrentTimeLine || TimelineContainer?.Visibility != Visibility.Visible)
            {
                ScrollToNowButton.Visibility = Visibility.Collapsed;
                return;
            }

            // Once the viewport is measured, the button shows only when the now-line lies outside
            // it. Example: offset 300 and height 400 give a visible range of 300 to 700; now at
            // 250 places the button at the top with ▲, now at 900 places it at the bottom with ▼.
            var viewportHeight = TimelineScrollViewer.ViewportHeight;
            var currentOffset = TimelineScrollViewer.VerticalOffset;

            // An unmeasured viewport reports NaN or zero height, and without this check every
            // offset would count as out of view.
            if (double.IsNaN(viewportHeight) || viewportHeight <= 0)
            {
                ScrollToNowButton.Visibility = Visibility.Collapsed;
                return;
            }

            var viewportBottom = currentOffset + viewportHeight;
            var currentTimeOffset = _viewModel.CurrentTimeOffset;

            // Both ends are inclusive, so a now-line exactly on an edge counts as visible.
            if (currentTimeOffset >= currentOffset && currentTimeOffset <= viewportBottom)
            {
                ScrollToNowButton.Visibility = Visibility.Collapsed;
                return;
            }

            ScrollToNowButton.VerticalAlignment = currentTimeOffset < currentOffset
                ? VerticalAlignment.Top
                : VerticalAlignment.Bottom;
            if (ScrollToNowDirectionIcon != null)
            {
                ScrollToNowDirectionIcon.Text = currentTimeOffset < currentOffset ? "▲" : "▼";
            }
            ScrollToNowButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Scroll and size changes both move the viewport, so each one re-checks where the now-line
        /// sits against it.
        /// </summary>
        private void TimelineScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            UpdateCurrentTimeButtonVisibility();
        }

        private void TimelineScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateCurrentTimeButtonVisibility();
        }

        private void ScrollToNowButton_Click(object sender, RoutedEventArgs e)
        {
            ScrollToCurrentTimeWithAnimation();
        }

        /// <summary>
        /// Builds a request that reuses the primary-account check and the current task-board
        /// window, and suppresses the progress window. The alerts delegate reads the account id
        /// only when it is invoked, not when the request is built.
        /// </summary>
        private static ReplanRequest CreateReplanRequest(string reason, bool isUserInitiated = false)
        {
            return new ReplanRequest
            {
                EnsurePrimaryAccountConfigured = ReplanCoordinator.DefaultEnsurePrimaryAccountConfigured,
                AgendaWindow = TaskBoardWindowController.CurrentWindow,
                ShowAlerts = () => TaskBoardWindowController.ShowTaskBoardAlertsOnly(TaskBoardWindowController.AccountEntryIdProvider?.Invoke()),
                Reason = reason,
                SuppressProgressWindow = true,
                IsUserInitiated = isUserInitiated
            };
        }

        /// <summary>
        /// Asks the planner for a work start using the item's scheduled minutes, then hands it to
        /// the timer controller. A false result means another timer already runs, so the user is
        /// told rather than a second timer starting.
        /// </summary>
        private void StartTask(AgendaBlockItemViewModel item)
        {
            if (item?.Task == null)
            {
                return;
            }

            var planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            var start = planner.StartWork(
                item.Task,
                item.ScheduledMinutes);
            if (!WorkTimerController.TryStartTimer(start, this, TimerOrigin.DayPlan))
            {
                System.Windows.MessageBox.Show(
                    this,
                    "You are already tracking work. Stop the current timer before starting another one.",
                    "Day Plan",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Shows or hides the replan overlay and can dim the content behind it. The dim state is
        /// kept in _isContentDimmed so hiding fades back only when a dim was applied.
        /// </summary>
        private void UpdateReplanOverlay(bool show, bool dimBackground)
        {
            if (ReplanOverlay == null || ContentGrid == null)
            {
                return;
            }

            // Clearing running opacity animations first matters because an active animation
            // overrides any local Opacity set below it.
            ReplanOverlay.BeginAnimation(UIElement.OpacityProperty, null);
            ContentGrid.BeginAnimation(UIElement.OpacityProperty, null);

            if (!show)
            {
                // Fades back to full opacity only if the content was dimmed. Otherwise it sets the
                // value directly, so no animation runs.
                if (_isContentDimmed)
                {
                    AnimateContentOpacity(1.0, ReplanOverlayFadeOutDuration);
                }
                else
                {
                    ContentGrid.Opacity = 1.0;
                }

                _isContentDimmed = false;

                if (ReplanOverlayMessage != null)
                {
                    // The message colour and progress indicator are reset on both paths, so the
                    // next show starts from the same look.
                    ReplanOverlayMessage.Foreground = Brushes.Black;
                }

                if (ReplanOverlayProgress != null)
                {
                    ReplanOverlayProgress.Visibility = Visibility.Visible;
                }

                ReplanOverlay.Visibility = Visibility.Collapsed;
                ReplanOverlay.Opacity = 0.0;
            }
            else
            {
                // DimmedContentOpacity is applied only when dimming is requested. Otherwise the
                // content stays at 1.0 and the dim flag is cleared.
                var targetOpacity = dimBackground ? DimmedContentOpacity : 1.0;

                if (dimBackground)
                {
                    AnimateContentOpacity(targetOpacity, ReplanOverlayFadeInDuration);
                    _isContentDimmed = true;
                }
                else
                {
                    ContentGrid.Opacity = targetOpacity;
                    _isContentDimmed = false;
                }

                if (ReplanOverlayMessage != null)
                {
                    ReplanOverlayMessage.Foreground = Brushes.Black;
                }

                if (ReplanOverlayProgress != null)
                {
                    ReplanOverlayProgress.Visibility = Visibility.Visible;
                }

                ReplanOverlay.Background = System.Windows.Media.Brushes.Transparent;
                ReplanOverlay.Visibility = Visibility.Visible;
                ReplanOverlay.Opacity = 1.0;
            }
        }

        /// <summary>
        /// Eases the content grid to the target opacity. With FillBehavior.Stop the property would
        /// return to its base value when the animation ends, so the Completed handler writes the
        /// target as the local value to keep it.
        /// </summary>
        private void AnimateContentOpacity(double targetOpacity, TimeSpan duration)
        {
            if (ContentGrid == null)
            {
                return;
            }

            var animation = new DoubleAnimation(targetOpacity, duration)
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            };

            animation.Completed += (_, __) =>
            {
                if (ContentGrid != null)
                {
                    ContentGrid.Opacity = targetOpacity;
                }
            };

            ContentGrid.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        /// <summary>
        /// Walks up the visual tree, testing the start element itself first, and returns the
        /// nearest element of type T. It returns null when the start is null or no ancestor
        /// matches.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T result)
                {
                    return result;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// Runs once per window, as guarded by _initialPlacementApplied. Width is 85% and height
        /// 90% of the Outlook work area, capped by the defaults and never below the minimums. The
        /// window is then centred. Example: a 1000-wide work area with a default above 850 gives
        /// width 850 and Left at work-area left plus 75.
        /// </summary>
        private void EnsureInitialSizeAndPlacement()
        {
            if (_initialPlacementApplied)
            {
                return;
            }

            var workArea = ScreenBounds.OutlookWorkArea(this);

            Width = Math.Max(MinWidth, Math.Min(workArea.Width * 0.85, DefaultWindowWidth));
            Height = Math.Max(MinHeight, Math.Min(workArea.Height * 0.9, DefaultWindowHeight));
            Left = workArea.Left + (workArea.Width - Width) / 2;
            Top = workArea.Top + (workArea.Height - Height) / 2;

            // On a work area below either threshold the window is maximised, but the computed size
            // stays as its restore bounds.
            if (workArea.Width < MaximiseBelowWorkAreaWidth || workArea.Height < MaximiseBelowWorkAreaHeight)
            {
                WindowState = WindowState.Maximized;
            }

            _initialPlacementApplied = true;
        }

        /// <summary>
        /// Blank ids and a missing planner do nothing. The wait cursor is cleared in finally, so it
        /// resets even when the planner call throws.
        /// </summary>
        private void ShowAppointmentInspectorWithWait(string appointmentId)
        {
            if (string.IsNullOrWhiteSpace(appointmentId))
            {
                return;
            }

            var planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                planner.ShowAppointmentInspector(appointmentId);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Opens the task's Outlook inspector through the planner's item callback while showing a
        /// wait cursor. Errors while displaying are logged rather than thrown, and the wait cursor
        /// is cleared afterwards.
        /// </summary>
        private void OpenTaskInspector(OutlookTask task)
        {
            var planner = Planner.Singleton;
            if (planner == null || task == null)
            {
                return;
            }

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                planner.TryWithTaskItem(task, outlookItem =>
                {
                    Interop.Inspector inspector = null;
                    try
                    {
                        inspector = outlookItem.GetInspector;
                        inspector.Display(false);
                        // Invoke is synchronous at Background priority, so bringing the window
                        // forward waits for pending higher-priority dispatcher work. It still
                        // finishes before the inspector reference is released in finally.
                        Dispatcher.Invoke(() => InspectorActivation.BringToFront(inspector), DispatcherPriority.Background);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Could not open the task '{task?.Title}' in Outlook.", ex);
                    }
                    finally
                    {
                        // The inspector COM reference is released here on every path, including
                        // when Display or BringToFront fails.
                        if (inspector != null &&
                            Marshal.IsComObject(inspector))
                        {
                            Marshal.ReleaseComObject(inspector);
                        }
                    }
                });
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// The event may arrive off the UI thread, so it is marshalled through BeginInvoke before
        /// touching the view model. A running timer marks its item active, and a completed one goes
        /// to HandleTaskCompletion. Any other stop clears the active task.
        /// </summary>
        private void WorkTimerController_TimerStateChanged(object sender, WorkTimerStateChangedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (e == null)
                {
                    return;
                }

                if (e.IsRunning)
                {
                    _viewModel.SetActiveTask(e.OutlookItemId);
                }
                else if (e.Completed)
                {
                    _viewModel.HandleTaskCompletion(e.OutlookItemId);
                }
                else
                {
                    _viewModel.SetActiveTask(null);
                }
            }));
        }

        /// <summary>
        /// Resolves the clicked row and its menu for any sender: the ContextMenu itself, the row,
        /// the list, a Border or another element. It then stores the row's view model in every
        /// MenuItem Tag and sets each named entry from that row's state. Opening is marked handled
        /// when no row, row view model or menu can be found.
        /// </summary>
        private void DetailsList_ContextMenuOpened(object sender, RoutedEventArgs e)
        {
            ListBoxItem container = null;
            ContextMenu menu = null;

            if (sender is ContextMenu contextMenu)
            {
                menu = contextMenu;

                if (contextMenu.PlacementTarget is DependencyObject placementTarget)
                {
                    // The placement target may be the row itself or an element inside its
                    // template, so the walk up finds the enclosing ListBoxItem.
                    container = placementTarget as ListBoxItem;
                    container = container ?? FindAncestor<ListBoxItem>(placementTarget);
                }
            }
            else
            {
                container = sender as ListBoxItem;
                container = container ?? FindAncestor<ListBoxItem>(e.OriginalSource as DependencyObject);

                // A right-click on the list outside a row falls back to the selected item's
                // container and the list's own menu.
                if (container == null && sender is ListBox list)
                {
                    container = list.ItemContainerGenerator.ContainerFromItem(list.SelectedItem) as ListBoxItem;
                    menu = list.ContextMenu;
                }

                // A Border sender's menu replaces any menu found so far, including the list's.
                if (sender is Border border)
                {
                    menu = border.ContextMenu;
                }

                if (container != null)
                {
                    menu = menu ?? container.ContextMenu;
                }
                else if (menu == null && sender is FrameworkElement fe)
                {
                    menu = fe.ContextMenu;
                }
            }

            if (container == null)
            {
                e.Handled = true;
                return;
            }

            var item = container.DataContext as AgendaBlockItemViewModel;
            if (item == null)
            {
                e.Handled = true;
                return;
            }

            if (menu == null)
            {
                e.Handled = true;
                return;
            }

            // Click handlers read the row back from Tag, so every item must be tagged before any
            // click can happen.
            foreach (var menuItem in menu.Items.OfType<MenuItem>())
            {
                menuItem.Tag = item;
            }

            // A row counts as a task only when it has a non-empty task id. Without one, all
            // task-only entries below are collapsed.
            var hasTask = !String.IsNullOrEmpty(item.Task?.Id);

            var openItem = menu.Items.OfType<MenuItem>().FirstOrDefault(mi => mi.Name == "TaskMenuOpen");
            if (openItem != null)
            {
                openItem.Visibility = hasTask ? Visibility.Visible : Visibility.Collapsed;
            }

            var startItem = menu.Items.OfType<MenuItem>().FirstOrDefault(mi => mi.Name == "TaskMenuStart");
            if (startItem != null)
            {
                // The header toggles between stop and start. The entry shows for any task with a
                // visible play control but stays disabled once the task is done today.
                startItem.Header = item.IsActiveWork ? "Stop Work" : "Start Work";
                var playVisible = hasTask && item.PlayVisibility == Visibility.Visible && !item.IsDoneToday;
                startItem.Visibility = hasTask && item.PlayVisibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
                startItem.IsEnabled = playVisible;
            }

            var doneItem = menu.Items.OfType<MenuItem>().FirstOrDefault(mi => mi.Name == "TaskMenuDone");
            if (doneItem != null)
            {
                // Done, In Progress and Waiting share one rule: visible when the row shows its
                // done control, disabled once done today.
                var doneVisible = hasTask && item.DoneVisibility == Visibility.Visible;
                doneItem.Visibility = doneVisible ? Visibility.Visible : Visibility.Collapsed;
                doneItem.IsEnabled = doneVisible && !item.IsDoneToday;
            }

            foreach (var statusName in new[] { "TaskMenuInProgress", "TaskMenuWaiting" })
            {
                var statusItem = menu.Items.OfType<MenuItem>().FirstOrDefault(mi => mi.Name == statusName);
                if (statusItem != null)
                {
                    var visible = hasTask && item.DoneVisibility == Visibility.Visible;
                    statusItem.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                    statusItem.IsEnabled = visible && !item.IsDoneToday;
                }
            }

            var skipSeparator = menu.Items.OfType<Separator>().FirstOrDefault(mi => mi.Name == "TaskMenuSkipSeparator");
            if (skipSeparator != null)
            {
                skipSeparator.Visibility = hasTask ? Visibility.Visible : Visibility.Collapsed;
            }

            var skipItem = menu.Items.OfType<MenuItem>().FirstOrDefault(mi => mi.Name == "TaskMenuSkip");
            if (skipItem != null)
            {
                // Skipping is hidden, not just disabled, for rows without a task or already done
                // today.
                skipItem.Visibility = !hasTask || item.IsDoneToday ? Visibility.Collapsed : Visibility.Visible;
            }

            var setTimeItem = menu.Items.OfType<MenuItem>().FirstOrDefault(mi => mi.Name == "TaskMenuSetTimeLeft");
            if (setTimeItem != null)
            {
                setTimeItem.Visibility = hasTask ? Visibility.Visible : Visibility.Collapsed;
                setTimeItem.IsEnabled = hasTask && !item.IsDoneToday;
            }

            var findRelatedItem = menu.Items.OfType<MenuItem>().FirstOrDefault(mi => mi.Name == "TaskMenuFindRelated");
            if (findRelatedItem != null)
            {
                // The related-emails entry and its separator appear only for tasks with emails.
                // The header wording depends on whether the task comes from an email.
                findRelatedItem.Visibility = hasTask && item.HasEmails ? Visibility.Visible : Visibility.Collapsed;
                findRelatedItem.Header = item.IsEmailTask ? "Related Emails..." : "Linked Emails...";
            }

            var findRelatedSeparator = menu.Items.OfType<Separator>().FirstOrDefault(mi => mi.Name == "TaskMenuFindRelatedSeparator");
            if (findRelatedSeparator != null)
            {
                findRelatedSeparator.Visibility = hasTask && item.HasEmails ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void TaskMenu_Open_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is AgendaBlockItemViewModel item)
            {
                OpenTaskInspector(item.Task);
            }
        }

        /// <summary>
        /// A row with active work stops the timer instead of starting a new one.
        /// </summary>
        private void TaskMenu_StartStopWork_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is AgendaBlockItemViewModel item)
            {
                if (item.IsActiveWork)
                {
                    WorkTimerController.StopTimer();
                    return;
                }

                StartTask(item);
            }
        }

        private void TaskMenu_SkipToNextDay_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is AgendaBlockItemViewModel item)
            {
                SkipTaskToNextWorkingDay(item);
            }
        }

        private void TaskMenu_SetTimeLeft_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is AgendaBlockItemViewModel item)
            {
                SetTaskTimeLeft(item);
            }
        }

        /// <summary>
        /// If this task's timer is running, completion goes through the timer and the handler
        /// returns early, so MarkTaskDone is not called here.
        /// </summary>
        private void TaskMenu_MarkDone_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is AgendaBlockItemViewModel item)
            {
                if (item.Task != null && WorkTimerController.IsTimerRunningFor(item.Task.Id))
                {
                    WorkTimerController.CompleteTimer();
                    return;
                }

                // With no scheduled minutes MarkTaskDone writes no status, so it is written here.
                if (item.ScheduledMinutes <= 0 && Planner.Singleton != null)
                {
                    TaskCommands.SetStatus(item.Task, Interop.OlTaskStatus.olTaskComplete);
                }

                _viewModel.MarkTaskDone(item);
            }
        }

        /// <summary>
        /// Status changes go through the view model using Outlook's task status values.
        /// </summary>
        private void TaskMenu_MarkInProgress_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is AgendaBlockItemViewModel item)
            {
                _viewModel.SetTaskStatus(item, Interop.OlTaskStatus.olTaskInProgress);
            }
        }

        private void TaskMenu_MarkWaiting_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is AgendaBlockItemViewModel item)
            {
                _viewModel.SetTaskStatus(item, Interop.OlTaskStatus.olTaskWaiting);
            }
        }

        /// <summary>
        /// Expands the item's email thread only when the row reports emails, and does nothing if no
        /// thread is set.
        /// </summary>
        private void TaskMenu_FindRelatedEmails_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem menuItem && menuItem.Tag is AgendaBlockItemViewModel item && item.HasEmails)
            {
                item.Thread?.Expand();
            }
        }

        /// <summary>
        /// Moves the task's start to the next working day for its task set, then passes the row to
        /// MarkTaskDone. Task writes happen inside a SuspendReplanning scope, which is disposed on
        /// every exit, including returns and exceptions.
        /// </summary>
        private void SkipTaskToNextWorkingDay(AgendaBlockItemViewModel item)
        {
            if (item?.Task == null)
            {
                return;
            }

            var planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            try
            {
                using (ReplanCoordinator.SuspendReplanning(true))
                {
                    // A TaskSetId of zero or below is passed as null.
                    var taskSetId = item.Task.TaskSetId > 0 ? (int?)item.Task.TaskSetId : null;
                    var currentDay = item.AgendaDate;
                    var nextWorkingDay = planner.GetNextWorkingDayForTaskSet(taskSetId, currentDay);

                    // A due date with a year past 2100 counts as no due date. A missing or earlier
                    // due date is moved to the new start so it never falls before it. Example: due
                    // Monday and next working day Wednesday gives Wednesday; due Friday stays
                    // Friday.
                    var dueDate = item.Task.DueDate.Year <= 2100 ? (DateTime?)item.Task.DueDate.Date : null;
                    if (!dueDate.HasValue || dueDate.Value < nextWorkingDay)
                    {
                        dueDate = nextWorkingDay;
                    }

                    // When SetSchedule reports failure, the user is told and the row is left as it
                    // was.
                    if (!TaskCommands.SetSchedule(item.Task, nextWorkingDay, dueDate))
                    {
                        System.Windows.MessageBox.Show(
                            this,
                            "Unable to defer the task's start to the next working day.",
                            "Day Plan",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error);

                        return;
                    }

                    _viewModel.MarkTaskDone(item);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    this,
                    "Unable to defer the task's start to the next working day: " + ex.Message,
                    "Day Plan",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the time-left picker for this one task, and the chosen minutes go to ApplyTimeLeft
        /// for this row.
        /// </summary>
        private void SetTaskTimeLeft(AgendaBlockItemViewModel item)
        {
            if (item?.Task == null)
            {
                return;
            }

            ShowTimeLeft(
                new[] { item.Task },
                null,
                minutes => ApplyTimeLeft(item, minutes),
                PopupPlacement.Below,
                true);
        }

        /// <summary>
        /// Writes the remaining minutes as the task's duration inside a SuspendReplanning scope. If
        /// SetDuration reports failure, the user is told and nothing else changes.
        /// </summary>
        private void ApplyTimeLeft(AgendaBlockItemViewModel item, int minutes)
        {
            if (item?.Task == null)
            {
                return;
            }

            try
            {
                using (ReplanCoordinator.SuspendReplanning(true))
                {
                    if (!TaskCommands.SetDuration(item.Task, minutes))
                    {
                        System.Windows.MessageBox.Show(
                            this,
                            "Unable to update the remaining time on the task.",
                            "Day Plan",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error);

                        return;
                    }

                    // Zero minutes left also marks the task complete in Outlook and in the view
                    // model. Any other value only updates the duration.
                    if (minutes == 0)
                    {
                        TaskCommands.SetStatus(item.Task, Interop.OlTaskStatus.olTaskComplete);
                        _viewModel.MarkTaskDone(item);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    this,
                    "Unable to update the remaining time on the task: " + ex.Message,
                    "Day Plan",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
