using MyPA.Agenda;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
namespace MyPA
{
    public partial class AgendaWindow : ModernWindow, Tasks.ITaskMenuHost
    {
        private bool TryGetPlacementKey(ListBox listBox, out PlacementKey key)
        {
            key = default;
            // Callers must check the return value; on false the key is the default value and names
            // no real column.
            if (listBox == null) return false;
            TaskBoardColumn column;
            var tag = listBox.Tag;
            // The tag may hold the enum itself or its name as a string, so both forms are
            // accepted; any other tag means the list is not a board column.
            if (tag is TaskBoardColumn columnTag) { column = columnTag; }
            else if (tag is string tagString
                && Enum.TryParse(tagString, out TaskBoardColumn parsed)) { column = parsed; }
            else { return false; }

            // The group stays null for columns that do not band their cards, so two keys from such
            // a column compare equal whatever card was dropped.
            TaskDueGroup? group = null;
            if (column == TaskBoardColumn.Scheduled || column == TaskBoardColumn.InProgress)
            {
                // Both columns band their cards, so a move that stays
                // inside the same column can still be a real change — it might have
                // been dropped into a different band. The selected card is the one
                // that was just dropped, so its current band is exactly the band the
                // drop landed it in.
                if (listBox.SelectedItem is TaskCardViewModel vm)
                    group = vm.DueGroup;
            }
            key = new PlacementKey(column, group);
            return true;
        }

        // Focus-mode card-body editor for the per-task
        // Time Needed. Only one card body editor is open at a time;
        // when the user toggles a new one we collapse the previous.
        private void EnsureActiveDurationEditor(TaskCardViewModel card)
        {
            // Toggling the same card again leaves the editor open, so the shared editor is not
            // detached and re-attached to the chip it already sits on.
            if (ReferenceEquals(_activeDurationEditor, card)) return;
            if (_activeDurationEditor != null)
                _activeDurationEditor.IsDurationEditing = false;
            // The previous card's shared editor must leave its old
            // popup before it can open on the new chip.
            DetachSharedDurationEditor();
            // The new card becomes the active editor only after the previous one has been closed
            // and the shared editor detached.
            _activeDurationEditor = card;
            // Recomputed on every change so replanning stays held for exactly as long as some
            // duration editor is open.
            UpdateGestureSuspension();
        }

        private void ClearActiveDurationEditor(TaskCardViewModel card)
        {
            // A null card means "close whatever is open"; a specific card closes only when it is
            // the active one, so a late close from a card that has already lost the editor cannot
            // shut the editor on the card that now owns it.
            if (card == null)
            {
                DetachSharedDurationEditor();
                _activeDurationEditor = null;
            }
            else if (ReferenceEquals(_activeDurationEditor, card))
            {
                DetachSharedDurationEditor();
                _activeDurationEditor = null;
            }
            // Runs on every call, including the no-op case, so the suspension always matches
            // whether an editor is open.
            UpdateGestureSuspension();
        }

        private void UpdateGestureSuspension()
        {
            bool shouldHold = _activeDurationEditor != null;
            // At most one suspension token is held at a time: a second open editor reuses the
            // existing one, so replanning is never held twice or released early.
            if (shouldHold && _gestureSuspension == null)
            {
                _gestureSuspension = ReplanCoordinator.SuspendReplanning(false);
            }
            else if (!shouldHold && _gestureSuspension != null)
            {
                // The field is cleared before Dispose runs, so a re-entrant call made during
                // disposal sees no token and does not dispose it a second time.
                var token = _gestureSuspension;
                _gestureSuspension = null;
                token.Dispose();
            }
        }

