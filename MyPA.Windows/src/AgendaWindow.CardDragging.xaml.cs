/*
 * Runs the task board's column commands, clipboard export, card menus, list selection, the Delete
 * key and card dragging for the agenda window. The bulk commands extend due dates or fill a
 * missing time needed. Each one suspends replanning through ReplanCoordinator while it writes
 * through TaskCommands to each card's Source, then copies the stored values back onto the card
 * view models and resets their planning status. The board can be copied to the clipboard as plain
 * text, CSV, HTML or Markdown, all built from the same BoardRows and BoardExportRow cells.
 * Dragging runs on shared fields: mouse down records _dragCandidate and _dragStartPoint, mouse
 * move starts DoDragDrop once the system drag distance is passed, and mouse up clears the
 * candidate and opens any pending title or duration editor. _isDragSuppressed blocks dragging
 * while a context menu or inline editor is active.
 */
#pragma warning disable NullableContextOptions
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using MyPA;
using MyPA.Agenda;
using MyPA.Tasks;

namespace MyPA
{
    public partial class AgendaWindow : ModernWindow, ITaskMenuHost
    {
        /// <summary>
        /// Moves the due date of each card in the chosen column by the number of days picked in the
        /// dialog, and keeps the start no later than the new due date. For example, with 3 days, a
        /// task due on day 10 that starts on day 14 gets due day 13, and its start is pulled back
        /// to day 13. A task starting on day 12 keeps its start.
        /// </summary>
        private async void ColumnMenu_ExtendDueDates_Click(object sender, RoutedEventArgs e)
        {
            TaskBoardColumn column;
            if (!TryGetColumnFromMenuSource(sender, out column))
            {
                return;
            }

            // Only cards with a due date on the view model and a Source are kept, because every
            // write goes through the Source task.
            var cards = _board.GetEveryCardForColumn(column)
                .Where(c => c.DueDate.HasValue && c.Source != null)
                .ToList();
            if (cards.Count == 0)
            {
                MessageBox.Show(this, "There are no visible tasks with a due date to extend.", "Task Board", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new ExtendDueDatesWindow
            {
                Owner = this
            };

            // Any result other than true, such as a cancel or a closed dialog, ends the command
            // with no changes.
            if (ShowBoardDialog(dialog) != true)
            {
                return;
            }

            int days = dialog.Days;
            // Zero or negative day counts do nothing.
            if (days <= 0)
            {
                return;
            }

            var planner = Planner.Singleton;
            // With no planner instance, the command stops here without touching any task.
            if (planner == null)
            {
                return;
            }

            // Snapshots each card with its board location and original dates. The card's own start
            // and due dates are preferred, and the Source dates, passed through
            // NormalizeOutlookDate, are the fallback.
            var contexts = cards
                .Select(card => new BulkDeferContext(card, _board.LocateCard(card), card.StartDate ?? NormalizeOutlookDate(card.Source.StartDate), card.DueDate ?? NormalizeOutlookDate(card.Source.DueDate)))
                .ToList();
            if (contexts.Count == 0)
            {
                return;
            }

            // The selection context wraps both the writes and the refresh, and is disposed even if
            // the try block reports an error.
            using (BeginSelectionContext(cards))
            {
            try
            {
                // Replanning stays suspended while every task is written, so the changes are not
                // handled one card at a time.
                using (ReplanCoordinator.SuspendReplanning(true))
                {
                    foreach (var item in contexts)
                    {
                        var card = item.Card;
                        var originalStart = item.OriginalStart;
                        var originalDue = item.OriginalDue;
                        var dueDateConstraint = originalDue.HasValue
                            ? (DateTime?)originalDue.Value.AddDays(days)
                            : null;
                        var startDateConstraint = originalStart;
                        // Clamps the start date to the new due date so a task never ends up
                        // starting after it is due.
                        if (dueDateConstraint.HasValue && startDateConstraint.HasValue && startDateConstraint.Value > dueDateConstraint.Value)
                        {
                            startDateConstraint = dueDateConstraint;
                        }

                        // SetSchedule is only called when the start or due date actually differs
                        // from the original.
                        if (!DatesEqual(originalStart, startDateConstraint) || !DatesEqual(originalDue, dueDateConstraint))
                        {
                            // On success, the dates are read back from Source rather than taken
                            // from the requested values, so the card shows what the task actually
                            // stored.
                            if (TaskCommands.SetSchedule(card.Source, startDateConstraint, dueDateConstraint))
                            {
                                item.NewStart = NormalizeOutlookDate(card.Source.StartDate);
                                item.NewDue = NormalizeOutlookDate(card.Source.DueDate);
                                item.Updated = true;
                            }
                        }
                    }
                }

                // This second pass runs after the suspension ends. It only touches contexts whose
                // write succeeded, copying the stored dates onto the view model.
                foreach (var item in contexts.Where(c => c.Updated))
                {
                    item.Card.StartDate = item.NewStart;
                    item.Card.DueDate = item.NewDue;
                    ResetPlanningStatus(item.Card);
                }

                // The columns are refreshed once, after all cards have been updated.
                _board.RefreshColumns();
            }
            catch (Exception ex)
            {
                // If the exception comes from the first loop, the second loop never runs, so no
                // view model gets new dates, even for tasks that were already written.
                MessageBox.Show(this, "Unable to extend due dates: " + ex.Message, "Task Board", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            }
        }

        /// <summary>
        /// With a planner, the review is confirmed on the task itself and then ConfirmReviewed
        /// runs, both under a non-bulk replanning suspension. Without a planner, only
        /// ConfirmReviewed runs, with a null planner, and TaskCommands.ConfirmReview is not called.
        /// </summary>
        private void ConfirmCard(TaskCardViewModel card)
        {
            if (card == null)
            {
                return;
            }

            var planner = Planner.Singleton;
            if (planner == null)
            {
                ConfirmReviewed(null, new[] { card });
                return;
            }

            try
            {
                using (ReplanCoordinator.SuspendReplanning(false))
                {
                    TaskCommands.ConfirmReview(card.Source);
                    ConfirmReviewed(planner, new[] { card });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Unable to confirm task: " + ex.Message, "Task Board", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the column straight from the menu item's Tag and collects the column's cards
        /// flagged IsDurationMissing. It then opens the time-needed editor with a caption: the
        /// card's title for a single card, or for example "3 tasks with no time needed" for three.
        /// </summary>
        private void ColumnMenu_SetMissingDuration_Click(object sender, RoutedEventArgs e)
        {
            TaskBoardColumn column;
            if (!(sender is FrameworkElement menuItem) ||
                !(menuItem.Tag is TaskBoardColumn))
            {
                return;
            }

            column = (TaskBoardColumn)menuItem.Tag;

            var cards = _board.GetEveryCardForColumn(column)
                .Where(c => c != null && c.IsDurationMissing)
                .ToList();
            if (cards.Count == 0)
            {
                MessageBox.Show(this, "There are no visible tasks with a due date that are missing the time needed.", "Task Board", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Cards without a Source are left out of the task list given to the editor, but the
            // callback still receives the full card list.
            ShowTimeNeeded(cards.Select(c => c.Source).Where(t => t != null).ToList(), null, cards.Count == 1 ? cards[0].Title : cards.Count + " tasks with no time needed", minutes => SetMissingDuration(cards, minutes));
        }

        /// <summary>
        /// Writes the chosen minutes to every card that has a due date. Cards without one are
        /// skipped inside the loop, and zero or negative minutes do nothing at all.
        /// </summary>
        private void SetMissingDuration(List<TaskCardViewModel> cards, int minutes)
        {
            if (minutes <= 0)
            {
                return;
            }

            var planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            var updates = cards.Select(card => new DurationUpdateContext(card)).ToList();
            try
            {
                using (ReplanCoordinator.SuspendReplanning(true))
                {
                    foreach (var item in updates)
                    {
                        var card = item.Card;
                        if (!card.HasDueDate)
                        {
                            continue;
                        }

                        // A card counts as updated only if SetDuration reports success, so only
                        // those view models change below.
                        if (TaskCommands.SetDuration(card.Source, minutes))
                        {
                            item.Updated = true;
                        }
                    }
                }

                foreach (var item in updates.Where(c => c.Updated))
                {
                    // The guard at the top makes minutes positive here, so the text is always the
                    // plain count, for example 90 gives "90".
                    item.Card.DurationText = minutes > 0 ? minutes.ToString() : string.Empty;
                    ResetPlanningStatus(item.Card);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Unable to set the time needed: " + ex.Message, "Task Board", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Amber states are refreshed after both success and failure, since this call sits
            // outside the try.
            _board?.RefreshAmberStates();
        }

        /// <summary>Opens the button's Copy Board context menu below it.</summary>
        private void CopyBoardButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.ContextMenu != null)
            {
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.Placement = PlacementMode.Bottom;
                button.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>Copies the board as plain text aligned in columns.</summary>
        private void CopyBoard_PlainText_Click(object sender, RoutedEventArgs e)
        {
            CopyBoardContent(BuildBoardPlainText, "plain text");
        }

        /// <summary>Copies the board as CSV.</summary>
        private void CopyBoard_Csv_Click(object sender, RoutedEventArgs e)
        {
            CopyBoardContent(BuildBoardCsv, "CSV");
        }

        /// <summary>Copies the board as an HTML table.</summary>
        private void CopyBoard_Html_Click(object sender, RoutedEventArgs e)
        {
            CopyBoardContent(BuildBoardHtml, "HTML", TextDataFormat.Html);
        }

        /// <summary>Copies the board as a Markdown table.</summary>
        private void CopyBoard_Markdown_Click(object sender, RoutedEventArgs e)
        {
            CopyBoardContent(BuildBoardMarkdown, "Markdown");
        }

        /// <summary>
        /// Runs the chosen text builder and puts the result on the clipboard. An empty or
        /// whitespace result leaves the clipboard untouched. Only the HTML export passes a
        /// preferred format to PutOnClipboard, and any exception from building or copying is shown
        /// as one error naming the format.
        /// </summary>
        private void CopyBoardContent(Func<string> builder, string description, TextDataFormat? preferredFormat = null)
        {
            if (builder == null)
            {
                return;
            }

            try
            {
                var text = builder();
                if (string.IsNullOrWhiteSpace(text))
                {
                    return;
                }

                PutOnClipboard(text, preferredFormat);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Unable to copy the board as " + description + ": " + ex.Message, "Task Board", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Every card now showing on the board, paired with the board column it sits in.
        /// </summary>
        private IEnumerable<(string Status, TaskCardViewModel Card)> BoardRows()
        {
            // Walks the column enum in declaration order and skips collapsed columns. The status
            // label is the column header, or the enum name when there is no header.
            foreach (TaskBoardColumn column in Enum.GetValues(typeof(TaskBoardColumn)))
            {
                if (!IsColumnVisible(column))
                {
                    continue;
                }

                var status = GetColumnHeader(column) ?? column.ToString();
                foreach (var section in GetColumnSections(column))
                {
                    // Section grouping is flattened: each card in each section becomes one row
                    // that carries only its column's status.
                    foreach (var card in section.Item2)
                    {
                        yield return (status, card);
                    }
                }
            }
        }

        /// <summary>
        /// One card as exported table cells: Status, Task, Start, Due, Time needed, Category, Priority.
        /// </summary>
        private string[] BoardExportRow(string status, TaskCardViewModel card)
        {
            // The cell order must match BoardExportHeaders, because the plain-text widths and the
            // HTML time column are found by header position.
            return new[]
            {
                status ?? string.Empty,
                card.Title ?? string.Empty,
                FormatExportDate(card.StartDate),
                FormatExportDate(card.DueDate),
                FormatDurationMinutes(card),
                card.Source?.Category ?? string.Empty,
                FormatExportPriority(card)
            };
        }

        /// <summary>Aligns the cells in columns, for a fixed-width font.</summary>
        private string BuildBoardPlainText()
        {
            // Every row is built up front, since the column widths depend on all of them.
            var rows = BoardRows().Select(r => BoardExportRow(r.Status, r.Card)).ToList();
            if (rows.Count == 0)
            {
                return string.Empty;
            }

            var widths = new int[BoardExportHeaders.Length];
            // Each width is the larger of the header length and the longest cell in that column.
            // For example, the header "Task" (4 characters) with a longest title of 20 characters
            // gives a width of 20.
            for (int col = 0; col < BoardExportHeaders.Length; col++)
            {
                widths[col] = BoardExportHeaders[col].Length;
                foreach (var row in rows)
                {
                    widths[col] = Math.Max(widths[col], (row[col] ?? string.Empty).Length);
                }
            }

            var sb = new StringBuilder();
            sb.AppendLine(PadBoardRow(BoardExportHeaders, widths));
            // The dashed rule under the headers has one run of dashes per column, each as wide as
            // its column.
            sb.AppendLine(PadBoardRow(widths.Select(w => new string('-', w)).ToArray(), widths));
            foreach (var row in rows)
            {
                sb.AppendLine(PadBoardRow(row, widths));
            }

            return sb.ToString();
        }

        private static string PadBoardRow(string[] cells, int[] widths)
        {
            // Every cell except the last is padded to its column width, cells are joined by two
            // spaces, and trailing spaces are trimmed. For example, widths [6, 4] and cells
            // ["Done", "Mail"] give "Done    Mail".
            var padded = cells.Select((cell, i) => i == cells.Length - 1 ? (cell ?? string.Empty) : (cell ?? string.Empty).PadRight(widths[i]));
            return string.Join("  ", padded).TrimEnd();
        }

        private string BuildBoardCsv()
        {
            var sb = new StringBuilder();
            // The header line is always built, but if there are no rows the method returns an
            // empty string, so nothing is copied.
            sb.AppendLine(string.Join(",", BoardExportHeaders.Select(EscapeCsv)));
            bool any = false;
            foreach (var (status, card) in BoardRows())
            {
                sb.AppendLine(string.Join(",", BoardExportRow(status, card).Select(EscapeCsv)));
                any = true;
            }

            return any ? sb.ToString() : string.Empty;
        }

        private string BuildBoardHtml()
        {
            var rows = BoardRows().ToList();
            if (rows.Count == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            sb.Append("<table><thead><tr>");
            foreach (var header in BoardExportHeaders)
            {
                // The HTML header shows "Time Needed" in place of "Time Needed (mins)", matching
                // the formatted durations written into that column below.
                sb.AppendFormat("<th>{0}</th>", WebUtility.HtmlEncode(header == "Time Needed (mins)" ? "Time Needed" : header));
            }
            sb.Append("</tr></thead><tbody>");
            foreach (var (status, card) in rows)
            {
                var cells = BoardExportRow(status, card);
                // Replaces the minutes cell with FormatDuration's text. If BoardExportHeaders
                // lacks "Time Needed (mins)", IndexOf returns -1, the assignment throws, and
                // CopyBoardContent reports the error.
                cells[Array.IndexOf(BoardExportHeaders, "Time Needed (mins)")] = FormatDuration(card);
                sb.Append("<tr>");
                foreach (var cell in cells)
                {
                    // Every cell is HTML-encoded, so characters in titles or categories cannot
                    // change the table's structure.
                    sb.AppendFormat("<td>{0}</td>", WebUtility.HtmlEncode(cell ?? string.Empty));
                }
                sb.Append("</tr>");
            }
            sb.Append("</tbody></table>");

            return sb.ToString();
        }

        private string BuildBoardMarkdown()
        {
            var rows = BoardRows().ToList();
            if (rows.Count == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            // The table has a header row, a separator row of "---" per column, then one row per
            // card, and every cell passes through EscapeMarkdown.
            sb.AppendLine("| " + string.Join(" | ", BoardExportHeaders.Select(EscapeMarkdown)) + " |");
            sb.AppendLine("| " + string.Join(" | ", BoardExportHeaders.Select(_ => "---")) + " |");
            foreach (var (status, card) in rows)
            {
                sb.AppendLine("| " + string.Join(" | ", BoardExportRow(status, card).Select(EscapeMarkdown)) + " |");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Only Backlog and Done can be collapsed; every other column always counts as visible.
        /// </summary>
        private bool IsColumnVisible(TaskBoardColumn column)
        {
            switch (column)
            {
                case TaskBoardColumn.Backlog:
                    return !_isBacklogColumnCollapsed;
                case TaskBoardColumn.Done:
                    return !_isDoneColumnCollapsed;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Completed cards never open the duration editor. The editing flag is set first, and the
        /// shared editor is attached on a later Input-priority pass, after the flag change has been
        /// processed. The host is the nearest Grid ancestor's ContentControl named
        /// DurationEditorHost, or else its first ContentControl. If none is found, the flag stays
        /// set but no editor is attached.
        /// </summary>
        private void OpenDurationEditor(TaskCardViewModel card, FrameworkElement host)
        {
            if (card == null || host == null || card.IsCompleted)
            {
                return;
            }

            EnsureActiveDurationEditor(card);
            card.IsDurationEditing = true;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Attach into the shared duration editor host.
                var footer = FindAncestor<Grid>(host);
                var editorHost = FindVisualChild<ContentControl>(footer, "DurationEditorHost")
                    ?? FindVisualChild<ContentControl>(footer);
                if (editorHost != null)
                {
                    AttachSharedDurationEditor(card, editorHost);
                }
            }), DispatcherPriority.Input);
        }

        /// <summary>
        /// The flag is cleared at Background priority, which is lower than Input. Mouse input
        /// already queued is therefore handled while dragging is still suppressed.
        /// </summary>
        private void SuppressDragTemporarily()
        {
            _isDragSuppressed = true;
            Dispatcher.BeginInvoke(
                new Action(() => _isDragSuppressed = false),
                DispatcherPriority.Background);
        }
        #region Card context menu

        /// <summary>
        /// Suppresses dragging while the menu is open. Right-clicking an unselected card clears its
        /// list's selection and selects only that card, so the commands target it. Right-clicking
        /// an already selected card keeps the multi-selection.
        /// </summary>
        private void TaskCardContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            _isDragSuppressed = true;

            if (sender is ContextMenu menu && menu.PlacementTarget is DependencyObject source)
            {
                var container = FindAncestor<ListBoxItem>(source);
                if (container != null && !container.IsSelected)
                {
                    var owner = ItemsControl.ItemsControlFromItemContainer(container) as ListBox;
                    owner?.SelectedItems.Clear();
                    container.IsSelected = true;
                    container.Focus();
                }

                if (menu.PlacementTarget is FrameworkElement element &&
                    element.DataContext is TaskCardViewModel card)
                {
                    var placement = _board?.LocateCard(card);
                    // Planning items are hidden for cards in the Done column and for completed
                    // cards. A card the board cannot locate still shows them unless it is
                    // completed.
                    bool showPlanning = (placement == null || placement.Column != TaskBoardColumn.Done) &&
                                        !card.IsCompleted;
                    foreach (var item in menu.Items)
                    {
                        // Planning menu items are recognised by their string Tag, so a tag renamed
                        // in XAML would no longer be hidden here.
                        if (item is MenuItem m && m.Tag is string tag &&
                            (tag == "TargetDate" || tag == "SetDurationMenu" || tag == "SetIntensityMenu" || tag == "SetPriorityMenu"))
                        {
                            m.Visibility = showPlanning ? Visibility.Visible : Visibility.Collapsed;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Releases drag suppression on a later dispatcher pass instead of right away, so mouse
        /// input from closing the menu still sees it set.
        /// </summary>
        private void TaskCardContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            SuppressDragTemporarily();
        }

        /// <summary>
        /// The card comes from the submenu's CommandParameter. Without one, the submenu is disabled
        /// and the shared category fields are cleared. Otherwise the primary card and the selection
        /// stay in fields until the submenu closes.
        /// </summary>
        private void TaskCardMenu_Category_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem submenu))
            {
                return;
            }

            if (!(submenu.CommandParameter is TaskCardViewModel card))
            {
                submenu.IsEnabled = false;
                _categoryMenuPrimary = null;
                _categoryMenuSelection = null;
                return;
            }

            submenu.IsEnabled = true;
            _categoryMenuPrimary = card;
            _categoryMenuSelection = GetMenuSelection(submenu, card);

            // The build time of the options is measured apart from the total, so the log line
            // separates building from syncing the menu.
            var stopwatch = Stopwatch.StartNew();
            UpdateCategoryMenuOptions(_cachedCategoryBrushes, card.Source?.AccountEntryId, false);
            long buildMs = stopwatch.ElapsedMilliseconds;
            SyncCategoryMenu(submenu, _categoryMenuSelection);
            LogInteractionTime("category submenu", stopwatch, $"{_categoryMenuOptions.Count} options, {buildMs} ms building them, rebuilt={_categoryMenuRebuiltLastOpen}");
        }

        private void TaskCardMenu_Category_SubmenuClosed(object sender, RoutedEventArgs e)
        {
            _categoryMenuPrimary = null;
            _categoryMenuSelection = null;
        }
        #endregion

        #region ListBox selection & drop

        /// <summary>
        /// Records the list's selected position unless snapshot updates are suppressed or the list
        /// has no PlacementKey. The index comes from the last added card, else the last selected
        /// card, else SelectedIndex. A missing selection is recorded as -1.
        /// </summary>
        private void TaskList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSelectionSnapshotUpdates)
            {
                return;
            }

            if (!(sender is ListBox listBox) ||
                !TryGetPlacementKey(listBox, out PlacementKey key))
            {
                return;
            }

            // Only a selection with added items clears the other lists, so the board keeps a
            // selection in one list at a time.
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                ClearOtherListSelections(listBox);
            }

            var selectedCard = e.AddedItems?.OfType<TaskCardViewModel>().LastOrDefault() ??
                               listBox.SelectedItems.OfType<TaskCardViewModel>().LastOrDefault();
            int index = selectedCard != null ? listBox.Items.IndexOf(selectedCard) : listBox.SelectedIndex;
            if (index < 0)
            {
                RecordSelectionSnapshot(key, -1, false);
                return;
            }

            RecordSelectionSnapshot(key, index, false);
        }

        private void ClearOtherListSelections(ListBox activeListBox)
        {
            if (activeListBox == null)
            {
                return;
            }

            // Clearing another list raises that list's SelectionChanged with only removed items.
            // Since nothing was added, that handler does not call back in here, so the clearing
            // does not cascade.
            foreach (var candidate in EnumerateTaskLists())
            {
                if (candidate == null || ReferenceEquals(candidate, activeListBox))
                {
                    continue;
                }

                if (candidate.SelectedItems.Count > 0)
                {
                    candidate.SelectedItems.Clear();
                }
            }
        }

        /// <summary>
        /// Yields the five column lists in a fixed order, skipping any that are null.
        /// </summary>
        private IEnumerable<ListBox> EnumerateTaskLists()
        {
            if (BacklogListBox != null)
                yield return BacklogListBox;
            if (WaitingListBox != null)
                yield return WaitingListBox;
            if (DoneListBox != null)
                yield return DoneListBox;
            if (ScheduledListBox != null)
                yield return ScheduledListBox;
            if (InProgressListBox != null)
                yield return InProgressListBox;
        }
        #endregion

        #region Keyboard

        private void TaskList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete)
            {
                return;
            }

            // Delete inside an editable text box is left to edit the text rather than delete
            // cards.
            if (Keyboard.FocusedElement is TextBox textBox && !textBox.IsReadOnly)
            {
                return;
            }

            if (!(sender is ListBox listBox))
            {
                return;
            }

            // Every selected card in this list is deleted together, and the key is marked handled
            // so the list does not process it too.
            var cards = listBox.SelectedItems.OfType<TaskCardViewModel>().ToList();
            if (cards.Count == 0)
            {
                return;
            }

            DeleteCards(cards);
            e.Handled = true;
        }
        #endregion

        #region Mouse move & card dragging

        /// <summary>
        /// Resets the drag candidate on every press. Presses inside an editable text box or on a
        /// card being edited keep dragging suppressed and record no candidate.
        /// </summary>
        private void TaskList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragCandidate = null;

            var source = e.OriginalSource as DependencyObject;

            if (_isDragSuppressed || ShouldSuppressDrag(source))
            {
                _isDragSuppressed = true;
                return;
            }

            ListBoxItem container = null;

            if (sender is ListBox listBox)
            {
                container = FindAncestor<ListBoxItem>(source);
                if (container != null && Keyboard.Modifiers == ModifierKeys.None)
                {
                    // A plain single click on an already selected card, not on an interactive
                    // element, is marked handled. This keeps the ListBox from shrinking a
                    // multi-selection to the clicked card before a drag starts.
                    if (container.IsSelected)
                    {
                        var interactive = FindInteractiveElement(source);
                        if (interactive == null && e.ClickCount <= 1)
                        {
                            // Keep multi-selection on a plain click, but make sure this list has focus.
                            listBox.Focus();
                            container.Focus();
                            e.Handled = true;
                        }
                    }
                    else
                    {
                        // Clicking an unselected card clears the other lists first, keeping the
                        // selection in one list.
                        ClearOtherListSelections(listBox);
                    }
                }
            }

            // No suppression reason applies to this press, so any leftover flag from an earlier
            // menu or edit is cleared.
            _isDragSuppressed = false;

            // Presses on buttons or other interactive elements never become drag candidates, so
            // those controls still get their clicks.
            if (container != null && !IsForClicking(source))
            {
                _dragCandidate = container;
                // The start point is taken relative to the window, the same reference the
                // mouse-move check uses.
                _dragStartPoint = e.GetPosition(null);
            }
        }

        private static bool IsForClicking(DependencyObject source)
        {
            return FindInteractiveElement(source) != null ||
                   FindAncestor<ButtonBase>(source) != null;
        }

        private void TaskList_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A move with the button released ends any pending candidate, so a later press is
            // needed to start a drag.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _dragCandidate = null;
                return;
            }

            var candidate = _dragCandidate;
            if (candidate == null)
            {
                return;
            }

            if (_isDragSuppressed || ShouldSuppressDrag(e.OriginalSource as DependencyObject))
            {
                return;
            }

            var currentPosition = e.GetPosition(null);
            var minimumHorizontal = SystemParameters.MinimumHorizontalDragDistance;
            var minimumVertical = SystemParameters.MinimumVerticalDragDistance;

            // The drag starts only once the pointer has moved at least the system minimum on
            // either axis. For example, if the minimum were 4 pixels, a move of 3 right and 2 down
            // stays a click, while 4 right starts the drag.
            if (Math.Abs(currentPosition.X - _dragStartPoint.X) < minimumHorizontal &&
                Math.Abs(currentPosition.Y - _dragStartPoint.Y) < minimumVertical)
            {
                return;
            }

            // The candidate and any pending edit are cleared before dragging, so this press
            // neither starts a second drag nor opens an editor on release.
            _dragCandidate = null;
            ClearPendingCardEdit();

            if (!(sender is ListBox listBox))
            {
                return;
            }

            var card = candidate.DataContext as TaskCardViewModel;
            if (card != null)
            {
                // The dragged set is the list's selection if it includes the pressed card;
                // otherwise it is only the pressed card.
                var selectedCards = listBox.SelectedItems.OfType<TaskCardViewModel>().Where(c => c != null).Distinct().ToList();
                if (selectedCards.Count == 0 || !selectedCards.Contains(card))
                {
                    selectedCards = new List<TaskCardViewModel> { card };
                }

                CreateDragAdorner(selectedCards);
                using (ReplanCoordinator.SuspendReplanning(false))
                {
                    try
                    {
                        // The data carries the pressed card, the whole dragged set and the title
                        // as text. The drop handlers here accept the drag only if the
                        // TaskCardViewModel entry is present.
                        var data = new DataObject();
                        data.SetData(typeof(TaskCardViewModel), card);
                        data.SetData(typeof(TaskCardViewModel[]), selectedCards.ToArray());
                        data.SetData(DataFormats.Text, card.Title ?? string.Empty);

                        // DoDragDrop blocks until the drop completes or is cancelled, so
                        // replanning stays suspended for the whole drag. The finally block always
                        // removes the adorner and the attach-hover state.
                        DragDrop.DoDragDrop(listBox, data, DragDropEffects.Move | DragDropEffects.Link);
                    }
                    finally
                    {
                        RemoveDragAdorner();
                        ResetAttachHover();
                    }
                }
            }
        }
        #endregion

        #region Mouse up

        /// <summary>
        /// Clears the drag state, then takes the pending edit and clears it before acting, so each
        /// press opens at most one editor. Only the Title and Duration kinds open anything.
        /// </summary>
        private void TaskList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDragSuppressed = false;
            _dragCandidate = null;

            var editCard = _pendingEditCard;
            var editElement = _pendingEditElement;
            CardEditKind editKind = _pendingEditKind;

            ClearPendingCardEdit();

            if (editCard == null || editElement == null)
            {
                return;
            }

            switch (editKind)
            {
                case CardEditKind.Title:
                    OpenTitleEditor(editCard, editElement);
                    break;
                case CardEditKind.Duration:
                    OpenDurationEditor(editCard, editElement);
                    break;
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Dragging is blocked when the source is inside an editable text box or inside a card
        /// whose title or duration is being edited. A null source never blocks.
        /// </summary>
        private bool ShouldSuppressDrag(DependencyObject source)
        {
            if (source == null)
            {
                return false;
            }

            var textBox = FindAncestor<TextBox>(source);
            if (textBox != null && !textBox.IsReadOnly)
            {
                return true;
            }

            if (FindAncestor<ListBoxItem>(source)?.DataContext is TaskCardViewModel card)
            {
                if (card.IsTitleEditing || card.IsDurationEditing)
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region Drag adorner

        private void Window_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (_dragAdorner != null)
            {
                Point pos = e.GetPosition(RootGrid);
                // The adorner follows the pointer, offset 16 pixels right and down within
                // RootGrid.
                _dragAdorner.SetPosition(pos.X + 16, pos.Y + 16);
            }
        }
        #endregion

        #region Drag & drop
        private void TaskList_DragEnter(object sender, DragEventArgs e)
        {
            // Drags that carry no card are refused, and card drags keep the effects they came
            // with. The event is marked handled in both cases.
            if (!e.Data.GetDataPresent(typeof(TaskCardViewModel)))
            {
                e.Effects = DragDropEffects.None;
            }

            e.Handled = true;
        }

        private void TaskList_DragOver(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(TaskCardViewModel)))
            {
                e.Effects = DragDropEffects.None;
                ResetAttachHover();
                e.Handled = true;
                return;
            }

            // The pointer must rest on the same attach target for AttachHoverDelay before that
            // target is set. Moving onto a different target, or off all targets, restarts the
            // clock and clears the current attach target.
            var target = FindAttachTargetUnderPointer(sender as ListBox, e);
            if (!ReferenceEquals(target, _attachCandidate))
            {
                _attachCandidate = target;
                _attachHoverStartedUtc = DateTime.UtcNow;
                SetAttachTarget(null);
            }
            else if (target != null && _attachTargetCard == null &&
                     DateTime.UtcNow - _attachHoverStartedUtc >= AttachHoverDelay)
            {
                SetAttachTarget(target);
            }

            // While an attach target is set the drop shows as a link; otherwise it shows as a
            // move.
            e.Effects = _attachTargetCard != null ? DragDropEffects.Link : DragDropEffects.Move;
            e.Handled = true;
        }
        #endregion
    }
}
