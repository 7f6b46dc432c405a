using MyPA.Agenda;
using MyPA.Planning;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using InspectorActivation = MyPA.Planning.InspectorActivation;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;

namespace MyPA
{
    public partial class AgendaWindow : ModernWindow, MyPA.Tasks.ITaskMenuHost
    {
        // ----- Clear meeting options ------------------------------------------------------
        //
        // Removes every option time held for one meeting. The times are counted before
        // anything is removed, so the question can say what the removal covers.

        /// <summary>
        /// Opens the confirmation for the options held for the appointment the menu item belongs
        /// to. The count is taken up front so the question can say what removal means.
        /// </summary>
        private void ClearMeetingOptions_Click(object sender, RoutedEventArgs e)
        {
            // Stop here when the menu item carries no appointment, the appointment has no Id, or
            // there is no planner, so the popup never opens for something that cannot be counted
            // or cleared.
            if (!TryGetHold(sender, out var hold, out var account, out var planner)) return;

            // The hold is remembered until the popup is answered, because the confirm handler gets
            // no menu item of its own to read it back from.
            _pendingClearOptionsHold = hold;
            var times = SafeGetOptionTimes(planner, account, hold.Appointment.Id);
            // A count of zero also lands on the single-option wording. That happens when counting
            // failed, and the question is still asked.
            ClearMeetingOptionsPopupMessage.Text = times.Count <= 1
                ? $"Clear the option held for “{hold.BackdropLabel}”? This removes it from the calendar."
                : $"Clear all {times.Count} options held for “{hold.BackdropLabel}”?"
                    + Environment.NewLine + Environment.NewLine
                    + DescribeOptionTimes(times);
            ClearMeetingOptionsPopup.IsOpen = true;
        }

        private void CancelClearMeetingOptions_Click(object sender, RoutedEventArgs e)
        {
            _pendingClearOptionsHold = null;
            ClearMeetingOptionsPopup.IsOpen = false;
        }

        private void ConfirmClearMeetingOptions_Click(object sender, RoutedEventArgs e)
        {
            var hold = _pendingClearOptionsHold;
            var planner = Planner.Singleton;
            // The pending hold is taken and cleared before anything else, so a second click on
            // confirm finds nothing and cannot run the clear twice.
            _pendingClearOptionsHold = null;
            ClearMeetingOptionsPopup.IsOpen = false;
            // Confirming does nothing if the hold, its appointment or the planner has gone while
            // the popup was open.
            if (hold?.Appointment == null || planner == null) return;

            RunDayCommand("clearing meeting options", () =>
                planner.ClearAllMeetingOptionsFromStore(hold.Appointment.StoreKey));
        }

        /// <summary>
        /// How many option times are being kept for the meeting. A failure in the counting
        /// yields an empty list rather than stopping the question from being asked.
        /// </summary>
        private IReadOnlyList<DateTime> SafeGetOptionTimes(Planner planner, string account, string appointmentId)
        {
            try
            {
                // A null result from the planner is read as "no option times", so callers can
                // always read Count.
                return planner.GetHeldOptionTimes(appointmentId) ?? new List<DateTime>();
            }
            catch (Exception ex)
            {
                Logger.LogError("Day Plan: could not count the options held for this meeting.", ex);
                return new List<DateTime>();
            }
        }

        private static string DescribeOptionTimes(IReadOnlyList<DateTime> times)
        {
            // At most five times are listed. For example, eight times give five lines followed by
            // "and 3 more.".
            var lines = times.Take(5).Select(t => t.ToString("ddd d MMM, HH:mm"));
            var text = string.Join(Environment.NewLine, lines);
            return times.Count > 5 ? text + Environment.NewLine + $"and {times.Count - 5} more." : text;
        }

