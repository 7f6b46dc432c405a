/*
 * Runs the Smart Sweep (triage) side of the agenda window: it builds the window and wires its view
 * model, timers and events, then handles the sweep list, its reading pane and the chip menus that
 * edit each row. When the triage view model's ActiveRow changes, Triage_PropertyChangedForReading
 * calls UpdateReadingPane, which shows that row's message, or a grouped message picked with a
 * single click and held in _readingMessage. The chip handlers build throwaway context menus
 * through ShowChipMenu and ChipMenuItem, and each menu item writes its choice back to the row view
 * model. The reading pane's width share is clamped, saved to user settings when the splitter is
 * dropped, and read back by RestoreReadingPaneShare when the pane is hooked up.
 */
using MyPA.Agenda;
using MyPA.Mail.Compose;
using MyPACore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MyPA.Tasks;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace MyPA
{
    public partial class AgendaWindow : ModernWindow, ITaskMenuHost
    {
		// Restore the persisted pane width for the mailbox view / split.
		private void RestoreReadingPaneShare()
		{
			// While _sweepMoved is set, nothing is read or changed, so the current column widths
			// stay as they are.
			if (_sweepMoved)
			{
				return;
			}

			// 0.5 gives an even split and is kept if reading the setting throws.
			double share = 0.5;
			try { share = MyPACore.Properties.Settings.Default.SweepReadingPaneShare; }
			catch (Exception exception)
			{
				Logger.LogVerbose("Could not read the reading pane's width: " + exception.Message);
			}

			// The NaN check is needed because every comparison with NaN is false, so NaN would
			// pass the range test; any stored value outside SmallestPaneShare..LargestPaneShare
			// also falls back to 0.5.
			if (double.IsNaN(share) || share < SmallestPaneShare || share > LargestPaneShare)
			{
				share = 0.5;
			}

			// Star widths split the two columns in proportion, so a share of 0.4 gives the list
			// 0.6* and the pane 0.4*, which is 60% and 40% of the space they share.
			TriageListColumn.Width = new GridLength(1d - share, GridUnitType.Star);
			TriagePaneColumn.Width = new GridLength(share, GridUnitType.Star);
		}
		private readonly MyPA.Planning.PlannerActivityClock _activityClock = new MyPA.Planning.PlannerActivityClock();
		private DateTime _statusTurnedAt = DateTime.Now;
		private IReadOnlyList<AppointmentSearchHit> _appointmentSearchHits = Array.Empty<AppointmentSearchHit>();
		private string _appointmentSearchHitsFor = string.Empty;
		private int _appointmentSearchIndex = -1;
		private string _pendingSearchText = string.Empty;
		private readonly List<CategoryMenuOption> _categoryMenuOptions = new List<CategoryMenuOption>();
		private int _categoryMenuBuiltVersion = -1;
		private readonly Dictionary<PlacementKey, int> _lastSelectedIndices = new Dictionary<PlacementKey, int>();
		private readonly List<OutlookTask> _pendingSweepTasks = new List<OutlookTask>();
		private readonly List<string> _pendingSweepRetirements = new List<string>();
		/// <summary>
		/// These id sets and the category cache compare keys with OrdinalIgnoreCase, so ids that
		/// differ only in letter case count as the same entry.
		/// </summary>
		private HashSet<string> _cachedOutOfTimeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private HashSet<string> _cachedReviewIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private HashSet<string> _cachedFullyScheduledIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private IReadOnlyDictionary<string, Brush> _cachedCategoryBrushes = new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, IReadOnlyList<OutlookCategoryInfo>> _cachedAccountCategories = new Dictionary<string, IReadOnlyList<OutlookCategoryInfo>>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// RunContinuationsAsynchronously keeps code awaiting the initial-load signal from running
		/// inline inside whatever call completes it.
		/// </summary>
		private readonly TaskCompletionSource<bool> _initialLoadSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		private readonly HashSet<string> _ingestedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private readonly HashSet<string> _boardCatchUpIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// The details collection is bound as the DetailsList ItemsSource in the constructor, so
		/// adding to or removing from it updates the list directly.
		/// </summary>
		private readonly ObservableCollection<AgendaBlockItemViewModel> _detailsItems = new ObservableCollection<AgendaBlockItemViewModel>();

		/// <summary>
		/// Opens with no requested date or appointment and without deferring the first load.
		/// </summary>
		public AgendaWindow() : this(null, null, false)
		{
		}

		public AgendaWindow(DateTime? initialDate, string initialAppointmentId, bool deferInitialLoad = false)
		{
			// InitializeComponent must run first, because the named elements it creates
			// (ContactsPopup, ThreadPopup, DetailsList) are used right after.
			InitializeComponent();
			// The anchor lambda is evaluated on each click-away check, so it uses whichever
			// _contactsAnchor is current, falling back to the popup's placement target.
			ClickAway.Attach(ContactsPopup, () => _contactsAnchor ?? ContactsPopup.PlacementTarget);
			ClickAway.Attach(ThreadPopup, null);
			_initialDate = initialDate;
			_initialAppointmentId = initialAppointmentId;
			_deferInitialLoad = deferInitialLoad;
			_viewModel = new MyPA.Agenda.AgendaViewModel();
			_viewModel.CreateContactBook(Dispatcher);
			_viewModel.CreateMailView(Dispatcher);
			_viewModel.MailView.SweepViewRequested += MailView_SweepViewRequested;
			_viewModel.MailView.FolderOpened += MailView_FolderOpened;
			HookContactBook();
			// The last tab is restored only when no date or appointment was requested. Triage and
			// Mail are held in _tabToRestoreOnLoad to be applied on load, any other non-default
			// tab is set on the view model at once, and the default value changes nothing.
			if (!initialDate.HasValue && string.IsNullOrEmpty(initialAppointmentId))
			{
				AgendaWeighting lastTab = ReadLastTab();
				if (lastTab == AgendaWeighting.Triage || lastTab == AgendaWeighting.Mail)
				{
					_tabToRestoreOnLoad = lastTab;
				}
				else if (lastTab != default(AgendaWeighting))
				{
					_viewModel.Weighting = lastTab;
				}
			}

			// DataContext is set after Weighting may have been changed, so bindings first see the
			// restored tab.
			DataContext = _viewModel;
			DetailsList.ItemsSource = _detailsItems;
			_viewModel.PropertyChanged += ViewModel_PropertyChanged;
			_viewModel.BlockRevealRequested += ViewModel_BlockRevealRequested;
			_viewModel.BusyChanged += ViewModel_BusyChanged;
			WorkTimerController.TimerStateChanged += WorkTimerController_TimerStateChanged;
			// The clock timer ticks once a minute; the search timer waits 200 ms so that typing
			// restarts it instead of searching on each key.
			_currentTimeTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1d) };
			_currentTimeTimer.Tick += CurrentTimeTimer_Tick;
			_searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200d) };
			_searchDebounceTimer.Tick += SearchDebounceTimer_Tick;
			_sharedDurationTextBox = CreateSharedDurationEditor();
			QuickTaskWindow.TaskCreated += QuickTaskWindow_TaskCreated;
			_lastObservedDate = DateTime.Today;
			ReplanCoordinator.CurrentDateChanged += ReplanCoordinator_CurrentDateChanged;
			ReplanCoordinator.LocalClockShifted += ReplanCoordinator_LocalClockShifted;
			InitializeInitialPlanState();
			SourceInitialized += (s, e) =>
			{
				// Placement runs only once; if it has already been applied, a later
				// SourceInitialized leaves the window where it is.
				if (_initialPlacementApplied)
				{
					return;
				}

				ScreenBounds.MoveToOutlookScreen(this);
				EnsureInitialSizeAndPlacement();
			};
			ApplyInitialColumnCollapseState();
			IsVisibleChanged += AgendaWindow_IsVisibleChanged;
		}

		// True while the window is shown, or while its first load is still coming.
		internal bool IsOnScreenOrOpening
		{
			// Closed gives false and visible gives true. A hidden window counts only while its
			// first load is neither deferred nor completed, so a window built with
			// deferInitialLoad reads false until it is shown.
			get { return !_isClosed && (IsVisible || !_deferInitialLoad && !_initialLoadCompleted); }
		}

		private double ScrollAnimationOffset
		{
			get { return (double)GetValue(ScrollAnimationOffsetProperty); }
			set { SetValue(ScrollAnimationOffsetProperty, value); }
		}

		// Handle the link chip click.
		private void TriageLinkChip_Click(object sender, RoutedEventArgs e)
		{
			// The link chip sets the link action directly without a menu. The click is marked
			// handled in every case, even when there is no row or sweep model.
			if ((sender as FrameworkElement)?.DataContext is SweepSuggestionViewModel viewModel && _triageViewModel != null)
				viewModel.SelectedActionOption = _triageViewModel.ResolveActionOption(SweepAction.LinkToTaskOrMeeting, null);
			e.Handled = true;
		}

		// Handle the status chip click.
		private void TriageStatusChip_Click(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			if (!(sender is FrameworkElement chip) || !(chip.DataContext is SweepSuggestionViewModel viewModel) || _triageViewModel == null)
			{
				return;
			}

			// The status menu lists only the CreateTask variants. A row is ticked by reference
			// equality, so only the exact option instance already selected shows as checked.
			IEnumerable<TriageViewModel.ActionOption> options = _triageViewModel.ActionOptions.Where(option => option.Action == SweepAction.CreateTask);
			ShowChipMenu(chip, options.Select(option => ChipMenuItem(choose: () => viewModel.SelectedActionOption = option, text: option.DisplayName, isChecked: object.ReferenceEquals(option, viewModel.SelectedActionOption), swatch: null)));
		}

		// Handle the category chip click.
		private void TriageCategoryChip_Click(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			if (!(sender is FrameworkElement chip) || !(chip.DataContext is SweepSuggestionViewModel viewModel) || _triageViewModel == null)
			{
				return;
			}

			// Each category row gets its option's ColorBrush as a swatch; the importance and
			// intensity menus pass no swatch.
			ShowChipMenu(chip, _triageViewModel.CategoryOptions.Select(option => ChipMenuItem(choose: () => viewModel.SelectedCategoryOption = option, text: option.DisplayName, isChecked: object.ReferenceEquals(option, viewModel.SelectedCategoryOption), swatch: option.ColorBrush)));
		}

		// Handle the importance chip click.
		private void TriageImportanceChip_Click(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			if (!(sender is FrameworkElement chip) || !(chip.DataContext is SweepSuggestionViewModel viewModel))
			{
				return;
			}

			ShowLevelMenu(chip, viewModel.PriorityLevel, SweepSuggestionViewModel.ImportanceMark, level => viewModel.PriorityLevel = level);
		}

		// Handle the intensity chip click.
		private void TriageIntensityChip_Click(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			if (!(sender is FrameworkElement chip) || !(chip.DataContext is SweepSuggestionViewModel viewModel))
			{
				return;
			}

			ShowLevelMenu(chip, viewModel.IntensityLevel, SweepSuggestionViewModel.IntensityMark, level => viewModel.IntensityLevel = level);
		}

		// Shows a Low / Medium / High menu for a level chip.
		private static void ShowLevelMenu(FrameworkElement chip, int current, Func<int, (string Glyph, Brush Color)> mark, Action<int> choose)
		{
			// Select's index is the level, so Low is 0, Medium 1 and High 2; with current 2, High
			// is ticked. Each lambda gets its own level, so each item sets its own value. The
			// sequence is lazy and is built only when ShowChipMenu enumerates it.
			ShowChipMenu(chip, new[] { "Low", "Medium", "High" }.Select((name, level) =>
			{
				MenuItem item = ChipMenuItem(choose: () => choose(level), text: name, isChecked: level == current, swatch: null);
				(string glyph, Brush color) = mark(level);
				// The glyph and brush that mark returns for the level become the item's icon.
				item.Icon = new TextBlock { Text = glyph, Foreground = color, FontFamily = new FontFamily("Segoe UI Symbol"), FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
				return item;
			}));
		}

		// Creates a chip menu row with an optional colour swatch.
		private static MenuItem ChipMenuItem(string text, Brush swatch, bool isChecked, Action choose)
		{
			StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
			if (swatch != null)
			{
				content.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 6, 0), Background = swatch, VerticalAlignment = VerticalAlignment.Center });
			}

			content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
			// IsCheckable is false so a click never toggles the tick itself; IsChecked only shows
			// the current choice, and the click handler applies the new one.
			MenuItem item = new MenuItem { Header = content, IsCheckable = false, IsChecked = isChecked };
			item.Click += (s, args) => choose();
			return item;
		}

		// Opens a menu of the given rows below the chip.
		private static void ShowChipMenu(FrameworkElement chip, IEnumerable<MenuItem> items)
		{
			// A new menu is built on each click and placed under the chip; the items, including
			// lazy sequences, are created in the loop below.
			ContextMenu menu = new ContextMenu { PlacementTarget = chip, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
			foreach (MenuItem item in items)
			{
				menu.Items.Add(item);
			}

			menu.IsOpen = true;
		}

		// Finds the row view model behind a row element or its context menu item.
		private static bool TryGetSuggestionViewModel(object sender, out SweepSuggestionViewModel viewModel)
		{
			// A menu item is itself a FrameworkElement, so this first test also matches a menu
			// item that carries the row as its own DataContext; the second test falls back to the
			// DataContext of the menu that holds it.
			if (sender is FrameworkElement element && element.DataContext is SweepSuggestionViewModel fromElement)
			{
				viewModel = fromElement;
				return true;
			}

			if (sender is MenuItem menuItem && menuItem.Parent is ContextMenu menu && menu.DataContext is SweepSuggestionViewModel fromMenu)
			{
				viewModel = fromMenu;
				return true;
			}

			viewModel = null;
			return false;
		}

		// Shows a grouped message in the reading pane on a click and opens it on a double click.
		private void TriageRowMessage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (!(sender is FrameworkElement element) || !(element.DataContext is SweepRowMessage message))
			{
				return;
			}

			// A single click picks the grouped message and puts any open draft away. The pane
			// update is queued at Input priority so it runs after this mouse event. The event is
			// not marked handled, so it keeps routing.
			if (e.ClickCount != 2)
			{
				_readingMessage = message;
				MailViewControl?.PutDraftAwayForSweep();
				Dispatcher.BeginInvoke(new Action(UpdateReadingPane), DispatcherPriority.Input);
				return;
			}

			// Only a double click opens the message and stops routing.
			message.Open();
			e.Handled = true;
		}

		// Handle the Cancel button click.
		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			// The prompt appears only when there are unapplied edits, and it defaults to No; any
			// answer other than Yes keeps the window open.
			if (_triageViewModel.HasPendingChanges && MessageBox.Show(this, "You have Smart Sweep edits that haven't been applied. Closing now will discard them. Do you want to close without applying?", "Discard changes?", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) != MessageBoxResult.Yes)
			{
				return;
			}

			Close();
		}

		// Handle the Triage loading Cancel click.
		private void TriageCancelLoad_Click(object sender, RoutedEventArgs e) => _triageViewModel?.CancelPendingLoad();

		// Wires up the reading pane's events.
		private void HookReadingPane()
		{
			// The saved width is restored before the pane events are hooked up.
			RestoreReadingPaneShare();
			TriageReadingPane.OriginalRequested += TriageReadingPane_OriginalRequested;
			TriageReadingPane.PopOutRequested += (s, e) =>
			{
				// Pop-out takes the entry id from the pane, which may show a grouped message, but
				// the sender and received time from the active row, using the current time when
				// there is no row.
				SweepSuggestion row = _triageViewModel?.ActiveRow?.Suggestion;
				string entryId = TriageReadingPane.EntryId;
				if (string.IsNullOrEmpty(entryId))
				{
					return;
				}

				MyPA.Mail.MailReadWindow.Open(this, entryId, TriageReadingPane.StoreId, row?.SenderName, null, TriageReadingPane.Subject, row?.ReceivedTime ?? DateTime.Now, null);
			};
			TriageReadingPane.ContactRequested += (s, key) => ShowInContactBook(key);
			// A message handled in the pane drops its row from the sweep by entry id.
			TriageReadingPane.MessageHandled += (s, entryId) => _triageViewModel?.RemoveAnswered(entryId);
			TriageReadingPane.DayPlanRequested += (s, when) => ShowInDayPlan(when);
			TriageReadingPane.MailRequested += (s, mail) => ShowEmailComposerTo(mail.Address, mail.Subject);
			TriageReadingPane.ReplyRequested += TriageReadingPane_ReplyRequested;
			TriageReadingPane.MeetingResponseRequested += (s, answer) => MailComposeWindow.OpenReply(this, null, answer.Kind, answer.EntryId, answer.StoreId);

			// UpdateReadingPane does nothing while the pane is hidden, so the pane catches up each
			// time it becomes visible.
			TriageReadingPane.IsVisibleChanged += (s, e) => { if ((bool)e.NewValue) UpdateReadingPane(); };
		}

		// Saves the reading pane's share of the width once the splitter is dropped.
		private void TriageReadingSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
		{
			double list = TriageListColumn.ActualWidth;
			double pane = TriagePaneColumn.ActualWidth;
			// A column of zero width would give a meaningless ratio, so the last saved share is
			// kept.
			if (list <= 0 || pane <= 0)
			{
				return;
			}

			// For a list 600 px wide and a pane 400 px wide, the share is 400 / 1000 = 0.4,
			// clamped to the allowed range. Both widths are then written back as star values, so
			// the split keeps that ratio when the window is resized.
			double share = Math.Max(SmallestPaneShare, Math.Min(LargestPaneShare, pane / (list + pane)));
			TriageListColumn.Width = new GridLength(1d - share, GridUnitType.Star);
			TriagePaneColumn.Width = new GridLength(share, GridUnitType.Star);
			try
			{
				MyPACore.Properties.Settings settings = MyPACore.Properties.Settings.Default;
				// The share is rounded to three places before saving, so 0.41666 is stored as
				// 0.417.
				settings.SweepReadingPaneShare = Math.Round(share, 3);
				settings.Save();
			}
			catch (Exception exception)
			{
				Logger.LogVerbose("Could not save the reading pane's width: " + exception.Message);
			}
		}

		// Shows the new active row's message in the reading pane.
		private void Triage_PropertyChangedForReading(object sender, PropertyChangedEventArgs e)
		{
			// Only ActiveRow changes refresh the pane; changes to other properties are ignored.
			if (e.PropertyName == nameof(TriageViewModel.ActiveRow))
			{
				UpdateReadingPane();
			}
		}

		// Shows the message for the active row in the reading pane.
		private void UpdateReadingPane()
		{
			if (TriageReadingPane == null || !TriageReadingPane.IsVisible)
			{
				return;
			}

			TriageViewModel triage = _triageViewModel;
			SweepSuggestionViewModel row = triage?.ActiveRow;
			SweepSuggestion message = row?.Suggestion;
			// With no active row, or a row without an entry id, the pane is cleared and any picked
			// grouped message is forgotten.
			if (message == null || string.IsNullOrEmpty(message.EntryId))
			{
				_readingMessage = null;
				TriageReadingPane.Clear();
				return;
			}

			SweepRowMessage grouped = _readingMessage;
			// A grouped message picked on another row is dropped, so the pane falls back to the
			// active row's own message.
			if (grouped != null && !ReferenceEquals(grouped.Row, row))
			{
				grouped = null;
				_readingMessage = null;
			}

			if (grouped != null && !string.IsNullOrEmpty(grouped.EntryId))
			{
				// A grouped message shows its own sender, received time and preview but no sender
				// address, with false as the last argument; the row's own message passes true.
				TriageReadingPane.ShowMessage(grouped.EntryId, grouped.StoreId, grouped.Sender, null, row.Subject, grouped.Received, grouped.Preview, false);
			}
			else
			{
				TriageReadingPane.ShowMessage(message.EntryId, message.StoreId, row.Sender, message.SenderAddress, row.Subject, message.ReceivedTime, row.BodyPreview, true);
			}

			// triage is not null here, because a message was found through its active row; the
			// pane is told which entry follows the active one, or null when none does.
			SweepSuggestion next = triage.RowAfterActive()?.Suggestion;
			TriageReadingPane.ExpectNext(next?.EntryId, next?.StoreId);
		}

		// Shows the date the message asks about in the planner.
		private void ShowInDayPlan(DateTime when)
		{
			if (_viewModel == null)
			{
				return;
			}

			// The view switches to the day weighting before navigating, so the date opens in the
			// day plan.
			_viewModel.Weighting = AgendaWeighting.Day;
			NavigateTo(when, null);
		}

		// Opens the message being shown in the pane.
		private void TriageReadingPane_OriginalRequested(object sender, EventArgs e)
		{
			SweepSuggestionViewModel row = _triageViewModel?.ActiveRow;
			string entryId = TriageReadingPane.EntryId;
			if (row == null || string.IsNullOrEmpty(entryId))
			{
				return;
			}

			// The last argument is true only when the pane shows the row's own message, compared
			// without regard to case, and false for a grouped message.
			row.OpenMessage(entryId, TriageReadingPane.StoreId, string.Equals(entryId, row.Suggestion?.EntryId, StringComparison.OrdinalIgnoreCase));
		}

		// Select that row and start a drag; open the mail only on a double click.
		private void TriageRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (!(sender is FrameworkElement element) || !(element.DataContext is SweepSuggestionViewModel row))
			{
				return;
			}

			// A double click opens the mail and stops routing; a single click puts the draft away,
			// selects the row and records the press point and row as the start of a possible drag.
			if (e.ClickCount == 2)
			{
				row.OpenMail();
				e.Handled = true;
				return;
			}

			MailViewControl?.PutDraftAwayForSweep();
			_triageViewModel?.SelectRow(row);
			_triageDragStart = e.GetPosition(this);
			_triageDragRow = row;
		}

		// Describes where a number of messages with one action will end up.
		private static string DescribeDestination(SweepAction action, int count, SweepDestinations @where)
		{
			// For example, CreateTask with count 1 and TaskFolder "Tasks" gives "1 becomes a task,
			// moved to Tasks". With no task folder and count 3 it gives "3 become tasks, left
			// where they are". Delete names DeletedItems, and other actions without a case here
			// fall to DescribeApplied, so Hold with count 2 gives "2 held".
			bool single = count == 1;
			string archive = @where.ArchiveFolder;
			switch (action)
			{
				case SweepAction.CreateTask:
					if (@where.TaskFolder == null)
					{
						return string.Format("{0} {1}, left where {2}", count, single ? "becomes a task" : "become tasks", single ? "it is" : "they are");
					}

					return string.Format("{0} {1}, moved to {2}", count, single ? "becomes a task" : "become tasks", @where.TaskFolder);
				case SweepAction.Archive:
					return string.Format("{0} archived, moved to {1}", count, archive);
				case SweepAction.LinkToTaskOrMeeting:
					return string.Format("{0} linked to a task or meeting, moved to {1}", count, archive);
				case SweepAction.MarkComplete:
					return string.Format("{0} completed, moved to {1}", count, archive);
				case SweepAction.CompleteThreadTask:
					return string.Format("{0} completing {1} task, moved to {2}", count, single ? "its" : "their", archive);
				case SweepAction.HandTaskBack:
					return string.Format("{0} handing {1} task back to you, moved to {2}", count, single ? "its" : "their", archive);
				case SweepAction.Delete:
					return string.Format("{0} deleted, moved to {1}", count, @where.DeletedItems);
				default:
					return count.ToString() + " " + DescribeApplied(action);
			}
		}

		// Describes what an action does to the messages it is applied to.
		private static string DescribeApplied(SweepAction action)
		{
			// Wording follows DescribeDestination's default case (count, a space, then this text);
			// any action not listed reads "with nothing to do".
			switch (action)
			{
				case SweepAction.CreateTask:
					return "to become tasks";
				case SweepAction.Archive:
					return "archived";
				case SweepAction.LinkToTaskOrMeeting:
					return "filed under a task or a meeting";
				case SweepAction.MarkComplete:
					return "completed";
				case SweepAction.CompleteThreadTask:
					return "completing their thread's task";
				case SweepAction.HandTaskBack:
					return "handing their task back to you";
				case SweepAction.Hold:
					return "held";
				case SweepAction.Delete:
					return "deleted";
				case SweepAction.LeaveInInbox:
					return "left in the inbox";
				default:
					return "with nothing to do";
			}
		}

		// Reloads the suggestions and the account counts when the user clicks refresh.
		private async void RefreshButton_Click(object sender, RoutedEventArgs e)
		{
			// Suggestions are reloaded first and the account counts only after that load
			// completes.
			await _triageViewModel.LoadSuggestionsAsync();
			await _triageViewModel.RefreshAccountCountsAsync();
		}

		// Handle the Triage account combo selection changed.
		private async void TriageAccountCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Only a selected TriageAccountViewModel causes a switch; any other selection is
			// ignored.
			if (!(sender is ComboBox combo) || !(combo.SelectedItem is TriageAccountViewModel account))
			{
				return;
			}

            await SwitchTriageAccountAsync(account);
        }

		// Points the sweep at another account's inbox and reloads it.
		private async Task SwitchTriageAccountAsync(TriageAccountViewModel account)
		{
			TriageViewModel triage = _triageViewModel;
			// Choosing the account that is already current does nothing.
			if (triage == null || account.IsCurrent)
			{
				return;
			}

			// A switch is refused while the sweep still holds decisions for the current inbox.
			if (triage.HasDecisions)
			{
				MessageBox.Show(this, "Smart Sweep is still applying messages in this inbox. Switch account once it has finished.", "Smart Sweep", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			(string FolderEntryId, string StoreId)? inbox = Planner.Singleton?.GetInboxFolder(account.AccountEntryId);
			// A missing planner singleton, a missing inbox or an empty folder id all lead to the
			// same message.
			if (!inbox.HasValue || string.IsNullOrEmpty(inbox.Value.FolderEntryId))
			{
				MessageBox.Show(this, "Unable to locate the Inbox for that account.", "Smart Sweep", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			try
			{
				// The target folder is set before loading, the first row is activated and focused
				// after the load, and the counts refresh last; an exception at any step is logged
				// and reported, and the remaining steps are skipped.
				triage.SetTargetFolder(inbox.Value.FolderEntryId, inbox.Value.StoreId);
				await triage.LoadSuggestionsAsync();
				triage.ActivateFirstRow();
				FocusTriageContent();
				await triage.RefreshAccountCountsAsync();
			}
			catch (Exception exception)
			{
				Logger.LogError("Triage: failed to switch account.", exception);
				MessageBox.Show(this, "Unable to open that inbox: " + exception.Message, "Smart Sweep", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		// Handle the Triage busy changed.
		private void Triage_BusyChanged(object sender, bool isBusy)
		{
			_triageBusy = isBusy;
			// The refresh and archive-older buttons are disabled while busy; each is checked for
			// null first.
			if (TriageRefreshButton != null) TriageRefreshButton.IsEnabled = !isBusy;
			if (TriageArchiveOlderButton != null) TriageArchiveOlderButton.IsEnabled = !isBusy;
			SyncTriageCursor();
		}

		// Shows the wait cursor while the sweep is busy and on screen.
		private void SyncTriageCursor()
		{
			// The wait cursor is shown only while busy and on the triage view. It is cleared only
			// if the override is still the wait cursor, so any other override is left alone.
			if (_triageBusy && _viewModel?.Weighting == AgendaWeighting.Triage)
			{
				Mouse.OverrideCursor = Cursors.Wait;
				return;
			}

			if (Mouse.OverrideCursor == Cursors.Wait)
			{
				Mouse.OverrideCursor = null;
			}
		}

		// Handle the Triage error reported.
		private void Triage_ErrorReported(object sender, string message)
		{
			MessageBox.Show(this, message, "Smart Sweep", MessageBoxButton.OK, MessageBoxImage.Hand);
		}

		// Handle the Triage notice reported.
		private void Triage_NoticeReported(object sender, string message)
		{
			MessageBox.Show(this, message, "Smart Sweep", MessageBoxButton.OK, MessageBoxImage.Information);
		}

		// Handle the Triage view refresh requested.
		private void Triage_ViewRefreshRequested(object sender, EventArgs e)
		{
			// On the triage view the override cursor is cleared on any view refresh, whatever the
			// busy state.
			if (_viewModel.Weighting == AgendaWeighting.Triage)
			{
				Mouse.OverrideCursor = null;
			}
		}

        // Handle a row choice click.
		private void TriageChoice_Click(object sender, RoutedEventArgs e)
		{
			// The row must come from the element's Tag, because its DataContext holds the choice.
			// Only ActionOption payloads change the row; any other payload is ignored, but the
			// click is still marked handled.
			if (!(sender is FrameworkElement element) || !(element.DataContext is TriageRowChoice choice) || !(element.Tag is SweepSuggestionViewModel viewModel))
			{
				return;
			}

			if (choice.Payload is TriageViewModel.ActionOption actionOption)
			{
				viewModel.SelectedActionOption = actionOption;
			}
			e.Handled = true;
		}

        // Handle the Triage waiting changed.
		private void Triage_WaitingChanged(object sender, int waiting)
		{
			// The waiting count updates the triage badge and the mail sweep count. The mail totals
			// refresh is started without being awaited.
			_viewModel?.UpdateTriageBadge(waiting);
			UpdateMailSweepCount();
			if (_viewModel != null)
			{
				_ = _viewModel.MailView?.RefreshTotalsAsync() ?? Task.CompletedTask;
			}
		}


		// Handle the Archive training Button click.
		private void ArchiveTrainingButton_Click(object sender, RoutedEventArgs e)
		{
			// Training needs both the planner and the sweep model; the planner starts first, then
			// the view model.
			if (Planner.Singleton == null || _triageViewModel == null)
			{
				return;
			}

			Planner.Singleton.StartArchiveSweepTraining();
			_triageViewModel.StartArchiveTraining();
		}

        // Handle the Archive training Settings click.
		private void ArchiveTrainingSettings_Click(object sender, RoutedEventArgs e)
		{
			AccountConfigurationHelper.ShowSettingsDialog(this, "Email", false);
			// The archive-training notice is refreshed after the settings dialog call returns.
			_triageViewModel?.RefreshArchiveTrainingNotice();
		}
    }
}
