/*
 * Moves task cards between the board's columns and due groups by drag-and-drop, commits inline
 * edits of a card's date range and duration, and copies a column to the clipboard. Every column's
 * Drop handler funnels into HandleDrop, which reads the dragged cards from the data object and
 * runs HandleDropForCard on each inside one selection context. HandleDropForCard writes status and
 * dates through Planner.Singleton, mirrors them on the card, then asks _viewModel to re-place the
 * card and passes the old and new placements to HandlePlacementChange. The date and duration
 * commits follow the same parse, write and re-place path. Visual-tree helpers find ancestors and
 * descendants for these handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OlTaskStatus = Microsoft.Office.Interop.Outlook.OlTaskStatus;

namespace MyPA
{
    public partial class TaskBoardWindow : Window
    {
        /// <summary>
        /// Returns true when a drag must not start from source: the pointer is inside an editable
        /// TextBox, or the card under it is editing its title or duration. A read-only TextBox does
        /// not block dragging, and a null source never does.
        /// </summary>
        private bool ShouldSuppressDrag(DependencyObject source)
        {
            if (source is null)
            {
                return false;
            }

            // The search starts at source itself, so a click directly on a TextBox counts as well
            // as a click on any of its parts.
            var textBox = FindAncestor<TextBox>(source);
            if (textBox is not null && !textBox.IsReadOnly)
            {
                return true;
            }

            var item = FindAncestor<ListBoxItem>(source);
            // The card is found through the ListBoxItem's DataContext, so this check covers the
            // whole item, not only the edit box.
            if (item?.DataContext is TaskCardViewModel card && (card.IsTitleEditing || card.IsDurationEditing))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps the drag adorner near the pointer while dragging over the window, offset 16 pixels
        /// right and down in RootGrid coordinates; a pointer at (100, 40) puts the adorner at (116,
        /// 56).
        /// </summary>
        private void Window_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (_dragAdorner is not null)
            {
                var point = e.GetPosition(RootGrid);
                _dragAdorner.SetPosition(point.X + 16, point.Y + 16);
            }
        }

        /// <summary>
        /// Accepts the drag only when it carries the single TaskCardViewModel format; other data
        /// gets DragDropEffects.None, and marking the event handled stops parent lists from
        /// changing the effect.
        /// </summary>
        private void TaskList_DragEnter(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(TaskCardViewModel)))
            {
                e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Same format test as DragEnter, but also sets Move explicitly, because DragOver fires
        /// repeatedly and sets the effect the cursor shows.
        /// </summary>
        private void TaskList_DragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(TaskCardViewModel)))
            {
                e.Effects = DragDropEffects.None;
            }
            else
            {
                e.Effects = DragDropEffects.Move;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Lets the mouse wheel scroll the outer board when the pointer is over a nested list. The
        /// first ScrollViewer among sender's visual ancestors receives the scroll; if there is
        /// none, the nested list scrolls as usual.
        /// </summary>
        private void NestedListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not DependencyObject source)
            {
                return;
            }

            var scrollViewer = FindAncestor<ScrollViewer>(source);
            if (scrollViewer is null)
            {
                return;
            }

            // Forward the wheel event to the enclosing ScrollViewer.
            e.Handled = true;

            var forwardedEvent = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = sender
            };

            scrollViewer.RaiseEvent(forwardedEvent);
        }

        /// <summary>
        /// Backlog, Waiting and Done have no due groups, so these handlers pass a null group.
        /// </summary>
        private void BacklogList_Drop(object sender, DragEventArgs e)
        {
            HandleDrop(e, TaskBoardColumn.Backlog, null);
        }

        private void ScheduledList_Drop(object sender, DragEventArgs e)
        {
            // Scheduled and InProgress lists are bound to a TaskGroupViewModel; when the cast
            // fails the group is null and HandleDropForCard falls back to DetermineGroup.
            var group = (sender as ListBox)?.DataContext as TaskGroupViewModel;
            HandleDrop(e, TaskBoardColumn.Scheduled, group?.Group);
        }

        private void InProgressList_Drop(object sender, DragEventArgs e)
        {
            var group = (sender as ListBox)?.DataContext as TaskGroupViewModel;
            HandleDrop(e, TaskBoardColumn.InProgress, group?.Group);
        }

        private void WaitingList_Drop(object sender, DragEventArgs e)
        {
            HandleDrop(e, TaskBoardColumn.Waiting, null);
        }

        private void DoneList_Drop(object sender, DragEventArgs e)
        {
            HandleDrop(e, TaskBoardColumn.Done, null);
        }

        /// <summary>
        /// Reads an Outlook date as a date-only value, or null when its year is past 2100, so such
        /// a value is treated as no date. For example 2024-10-02 14:30 becomes 2024-10-02.
        /// </summary>
        private static DateTime? NormalizeOutlookDate(DateTime date)
        {
            return date.Year <= 2100 ? date.Date : null;
        }

        /// <summary>
        /// Moves every card in the drag to the target column and group. An empty drag does nothing.
        /// </summary>
        private void HandleDrop(
            DragEventArgs e,
            TaskBoardColumn targetColumn,
            TaskDueGroup? targetGroup)
        {
            var draggedCards = GetDraggedCards(e.Data);
            if (draggedCards.Count == 0)
            {
                return;
            }

            // One selection context spans the whole batch, so all cards of a multi-card drag are
            // handled inside it rather than one context per card.
            using (BeginSelectionContext(draggedCards))
            {
                foreach (var card in draggedCards)
                {
                    HandleDropForCard(card, targetColumn, targetGroup);
                }
            }
        }

        /// <summary>
        /// Collects the dragged cards, preferring the TaskCardViewModel[] format over the
        /// single-card format. Null entries and duplicate references are dropped, and order is
        /// kept; null data or no known format yields an empty list.
        /// </summary>
        private static List<TaskCardViewModel> GetDraggedCards(IDataObject? data)
        {
            var result = new List<TaskCardViewModel>();

            if (data is null)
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
            else if (data.GetDataPresent(typeof(TaskCardViewModel)) &&
                     data.GetData(typeof(TaskCardViewModel)) is TaskCardViewModel single)
            {
                if (single != null)
                {
                    result.Add(single);
                }
            }

            return result;
        }

        /// <summary>
        /// Applies one card's move: returns at once when nothing is to change, writes the column's
        /// status and dates to Outlook through the planner, mirrors them on the card, then updates
        /// placement. A failing planner call shows an error and leaves placement untouched.
        /// </summary>
        private void HandleDropForCard(
            TaskCardViewModel card,
            TaskBoardColumn targetColumn,
            TaskDueGroup? targetGroup)
        {
            if (card is null)
            {
                return;
            }

            var planner = Planner.Singleton;
            if (planner is null)
            {
                return;
            }

            var updated = false;

            // Placement is taken before any write, so HandlePlacementChange later compares against
            // where the card really was.
            var previousPlacement = _viewModel.LocateCard(card);
            var wasInDoneColumn = previousPlacement?.Column == TaskBoardColumn.Done;
            var isTargetDone = targetColumn == TaskBoardColumn.Done;

            // Dates are read from the Outlook item, not the card, so the checks below compare
            // against what is stored in Outlook.
            var existingStart = card.Source is null ? null : NormalizeOutlookDate(card.Source.StartDate);
            var existingDue = card.Source is null ? null : NormalizeOutlookDate(card.Source.DueDate);

            // A drop counts as no move when the card is already in the target column; in Scheduled
            // and InProgress the due group must match too, so moving between due groups of one
            // column is a real move. A card with no known placement is never the same column.
            var isSameColumn = previousPlacement != null
                && previousPlacement.Column == targetColumn
                && (targetColumn == TaskBoardColumn.Scheduled || targetColumn == TaskBoardColumn.InProgress
                    ? previousPlacement.Group == targetGroup
                    : true);

            if (isSameColumn)
            {
                return;
            }

            // Kept before the update, since the placement update receives it alongside the card.
            var originalTaskId = card.Source?.Id;

            try
            {
                switch (targetColumn)
                {
                    // Backlog means no dates and not started. The Outlook item is written only
                    // when it has a date; otherwise only the card's values are cleared.
                    case TaskBoardColumn.Backlog:
                        if (existingStart != null || existingDue != null)
                        {
                            if (planner.UpdateTaskSchedule(card.Source, null, null))
                            {
                                card.DueDate = null;
                                card.StartDate = null;
                                updated = true;
                            }
                        }
                        else
                        {
                            card.DueDate = null;
                            card.StartDate = null;
                        }

                        if (card.Source.Status != OlTaskStatus.olTaskNotStarted &&
                            planner.UpdateTaskStatus(card.Source, OlTaskStatus.olTaskNotStarted))
                        {
                            updated = true;
                        }

                        break;

                    case TaskBoardColumn.Scheduled:
                        // With no group from the drop target, the card's group comes from its
                        // Outlook item; ResolveDueDate turns the group into the due date to set.
                        var scheduledGroup = targetGroup ?? DetermineGroup(card.Source);
                        var targetDueDateScheduled = ResolveDueDate(scheduledGroup);

                        // When the stored due date already equals the target day, no write is made
                        // and the card just takes the stored values. Otherwise the card's dates
                        // are re-read from the Outlook item after a successful write, so they show
                        // what Outlook kept.
                        if (existingDue != null && existingDue.Value == targetDueDateScheduled.Date)
                        {
                            card.StartDate = NormalizeOutlookDate(card.Source.StartDate);
                            card.DueDate = existingDue;
                        }
                        else if (planner.UpdateTaskDueDate(card.Source, targetDueDateScheduled))
                        {
                            card.StartDate = NormalizeOutlookDate(card.Source.StartDate);
                            card.DueDate = NormalizeOutlookDate(card.Source.DueDate);
                            updated = true;
                        }

                        if (card.Source.Status != OlTaskStatus.olTaskNotStarted &&
                            planner.UpdateTaskStatus(card.Source, OlTaskStatus.olTaskNotStarted))
                        {
                            updated = true;
                        }

                        break;

                    // Same date handling as Scheduled, but the status becomes in progress.
                    case TaskBoardColumn.InProgress:
                        var inProgressGroup = targetGroup ?? DetermineGroup(card.Source);
                        var targetDueDateInProgress = ResolveDueDate(inProgressGroup);

                        if (existingDue != null && existingDue.Value == targetDueDateInProgress.Date)
                        {
                            card.StartDate = NormalizeOutlookDate(card.Source.StartDate);
                            card.DueDate = existingDue;
                        }
                        else if (planner.UpdateTaskDueDate(card.Source, targetDueDateInProgress))
                        {
                            card.StartDate = NormalizeOutlookDate(card.Source.StartDate);
                            card.DueDate = NormalizeOutlookDate(card.Source.DueDate);
                            updated = true;
                        }

                        if (card.Source.Status != OlTaskStatus.olTaskInProgress &&
                            planner.UpdateTaskStatus(card.Source, OlTaskStatus.olTaskInProgress))
                        {
                            updated = true;
                        }

                        break;

                    // Waiting and Done change only the status; dates stay as they are.
                    case TaskBoardColumn.Waiting:
                        if (card.Source.Status != OlTaskStatus.olTaskWaiting &&
                            planner.UpdateTaskStatus(card.Source, OlTaskStatus.olTaskWaiting))
                        {
                            updated = true;
                        }

                        break;

                    case TaskBoardColumn.Done:
                        if (card.Source.Status != OlTaskStatus.olTaskComplete &&
                            planner.UpdateTaskStatus(card.Source, OlTaskStatus.olTaskComplete))
                        {
                            updated = true;
                        }

                        break;
                }

                // Leaving Done clears the completion date on the Outlook item once another write
                // succeeded, so a reopened task carries no completed date.
                if (updated && wasInDoneColumn && !isTargetDone)
                {
                    card.Source.DateCompleted = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Unable to move task: {ex.Message}", "Task Board", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Same-column drops returned earlier, so every move reaching here sets updated, and
            // placement is refreshed even when no Outlook write was needed.
            updated |= !isSameColumn;

            if (updated)
            {
                // A card dropped on Done fades out when the alert filter is set to anything but
                // All; the flag is also passed to UpdateCardPlacement. A null filter counts as
                // All.
                var shouldFadeDone = targetColumn == TaskBoardColumn.Done
                    && (_viewModel.SelectedAlertFilter?.Mode ?? AlertFilterMode.All) != AlertFilterMode.All;

                var newPlacement = _viewModel.UpdateCardPlacement(card, originalTaskId, shouldFadeDone);

                if (shouldFadeDone)
                {
                    BeginFadeOutForCompletedCard(card);
                }

                HandlePlacementChange(card, previousPlacement, newPlacement);
            }
        }

        /// <summary>
        /// Walks up the visual tree from current, current itself included, and returns the first
        /// element of type T, or null at the root or for null input.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current)
            where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match)
                {
                    return match;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// Same upward walk, returning the nearest FrameworkElement for which
        /// GetIsInteractiveElement is true.
        /// </summary>
        private static FrameworkElement? FindInteractiveElement(DependencyObject? current)
        {
            while (current != null)
            {
                if (current is FrameworkElement element && GetIsInteractiveElement(element))
                {
                    return element;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// Depth-first search of descendants in child order; a child is checked before its own
        /// subtree, so the first match in that order wins. parent itself is not tested.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject? parent)
            where T : DependencyObject
        {
            if (parent is null)
            {
                return null;
            }

            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed)
                {
                    return typed;
                }

                var descendant = FindVisualChild<T>(child);
                if (descendant != null)
                {
                    return descendant;
                }
            }

            return null;
        }

        /// <summary>
        /// Same search as above, but the match must also have the given Name. A null parent or
        /// empty name returns null without searching.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject? parent, string childName)
            where T : FrameworkElement
        {
            if (parent is null || string.IsNullOrEmpty(childName))
            {
                return null;
            }

            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed && typed.Name == childName)
                {
                    return typed;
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
        /// Lazily yields every descendant of type T in depth-first order, including matches nested
        /// inside other matches. Each level's recursion is a nested iterator, so a deep tree builds
        /// a deep chain of them.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? parent)
            where T : DependencyObject
        {
            if (parent is null)
            {
                yield break;
            }

            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                {
                    yield return typedChild;
                }

                foreach (var descendant in FindVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Returns true when the element's card may act on this click: the card is already
        /// selected, or the element is not inside a ListBoxItem. Otherwise the first click only
        /// selects and focuses the card and returns false, so a second click is needed to act.
        /// </summary>
        private bool EnsureCardInteractionAllowed(FrameworkElement element, RoutedEventArgs eventArgs)
        {
            var listBoxItem = FindAncestor<ListBoxItem>(element);
            if (listBoxItem is null || listBoxItem.IsSelected)
            {
                return true;
            }

            listBoxItem.IsSelected = true;
            listBoxItem.Focus();
            return false;
        }

        /// <summary>
        /// Commits the date-range text of a due-date editor whose Tag holds the card. Outlook is
        /// written only when the parsed dates differ from the card's; invalid input or a failing
        /// write keeps the editor open with the card's edit text restored and selected.
        /// </summary>
        private void CommitDateRangeEdit(TextBox? textBox)
        {
            if (textBox?.Tag is not TaskCardViewModel card)
            {
                return;
            }

            // During a refresh the edit is dropped without parsing or writing, and the editor is
            // released.
            if (_isRefreshing)
            {
                card.IsDueEditing = false;
                ClearActiveDueEditor(card);
                return;
            }

            var planner = Planner.Singleton;
            if (planner is null)
            {
                card.IsDueEditing = false;
                ClearActiveDueEditor(card);
                return;
            }

            var input = textBox.Text ?? string.Empty;

            // Empty input parses to two nulls, so clearing the text removes both dates.
            if (!TryParseDateRange(input, card, out var newStart, out var newDue, out var validationError))
            {
                if (!string.IsNullOrEmpty(validationError))
                {
                    MessageBox.Show(this, validationError, "Task Board", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                textBox.Text = card.DateRangeEditText;
                textBox.Focus();
                textBox.SelectAll();
                return;
            }

            if (newStart != card.StartDate || newDue != card.DueDate)
            {
                var previousPlacement = _viewModel.LocateCard(card);

                try
                {
                    if (planner.UpdateTaskSchedule(card.Source, newStart, newDue))
                    {
                        card.StartDate = newStart;
                        card.DueDate = newDue;

                        // The card's dates are set before UpdateCardPlacement runs, so the new
                        // placement uses them.
                        var newPlacement = _viewModel.UpdateCardPlacement(card);
                        HandlePlacementChange(card, previousPlacement, newPlacement);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, $"Unable to update dates: {ex.Message}", "Task Board", MessageBoxButton.OK, MessageBoxImage.Error);
                    textBox.Text = card.DateRangeEditText;
                    textBox.Focus();
                    textBox.SelectAll();
                    return;
                }
            }

            // On success or no change, the box leaves edit mode and shows the due label instead of
            // the edit text.
            card.IsDueEditing = false;
            textBox.Text = card.DueLabelText;
            ClearActiveDueEditor(card);
        }

        /// <summary>
        /// Commits a duration edit from a TextBox whose Tag holds the card. Blank text becomes "0",
        /// which clears the duration. Unlike the date editor, invalid input also leaves edit mode,
        /// with the card's old text restored.
        /// </summary>
        private void CommitDurationEdit(TextBox? textBox)
        {
            if (textBox?.Tag is not TaskCardViewModel card)
            {
                return;
            }

            if (_isRefreshing)
            {
                card.IsDurationEditing = false;
                return;
            }

            var input = textBox.Text?.Trim();
            if (string.IsNullOrEmpty(input))
            {
                input = "0";
            }

            if (!TryParseDurationInput(input, out var minutes))
            {
                MessageBox.Show(this, "Please enter a valid duration (e.g. \"90\", \"2 hrs\", \"30 mins\").", "Task Board", MessageBoxButton.OK, MessageBoxImage.Information);
                textBox.Text = card.DurationText;
                card.IsDurationEditing = false;
                return;
            }

            // When the write fails or is refused, the box shows the card's existing duration
            // again.
            if (!SetCardDuration(card, minutes))
            {
                textBox.Text = card.DurationText;
            }

            card.IsDurationEditing = false;
        }

        /// <summary>
        /// Parses a duration into whole minutes. A non-negative integer is minutes as is; otherwise
        /// the text must be made only of number-and-unit pairs, optionally joined by "and". For
        /// example "1h 30m" gives 60 + 30 = 90, "1.5 hrs" gives 90, and "2 hrs and 15 mins" gives
        /// 135. Blank text gives 0.
        /// </summary>
        private bool TryParseDurationInput(string input, out int minutes)
        {
            minutes = 0;

            if (string.IsNullOrWhiteSpace(input))
            {
                return true;
            }

            var trimmed = input.Trim();

            if (int.TryParse(trimmed, out var plainMinutes) && plainMinutes >= 0)
            {
                minutes = plainMinutes;
                return true;
            }

            // Longer unit spellings come first in the alternation, so "hours" is matched whole
            // rather than as "h" with "ours" left over.
            var durationPattern = new Regex(
                @"(?<value>\d+(?:[\.,]\d+)?)\s*(?<unit>hours?|hrs?|hr|h|minutes?|mins?|min|m)",
                RegexOptions.IgnoreCase);

            var matches = durationPattern.Matches(trimmed);
            if (matches.Count == 0)
            {
                return false;
            }

            double totalMinutes = 0;

            foreach (Match match in matches)
            {
                var valueText = match.Groups["value"].Value;
                // The current culture is tried first, so a comma decimal such as "1,5" works where
                // that culture uses commas; the invariant culture then catches a dot decimal.
                var parsed = double.TryParse(valueText, NumberStyles.Float, CultureInfo.CurrentCulture, out var numericValue);
                if (!parsed && !double.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out numericValue))
                {
                    return false;
                }

                var unit = match.Groups["unit"].Value.ToLowerInvariant();
                if (unit.StartsWith("h"))
                {
                    totalMinutes += numericValue * 60d;
                }
                else if (unit.StartsWith("m"))
                {
                    totalMinutes += numericValue;
                }
                else
                {
                    return false;
                }
            }

            // Every matched pair and each "and" is removed; anything left, such as "soon" in "2
            // hrs soon", makes the whole input invalid.
            var remainder = durationPattern.Replace(trimmed, string.Empty);
            remainder = Regex.Replace(remainder, @"(?i)\b(and)\b", string.Empty);
            remainder = remainder.Trim();

            if (remainder.Length > 0)
            {
                return false;
            }

            // Rounding is away from zero, so "0.5 min" gives 1 and "1.25 min" gives 1.
            minutes = (int)Math.Round(totalMinutes, MidpointRounding.AwayFromZero);
            minutes = Math.Max(0, minutes);
            return true;
        }

        /// <summary>
        /// Writes the duration to Outlook and mirrors it on the card; zero minutes shows as empty
        /// text. Returns false when the card has no source, there is no planner, the planner
        /// refuses, or it throws (after an error message).
        /// </summary>
        private bool SetCardDuration(TaskCardViewModel? card, int minutes)
        {
            if (card?.Source is null)
            {
                return false;
            }

            var planner = Planner.Singleton;
            if (planner is null)
            {
                return false;
            }

            TaskPlacement? previousPlacement = null;
            TaskPlacement? updatedPlacement = null;

            if (_viewModel != null)
            {
                previousPlacement = _viewModel.LocateCard(card);
            }

            try
            {
                if (!planner.UpdateTaskDuration(card.Source, minutes))
                {
                    return false;
                }

                card.DurationText = minutes > 0 ? minutes.ToString() : string.Empty;

                // Placement is recomputed only for a card in Backlog that has a due date and now
                // gets a positive duration; other cards keep their place.
                if (minutes > 0 && card.HasDueDate &&
                    previousPlacement != null &&
                    previousPlacement.Column == TaskBoardColumn.Backlog &&
                    _viewModel != null)
                {
                    updatedPlacement = _viewModel.UpdateCardPlacement(card);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Unable to update duration: {ex.Message}", "Task Board", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (updatedPlacement != null)
            {
                HandlePlacementChange(card, previousPlacement, updatedPlacement);
            }

            // Runs after every successful duration write, whether or not the placement changed.
            _viewModel?.RefreshAmberStates();

            return true;
        }

        /// <summary>
        /// Parses "start - due" or a single date into a start and due pair, filling a missing year
        /// from the card's dates. Empty text clears both dates; on failure error holds the message
        /// to show.
        /// </summary>
        private bool TryParseDateRange(
            string? input,
            TaskCardViewModel card,
            out DateTime? startDate,
            out DateTime? dueDate,
            out string? error)
        {
            startDate = null;
            dueDate = null;
            error = null;

            var text = input?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }

            // A hyphen normally splits start from due, but when the whole text still parses as one
            // date, the hyphen is taken as part of that date.
            var containsMinus = text.Contains("-");
            var treatAsDueOnly = !containsMinus;

            if (!treatAsDueOnly &&
                DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out _))
            {
                treatAsDueOnly = true;
            }

            if (treatAsDueOnly)
            {
                // A single date sets both start and due to the same day.
                if (!TryParseDatePart(text, card.StartDate ?? card.DueDate, out var dueOnly, out _))
                {
                    error = "Please enter a valid date (e.g. \"2 Oct\").";
                    return false;
                }

                startDate = dueOnly;
                dueDate = dueOnly;
                return true;
            }

            // Only the first hyphen splits, so "- 5 Nov" has an empty start (null) and a due date.
            // An empty side parses as null.
            var parts = text.Split(new[] { '-' }, 2);
            var startPart = parts.Length > 0 ? parts[0] : string.Empty;
            var duePart = parts.Length > 1 ? parts[1] : string.Empty;

            if (!TryParseDatePart(startPart, card.StartDate ?? card.DueDate, out startDate, out var startHasExplicitYear))
            {
                error = "Please enter a valid start date (e.g. \"2 Oct\").";
                return false;
            }

            // The due year falls back to the card's due date first, then to the just-parsed start,
            // then to the card's start.
            var dueFallback = card.DueDate ?? startDate ?? card.StartDate;
            if (!TryParseDatePart(duePart, dueFallback, out dueDate, out var dueHasExplicitYear))
            {
                error = "Please enter a valid due date (e.g. \"5 Nov\").";
                return false;
            }

            // When start lands after due, years that were not typed are adjusted: due first moves
            // to start's year and, if still earlier, one year on; then start may move back. For
            // example "20 Dec - 5 Jan" with both years from 2024 gives 20 Dec 2024 and 5 Jan 2025.
            if (startDate.HasValue && dueDate.HasValue && startDate.Value > dueDate.Value)
            {
                if (!dueHasExplicitYear)
                {
                    var normalizedDue = new DateTime(startDate.Value.Year, dueDate.Value.Month, dueDate.Value.Day);
                    if (normalizedDue < startDate.Value)
                    {
                        normalizedDue = normalizedDue.AddYears(1);
                    }

                    dueDate = normalizedDue;
                }

                if (startDate.Value > dueDate.Value && !startHasExplicitYear)
                {
                    var normalizedStart = new DateTime(dueDate.Value.Year, startDate.Value.Month, startDate.Value.Day);
                    if (normalizedStart > dueDate.Value)
                    {
                        normalizedStart = normalizedStart.AddYears(-1);
                    }

                    startDate = normalizedStart;
                }

                // Only when both years were typed, or the adjustment cannot fix the order, is the
                // range rejected.
                if (startDate.Value > dueDate.Value)
                {
                    error = "The start date cannot come after the due date.";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Parses one date, returning null and success for blank text. hasExplicitYear is true when
        /// the text contains a four-digit number; without one, the parsed day and month move to the
        /// fallback's year, or to this year when there is no fallback.
        /// </summary>
        private bool TryParseDatePart(string text, DateTime? fallback, out DateTime? result, out bool hasExplicitYear)
        {
            result = null;
            hasExplicitYear = false;

            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            var trimmed = text.Trim();
            hasExplicitYear = Regex.IsMatch(trimmed, @"\b\d{4}\b");

            if (!DateTime.TryParse(trimmed, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed))
            {
                return false;
            }

            if (!hasExplicitYear)
            {
                var referenceYear = fallback?.Year ?? DateTime.Today.Year;
                // A 29 Feb that does not exist in the fallback year keeps the year it was parsed
                // with.
                if (parsed.Day <= DateTime.DaysInMonth(referenceYear, parsed.Month))
                {
                    parsed = new DateTime(referenceYear, parsed.Month, parsed.Day);
                }
            }

            result = parsed.Date;
            return true;
        }

        /// <summary>
        /// Copies a column, found from the menu sender, to the clipboard using the given formatter;
        /// description only names the content in the error message. A null formatter, an unresolved
        /// column or blank content copies nothing.
        /// </summary>
        private void CopyColumnContent(
            object? sender,
            Func<TaskBoardColumn, string?> formatter,
            string description,
            TextDataFormat? preferredFormat = null)
        {
            if (formatter is null || !TryGetColumnFromMenuSource(sender, out var column))
            {
                return;
            }

            try
            {
                var content = formatter(column);
                if (string.IsNullOrWhiteSpace(content))
                {
                    return;
                }

                // The HTML option puts both the HTML clipboard format and the same string as
                // Unicode text on the clipboard; copy: true keeps the data available after the
                // application closes.
                if (preferredFormat == TextDataFormat.Html)
                {
                    var dataObject = new DataObject();
                    var htmlPayload = BuildHtmlClipboardPayload(content);
                    dataObject.SetData(DataFormats.Html, htmlPayload);
                    dataObject.SetData(DataFormats.UnicodeText, content);
                    Clipboard.SetDataObject(dataObject, copy: true);
                }
                else if (preferredFormat.HasValue)
                {
                    Clipboard.SetText(content, preferredFormat.Value);
                }
                else
                {
                    Clipboard.SetText(content);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Unable to copy {description}: {ex.Message}", "Task Board", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Wraps an HTML fragment in the Windows HTML clipboard format. Each offset in the header
        /// is padded to ten digits, so the header is 105 characters whatever the values. For
        /// "&lt;b&gt;é&lt;/b&gt;" (9 UTF-8 bytes): StartHTML 105, StartFragment 105 + 12 + 20 =
        /// 137, EndFragment 146, EndHTML 105 + 73 = 178.
        /// </summary>
        private static string BuildHtmlClipboardPayload(string htmlFragment)
        {
            var fragment = htmlFragment ?? string.Empty;
            const string HtmlPrefix = "<html><body>";
            const string HtmlSuffix = "</body></html>";
            const string StartFragment = "<!--StartFragment-->";
            const string EndFragment = "<!--EndFragment-->";

            // The offsets below count UTF-8 bytes of this string, which is what a clipboard
            // reader counts.
            var html = HtmlPrefix + StartFragment + fragment + EndFragment + HtmlSuffix;

            var headerTemplate = "Version:0.9\r\nStartHTML:{0:0000000000}\r\nEndHTML:{1:0000000000}\r\nStartFragment:{2:0000000000}\r\nEndFragment:{3:0000000000}\r\n";
            var headerLength = string.Format(headerTemplate, 0, 0, 0, 0).Length;

            var startHtml = headerLength;
            // The prefix and marker are plain ASCII, so their string lengths equal their byte
            // counts.
            var startFragment = startHtml + HtmlPrefix.Length + StartFragment.Length;
            var endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
            var endHtml = headerLength + Encoding.UTF8.GetByteCount(html);

            var header = string.Format(
                headerTemplate,
                startHtml,
                endHtml,
                startFragment,
                endFragment);

            return header + html;
        }

        /// <summary>
        /// Formats a column as readable text: the header underlined with as many dashes as it has
        /// characters, then each non-empty section's title and bullet lines such as " • Title (due
        /// label, duration, category)", with a blank line after each section. Empty sections are
        /// skipped, and "No tasks" appears when none has a task.
        /// </summary>
        private string BuildPlainText(TaskBoardColumn column)
        {
            var builder = new StringBuilder();

            var header = GetColumnHeader(column);
            if (!string.IsNullOrWhiteSpace(header))
            {
                builder.AppendLine(header);
                builder.AppendLine(new string('-', header.Length));
            }

            var anyTasks = false;

            foreach (var (title, tasks) in GetColumnSections(column))
            {
                var taskList = tasks.ToList();
                if (taskList.Count == 0)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(title))
                {
                    builder.AppendLine(title);
                }

                foreach (var task in taskList)
                {
                    // The due label always comes first; duration and category are added only when
                    // not blank.
                    var metadata = new List<string>
                    {
                        task.DueLabelText
                    };

                    var duration = FormatDuration(task);
                    if (!string.IsNullOrWhiteSpace(duration))
                    {
                        metadata.Add(duration);
                    }

                    var category = task.Source?.Category;
                    if (!string.IsNullOrWhiteSpace(category))
                    {
                        metadata.Add(category!);
                    }

                    builder.AppendLine($" • {task.Title} ({string.Join(", ", metadata)})");
                }

                builder.AppendLine();
                anyTasks = true;
            }

            if (!anyTasks)
            {
                builder.AppendLine("No tasks");
            }

            // TrimEnd drops the blank line after the last section.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Formats a column as CSV with a fixed header row and one row per task across all
        /// sections; section titles are left out. Every field passes through EscapeCsv, and the
        /// text ends with a line break.
        /// </summary>
        private string BuildCsv(TaskBoardColumn column)
        {
            var builder = new StringBuilder();
            builder.AppendLine("Title,Start,Due,Duration (mins),Category,Priority");

            foreach (var (_, tasks) in GetColumnSections(column))
            {
                foreach (var task in tasks)
                {
                    builder.AppendLine(string.Join(",",
                        EscapeCsv(task.Title),
                        EscapeCsv(FormatExportDate(task.StartDate)),
                        EscapeCsv(FormatExportDate(task.DueDate)),
                        EscapeCsv(FormatDurationMinutes(task)),
                        EscapeCsv(task.Source?.Category ?? string.Empty),
                        EscapeCsv(FormatExportPriority(task))));
                }
            }

            return builder.ToString();
        }
    }
}