        private void CreateDragAdorner(IReadOnlyList<TaskCardViewModel> cards)
        {
            // Any earlier preview is removed first, so an empty or null list also clears a stale
            // adorner.
            RemoveDragAdorner();
            if (cards == null || cards.Count == 0)
                return;

            var layer = AdornerLayer.GetAdornerLayer(RootGrid);
            // No adorner layer above the root grid means there is nowhere to draw, so the drag
            // goes ahead without a preview.
            if (layer == null)
                return;

            // When the user drags one of a multi-selection set,
            // we render a group preview that reads "{first title} (+N
            // more)" so the move reads as a group operation rather than
            // a single-card drag with a vague count.
            var firstTitle = cards[0]?.Title ?? string.Empty;
            string label = firstTitle;
            if (cards.Count > 1)
            {
                // With several cards but a blank first title, the label falls back to a plain
                // count. Three cards whose first is titled "Report" read "Report (+2 more)"; three
                // with a blank first title read "3 tasks".
                label = string.IsNullOrWhiteSpace(firstTitle)
                    ? $"{cards.Count} tasks"
                    : $"{firstTitle} (+{cards.Count - 1} more)";
            }

            _dragAdorner = new DragAdorner(RootGrid, label);
            layer.Add(_dragAdorner);
            // The layer is kept beside the adorner because removal has to go through the same
            // layer the adorner was added to.
            _dragAdornerLayer = layer;

            var pos = Mouse.GetPosition(RootGrid);
            // Offset 16 pixels right and down so the preview sits beside the pointer rather than
            // under it.
            _dragAdorner.SetPosition(pos.X + 16, pos.Y + 16);
        }

        private void RemoveDragAdorner()
        {
            if (_dragAdorner != null && _dragAdornerLayer != null)
            {
                _dragAdornerLayer.Remove(_dragAdorner);
            }
            // Both fields are cleared even when nothing was removed, so a half-set pair never
            // lingers.
            _dragAdorner = null;
            _dragAdornerLayer = null;
        }


        // ----- Smart Sweep -------------------------------------------

