/*
 * Export, selection, editing and ordering helpers for the task board window's cards. Column
 * contents are flattened into HTML or Markdown tables, using the grouped sections of the Scheduled
 * and In Progress columns and a single section for the other columns. When cards move or are
 * removed, selection goes back to the nearest visible card that was not moved in the list they
 * left, using per-list remembered indices recorded through RecordSelectionSnapshot. Title and
 * duration edits commit on Enter through a suppression flag, and comparison methods define each
 * column's sort order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TaskItem = Microsoft.Office.Interop.Outlook.TaskItem;
using MailItem = Microsoft.Office.Interop.Outlook.MailItem;

namespace MyPA
{
    public partial class TaskBoardWindow : Window
    {
        /// <summary>
        /// Emits one header row, then one row per card across every section of the column, with
        /// section headers dropped; every cell is HTML-encoded, so a title such as "a&lt;b" becomes
        /// "a&amp;lt;b".
        /// </summary>
        private string BuildHtml(TaskBoardColumn column)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<table><thead><tr><th>Title</th><th>Start</th><th>Due</th><th>Duration</th><th>Category</th><th>Priority</th></tr></thead><tbody>");

            foreach (var section in GetColumnSections(column))
            {
                foreach (TaskCardViewModel card in section.Cards)
                {
                    sb.Append("<tr>");
                    // A null title becomes an empty cell instead of being passed to HtmlEncode.
                    sb.AppendFormat("<td>{0}</td>", WebUtility.HtmlEncode(card.Title ?? string.Empty));
                    sb.AppendFormat("<td>{0}</td>", WebUtility.HtmlEncode(FormatExportDate(card.StartDate)));
                    sb.AppendFormat("<td>{0}</td>", WebUtility.HtmlEncode(FormatExportDate(card.DueDate)));
                    sb.AppendFormat("<td>{0}</td>", WebUtility.HtmlEncode(FormatDuration(card)));
                    sb.AppendFormat("<td>{0}</td>", WebUtility.HtmlEncode(card.Source?.Category ?? string.Empty));
                    sb.AppendFormat("<td>{0}</td>", WebUtility.HtmlEncode(FormatExportPriority(card)));
                    sb.Append("</tr>");
                }
            }

            sb.Append("</tbody></table>");
            return sb.ToString();
        }

        /// <summary>
        /// Builds a pipe table whose Duration column holds a bare minute count from
        /// FormatDurationMinutes, unlike the HTML export, which uses the card's duration label.
        /// </summary>
        private string BuildMarkdown(TaskBoardColumn column)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("| Title | Start | Due | Duration (mins) | Category | Priority |");
            sb.AppendLine("| --- | --- | --- | --- | --- | --- |");

            foreach (var section in GetColumnSections(column))
            {
                foreach (TaskCardViewModel card in section.Cards)
                {
                    // EscapeMarkdown turns nulls into empty cells and escapes pipes, so a title
                    // containing "|" cannot add a column.
                    sb.AppendLine("| " + EscapeMarkdown(card.Title)
                        + " | " + EscapeMarkdown(FormatExportDate(card.StartDate))
                        + " | " + EscapeMarkdown(FormatExportDate(card.DueDate))
                        + " | " + EscapeMarkdown(FormatDurationMinutes(card))
                        + " | " + EscapeMarkdown(card.Source?.Category)
                        + " | " + EscapeMarkdown(FormatExportPriority(card))
                        + " |");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Accepts only a FrameworkElement whose Tag is already a TaskBoardColumn; otherwise
        /// reports false with Backlog as a placeholder value that callers should not use.
        /// </summary>
        private bool TryGetColumnFromMenuSource(object sender, out TaskBoardColumn column)
        {
            if (sender is FrameworkElement fe && fe.Tag is TaskBoardColumn tagColumn)
            {
                column = tagColumn;
                return true;
            }

            column = TaskBoardColumn.Backlog;
            return false;
        }

        private IEnumerable<TaskCardViewModel> GetColumnCards(TaskBoardColumn column)
        {
            return _viewModel.GetCardsForColumn(column, true);
        }

        /// <summary>
        /// Scheduled and In Progress are exported group by group in view order, using each group's
        /// name as its header. All other columns become one section with an empty header holding
        /// the column's whole card list.
        /// </summary>
        private IEnumerable<(string Header, IEnumerable<TaskCardViewModel> Cards)> GetColumnSections(TaskBoardColumn column)
        {
            switch (column)
            {
                case TaskBoardColumn.Scheduled:
                    return _viewModel.ScheduledGroups.Select(g => (g.Name, g.TasksView.Cast<TaskCardViewModel>()));
                case TaskBoardColumn.InProgress:
                    return _viewModel.InProgressGroups.Select(g => (g.Name, g.TasksView.Cast<TaskCardViewModel>()));
                default:
                    return new[] { (Header: string.Empty, Cards: GetColumnCards(column)) };
            }
        }

        /// <summary>
        /// Any column value not listed here yields an empty header.
        /// </summary>
        private string GetColumnHeader(TaskBoardColumn column)
        {
            switch (column)
            {
                case TaskBoardColumn.Backlog:
                    return _viewModel.BacklogHeaderText;
                case TaskBoardColumn.Scheduled:
                    return _viewModel.ScheduledHeaderText;
                case TaskBoardColumn.InProgress:
                    return _viewModel.InProgressHeaderText;
                case TaskBoardColumn.Waiting:
                    return _viewModel.WaitingHeaderText;
                case TaskBoardColumn.Done:
                    return _viewModel.DoneHeaderText;
            }

            return string.Empty;
        }

        /// <summary>
        /// Typed Outlook tasks and mail items are read directly. Any other object is read
        /// late-bound, so a missing EntryID member, a binding failure or a non-string value all
        /// give null instead of throwing.
        /// </summary>
        private static string GetItemEntryId(object outlookItem)
        {
            if (outlookItem == null)
            {
                return null;
            }

            switch (outlookItem)
            {
                case TaskItem taskItem:
                    return taskItem.EntryID;
                case MailItem mailItem:
                    return mailItem.EntryID;
                default:
                    try
                    {
                        dynamic dyn = outlookItem;
                        return dyn.EntryID as string;
                    }
                    catch
                    {
                        return null;
                    }
            }
        }

        /// <summary>
        /// A missing card or source makes the lifted comparison false, so only a positive estimate
        /// shows the label.
        /// </summary>
        private static string FormatDuration(TaskCardViewModel card)
        {
            if (card?.Source?.EstimatedMinutes > 0)
            {
                return card.DurationLabel;
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses the current culture, so the 5th of March gives "5 Mar" in English cultures; a null
        /// date gives an empty cell.
        /// </summary>
        private static string FormatExportDate(DateTime? date)
        {
            return date?.ToString("d MMM") ?? string.Empty;
        }

        /// <summary>
        /// Maps the numeric priority: 2 to High, 0 to Low, and every other value, including
        /// out-of-range ones, to Normal.
        /// </summary>
        private static string FormatExportPriority(TaskCardViewModel card)
        {
            if (card == null)
            {
                return string.Empty;
            }

            switch (card.Priority)
            {
                case 2:
                    return "High";
                case 0:
                    return "Low";
                default:
                    return "Normal";
            }
        }

        /// <summary>
        /// Keeps the duration only if the trimmed text is a whole positive number: " 45 " gives
        /// "45", while "1h", "0" or "-5" give an empty string. The output is culture-invariant.
        /// </summary>
        private static string FormatDurationMinutes(TaskCardViewModel card)
        {
            if (card == null)
            {
                return string.Empty;
            }

            string text = card.DurationText?.Trim();
            if (int.TryParse(text, out int minutes) && minutes > 0)
            {
                return minutes.ToString(CultureInfo.InvariantCulture);
            }

            return string.Empty;
        }

        /// <summary>
        /// Doubles embedded quotes and wraps the field in quotes when it holds a comma, quote or
        /// line break, so a"b becomes "a""b" and plain text passes through unchanged.
        /// </summary>
        private static string EscapeCsv(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            string escaped = value.Replace("\"", "\"\"");
            if (escaped.Contains(",") || escaped.Contains("\"") || escaped.Contains("\n") || escaped.Contains("\r"))
            {
                return "\"" + escaped + "\"";
            }

            return escaped;
        }

        private static string EscapeMarkdown(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Only pipes and "\n" are rewritten; a "\r" from a CRLF pair is left in the cell.
            return value.Replace("|", "\\|").Replace("\n", "<br/>");
        }

        /// <summary>
        /// The card comes from the TextBox's Tag. Each early exit still closes edit mode, so the
        /// box never stays open after a refresh, on a read-only title, with no planner, or when the
        /// text is unchanged by ordinal comparison.
        /// </summary>
        private void CommitTitleEdit(TextBox textBox)
        {
            if (!(textBox?.Tag is TaskCardViewModel card))
            {
                return;
            }

            if (_isRefreshing)
            {
                card.IsTitleEditing = false;
                return;
            }

            if (card.IsTitleReadOnly)
            {
                card.IsTitleEditing = false;
                return;
            }

            Planner planner = Planner.Singleton;
            if (planner == null)
            {
                card.IsTitleEditing = false;
                return;
            }

            string newTitle = textBox.Text ?? string.Empty;
            if (string.Equals(newTitle, card.Title, StringComparison.Ordinal))
            {
                card.IsTitleEditing = false;
                return;
            }

            try
            {
                // The card keeps its old title unless the planner reports success.
                // UpdateCardPlacement then runs because the sort order of some columns depends on
                // the title.
                if (planner.UpdateTaskTitle(card.Source, newTitle))
                {
                    card.Title = newTitle;
                    _viewModel.UpdateCardPlacement(card, string.Empty, false);
                }
            }
            catch (Exception ex)
            {
                // A failed update is shown to the user, and the method then falls through so edit
                // mode still closes.
                MessageBox.Show(this, "Unable to update title: " + ex.Message, "Task Board", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            card.IsTitleEditing = false;
        }

        /// <summary>
        /// Enter commits the duration directly. The flag is raised before ClearFocus so a LostFocus
        /// handler reading it can tell the focus loss came from this commit.
        /// </summary>
        private void DurationTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && sender is TextBox textBox)
            {
                e.Handled = true;
                _suppressDurationLostFocusCommit = true;
                CommitDurationEdit(textBox);
                Keyboard.ClearFocus();

                // The flag is reset at Background priority, which runs after the focus events
                // raised by ClearFocus at higher priorities have been processed.
                Dispatcher.BeginInvoke(new Action(() => _suppressDurationLostFocusCommit = false), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Same Enter-to-commit sequence as the duration box, with its own suppression flag for the
        /// title editor.
        /// </summary>
        private void TitleEditBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && sender is TextBox textBox)
            {
                e.Handled = true;
                _suppressTitleLostFocusCommit = true;
                CommitTitleEdit(textBox);
                Keyboard.ClearFocus();

                Dispatcher.BeginInvoke(new Action(() => _suppressTitleLostFocusCommit = false), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Deferred to Background priority so the Done list has generated a container for the newly
        /// completed card before the fade looks for it.
        /// </summary>
        private void BeginFadeOutForCompletedCard(TaskCardViewModel card)
        {
            if (card == null)
            {
                return;
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Without the Done list or a container, the card skips the fade and goes straight
                // to the alert filter and amber refresh, so its final state matches the animated
                // path.
                if (DoneListBox == null)
                {
                    _viewModel.ApplyAlertFilter(card);
                    _viewModel.RefreshAmberStates();
                    return;
                }

                ListBoxItem container = DoneListBox.ItemContainerGenerator.ContainerFromItem(card) as ListBoxItem;
                if (container == null)
                {
                    // Forces a layout pass to generate a container that is not yet realized before
                    // giving up on it.
                    DoneListBox.UpdateLayout();
                    container = DoneListBox.ItemContainerGenerator.ContainerFromItem(card) as ListBoxItem;
                }

                if (container == null)
                {
                    _viewModel.ApplyAlertFilter(card);
                    _viewModel.RefreshAmberStates();
                    return;
                }

                // A 300 ms fade from full to zero opacity. FillBehavior.Stop releases the animated
                // value when it ends, so the container does not stay transparent.
                DoubleAnimation fade = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(300))
                {
                    FillBehavior = FillBehavior.Stop
                };

                fade.Completed += (s, _) =>
                {
                    // Opacity is restored before the filter runs, so a reused container is not
                    // left invisible.
                    container.Opacity = 1.0;
                    _viewModel.ApplyAlertFilter(card);
                    _viewModel.RefreshAmberStates();
                };

                container.BeginAnimation(UIElement.OpacityProperty, fade);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// First tries to put the selection back in the list the card left. If that fails and the
        /// card stayed in the same column and group, nothing changes. Otherwise the card is
        /// selected, scrolled into view and flashed in its new list.
        /// </summary>
        private void HandlePlacementChange(TaskCardViewModel card, TaskPlacement previousPlacement, TaskPlacement newPlacement)
        {
            if (card == null || newPlacement == null)
            {
                return;
            }

            bool isSameContext = previousPlacement != null &&
                previousPlacement.Column == newPlacement.Column &&
                previousPlacement.Group == newPlacement.Group;

            if (previousPlacement != null && TryRestoreSelection(previousPlacement))
            {
                return;
            }

            if (isSameContext)
            {
                return;
            }

            ListBox targetList = FindListBoxForPlacement(newPlacement);
            if (targetList == null)
            {
                return;
            }

            targetList.SelectedItem = card;
            // The layout update realizes the new item before ScrollIntoView needs its position.
            targetList.UpdateLayout();
            targetList.ScrollIntoView(card);
            FlashCard(card);
        }

        /// <summary>
        /// Works only while a selection context holds the cards being moved; those cards are
        /// excluded from the candidates. Returns true even when no candidate remains and the
        /// selection is cleared, because the list was still handled.
        /// </summary>
        private bool TryRestoreSelection(TaskPlacement previousPlacement)
        {
            if (previousPlacement == null || _selectionContextCards == null || _selectionContextCards.Count == 0)
            {
                return false;
            }

            ListBox originalList = FindListBoxForPlacement(previousPlacement);
            if (originalList == null)
            {
                return false;
            }

            PlacementKey key = new PlacementKey(previousPlacement.Column, previousPlacement.Group);
            // The index remembered for this list takes priority over the placement's own index
            // whenever it is non-negative.
            int referenceIndex = previousPlacement.Index;
            if (_lastSelectedIndices.TryGetValue(key, out int rememberedIndex) && rememberedIndex >= 0)
            {
                referenceIndex = rememberedIndex;
            }

            object candidate = FindNearestSelectableItem(originalList, referenceIndex, _selectionContextCards);

            // The previous suppression value is saved and restored in the finally block, so nested
            // calls keep the outer state. force: true lets this snapshot through anyway.
            bool wasSuppressed = _suppressSelectionSnapshotUpdates;
            _suppressSelectionSnapshotUpdates = true;

            try
            {
                if (candidate is TaskCardViewModel candidateCard)
                {
                    originalList.SelectedItem = candidateCard;
                    ListBoxItem container = originalList.ItemContainerGenerator.ContainerFromItem(candidateCard) as ListBoxItem;
                    if (container != null)
                    {
                        container.Focus();
                    }
                    // Records the candidate's new index so later restores start from it.
                    RecordSelectionSnapshot(key, originalList.Items.IndexOf(candidateCard), force: true);
                }
                else
                {
                    originalList.SelectedItem = null;
                    RecordSelectionSnapshot(key, -1, force: true);
                }
            }
            finally
            {
                _suppressSelectionSnapshotUpdates = wasSuppressed;
            }

            return true;
        }

        /// <summary>
        /// Clamps the reference index into range, then searches outward, checking the lower
        /// neighbour before the upper at each distance. For 5 items and reference 2, the order is
        /// 2, 1, 3, 0, 4; a reference of 7 starts at 4.
        /// </summary>
        private static object FindNearestSelectableItem(ListBox listBox, int referenceIndex, HashSet<TaskCardViewModel> excluded)
        {
            if (listBox == null)
            {
                return null;
            }

            int count = listBox.Items.Count;
            if (count == 0)
            {
                return null;
            }

            int startIndex = Math.Max(0, Math.Min(referenceIndex, count - 1));
            object candidate = TryGetCandidate(listBox, startIndex, excluded);
            if (candidate != null)
            {
                return candidate;
            }

            // Continues while either side is still in range, so a one-sided tail such as 3, 2, 1,
            // 0 is still scanned after the upper end runs out.
            for (int offset = 1; startIndex - offset >= 0 || startIndex + offset < count; offset++)
            {
                if (startIndex - offset >= 0)
                {
                    candidate = TryGetCandidate(listBox, startIndex - offset, excluded);
                    if (candidate != null)
                    {
                        return candidate;
                    }
                }

                if (startIndex + offset < count)
                {
                    candidate = TryGetCandidate(listBox, startIndex + offset, excluded);
                    if (candidate != null)
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Card items are rejected if they are in the excluded set or not Visible. Items that are
        /// not cards are returned as they are.
        /// </summary>
        private static object TryGetCandidate(ListBox listBox, int index, HashSet<TaskCardViewModel> excluded)
        {
            if (index < 0 || index >= listBox.Items.Count)
            {
                return null;
            }

            object value = listBox.Items[index];
            if (value is TaskCardViewModel card)
            {
                if (excluded != null && excluded.Contains(card))
                {
                    return null;
                }

                if (card.CardVisibility != Visibility.Visible)
                {
                    return null;
                }
            }

            return value;
        }

        private void FlashCard(TaskCardViewModel card)
        {
            if (card == null)
            {
                return;
            }

            // Clearing the flag first means the true assignment is always a change, even when the
            // card is already highlighted from an earlier flash.
            card.IsHighlighted = false;
            card.IsHighlighted = true;

            // The delay continues on a thread-pool thread, so the reset is marshalled back to the
            // UI dispatcher, and skipped once dispatcher shutdown has started.
            Task.Delay(600).ContinueWith(_ =>
            {
                if (!Dispatcher.HasShutdownStarted)
                {
                    Dispatcher.Invoke(() => card.IsHighlighted = false);
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Backlog, Waiting and Done are single fixed lists. Scheduled and In Progress hold one
        /// list per due group inside an ItemsControl, so the placement's group picks the list.
        /// </summary>
        private ListBox FindListBoxForPlacement(TaskPlacement placement)
        {
            if (placement == null)
            {
                return null;
            }

            switch (placement.Column)
            {
                case TaskBoardColumn.Backlog:
                    return BacklogListBox;
                case TaskBoardColumn.Waiting:
                    return WaitingListBox;
                case TaskBoardColumn.Done:
                    return DoneListBox;
                case TaskBoardColumn.Scheduled:
                    return FindListBoxInItemsControl(ScheduledItemsControl, placement.Group);
                case TaskBoardColumn.InProgress:
                    return FindListBoxInItemsControl(InProgressItemsControl, placement.Group);
                default:
                    return null;
            }
        }

        /// <summary>
        /// A null group cannot match a grouped list. The group's ContentPresenter is located, a
        /// layout pass is forced once if it has not been generated, and the first ListBox that
        /// FindVisualChild finds inside it is returned.
        /// </summary>
        private ListBox FindListBoxInItemsControl(ItemsControl itemsControl, TaskDueGroup? group)
        {
            if (itemsControl == null || group == null)
            {
                return null;
            }

            TaskGroupViewModel groupViewModel = itemsControl.Items
                .OfType<TaskGroupViewModel>()
                .FirstOrDefault(g => g.Group == group);
            if (groupViewModel == null)
            {
                return null;
            }

            ContentPresenter container = itemsControl.ItemContainerGenerator.ContainerFromItem(groupViewModel) as ContentPresenter;
            if (container == null)
            {
                itemsControl.UpdateLayout();
                container = itemsControl.ItemContainerGenerator.ContainerFromItem(groupViewModel) as ContentPresenter;
            }

            return container != null ? FindVisualChild<ListBox>(container) : null;
        }

        /// <summary>
        /// While snapshots are suppressed, only forced calls write. A negative index removes the
        /// remembered entry instead of storing it.
        /// </summary>
        private void RecordSelectionSnapshot(PlacementKey key, int index, bool force = false)
        {
            if (_suppressSelectionSnapshotUpdates && !force)
            {
                return;
            }

            if (index >= 0)
            {
                _lastSelectedIndices[key] = index;
            }
            else
            {
                _lastSelectedIndices.Remove(key);
            }
        }

        /// <summary>
        /// Null cards are dropped, and a null sequence yields a null set, which TryRestoreSelection
        /// treats as having no context.
        /// </summary>
        private IDisposable BeginSelectionContext(IEnumerable<TaskCardViewModel> cards)
        {
            HashSet<TaskCardViewModel> set = null;
            if (cards != null)
            {
                set = new HashSet<TaskCardViewModel>(cards.Where(card => card != null));
            }

            return new SelectionContextScope(this, set);
        }

        /// <summary>
        /// Restores each column and group only once, using the first placement seen for it, so
        /// removing several cards from one list restores its selection a single time.
        /// </summary>
        private void RestoreSelectionAfterRemovals(IEnumerable<TaskPlacement> placements)
        {
            if (placements == null)
            {
                return;
            }

            HashSet<PlacementKey> processed = new HashSet<PlacementKey>();
            foreach (TaskPlacement placement in placements)
            {
                if (placement == null)
                {
                    continue;
                }

                PlacementKey key = new PlacementKey(placement.Column, placement.Group);
                if (processed.Add(key))
                {
                    TryRestoreSelection(placement);
                }
            }
        }

        /// <summary>
        /// The column comes from the list's Tag, either as the enum itself or as a string parsed by
        /// Enum.TryParse. A Tag of any other type fails.
        /// </summary>
        private bool TryGetPlacementKey(ListBox listBox, out PlacementKey key)
        {
            key = default(PlacementKey);
            if (listBox == null)
            {
                return false;
            }

            TaskBoardColumn column;
            if (listBox.Tag is TaskBoardColumn typedColumn)
            {
                column = typedColumn;
            }
            else if (listBox.Tag is string tagText && Enum.TryParse(tagText, out TaskBoardColumn parsedColumn))
            {
                column = parsedColumn;
            }
            else
            {
                return false;
            }

            TaskDueGroup? group = null;
            // Only grouped columns take their group from the list's DataContext; the other columns
            // use a null group.
            if ((column == TaskBoardColumn.Scheduled || column == TaskBoardColumn.InProgress) &&
                listBox.DataContext is TaskGroupViewModel vm)
            {
                group = vm.Group;
            }

            key = new PlacementKey(column, group);
            return true;
        }

        /// <summary>
        /// Keeps at most one card in due-date editing: switching to another card first closes the
        /// previous card's editor.
        /// </summary>
        private void EnsureActiveDueEditor(TaskCardViewModel card)
        {
            if (!ReferenceEquals(_activeDueEditor, card) && _activeDueEditor != null)
            {
                _activeDueEditor.IsDueEditing = false;
            }

            _activeDueEditor = card;
        }

        /// <summary>
        /// Clears the active editor only if this card owns it, so a stale call from another card
        /// cannot clear the current one.
        /// </summary>
        private void ClearActiveDueEditor(TaskCardViewModel card)
        {
            if (ReferenceEquals(_activeDueEditor, card))
            {
                _activeDueEditor = null;
            }
        }

        /// <summary>
        /// Any earlier adorner is removed first, so only one drag label exists at a time.
        /// </summary>
        private void CreateDragAdorner(IReadOnlyList<TaskCardViewModel> cards)
        {
            RemoveDragAdorner();

            if (cards == null || cards.Count == 0)
            {
                return;
            }

            AdornerLayer layer = AdornerLayer.GetAdornerLayer(RootGrid);
            if (layer == null)
            {
                return;
            }

            TaskCardViewModel primary = cards[0];
            string primaryTitle = primary?.Title ?? string.Empty;
            string label = primaryTitle;
            // For 3 cards, the label is "Report (+2 more)", or "3 tasks" when the first title is
            // blank.
            if (cards.Count > 1)
            {
                label = string.IsNullOrWhiteSpace(primaryTitle)
                    ? string.Format("{0} tasks", cards.Count)
                    : string.Format("{0} (+{1} more)", primaryTitle, cards.Count - 1);
            }

            _dragAdorner = new DragAdorner(RootGrid, label);
            layer.Add(_dragAdorner);
            _dragAdornerLayer = layer;

            Point position = Mouse.GetPosition(RootGrid);
            // The label is offset 16 pixels right and down from the pointer.
            _dragAdorner.SetPosition(position.X + 16, position.Y + 16);
        }

        /// <summary>
        /// Both fields are cleared even if nothing was attached, which makes repeated calls
        /// harmless.
        /// </summary>
        private void RemoveDragAdorner()
        {
            if (_dragAdorner != null && _dragAdornerLayer != null)
            {
                _dragAdornerLayer.Remove(_dragAdorner);
            }

            _dragAdorner = null;
            _dragAdornerLayer = null;
        }

        /// <summary>
        /// Sorts by nearest due date first, with undated cards last through MaxValue. Ties go to
        /// higher priority first, because the right card's priority is compared with the left's,
        /// and then to the title ignoring case. Null cards sort first.
        /// </summary>
        private static int CompareScheduledCards(TaskCardViewModel left, TaskCardViewModel right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }

            if (left == null)
                return -1;
            if (right == null)
                return 1;

            int compare = DateTime.Compare(left.DueDate ?? DateTime.MaxValue, right.DueDate ?? DateTime.MaxValue);
            if (compare != 0)
            {
                return compare;
            }

            compare = right.Priority.CompareTo(left.Priority);
            if (compare != 0)
            {
                return compare;
            }

            return string.Compare(left.Title, right.Title, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Due date ascending with undated cards last, then title ignoring case; priority is not
        /// considered.
        /// </summary>
        private static int CompareWaitingCards(TaskCardViewModel left, TaskCardViewModel right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }

            if (left == null)
                return -1;
            if (right == null)
                return 1;

            int compare = DateTime.Compare(left.DueDate ?? DateTime.MaxValue, right.DueDate ?? DateTime.MaxValue);
            if (compare != 0)
            {
                return compare;
            }

            return string.Compare(left.Title, right.Title, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Backlog order is by title alone, ignoring case; null cards sort first.
        /// </summary>
        private static int CompareBacklogCards(TaskCardViewModel left, TaskCardViewModel right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }

            if (left == null)
                return -1;
            if (right == null)
                return 1;

            return string.Compare(left.Title, right.Title, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Most recently completed first, because the right card's date is compared with the
        /// left's. A missing source or completion date becomes MinValue and sorts last, with the
        /// title ignoring case breaking ties.
        /// </summary>
        private static int CompareCompletedCards(TaskCardViewModel left, TaskCardViewModel right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }

            if (left == null)
                return -1;
            if (right == null)
                return 1;

            var leftCompleted = left.Source?.DateCompleted ?? DateTime.MinValue;
            var rightCompleted = right.Source?.DateCompleted ?? DateTime.MinValue;

            int compare = rightCompleted.CompareTo(leftCompleted);
            if (compare != 0)
            {
                return compare;
            }

            return string.Compare(left.Title, right.Title, StringComparison.OrdinalIgnoreCase);
        }
    }
}
