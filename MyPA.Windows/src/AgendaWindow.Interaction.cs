/*
 * Handles user actions in the Day Plan agenda window: task-menu commands, email responses,
 * target-date and work-location menus, opening tasks in Outlook, day-condition prompts, and drag
 * selection of a time range on the Timeline ruler. Task-menu commands find the OutlookTask behind
 * whichever card view model was clicked. They then send it to an editor, a popup or TaskCommands.
 * Command results go through ReportAndRefresh, which reports failures and refreshes the chips.
 * Range selection keeps its state in _rangeDragAnchorSlot, the ruler's mouse capture and a lazily
 * built DispatcherTimer: mouse down sets the anchor, moves extend the range, and release or Escape
 * ends the drag. The Outlook items opened here are reached through planner.TryWithTaskItem
 * callbacks, with a wait cursor set and cleared around them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using MyPA.Agenda;
using MyPA.Mail;
using MyPA.Tasks;

using OlTaskStatus = Microsoft.Office.Interop.Outlook.OlTaskStatus;
using Inspector = Microsoft.Office.Interop.Outlook.Inspector;

namespace MyPA
{
    public partial class AgendaWindow : MyPA.Tasks.ITaskMenuHost
    {
        // ----------------------------------------------------------------------
        //  Opening emails from Day Plan
        // ----------------------------------------------------------------------

        /// <summary>
        /// Opens a Reply, Reply All or Forward window for the selected task's source mail.
        /// </summary>
        private void OpenEmailResponse(OutlookTask task, TaskMenuAction action)
        {
            // With no planner or no task the method returns quietly, without an error box.
            Planner planner = Planner.Singleton;
            if (planner == null || task == null)
                return;

            // The wait cursor is cleared in the finally block, so it is reset even when the
            // Outlook call throws.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The callback gets the Outlook item as dynamic, so Reply, ReplyAll and Forward
                // are late-bound calls on that item.
                planner.TryWithTaskItem(task, (dynamic item) =>
                {
                    object response = null;
                    try
                    {
                        // An action other than the three response kinds leaves response null, so
                        // nothing is displayed and nothing is released.
                        switch (action)
                        {
                            case TaskMenuAction.Reply: response = item.Reply(); break;
                            case TaskMenuAction.ReplyAll: response = item.ReplyAll(); break;
                            case TaskMenuAction.Forward: response = item.Forward(); break;
                        }

                        // Display(false) opens the response window without blocking, so the agenda
                        // window stays usable.
                        if (response != null) ((dynamic)response).Display(false);
                    }
                    finally
                    {
                        // Only the response wrapper created here is released, in finally, so it is
                        // freed whether Display succeeds or throws; the item passed into the
                        // callback is not released by this code.
                        if (response != null && Marshal.IsComObject(response)) Marshal.ReleaseComObject(response);
                    }
                });
            }
            catch (Exception exception)
            {
                // Any failure from the planner or Outlook is shown as an error box owned by this
                // window rather than escaping the method.
                MessageBox.Show(this, "Unable to open the email: " + exception.Message,
                                "MyPA", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        // ----------------------------------------------------------------------
        //  Task menus and direct-action clicks
        // ----------------------------------------------------------------------

        /// <summary>Runs a command requested from a task menu.</summary>
        public async void ExecuteTaskMenuAction(TaskMenuAction action, object parameter, object cardDataContext)
        {
            // Board cards have their own handler; everything below deals with Day Plan, stage
            // panel and timeline block contexts.
            if (cardDataContext is TaskCardViewModel)
            {
                ExecuteBoardTaskMenuAction(action, parameter, cardDataContext);
                return;
            }

            // Appointment blocks carry no task, so Edit on one must be handled before task
            // resolution, or it would end at the null-task check.
            if (action == TaskMenuAction.Edit &&
                cardDataContext is AgendaBlockItemViewModel appointmentBlock &&
                appointmentBlock.IsAppointment)
            {
                ShowAppointmentEditor(appointmentBlock.Appointment,
                    parameter as FrameworkElement);
                return;
            }

            // The task comes from one of three context types, and a timeline block counts only
            // when IsTask is true; any other context ends the method with no action.
            OutlookTask task = null;
            DayTaskViewModel dayTask = cardDataContext as DayTaskViewModel;
            if (dayTask != null)
            {
                task = dayTask.Task;
            }
            else if (cardDataContext is InventoryTaskViewModel inventoryTask)
            {
                task = inventoryTask.Task;
            }
            else if (cardDataContext is AgendaBlockItemViewModel block && block.IsTask)
            {
                task = block.Task;
            }

            if (task == null)
                return;

            // The commands below take collections, so the single task is wrapped in a one-element
            // array and tasks[0] is always that task.
            OutlookTask[] tasks = new[] { task };

            if (action == TaskMenuAction.Open)
            {
                OpenTaskInOutlook(tasks[0]);
                return;
            }

            if (action == TaskMenuAction.ShowInBoard)
            {
                ShowTaskInBoard(tasks[0]);
                return;
            }

            if (action == TaskMenuAction.AssociatedContacts)
            {
                ShowAssociatedContacts(tasks, parameter as FrameworkElement, false);
                return;
            }

            if (action == TaskMenuAction.Edit)
            {
                ShowTaskEditor(tasks[0], parameter as FrameworkElement);
                return;
            }

            if (action == TaskMenuAction.StartTimer)
            {
                StartTimerForTask(tasks[0], TimerOrigin.DayPlan);
                return;
            }

            if (action == TaskMenuAction.FindRelatedEmails)
            {
                // On a timeline email-task block the thread expands inline instead of opening a
                // popup; a null Thread does nothing but still returns.
                if (cardDataContext is AgendaBlockItemViewModel block && block.IsEmailTask)
                {
                    block.Thread?.Expand();
                    return;
                }

                // The popup anchor is the parameter as a UIElement, or null when the parameter is
                // not one.
                ShowThreadPopup(new ThreadViewModel(tasks[0]), parameter as UIElement, false);
                return;
            }

            if (action == TaskMenuAction.Reply ||
                action == TaskMenuAction.ReplyAll ||
                action == TaskMenuAction.Forward)
            {
                OpenEmailResponse(tasks[0], action);
                return;
            }

            if (action == TaskMenuAction.TargetDate)
            {
                ShowTargetDateForPanelTask(tasks[0], parameter as FrameworkElement, cardDataContext);
                return;
            }

            // Only SetStatus can break out of this switch, so status is always assigned when
            // TaskCommands.SetStatus is reached below.
            OlTaskStatus status;
            switch (action)
            {
                case TaskMenuAction.SetStatus:
                    // A parameter that is not a boxed OlTaskStatus ends the command with no
                    // change.
                    if (!(parameter is OlTaskStatus))
                        return;
                    status = (OlTaskStatus)parameter;
                    // Completing a task whose work timer is running goes through the timer's
                    // completion instead of a direct status change.
                    if (status == OlTaskStatus.olTaskComplete &&
                        WorkTimerController.IsTimerRunningFor(tasks[0].Id))
                    {
                        WorkTimerController.CompleteTimer();
                        return;
                    }
                    // Statuses for which StatusChangeFollowsWork is true take a work-logging path;
                    // the status is not set directly here.
                    if (WorkLogRecorder.StatusChangeFollowsWork(status))
                    {
                        var focusCard = cardDataContext as AgendaBlockItemViewModel;
                        // tasks always holds one task here, so the inline panel opens exactly when
                        // the card is a timeline task block.
                        if (focusCard != null && focusCard.IsTask && tasks.Count() == 1)
                        {
                            // One open completion panel at a time.
                            CloseOpenCompletionPanels();
                            // The OlTaskStatus maps to the card status: complete becomes Complete,
                            // waiting becomes Deferred, and any other value becomes InProgress.
                            focusCard.OpenCompletion(
                                DateTime.Now,
                                StartOfWorkingDay(),
                                EndOfWorkingDay(),
                                0,
                                status == OlTaskStatus.olTaskComplete
                                    ? CardCompletionStatus.Complete
                                    : status == OlTaskStatus.olTaskWaiting
                                        ? CardCompletionStatus.Deferred
                                        : CardCompletionStatus.InProgress);
                            // The method returns after the panel opens; the status is not applied
                            // at this point.
                            BeginCompletionSuspension();
                            return;
                        }
                        // If AskCompletionForStatus returns true the method stops; otherwise
                        // AskAboutWork runs. Its callback records the work answer first and then
                        // applies the status change.
                        if (tasks.Count() == 1 &&
                            AskCompletionForStatus(tasks.First(), status, focusCard))
                            return;
                        AskAboutWork(null, tasks, (answer) =>
                        {
                            WorkLogRecorder.Record(tasks, answer);
                            ApplyPanelStatusChange(tasks, status, focusCard);
                        });
                        return;
                    }
                    break;

                case TaskMenuAction.TimeNeeded:
                    ShowTimeLeftForPanelTasks(tasks, parameter as FrameworkElement,
                        cardDataContext);
                    return;

                default:
                    return;
            }

            // This direct path is reached only for statuses that StatusChangeFollowsWork rejects.
            // On any success, a timeline block's task id is marked pending in the view model.
            TaskCommandResult result = TaskCommands.SetStatus(tasks, status);
            if (result.AnySucceeded)
            {
                var block = cardDataContext as AgendaBlockItemViewModel;
                if (block != null)
                    _viewModel?.MarkTaskPending(block.Task?.Id);
            }
            // ReportAndRefresh returns an already completed task, so this await continues without
            // yielding.
            await ReportAndRefresh(result);
        }

        /// <summary>
        /// Opens the target-date menu for task chips in the Day Plan timeline.
        /// </summary>
        private void DayPlanDateChip_Click(object sender, RoutedEventArgs e)
        {
            // Task resolution matches the one in ExecuteTaskMenuAction.
            FrameworkElement anchor = sender as FrameworkElement;
            object dataContext = anchor?.DataContext;
            OutlookTask task = null;
            if (dataContext is DayTaskViewModel dayTask)
            {
                task = dayTask.Task;
            }
            else if (dataContext is InventoryTaskViewModel inventoryTask)
            {
                task = inventoryTask.Task;
            }
            else if (dataContext is AgendaBlockItemViewModel block && block.IsTask)
            {
                task = block.Task;
            }

            if (task == null)
                return;

            // The click is marked handled only when a task was found, so clicks on other contexts
            // keep routing.
            e.Handled = true;
            ShowTargetDateForPanelTask(task, anchor, dataContext);
        }

        /// <summary>
        /// Shows the target-date menu for one Day Plan task and marks it pending if the
        /// workflow changes it.
        /// </summary>
        private void ShowTargetDateForPanelTask(OutlookTask task,
                                                FrameworkElement anchor,
                                                object cardDataContext)
        {
            // Completed tasks get no target-date menu.
            if (task == null || task.Status == (int)OlTaskStatus.olTaskComplete)
                return;

            // The menu is pre-filled from the task's current start, due and reminder, and its
            // timeline is built from the task's TaskSetId.
            var request = new TargetDateRequest
            {
                Title = task.Title,
                Start = TargetDateText.FromTask(task.StartDate),
                Due = TargetDateText.FromTask(task.DueDate),
                Reminder = task.ReminderTime,
                Timeline = TargetDateSource.Timeline(new[] { task.TaskSetId })
            };

            // The callback runs when a choice is made. The schedule is derived from that choice,
            // the task's start date as read at that moment and today's date, and it is applied to
            // this one task.
            ShowTargetDate(anchor, request, async (choice) =>
            {
                TargetSchedule schedule = choice.ScheduleFor(
                    TargetDateText.FromTask(task.StartDate), DateTime.Today);
                TaskCommandResult result = TaskCommands.ApplyTarget(new[] { task }, schedule);
                if (result.AnySucceeded)
                {
                    var block = cardDataContext as AgendaBlockItemViewModel;
                    if (block != null)
                        _viewModel?.MarkTaskPending(block.Task?.Id);
                }
                await ReportAndRefresh(result);
            }, SidePlacement(cardDataContext));
        }

        // ----------------------------------------------------------------------
        //  Work location
        // ----------------------------------------------------------------------

        /// <summary>Opens the work-location menu anchored to the Day Plan title-bar button.</summary>
        private void WorkLocationButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null || button.ContextMenu == null)
                return;
            // The menu is placed under the button in code so that a left click, not only a right
            // click, shows it there.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }

        /// <summary>Stores a selected work location and applies it to the loaded day.</summary>
        private void WorkLocationOption_Click(object sender, RoutedEventArgs e)
        {
            Planner planner = Planner.Singleton;
            if (planner == null)
                return;

            // The item Tag must name a WorkLocation member; empty or unparseable tags are ignored.
            string tag = (sender as MenuItem)?.Tag as string;
            if (string.IsNullOrEmpty(tag))
                return;

            WorkLocation value;
            if (!Enum.TryParse(tag, out value))
                return;

            // The date part of the selected day identifies which day receives the location.
            DateTime day = _viewModel.SelectedDate.Date;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Replanning is suspended only while the location is stored; disposing the scope
                // resumes it before the local view update.
                using (ReplanCoordinator.SuspendReplanning(true))
                {
                    planner.SetWorkLocation(day, value);
                }

                // The loaded day is updated in place only when it is the day just changed;
                // otherwise the new location is stored without touching the view.
                if (_viewModel.CurrentDay != null && _viewModel.CurrentDay.Date == day)
                    _viewModel.CurrentDay.ApplyWorkLocationLocally(value);
            }
            catch (Exception exception)
            {
                // Failures are logged, not shown to the user.
                Logger.LogError("Day Plan: could not set the work location.", exception);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        // ----------------------------------------------------------------------
        //  Opening a task in Outlook
        // ----------------------------------------------------------------------

        /// <summary>Opens the clicked Day Plan task in its usual Outlook editor.</summary>
        private void TaskCardItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click opens only Day Plan and stage panel tasks, not timeline blocks; other
            // contexts leave the event unhandled.
            object dataContext = (sender as FrameworkElement)?.DataContext;
            OutlookTask task = null;
            if (dataContext is DayTaskViewModel day)
                task = day.Task;
            else if (dataContext is InventoryTaskViewModel inventoryTask)
                task = inventoryTask.Task;

            if (task == null)
                return;

            e.Handled = true;
            OpenTaskInOutlook(task);
        }

        /// <summary>
        /// Opens a task in its standard Outlook editing window and brings that window to the front.
        /// </summary>
        private void OpenTaskInOutlook(OutlookTask task)
        {
            Planner planner = Planner.Singleton;
            if (planner == null || task == null)
                return;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                planner.TryWithTaskItem(task, (dynamic outlookItem) =>
                {
                    // GetInspector gives the item's standard editor window, and Display(false)
                    // shows it without blocking.
                    Inspector inspector = outlookItem.GetInspector;
                    inspector.Display(false);

                    // BringToFront is queued at Background priority through Invoke, so it runs
                    // after pending higher-priority dispatcher work, such as the display just
                    // requested.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        MyPA.Planning.InspectorActivation.BringToFront(inspector);
                    }), System.Windows.Threading.DispatcherPriority.Background);
                });
            }
            catch (Exception exception)
            {
                // Failures are logged, not shown to the user.
                Logger.LogError("Day Plan: could not open the task in Outlook.", exception);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        // ----------------------------------------------------------------------
        //  Refreshing after inline changes
        // ----------------------------------------------------------------------

        /// <summary>Shows a task-command result and refreshes the Day Plan chips when useful.</summary>
        private Task ReportAndRefresh(TaskCommandResult result)
        {
            // A null result means no command ran, so nothing is reported or refreshed.
            if (result == null)
                return Task.CompletedTask;

            if (result.AnyFailed)
            {
                // The first recorded error is preferred; without one the failure count is shown,
                // for example "2 of these tasks could not be updated."
                MessageBox.Show(this,
                    result.FirstError ?? string.Format("{0} of these tasks could not be updated.", result.Failed),
                    "Day Plan", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Chips refresh only after at least one success, and not when
            // DeferRefreshWhileBusy(true) returns true.
            if (result.AnySucceeded && !DeferRefreshWhileBusy(true))
                _viewModel?.RefreshTaskCards();

            // The work is synchronous, so callers always get a completed task.
            return Task.CompletedTask;
        }


        // ----------------------------------------------------------------------
        //  Day-health prompts
        // ----------------------------------------------------------------------

        /// <summary>
        /// Runs the primary action of a day condition: opens its menu when it has one,
        /// asks for the time needed by tasks without a duration, or moves overdue tasks to today.
        /// </summary>
        private async void DayCondition_Click(object sender, RoutedEventArgs e)
        {
            DayConditionViewModel condition = (sender as FrameworkElement)?.DataContext as DayConditionViewModel;
            // A condition with no tasks is ignored and the click keeps routing.
            if (condition == null || condition.Count == 0)
                return;

            e.Handled = true;
            // Conditions with an action menu open that menu under the button instead of acting
            // directly.
            if (condition.HasActionMenu)
            {
                if (sender is Button button && button.ContextMenu != null)
                {
                    button.ContextMenu.PlacementTarget = button;
                    button.ContextMenu.Placement = PlacementMode.Bottom;
                    button.ContextMenu.IsOpen = true;
                }
                return;
            }

            TaskCommandResult result;
            switch (condition.Kind)
            {
                case DayConditionKind.MissingDuration:
                    // The tasks are copied into a list so that the time-needed callback later
                    // applies to the same set that was shown.
                    List<OutlookTask> tasks = condition.Tasks.ToList();
                    // One task gets no custom title; several get a count title, for example "3
                    // tasks with no time needed" for three.
                    ShowTimeNeeded(tasks, sender as FrameworkElement,
                        tasks.Count == 1
                            ? null
                            : tasks.Count + " tasks with no time needed",
                        async minutes =>
                        {
                            // Zero or negative minutes are treated as no answer and change
                            // nothing.
                            if (minutes <= 0)
                                return;
                            await ReportAndRefresh(TaskCommands.SetDuration(tasks, minutes));
                        });
                    return;

                case DayConditionKind.Overdue:
                    // Overdue tasks are all targeted at today in one command, whose result is
                    // reported below.
                    result = TaskCommands.ApplyTarget(condition.Tasks, TaskTargetCommand.Today);
                    break;

                default:
                    return;
            }

            await ReportAndRefresh(result);
        }

        /// <summary>
        /// Defers the Day Plan condition's tasks by one working day or until next Monday.
        /// </summary>
        private async void DayConditionDefer_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            DayConditionViewModel condition = item?.DataContext as DayConditionViewModel;
            if (condition == null || condition.Count == 0)
                return;

            e.Handled = true;
            // A Tag of exactly "Week" (ordinal, case-sensitive) defers to the next working week;
            // any other Tag, including null, defers by one working day.
            TaskCommandResult result = string.Equals(item.Tag as string, "Week", StringComparison.Ordinal)
                ? TaskCommands.DeferToNextWorkingWeek(condition.Tasks)
                : TaskCommands.DeferToNextWorkingDay(condition.Tasks);
            await ReportAndRefresh(result);
        }

        /// <summary>Back button on a stage panel card.</summary>
        private void InventoryStepPrevious_Click(object sender, RoutedEventArgs e)
        {
            ((sender as FrameworkElement)?.DataContext as InventoryTaskViewModel)?.StepPrevious();
        }

        /// <summary>Forward button on a stage panel card.</summary>
        private void InventoryStepNext_Click(object sender, RoutedEventArgs e)
        {
            ((sender as FrameworkElement)?.DataContext as InventoryTaskViewModel)?.StepNext();
        }

        /// <summary>Selects a stage tab from its context menu.</summary>
        private void InventoryLens_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must name an InventoryLens member; empty or unparseable tags leave the
            // selected tab unchanged.
            string tag = (sender as MenuItem)?.Tag as string;
            if (string.IsNullOrEmpty(tag))
                return;

            InventoryLens lens;
            if (!Enum.TryParse(tag, out lens))
                return;

            _viewModel.SelectedLens = lens;
        }

        // ----------------------------------------------------------------------
        //  Range selection by dragging on the Timeline ruler
        // ----------------------------------------------------------------------

        /// <summary>Starts a drag selection on the Timeline ruler.</summary>
        private void RangeStrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_viewModel?.CurrentDay == null)
                return;

            // The anchor slot stays fixed for the whole drag, and every later move measures the
            // range from it.
            _rangeDragAnchorSlot = SlotUnder(e);
            // Capturing the mouse keeps move and release events coming to the ruler when the
            // pointer leaves it during a drag.
            RangeStrip.CaptureMouse();
            // Pressing alone already selects the slot under the pointer.
            ApplyDragSelection(_rangeDragAnchorSlot.Value);
            e.Handled = true;
        }

        /// <summary>Drags the range while the button is held, or previews it while hovering.</summary>
        private void RangeStrip_MouseMove(object sender, MouseEventArgs e)
        {
            if (_viewModel?.CurrentDay == null)
                return;

            int currentSlot = SlotUnder(e);
            // A drag needs both a stored anchor and a held button; otherwise the pointer only
            // previews the slot under it.
            if (_rangeDragAnchorSlot.HasValue && e.LeftButton == MouseButtonState.Pressed)
            {
                ApplyDragSelection(currentSlot);
                UpdateRangeAutoScroll(e);
            }
            else
            {
                ShowHoverBand(currentSlot);
            }
        }

        /// <summary>Finishes the drag selection when the mouse button is released.</summary>
        private void RangeStrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A release without a drag started on the ruler is ignored.
            if (!_rangeDragAnchorSlot.HasValue)
                return;
            // The final position is applied before the drag state is released.
            ApplyDragSelection(SlotUnder(e));
            EndRangeDrag();
            e.Handled = true;
        }

        /// <summary>Hides the hover preview when the pointer leaves the ruler.</summary>
        private void RangeStrip_MouseLeave(object sender, MouseEventArgs e)
        {
            // Only the hover preview is hidden; the selection band stays.
            if (RangeHoverBand != null)
                RangeHoverBand.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A completed drag keeps its selection; this only releases the transient
        /// mouse and timer state. <see cref="ClearRangeSelection"/> removes the selection.
        /// </summary>
        private void EndRangeDrag()
        {
            // Clearing the anchor first means a timer tick that still fires will stop itself
            // instead of changing the range.
            _rangeDragAnchorSlot = null;
            if (RangeStrip != null && RangeStrip.IsMouseCaptured)
                RangeStrip.ReleaseMouseCapture();
            StopRangeAutoScroll();
        }

        /// <summary>Converts the current mouse position on the ruler into a slot index.</summary>
        private int SlotUnder(MouseEventArgs e)
        {
            Point point = e.GetPosition(RangeStrip);
            // 2.4 is the pixels-per-minute scale also used when drawing, so one 15-minute slot is
            // 36 pixels tall.
            return AgendaRangeSelection.SlotAt(point.Y, 2.4);
        }

        /// <summary>Converts the live drag into a selection and refreshes the drawn band.</summary>
        private void ApplyDragSelection(int currentSlot)
        {
            if (!_rangeDragAnchorSlot.HasValue || _viewModel?.CurrentDay == null)
                return;

            // The range is rebuilt from the anchor and the current slot on each call, not extended
            // step by step.
            _viewModel.SetSelectedRange(AgendaRangeSelection.FromSlots(_viewModel.CurrentDay.Date,
                _rangeDragAnchorSlot.Value, currentSlot));
            RedrawRangeSelection();
        }

        /// <summary>Shows the shaded 15-minute band that the pointer is currently over.</summary>
        private void ShowHoverBand(int slot)
        {
            if (RangeHoverBand == null)
                return;

            double pixels = 2.4;
            // The band is one slot tall: 15 × 2.4 = 36 pixels, starting at the slot's top.
            PlaceBand(RangeHoverBand, AgendaRangeSelection.TopOfSlot(slot, pixels),
                      15 * pixels);
            RangeHoverBand.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Positions a band across the ruler, with a small bleed to the left and above.
        /// </summary>
        private void PlaceBand(FrameworkElement band, double top, double height)
        {
            // The band shifts left and up by the overhangs while its width and height grow by the
            // same amounts, so its right and bottom edges stay put. The width falls back to 72
            // when the ruler is missing.
            Canvas.SetLeft(band, -BandOverhangLeft);
            Canvas.SetTop(band, top - BandOverhangTop);
            band.Width = (RangeStrip?.ActualWidth ?? 72) + BandOverhangLeft;
            band.Height = height + BandOverhangTop;
        }

        /// <summary>
        /// Draws the persistent selection band and its label from the current view-model range,
        /// and also refreshes the meeting buttons so every range change updates both.
        /// </summary>
        internal void RedrawRangeSelection()
        {
            // Meeting buttons update before the early returns, so they follow every range change
            // even when the band cannot be drawn.
            UpdateMeetingOptionButtonState();

            if (RangeSelectionBand == null || RangeSelectionLabel == null)
                return;

            AgendaRangeSelection range = _viewModel?.SelectedRange;
            AgendaDayViewModel day = _viewModel?.CurrentDay;
            // A range on a different day from the loaded one is hidden, not cleared.
            if (range == null || day == null || range.Start.Date != day.Date)
            {
                RangeSelectionBand.Visibility = Visibility.Collapsed;
                RangeSelectionLabel.Visibility = Visibility.Collapsed;
                return;
            }

            double pixels = 2.4;
            // The offset comes from minutes since the start of the day. With StartOfDay at 08:00
            // and a range of 09:30–10:00, top is 90 × 2.4 = 216 and height is 30 × 2.4 = 72; a
            // zero-length range is still drawn 2.4 pixels tall.
            double top = (range.Start - day.StartOfDay).TotalMinutes * pixels;
            double height = Math.Max(pixels, (range.End - range.Start).TotalMinutes * pixels);
            PlaceBand(RangeSelectionBand, top, height);
            RangeSelectionBand.Visibility = Visibility.Visible;

            RangeSelectionLabelText.Text = range.Describe();
            // The label is measured with no size limit to get its height before layout. That
            // height lets it be centred on the band, or top-aligned when it is taller than the
            // band.
            RangeSelectionLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double labelHeight = RangeSelectionLabel.DesiredSize.Height;
            Canvas.SetLeft(RangeSelectionLabel, 76);
            Canvas.SetTop(RangeSelectionLabel, top + Math.Max(0, (height - labelHeight) / 2));
            RangeSelectionLabel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Dismisses the selection outright (Escape): the band and its label.
        /// </summary>
        internal void ClearRangeSelection()
        {
            // The drag ends first so a pending auto-scroll tick cannot reapply a range after it is
            // cleared.
            EndRangeDrag();
            _viewModel?.ClearSelectedRange();
            RedrawRangeSelection();
        }

        /// <summary>
        /// Escape dismisses a range selection, unless the compose or delete popup is open.
        /// </summary>
        private void AgendaWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape does nothing without a selection, and it is left to the compose and delete
            // popups while either one is open.
            if (e.Key != Key.Escape || _viewModel?.SelectedRange == null)
                return;

            if ((ComposePopup?.IsOpen ?? false) || (DeleteAppointmentPopup?.IsOpen ?? false))
                return;

            ClearRangeSelection();
            // Marking the key handled keeps this Escape from reaching other handlers.
            e.Handled = true;
        }

        /// <summary>Starts or stops edge auto-scroll depending on the pointer's vertical position.</summary>
        private void UpdateRangeAutoScroll(MouseEventArgs e)
        {
            if (TimelineScrollViewer == null)
                return;

            double y = e.GetPosition(TimelineScrollViewer).Y;
            double height = TimelineScrollViewer.ViewportHeight;
            // Within AutoScrollMargin of the top the view scrolls up (-1), within it of the bottom
            // it scrolls down (1), and elsewhere it stops.
            if (y < AutoScrollMargin)
                _rangeScrollDirection = -1;
            else if (y > height - AutoScrollMargin)
                _rangeScrollDirection = 1;
            else
                _rangeScrollDirection = 0;

            if (_rangeScrollDirection == 0)
            {
                StopRangeAutoScroll();
                return;
            }

            // The timer is built once and reused, so the Tick handler is attached only once
            // however often scrolling restarts.
            if (_rangeScrollTimer == null)
            {
                _rangeScrollTimer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(40)
                };
                _rangeScrollTimer.Tick += RangeScrollTimer_Tick;
            }
            _rangeScrollTimer.Start();
        }

        /// <summary>Advances the visible scroll position and refreshes the range to match.</summary>
        private void RangeScrollTimer_Tick(object sender, EventArgs e)
        {
            // The timer stops itself once the drag has ended or the scroll viewer is gone.
            if (TimelineScrollViewer == null || !_rangeDragAnchorSlot.HasValue)
            {
                StopRangeAutoScroll();
                return;
            }

            // The offset moves AutoScrollStep in the current direction, and the slot is then read
            // again because the content has moved under a still pointer.
            TimelineScrollViewer.ScrollToVerticalOffset(
                TimelineScrollViewer.VerticalOffset + (_rangeScrollDirection * AutoScrollStep));

            Point point = Mouse.GetPosition(RangeStrip);
            ApplyDragSelection(AgendaRangeSelection.SlotAt(point.Y, 2.4));
        }

        /// <summary>Stops auto-scrolling without touching the current range selection.</summary>
        private void StopRangeAutoScroll()
        {
            // Resetting the direction as well as stopping the timer leaves no stale scroll
            // direction for the next drag.
            _rangeScrollDirection = 0;
            _rangeScrollTimer?.Stop();
        }

        /// <summary>
        /// True while _interactionDepth is above zero.
        /// </summary>
        internal bool IsInteractionInProgress => _interactionDepth > 0;

        /// <summary>Hooks the context-menu handlers and the open and close events of the transient popups.</summary>
        private void HookInteractionEvents()
        {
            RegisterContextMenuClassHandlers();
            // Null entries from TransientPopups are skipped; each remaining popup reports its
            // opening and closing to this window.
            foreach (Popup popup in TransientPopups())
            {
                if (popup == null) continue;
                popup.Opened += TransientPopup_Opened;
                popup.Closed += TransientPopup_Closed;
            }
        }
    }
}