        private void SweepDateChip_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SweepSuggestionViewModel row) return;
            e.Handled = true;
            var timeline = TargetDateSource.TimelineForAccount(_viewModel?.Triage?.SelectedAccount?.AccountEntryId);
            // The date choices use the timeline of the account selected in the Sweep tab; with no
            // account selected, a null account id is passed through.
            ShowTargetDate(sender as FrameworkElement, row.BuildTargetDateRequest(timeline), row.ApplyTargetDate, PopupPlacement.Below);
        }

        private void SweepDurationChip_Click(object sender, RoutedEventArgs e)
        {
            PopupTrace.Write("Smart Sweep Time needed pressed: " + PopupTrace.Describe(sender) + ", row " + (((sender as FrameworkElement)?.DataContext is SweepSuggestionViewModel) ? "found" : "MISSING"));
            if ((sender as FrameworkElement)?.DataContext is not SweepSuggestionViewModel row) return;
            e.Handled = true;
            var hours = DurationSource.HoursForAccount(_viewModel?.Triage?.SelectedAccount?.AccountEntryId);
            Durations.ShowNeeded((sender as FrameworkElement), new TimeNeededRequest {
                Title = row.Subject,
                Minutes = row.DurationMinutes,
                Target = row.DueDate,
                Hours = hours,
                Now = DateTime.Now
            }, (minutes) => row.DurationMinutes = Math.Max(1, minutes), PopupPlacement.Below);
        }

        private void SweepSpentChip_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not SweepSuggestionViewModel row) return;
            e.Handled = true;
            // This task's own logged work, which the popup compares as a share of
            // the working day and of what the task needs.
            var hours = DurationSource.HoursForAccount(_viewModel?.Triage?.SelectedAccount?.AccountEntryId);
            Durations.ShowSpent(sender as FrameworkElement, new TimeSpentRequest {
                Title = row.Subject,
                Minutes = row.SpentMinutesResolved,
                MeasuredMinutes = row.MeasuredMinutes,
                DayMinutes = Tasks.WorkingDay.AverageMinutes(hours)
            }, row.SetSpent);
        }


        // Sweep ships a task along with the email, so it offers a ranked
        // task/appointment list to link to. Null means the user backed out.
        private LinkChoice PickTaskForSweep(SweepSuggestion suggestion)
        {
            var planner = Planner.Singleton;
            // Null here is the same result as the user backing out, so no link is made.
            if (planner == null || suggestion == null) return null;

            var context = new TaskLinkContext();
            context.Subjects.Add(suggestion.Subject ?? string.Empty);
            context.AboutMeeting = suggestion.MeetingStart != null;
            foreach (var person in suggestion.People ?? Array.Empty<Contacts.ContactRef>())
            {
                // People with no key are skipped, so blank entries never count as matches in the
                // ranking.
                if (!string.IsNullOrEmpty(person?.Key)) context.PeopleKeys.Add(person.Key);
            }
            foreach (var key in suggestion.ThreadLinkedTaskKeys) context.LinkedTaskKeys.Add(key);
            foreach (var key in suggestion.ThreadLinkedAppointmentKeys) context.LinkedAppointmentKeys.Add(key);

            var snapshot = planner.Store?.Snapshot();
            var now = DateTime.Now;
            var rankedTasks = Tasks.TaskLinkRanking.Rank(snapshot?.Tasks ?? Array.Empty<OutlookTask>(),
                context, suggestion.StoreId, new[] { suggestion.EntryId }, now);
            var rankedAppointments = Tasks.AppointmentLinkRanking.Rank(snapshot?.Appointments ?? Array.Empty<OutlookAppointment>(),
                context, suggestion.StoreId, now);
            // A dialog with nothing to pick from is never shown; the user is told why and nothing
            // is linked.
            if (rankedTasks.Count == 0 && rankedAppointments.Count == 0)
            {
                MessageBox.Show(this, "There are no open tasks or upcoming appointments in this mailbox to link to.",
                    "Smart Sweep", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }

            var dialog = new LinkToTaskWindow(rankedTasks, rankedAppointments,
                "Which task or appointment is this email about?", offerTime: false,
                preferAppointments: context.AboutMeeting || context.LinkedAppointmentKeys.Count > 0) { Owner = this };
            // Anything but an explicit OK, including closing the window, returns null.
            return dialog.ShowDialog() == true ? dialog.Choice : null;
        }


        private TriageViewModel _triageViewModel => _viewModel?.Triage;

        private TriageViewModel EnsureTriage(string folderEntryId, string storeId)
        {
            var triage = _viewModel.Triage;
            // The triage model is built once and then reused; later calls only retarget its
            // folder, so the handlers below are subscribed exactly once.
            if (triage == null)
            {
                triage = new TriageViewModel(Planner.Singleton, Dispatcher, folderEntryId, storeId);
                triage.ErrorReported += Triage_ErrorReported;
                triage.NoticeReported += Triage_NoticeReported;
                triage.BusyChanged += Triage_BusyChanged;
                triage.ViewRefreshRequested += Triage_ViewRefreshRequested;
                triage.SweepApplied += Triage_SweepApplied;
                // Count changes come through as an event so this pane sees them
                // without poking at every message the controller acts on.
                triage.WaitingChanged += Triage_WaitingChanged;
                triage.MeetingDisrupted += Triage_MeetingDisrupted;
                // The preview follows the main window's Document / Below / Hide
                // setting rather than a separate one.
                triage.PropertyChanged += Triage_PropertyChangedForReading;
                triage.TaskLinkPicker = PickTaskForSweep;
                // Archiving reports what it did, and the stated time goes into the
                // measured measure.
                triage.EmailMinutesStated += (s, minutes) => AttributeEmailMinutes(minutes);
                // The two static subscriptions below outlive the window, so DetachTriage has to
                // remove them when the window goes.
                _viewModel.AttachTriage(triage);
                ReplanCoordinator.InboxReconciliationDue += Triage_ReconciliationDue;
                SystemResume.Resumed += Triage_SystemResumed;
            }
            else if (!string.IsNullOrEmpty(folderEntryId))
            {
                triage.SetTargetFolder(folderEntryId, storeId);
            }
            return triage;
        }

        // MyPA's own inbox is the one it counts for triage. A
        // separate inbox in another account is reached by opening that account's
        // folder in the library; the Sweep badge then follows.
        private async void InitializeTriageCounting()
        {
            // This is async void, so any failure is caught and logged here; otherwise it would be
            // raised on the dispatcher with nothing to catch it.
            try
            {
                string accountEntryId = ResolveTriageAccountEntryId();
                if (string.IsNullOrEmpty(accountEntryId)) return;

                var inbox = Planner.Singleton?.GetInboxFolder(accountEntryId);
                if (inbox == null || string.IsNullOrEmpty(inbox.Value.FolderEntryId)) return;

                // An existing triage model is reused as it stands, even if it points at another
                // folder, so counting never retargets a queue the user already has open.
                var triage = _viewModel.Triage ?? EnsureTriage(inbox.Value.FolderEntryId, inbox.Value.StoreEntryId);
                await triage.RefreshAccountCountsAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError("Triage: failed to start counting for the tab badge.", ex);
            }
        }

        /// <summary>
        /// Smart Sweep plans, so it needs the planner's go-ahead. Until the
        /// people cache has loaded that answer is always "no" - the startup
        /// race that SEC-050 sealed - so opening the tab has to wait rather
        /// than present a queue of tasks that were priced at zero.
        ///
        /// Returns false when Sweep must not open, and throws no error - the
        /// activation prompt is the message.
        /// </summary>
        private bool EnsureSmartSweepAllowed()
        {
            // Only MayPlan is checked; before the people cache has loaded it is false, so Sweep
            // refuses until then.
            if (ReplanCoordinator.MayPlan) return true;

            Logger.LogInfo("Smart Sweep refused: no active trial or licence.");

            // Snap off the tab if we got here another way (auto-entry on
            // startup, a stale state). Dispatched rather than set inline,
            // because the caller may be mid-way through putting the tab up.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The tab is switched back only if it is still on Triage when the deferred work
                // runs, so a tab the user has meanwhile chosen is left alone.
                if (_viewModel != null && _viewModel.Weighting == AgendaWeighting.Triage)
                    _viewModel.Weighting = AgendaWeighting.Mail;
                Licensing.LicenseManager.ShowActivationMessage();
            }), System.Windows.Threading.DispatcherPriority.Background);
            return false;
        }

        private void LicenseManager_LicenseStateChanged(object sender, Licensing.LicenseStateChangedEventArgs e)
        {
            if (e?.Snapshot == null) return;
            // Once the dispatcher has begun shutting down, queued work would never run, so the
            // event is ignored.
            if (Dispatcher == null || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;

            // The licence event may arrive off the UI thread, so either branch is marshalled to
            // the dispatcher before touching view state.
            if (e.Snapshot.CanUseReplan)
            {
                Dispatcher.BeginInvoke(new Action(ResumeInboxView),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_viewModel != null && _viewModel.Weighting == AgendaWeighting.Triage)
                    {
                        Logger.LogInfo("Smart Sweep closed: the trial or licence no longer allows it.");
                        _viewModel.Weighting = AgendaWeighting.Mail;
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void EnterSweepTab()
        {
            if (!EnsureSmartSweepAllowed()) return;

            var triage = _triageViewModel;
            // A model with a folder reshows that folder; otherwise the account's inbox is resolved
            // and opened.
            if (triage != null && !string.IsNullOrEmpty(triage.FolderEntryId))
            {
                ShowTriageForCurrentFolder(triage);
                // The user is now looking at the tab themselves, so the "a new
                // message arrived" flash has done its job.
                _viewModel?.SetTriageBadgeFlashing(false);
            }
            else
            {
                string accountEntryId = ResolveTriageAccountEntryId();
                if (string.IsNullOrEmpty(accountEntryId))
                {
                    MessageBox.Show(this, "No mail account is configured, so there is nothing to triage.",
                        "Smart Sweep", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                ShowTriageForAccount(accountEntryId);
                _viewModel?.SetTriageBadgeFlashing(false);
            }
        }

        /// <summary>
        /// A meeting has moved into or out of Teams mid-thread. Tell the user rather
        /// than quietly rewriting the card.
        /// </summary>
        private void Triage_MeetingDisrupted(object sender, TriageDisruption disruption)
        {
            if (disruption == null) return;
            // Without a licence or trial, a disruption raises neither an alert nor a badge flash.
            if (!ReplanCoordinator.MayPlan) return;

            if (IsOnScreen())
            {
                // Already looking at MyPA; nothing to alert, but a brief mark says
                // there is something worth a look.
                _viewModel?.SetTriageBadgeFlashing(true);
                return;
            }

            // The alert's action goes through the controller's dispatcher call, since the user may
            // act on it long after this handler has returned.
            ReplanCoordinator.ShowInboxAlert(disruption.Headline, disruption.Detail, () =>
                AgendaWindowController.InvokeOnDispatcher(w => w.ShowTriageForDisruption()));
        }

        private bool IsOnScreen()
        {
            return IsVisible && WindowState != WindowState.Minimized;
        }

        /// <summary>
        /// Brings MyPA up so the "your meeting moved" alert can be acted on.
        /// </summary>
        public void ShowTriageForDisruption()
        {
            // Restored, shown and activated first, so the tab switch that follows happens in a
            // window the user can see.
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            GoToDisruption();
        }

        private void MeetingAlertChip_Click(object sender, RoutedEventArgs e)
        {
            GoToDisruption();
        }

        /// <summary>
        /// Switches to the Sweep tab and lands on the first changed-meeting card, so
        /// there is no hunting after the alert.
        /// </summary>
        private void GoToDisruption()
        {
            if (!EnsureSmartSweepAllowed()) return;

            // The tab switch happens now; revealing the card and focusing the list are deferred
            // until the tab's content exists.
            _viewModel.Weighting = AgendaWeighting.Triage;
            _viewModel.SetTriageBadgeFlashing(false);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _triageViewModel?.RevealFirstDisruption();
                FocusTriageContent();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void LeaveSweepTab()
        {
            // Everything seen by the tab is quietly settled, so it does not
            // still count when the user comes back later. Whether a file
            // whose own home says Inbox counts at all is handled by the
            // folder classifier, not here.
            _triageViewModel?.MarkAllSeen();
            _triageViewModel?.ClearApplyOutcome();
        }

        /// <summary>
        /// The account whose inbox the queue reads. Smart Sweep is MyPA's own
        /// inbox, so the tab follows MyPA's account — the tab's
        /// Mail/Sweep switch, or the board's account filter. The whole-mailbox
        /// "All accounts" choice, or "Other", has no inbox, so fall back to one
        /// the user has been through rather than to no inbox at all.
        /// </summary>
        private string ResolveTriageAccountEntryId()
        {
            // Order of preference: the tab's own account, then the board's account filter unless
            // it is "All", then the first configured account that has an entry id.
            string tabAccountEntryId = _viewModel?.MailView?.SelectedAccount?.EntryId;
            if (!string.IsNullOrEmpty(tabAccountEntryId)) return tabAccountEntryId;

            var boardAccount = _board?.SelectedAccount;
            if (boardAccount != null && !boardAccount.IsAll && !string.IsNullOrEmpty(boardAccount.EntryId))
                return boardAccount.EntryId;

            try
            {
                var accounts = Planner.Singleton?.GetConfiguredAccounts();
                // Null when no account has an entry id; callers read null as "nothing to triage".
                return accounts?.FirstOrDefault(a => !string.IsNullOrEmpty(a.EntryId))?.EntryId;
            }
            catch (Exception ex)
            {
                Logger.LogError("Triage: failed to resolve an account for the inbox queue.", ex);
                return null;
            }
        }

        internal async void ShowTriageForFolder(string folderEntryId, string storeId)
        {
            if (string.IsNullOrEmpty(folderEntryId)) return;
            if (!EnsureSmartSweepAllowed()) return;

            var triage = EnsureTriage(folderEntryId, storeId);
            // The tab is shown before loading starts, so the user sees the queue fill in rather
            // than a pause.
            _viewModel.Weighting = AgendaWeighting.Triage;

            try
            {
                await triage.EnsureEngineAndLoadAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError("Triage: failed to open the folder queue.", ex);
                MessageBox.Show(this, "Unable to open Smart Sweep: " + ex.Message,
                    "Smart Sweep", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ShowTriageForAccount(string accountEntryId)
        {
            var planner = Planner.Singleton;
            if (planner == null) return;
            if (!EnsureSmartSweepAllowed()) return;

            var inbox = planner.GetInboxFolder(accountEntryId);
            // A store id is required here as well as an entry id, unlike in
            // InitializeTriageCounting.
            if (inbox == null || string.IsNullOrEmpty(inbox.Value.FolderEntryId) || string.IsNullOrEmpty(inbox.Value.StoreEntryId))
            {
                MessageBox.Show(this, "Unable to locate the Inbox for the selected account.",
                    "Smart Sweep", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var triage = EnsureTriage(inbox.Value.FolderEntryId, inbox.Value.StoreEntryId);
            ShowTriageForCurrentFolder(triage);
        }

        private async void ShowTriageForCurrentFolder(TriageViewModel triage)
        {
            if (!EnsureSmartSweepAllowed()) return;

            _viewModel.Weighting = AgendaWeighting.Triage;

            // Re-entering the tab keeps whatever is already on screen rather than
            // throwing it away - the very thing that made a stray
            // click look like lost work. The folder watch stays attached throughout,
            // so mail that arrives while the tab is hidden is already in the queue
            // when the user gets back; ReconcileAsync runs on every show below to
            // make sure of that without re-fetching.
            if (triage.HasLoadedCurrentFolder || triage.IsBusy)
            {
                triage.ActivateFirstRow();
                FocusTriageContent();
                // Reconciling here picks up mail that arrived while the tab was hidden, without
                // refetching the folder.
                ReconcileTriageOnArrival();
                return;
            }

            try
            {
                await triage.EnsureEngineAndLoadAsync();
                // The first row is made active only after loading, so there is a row to land on.
                triage.ActivateFirstRow();
                FocusTriageContent();
                // The tab now opens on its first band, so every
                // row is on screen and the saved-search counts finish too. A
                // folder holding thousands of rows no longer makes this the
                // slow part of opening the tab.
                await triage.RefreshAccountCountsAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError("Triage: failed to open the inbox queue.", ex);
                MessageBox.Show(this, "Unable to open Smart Sweep: " + ex.Message,
                    "Smart Sweep", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Fired by the coordinator once the day's state has been refreshed, at most
        // one pass per planning change. Reconciles the queue against the mailbox on
        // its own (the TriageViewModel sits idle whenever Triage is not on the
        // board, so without this a move in another Outlook pane would not show up
        // here until the user pressed Refresh), but only once there is something on
        // screen to keep honest. The reconciliation runs the same local,
        // non-reading check as a rescan, so it cannot surface irreversibly
        // categorised mail on its own.
        private void Triage_ReconciliationDue(object sender, System.EventArgs e)
        {
            var triage = _viewModel?.Triage;
            // Returning early here means no reconciliation and no recount until the triage model
            // exists.
            if (triage == null || Dispatcher == null || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;

            Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                try
                {
                    // MayPlan is checked inside the queued work because the licence may change
                    // between being queued and running.
                    if (!ReplanCoordinator.MayPlan) return;

                    // Counting is blind to the folder watch, so
                    // the minute ticks that drive below-fold counting would
                    // leave the Sweep tab badge frozen at its last load until
                    // a tab switch. Recount the queue every pass; the engine
                    // is warm by now, so the count itself is cheap.
                    if (IsTriageTabActive()) await triage.ReconcileAsync();
                    await triage.RefreshAccountCountsAsync();
                }
                catch (Exception ex)
                {
                    Logger.LogError("Triage: inbox reconciliation failed.", ex);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private bool IsTriageTabActive()
        {
            return _viewModel != null && _viewModel.Weighting == AgendaWeighting.Triage && IsOnScreen();
        }

        /// <summary>
        /// Checks the inbox when the user arrives at the Sweep tab, because their
        /// own Outlook keeps working while MyPA is in the background and a message
        /// that came in since the last pass belongs on screen before they act.
        /// Local and non-reading, so it cannot disturb the ordering.
        /// </summary>
        private void ReconcileTriageOnArrival()
        {
            var triage = _viewModel?.Triage;
            // Unlike the other handlers, this one does not check whether shutdown has already
            // finished.
            if (triage == null || Dispatcher == null || Dispatcher.HasShutdownStarted) return;

            Dispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                try
                {
                    await triage.ReconcileAsync();
                }
                catch (Exception ex)
                {
                    Logger.LogError("Triage: reconciling on arrival at the tab failed.", ex);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void DetachTriage()
        {
            ReplanCoordinator.InboxReconciliationDue -= Triage_ReconciliationDue;
            SystemResume.Resumed -= Triage_SystemResumed;
            // Removing only the static handlers here leaves the triage model's own event
            // subscriptions to this window in place.
            _viewModel?.Triage?.DetachPlannerEvents();
        }

        private async void TriageArchiveOlder_Click(object sender, RoutedEventArgs e)
        {
            await ArchiveOlderAsync(_triageViewModel);
        }

        /// <summary>
        /// Archive every message older than a chosen date, far faster than working
        /// through them a row at a time. Asks first: there is no undo.
        /// </summary>
        private async Task ArchiveOlderAsync(TriageViewModel triage)
        {
            if (triage == null) return;

            // Preview the count as the date changes, so the user sees the effect of
            // their choice before committing to it.
            var dialog = new ArchiveOlderWindow(triage.CountOlderThanAsync) { Owner = this };
            // Cancelling the date dialog ends the flow with nothing changed.
            if (dialog.ShowDialog() != true) return;

            // Counted again after the dialog closes, because mail may have moved since the
            // preview, and that fresh count is what the user confirms.
            int count = await triage.CountOlderThanAsync(dialog.Cutoff);
            if (count <= 0)
            {
                MessageBox.Show(this, $"Nothing in this folder is older than {dialog.Cutoff:d} any more.", "MyPA",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string message = $"{count:N0} message(s) older than {dialog.Cutoff:d}." + Environment.NewLine +
                Environment.NewLine + "Their flags will be cleared and they will be archived." +
                Environment.NewLine + Environment.NewLine + "This cannot be undone in Outlook.";
            // Cancel is the default button, so pressing Enter at the warning does not archive.
            if (MessageBox.Show(this, message, "Archive Older Mail", MessageBoxButton.OKCancel, MessageBoxImage.Warning,
                    MessageBoxResult.Cancel) != MessageBoxResult.OK)
            {
                return;
            }

            // The confirmed count is passed on along with the cutoff date.
            await triage.ArchiveOlderThanAsync(dialog.Cutoff, count);
        }

        private void Triage_SystemResumed(object sender, EventArgs e)
        {
            if (Dispatcher == null || Dispatcher.HasShutdownStarted) return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // A resume can drop the mailbox watch, so it is restarted on the UI thread
                    // once the window is still alive.
                    _triageViewModel?.RestartWatching();
                }
                catch (Exception ex)
                {
                    Logger.LogError("Triage: could not re-establish the inbox watch after a resume.", ex);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void TriageContent_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var triage = _triageViewModel;
            // The handler only acts while the Sweep tab is showing, so keystrokes on other tabs
            // fall through to their own handling.
            if (triage == null || _viewModel.Weighting != AgendaWeighting.Triage) return;

            // Single-letter keys would fire while typing in a reply box or a search
            // field, so they are ignored whenever a text control has focus.
            if (IsTextEntryFocused()) return;

            switch (e.Key)
            {
                case Key.Up:
                    // e.Handled must reflect the actual outcome. MoveActive refuses
                    // at the first row, and swallowing that keystroke here
                    // would make Up do nothing at all while Down kept working.
                    e.Handled = triage.MoveActive(-1);
                    // The draft is put away only when the selection actually moved.
                    if (e.Handled) MailViewControl?.PutDraftAwayForSweep();
                    return;
                case Key.Space:
                    // Space pages the reading pane, only from the list itself, so it
                    // still works while the pane has the keyboard focus.
                    if (ReferenceEquals(Keyboard.FocusedElement, TriageContentRoot))
                        e.Handled = TriageReadingPane.ScrollPage((Keyboard.Modifiers & ModifierKeys.Shift) == 0);
                    return;
                case Key.Down:
                    e.Handled = triage.MoveActive(1);
                    if (e.Handled) MailViewControl?.PutDraftAwayForSweep();
                    return;
                case Key.Return:
                    // Enter is "Do the thing": the action the category calls for, and
                    // it moves on.
                    e.Handled = triage.SweepActive();
                    return;
            }

            // The remaining keys recategorise the active row.
            SweepAction? action;
            // A recategorising key is handled even when it changes nothing, so it never reaches
            // other controls; keys not listed here fall through unhandled.
            switch (e.Key)
            {
                case Key.T:
                    action = SweepAction.Task;
                    break;
                case Key.K:
                    action = SweepAction.Keep;
                    break;
                case Key.A:
                    action = SweepAction.Archive;
                    break;
                case Key.C:
                    action = SweepAction.Calendar;
                    break;
                case Key.B:
                    action = SweepAction.Block;
                    break;
                case Key.Delete:
                    action = SweepAction.Delete;
                    break;
                default:
                    action = null;
                    break;
            }

            if (action.HasValue)
            {
                triage.RecategoriseActive(action.Value);
                e.Handled = true;
            }
        }

        private void FocusTriageContent()
        {
            TriageContentRoot?.Focus();
        }

        private static bool IsTextEntryFocused()
        {
            var focused = Keyboard.FocusedElement;
            // An editable combo box counts as text entry; a non-editable one does not, so the
            // letter keys keep working there.
            return focused is System.Windows.Controls.Primitives.TextBoxBase
                || (focused is ComboBox search && search.IsEditable);
        }


        private void TriageGroupHeader_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement header && header.Tag is TriageGroupViewModel group)
            {
                // Expanding a band lays out, then paints, every row it holds; a long
                // band takes real time to do that, so the reader is told the click
                // has registered rather than left to wait.
                var watch = Stopwatch.StartNew();
                if (!group.IsExpanded)
                {
                    // The wait cursor is shown only when opening a band, and is cleared at
                    // ContextIdle, after layout and render have run.
                    Mouse.OverrideCursor = Cursors.Wait;
                    Dispatcher.BeginInvoke(new Action(() => Mouse.OverrideCursor = null),
                        System.Windows.Threading.DispatcherPriority.ContextIdle);
                }

                _triageViewModel?.ToggleBand(group);
                e.Handled = true;

                // The stopwatch keeps running until the deferred log step runs, so the time logged
                // includes layout and paint.
                TimeBandToggle(group, watch);
            }
        }

        /// <summary>
        /// Accountability for "Time Band Toggle": how many
        /// containers were drawn against how many lines the list holds, so a list
        /// that builds its whole panel regardless shows up in the log.
        /// </summary>
        private void TimeBandToggle(TriageGroupViewModel group, Stopwatch watch)
        {
            var list = TriageGroupList;
            if (list == null) return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                watch.Stop();
                int materialised = 0;
                var generator = list.ItemContainerGenerator;
                for (int i = 0; i < list.Items.Count; i++)
                {
                    // Counting containers that exist shows whether the list is virtualising; a
                    // count equal to the number of lines means every line was built.
                    if (generator.ContainerFromIndex(i) != null) materialised++;
                }

                Logger.LogInfo($"Smart Sweep: '{group.Title}' {(group.IsExpanded ? "opened" : "closed")} with {group.Count} row(s); "
                             + $"{list.Items.Count} line(s) in the list, {materialised} drawn, "
                             + $"settled in {watch.ElapsedMilliseconds}ms.");
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private void TriageRow_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                // Releasing the button forgets the press point, so a later move with the button
                // down cannot start a drag from an old position.
                _triageDragStart = null;
                _triageDragRow = null;
                return;
            }

            if (_triageDragRow is not { } row || _triageDragStart == null || _triageViewModel is not { } triage ||
                sender is not DependencyObject source) return;

            var offset = e.GetPosition(this) - _triageDragStart.Value;
            // A drag starts only once the pointer passes the system drag threshold on either axis.
            if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance) return;

            // The press is cleared before the drag starts, because DoDragDrop blocks until the
            // drop and later moves must not start another drag.
            _triageDragStart = null;
            _triageDragRow = null;
            // Rows that cannot be moved use up the press without starting a drag.
            if (!row.IsMovable) return;

            triage.BeginRowDrag(row);
            try
            {
                DragDrop.DoDragDrop(source, new System.Windows.DataObject(typeof(SweepSuggestionViewModel), row),
                    System.Windows.DragDropEffects.Move);
            }
            finally
            {
                triage.EndRowDrag();
            }
        }

        private bool TryGetBandDrop(object sender, DragEventArgs e, out TriageGroupViewModel band, out SweepSuggestionViewModel row)
        {
            band = (sender as FrameworkElement)?.Tag as TriageGroupViewModel;
            row = e.Data.GetData(typeof(SweepSuggestionViewModel)) as SweepSuggestionViewModel;
            // Rejects a missing band, foreign drag data, or a move the model does not allow, so
            // DragOver and Drop agree on what is droppable.
            return band != null && row != null && _triageViewModel != null && _triageViewModel.CanMoveTo(row, band);
        }

        private void TriageBand_DragOver(object sender, DragEventArgs e)
        {
            var ok = TryGetBandDrop(sender, e, out var band, out _);
            e.Effects = ok ? System.Windows.DragDropEffects.Move : System.Windows.DragDropEffects.None;
            // The hover mark is set whether or not the drop is allowed, so a band that cannot take
            // the row shows as not highlighted.
            if (band != null) band.IsDropHover = ok;
            e.Handled = true;
        }

        private void TriageBand_DragLeave(object sender, DragEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is TriageGroupViewModel band) band.IsDropHover = false;
        }

        private void TriageBand_Drop(object sender, DragEventArgs e)
        {
            if (TryGetBandDrop(sender, e, out var band, out var row))
            {
                // A band with no action is a valid drop target but moves nothing.
                if (band.Action is { } action) _triageViewModel.MoveRow(row, action);
            }

            // The hover mark is cleared after every drop, whether or not it succeeded.
            if (band != null) band.IsDropHover = false;
            e.Handled = true;
        }
    }
}
