/*
 * Keeps the Day Plan window's timeline, details cards and no-plan message in step with the planner
 * and the replan coordinator. Buttons, hyperlinks and NavigateTo all end up in RefreshAgenda or
 * GoToAppointmentAsync, which await the view model's Refresh and then reapply plan availability,
 * the current-time button and the scroll position. A few flags decide what is visible through
 * ApplyPlanAvailability and SetNoPlanState: _waitingForInitialPlan, _hasDisplayedPlan,
 * _isReplanInProgress and _isReplanOverlayActive. Closing normally only hides the window, and
 * ForceClose must set _allowClose and detach the static coordinator handlers before the real
 * Close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;
using MyPA.Agenda;
using MyPA.Contacts;
using MyPA.Licensing;
using MyPA.Planning;
using MyPA.Tasks;
using MyPACore.Properties;

namespace MyPA;

/// <summary>Window that shows a modern agenda visualization for the current day plan.</summary>
public partial class AgendaWindow : ModernWindow, ITaskMenuHost
{
	/// <summary>
	/// Clears the plan and puts the view back into the state it has before any plan exists.
	/// </summary>
	private void ClearAllButton_Click(object sender, RoutedEventArgs e)
	{
		Planner? planner = Planner.Singleton;
		if ((object?)planner == null)
		{
			return;
		}
		// Replanning stays suspended only while Clear runs, so the clear does not start an
		// automatic replan; the coordinator is then told a manual replan is required.
		using (ReplanCoordinator.SuspendReplanning())
		{
			planner!.Clear();
		}
		ReplanCoordinator.RequireManualReplan();
		_viewModel.ResetLoadedDays();
		// With these flags the later ApplyPlanAvailability hides the timeline and shows the
		// no-plan message: HasPlanDataAvailable is false because a manual replan is required, so
		// hideContent is true and showNoPlan is true.
		_waitingForInitialPlan = true;
		_hasDisplayedPlan = false;
		DateTime date = _viewModel.SelectedDate;
		string id = _viewModel.SelectedBlock?.Appointment?.Id ?? _initialAppointmentId;
		// The refresh scrolls to the current time only when the selected day is today.
		bool prefer = date.Date == DateTime.Today;
		UiThread.Observe(RefreshAgenda(date, id, false, prefer, AgendaRefreshScope.Everything), "refreshing the agenda");
	}

	/// <summary>
	/// Marks the event handled so it stops routing. The link comes from the event's Uri, or failing
	/// that from the bound view model's Url. Shell execute lets the system pick the program that
	/// opens the link.
	/// </summary>
	private void TaskHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
	{
		if (e != null)
		{
			e.Handled = true;
		}
		string target = null;
		if ((object?)e?.Uri != null)
		{
			target = e.Uri!.AbsoluteUri;
		}
		else if (sender is Hyperlink { DataContext: AgendaTaskHyperlinkViewModel viewModel })
		{
			target = viewModel.Url;
		}
		if (!string.IsNullOrEmpty(target))
		{
			try
			{
				Mouse.OverrideCursor = Cursors.Wait;
				ProcessStartInfo psi = new ProcessStartInfo(target) { UseShellExecute = true };
				Process.Start(psi);
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "Unable to open link: " + ex.Message, "MyPA", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
			finally
			{
				// The wait cursor is reset even when starting the process throws.
				Mouse.OverrideCursor = null;
			}
		}
	}

	/// <summary>
	/// Only a Hyperlink bound to an attachment view model is handled. TryOpen returning false shows
	/// a message; exceptions from TryOpen are not caught here, and only the cursor reset is
	/// guaranteed.
	/// </summary>
	private void AttachmentHyperlink_Click(object sender, RoutedEventArgs e)
	{
		if (e != null)
		{
			e.Handled = true;
		}
		if (!(sender is Hyperlink { DataContext: AgendaTaskAttachmentViewModel viewModel }))
		{
			return;
		}
		try
		{
			Mouse.OverrideCursor = Cursors.Wait;
			if (!viewModel.TryOpen())
			{
				MessageBox.Show(this, "Unable to open the attachment.", "Day Plan", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
		}
		finally
		{
			Mouse.OverrideCursor = null;
		}
	}

	private void OpenInOutlookButton_Click(object sender, RoutedEventArgs e)
	{
		Planner? planner = Planner.Singleton;
		if ((object?)planner == null)
		{
			return;
		}
		// Falls back to today when the view model is null.
		DateTime date = _viewModel?.SelectedDate ?? DateTime.Today;
		planner!.SwitchToDate(date);
	}

	/// <summary>
	/// Restores the saved tab, parsed case-insensitively. Any value that does not parse, and any
	/// exception while reading the setting, gives the Day tab.
	/// </summary>
	private static AgendaWeighting ReadLastTab()
	{
		try
		{
			if (Enum.TryParse<AgendaWeighting>(Settings.Default.PlannerLastTab, ignoreCase: true, out var saved))
			{
				return saved;
			}
		}
		catch (Exception ex)
		{
			Logger.LogVerbose("Could not read the Planner's last tab: " + ex.Message);
		}
		return AgendaWeighting.Day;
	}

	private void PersistLastTab()
	{
		if (_viewModel == null)
		{
			return;
		}
		try
		{
			Settings settings = Settings.Default;
			// Stores the enum name, which is the form ReadLastTab parses back. Save failures are
			// logged and otherwise ignored.
			settings.PlannerLastTab = _viewModel!.Weighting.ToString();
			settings.Save();
		}
		catch (Exception ex)
		{
			Logger.LogVerbose("Could not save the Planner's tab: " + ex.Message);
		}
	}

	/// <summary>The day the Day Plan shows, for the appointment ribbon.</summary>
	public DateTime CurrentDate => _viewModel.SelectedDate;

	/// <summary>The appointment selected in the Day Plan, if any.</summary>
	public string? CurrentAppointmentId => _viewModel.SelectedBlock?.Appointment?.Id;

	/// <summary>
	/// A request with no appointment and either no date or a date at midnight is a plain day
	/// change, so it only refreshes. Any appointment id, or a date such as 14:30 that carries a
	/// time, goes through GoToAppointmentAsync.
	/// </summary>
	public void NavigateTo(DateTime? date, string? appointmentId)
	{
		if (string.IsNullOrEmpty(appointmentId) && (!date.HasValue || date.Value.TimeOfDay <= TimeSpan.Zero))
		{
			bool preferCurrentWhenToday = date.HasValue && date.Value.Date == DateTime.Today;
			UiThread.Observe(RefreshAgenda(date, appointmentId, false, preferCurrentWhenToday, AgendaRefreshScope.Everything), "refreshing the agenda");
		}
		else
		{
			UiThread.Observe(GoToAppointmentAsync(date, appointmentId), "opening an appointment in the Day Plan");
		}
	}
	
	/// <summary>
	/// Forces the Day tab. When the date has a time of day, it also asks the view model to prefer
	/// the block near that time before refreshing.
	/// </summary>
	private async Task GoToAppointmentAsync(DateTime? date, string? appointmentId)
	{
		if ((object?)_viewModel == null)
		{
			return;
		}
		_viewModel.Weighting = AgendaWeighting.Day;
		if (date.HasValue)
		{
			DateTime value = date.Value;
			if (value.TimeOfDay > TimeSpan.Zero)
			{
				_viewModel.PreferBlockNear(date);
			}
		}
		// preferCurrentTime true makes RefreshAgenda drop the kept scroll position and follow only
		// the given appointment id.
		await RefreshAgenda(date, appointmentId, false, preferCurrentTime: true, AgendaRefreshScope.Everything);
		AgendaBlockViewModel block = _viewModel.SelectedBlock;
		if (block != null)
		{
			// Clears the pending flag so a later SelectedBlock change does not scroll to the
			// current time and override this block scroll. Background priority lets layout run
			// first, so CanvasTop and the viewport height are current.
			_pendingScrollToCurrentTime = false;
			await Dispatcher.InvokeAsync(() =>
			{
				ScrollBlockIntoView(block!);
			}, DispatcherPriority.Background);
		}
	}

	/// <summary>
	/// Unless ForceClose has run, closing is cancelled and the window is only hidden, so the same
	/// instance can be shown again. Leaving the Triage tab this way marks its items seen, and the
	/// planner activity is ended.
	/// </summary>
	protected override void OnClosing(CancelEventArgs e)
	{
		if (!_allowClose)
		{
			e.Cancel = true;
			if ((object?)_viewModel != null && _viewModel!.Weighting == AgendaWeighting.Triage)
			{
				_viewModel!.Triage?.MarkAllSeen();
			}
			_viewModel?.Triage?.ClearApplyOutcome();
			EndPlannerActivity();
			Hide();
		}
		else
		{
			base.OnClosing(e);
		}
	}
	
	public void ForceClose()
	{
		// Must be set before Close, otherwise OnClosing cancels the close again.
		_allowClose = true;
		UnhookReplanEvents();
		if (_viewModel != null)
		{
			_viewModel!.PropertyChanged -= ViewModel_PropertyChanged;
			_viewModel!.BlockRevealRequested -= ViewModel_BlockRevealRequested;
			_viewModel!.BusyChanged -= ViewModel_BusyChanged;
		}
		if (_currentTimeTimer != null)
		{
			_currentTimeTimer!.Stop();
			_currentTimeTimer!.Tick -= CurrentTimeTimer_Tick;
		}
		// The coordinator events are static, so leaving these handlers attached would keep the
		// closed window reachable.
		ReplanCoordinator.CurrentDateChanged -= ReplanCoordinator_CurrentDateChanged;
		ReplanCoordinator.LocalClockShifted -= ReplanCoordinator_LocalClockShifted;
		Close();
	}

	private Task RefreshAgendaAfterMiniReplanAsync(DateTime currentDate, string appointmentId, bool preferCurrent)
	{
		// A mini replan refreshes only the plan, without dimming the content.
		return RefreshAgenda(currentDate, appointmentId, false, preferCurrent, AgendaRefreshScope.PlanOnly);
	}

	private async Task RefreshAgenda(DateTime? preferredDate, string? preferredAppointmentId, bool showProgress = false, bool preferCurrentTime = false, AgendaRefreshScope scope = AgendaRefreshScope.Everything)
	{
		// The whole refresh is skipped when DeferRefreshWhileBusy returns true.
		if (!DeferRefreshWhileBusy())
		{
		double originalOpacity = 1.0;
		bool dimmedForRefresh = false;
		// If the target date hasn't been explicitly chosen, or it matches our current date,
		// we keep staying in place. Explicitly chosen days reset the scroll.
		bool keepPlace = (!preferredDate.HasValue || preferredDate.Value.Date == _viewModel.SelectedDate.Date) && !preferCurrentTime;
		// The scroll offset is captured before the refresh replaces the timeline.
		double oldScroll = (keepPlace && TimelineScrollViewer != null) ? TimelineScrollViewer.VerticalOffset : 0.0;
		// When keeping place, the explicit id wins, otherwise the current selection is kept. When
		// not keeping place, only the explicit id is followed, and it may be null.
		string stayWithAppointmentId = !keepPlace
			? preferredAppointmentId!
			: preferredAppointmentId ?? _viewModel.SelectedBlock?.Appointment?.Id;
		if (keepPlace)
		{
			// Asks the view model to reselect the block at the current selection's start time
			// after the rebuild.
			_viewModel.PreferBlockNear(_viewModel.SelectedBlock?.Start);
		}
		try
		{
			// Dims only when progress is requested and nothing else has dimmed the content
			// already.
			if (showProgress && !_isContentDimmed && ContentGrid != null)
			{
				originalOpacity = ContentGrid.Opacity;
				ContentGrid.Opacity = DimmedContentOpacity;
				dimmedForRefresh = true;
			}
			// Set before the await so that a SelectedBlock change raised during Refresh sees it.
			_pendingScrollToCurrentTime = preferCurrentTime;
			await _viewModel.Refresh(preferredDate, stayWithAppointmentId, preferCurrentTime, scope);
			_viewModel.UpdateCurrentTimeIndicator(DateTime.Now);
			ApplyPlanAvailability();
			UpdateCurrentTimeButtonVisibility();
			// An offset of 0 needs no restoring, since a fresh timeline already starts at the top.
			if (keepPlace && oldScroll > 0.0)
			{
				RestoreTimelineOffset(oldScroll);
			}
			RedrawRangeSelection();
		}
		finally
		{
			// Opacity is restored only if the content was dimmed here and has not since been
			// dimmed by other code.
			if (dimmedForRefresh && !_isContentDimmed && ContentGrid != null)
			{
				ContentGrid.Opacity = originalOpacity;
			}
		}
		}
	}

	/// <summary>
	/// Brings _detailsItems into line with the block's items in place, position by position. A
	/// different instance is assigned in place when CanReuseCard allows it, or removed and
	/// reinserted otherwise. Extra entries are then trimmed from the end and missing ones appended.
	/// For example, with 5 current and 3 incoming items, 3 are reconciled and 2 removed; a null
	/// block empties the list.
	/// </summary>
	private void SyncDetailsItems(AgendaBlockViewModel? block)
	{
		IList<AgendaBlockItemViewModel> source = (IList<AgendaBlockItemViewModel>)block?.Items ?? Array.Empty<AgendaBlockItemViewModel>();
		int shared = Math.Min(_detailsItems.Count, source.Count);
		for (int i = 0;
			i < shared;
			i++)
		{
			AgendaBlockItemViewModel current = _detailsItems[i];
			AgendaBlockItemViewModel incoming = source[i];
			if (!object.ReferenceEquals(current, incoming))
			{
				if (CanReuseCard(current, incoming))
				{
					_detailsItems[i] = incoming;
				}
				else
				{
					_detailsItems.RemoveAt(i);
					_detailsItems.Insert(i, incoming);
				}
			}
		}
		while (_detailsItems.Count > source.Count)
		{
			_detailsItems.RemoveAt(_detailsItems.Count - 1);
		}
		for (int j = _detailsItems.Count; j < source.Count; j++)
		{
			_detailsItems.Add(source[j]);
		}
	}

	/// <summary>
	/// A card can be reused only when both items exist and agree on IsDoneToday and TimerPulses; a
	/// null on either side means no reuse.
	/// </summary>
	private static bool CanReuseCard(AgendaBlockItemViewModel? old, AgendaBlockItemViewModel? next)
	{
		if (old != null && next != null)
		{
			return old!.IsDoneToday == next!.IsDoneToday && old!.TimerPulses == next!.TimerPulses;
		}
		return false;
	}

	/// <summary>
	/// The items are synced even when DetailsList is null; only the timing and logging need the
	/// list.
	/// </summary>
	private void FillAndTimeDetails(AgendaBlockViewModel block)
	{

		CardList list = DetailsList;
		Stopwatch watch = Stopwatch.StartNew();
		SyncDetailsItems(block);
		long filledMs = watch.ElapsedMilliseconds;
		if (list == null)
		{
			return;
		}
		UpdateLayout();
		long laidOutMs = watch.ElapsedMilliseconds;
		// Stays -1 in the log if the Render-priority callback has not run before the log is
		// written.
		long renderedMs = -1L;
		Dispatcher.BeginInvoke((Action)delegate
		{
			renderedMs = watch.ElapsedMilliseconds;
		}, DispatcherPriority.Render);
		Dispatcher.BeginInvoke((Action)delegate
		{
			watch.Stop();
			// Counts the containers actually generated, which can be fewer than the items when the
			// list virtualizes.
			int materialised = 0;
			ItemContainerGenerator generator = list.ItemContainerGenerator;
			for (int index = 0; index < list.Items.Count; index++)
			{
				if (generator.ContainerFromIndex(index) != null)
				{
					materialised++;
				}
			}
			Logger.LogInfo($"Day Plan: '{block?.Title}' - {list.Items.Count} card(s), {materialised} on screen, " + $"filled in {filledMs}ms, laid out in {laidOutMs}ms, " + $"rendered in {renderedMs}ms, settled in {watch.ElapsedMilliseconds}ms.");
		}, DispatcherPriority.ContextIdle);
	}

	/// <summary>
	/// ScrollToVerticalOffset is limited by the current extent, so a large offset cannot be reached
	/// until the timeline has laid out. The handler scrolls again on each layout pass, unhooking
	/// once ScrollableHeight is within 0.5 of the offset or after OffsetRestoreAttempts passes. For
	/// example, with an offset of 600 and a scrollable height of 400, the first scroll stops at
	/// 400, and the next pass that reports 600 lands there and unhooks.
	/// </summary>
	private void RestoreTimelineOffset(double offset)
	{
		ScrollViewer viewer = TimelineScrollViewer;
		if (viewer == null || offset <= 0.0)
		{
			return;
		}
		int attempts = 0;
		EventHandler onLayout = null;
		onLayout = delegate
		{
			attempts++;
			if (viewer!.ScrollableHeight + 0.5 >= offset || attempts >= OffsetRestoreAttempts)
			{
				viewer!.LayoutUpdated -= onLayout;
				viewer!.ScrollToVerticalOffset(offset);
			}
		};
		viewer.LayoutUpdated += onLayout;
		viewer.ScrollToVerticalOffset(offset);
	}
	
	private void StartCurrentTimeTimer()
	{
		// The indicator is updated at once rather than waiting for the first tick; the timer is
		// started only if it is not already running.
		_viewModel.UpdateCurrentTimeIndicator(DateTime.Now);
		if (_currentTimeTimer != null && !_currentTimeTimer!.IsEnabled)
		{
			_currentTimeTimer!.Start();
		}
	}

	private void ReplanCoordinator_LocalClockShifted(TimeSpan shift)
	{
		// Coordinator events may come from another thread, so the shift is applied on the
		// dispatcher. Nothing is queued once dispatcher shutdown has begun.
		if (Dispatcher != null && !Dispatcher.HasShutdownStarted)
		{
			Dispatcher.BeginInvoke((Action)delegate
			{
				_viewModel?.FollowClockShift(shift);
			});
		}
	}

	private void ReplanCoordinator_CurrentDateChanged(object? sender, EventArgs e)
	{
		if (Dispatcher != null && !Dispatcher.HasShutdownStarted && !Dispatcher.HasShutdownFinished)
		{
			// Today is captured when the event fires. ApplyPlanAvailability runs only if the date
			// is still the same when the queued callback runs, and nothing runs once the window is
			// closed.
			DateTime rolledTo = DateTime.Today;
			Dispatcher.BeginInvoke((Action)delegate
			{
				if (!_isClosed)
				{
					new DayRollover { window = this, today = rolledTo }.Apply();
					if (rolledTo == DateTime.Today)
					{
						ApplyPlanAvailability();
					}
					UpdateCurrentTimeButtonVisibility();
				}
			});
		}
	}
	
	/// <summary>
	/// Each tick refreshes the time line, the replan pause, any stale overlay, the last-updated
	/// text and the current-time button.
	/// </summary>
	private void CurrentTimeTimer_Tick(object sender, EventArgs e)
	{
		DateTime now = DateTime.Now;
		_viewModel.UpdateCurrentTimeIndicator(now);
		_viewModel.SetReplanPause(ReplanCoordinator.CurrentPause(now));
		ClearStaleReplanOverlay();
		_viewModel.RefreshLastUpdatedDisplay();
		UpdateCurrentTimeButtonVisibility();
	}
	
	private void InitializeInitialPlanState()
	{
		// A null planner compares as not greater than zero, so it is treated as having no plan.
		if (Planner.Singleton?.ScheduledTaskCount > 0)
		{
			_hasDisplayedPlan = true;
		}
		else
		{
			_waitingForInitialPlan = true;
			// All three containers, including the no-plan message, are collapsed, so nothing shows
			// until a plan arrives or ApplyPlanAvailability decides otherwise.
			HideContentForInitialPlan();
		}
	}
	
	private void HideContentForInitialPlan()
	{
		if (TimelineContainer != null)
		{
			TimelineContainer!.Visibility = Visibility.Collapsed;
		}
		if (DetailsContainer != null)
		{
			DetailsContainer!.Visibility = Visibility.Collapsed;
		}
		if (NoPlanMessageContainer != null)
		{
			NoPlanMessageContainer!.Visibility = Visibility.Collapsed;
		}
	}

	/// <summary>
	/// Each group is removed only if its flag says it was hooked, and the flags are cleared, so
	/// repeated calls do nothing. The planner flag is cleared even when Planner.Singleton is null.
	/// </summary>
	private void UnhookReplanEvents()
	{
		if (_eventsHooked)
		{
			ReplanCoordinator.ReplanStarting -= ReplanCoordinator_ReplanStarting;
			ReplanCoordinator.ReplanCompleted -= ReplanCoordinator_ReplanCompleted;
			ReplanCoordinator.ReplanFailed -= ReplanCoordinator_ReplanFailed;
			ReplanCoordinator.ReplanPendingChanged -= ReplanCoordinator_ReplanPendingChanged;
			ReplanCoordinator.HealthChanged -= ReplanCoordinator_HealthChanged;
			MyPA.Licensing.LicenseManager.LicenseStateChanged -= LicenseManager_LicenseStateChanged;
			_eventsHooked = false;
		}
		if (_planHooked)
		{
			Planner? planner = Planner.Singleton;
			if ((object?)planner != null)
			{
				planner!.PlanChanged -= Planner_PlanChanged;
				planner!.LinkedAppointmentsChanged -= Planner_LinkedAppointmentsChanged;
				planner!.CategoriesRefreshed -= Planner_CategoriesRefreshed;
			}
			_planHooked = false;
		}
		if (_storeHooked)
		{
			PlanningStore? store = Planner.Singleton?.Store;
			if ((object?)store != null)
			{
				store!.Changed -= PlanningStore_Changed;
			}
			_storeHooked = false;
		}
		UnhookTimesheet();
		_ingestSettleTimer?.Stop();
	}

	/// <summary>
	/// An unfrozen brush is copied with CloneCurrentValue, which takes its current animated values.
	/// A frozen brush is copied with Clone, which gives a modifiable copy.
	/// </summary>
	private static Brush? CloneBrush(Brush? brush)
	{
		if (brush == null)
		{
			return null;
		}
		if (!brush!.IsFrozen)
		{
			return brush!.CloneCurrentValue();
		}
		return brush!.Clone();
	}
	
	/// <summary>
	/// When a plan is ready, the waiting state ends for good. When no plan is ready and no replan
	/// is running, the view goes back to waiting. Content is hidden outright only until a plan has
	/// been shown once, and the no-plan message is held back while a replan or its overlay is
	/// active. For example, on first open with a replan running, hideContent is true and showNoPlan
	/// is false, so everything stays collapsed.
	/// </summary>
	private void ApplyPlanAvailability()
	{
		if (TimelineContainer == null || DetailsContainer == null || NoPlanMessageContainer == null)
		{
			return;
		}
		bool planReady = HasPlanDataAvailable();
		if (planReady)
		{
			_waitingForInitialPlan = false;
			_hasDisplayedPlan = true;
		}
		else if (!_isReplanInProgress)
		{
			_waitingForInitialPlan = true;
		}
		bool hideContent = !_hasDisplayedPlan && _waitingForInitialPlan && !planReady;
		bool showNoPlan = !_isReplanInProgress && !_isReplanOverlayActive && !planReady && (_hasDisplayedPlan || _waitingForInitialPlan);
		SetNoPlanState(showNoPlan, hideContent);
	}
	
	/// <summary>
	/// A required manual replan wins. Next, an account that cannot plan shows its headline and
	/// detail on two lines. Otherwise the view reports that planning is in progress.
	/// </summary>
	private string NoPlanMessage()
	{
		if (ReplanCoordinator.IsManualReplanRequired)
		{
			return NoPlanClearedMessage;
		}
		PlanningReadiness readiness = AccountConfigurationHelper.GetReadiness();
		if (!readiness.CanPlan)
		{
			return readiness.Headline + "\n" + readiness.Detail;
		}
		return NoPlanInProgressMessage;
	}

	/// <summary>
	/// Does nothing unless all three containers exist. Content is visible only when neither flag is
	/// set, and the message text is refreshed on every call even while it is hidden.
	/// </summary>
	private void SetNoPlanState(bool showNoPlan, bool hideContent = false)
	{
		if (TimelineContainer != null && DetailsContainer != null && NoPlanMessageContainer != null)
		{
			bool showContent = !hideContent && !showNoPlan;
			TimelineContainer!.Visibility = (showContent ? Visibility.Visible : Visibility.Collapsed);
			DetailsContainer!.Visibility = (showContent ? Visibility.Visible : Visibility.Collapsed);
			NoPlanMessageContainer!.Visibility = (showNoPlan ? Visibility.Visible : Visibility.Collapsed);
			if (NoPlanMessageTextBlock != null)
			{
				NoPlanMessageTextBlock!.Text = NoPlanMessage();
			}
		}
	}
	
	private void SetReplanInProgress(bool isInProgress)
	{
		_isReplanInProgress = isInProgress;
		// The overlay follows the replan flag exactly.
		_isReplanOverlayActive = _isReplanInProgress;
		if (_isReplanInProgress && ReplanOverlayMessage != null)
		{
			ReplanOverlayMessage!.Text = DefaultOverlayMessage;
		}
		UpdateWindowCursor();
		UpdateReplanOverlay(_isReplanInProgress, dimBackground: true);
		if (DateToggleContainer != null)
		{
			DateToggleContainer!.Visibility = Visibility.Visible;
		}
		// While replanning, content is hidden only if no plan has been displayed yet and the view
		// is waiting for one. When the replan ends, visibility is worked out again from the
		// current data.
		if (isInProgress)
		{
			if (_isReplanInProgress)
			{
				bool showOverlayHide = !_hasDisplayedPlan && _waitingForInitialPlan;
				SetNoPlanState(false, showOverlayHide);
			}
		}
		else
		{
			ApplyPlanAvailability();
		}
	}
	
	private bool HasPlanDataAvailable()
	{
		// Blocks already loaded for the current day count as a plan even when a manual replan is
		// required.
		if (_viewModel?.CurrentDay?.Blocks?.Count > 0)
		{
			return true;
		}
		if (ReplanCoordinator.IsManualReplanRequired)
		{
			return false;
		}
		return Planner.Singleton?.ScheduledTaskCount > 0;
	}

	private void HideStartupCurtain()
	{
		StartupCurtainProgress?.Stop();
		if (StartupCurtain != null)
		{
			StartupCurtain!.Visibility = Visibility.Collapsed;
		}
	}

	/// <summary>
	/// Subscribes before Prime so a Rebuilt raised during Prime is not missed, then waits for it at
	/// most ContactsPrimeLimit before opening without the Contact Book. TrySetResult tolerates
	/// repeated Rebuilt events.
	/// </summary>
	private async Task WarmTabsAsync()
	{
		ContactBookViewModel book = _viewModel?.ContactBook;
		if (book != null)
		{
			TaskCompletionSource<bool> landed = new TaskCompletionSource<bool>();
			EventHandler done = delegate
			{
				landed.TrySetResult(result: true);
			};
			book.Rebuilt += done;
			try
			{
				book.Prime();
				if (await Task.WhenAny(landed.Task, Task.Delay(ContactsPrimeLimit)) != landed.Task)
				{
					Logger.LogInfo("Planner opening: the Contact Book had not listed anyone after " + $"{ContactsPrimeLimit.TotalSeconds:0}s; opening without it.");
				}
			}
			finally
			{
				book.Rebuilt -= done;
			}
		}
		if (_viewModel == null || _isClosed)
		{
			return;
		}
		// Layout runs twice around a Background-priority yield, and the second pass is skipped if
		// the window closed meanwhile. Errors are logged, not rethrown, and the warming flag is
		// always cleared.
		_viewModel.SetWarmingTabs(warming: true);
		try
		{
			UpdateLayout();
			await Dispatcher.Yield(DispatcherPriority.Background);
			if (!_isClosed)
			{
				UpdateLayout();
			}
		}
		catch (Exception ex)
		{
			Logger.LogError("Planner opening: could not build the tabs ahead of time.", ex);
		}
		finally
		{
			_viewModel?.SetWarmingTabs(warming: false);
		}
	}

	private void ShowInitialLoadingOverlay()
	{
		// The overlay is shown at most once per window.
		if (!_hasShownInitialOverlay)
		{
			_hasShownInitialOverlay = true;
			if (ReplanOverlayMessage != null)
			{
				ReplanOverlayMessage!.Text = InitialOverlayMessage;
			}
			StartupCurtainProgress?.Start();
			_isReplanOverlayActive = true;
			UpdateWindowCursor();
			UpdateReplanOverlay(true, dimBackground: true);
		}
	}
	
	private void HideInitialLoadingOverlay()
	{
		if (_hasShownInitialOverlay)
		{
			// Deferred to Loaded priority so it runs after the pending layout work.
			Dispatcher.BeginInvoke(HideInitialLoadingOverlayNow, DispatcherPriority.Loaded);
		}
	}

	private void HideInitialLoadingOverlayNow()
	{
		HideStartupCurtain();
		// The overlay stays up if a replan started meanwhile; the startup wait cursor is popped
		// exactly once.
		if (!_isReplanInProgress)
		{
			_isReplanOverlayActive = false;
			UpdateReplanOverlay(false, dimBackground: false);
		}
		if (ReplanOverlayMessage != null)
		{
			ReplanOverlayMessage!.Text = DefaultOverlayMessage;
		}
		if (_initialWaitCursorHeld)
		{
			_initialWaitCursorHeld = false;
			PopWaitCursor();
		}
		UpdateWindowCursor();
		ApplyPlanAvailability();
	}

	/// <summary>
	/// Push and pop stay balanced only if the view model raises busy and not-busy in pairs.
	/// </summary>
	private void ViewModel_BusyChanged(object? sender, bool busy)
	{
		if (busy)
		{
			PushWaitCursor();
		}
		else
		{
			PopWaitCursor();
		}
	}

	private void UpdateWindowCursor()
	{
		bool showWait = _isReplanOverlayActive || _viewModel?.IsDayLoading == true;
		Cursor = (showWait ? Cursors.Wait : null);
	}

	/// <summary>
	/// IsDayLoading and IsNavigatingDay return early. Weighting is handled by two separate blocks,
	/// and both run.
	/// </summary>
	private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		if (string.Equals(e.PropertyName, "IsDayLoading", StringComparison.Ordinal))
		{
			UpdateWindowCursor();
			return;
		}
		if (string.Equals(e.PropertyName, "IsNavigatingDay", StringComparison.Ordinal))
		{
			UpdateDayStripProgress();
			return;
		}
		if (string.Equals(e.PropertyName, "Weighting", StringComparison.Ordinal))
		{
			SyncTriageCursor();
			WeightingChangedForSweep();
			CatchUpDayPlanIfStale();
			PersistLastTab();
		}
		if (string.Equals(e.PropertyName, "CurrentTimeOffset", StringComparison.Ordinal) || string.Equals(e.PropertyName, "ShowCurrentTimeLine", StringComparison.Ordinal))
		{
			Dispatcher.BeginInvoke(UpdateCurrentTimeButtonVisibility, DispatcherPriority.Background);
		}
		if (string.Equals(e.PropertyName, "Weighting", StringComparison.Ordinal))
		{
			ObserveActivity();
		}
		if (string.Equals(e.PropertyName, "CurrentDay", StringComparison.Ordinal))
		{
			Dispatcher.BeginInvoke(RedrawRangeSelection, DispatcherPriority.Loaded);
		}
		if (string.Equals(e.PropertyName, "HighlightedTaskId", StringComparison.Ordinal))
		{
			Dispatcher.BeginInvoke(ScrollPanelsToHighlight, DispatcherPriority.Loaded);
		}
		if (string.Equals(e.PropertyName, "SelectedBlock", StringComparison.Ordinal))
		{
			FillAndTimeDetails(_viewModel.SelectedBlock);
			// The pending scroll is used once. It goes to the selected block, or to the current
			// time when no block is selected and the day is today.
			if (_pendingScrollToCurrentTime)
			{
				_pendingScrollToCurrentTime = false;
				AgendaBlockViewModel block = _viewModel.SelectedBlock;
				Dispatcher.BeginInvoke((Action)delegate
				{
					if (block != null)
					{
						ScrollBlockIntoView(block);
					}
					else if (_viewModel.SelectedDate == DateTime.Today)
					{
						ScrollToTime(DateTime.Now);
					}
				}, DispatcherPriority.Background);
			}
		}
	}

	private void ViewModel_BlockRevealRequested(object? sender, EventArgs e)
	{
		AgendaBlockViewModel block = _viewModel?.SelectedBlock;
		if (block != null)
		{
			Dispatcher.BeginInvoke((Action)delegate
			{
				ScrollBlockIntoView(block);
			}, DispatcherPriority.Background);
		}
	}

	/// <summary>
	/// Centres the block in the viewport: target = top - (viewport - height) / 2. For example, with
	/// top 600, height 100 and viewport 500, the target is 400. Before the viewport has a size, the
	/// block is placed 40 px below the top instead. Negative targets are clamped to 0.
	/// </summary>
	private void ScrollBlockIntoView(AgendaBlockViewModel block)
	{
		if (TimelineScrollViewer != null && block != null)
		{
			double top = block!.CanvasTop;
			double height = block!.CanvasHeight;
			double viewportHeight = TimelineScrollViewer!.ViewportHeight;
			if (double.IsNaN(viewportHeight) || viewportHeight <= 0.0)
			{
				TimelineScrollViewer!.ScrollToVerticalOffset(Math.Max(0.0, top - 40.0));
				return;
			}
			double target = top - (viewportHeight - height) / 2.0;
			if (target < 0.0)
			{
				target = 0.0;
			}
			TimelineScrollViewer!.ScrollToVerticalOffset(target);
		}
	}

	/// <summary>
	/// The timeline uses 2.4 px per minute from the day's start, with the time centred in the
	/// viewport. For example, 09:00 on a day starting at 07:00 is 120 minutes, or 288 px, and a 400
	/// px viewport gives an offset of 88. Times before the start clamp to 0.
	/// </summary>
	private void ScrollToTime(DateTime dateTime)
	{
		if (TimelineScrollViewer != null && _viewModel?.CurrentDay != null)
		{
			AgendaDayViewModel day = _viewModel!.CurrentDay;
			double minutesFromStart = (dateTime - day.StartOfDay).TotalMinutes;
			if (minutesFromStart < 0.0)
			{
				minutesFromStart = 0.0;
			}
			double pixelsFromStart = minutesFromStart * 2.4;
			double viewportHeight = TimelineScrollViewer!.ViewportHeight;
			if (!double.IsNaN(viewportHeight) && viewportHeight > 0.0)
			{
				pixelsFromStart -= viewportHeight / 2.0;
			}
			if (pixelsFromStart < 0.0)
			{
				pixelsFromStart = 0.0;
			}
			TimelineScrollViewer!.ScrollToVerticalOffset(pixelsFromStart);
		}
	}

	/// <summary>
	/// Uses the same arithmetic as ScrollToTime, for the current time, but animates to the result.
	/// </summary>
	private void ScrollToCurrentTimeWithAnimation()
	{
		if (TimelineScrollViewer != null && _viewModel?.CurrentDay != null)
		{
			AgendaDayViewModel day = _viewModel!.CurrentDay;
			double minutesFromStart = (DateTime.Now - day.StartOfDay).TotalMinutes;
			if (minutesFromStart < 0.0)
			{
				minutesFromStart = 0.0;
			}
			double pixelsFromStart = minutesFromStart * 2.4;
			double viewportHeight = TimelineScrollViewer!.ViewportHeight;
			if (!double.IsNaN(viewportHeight) && viewportHeight > 0.0)
			{
				pixelsFromStart -= viewportHeight / 2.0;
			}
			if (pixelsFromStart < 0.0)
			{
				pixelsFromStart = 0.0;
			}
			AnimateScrollTo(pixelsFromStart);
		}
	}

	/// <summary>
	/// ScrollViewer's VerticalOffset cannot be animated, so the window animates its own
	/// ScrollAnimationOffsetProperty with a quadratic ease-out, and the change callback forwards
	/// each value to the viewer.
	/// </summary>
	private void AnimateScrollTo(double target)
	{
		if (TimelineScrollViewer != null)
		{
			DoubleAnimation animation = new DoubleAnimation
			{
				From = TimelineScrollViewer!.VerticalOffset,
				To = target,
				Duration = ScrollToNowAnimationDuration,
				EasingFunction = new QuadraticEase
				{
					EasingMode = EasingMode.EaseOut
				}
			};
			BeginAnimation(ScrollAnimationOffsetProperty, animation);
		}
	}

	private static void OnScrollAnimationOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is AgendaWindow window && (object?)window.TimelineScrollViewer != null)
		{
			window!.TimelineScrollViewer!.ScrollToVerticalOffset((double)e.NewValue);
		}
	}
}