        /// <summary>
        /// Resolves the appointment and the account a hold-menu item belongs to. Returns false
        /// when the appointment or the planner cannot be found.
        /// </summary>
        private bool TryGetHold(object sender, out AgendaBlockViewModel hold, out string account, out Planner planner)
        {
            hold = (sender as MenuItem)?.Tag as AgendaBlockViewModel;
            planner = Planner.Singleton;
            account = null;
            // The account is only resolved once the appointment and planner checks have passed, so
            // it stays null on every false return.
            if (hold?.Appointment == null || string.IsNullOrEmpty(hold.Appointment.Id) || planner == null) return false;
            account = AccountOf(hold);
            return true;
        }

        // ----- Clear day -------------------------------------------------------------------
        //
        // Deletes or declines every ordinary appointment and meeting on the day in front of
        // us, across every account the day planner is connected to. All-day events and
        // meetings someone else organised are left where they are.

        /// <summary>
        /// Opens the confirmation, counting what is actually on screen so the question can say
        /// what the press will remove.
        /// </summary>
        private void ClearDayButton_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel?.CurrentDay == null) return;
            ClearDayPopupTitle.Text = $"Clear {_viewModel.CurrentDay.Date:dddd d MMMM}?";
            ClearDayPopupMessage.Text = DescribeClearDay(_viewModel.CurrentDay);
            ClearDayPopup.IsOpen = true;
        }

        private static string DescribeClearDay(AgendaDayViewModel day)
        {
            // Generated and plan-around-only blocks are left out of the count, and so are null
            // blocks or blocks without an appointment. A missing block list counts as an empty
            // day.
            var blocks = (day.TimelineBlocks ?? new ObservableCollection<AgendaBlockViewModel>())
                .Where(b => b?.Appointment is { Generated: false, PlanAroundOnly: false })
                .ToList();
            int meetings = blocks.Count(b => b.IsMeeting);
            // Anything that is not a meeting counts as an appointment. For example, five blocks
            // with two meetings give "3 appointments and 2 meetings".
            int appointments = blocks.Count - meetings;

            var parts = new List<string>();
            if (appointments > 0) parts.Add(appointments == 1 ? "1 appointment" : $"{appointments} appointments");
            if (meetings > 0) parts.Add(meetings == 1 ? "1 meeting" : $"{meetings} meetings");
            string count = parts.Count == 0
                ? "There is nothing on this day to clear."
                : "On screen: " + string.Join(" and ", parts) + ".";
            // The warning about other accounts is added even when nothing is on screen, because
            // the clear still runs across every account.
            return count + " Appointments are deleted and meetings are declined."
                + Environment.NewLine + Environment.NewLine
                + "All-day events and meetings organised by other people are left alone. This runs over "
                + "every configured account, not only what is shown here.";
        }

        private void CancelClearDay_Click(object sender, RoutedEventArgs e) => ClearDayPopup.IsOpen = false;

        private void ConfirmClearDay_Click(object sender, RoutedEventArgs e)
        {
            // The popup closes first, so it is gone even when there is no day or planner to act
            // on.
            ClearDayPopup.IsOpen = false;
            var date = _viewModel?.CurrentDay?.Date;
            var planner = Planner.Singleton;
            if (date == null || planner == null) return;

            RunDayCommand("clearing the day", () => planner.ClearDayFromStore(date.Value));
        }

        /// <summary>
        /// Runs a day-menu command that has to pick an account: with several accounts it asks
        /// rather than guessing. With one account it does not ask at all.
        /// </summary>
        private void PickAccountThen(FrameworkElement anchor, string prompt, Action<string> run)
        {
            if (run == null) return;
            var accounts = AccountsForNewItems();
            // With no account at all, the action is never run. The user is told why instead.
            if (accounts == null || accounts.Count == 0)
            {
                MessageBox.Show(this, "There is no account configured to put this on.", "Day Plan",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // With exactly one account there is nothing to choose, so no picker is shown.
            if (accounts.Count == 1)
            {
                run(accounts[0].EntryId);
                return;
            }

            // The action waits here until a picker button is pressed. Cancelling or closing the
            // picker discards it.
            _pendingAccountAction = run;
            AccountPickerPrompt.Text = prompt;
            var current = AccountForNewItems();
            AccountPickerList.ItemsSource = string.IsNullOrEmpty(current)
                ? (IReadOnlyList<ComposerAccount>)accounts
                : accounts.OrderByDescending(a => string.Equals(a.EntryId, current, StringComparison.OrdinalIgnoreCase)).ToList();
            // BlockOffTimeButton is the fallback anchor when the caller gives none, so the popup
            // always has a placement target.
            AccountPickerPopup.PlacementTarget = anchor ?? BlockOffTimeButton;
            AccountPickerPopup.IsOpen = true;
        }

        private void AccountPickerOption_Click(object sender, RoutedEventArgs e)
        {
            var account = (sender as Button)?.Tag as string;
            // The pending action is taken and cleared before it runs, so the action itself can
            // open the picker again without being wiped afterwards.
            var run = _pendingAccountAction;
            _pendingAccountAction = null;
            AccountPickerPopup.IsOpen = false;
            if (string.IsNullOrEmpty(account) || run == null) return;
            run(account);
        }

        private void CancelAccountPicker_Click(object sender, RoutedEventArgs e)
        {
            _pendingAccountAction = null;
            AccountPickerPopup.IsOpen = false;
        }

        /// <summary>
        /// Closing the popup by any route, including clicking away, drops the pending action, so a
        /// later pick cannot run a stale one.
        /// </summary>
        private void AccountPicker_Closed(object sender, EventArgs e) => _pendingAccountAction = null;

        /// <summary>
        /// Clicking a menu button opens its menu. A context menu aimed at an unplaced target
        /// has nowhere to go, so the button pulls it open itself in the conventional place.
        /// </summary>
        private static void OpenButtonMenu(object sender)
        {
            if (!(sender is Button button) || button.ContextMenu == null) return;
            // The target and placement are set on every click, so the menu opens below the button
            // that was pressed.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }

        // ----- Removing appointments and meetings -----------------------------------------

        /// <summary>
        /// The account an appointment came from. Null when the appointment carries no account.
        /// </summary>
        private static string AccountOf(AgendaBlockViewModel block)
        {
            return block?.Appointment?.AccountEntryId;
        }

        /// <summary>
        /// Runs a day-level command (clear day, clear meeting options) and then refreshes only
        /// the plan, since the work it did has already happened.
        /// </summary>
        private async void RunDayCommand(string description, Action action)
        {
            if (action == null) return;
            // The action runs synchronously on the UI thread. Any exception is logged and
            // reported, and the refresh is skipped.
            try { action(); }
            catch (Exception ex)
            {
                Logger.LogError("Day Plan: " + description + " failed.", ex);
                MessageBox.Show(this, "Something went wrong while " + description + ": " + ex.Message,
                    "Day Plan", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Any range selection refers to the day as it was before the command, so it is cleared
            // before the refresh.
            ClearRangeSelection();
            // Plan-only: the Outlook calendar is not re-read here.
            await RefreshAgenda(_viewModel?.SelectedDate, null, scope: AgendaRefreshScope.PlanOnly);
            // After the plan-only refresh, a quiet re-plan is asked for under the command's
            // description.
            ReplanCoordinator.RequestQuietReplan(description);
        }

        /// <summary>
        /// Opens the selected appointment for editing in its own inspector and brings that
        /// inspector to the front.
        /// </summary>
        private void EditAppointmentButton_Click(object sender, RoutedEventArgs e)
        {
            MyPA.Agenda.AgendaBlockViewModel block = _viewModel?.SelectedBlock;
            if (block is not { IsEditable: true }) return;
            Planner planner = Planner.Singleton;
            if (planner == null) return;

            // The wait cursor is reset in the finally block, so a failed open cannot leave it
            // stuck.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The inspector callback is marshalled onto this window's dispatcher at Background
                // priority, so bringing the inspector forward runs on the UI thread after pending
                // layout work.
                planner.OpenAppointmentForEditing(block.Appointment, inspector => Dispatcher.Invoke(() =>
                {
                    InspectorActivation.BringToFront((Microsoft.Office.Interop.Outlook.Inspector)inspector);
                }, DispatcherPriority.Background));
            }
            catch (Exception ex)
            {
                Logger.LogError("Day Plan: could not open the appointment for editing.", ex);
            }
            finally { Mouse.OverrideCursor = null; }
        }

        /// <summary>
        /// Asks before deleting the selected calendar appointment. The question remembers which
        /// appointment it was asked about.
        /// </summary>
        private void DeleteAppointmentButton_Click(object sender, RoutedEventArgs e)
        {
            var block = _viewModel?.SelectedBlock;
            if (block is not { IsEditable: true }) return;
            if (Planner.Singleton == null) return;

            // The ID and the question travel together, so the answer can refuse to delete an appointment
            // the day no longer contains.
            _pendingDeleteAppointmentId = block.Appointment?.Id;
            // The question text is rebuilt each time, because a previous answer may have replaced
            // it with a message and hidden the confirm button.
            ShowDeleteConfirmationQuestion(block);
            DeleteAppointmentPopup.IsOpen = true;
        }

        /// <summary>
        /// Puts the question back in the popup after an earlier answer replaced it with a message,
        /// and shows the confirm button again along with it.
        /// </summary>
        private void ShowDeleteConfirmationQuestion(AgendaBlockViewModel block)
        {
            if (DeleteAppointmentPopupMessage == null) return;
            // Any binding on the text is removed first, so the message set here stays and is not
            // overwritten by the binding.
            System.Windows.Data.BindingOperations.ClearBinding(DeleteAppointmentPopupMessage, TextBlock.TextProperty);
            DeleteAppointmentPopupMessage.Text = block?.DeleteConfirmationMessage ?? string.Empty;
            if (ConfirmDeleteAppointmentButton != null) ConfirmDeleteAppointmentButton.Visibility = Visibility.Visible;
        }

        private void CancelDeleteAppointment_Click(object sender, RoutedEventArgs e)
        {
            _pendingDeleteAppointmentId = null;
            DeleteAppointmentPopup.IsOpen = false;
        }

        private async void ConfirmDeleteAppointment_Click(object sender, RoutedEventArgs e)
        {
            var block = _viewModel?.SelectedBlock;
            var planner = Planner.Singleton;
            // The pending Id is read and cleared at once, so each question can be answered only
            // once.
            var pendingId = _pendingDeleteAppointmentId;
            _pendingDeleteAppointmentId = null;
            if (block == null || planner == null)
            {
                DeleteAppointmentPopup.IsOpen = false;
                return;
            }

            if (!string.Equals(block.Appointment?.Id, pendingId, StringComparison.Ordinal))
            {
                // The day changed while this was open — the selection now names a different
                // appointment. Deleting it anyway would remove something nobody was asked about,
                // so the popup stays open and says why nothing happened.
                Logger.LogInfo("Day Plan: the delete confirmation was for a different appointment than the one now selected; nothing was deleted.");
                DeleteAppointmentPopupMessage.Text =
                    "The day changed while this was open, so nothing was deleted. Select the appointment again if you still want to remove it.";
                // The confirm button is hidden so the stale question cannot be confirmed. Cancel
                // is the only way out.
                if (ConfirmDeleteAppointmentButton != null) ConfirmDeleteAppointmentButton.Visibility = Visibility.Collapsed;
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            bool deleted;
            try
            {
                // A false return, or an exception, keeps the popup open with an explanation
                // instead of refreshing.
                deleted = planner.DeleteAppointmentFromStore(block.Appointment);
            }
            catch (Exception ex)
            {
                Logger.LogError("Day Plan: could not delete the appointment.", ex);
                deleted = false;
            }
            finally { Mouse.OverrideCursor = null; }

            if (!deleted)
            {
                // The binding is cleared again here, because this message replaces the question
                // text.
                System.Windows.Data.BindingOperations.ClearBinding(DeleteAppointmentPopupMessage, TextBlock.TextProperty);
                DeleteAppointmentPopupMessage.Text = "That appointment could not be deleted. It may already have been removed in Outlook.";
                if (ConfirmDeleteAppointmentButton != null) ConfirmDeleteAppointmentButton.Visibility = Visibility.Collapsed;
                return;
            }

            // The popup only closes after a successful delete, before the refresh awaits.
            DeleteAppointmentPopup.IsOpen = false;
            // Plan-only: the Outlook calendar is not re-read; the quiet re-plan overlays any moves.
            await RefreshAgenda(_viewModel.SelectedDate, null, scope: MyPA.Agenda.AgendaRefreshScope.PlanOnly);
            ReplanCoordinator.RequestQuietReplan("Appointment deleted");
        }

        /// <summary>
        /// Returns the agenda to today's date. Jumping back is a real navigation, so it
        /// refreshes everything for the day.
        /// </summary>
        private void TodayButton_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null) return;
            // Returning to today asks for the Everything scope, whereas commands on the day only
            // refresh the plan.
            UiThread.Observe(_viewModel.Refresh(DateTime.Today, null, true, MyPA.Agenda.AgendaRefreshScope.Everything), "returning to today");
        }

        /// <summary>
        /// The toolbar arrow steps by a day; while an appointment search is underway it steps
        /// from one matching appointment to the previous one instead.
        /// </summary>
        private void PreviousDayButton_Click(object sender, RoutedEventArgs e)
        {
            // A true result means the search handled the press, including a beep at the ends, so
            // no day step happens.
            if (StepToSearchMatch(forward: false)) return;
            StepDay(-1);
        }

        /// <summary>
        /// The toolbar's "next day" likewise becomes "next matching appointment" while a
        /// search is underway.
        /// </summary>
        private void NextDayButton_Click(object sender, RoutedEventArgs e)
        {
            if (StepToSearchMatch(forward: true)) return;
            StepDay(1);
        }

        /// <summary>
        /// Moves to the next or previous appointment the active search has found. False means
        /// no search is active and the normal day step should run instead.
        /// </summary>
        private bool StepToSearchMatch(bool forward)
        {
            var needle = AppointmentSearchBox?.Text;
            if (string.IsNullOrWhiteSpace(needle)) return false;

            // Arrow presses reuse the cached hits when the needle is unchanged.
            EnsureAppointmentSearchHits(needle);
            if (_appointmentSearchHits.Count == 0)
            {
                System.Media.SystemSounds.Beep.Play();
                return true;
            }

            // Before any hit has been opened, the first step goes to the nearest match strictly
            // before or after the shown day. After that it moves one index at a time.
            var next = _appointmentSearchIndex < 0
                ? NearestAppointmentSearchHit(forward, includeShownDay: false)
                : _appointmentSearchIndex + (forward ? 1 : -1);
            // Unlike Enter, the arrows do not wrap. Past either end they beep and stay where they
            // are.
            if (next < 0 || next >= _appointmentSearchHits.Count)
            {
                System.Media.SystemSounds.Beep.Play();
                return true;
            }

            GoToAppointmentSearchHit(next);
            return true;
        }

        // ----- Appointment search ------------------------------------------------------------
        //
        // Finds appointments matching the search box and opens the day holding one. Typing
        // re-arms a short timer, so the scan runs once per pause rather than once per letter.

        private void AppointmentSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_appointmentSearchTimer == null)
            {
                _appointmentSearchTimer = new DispatcherTimer { Interval = AppointmentSearchDelay };
                _appointmentSearchTimer.Tick += AppointmentSearchTimer_Tick;
            }
            // Stopping and then starting the timer restarts the interval, so each keystroke pushes
            // the scan back.
            _appointmentSearchTimer.Stop();

            if (string.IsNullOrWhiteSpace(AppointmentSearchBox?.Text))
            {
                // Emptying the box ends the search and returns to the day it started from.
                EndAppointmentSearch();
                return;
            }
            _appointmentSearchTimer.Start();
        }

        /// <summary>
        /// Fires once the box has been still for a beat: the scan and then a single jump to the
        /// first match. Every keystroke re-arms the timer, so this runs once per pause rather
        /// than once per letter.
        /// </summary>
        private void AppointmentSearchTimer_Tick(object sender, EventArgs e)
        {
            _appointmentSearchTimer.Stop();
            var needle = AppointmentSearchBox?.Text;
            if (string.IsNullOrWhiteSpace(needle)) return;

            EnsureAppointmentSearchHits(needle);
            if (_appointmentSearchHits.Count == 0) return;

            // Start from the match nearest the day already on screen rather than the first one,
            // so the search opens on something relevant to what is being looked at.
            var start = NearestAppointmentSearchHit(forward: true, includeShownDay: true);
            // When every match lies before the shown day, the search opens on the first match.
            if (start < 0) start = 0;
            GoToAppointmentSearchHit(start);
        }

        private void AppointmentSearchClear_Click(object sender, RoutedEventArgs e)
        {
            if (AppointmentSearchBox == null) return;
            _appointmentSearchTimer?.Stop();
            EndAppointmentSearch();
            AppointmentSearchBox.Clear();
            AppointmentSearchBox.Focus();
        }

        /// <summary>
        /// The box steps through successive matches as the user keeps pressing Enter, rather
        /// than rescanning from scratch each time. An unchanged needle reuses the hits already
        /// found, so repeatedly pressing Enter walks the matches in turn.
        /// </summary>
        private void AppointmentSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return && e.Key != Key.Enter) return;
            e.Handled = true;

            var needle = AppointmentSearchBox?.Text;
            if (string.IsNullOrWhiteSpace(needle)) return;

            // If a scan was still waiting on the timer, the text has just changed. Enter then
            // starts from the nearest match rather than stepping on from an old index.
            var pendingScan = _appointmentSearchTimer?.IsEnabled == true;
            _appointmentSearchTimer?.Stop();

            // Needles are compared trimmed and case-insensitively, the same way the hit cache is
            // keyed.
            var freshNeedle = pendingScan || !string.Equals(_appointmentSearchHitsFor, needle.Trim(),
                StringComparison.OrdinalIgnoreCase);
            EnsureAppointmentSearchHits(needle);
            if (_appointmentSearchHits.Count == 0)
            {
                System.Media.SystemSounds.Beep.Play();
                return;
            }

            int next;
            if (freshNeedle || _appointmentSearchIndex < 0)
            {
                next = NearestAppointmentSearchHit(forward: true, includeShownDay: true);
                if (next < 0) next = 0;
            }
            else
            {
                // Step to the next match, wrapping at the end back to the first — a cycle
                // through everything the search found.
                next = (_appointmentSearchIndex + 1) % _appointmentSearchHits.Count;
            }
            GoToAppointmentSearchHit(next);
        }

        /// <summary>
        /// Keeps the existing hits when the needle is unchanged, so repeated Enter presses step
        /// through them; scans afresh only when the needle has actually changed.
        /// </summary>
        private void EnsureAppointmentSearchHits(string needle)
        {
            var trimmed = (needle ?? string.Empty).Trim();
            // The cache is reused only when it holds hits. A needle that found nothing is scanned
            // again on every call.
            if (string.Equals(_appointmentSearchHitsFor, trimmed, StringComparison.OrdinalIgnoreCase)
                && _appointmentSearchHits.Count > 0)
            {
                return;
            }
            _appointmentSearchHits = Planner.Singleton?.FindAppointments(trimmed) ?? Array.Empty<AppointmentSearchHit>();
            _appointmentSearchHitsFor = trimmed;
            // A new hit list resets the index, so the next move picks the nearest match instead of
            // stepping on.
            _appointmentSearchIndex = -1;
        }

        /// <summary>
        /// Ends the search and sends the agenda back to the day it was on before the search
        /// moved it.
        /// </summary>
        private void EndAppointmentSearch()
        {
            ClearAppointmentSearchHits();

            var dayBeforeSearch = _dayBeforeSearch;
            _dayBeforeSearch = null;
            // The date is only assigned when it differs, so ending a search already on that day
            // does not set the selected date again.
            if (dayBeforeSearch != null && _viewModel != null && _viewModel.SelectedDate.Date != dayBeforeSearch.Value)
            {
                _viewModel.SelectedDate = dayBeforeSearch.Value;
            }
        }

        /// <summary>
        /// Discards the current hit list without touching the remembered day, for the paths that
        /// refill the search themselves rather than ending it.
        /// </summary>
        private void ClearAppointmentSearchHits()
        {
            // The remembered day before the search is deliberately left untouched here.
            _appointmentSearchHits = Array.Empty<AppointmentSearchHit>();
            _appointmentSearchHitsFor = string.Empty;
            _appointmentSearchIndex = -1;
        }

        /// <summary>
        /// Index of the nearest hit on the requested side of the currently loaded day, or -1
        /// when every hit lies the other way. A hit on the loaded day counts only when the
        /// caller asked to include it.
        /// </summary>
        private int NearestAppointmentSearchHit(bool forward, bool includeShownDay = false)
        {
            // The shown day defaults to today when there is no view model. Only the date part is
            // compared.
            var shown = (_viewModel?.SelectedDate ?? DateTime.Today).Date;
            var hits = _appointmentSearchHits;
            if (forward)
            {
                for (int i = 0; i < hits.Count; i++)
                {
                    // The first index found scanning forward is the nearest only if the hits are
                    // in ascending date order. The backward loop relies on the same order.
                    if (hits[i].Date > shown || (includeShownDay && hits[i].Date == shown)) return i;
                }
                return -1;
            }
            for (int i = hits.Count - 1; i >= 0; i--)
            {
                if (hits[i].Date < shown || (includeShownDay && hits[i].Date == shown)) return i;
            }
            return -1;
        }

        private void GoToAppointmentSearchHit(int index)
        {
            if (_viewModel == null || index < 0 || index >= _appointmentSearchHits.Count) return;
            // The index is recorded before navigating, so the next step is counted from this hit.
            _appointmentSearchIndex = index;

            var appointment = _appointmentSearchHits[index];

            // Remember the day the user was on the first time a search lands them somewhere else,
            // so backing out of it can take them back. Only the first hit opened records it: once
            // matches are being stepped through, "what was I on before this" still means the day
            // the search started from, not the match just opened.
            _dayBeforeSearch ??= _viewModel.SelectedDate.Date;

            // The navigation is asynchronous. Its task is handed to UiThread.Observe with a
            // description.
            UiThread.Observe(_viewModel.ShowAppointment(appointment.Date, appointment.AppointmentId), "finding an appointment");
        }

        private void StepDay(int days)
        {
            if (_viewModel == null) return;
            // Setting SelectedDate is the only navigation done here. The view model reacts to the
            // change.
            _viewModel.SelectedDate = _viewModel.SelectedDate.AddDays(days);
        }

        private void DayPicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_viewModel == null) return;
            var selectedDate = (sender as MyPA.DateField)?.SelectedDate;
            // A cleared picker leaves the current day alone.
            if (!selectedDate.HasValue) return;
            // The time part is dropped, so the selected date is always midnight.
            _viewModel.SelectedDate = selectedDate.Value.Date;
        }

        private TaskBoardViewModel _board => _viewModel.Board;

        public void ShowBoard()
        {
            if (_viewModel != null) _viewModel.IsBoardHeavy = true;
        }

        public static bool GetIsInteractiveElement(DependencyObject obj)
        {
            if (obj == null) return false;
            // This relies on the attached property's default value when it has never been set on
            // the object.
            return (bool)obj.GetValue(IsInteractiveElementProperty);
        }

        public static void SetIsInteractiveElement(DependencyObject obj, bool value)
        {
            obj?.SetValue(IsInteractiveElementProperty, value);
        }

        static AgendaWindow()
        {
            ContextMenuHandlerGate = new object();
            MenuOwners = new ConditionalWeakTable<ContextMenu, AgendaWindow>();
            StatusTurn = TimeSpan.FromSeconds(4);
            AppointmentSearchDelay = TimeSpan.FromMilliseconds(250);
            IsInteractiveElementProperty = DependencyProperty.RegisterAttached(
                "IsInteractiveElement", typeof(bool), typeof(AgendaWindow), new PropertyMetadata(false));
            ScrollAnimationOffsetProperty = DependencyProperty.Register(
                "ScrollAnimationOffset", typeof(double), typeof(AgendaWindow), new PropertyMetadata(0.0, OnScrollAnimationOffsetChanged));
            // The same Outlook category colours as every other MyPA surface.
            CategoryColorMap = Enum.GetValues(typeof(Microsoft.Office.Interop.Outlook.OlCategoryColor))
                .Cast<Microsoft.Office.Interop.Outlook.OlCategoryColor>()
                .ToDictionary(c => c, c => CategoryBrushHelper.ResolveBrush(c).Color);
            var filterBorder = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4));
            filterBorder.Freeze();
            FilterActiveBorderBrush = filterBorder;
            var filterBackground = new SolidColorBrush(Color.FromRgb(0xE5, 0xF1, 0xFB));
            filterBackground.Freeze();
            FilterActiveBackgroundBrush = filterBackground;
            BoardExportHeaders = new[] { "Status", "Title", "Start Date", "Due Date", "Time Needed (mins)", "Category", "Priority" };
            AttachHoverDelay = TimeSpan.FromMilliseconds(600);
            ColumnCollapseDuration = new Duration(TimeSpan.FromMilliseconds(200));
            // Outlook makes the next occurrence of a recurring task a moment after the completion.
            RecurringRegenerationRetryDelays = new[] { TimeSpan.Zero, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3) };
            InitialLoadReplanWait = TimeSpan.FromSeconds(30);
            ReplanOverlayFadeInDuration = TimeSpan.FromMilliseconds(150);
            ReplanOverlayFadeOutDuration = TimeSpan.FromMilliseconds(250);
            ScrollToNowAnimationDuration = TimeSpan.FromMilliseconds(300);
            IngestSettleDelay = TimeSpan.FromMilliseconds(500);
            HealthChipDwell = TimeSpan.FromSeconds(5);
            ContactsPrimeLimit = TimeSpan.FromSeconds(10);

            CategoryBrushCache = new Dictionary<Microsoft.Office.Interop.Outlook.OlCategoryColor, SolidColorBrush>();
            foreach (var pair in CategoryColorMap)
            {
                var brush = new SolidColorBrush(pair.Value);
                // The brushes are frozen so they can be shared across every control and thread
                // without change tracking.
                brush.Freeze();
                CategoryBrushCache[pair.Key] = brush;
            }
            // A transparent brush is added for "no category" only when the map gives none, so that
            // lookup always succeeds.
            if (!CategoryBrushCache.ContainsKey(Microsoft.Office.Interop.Outlook.OlCategoryColor.olCategoryColorNone))
            {
                var none = new SolidColorBrush(Colors.Transparent);
                none.Freeze();
                CategoryBrushCache[Microsoft.Office.Interop.Outlook.OlCategoryColor.olCategoryColorNone] = none;
            }
            // This grey brush is for colours that have no entry in the cache.
            FallbackCategoryBrush = new SolidColorBrush(Color.FromRgb(118, 118, 118));
            FallbackCategoryBrush.Freeze();
        }

        #region Window lifecycle

        /// <inheritdoc />
        /// <remarks>
        /// Lets go of the static events and the triage this window attached, so a closed window
        /// is not kept reachable through them.
        /// </remarks>
        protected override void OnClosed(EventArgs e)
        {
            // The quick-task window's event is static, so its handler has to be let go rather than
            // ignored: a handler left behind on a static would keep the whole view model — and the
            // day's grid under it — reachable after the window was closed.
            QuickTaskWindow.TaskCreated -= QuickTaskWindow_TaskCreated;

            // This is a static event as well. The handler is removed for the same reason as above.
            ReplanCoordinator.CurrentDateChanged -= ReplanCoordinator_CurrentDateChanged;

            DetachTriage();
            _activeDurationEditor = null;
            // This runs after the duration editor is cleared, so the gesture state no longer
            // counts that editor.
            UpdateGestureSuspension();

            base.OnClosed(e);
        }
        #endregion
    }
}
