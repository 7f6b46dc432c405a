using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MyPA.Planning;
using MyPA.Tasks;
using OlTaskStatus = Microsoft.Office.Interop.Outlook.OlTaskStatus;

namespace MyPA
{
    // "Link to task…" for the Task Board's email cards.
    //
    // Ranking runs over the loaded snapshot, the same data the board was built from.
    public partial class AgendaWindow
    {
        #region Per-card menu handlers
        private void TaskCardMenu_Attach_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
                return;

            if (Planner.Singleton == null)
                return;

            // Only email tasks are sources for the merge; anything else in the right-click
            // selection is left out.
            var sources = cards.Where(c => c?.IsEmailTask == true)
                               .Select(c => c.Source)
                               .Where(t => t != null)
                               .ToList();
            if (sources.Count == 0)
                return;

            e.Handled = true;

            // The dialog runs after the menu has closed.
            ContextMenuActions.RunAfterClose(sender, () => OfferLinkForEmailCards(sources));
        }

        /// <summary>
        /// Run the ranking + dialog for these email cards and apply the user's choice — one
        /// merge of the whole selection into one target.
        /// </summary>
        private void OfferLinkForEmailCards(List<OutlookTask> sources)
        {
            var planner = Planner.Singleton;
            if (planner == null || sources == null || sources.Count == 0)
                return;

            var context = new TaskLinkContext();
            foreach (var source in sources)
            {
                context.Subjects.Add(source.Title ?? string.Empty);
                // Participants with no key add nothing to the people match. A null Participants
                // list counts as empty.
                foreach (var participant in source.Participants ?? Array.Empty<MyPA.Contacts.ContactRef>())
                {
                    if (!string.IsNullOrEmpty(participant?.Key))
                        context.PeopleKeys.Add(participant.Key);
                }
            }

            // A missing store gives an empty snapshot rather than an error. The two rankings then
            // see no tasks and no appointments, and the empty-result message below is shown.
            var snapshot = planner.Store?.Snapshot();
            var now = DateTime.Now;
            // Ranking is scoped to the first source's account, even when the selected emails come
            // from several accounts. The source ids are passed in as well, most likely so that no
            // email is offered as its own target.
            var candidates = TaskLinkRanking.Rank(
                snapshot?.Tasks ?? Array.Empty<OutlookTask>(),
                context,
                sources[0].AccountEntryId,
                sources.Select(s => s.Id),
                now);

            // Upcoming appointments are link targets too.
            var appointments = AppointmentLinkRanking.Rank(
                snapshot?.Appointments ?? Array.Empty<OutlookAppointment>(),
                context,
                sources[0].AccountEntryId,
                now);

            if (candidates.Count == 0 && appointments.Count == 0)
            {
                MessageBox.Show(this,
                    "There are no open tasks or upcoming appointments in this mailbox to link to.",
                    "Task Board", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var message = sources.Count == 1
                ? "Which task or appointment is this email about?"
                : $"Which task or appointment are these {sources.Count} emails about?";

            // Adding the emails' time is offered when any of the selection carries an estimate.
            var dialog = new LinkToTaskWindow(candidates, appointments, message,
                sources.Any(s => s.EstimatedMinutes > 0), false);
            // A dialog that is cancelled, or closed without a choice, leaves everything as it was.
            if (ShowBoardDialog(dialog) != true || dialog.Choice == null)
                return;

            if (dialog.Choice.IsAppointment)
                LinkEmailCardsToAppointment(dialog.Choice.Appointment.Appointment, sources);
            else
                LinkEmailCards(dialog.Choice.Task.Task, sources, dialog.Choice.AddTime);
        }

        /// <summary>
        /// Exercise the email-card merge path outside WPF input.
        /// </summary>
        internal void LinkFirstEmailCardForTest()
        {
            // Done is not in this list, so the test only picks from open columns. The order of the
            // columns decides which email card is found first.
            var card = new[] { TaskBoardColumn.Scheduled, TaskBoardColumn.InProgress, TaskBoardColumn.Waiting, TaskBoardColumn.Backlog }
                       .SelectMany(c => _board?.GetCardsForColumn(c, false) ?? Enumerable.Empty<TaskCardViewModel>())
                       .FirstOrDefault(c => c?.IsEmailTask == true && c.Source != null);
            if (card != null)
                OfferLinkForEmailCards(new List<OutlookTask> { card.Source });
        }

        /// <summary>
        /// "Link to task…" chose an appointment: fold these emails into it.
        /// </summary>
        private void LinkEmailCardsToAppointment(OutlookAppointment target, IReadOnlyList<OutlookTask> sources)
        {
            var planner = Planner.Singleton;
            if (planner == null || target == null || sources == null || sources.Count == 0)
                return;

            try
            {
                // Replanning stays suspended only while the store is written. The board update
                // that follows happens after the suspension has ended.
                using (ReplanCoordinator.SuspendReplanning(true))
                    planner.LinkEmailTasksToAppointment(sources, target);

                // Only the chosen cards leave the board.
                _board.RemoveTasks(sources.Select(s => s.Id).Where(id => !string.IsNullOrEmpty(id)).ToList());
            }
            catch (Exception ex)
            {
                Logger.LogError("Task Board: could not link emails to an appointment.", ex);
                MessageBox.Show(this, "Unable to link those emails: " + ex.Message, "Task Board",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// "Link to task…" chose a task: fold these emails into it. <paramref name="addTime"/> is
        /// the user's answer to the merge dialog's offer to count the emails' own time in.
        /// </summary>
        private void LinkEmailCards(OutlookTask target, IReadOnlyList<OutlookTask> sources, bool addTime)
        {
            var planner = Planner.Singleton;
            if (planner == null || target == null || sources == null || sources.Count == 0)
                return;

            try
            {
                using (ReplanCoordinator.SuspendReplanning(true))
                {
                    // An email-backed target is made into a task first.
                    if (Planner.IsEmailTask(target))
                    {
                        // When promotion fails, the method returns inside the using block. The
                        // suspension is still disposed, and no card is removed from the board.
                        target = planner.PromoteEmailTask(target);
                        if (target == null)
                        {
                            MessageBox.Show(this, "That flagged email could not be made into a task.",
                                "Task Board", MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }

                    planner.LinkEmailTasks(sources, target, addTime);
                }

                // Only the chosen cards leave the board.
                _board.RemoveTasks(sources.Select(s => s.Id).Where(id => !string.IsNullOrEmpty(id)).ToList());
            }
            catch (Exception ex)
            {
                Logger.LogError("Task Board: could not link emails to a task.", ex);
                MessageBox.Show(this, "Unable to link those emails: " + ex.Message, "Task Board",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region Bulk actions over the right-click selection
        /// <summary>
        /// Past the threshold a bulk action states the count and asks for confirmation;
        /// below it the action goes ahead without asking.
        /// </summary>
        private bool ConfirmBulkAction(int count, string what)
        {
            // The check is "less than or equal", so a batch exactly the size of
            // BulkConfirmThreshold still goes ahead without a dialog. Only a larger batch asks.
            if (count <= BulkConfirmThreshold)
                return true;

            var message = $"{count:N0} tasks will be {what}."
                          + Environment.NewLine + Environment.NewLine
                          + "This cannot be undone in Outlook.";

            // Cancel is the default button, so pressing Enter on the warning does not go ahead
            // with the destructive batch.
            return MessageBox.Show(this, message, "Task Board",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel)
                   == MessageBoxResult.OK;
        }

        /// <summary>
        /// Delete the selected tasks together. One confirmation names the count, one pass
        /// removes them all, one call restores the selection, and one failure names
        /// itself — rather than a dozen dialogs and a dozen refreshes.
        /// </summary>
        private void DeleteCards(IEnumerable<TaskCardViewModel> cards)
        {
            if (Planner.Singleton == null || cards == null)
                return;

            // Distinct drops a card that appears twice in the selection, so it is counted once in
            // the confirmation and deleted only once.
            var targets = cards.Where(card => card?.Source != null).Distinct().ToList();
            if (targets.Count == 0)
                return;

            if (!ConfirmBulkAction(targets.Count, "deleted"))
                return;

            // Locate before removal changes what is known, so the selection can be restored.
            var lanes = targets.Select(card => (Card: card, Position: _board?.LocateCard(card)))
                               .ToList();

            using (ReplanCoordinator.SuspendReplanning(true))
            using (BeginSelectionContext(targets))
            {
                var restore = new List<TaskPlacement>();
                var removed = new List<string>();
                try
                {
                    foreach (var (card, position) in lanes)
                    {
                        // A card whose delete fails is skipped: its id stays off the removal list
                        // and its position stays off the restore list, so it remains on the board
                        // and is not counted when the selection is restored.
                        if (!TaskCommands.Delete(card.Source))
                            continue;

                        var id = card.Source?.Id;
                        if (!string.IsNullOrEmpty(id))
                            removed.Add(id);

                        if (position != null)
                            restore.Add(position);
                    }

                    // The board drops all deleted cards in one call after the loop. If a delete
                    // throws partway through, this line is skipped, so cards already deleted in
                    // Outlook stay on the board until the next refresh.
                    _board.RemoveTasks(removed);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Unable to delete task: " + ex.Message, "Task Board",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // This runs outside the try, so the selection is restored even after an error,
                // covering whatever was deleted before the failure.
                RestoreSelectionAfterRemovals(restore);
            }
        }

        private void TaskCardMenu_Duplicate_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetCardsFromMenuItem(sender, out var sourceCards) || sourceCards.Count == 0)
            {
                return;
            }

            // Handled is set before the Planner check, so the click is used up even when nothing
            // can be done.
            e.Handled = true;

            if (Planner.Singleton == null)
                return;

            // Completed cards, and cards that report they cannot be duplicated, are dropped before
            // the menu closes. If none remain, the menu is left to close without further action.
            var candidates = sourceCards.Where(c => c?.Source != null && !c.IsCompleted && c.CanDuplicate).ToList();
            if (candidates.Count == 0)
                return;

            ContextMenuActions.RunAfterClose(sender, async () =>
            {
                try
                {
                    var refresh = false;
                    // Unlike the other batches, this one suspends replanning with false.
                    using (ReplanCoordinator.SuspendReplanning(false))
                    using (BeginSelectionContext(candidates))
                    {
                        foreach (var card in candidates)
                        {
                            var copy = TaskCommands.Duplicate(card.Source);
                            if (copy == null)
                            {
                                refresh = true;
                                continue;
                            }

                            var clone = _board.CreateCard(copy);
                            if (clone == null)
                            {
                                refresh = true;
                                continue;
                            }

                            // Placement starts from an empty string, and passing null as the
                            // previous placement to HandlePlacementChange treats the clone as a
                            // new card on the board instead of a move from some other lane.
                            var placement = _board.UpdateCardPlacement(clone, string.Empty, false, false);
                            HandlePlacementChange(clone, null, placement, true);
                        }

                        // When a copy or its card could not be made, the board no longer matches
                        // the store, so the whole board is reloaded once after the loop rather
                        // than once per failure. The reload runs while replanning is still
                        // suspended and the selection context is still open.
                        if (refresh)
                            await RefreshDataAsync();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Unable to duplicate task: " + ex.Message, "Task Board",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }

        private void TaskCardMenu_Confirm_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
                return;

            e.Handled = true;

            ContextMenuActions.RunAfterClose(sender, () =>
            {
                foreach (var card in cards)
                    ConfirmCard(card);
            });
        }
        #endregion
        #region Toolbar menu shared handlers
        /// <summary>
        /// Runs a toolbar menu item the same way a per-card context-menu item runs — over the
        /// whole right-click selection, or the clicked card when nothing else is selected — so
        /// the toolbar and the per-card menu cannot carry routines that drift apart.
        /// </summary>
        private void ExecuteBoardTaskMenuAction(TaskMenuAction action, object parameter, object cardDataContext)
        {
            // The clicked card is always part of the result, so this is empty only when the data
            // context is not a card.
            var cards = ResolveMenuCards(cardDataContext);
            if (cards.Count == 0)
                return;

            switch (action)
            {
                case TaskMenuAction.Open:
                    // Each opens its own Outlook window — see OpenCardInOutlook.
                    foreach (var card in cards)
                        OpenCardInOutlook(card);
                    break;

                case TaskMenuAction.Edit:
                    // Edit and StartTimer act only on the first card: the clicked lane's selected
                    // items come first in the list, and the clicked card is last.
                    ShowTaskEditor(cards.FirstOrDefault()?.Source, parameter as FrameworkElement);
                    break;

                case TaskMenuAction.AssociatedContacts:
                    ShowAssociatedContacts(cards.Select(c => c.Source).ToList(), parameter as FrameworkElement);
                    break;

                case TaskMenuAction.StartTimer:
                    StartTimerForTask(cards.FirstOrDefault()?.Source, TimerOrigin.TaskBoard);
                    break;

                case TaskMenuAction.SetStatus:
                    if (parameter is OlTaskStatus statusTarget)
                        ApplyBoardStatusChange(cards, statusTarget);
                    break;

                case TaskMenuAction.TargetDate:
                    // The target belongs to the whole set — one place asks, one set of writes
                    // applies it.
                    ShowTargetDateForCards(cards, parameter as FrameworkElement);
                    break;

                case TaskMenuAction.TimeNeeded:
                    // The same popup the chip uses, one pass writes.
                    ShowTimeLeftForCards(cards, parameter as FrameworkElement);
                    break;
            }
        }

        /// <summary>
        /// The cards a card menu or toolbar menu acts on: the selection of the clicked card's
        /// lane plus the clicked card itself, so Open / Time needed work over several selected
        /// cards and degrade to the single-card behaviour when only one is selected.
        /// </summary>
        private List<TaskCardViewModel> ResolveMenuCards(object cardDataContext)
        {
            var cards = new List<TaskCardViewModel>();
            if (!(cardDataContext is TaskCardViewModel clicked))
                return cards;

            // When the card cannot be located or its ListBox cannot be found, the result is just
            // the clicked card.
            var placement = _board?.LocateCard(clicked);
            var listBox = placement != null ? FindListBoxForPlacement(placement) : null;
            if (listBox != null)
            {
                foreach (var selected in listBox.SelectedItems.OfType<TaskCardViewModel>())
                {
                    // Contains removes duplicates by reference, keeping the order of the
                    // selection.
                    if (selected != null && !cards.Contains(selected))
                        cards.Add(selected);
                }
            }

            if (!cards.Contains(clicked))
                cards.Add(clicked);

            return cards;
        }
        #endregion
        #region Batch verbs: move, intensity, priority
        private static TaskBoardColumn ColumnForStatus(OlTaskStatus status)
        {
            switch (status)
            {
                case OlTaskStatus.olTaskComplete:
                    return TaskBoardColumn.Done;
                case OlTaskStatus.olTaskInProgress:
                    return TaskBoardColumn.InProgress;
                case OlTaskStatus.olTaskWaiting:
                    return TaskBoardColumn.Waiting;
                default:
                    // NotStarted, Deferred and any other status go to Scheduled.
                    return TaskBoardColumn.Scheduled;
            }
        }

        private void TaskCardMenu_MoveTo_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item) || !(item.Tag is TaskBoardColumn column))
                return;
            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
                return;

            e.Handled = true;

            ContextMenuActions.RunAfterClose(sender, () =>
            {
                // Completing a large batch is confirmed once before any of the move is written.
                if (column == TaskBoardColumn.Done && !ConfirmBulkAction(cards.Count, "marked complete"))
                    return;

                IReadOnlyList<TaskCardViewModel> targets;
                // Only a move to Done goes through TakeTimedCardForCompletion, and its result may
                // be smaller than the selection. Moves to any other column take every selected
                // card as it is.
                if (column == TaskBoardColumn.Done)
                    targets = TakeTimedCardForCompletion(cards, out _);
                else
                    targets = cards;
                if (targets.Count == 0)
                    return;

                // BeginSelectionContext gets a copy made with ToList, not the live target list.
                using (BeginSelectionContext(targets.ToList()))
                {
                    foreach (var card in targets)
                        HandleDropForCard(card, column);
                }
            });
        }

        private void TaskCardMenu_SetIntensity_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item))
                return;
            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
                return;
            // An item Tag that is missing or not an integer makes the click do nothing. Parsing
            // uses the invariant culture, so the Tag text is read the same way under any locale.
            if (!int.TryParse(item.Tag as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intensity))
                return;

            e.Handled = true;

            // Intensity is planning advice — one pass, no per-card dialog.
            ContextMenuActions.RunAfterClose(sender, () => ApplyIntensity(cards, intensity));
        }

        private void TaskCardMenu_SetPriority_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item))
                return;
            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
                return;
            if (!int.TryParse(item.Tag as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var priority))
                return;

            e.Handled = true;

            // Priority is planning advice — one pass, no per-card dialog.
            ContextMenuActions.RunAfterClose(sender, () => ApplyPriority(cards, priority));
        }
        #endregion
        #region Inline value chips (target date / time needed)
        /// <summary>
        /// Target-date chip click: an unselected card becomes the only selection, then the
        /// shared target popup is shown for the selection, anchored to the card.
        /// </summary>
        private void DateChip_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement element) || !(element.Tag is TaskCardViewModel card) || card.Source == null)
                return;

            e.Handled = true;
            var listBoxItem = FindAncestor<ListBoxItem>(element);
            // Clicking the chip of a card that is not selected replaces the lane's selection with
            // that card alone. Clicking the chip of an already selected card keeps the whole
            // selection.
            if (listBoxItem != null && !listBoxItem.IsSelected)
            {
                if (ItemsControl.ItemsControlFromItemContainer(listBoxItem) is ListBox listBox)
                    listBox.SelectedItems.Clear();
                listBoxItem.IsSelected = true;
            }
            ShowTargetDateForCards(ResolveMenuCards(card), listBoxItem ?? element);
        }

        private void ShowTargetDateForCards(List<TaskCardViewModel> cards, FrameworkElement anchor)
        {
            var targets = (cards ?? new List<TaskCardViewModel>())
                .Where(card => card?.Source != null && !card.IsCompleted)
                .Distinct()
                .ToList();
            if (targets.Count == 0)
                return;

            var first = targets[0];
            var request = new TargetDateRequest
            {
                Title = targets.Count == 1 ? null : targets.Count + " tasks",
                Start = first.StartDate ?? NormalizeOutlookDate(first.Source.StartDate),
                Due = first.DueDate ?? NormalizeOutlookDate(first.Source.DueDate),
                Reminder = first.Source.ReminderTime,
                SeveralTasks = targets.Count > 1,
                Timeline = TargetDateSource.Timeline(targets.Select(card => card.Source.TaskSetId))
            };

            ShowTargetDate(anchor, request, result =>
            {
                var today = DateTime.Today;
                // The start date is read from each card when the popup is applied, so each card's
                // schedule is worked out against its own start date. Today is captured once, so
                // every card in the batch uses the same day.
                ApplyTargetToCards(targets, card => result.ScheduleFor(card.StartDate ?? NormalizeOutlookDate(card.Source.StartDate), today),
                    "Unable to set the target date");
            },
            PopupPlacement.UnderCard);
        }

        /// <summary>
        /// Writes a target (and implied reminder) across every card of the batch in one
        /// suspended pass — one refresh for the set, not one per card.
        /// </summary>
        private void ApplyTargetToCards(IEnumerable<TaskCardViewModel> cards,
            Func<TaskCardViewModel, TargetSchedule?> scheduleSelector, string errorContext)
        {
            if (Planner.Singleton == null || cards == null)
                return;

            var targets = cards.Where(card => card?.Source != null && !card.IsCompleted).Distinct().ToList();
            if (targets.Count == 0)
                return;

            try
            {
                using (ReplanCoordinator.SuspendReplanning(true))
                using (BeginSelectionContext(targets))
                {
                    foreach (var card in targets)
                    {
                        var schedule = scheduleSelector(card);
                        // A null schedule skips that card without any write.
                        if (schedule == null)
                            continue;

                        // The card's position is read before the write, so HandlePlacementChange
                        // can compare where the card was with where it lands.
                        var placement = _board.LocateCard(card);

                        if (!TaskCommands.SetSchedule(card.Source, schedule.Value.Start, schedule.Value.Due))
                            continue;

                        card.StartDate = NormalizeOutlookDate(card.Source.StartDate);
                        card.DueDate = NormalizeOutlookDate(card.Source.DueDate);
                        ResetPlanningStatus(card);

                        // The reminder is changed only when the schedule sets one or asks for it
                        // to be cleared. Otherwise the existing reminder is left alone.
                        if (schedule.Value.Reminder.HasValue || schedule.Value.ClearReminder)
                            UpdateCardReminder(card, schedule.Value.Reminder);

                        var updated = _board.UpdateCardPlacement(card, string.Empty, false, false);
                        HandlePlacementChange(card, placement, updated, false);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, errorContext + ": " + ex.Message, "Task Board",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Duration strip click: an unselected card becomes the only selection, then the time
        /// question is asked over the whole selection.
        /// </summary>
        private void DurationChip_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement element) || !(element.Tag is TaskCardViewModel card) || card.Source == null)
                return;

            e.Handled = true;
            var listBoxItem = FindAncestor<ListBoxItem>(element);
            if (listBoxItem != null && !listBoxItem.IsSelected)
            {
                if (ItemsControl.ItemsControlFromItemContainer(listBoxItem) is ListBox listBox)
                    listBox.SelectedItems.Clear();
                listBoxItem.IsSelected = true;
            }
            ShowTimeLeftForCards(ResolveMenuCards(card), listBoxItem ?? element);
        }

        /// <summary>
        /// Time needed, shared by the chip and the context/toolbar menus: the whole selection,
        /// one suspended pass. Zero time left moves every card of the selection to Done.
        /// </summary>
        private void ShowTimeLeftForCards(List<TaskCardViewModel> cards, FrameworkElement anchor)
        {
            var targets = (cards ?? new List<TaskCardViewModel>())
                .Where(card => card?.Source != null && !card.IsCompleted)
                .Distinct()
                .ToList();
            if (targets.Count == 0)
                return;

            ShowTimeLeft(targets.Select(c => c.Source).ToList(), anchor, minutes =>
            {
                // The duration is written before any move to Done. For example, answering 0
                // minutes first stores 0 on every card, then completes each of them.
                ApplyDurationToCards(targets, minutes);

                // A negative answer also counts as finished. Each card then goes through the same
                // drop path as a manual move to Done, without the bulk confirmation.
                if (minutes <= 0)
                {
                    using (BeginSelectionContext(targets))
                    {
                        foreach (var card in targets)
                            HandleDropForCard(card, ColumnForStatus(OlTaskStatus.olTaskComplete));
                    }
                }
            },
            PopupPlacement.UnderCard);
        }

        /// <summary>
        /// Writes the duration across every card of the batch in one suspended pass.
        /// </summary>
        private void ApplyDurationToCards(IEnumerable<TaskCardViewModel> cards, int minutes)
        {
            var targets = cards.Where(card => card?.Source != null && !card.IsCompleted).Distinct().ToList();
            if (targets.Count == 0)
                return;

            using (ReplanCoordinator.SuspendReplanning(true))
            using (BeginSelectionContext(targets))
            {
                foreach (var card in targets)
                    SetCardDuration(card, minutes);
            }
        }

        private void ApplyIntensity(IEnumerable<TaskCardViewModel> cards, int intensity)
        {
            var targets = cards.Where(card => card?.Source != null && !card.IsCompleted).Distinct().ToList();
            if (targets.Count == 0)
                return;

            // Intensity is written without suspending replanning, unlike the date and duration
            // batches.
            using (BeginSelectionContext(targets))
            {
                foreach (var card in targets)
                    ApplyIntensity(card, intensity);
            }
        }
        #endregion
    }
}
