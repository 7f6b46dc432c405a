/*
 * Handles the task card context-menu commands: delete, duplicate, confirm, retarget, move to a
 * column, set duration, intensity or priority, and defer to the next working day or week. Each
 * click handler resolves the targeted cards through TryGetCardsFromMenuItem, reads any parameter
 * from the MenuItem's Tag, marks the event handled and passes the work to a worker method. The
 * workers change the stored task through Planner.Singleton, copy the new values onto the card,
 * recompute its placement and report the move through HandlePlacementChange. Batch work runs
 * inside BeginSelectionContext under a wait cursor that finally resets, and errors appear in a
 * message box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MyPA.Tasks;
using MessageBox = System.Windows.MessageBox;
using WinForms = System.Windows.Forms;

namespace MyPA
{
    public partial class TaskBoardWindow
    {
        private void TaskCardMenu_Delete_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
            {
                return;
            }

            e.Handled = true;
            DeleteCards(cards);
        }

        /// <summary>
        /// Deletes each distinct card's task and removes the card from the board, then restores the
        /// selection next to where the removed cards sat.
        /// </summary>
        private void DeleteCards(IEnumerable<TaskCardViewModel> cards)
        {
            var planner = Planner.Singleton;
            if (planner == null || cards == null)
            {
                return;
            }

            // Distinct keeps a card that appears twice in the selection from being deleted twice.
            var targetCards = cards.Where(card => card?.Source != null).Distinct().ToList();
            if (targetCards.Count == 0)
            {
                return;
            }

            // Placements are captured before anything is deleted, because RemoveCard takes the
            // card off the board and LocateCard can no longer find it afterwards.
            var placements = targetCards
                .Select(card => (Card: card, Placement: _viewModel?.LocateCard(card)))
                .ToList();

            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            using (BeginSelectionContext(targetCards))
            {
                var removedPlacements = new List<TaskPlacement>();

                try
                {
                    foreach (var entry in placements)
                    {
                        // A card whose task item cannot be reached is skipped and stays on the
                        // board; only confirmed deletions remove cards and count toward the
                        // selection restore.
                        if (!planner.TryWithTaskItem(entry.Card.Source, item =>
                        {
                            dynamic mutable = item;
                            mutable.Delete();
                        }))
                        {
                            continue;
                        }

                        ClearActiveDueEditor(entry.Card);
                        _viewModel.RemoveCard(entry.Card);

                        if (entry.Placement != null)
                        {
                            removedPlacements.Add(entry.Placement);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(
                        this,
                        $"Unable to delete task: {ex.Message}",
                        "Task Board",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                finally
                {
                    System.Windows.Input.Mouse.OverrideCursor = null;
                }

                // This runs after the cursor is reset and while the selection context is still
                // open, so it still runs after a failure.
                RestoreSelectionAfterRemovals(removedPlacements);
            }
        }

        /// <summary>
        /// async void because it is an event handler; the finally clause resets the wait cursor
        /// only after any awaited refresh completes.
        /// </summary>
        private async void TaskCardMenu_Duplicate_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
                return;
            e.Handled = true;
            var planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            // Completed cards and cards whose CanDuplicate is false are ignored, so a mixed
            // selection duplicates only the eligible cards.
            var candidates = cards.Where(c => c?.Source != null && !c.IsCompleted && c.CanDuplicate).ToList();
            if (candidates.Count == 0)
            {
                return;
            }

            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            try
            {
                bool refreshRequired = false;

                foreach (var card in candidates)
                {
                    bool duplicated = false;
                    string newEntryId = null;

                    // The copy is saved before its entry id is read, and the COM copy is released
                    // in finally whether or not saving succeeds.
                    planner.TryWithTaskItem(card.Source, item =>
                    {
                        dynamic newItem = null;
                        try
                        {
                            newItem = item.Copy();
                            if (newItem != null)
                            {
                                newItem.Save();
                                duplicated = true;
                                newEntryId = GetItemEntryId(newItem);
                            }
                        }
                        finally
                        {
                            if (newItem != null && Marshal.IsComObject(newItem))
                            {
                                Marshal.ReleaseComObject(newItem);
                            }
                        }
                    });

                    if (!duplicated)
                    {
                        continue;
                    }

                    // When the new task can be loaded by id, its card is built and placed
                    // directly; a missing id, task or card falls through and sets refreshRequired
                    // instead.
                    if (!string.IsNullOrEmpty(newEntryId))
                    {
                        var newTask = planner.LoadTaskById(newEntryId);
                        if (newTask != null)
                        {
                            var newCard = _viewModel.CreateCard(newTask);
                            if (newCard != null)
                            {
                                var placement = _viewModel.UpdateCardPlacement(newCard);
                                // A null previous placement tells HandlePlacementChange that the
                                // card is new to the board.
                                HandlePlacementChange(newCard, null, placement);
                                continue;
                            }
                        }
                    }

                    refreshRequired = true;
                }

                // A single refresh covers every copy that could not be placed directly, rather
                // than one refresh per card.
                if (refreshRequired)
                {
                    await RefreshDataAsync(forceFullRefresh: false);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    this,
                    $"Unable to duplicate task: {ex.Message}",
                    "Task Board",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }
        /// <summary>
        /// Each card is confirmed on its own, with no wait cursor, selection context or shared
        /// error handling in this handler.
        /// </summary>
        private void TaskCardMenu_Confirm_Click( object sender, RoutedEventArgs e)
        {
            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
            {
                return;
            }

            e.Handled = true;
            foreach (var card in cards)
            {
                ConfirmCard(card);
            }
        }

        private void TaskCardMenu_Target_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item) || !(item.Tag is TaskTargetCommand command))
            {
                return;
            }

            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
            {
                return;
            }

            e.Handled = true;

            // SpecificDate opens a dialog instead; every other command resolves a schedule for
            // each card through ResolveTargetSchedule.
            if (command == TaskTargetCommand.SpecificDate)
            {
                HandleSpecificDateTarget(cards);
                return;
            }

            ApplyTargetToCards(cards, card => ResolveTargetSchedule(command, card), "Unable to target task");
        }
        private void TaskCardMenu_MoveTo_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item) || !(item.Tag is TaskBoardColumn destination))
            {
                return;
            }

            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
            {
                return;
            }

            e.Handled = true;

            // Each card is dropped into the destination column on its own, inside one selection
            // context.
            using (BeginSelectionContext(cards))
            {
                foreach (var card in cards)
                {
                    HandleDropForCard(card, destination, null);
                }
            }
        }

        private void TaskCardMenu_SetDuration_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item))
            {
                return;
            }

            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
            {
                return;
            }

            e.Handled = true;

            // The "CustomDuration" tag opens a custom entry path; any other tag must parse as
            // whole minutes, and a tag that does not parse does nothing.
            if (string.Equals(item.Tag as string, "CustomDuration", StringComparison.Ordinal))
            {
                HandleCustomDuration(cards);
                return;
            }

            if (!int.TryParse(item.Tag as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes))
            {
                return;
            }

            ApplyDurationToCards(cards, minutes);
        }

        private void TaskCardMenu_SetIntensity_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item))
            {
                return;
            }

            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
            {
                return;
            }

            // Unlike the duration handler, e.Handled is set only once the tag parses, so a bad tag
            // leaves the event unhandled.
            if (!int.TryParse(item.Tag as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return;
            }

            e.Handled = true;
            ApplyIntensity(cards, value);
        }

        private void TaskCardMenu_SetPriority_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem item))
            {
                return;
            }

            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
            {
                return;
            }

            if (!int.TryParse(item.Tag as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return;
            }

            e.Handled = true;
            ApplyPriority(cards, value);
        }

        private void TaskCardMenu_DeferNextDay_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
            {
                return;
            }

            e.Handled = true;
            using (BeginSelectionContext(cards))
            {
                foreach (var card in cards)
                {
                    DeferCardToNextWorkingDay(card);
                }
            }
        }

        private void TaskCardMenu_DeferNextWeek_Click(object sender, RoutedEventArgs e)
        {
            if (!TryGetCardsFromMenuItem(sender, out var cards) || cards.Count == 0)
            {
                return;
            }

            e.Handled = true;
            using (BeginSelectionContext(cards))
            {
                foreach (var card in cards)
                {
                    DeferCardToNextWorkingWeek(card);
                }
            }
        }

        /// <summary>
        /// Moves the start date to the next working day for the card's task set and pushes the due
        /// date forward only when it would otherwise fall before that day.
        /// </summary>
        private void DeferCardToNextWorkingDay(TaskCardViewModel card)
        {
            if (card == null)
            {
                return;
            }

            var planner = Planner.Singleton;
            if (planner == null || card.Source == null || card.IsCompleted)
            {
                return;
            }

            var placement = _viewModel.LocateCard(card);
            // A TaskSetId of zero or less is passed as null rather than as an id.
            var targetDate = planner.GetNextWorkingDayForTaskSet(card.Source.TaskSetId > 0 ? (int?)card.Source.TaskSetId : null);
            var updatedDueDate = card.DueDate;
            // For example, if the target is the 10th and the card is due on the 7th, the due date
            // becomes the 10th; a due date of the 14th stays as it is, and a missing due date
            // becomes the 10th.
            if (!updatedDueDate.HasValue || updatedDueDate.Value < targetDate)
            {
                updatedDueDate = targetDate;
            }

            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                // The card fields and placement change only when the planner reports success, so a
                // false result leaves the card as it was.
                if (planner.UpdateTaskSchedule(card.Source, targetDate, updatedDueDate))
                {
                    card.StartDate = targetDate;
                    card.DueDate = updatedDueDate;
                    card.IsDueEditing = false;
                    ClearActiveDueEditor(card);

                    var updatedPlacement = _viewModel.UpdateCardPlacement(card);
                    HandlePlacementChange(card, placement, updatedPlacement);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    this,
                    $"Unable to defer task to the next working day: {ex.Message}",
                    "Task Board",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Same as the next-working-day deferral, but the start date comes from the next working
        /// week's start for the card's task set.
        /// </summary>
        private void DeferCardToNextWorkingWeek(TaskCardViewModel card)
        {
            if (card == null)
            {
                return;
            }

            var planner = Planner.Singleton;
            if (planner == null || card.Source == null || card.IsCompleted)
            {
                return;
            }

            var placement = _viewModel.LocateCard(card);
            var targetStart = planner.GetNextWorkingWeekStartForTaskSet(card.Source.TaskSetId > 0 ? (int?)card.Source.TaskSetId : null);
            var updatedDueDate = card.DueDate;
            if (!updatedDueDate.HasValue || updatedDueDate.Value < targetStart)
            {
                updatedDueDate = targetStart;
            }

            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                if (planner.UpdateTaskSchedule(card.Source, targetStart, updatedDueDate))
                {
                    card.StartDate = targetStart;
                    card.DueDate = updatedDueDate;
                    card.IsDueEditing = false;
                    ClearActiveDueEditor(card);

                    var updatedPlacement = _viewModel.UpdateCardPlacement(card);
                    HandlePlacementChange(card, placement, updatedPlacement);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    this,
                    $"Unable to defer task to the next working week: {ex.Message}",
                    "Task Board",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// The dialog is filled from the first card that has a task and is not completed, and its
        /// result is then applied to every card in the list.
        /// </summary>
        private void HandleSpecificDateTarget(List<TaskCardViewModel> cards)
        {
            var viewModel = cards.FirstOrDefault(card => card?.Source != null && !card.IsCompleted);
            if (viewModel == null)
            {
                return;
            }

            // Card dates are used first, with the task's own dates as the fallback; a missing
            // start takes the due date or today, and a missing due date then takes the start.
            var currentStart = viewModel.StartDate ?? NormalizeOutlookDate(viewModel.Source.StartDate);
            var currentDue = viewModel.DueDate ?? NormalizeOutlookDate(viewModel.Source.DueDate);
            if (!currentStart.HasValue)
            {
                currentStart = currentDue ?? DateTime.Today;
            }
            if (!currentDue.HasValue)
            {
                currentDue = currentStart ?? DateTime.Today;
            }

            TimeSpan? currentEndTime = null;
            // The current end time is filled in only when the reminder falls on the same calendar
            // day as the due date.
            if (viewModel.Source.ReminderTime.HasValue && currentDue.HasValue)
            {
                var reminder = viewModel.Source.ReminderTime.Value;
                if (reminder.Date == currentDue.Value.Date)
                {
                    currentEndTime = reminder.TimeOfDay;
                }
            }

            var window = new FlagDateWindow(currentStart, currentDue, currentEndTime)
            {
                Owner = this
            };

            // Closing or cancelling the dialog changes nothing.
            if (!(window.ShowDialog() == true))
            {
                return;
            }

            // For example, an end date of the 12th with an end hour of 14:30 gives a reminder of
            // the 12th at 14:30.
            DateTime? scheduledEnd = (window.EndHour.HasValue)
                ? (DateTime?)(window.EndDate + window.EndHour.Value)
                : null;

            // The final flag is true when no end hour was picked.
            var schedule = new TargetSchedule(
                window.StartDate,
                window.EndDate,
                scheduledEnd,
                window.EndHour == null
            );

            // The same schedule instance is returned for every card, so ApplyTargetToCards gives
            // all the cards the dialog's dates.
            ApplyTargetToCards(cards, _ => schedule, "Unable to target task");
        }

        /// <summary>
        /// scheduleSelector may return null for a card to skip it; errorContext starts the message
        /// box text if an exception occurs.
        /// </summary>
        private void ApplyTargetToCards(IEnumerable<TaskCardViewModel> cards, Func<TaskCardViewModel, TargetSchedule?> scheduleSelector, string errorContext)
        {
            var planner = Planner.Singleton;
            if (planner == null || cards == null)
            {
                return;
            }

            var targetCards = cards.Where(card => card?.Source != null && !card.IsCompleted).Distinct().ToList();
            if (targetCards.Count == 0)
            {
                return;
            }

            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                // Here the selection context is opened inside the try block, so it is disposed
                // before the catch shows any error.
                using (BeginSelectionContext(targetCards))
                {
                    foreach (var card in targetCards)
                    {
                        var schedule = scheduleSelector(card);
                        if (!schedule.HasValue)
                        {
                            continue;
                        }
                        // The placement is read before the schedule changes, so
                        // HandlePlacementChange receives both the old and the new position.
                        var placement = _viewModel.LocateCard(card);

                        if (planner.UpdateTaskSchedule(card.Source, schedule.Value.Start, schedule.Value.Due))
                        {
                            // The card's dates are read back from the task after the update, not
                            // from the schedule, so the card shows whatever values the planner
                            // stored.
                            card.StartDate = NormalizeOutlookDate(card.Source.StartDate);
                            card.DueDate = NormalizeOutlookDate(card.Source.DueDate);
                            card.IsDueEditing = false;
                            ClearActiveDueEditor(card);
                            // The reminder is changed only when the schedule sets a reminder time
                            // or asks for it to be cleared; otherwise the existing reminder is
                            // kept.
                            if (schedule.Value.Reminder.HasValue || schedule.Value.ClearReminder)
                            {
                                UpdateCardReminder(card, schedule.Value.Reminder);
                            }
                            var updatedPlacement = _viewModel.UpdateCardPlacement(card);
                            HandlePlacementChange(card, placement, updatedPlacement);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The first exception stops the remaining cards; cards already updated keep their
                // new schedules.
                System.Windows.MessageBox.Show(
                    this,
                    $"{errorContext}: {ex.Message}",
                    "Task Board",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = null;
            }
        }
    }
}
