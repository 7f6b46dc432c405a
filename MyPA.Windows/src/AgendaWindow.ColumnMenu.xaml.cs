/*
 * Handles single-card edits on the task board (priority, intensity, reminder, title editing, timer
 * start) and the bulk actions in a column's header menu: confirm all, bring overdue forward, clear
 * out old items, and defer to the next working day or week. The bulk actions share one pattern.
 * Cards for a column come from _board, and replanning is suspended while TaskCommands writes each
 * Outlook item. Cards whose write succeeded then take the item's normalized dates, have their
 * planning status reset, and the columns refresh once. Clear-out instead works in batches of 200
 * behind a cancellable progress window, yielding to the dispatcher between batches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MyPA.Board;
using MyPA.Tasks;
using OlTaskStatus = Microsoft.Office.Interop.Outlook.OlTaskStatus;
using Window = System.Windows.Window;

namespace MyPA
{
    public partial class AgendaWindow : ModernWindow, ITaskMenuHost
    {
        /// <summary>
        /// Drops cards with no source and completed cards, and removes repeated entries so a card
        /// listed twice is written once. An empty result does nothing. The surviving cards are then
        /// written one by one through the single-card overload.
        /// </summary>
        private void ApplyPriority(IEnumerable<TaskCardViewModel> cards, int priority)
        {
            List<TaskCardViewModel> distinct = cards.Where(card => card?.Source != null && !card.IsCompleted).Distinct().ToList();
            if (distinct.Count == 0)
            {
                return;
            }

            // One selection context spans every write in the set, not one context per card.
            using (BeginSelectionContext(distinct))
            {
                foreach (TaskCardViewModel card in distinct)
                {
                    ApplyPriority(card, priority);
                }
            }
        }
        /// <summary>
        /// Returns silently when the card has no source, is completed, a refresh is under way, or
        /// there is no planner. The card's display and planning status change only when
        /// SetIntensity reports success. A thrown error is shown to the user rather than
        /// propagated.
        /// </summary>
        private void ApplyIntensity(TaskCardViewModel card, int intensity)
        {
            if (card == null || card.Source == null || card.IsCompleted || _isRefreshing)
            {
                return;
            }

            var planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            // Replanning stays held off until the using block ends, covering both the write and
            // the display update.
            using (ReplanCoordinator.SuspendReplanning())
            {
                try
                {
                    _ = card.Intensity;
                    if (TaskCommands.SetIntensity(card.Source, intensity))
                    {
                        card.UpdateIntensityDisplay(intensity);
                        ResetPlanningStatus(card);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Unable to update intensity: " + ex.Message, "Task Board", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }
        /// <summary>
        /// Same flow as ApplyIntensity, but for priority; the error text calls it importance.
        /// </summary>
        private void ApplyPriority(TaskCardViewModel card, int priority)
        {
            if (card == null || card.Source == null || card.IsCompleted || _isRefreshing)
            {
                return;
            }

            var planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            using (ReplanCoordinator.SuspendReplanning())
            {
                try
                {
                    _ = card.Priority;
                    if (TaskCommands.SetPriority(card.Source, priority))
                    {
                        card.UpdatePriorityDisplay(priority);
                        ResetPlanningStatus(card);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Unable to update importance: " + ex.Message, "Task Board", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }
        /// <summary>
        /// A null reminderTime is passed straight through to SetReminder. Nothing happens without a
        /// planner or a card source.
        /// </summary>
        private void UpdateCardReminder(TaskCardViewModel card, DateTime? reminderTime)
        {
            if (Planner.Singleton == null || card?.Source == null)
            {
                return;
            }

            TaskCommands.SetReminder(card.Source, reminderTime);
        }

        /// <summary>
        /// This and the four helpers below only delegate to TaskScheduleResolver, keeping the date
        /// rules in one place.
        /// </summary>
        private static DateTime GetWeekEnd(DateTime reference, bool workWeek, DayOfWeek lastWorkingDay)
        {
            return TaskScheduleResolver.GetWeekEnd(reference, workWeek, lastWorkingDay);
        }

        private static DateTime GetWeekendStart(DateTime weekendEnd)
        {
            return TaskScheduleResolver.GetWeekendStart(weekendEnd);
        }

        private static DateTime GetStartOfNextWeek(DateTime reference)
        {
            return TaskScheduleResolver.GetStartOfNextWeek(reference);
        }

        private static DateTime GetEndOfMonth(DateTime reference)
        {
            return TaskScheduleResolver.GetEndOfMonth(reference);
        }

        private static DateTime GetStartOfNextMonth(DateTime reference)
        {
            return TaskScheduleResolver.GetStartOfNextMonth(reference);
        }

        private void TitleDisplay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not TaskCardViewModel card)
            {
                return;
            }

            // A double-click is the second click of the pair, so it must NOT open
            // the editor: a single click already did that.
            if (e.ClickCount > 1)
            {
                return;
            }

            // The interaction check runs before the read-only test, so a refused interaction
            // returns first.
            if (!EnsureCardInteractionAllowed(element, e))
            {
                return;
            }

            if (card.IsTitleReadOnly)
            {
                return;
            }

            // Only stores the pending edit in the three fields; no editor is opened here.
            SetPendingCardEdit(card, CardEditKind.Title, element);
        }

        private void SetPendingCardEdit(TaskCardViewModel card, CardEditKind kind, FrameworkElement element)
        {
            _pendingEditCard = card;
            _pendingEditKind = kind;
            _pendingEditElement = element;
        }

        /// <summary>
        /// The edit kind is left as it was; with the card cleared it no longer refers to anything.
        /// </summary>
        private void ClearPendingCardEdit()
        {
            _pendingEditCard = null;
            _pendingEditElement = null;
        }

        /// <summary>
        /// Sets IsTitleEditing first, then focuses the text box at Background priority. The lookup
        /// therefore runs after the binding change has had a chance to produce the edit box in the
        /// visual tree.
        /// </summary>
        private void OpenTitleEditor(TaskCardViewModel card, FrameworkElement element)
        {
            if (card == null || element == null || card.IsTitleReadOnly)
            {
                return;
            }

            card.IsTitleEditing = true;

            Dispatcher.BeginInvoke(new Action(() =>
                                              {
                                                  var grid = FindAncestor<Grid>(element);
                                                  // Prefers the text box named TitleEditBox and falls
                                                  // back to the first TextBox under the card's grid.
                                                  // If neither is found, editing stays on but nothing
                                                  // is focused.
                                                  var textBox = FindVisualChild<TextBox>(grid, "TitleEditBox")
                                                             ?? FindVisualChild<TextBox>(grid);

                                                  if (textBox != null)
                                                  {
                                                      textBox.Focus();
                                                      textBox.SelectAll();
                                                  }
                                              }), System.Windows.Threading.DispatcherPriority.Background);
        }


        private void TimerIcon_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element &&
                element.Tag is TaskCardViewModel card &&
                card.Source != null)
            {
                // Marking the click handled stops it bubbling on to the card's own handlers.
                e.Handled = true;
                CardAnchor(element);
                StartTimerForTask(card.Source, TimerOrigin.TaskBoard);
            }
        }
		
		// The header options button pops the column menu open beneath itself.
		// PlacementTarget is pointed at the button first, because a general menu has
		// no placement target of its own.
		private void ColumnMenuButton_Click(object sender, RoutedEventArgs e)
		{
			// Does nothing when the button has no ContextMenu attached.
			if (sender is Button button && button.ContextMenu != null)
			{
				button.ContextMenu.PlacementTarget = button;
				button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
				button.ContextMenu.IsOpen = true;
			}
		}

		/// <summary>
		/// Confirms every card in the column that still requires confirmation; a column with none
		/// does nothing. Without a planner, only ConfirmReviewed is called and no item is written.
		/// With a planner, each item is confirmed and ConfirmReviewed then runs inside the same
		/// suspension and selection context.
		/// </summary>
		private void ConfirmAllButton_Click(object sender, RoutedEventArgs e)
		{
			if (!(sender is Button button) || !(button.Tag is TaskBoardColumn column))
			{
				return;
			}

			var cards = _board.GetEveryCardForColumn(column).Where(c => c.RequiresConfirmation).ToList();
			if (cards.Count == 0)
			{
				return;
			}

			var planner = Planner.Singleton;

			if (planner == null)
			{
				ConfirmReviewed(null, cards);
				return;
			}

			try
			{
				using (ReplanCoordinator.SuspendReplanning())
				{
					using (BeginSelectionContext(cards))
					{
						foreach (var card in cards)
						{
							// card?.Source can pass null for a null entry in the list.
							TaskCommands.ConfirmReview(card?.Source);
						}

						ConfirmReviewed(planner, cards);
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "Unable to confirm tasks: " + ex.Message, "Task Board", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		private void BringOverdueButton_Click(object sender, RoutedEventArgs e)
		{
			// Opens the bring-overdue choices beneath the button, the same way
			// ColumnMenuButton_Click does.
			if (sender is Button button && button.ContextMenu != null)
			{
				button.ContextMenu.PlacementTarget = button;
				button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
				button.ContextMenu.IsOpen = true;
			}
		}

		/// <summary>
		/// Moves every overdue card in the column to start today. The target group comes from the
		/// menu item's CommandParameter and defaults to Today. For Today, the due date is also
		/// today; otherwise ResolveDueDate chooses it for the group. For example, a card due three
		/// days ago brought to Today ends up starting and due today.
		/// </summary>
		private async void ColumnMenu_BringOverdue_Click(object sender, RoutedEventArgs e)
		{
			if (!TryGetColumnFromMenuSource(sender, out var column))
			{
				return;
			}

			var planner = Planner.Singleton;
			if (planner == null)
			{
				return;
			}

			var targetGroup = TaskDueGroup.Today;
			if (sender is MenuItem mi && mi.CommandParameter is TaskDueGroup group)
			{
				targetGroup = group;
			}

			var overdueCards = _board.GetEveryCardForColumn(column)
				.Where(c => c.IsOverdue)
				.ToList();
			if (overdueCards.Count == 0)
			{
				return;
			}

			// Snapshots each card's dates, preferring the card's own values and falling back to
			// the item's normalized Outlook dates when the card has none.
			var updates = overdueCards.Select(card => new BulkDeferContext(card, _board.LocateCard(card),
				card.StartDate ?? NormalizeOutlookDate(card.Source.StartDate),
				card.DueDate ?? NormalizeOutlookDate(card.Source.DueDate))).ToList();

			try
			{
				using (ReplanCoordinator.SuspendReplanning())
				{
					foreach (var update in updates)
					{
						var card = update.Card;
						var newStart = DateTime.Today;
						var newDue = targetGroup == TaskDueGroup.Today ? newStart : ResolveDueDate(targetGroup, card.Source);

						if (TaskCommands.SetSchedule(card.Source, newStart, newDue))
						{
							// The card takes what the item holds after the write, normalized, not
							// the values that were requested.
							update.NewStart = NormalizeOutlookDate(card.Source.StartDate);
							update.NewDue = NormalizeOutlookDate(card.Source.DueDate);
							update.Updated = true;
						}
					}
				}

				// Cards change only after the suspension has ended, and only those whose write
				// succeeded; one refresh then covers them all.
				foreach (var update in updates.Where(c => c.Updated))
				{
					update.Card.StartDate = update.NewStart;
					update.Card.DueDate = update.NewDue;
					ResetPlanningStatus(update.Card);
				}

				_board.RefreshColumns();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "Unable to bring overdue tasks to today: " + ex.Message, "Task Board", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		private async void ColumnMenu_ClearOut_Click(object sender, RoutedEventArgs e)
		{
			if (!TryGetColumnFromMenuSource(sender, out var column))
			{
				return;
			}

			var planner = Planner.Singleton;
			if (planner == null)
			{
				return;
			}

			// An empty column gets an information message instead of the dialog.
			var tasks = _board.GetTasksForColumn(column);
			if (tasks.Count == 0)
			{
				MessageBox.Show(this, "There is nothing in " + GetColumnHeader(column) + " to clear out.",
					"Task Board", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			// The third argument is true only for the Done column, which the description below
			// treats by completion date rather than creation date.
			var dialog = new ColumnClearOutWindow(GetColumnHeader(column), tasks, column == TaskBoardColumn.Done) { Owner = this };
			if (dialog.ShowDialog() != true)
			{
				return;
			}

			var selection = dialog.Selection;
			if (!selection.Any)
			{
				return;
			}

			string message = DescribeClearOut(column, dialog, selection);
			// Cancel is the default result, so only an explicit OK goes ahead.
			if (MessageBox.Show(this, message, "Clear Out Old Tasks", MessageBoxButton.OKCancel,
				MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
			{
				return;
			}

			await RunClearOutAsync(column, dialog, selection);
		}

		/// <summary>
		/// Builds the confirmation text line by line: the column, the cutoff in short-date format,
		/// and one line each for tasks and messages when present. For example, 3 tasks to delete
		/// and 2 messages to unflag with archiving give "3 task(s) will be deleted." and "2 flagged
		/// message(s) will have their flag cleared and be archived." Without archiving, the second
		/// line ends ", and stay where they are."
		/// </summary>
		private string DescribeClearOut(TaskBoardColumn column, ColumnClearOutWindow dialog, ClearOutSelection selection)
		{
			var sb = new List<string>();
			string when = column == TaskBoardColumn.Done ? "completed" : "created";
			sb.Add(string.Format("In {0}, {1} before {2:d}:", GetColumnHeader(column), when, dialog.Cutoff));
			sb.Add(string.Empty);

			if (selection.Tasks.Count > 0)
			{
				string action = dialog.TaskAction == ClearOutTaskAction.Delete
					? string.Format("  {0:N0} task(s) will be deleted.", selection.Tasks.Count)
					: string.Format("  {0:N0} task(s) will be marked complete.", selection.Tasks.Count);
				sb.Add(action);
			}

			if (selection.Messages.Count > 0)
			{
				string archive = dialog.ArchiveMessages ? " and be archived." : ", and stay where they are.";
				// The mark-complete wording says the messages are archived whatever
				// ArchiveMessages is set to.
				string action = dialog.MailAction == ClearOutMailAction.MarkComplete
					? string.Format("  {0:N0} flagged message(s) will be marked complete and archived.", selection.Messages.Count)
					: string.Format("  {0:N0} flagged message(s) will have their flag cleared{1}", selection.Messages.Count, archive);
				sb.Add(action);
			}

			sb.Add(string.Empty);
			sb.Add("This cannot be undone in Outlook.");

			return string.Join(Environment.NewLine, sb);
		}

		/// <summary>
		/// Queues all tasks first, then all messages, and processes them in batches of 200.
		/// Cancellation is checked only between batches, so a started batch always finishes. For
		/// example, 450 items run as 0–199, 200–399 and 400–449, reporting 200, 400 and 450 of 450.
		/// </summary>
		private async System.Threading.Tasks.Task RunClearOutAsync(TaskBoardColumn column, ColumnClearOutWindow dialog,
			ClearOutSelection selection)
		{
			var work = new List<(OutlookTask task, bool isMessage)>(selection.Total);
			foreach (var task in selection.Tasks)
			{
				work.Add((task, false));
			}
			foreach (var task in selection.Messages)
			{
				work.Add((task, true));
			}

			using (var cancellation = new System.Threading.CancellationTokenSource())
			{
				var progress = new CancellableProgressWindow("Clearing out " + GetColumnHeader(column) + "...", cancellation) { Owner = this };
				progress.Show();

				int done = 0;
				int failed = 0;
				bool cancelled = false;

				try
				{
					for (int start = 0; start < work.Count;)
					{
						if (cancellation.IsCancellationRequested)
						{
							cancelled = true;
							break;
						}

						// Collects the ids of items that have left the board in this batch, as
						// ApplyClearOut reports them.
						var gone = new List<string>(200);
						int end = Math.Min(work.Count, start + 200);

						// Replanning is suspended per batch, not for the whole run.
						using (ReplanCoordinator.SuspendReplanning())
						{
							for (int i = start; i < end; i++)
							{
								var (task, message) = work[i];
								if (!ApplyClearOut(task, message, dialog, gone))
								{
									failed++;
								}
								// done counts every attempted item, failed or not; failures are
								// counted in failed as well.
								done++;
							}
						}

						// One pass the board answers in full, rather than a Remove each.
						if (gone.Count > 0)
						{
							_board.RemoveTasks(gone);
						}
						else
						{
							_board.RefreshColumns();
						}
						progress.Report(new SweepProgress("Clearing out " + GetColumnHeader(column) + "...", done, work.Count));
						// Yielding at Background priority lets the progress window repaint and its
						// cancel button be handled before the next batch.
						await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);

						start = end;
					}
				}
				catch (Exception ex)
				{
					Logger.LogError("Task Board: the clear-out failed part way through.", ex);
					MessageBox.Show(this, "The clear-out stopped: " + ex.Message, "Task Board",
						MessageBoxButton.OK, MessageBoxImage.Hand);
				}
				finally
				{
					progress.Close();
				}

				UpdateColumnCountsAfterClearOut();
				ReportClearOut(column, done, failed, cancelled);
			}
		}

		/// <summary>
		/// Returns false for a null task or a failed command. For messages, any action other than
		/// MarkComplete clears the flag, archiving if asked, and records the id as removed;
		/// MarkComplete only sets the status to complete. For tasks, Delete removes the item and
		/// records its id; otherwise the task is marked complete. Items only marked complete are
		/// never added to removed.
		/// </summary>
		private static bool ApplyClearOut(OutlookTask task, bool isMessage, ColumnClearOutWindow dialog, ICollection<string> removed)
		{
			if (task == null)
			{
				return false;
			}

			if (isMessage)
			{
				if (dialog.MailAction != ClearOutMailAction.MarkComplete)
				{
					if (!TaskCommands.ClearFlag(task, dialog.ArchiveMessages))
					{
						return false;
					}
					removed.Add(task.Id);
					return true;
				}

				return TaskCommands.SetStatus(task, OlTaskStatus.olTaskComplete);
			}

			if (dialog.TaskAction == ClearOutTaskAction.Delete)
			{
				if (!TaskCommands.Delete(task))
				{
					return false;
				}
				removed.Add(task.Id);
				return true;
			}

			return TaskCommands.SetStatus(task, OlTaskStatus.olTaskComplete);
		}

		/// <summary>
		/// Runs once after all batches, so the column counts and alert count reflect the whole run.
		/// </summary>
		private void UpdateColumnCountsAfterClearOut()
		{
			_board.RefreshColumns();
			PublishAlertCount();
		}

		/// <summary>
		/// Reports the number of attempted items, with a cancelled wording when the run stopped
		/// early. A failure count is appended when non-zero, and the summary is logged before it is
		/// shown.
		/// </summary>
		private void ReportClearOut(TaskBoardColumn column, int done, int failed, bool cancelled)
		{
			string message = cancelled
				? string.Format("Cancelled after clearing {0:N0} item(s) from {1}. What was already done stays done.", done, GetColumnHeader(column))
				: string.Format("Cleared {0:N0} item(s) from {1}.", done, GetColumnHeader(column));

			if (failed > 0)
			{
				message += Environment.NewLine + Environment.NewLine
					+ string.Format("{0:N0} could not be changed and have been left alone.", failed);
			}

			Logger.LogInfo(string.Format("Task Board clear-out: {0}, {1} done, {2} failed, cancelled={3}.",
				GetColumnHeader(column), done, failed, cancelled));
			MessageBox.Show(this, message, "Task Board", MessageBoxButton.OK, MessageBoxImage.Information);
		}

		/// <summary>
		/// Defers every open card in the column to start on the next working day. The due date is
		/// kept unless it is missing or earlier than that day, in which case it becomes that day.
		/// For example, with a next working day of Wednesday, a card due Tuesday becomes due
		/// Wednesday, while one due Friday stays due Friday.
		/// </summary>
		private async void ColumnMenu_DeferNextDay_Click(object sender, RoutedEventArgs e)
		{
			if (!TryGetColumnFromMenuSource(sender, out var column))
			{
				return;
			}

			var planner = Planner.Singleton;
			if (planner == null)
			{
				return;
			}

			var cards = _board.GetEveryCardForColumn(column)
				.Where(c => !c.IsCompleted && c.Source != null)
				.ToList();

			if (cards.Count == 0)
			{
				return;
			}

			var today = DateTime.Today;
			var updates = cards
				.Select(card => new BulkDeferContext(card, _board.LocateCard(card),
					card.StartDate ?? NormalizeOutlookDate(card.Source.StartDate),
					card.DueDate ?? NormalizeOutlookDate(card.Source.DueDate)))
				.Where(ctx => !ctx.Source.IsCompleted && ctx.Source != null)
				.ToList();

			if (updates.Count == 0)
			{
				return;
			}

			try
			{
				using (ReplanCoordinator.SuspendReplanning())
				{
					// Caches the next working day per task set id, so each set is resolved once
					// per click.
					var nextWorkingDayCache = new Dictionary<int, DateTime>();

					foreach (var update in updates)
					{
						var card = update.Card;
						// Ids of zero or below are passed as null.
						var taskSetId = card.Source.TaskSetId > 0 ? (int?)card.Source.TaskSetId : null;
						var targetStart = ResolveNextWorkingDay(taskSetId, nextWorkingDayCache);
						var originalDue = update.OriginalDue;
						if (originalDue == null || originalDue.Value < targetStart)
						{
							originalDue = targetStart;
						}
						var newStart = targetStart;
						var newDue = originalDue;

						// Cards whose start and due would not change are skipped and issue no
						// write.
						if (DatesEqual(update.OriginalStart, newStart) && DatesEqual(update.OriginalDue, newDue))
						{
							continue;
						}

						if (TaskCommands.SetSchedule(card.Source, newStart, newDue))
						{
							update.NewStart = NormalizeOutlookDate(card.Source.StartDate);
							update.NewDue = NormalizeOutlookDate(card.Source.DueDate);
							update.Updated = true;
						}
					}
				}

				foreach (var update in updates.Where(c => c.Updated))
				{
					update.Card.StartDate = update.NewStart;
					update.Card.DueDate = update.NewDue;
					ResetPlanningStatus(update.Card);
				}

				_board.RefreshColumns();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "Unable to defer the tasks' start to the next working day: " + ex.Message, "Task Board", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		/// <summary>
		/// Defers every open card to the start of next week, with the per-set start cached as in
		/// the next-day action. The due date becomes the work-week end that GetWeekEnd returns for
		/// that start and the task's last working day. This happens only when the due date is
		/// missing or earlier than that end; a later due date is kept.
		/// </summary>
		private async void ColumnMenu_DeferNextWeek_Click(object sender, RoutedEventArgs e)
		{
			if (!TryGetColumnFromMenuSource(sender, out var column))
			{
				return;
			}

			var planner = Planner.Singleton;
			if (planner == null)
			{
				return;
			}

			var cards = _board.GetEveryCardForColumn(column)
				.Where(c => !c.IsCompleted && c.Source != null)
				.ToList();

			if (cards.Count == 0)
			{
				return;
			}

			var today = DateTime.Today;
			var updates = cards
				.Select(card => new BulkDeferContext(card, _board.LocateCard(card),
					card.StartDate ?? NormalizeOutlookDate(card.Source.StartDate),
					card.DueDate ?? NormalizeOutlookDate(card.Source.DueDate)))
				.Where(ctx => !ctx.Source.IsCompleted && ctx.Source != null)
				.ToList();

			if (updates.Count == 0)
			{
				return;
			}

			try
			{
				using (ReplanCoordinator.SuspendReplanning())
				{
					var nextWeekStartCache = new Dictionary<int, DateTime>();

					foreach (var update in updates)
					{
						var card = update.Card;
						var taskSetId = card.Source.TaskSetId > 0 ? (int?)card.Source.TaskSetId : null;
						var nextWeekStart = ResolveNextWeekStart(taskSetId, nextWeekStartCache);
						var weekEnd = GetWeekEnd(nextWeekStart, workWeek: true,
							ResolveLastWorkingDayForTask(card.Source));
						var originalDue = update.OriginalDue;
						if (originalDue == null || originalDue.Value < weekEnd)
						{
							originalDue = weekEnd;
						}
						var newStart = nextWeekStart;
						var newDue = originalDue;

						// Cards already on the target dates are skipped without a write.
						if (DatesEqual(update.OriginalStart, newStart) && DatesEqual(update.OriginalDue, newDue))
						{
							continue;
						}

						if (TaskCommands.SetSchedule(card.Source, newStart, newDue))
						{
							update.NewStart = NormalizeOutlookDate(card.Source.StartDate);
							update.NewDue = NormalizeOutlookDate(card.Source.DueDate);
							update.Updated = true;
						}
					}
				}

				// As in the other bulk actions, cards take the item's dates only after replanning
				// resumes, followed by one column refresh.
				foreach (var update in updates.Where(c => c.Updated))
				{
					update.Card.StartDate = update.NewStart;
					update.Card.DueDate = update.NewDue;
					ResetPlanningStatus(update.Card);
				}

				_board.RefreshColumns();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "Unable to defer the tasks' start to the next working week: " + ex.Message, "Task Board", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}


    }



}
