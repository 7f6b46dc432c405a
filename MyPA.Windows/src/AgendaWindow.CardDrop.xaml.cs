/*
 * Runs the task board's drag-and-drop, its collapsible Backlog and Done columns, and a few
 * visual-tree helpers for the agenda window. Drops on any column list or collapsed rail go through
 * HandleDropAsync, which either attaches dragged email cards to the highlighted card or queues a
 * batch move that builds a TaskUpdateRequest per card and passes it to TaskCommands.ApplyDrop.
 * After a move into Done, a background retry loop looks for Outlook's regenerated recurring
 * occurrence and places it on the board. Hover state lives in _attachTargetCard and
 * _attachCandidate, collapse state in two flags that are read from and saved to user settings, and
 * card placement goes through the shared _board.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Office.Interop.Outlook;
using MyPA;
using MyPA.Agenda;
using MyPA.Tasks;
using MyPACore.Properties;
using Action = System.Action;
using Exception = System.Exception;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Stack = System.Collections.Stack;
using Timer = System.Windows.Forms.Timer;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace MyPA
{
    public partial class AgendaWindow : ModernWindow, MyPA.Tasks.ITaskMenuHost
    {
        private void TaskList_DragLeave(object sender, System.Windows.DragEventArgs e)
        {
            // Leaving the list drops any pending attach highlight, so no card stays marked as a
            // target once the pointer is gone.
            ResetAttachHover();
            e.Handled = true;
        }

        /// <summary>
        /// Clears both the candidate and the highlighted target. It runs on drag leave and at the
        /// start of every drop, so HandleDropAsync must read _attachTargetCard before calling it.
        /// </summary>
        private void ResetAttachHover()
        {
            _attachCandidate = null;
            SetAttachTarget(null);
        }

        private void SetAttachTarget(TaskCardViewModel card)
        {
            // Keeps at most one card flagged IsAttachTarget. Returning early for the same card
            // avoids switching its flag off and on while the pointer moves over it; moving from
            // card A to card B clears A's flag and then sets B's.
            if (ReferenceEquals(_attachTargetCard, card)) return;

            if (_attachTargetCard != null) _attachTargetCard.IsAttachTarget = false;
            _attachTargetCard = card;
            if (_attachTargetCard != null) _attachTargetCard.IsAttachTarget = true;
        }

        // Returns the card under the pointer when it is a visible outlook drop target
        // for the drag in progress, otherwise null.
        private TaskCardViewModel FindAttachTargetUnderPointer(System.Windows.Controls.ListBox listBox,
                                                              System.Windows.DragEventArgs e)
        {
            if (listBox == null) return null;

            // The hit element usually sits deep inside the item template, so the search walks up
            // to the ListBoxItem whose DataContext is the card.
            var hit = listBox.InputHitTest(e.GetPosition(listBox)) as DependencyObject;
            var item = hit == null ? null : FindAncestor<System.Windows.Controls.ListBoxItem>(hit);
            var card = item == null ? null : item.DataContext as TaskCardViewModel;
            if (card == null || !card.CanReceiveAttachment) return null;

            // Multi-card drags carry an array and single-card drags one instance. If neither is
            // present, the result is an array holding one null, which the email check below
            // rejects because null?.IsEmailTask is not true.
            var sources = e.Data.GetData(typeof(TaskCardViewModel[])) as TaskCardViewModel[]
                          ?? new[] { e.Data.GetData(typeof(TaskCardViewModel)) as TaskCardViewModel };
            if (sources.Any(c => ReferenceEquals(c, card))) return null;   // never onto itself
            if (sources.Any(c => c?.IsEmailTask != true)) return null;     // emails only

            return card;
        }

        private void AttachCardsTo(TaskCardViewModel target, IEnumerable<TaskCardViewModel> sources)
        {
            // Checked again because this runs later from the dispatcher, and the target may no
            // longer accept attachments.
            if (target?.Source == null || !target.CanReceiveAttachment) return;

            // Drops nulls, non-email cards and the target itself, removes duplicates, then works
            // with the underlying task objects. If nothing is left, no link is made.
            var emails = (sources ?? Enumerable.Empty<TaskCardViewModel>())
                .Where(c => c?.Source != null && c.IsEmailTask && !ReferenceEquals(c, target))
                .Distinct()
                .Select(c => c.Source)
                .ToList();
            if (emails.Count == 0) return;

            LinkEmailCards(target.Source, emails, true);
        }

        // Forward the wheel to the column's enclosing ScrollViewer so e.g. the Done
        // column scrolls as a whole instead of the list's own viewport.
        private void NestedListBox_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (sender is DependencyObject source)
            {
                // The search starts at the list itself. The list's own inner ScrollViewer is a
                // child of the list, not an ancestor, so the viewer found is the column's outer
                // one.
                var enclosingScrollViewer = FindAncestor<System.Windows.Controls.ScrollViewer>(source);
                if (enclosingScrollViewer != null)
                {
                    // The original event is marked handled so the list's own viewport does not
                    // also scroll. A fresh bubbling MouseWheel event with the same delta is raised
                    // directly on the outer viewer.
                    e.Handled = true;
                    var forwarded = new System.Windows.Input.MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                    {
                        RoutedEvent = System.Windows.UIElement.MouseWheelEvent,
                        Source = sender,
                    };
                    enclosingScrollViewer.RaiseEvent(forwarded);
                }
            }
        }

        private async void BacklogList_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // Backlog drops carry no due group; the card's dates are handled entirely by the
            // Backlog branch of HandleDropForCard.
            await HandleDropAsync(e, TaskBoardColumn.Backlog, null);
        }

        private async void ScheduledList_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // The due group under the pointer decides which due date the card receives in this
            // column.
            var group = GetTargetDueGroup(ScheduledListBox, e);
            await HandleDropAsync(e, TaskBoardColumn.Scheduled, group);
        }

        private async void InProgressList_Drop(object sender, System.Windows.DragEventArgs e)
        {
            var group = GetTargetDueGroup(InProgressListBox, e);
            await HandleDropAsync(e, TaskBoardColumn.InProgress, group);
        }

        private async void WaitingList_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // This handler resolves its list from the sender rather than a named field, so it
            // works for whichever list it is wired to.
            var group = GetTargetDueGroup(sender as System.Windows.Controls.ListBox, e);
            await HandleDropAsync(e, TaskBoardColumn.Waiting, group);
        }

        private async void DoneList_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // Done drops carry no group; only the status changes for this column.
            await HandleDropAsync(e, TaskBoardColumn.Done, null);
        }

        // ------------------------------------------------------------------
        // Collapsible columns (Backlog, Done)

        // Reads the per-user collapse state (defaults: both columns collapsed) and
        // applies it without animation for the initial load.
        private void ApplyInitialColumnCollapseState()
        {
            // Defaults are set before the settings read, so a read failure still leaves a defined
            // state. If only the second setting fails, Backlog keeps its stored value and Done
            // stays collapsed.
            _isBacklogColumnCollapsed = true;
            _isDoneColumnCollapsed = true;

            try
            {
                var settings = Settings.Default;
                _isBacklogColumnCollapsed = settings.TaskBoardBacklogCollapsed;
                _isDoneColumnCollapsed = settings.TaskBoardDoneCollapsed;
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to read Task Board column collapse state.", ex);
            }

            // animate: false makes the first layout snap straight to the stored state, with no
            // fade at startup.
            ApplyColumnCollapsed(BacklogColumnDefinition, BacklogColumnContent, BacklogColumnRail,
                                 _isBacklogColumnCollapsed, animate: false);
            ApplyColumnCollapsed(DoneColumnDefinition, DoneColumnContent, DoneColumnRail,
                                 _isDoneColumnCollapsed, animate: false);
        }

        // Header chevron click - collapses the owning column.
        private void CollapseColumnButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The column is carried in the button's Tag; elements without a TaskBoardColumn tag
            // are ignored.
            if (sender is System.Windows.FrameworkElement element &&
                element.Tag is TaskBoardColumn column)
            {
                SetColumnCollapsed(column, true);
            }
        }

        // Rail click - expands the owning column.
        private void ColumnRail_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is System.Windows.FrameworkElement element &&
                element.Tag is TaskBoardColumn column)
            {
                SetColumnCollapsed(column, false);
                // Marked handled so the click that expands the column is not also processed by
                // elements under the rail.
                e.Handled = true;
            }
        }

        private bool IsColumnCollapsed(TaskBoardColumn column)
        {
            // Only Backlog and Done can collapse; every other column reports false.
            switch (column)
            {
                case TaskBoardColumn.Backlog:
                    return _isBacklogColumnCollapsed;
                case TaskBoardColumn.Done:
                    return _isDoneColumnCollapsed;
                default:
                    return false;
            }
        }

        private void SetColumnCollapsed(TaskBoardColumn column, bool collapsed)
        {
            switch (column)
            {
                case TaskBoardColumn.Backlog:
                    // An unchanged state returns before any animation or settings save. Columns
                    // other than Backlog and Done return from the default branch without
                    // persisting.
                    if (_isBacklogColumnCollapsed == collapsed) return;
                    _isBacklogColumnCollapsed = collapsed;
                    ApplyColumnCollapsed(BacklogColumnDefinition, BacklogColumnContent, BacklogColumnRail,
                                         collapsed, animate: true);
                    break;

                case TaskBoardColumn.Done:
                    if (_isDoneColumnCollapsed == collapsed) return;
                    _isDoneColumnCollapsed = collapsed;
                    ApplyColumnCollapsed(DoneColumnDefinition, DoneColumnContent, DoneColumnRail,
                                         collapsed, animate: true);
                    break;

                default:
                    return;
            }

            // Reached only after a real change to one of the two flags, and both flags are saved
            // together.
            PersistColumnCollapseState();
        }

        // Switches a column width between 1* and 0* and fades in the incoming
        // presentation (expanded content or collapsed rail).
        private void ApplyColumnCollapsed(System.Windows.Controls.ColumnDefinition column,
                                          System.Windows.FrameworkElement content,
                                          System.Windows.FrameworkElement rail,
                                          bool collapsed,
                                          bool animate)
        {
            // If any of the three elements is missing, nothing changes, not even the column width.
            if (column == null || content == null || rail == null) return;

            // A 0* width gives the column no share of the star space, so it shrinks to whatever
            // its non-star content needs, while 1* gives it one share like a normal column.
            var targetWidth = collapsed
                ? new GridLength(0, GridUnitType.Star)
                : new GridLength(1, GridUnitType.Star);

            // Collapsing shows the rail and hides the content; expanding does the reverse.
            var fadeIn = collapsed ? (System.Windows.FrameworkElement)rail : content;
            var fadeOut = collapsed ? (System.Windows.FrameworkElement)content : rail;

            if (!animate)
            {
                // A running animation overrides a local value, so any animation on width or
                // opacity is removed first or the assignments below would not show.
                column.BeginAnimation(System.Windows.Controls.ColumnDefinition.WidthProperty, null);
                content.BeginAnimation(UIElement.OpacityProperty, null);
                rail.BeginAnimation(UIElement.OpacityProperty, null);

                column.Width = targetWidth;
                fadeIn.Opacity = 1;
                fadeIn.Visibility = System.Windows.Visibility.Visible;
                fadeOut.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // Swap the presentations up-front; only the incoming one fades in.
            fadeOut.Visibility = System.Windows.Visibility.Collapsed;
            fadeIn.Visibility = System.Windows.Visibility.Visible;

            // The width switches at once; only the opacity of the incoming element is animated.
            column.BeginAnimation(System.Windows.Controls.ColumnDefinition.WidthProperty, null);
            column.Width = targetWidth;

            // Fades from 0 to 1 over ColumnCollapseDuration. The outgoing element is already
            // collapsed, so it is not faded out.
            fadeIn.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = ColumnCollapseDuration,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            });
        }

        private void PersistColumnCollapseState()
        {
            // Save writes both flags. A failure is only logged, so the in-memory state still
            // applies for this session but is not kept.
            try
            {
                var settings = Settings.Default;
                settings.TaskBoardBacklogCollapsed = _isBacklogColumnCollapsed;
                settings.TaskBoardDoneCollapsed = _isDoneColumnCollapsed;
                settings.Save();
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to persist Task Board column collapse state.", ex);
            }
        }

        // Both collapsed-column rails are drop targets, so a card can be moved into a
        // collapsed column by dropping onto the rail. The rail highlights while a card
        // is dragged over it.
        private void ColumnRail_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            UpdateColumnRailDragFeedback(sender, e);
        }

        private void ColumnRail_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            UpdateColumnRailDragFeedback(sender, e);
        }

        private void ColumnRail_DragLeave(object sender, System.Windows.DragEventArgs e)
        {
            ClearColumnRailDragFeedback(sender);
            e.Handled = true;
        }

        private void UpdateColumnRailDragFeedback(object sender, System.Windows.DragEventArgs e)
        {
            // Only the single-card data format is checked here. Any other payload gets
            // DragDropEffects.None, and the rail stays unhighlighted.
            bool isCardDrag = e.Data != null && e.Data.GetDataPresent(typeof(TaskCardViewModel));
            e.Effects = isCardDrag ? System.Windows.DragDropEffects.Move : System.Windows.DragDropEffects.None;
            e.Handled = true;

            if (sender is System.Windows.Controls.Border rail)
            {
                if (isCardDrag)
                {
                    // The highlight brush comes from the window's resources and is removed again
                    // with ClearValue on leave or drop.
                    rail.Background = (System.Windows.Media.Brush)this.FindResource("ColumnRailDropBrush");
                }
                else
                {
                    ClearColumnRailDragFeedback(rail);
                }
            }
        }

        private static void ClearColumnRailDragFeedback(object sender)
        {
            if (sender is System.Windows.Controls.Border rail)
            {
                // ClearValue returns the rail to its styled background instead of setting a fixed
                // brush.
                rail.ClearValue(System.Windows.Controls.Border.BackgroundProperty);
            }
        }

        // Drops onto a collapsed rail move the card into that column through the
        // same path the normal column drops use.
        private async void BacklogRail_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // The drop ends the drag, so the highlight is cleared here before the move is handed
            // on.
            ClearColumnRailDragFeedback(sender);
            await HandleDropAsync(e, TaskBoardColumn.Backlog, null);
        }

        private async void DoneRail_Drop(object sender, System.Windows.DragEventArgs e)
        {
            ClearColumnRailDragFeedback(sender);
            await HandleDropAsync(e, TaskBoardColumn.Done, null);
        }

        internal static DateTime? NormalizeOutlookDate(DateTime? date)
        {
            // Dates outside the years 2000 to 2100 count as no date; for example a year 4501 value
            // returns null. A valid date loses its time of day, so 14:30 on a given day becomes
            // midnight of that day.
            if (!date.HasValue || date.Value.Year > 2100 || date.Value.Year < 2000)
            {
                return null;
            }

            return date.Value.Date;
        }

        private void BoardGroupHeader_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Toggles the clicked group's expansion in the column that owns the header. A header
            // outside any of the five known lists does nothing and leaves the event unhandled.
            if (sender is System.Windows.FrameworkElement element && element.DataContext is BoardGroupHeaderViewModel header)
            {
                var column = ResolveColumnForElement(element);
                if (column.HasValue)
                {
                    _board?.ToggleGroup(column.Value, header.Group);
                    e.Handled = true;
                }
            }
        }

        private TaskBoardColumn? ResolveColumnForElement(DependencyObject element)
        {
            // The column is found by reference identity of the enclosing list, not by any name or
            // tag.
            var listBox = FindAncestor<System.Windows.Controls.ListBox>(element);
            if (listBox == null)
            {
                return null;
            }

            if (ReferenceEquals(listBox, ScheduledListBox))
            {
                return TaskBoardColumn.Scheduled;
            }

            if (ReferenceEquals(listBox, InProgressListBox))
            {
                return TaskBoardColumn.InProgress;
            }

            if (ReferenceEquals(listBox, WaitingListBox))
            {
                return TaskBoardColumn.Waiting;
            }

            if (ReferenceEquals(listBox, BacklogListBox))
            {
                return TaskBoardColumn.Backlog;
            }

            if (ReferenceEquals(listBox, DoneListBox))
            {
                return TaskBoardColumn.Done;
            }

            return null;
        }

        private static bool DatesEqual(DateTime? left, DateTime? right)
        {
            // Two missing dates are equal, one missing date is unequal, and otherwise only the
            // calendar day is compared, so two times on the same day match.
            if (!left.HasValue && !right.HasValue)
            {
                return true;
            }

            if (left.HasValue != right.HasValue)
            {
                return false;
            }

            return left.Value.Date == right.Value.Date;
        }

        // Handles a drop onto a column: either attaches the dragged emails to the
        // hovered card, or moves the dragged cards into the target column.
        private Task HandleDropAsync(System.Windows.DragEventArgs e,
                                     TaskBoardColumn targetColumn,
                                     TaskDueGroup? targetGroup)
        {
            // Captured before ResetAttachHover, which clears this field.
            var attachTarget = _attachTargetCard;
            ResetAttachHover();

            if (attachTarget != null)
            {
                // The dragged cards are read now, while the event's data object is at hand; the
                // attach itself runs later at background priority.
                var sources = GetDraggedCards(e.Data);
                // Deferred so the drag-drop operation completes first.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                    AttachCardsTo(attachTarget, sources)));
                return Task.CompletedTask;
            }

            var cards = GetDraggedCards(e.Data);
            // A drop that carries no task cards is ignored.
            if (cards.Count == 0)
            {
                return Task.CompletedTask;
            }

            // Replanning is suspended while the dragged batch is moved.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                // When completing, cards with an active timer are filtered out by
                // TakeTimedCardForCompletion first.
                var draggedCards = targetColumn == TaskBoardColumn.Done
                    ? TakeTimedCardForCompletion(cards, out _)
                    : cards;
                // If the filter removed every card, nothing moves.
                if (draggedCards.Count == 0)
                {
                    return;
                }

                // Both scopes stay open across the whole batch and close after the last card.
                // HandleDropForCard opens its own nested replanning suspension for each card.
                using (ReplanCoordinator.SuspendReplanning(true))
                using (BeginSelectionContext(draggedCards.ToList()))
                {
                    foreach (var card in draggedCards)
                    {
                        HandleDropForCard(card, targetColumn, targetGroup);
                    }
                }
            }));
            // The returned task completes at once. The move itself runs later on the dispatcher,
            // so awaiting callers do not wait for it.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads the dragged cards from a drop payload. The array format takes precedence over the
        /// single-card format, and nulls and repeated cards are dropped while order is kept. Null
        /// data or an unknown payload gives an empty list.
        /// </summary>
        private static List<TaskCardViewModel> GetDraggedCards(IDataObject data)
        {
            var result = new List<TaskCardViewModel>();
            if (data == null)
            {
                return result;
            }

            if (data.GetDataPresent(typeof(TaskCardViewModel[])))
            {
                if (data.GetData(typeof(TaskCardViewModel[])) is TaskCardViewModel[] cards)
                {
                    foreach (var card in cards)
                    {
                        if (card != null && !result.Contains(card))
                        {
                            result.Add(card);
                        }
                    }
                }
            }
            else if (data.GetDataPresent(typeof(TaskCardViewModel)))
            {
                if (data.GetData(typeof(TaskCardViewModel)) is TaskCardViewModel card && card != null)
                {
                    result.Add(card);
                }
            }

            return result;
        }

        /// <summary>
        /// Moves one card into a column and due group. It builds a TaskUpdateRequest for the
        /// column, lets TaskCommands.ApplyDrop persist it, and then updates the card's dates and
        /// board placement. A move into Done also starts the recurring-occurrence follow-up.
        /// </summary>
        private void HandleDropForCard(TaskCardViewModel card,
                                       TaskBoardColumn targetColumn,
                                       TaskDueGroup? targetGroup = null)
        {
            if (card == null)
            {
                return;
            }

            // Without a planner, nothing is changed.
            if (Planner.Singleton == null)
            {
                return;
            }

            // The estimate is captured before any change so a regenerated recurring occurrence can
            // inherit it.
            var estimatedMinutes = card.Source?.EstimatedMinutes ?? 0;
            var taskChanged = false;
            // The placement before the move serves two purposes: it detects a no-op drop, and
            // HandlePlacementChange later compares it with the new placement.
            var previousPlacement = _board.LocateCard(card);
            var wasDone = previousPlacement?.Column == TaskBoardColumn.Done;
            var movingToDone = targetColumn == TaskBoardColumn.Done;
            // Snapshot the original dates that came in off Outlook before any UI
            // state is mutated.
            var originalStart = NormalizeOutlookDate(card.Source?.StartDate);
            var originalDue = NormalizeOutlookDate(card.Source?.DueDate);
            // A drop counts as a no-op when the card stays in the same column and, for due-grouped
            // columns, the same group. Dropping a card back into its own group returns here;
            // dropping it into a different group of the same column goes ahead.
            var columnCorrect = previousPlacement != null
                                && previousPlacement.Column == targetColumn
                                && (!IsDueGroupedColumn(targetColumn) || previousPlacement.Group == targetGroup);
            if (columnCorrect)
            {
                return;
            }

            var cardId = card.Source?.Id;

            try
            {
                using (ReplanCoordinator.SuspendReplanning(true))
                {
                    // Build the intent request; TaskCommands.ApplyDrop owns the data policy
                    // (see MyPA/Tasks/TaskCommands.cs).
                    var request = new TaskUpdateRequest();
                    // Card date changes that depend on persisted data are held here and run only
                    // when ApplyDrop succeeds, so a rejected request leaves the displayed dates
                    // alone.
                    Action applyDateUiState = null;

                    switch (targetColumn)
                    {
                        case TaskBoardColumn.Backlog:
                            // When Outlook holds a start or due date, the request clears the
                            // schedule. Otherwise there is nothing to persist, so the card's dates
                            // are cleared directly.
                            if (originalStart.HasValue || originalDue.HasValue)
                            {
                                request.ScheduleChange = TaskScheduleChange.Clear;
                                request.StartDate = null;
                                request.DueDate = null;
                                applyDateUiState = () =>
                                {
                                    card.DueDate = null;
                                    card.StartDate = null;
                                };
                            }
                            else
                            {
                                card.DueDate = null;
                                card.StartDate = null;
                            }

                            // Backlog cards are set to not started; the status goes into the
                            // request only when it differs.
                            if (card.Source.Status != (int)OlTaskStatus.olTaskNotStarted)
                            {
                                request.Status = OlTaskStatus.olTaskNotStarted;
                            }
                            break;

                        case TaskBoardColumn.Scheduled:
                        case TaskBoardColumn.InProgress:
                        {
                            // The group comes from the drop position or, without one, from the
                            // task's current data. Only the resolved day is compared with the
                            // stored due day, and a GroupOnly change is requested only when the
                            // two differ.
                            var resolvedDue = ResolveDueDate(targetGroup ?? DetermineGroup(card.Source), card.Source);
                            var targetDueDate = resolvedDue.Date;
                            if (!originalDue.HasValue || originalDue.Value != targetDueDate)
                            {
                                request.ScheduleChange = TaskScheduleChange.GroupOnly;
                                request.DueDate = resolvedDue;
                                applyDateUiState = () =>
                                {
                                    // These read back from the source after ApplyDrop, so the card
                                    // shows the dates actually stored, normalized.
                                    card.StartDate = NormalizeOutlookDate(card.Source.StartDate);
                                    card.DueDate = NormalizeOutlookDate(card.Source.DueDate);
                                };
                            }
                            else
                            {
                                card.StartDate = NormalizeOutlookDate(card.Source.StartDate);
                                card.DueDate = originalDue;
                            }

                            // In Progress sets the in-progress status, and Scheduled sets not
                            // started.
                            var desiredStatus = targetColumn == TaskBoardColumn.InProgress
                                ? OlTaskStatus.olTaskInProgress
                                : OlTaskStatus.olTaskNotStarted;
                            if (card.Source.Status != (int)desiredStatus)
                            {
                                request.Status = desiredStatus;
                            }
                            break;
                        }

                        case TaskBoardColumn.Waiting:
                            // Without a target group, a Waiting drop keeps the task's dates and
                            // only changes its status.
                            if (targetGroup.HasValue)
                            {
                                var resolvedDue = ResolveDueDate(targetGroup, card.Source);
                                var targetDueDate = resolvedDue.Date;
                                if (!originalDue.HasValue || originalDue.Value != targetDueDate)
                                {
                                    request.ScheduleChange = TaskScheduleChange.GroupOnly;
                                    request.DueDate = resolvedDue;
                                    applyDateUiState = () =>
                                    {
                                        card.StartDate = NormalizeOutlookDate(card.Source.StartDate);
                                        card.DueDate = NormalizeOutlookDate(card.Source.DueDate);
                                    };
                                }
                            }

                            const OlTaskStatus waitingStatus = OlTaskStatus.olTaskWaiting;
                            if (card.Source.Status != (int)waitingStatus)
                            {
                                request.Status = waitingStatus;
                            }
                            break;

                        case TaskBoardColumn.Done:
                            // Done only requests the complete status; dates are left as they are.
                            const OlTaskStatus doneStatus = OlTaskStatus.olTaskComplete;
                            if (card.Source.Status != (int)doneStatus)
                            {
                                request.Status = doneStatus;
                            }
                            break;
                    }

                    // When ApplyDrop returns true, the deferred date update runs and the card
                    // counts as changed.
                    if (TaskCommands.ApplyDrop(card.Source, request))
                    {
                        applyDateUiState?.Invoke();
                        taskChanged = true;
                    }

                    // Moving a card out of Done into any other column clears its
                    // DateCompleted, since it is no longer completed.
                    if (taskChanged && wasDone && !movingToDone)
                    {
                        card.Source.DateCompleted = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure shows a message and stops, so the board placement is not updated for
                // this card.
                System.Windows.MessageBox.Show(this, "Unable to move task: " + ex.Message, "Task Board", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // columnCorrect is always false here because the true case returned earlier. This line
            // therefore makes taskChanged true even when ApplyDrop returned false, and the
            // placement is refreshed for every move that gets this far.
            taskChanged |= !columnCorrect;

            if (taskChanged)
            {
                ResetPlanningStatus(card);
                // A card dropped into Done is hidden from the board when an alert filter other
                // than All is selected; a null filter counts as All.
                var autoHideCompleted = targetColumn == TaskBoardColumn.Done
                                        && (_board.SelectedAlertFilter?.Mode ?? AlertFilterMode.All) != AlertFilterMode.All;
                var updatedPlacement = _board.UpdateCardPlacement(card, cardId, autoHideCompleted, false);
                if (autoHideCompleted)
                {
                    BeginFadeOutForCompletedCard(card);
                }
                // Compares the placement before and after the move and passes both to
                // HandlePlacementChange.
                HandlePlacementChange(card, previousPlacement, updatedPlacement, true);

                if (targetColumn == TaskBoardColumn.Done)
                {
                    // Not awaited; the wrapper below catches and logs every failure.
                    _ = HandleRecurringTaskCompletionAsync(card, estimatedMinutes);
                }
            }
        }

        // Outlook regenerates a recurring task on completion in the background, so
        // the replacement occurrence may only become visible a little after the
        // drop. Retry over a few seconds (each pass a bounded search) instead of one
        // early look. The outer guard keeps any failure from becoming an unobserved
        // exception.
        private async Task HandleRecurringTaskCompletionAsync(TaskCardViewModel completedCard, int completedDuration)
        {
            try
            {
                await HandleRecurringTaskCompletionCoreAsync(completedCard, completedDuration);
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to bring the regenerated recurring occurrence onto the board.", ex);
            }
        }

        private async Task HandleRecurringTaskCompletionCoreAsync(TaskCardViewModel completedCard, int completedDuration)
        {
            // Only recurring tasks of the normal type go on to the search.
            if (completedCard?.Source == null) return;

            // Diagnostic: confirm the drop reached recurring-completion handling and
            // show what the completed card looks like to Outlook.
            Logger.LogInfo($"Recurring completion check: '{completedCard.Source.Title}' Recurring={completedCard.Source.Recurring} Type={completedCard.Source.Type}");

            if (!completedCard.Source.Recurring) return;
            if (completedCard.Source.Type != OutlookTaskType.olTaskTypeNormal) return;

            var planner = Planner.Singleton;
            if (planner == null) return;

            OutlookTask newTask = null;
            // Each pass waits its configured delay, where a zero delay means an immediate look,
            // and stops at the first regenerated task found.
            for (int attempt = 0; attempt < RecurringRegenerationRetryDelays.Length; attempt++)
            {
                var delay = RecurringRegenerationRetryDelays[attempt];
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay);
                }

                // Stops quietly if the window is shutting down or the board is gone during a
                // delay.
                if (Dispatcher.HasShutdownStarted || _board == null) return;

                // Known ids snapshot on the UI thread (the HashSet is mutated by
                // board refreshes there); the search runs on a background thread.
                var knownIds = _board.GetKnownTaskIds();
                var source = completedCard.Source;
                // The search runs off the UI thread against the id snapshot, so tasks already on
                // the board are not taken for the new occurrence.
                newTask = await Task.Run(() => planner.FindRegeneratedRecurringTask(source, knownIds));
                if (newTask != null)
                {
                    if (attempt > 0)
                    {
                        Logger.LogInfo($"Recurring completion: found the regenerated occurrence on attempt {attempt + 1}.");
                    }
                    break;
                }
            }

            if (newTask == null)
            {
                Logger.LogInfo("Recurring completion: no new regenerated occurrence found after " +
                               $"{RecurringRegenerationRetryDelays.Length} attempts.");
                return;
            }

            // A separate local gives the background lambda a variable that is not reassigned.
            var found = newTask;
            var taskForBoard = await Task.Run(() =>
            {
                // The completed task's estimate is copied only when it was positive.
                if (completedDuration > 0)
                {
                    planner.UpdateTaskDuration(found, completedDuration);
                }
                // One deliberate targeted refresh after duration-copy
                // invalidation, so the card is built with its real dates.
                return planner.LoadTaskById(found.Id) ?? found;
            });

            if (Dispatcher.HasShutdownStarted || _board == null) return;

            var start = NormalizeOutlookDate(taskForBoard.StartDate);
            var due = NormalizeOutlookDate(taskForBoard.DueDate);
            Logger.LogInfo($"Recurring completion: reloading regenerated occurrence (start {start:d}, due {due:d}).");

            // If a card with this id already exists, its location becomes the previous placement,
            // so HandlePlacementChange treats the new card as a move rather than an addition.
            var originalPlacement = _board.FindCardById(taskForBoard.Id);
            var previousPlacement = originalPlacement != null ? _board.LocateCard(originalPlacement) : null;
            var sibling = _board.CreateCard(taskForBoard);
            // If the board cannot build a card for the task, nothing is placed.
            if (sibling == null) return;

            var siblingPlacement = _board.UpdateCardPlacement(sibling, "", false, false);
            HandlePlacementChange(sibling, previousPlacement, siblingPlacement, true);
        }
        // Walks up the visual tree from the clicked element looking for a parent that
        // declared itself as an interactive control via the IsInteractiveElement attached
        // property. Used by the card MouseLeftButtonDown handler to decide whether to let
        // the event propagate to inner buttons (Play/Pause, +30, Complete, etc.) instead
        // of swallowing it for the selection logic.
        private static FrameworkElement FindInteractiveElement(DependencyObject current)
        {
            while (current != null)
            {
                if (current is FrameworkElement fe && GetIsInteractiveElement(fe))
                {
                    return fe;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }

            // Searches depth-first and checks each child before its descendants. The parent itself
            // is never tested, and the first match in that order is returned.
            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                {
                    return typedChild;
                }

                var descendant = FindVisualChild<T>(child);
                if (descendant != null)
                {
                    return descendant;
                }
            }

            return null;
        }

        private static T FindVisualChild<T>(DependencyObject parent, string childName) where T : FrameworkElement
        {
            // A null parent or an empty name finds nothing.
            if (parent == null || string.IsNullOrEmpty(childName))
            {
                return null;
            }

            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // Both type and Name must match; a child of the right type with another name is
                // searched through, not returned.
                if (child is T typedChild && typedChild.Name == childName)
                {
                    return typedChild;
                }

                var descendant = FindVisualChild<T>(child, childName);
                if (descendant != null)
                {
                    return descendant;
                }
            }

            return null;
        }

        /// <summary>
        /// Lazily yields every match in depth-first order. Matches nested under another match are
        /// also returned, and the parent itself is never included.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                yield break;
            }

            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed)
                {
                    yield return typed;
                }

                foreach (var descendant in FindVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }

        // First click on a card just selects it, so the user can confirm what they're about
        // to act on instead of accidentally killing a timer with a stray click. Returns true
        // when the click can proceed as an action; false means "selection only".
        private bool EnsureCardInteractionAllowed(FrameworkElement element, RoutedEventArgs eventArgs)
        {
            // Elements outside any list item are always allowed to act.
            var item = FindAncestor<System.Windows.Controls.ListBoxItem>(element);
            if (item == null)
            {
                return true;
            }

            if (!item.IsSelected)
            {
                // The first click selects and focuses the item and is consumed; the card's action
                // runs only once the item is already selected. The event arguments are not changed
                // here.
                item.IsSelected = true;
                item.Focus();
                return false;
            }

            return true;
        }

        private void CommitDurationEdit(System.Windows.Controls.TextBox textBox)
        {
            // Only text boxes whose Tag is a card are committed; any other sender is ignored.
            if (textBox?.Tag is TaskCardViewModel card)
            {
                // The editor is closed without saving so the text it held does not overwrite data
                // during the refresh.
                if (_isRefreshing)
                {
                    // A refresh is in progress: don't persist the editor's value,
                    // just end the edit and release the active editor.
                    card.IsDurationEditing = false;
                    ClearActiveDurationEditor(card);
                    return;
                }

                // A blank box is treated as "0", so clearing the field sets the duration to zero.
                var value = textBox.Text?.Trim();
                if (string.IsNullOrEmpty(value))
                {
                    value = "0";
                }

                // Input that cannot be parsed shows an example message, restores the card's
                // current text and closes the editor without saving.
                if (!TryParseDurationInput(value, out int parsed))
                {
                    System.Windows.MessageBox.Show(this, "Please enter a valid time needed (e.g. \"90\", \"2 hrs\", \"30 mins\").", "Task Board", MessageBoxButton.OK, MessageBoxImage.Information);
                    textBox.Text = card.DurationText;
                    card.IsDurationEditing = false;
                    ClearActiveDurationEditor(card);
                    return;
                }

                // If SetCardDuration returns false, the box shows the card's current duration text
                // again.
                if (!SetCardDuration(card, parsed))
                {
                    textBox.Text = card.DurationText;
                }

                // Every path that reaches here ends the edit and releases the active editor,
                // whether or not the save took effect.
                card.IsDurationEditing = false;
                ClearActiveDurationEditor(card);
            }
        }
    }
}
