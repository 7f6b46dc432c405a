/*
 * Holds this agenda window's timesheet features back while menus or popups are open, and runs the
 * Time Log tab. A depth counter goes up when a menu or popup opens and down when it closes;
 * refreshes that arrive in the meantime are recorded as deferred and run once the count returns to
 * zero. The Time Log side loads or refreshes the selected day as the tab becomes visible, reacts
 * to planner work-log changes, and copies the day to the clipboard in several text formats. It
 * also records, edits, merges and removes work-log entries through a shared prompt, sending
 * off-time to the calendar instead. Finally it draws a vertical strip of the day's bands, hour
 * labels and a now line, scaled to the canvas height.
 */
using MyPA.Agenda;
using MyPA.Planning;
using MyPA.Tasks;
using Microsoft.Win32;
using MyPA.Timesheet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace MyPA
{
    public partial class AgendaWindow : ModernWindow, ITaskMenuHost
    {
        #region Popup menu gating

        /// <summary>Registers the application-wide context menu open and close
        /// handlers, once per process, so an open menu in this window holds back
        /// refreshes until it closes.</summary>
        static void RegisterContextMenuClassHandlers()
        {
            // Class handlers are process-wide and cannot be removed, so the flag is checked and
            // set under the lock; a second window registering them again would make every menu
            // count twice.
            lock (ContextMenuHandlerGate)
            {
                if (_contextMenuHandlersRegistered) return;
                _contextMenuHandlersRegistered = true;

                EventManager.RegisterClassHandler(
                    typeof(ContextMenu), ContextMenu.OpenedEvent,
                    new RoutedEventHandler(ContextMenuOpenedAnywhere));
                EventManager.RegisterClassHandler(
                    typeof(ContextMenu), ContextMenu.ClosedEvent,
                    new RoutedEventHandler(ContextMenuClosedAnywhere));
            }
        }

        static AgendaWindow OwnerOf(object sender)
        {
            // A menu with no placement target, or one placed in some other kind of window, yields
            // null and is ignored by the caller.
            var control = (sender as ContextMenu)?.PlacementTarget;
            return control == null ? null : Window.GetWindow(control) as AgendaWindow;
        }

        static void ContextMenuOpenedAnywhere(object sender, RoutedEventArgs e)
        {
            if (!(sender is ContextMenu menu)) return;
            var window = OwnerOf(sender);
            if (window == null) return;
            // Remembering the menu guards against Opened firing twice for one menu, which would
            // raise the depth by two for a single close.
            if (MenuOwners.TryGetValue(menu, out _)) return;
            // Storing the owner lets the close reach the same window that counted the open, even
            // if the menu's placement target changes while it is open.
            MenuOwners.Add(menu, window);
            window.BeginInteraction();
        }

        static void ContextMenuClosedAnywhere(object sender, RoutedEventArgs e)
        {
            if (!(sender is ContextMenu menu)) return;
            // Menus that were never counted on open, such as those in other windows, are skipped
            // so they cannot lower this window's depth.
            if (!MenuOwners.TryGetValue(menu, out var owner)) return;
            MenuOwners.Remove(menu);
            owner.EndInteraction();
        }
        void UnhookInteractionEvents()
        {
            // Detaches the Opened and Closed handlers from each popup in TransientPopups; null
            // entries are skipped.
            foreach (var popup in TransientPopups())
            {
                if (popup == null) continue;
                popup.Opened -= TransientPopup_Opened;
                popup.Closed -= TransientPopup_Closed;
            }
        }

        /// <summary>Every popup whose open state should hold a refresh back:
        /// the appointment and day-clearing popups, the account picker and the
        /// work-log prompt.</summary>
        Popup[] TransientPopups() =>
            new[] { DeleteAppointmentPopup, ClearDayPopup, ClearMeetingOptionsPopup, AccountPickerPopup, WorkLogPromptPopup };

        void TransientPopup_Opened(object sender, EventArgs e) => BeginInteraction();

        void TransientPopup_Closed(object sender, EventArgs e) => EndInteraction();

        void BeginInteraction() => _interactionDepth++;

        void EndInteraction()
        {
            // The count is clamped at zero, so an unmatched close cannot drive it negative and
            // swallow a later open.
            if (_interactionDepth > 0) _interactionDepth--;
            // Nothing runs while another menu or popup is still open, or when no refresh was held
            // back during the interaction.
            if (_interactionDepth > 0 || !_refreshDeferred) return;

            _refreshDeferred = false;
            // Both flags are read into locals and cleared before the post, so a deferral made
            // while the post is queued starts a fresh record instead of being merged into this
            // one.
            bool wholeWindow = _deferredNeedsFullRefresh;
            _deferredNeedsFullRefresh = false;

            // Posted at background priority, so the redraw runs after the popup
            // has left the screen.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Logger.LogVerbose(wholeWindow
                    ? "Day Plan: running the refresh that was held while a menu was open."
                    : "Day Plan: redrawing the cards that were held while a menu was open.");
                // A full deferral reloads the agenda for the selected date with every scope; a
                // cards-only deferral just redraws the task cards.
                if (wholeWindow) UiThread.Observe(RefreshAgenda(_viewModel?.SelectedDate, null, scope: AgendaRefreshScope.Everything), "running the refresh held while a menu was open");
                else _viewModel?.RefreshTaskCards();
            }), DispatcherPriority.Background);
        }

        /// <summary>Records that a refresh wanted to run while a menu was open, so
        /// the next EndInteraction can run it. Returns true when the caller should
        /// stop and let that deferral happen.
        /// <para>Pass cardsOnly when only the task cards need redrawing
        /// afterwards.</para></summary>
        bool DeferRefreshWhileBusy(bool cardsOnly = false)
        {
            // Outside an interaction the caller goes ahead and refreshes at once.
            if (!IsInteractionInProgress) return false;
            _refreshDeferred = true;
            // A cards-only request never clears an earlier full one: a full deferral followed by a
            // cards-only deferral still runs the whole-window refresh.
            if (!cardsOnly) _deferredNeedsFullRefresh = true;
            return true;
        }

        #endregion

        #region Timesheet

        /// <summary>The time log view.</summary>
        TimesheetViewModel TimesheetModel => _viewModel?.Timesheet;

        /// <summary>
        /// Called when the Time Log tab is checked. The first time, load the day;
        /// afterwards, only refresh when something actually changed. If the accounts
        /// changed, reload the day; if the log changed while the tab was not visible,
        /// re-read the day. Otherwise just redraw the strip.
        /// </summary>
        void TimesheetTab_Checked(object sender, RoutedEventArgs e)
        {
            // Nothing happens without a timesheet model, which also leaves the first-load flag
            // unset so a later check can still do the first load.
            var model = TimesheetModel;
            if (model == null) return;

            EnsureWorkLogHooked();

            // The accounts are checked on every visit, first one included, so the result is at
            // hand for the branches below.
            bool accountsChanged = model.RefreshAccountsIfChanged();

            if (!_timesheetLoaded)
            {
                // DayApplied is subscribed only here, once, because this branch runs only while
                // _timesheetLoaded is still false.
                _timesheetLoaded = true;
                model.DayApplied += Timesheet_DayApplied;
                model.LoadDayAsync(forceReload: false);
                return;
            }

            if (accountsChanged)
            {
                // A forced reload covers any pending staleness too, so the stale flag is cleared
                // without a separate re-read.
                _timesheetStale = false;
                model.LoadDayAsync(forceReload: true);
                return;
            }

            if (_timesheetStale)
            {
                _timesheetStale = false;
                // The cached day is dropped before the refresh, so the re-read fetches fresh data
                // rather than reusing the old shape.
                model.InvalidateDay(model.SelectedDate);
                model.RefreshDayAsync();
                return;
            }

            DrawTimesheetStrip();
        }

        void EnsureWorkLogHooked()
        {
            // Subscribes at most once; if the planner is not available yet the flag stays false
            // and a later tab visit tries again.
            if (_workLogHooked) return;
            var planner = Planner.Singleton;
            if (planner == null) return;
            planner.WorkLogChanged += Planner_WorkLogChanged;
            _workLogHooked = true;
        }

        /// <summary>Takes down the work-log and day-applied subscriptions.</summary>
        internal void UnhookTimesheet()
        {
            // The planner handler is removed only when it was added, and the flag is reset so
            // EnsureWorkLogHooked can subscribe again later.
            if (_workLogHooked)
            {
                var planner = Planner.Singleton;
                if (planner != null) planner.WorkLogChanged -= Planner_WorkLogChanged;
                _workLogHooked = false;
            }

            var model = TimesheetModel;
            if (model != null) model.DayApplied -= Timesheet_DayApplied;
        }

        void Planner_WorkLogChanged(object sender, EventArgs e)
        {
            // Do the work on this window's dispatcher.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var model = TimesheetModel;
                if (model == null) return;

                // While the tab is not the heavy view the change is only noted, and
                // TimesheetTab_Checked re-reads the day when the tab is next shown.
                if (_viewModel?.IsTimesheetHeavy == true)
                {
                    // The tab is open: re-read now rather than waiting to be looked at.
                    model.InvalidateDay(model.SelectedDate);
                    model.RefreshDayAsync();
                }
                else
                {
                    _timesheetStale = true;
                }
            }));
        }

        void Timesheet_DayApplied(object sender, EventArgs e)
        {
            // The strip is drawn from the model's shape, so each applied day needs a redraw.
            DrawTimesheetStrip();
        }

        void TimesheetPreviousDay_Click(object sender, RoutedEventArgs e)
        {
            var model = TimesheetModel;
            // Setting SelectedDate is all the navigation does; the model handles loading the new
            // day.
            if (model != null) model.SelectedDate = model.SelectedDate.AddDays(-1);
        }

        void TimesheetNextDay_Click(object sender, RoutedEventArgs e)
        {
            var model = TimesheetModel;
            if (model != null) model.SelectedDate = model.SelectedDate.AddDays(1);
        }

        void TimesheetToday_Click(object sender, RoutedEventArgs e)
        {
            TimesheetModel?.SelectToday();
        }

        void TimesheetCopyButton_Click(object sender, RoutedEventArgs e)
        {
            // The copy button opens its own context menu below itself, as a dropdown of the copy
            // formats.
            if (!(sender is Button button) || button.ContextMenu == null) return;
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }

        void TimesheetCopy_PlainText_Click(object sender, RoutedEventArgs e)
        {
            CopyTimesheet(DayTextFormatter.Format, "plain text");
        }

        void TimesheetCopy_Csv_Click(object sender, RoutedEventArgs e)
        {
            CopyTimesheet(DayTextFormatter.FormatCsv, "CSV");
        }

        void TimesheetCopy_Html_Click(object sender, RoutedEventArgs e)
        {
            // Only HTML passes an explicit clipboard format; the other formats go through the
            // plain SetText overload.
            CopyTimesheet(DayTextFormatter.FormatHtml, "HTML", preferredFormat: TextDataFormat.Html);
        }

        void TimesheetCopy_Markdown_Click(object sender, RoutedEventArgs e)
        {
            CopyTimesheet(DayTextFormatter.FormatMarkdown, "Markdown");
        }

        void CopyTimesheet(Func<DateTime, IReadOnlyList<DayTextEntry>, string> formatter,
                           string description, TextDataFormat? preferredFormat = null)
        {
            var model = TimesheetModel;
            // With no model, no shape rows or no formatter there is nothing to copy, and the user
            // gets no message.
            if (model?.Shape?.Rows == null || formatter == null) return;

            try
            {
                // Rows of zero minutes are left out. Gaps are titled "Unaccounted", and segments
                // with a blank or missing title become "(untitled)".
                var entries = model.Shape.Rows
                    .Where(r => r != null && r.Minutes > 0)
                    .Select(r => new DayTextEntry(
                        start: r.Start,
                        end: r.End,
                        title: r.Kind == TimesheetDayRowKind.Gap
                            ? "Unaccounted"
                            : string.IsNullOrWhiteSpace(r.Segment?.Title) ? "(untitled)" : r.Segment.Title)).ToList();

                // The try covers both formatting and the clipboard write, so a failure in either
                // is logged and shown to the user in a message box.
                string text = formatter(model.SelectedDate, entries);
                if (preferredFormat.HasValue) Clipboard.SetText(text, preferredFormat.Value);
                else Clipboard.SetText(text);
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not copy the time log as " + description + ".", ex);
                MessageBox.Show(this,
                    "Unable to copy the log: " + ex.Message,
                    "Time Log", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>Points the agenda's Time Log tab at a date: it sets the date
        /// and switches the weighting to the timesheet.</summary>
        internal void ShowTimesheet(DateTime date)
        {
            if (_viewModel == null) return;
            // The time is stripped so the tab always shows the whole day.
            _viewModel.Timesheet.SelectedDate = date.Date;
            _viewModel.Weighting = AgendaWeighting.Timesheet;
        }

        #region Unaccounted day actions

        /// <summary>Click on an unaccounted gap: ask what happened in it, and write it
        /// up so the day reconciles. The prompt is pre-filled with the gap's own times
        /// and offers the day's categories.</summary>
        void TimesheetGapRow_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement element)) return;
            // Only gap rows open the prompt; clicks on recorded rows are ignored here.
            if (!(element.Tag is TimesheetEntryRowViewModel row) || !row.IsGap) return;
            if (!EnsureCanRecord()) return;

            EnsureWorkLogPrompt();
            // The answer callback is set before the prompt opens, so the shared prompt reports to
            // this gap's handler and not to one left over from an earlier use.
            _workLogAnswered = result => RecordGapWork(row, result);
            _workLogPrompt.PrepareForSpan(
                $"What were you doing between {row.Start:HH:mm} and {row.End:HH:mm}?",
                row.Start, row.End, description: null, categories: AvailableCategories());
            WorkLogPromptHost.Content = _workLogPrompt;
            // The popup is anchored to the clicked row.
            OpenWorkLogPrompt(element ?? (FrameworkElement)this);
        }

        void TimesheetMergeGapUp_Click(object sender, RoutedEventArgs e)
        {
            // Marking the click handled keeps it from bubbling on to a parent element's click
            // handler.
            e.Handled = true;
            MergeGapInto(sender, above: true);
        }

        void TimesheetMergeGapDown_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            MergeGapInto(sender, above: false);
        }

        void MergeGapInto(object sender, bool above)
        {
            var row = (sender as FrameworkElement)?.Tag as TimesheetEntryRowViewModel;
            if (row == null || !row.IsGap) return;
            var planner = Planner.Singleton;
            if (planner == null) return;

            // A scheduled meeting beside the gap: record a copy of it over the gap so
            // the day reconciles.
            var meeting = above ? row.MergeUpAppointment : row.MergeDownAppointment;
            if (meeting != null)
            {
                if (!EnsureCanRecord()) return;
                // The copy is stored as ExtraTime with the meeting's category, spans exactly the
                // gap, and goes to the default work-log account.
                planner.LogWork(new WorkLogEntry
                {
                    AccountEntryId = DefaultWorkLogAccount(),
                    Title = WorkLogExtraTime.TitleFor(meeting.SourceTitle),
                    Category = meeting.SourceCategory,
                    Start = row.Start,
                    End = row.End,
                    Kind = WorkLogKind.ExtraTime,
                    Source = WorkLogSource.Manual
                });
                return;
            }

            // Without a meeting, the gap is folded into the neighbouring log entry named by the
            // row's merge target id; an unknown id does nothing.
            var target = planner.FindWorkLogEntry(above ? row.MergeUpTargetId : row.MergeDownTargetId);
            if (target == null) return;

            // Merging up moves the entry's end forward to the gap's end, so 09:00–10:00 beside a
            // 10:00–10:30 gap becomes 09:00–10:30; merging down moves the entry's start back to
            // the gap's start. An entry that already covers the gap on that side is left alone.
            if (above) { if (target.End >= row.End) return; target.End = row.End; }
            else { if (target.Start <= row.Start) return; target.Start = row.Start; }

            // A merged entry counts as a manual edit.
            target.Source = WorkLogSource.Manual;
            planner.UpdateWorkLog(target);
        }

        void RecordGapWork(TimesheetEntryRowViewModel row, WorkLogPromptResult result)
        {
            // An empty or dismissed answer records nothing; otherwise the gap's start is the
            // fallback when the prompt returns no start time.
            if (Planner.Singleton == null || row == null || result == null || result.IsNone) return;
            RecordNewEntry(row.Start, result);
        }

        string DefaultWorkLogAccount()
        {
            // Account order: the timesheet's selected account, then the primary account if enabled
            // and set, then the secondary on the same terms, and lastly the personal account id,
            // which may itself be empty.
            var selected = TimesheetModel?.SelectedAccount?.EntryId;
            if (!string.IsNullOrWhiteSpace(selected)) return selected;
            var settings = MyPACore.Properties.Settings.Default;
            if (settings.UsePrimaryAccount && !string.IsNullOrWhiteSpace(settings.PrimaryAccountEntryId))
                return settings.PrimaryAccountEntryId;
            if (settings.UseSecondaryAccount && !string.IsNullOrWhiteSpace(settings.SecondaryAccountEntryId))
                return settings.SecondaryAccountEntryId;
            return settings.PersonalAccountEntryId;
        }

        #region Editing and removing recorded entries

        void TimesheetEditEntry_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is FrameworkElement element)) return;
            var row = element.Tag as TimesheetEntryRowViewModel;
            // Rows that are not tied to a work-log entry, such as gaps, find nothing and the click
            // does nothing.
            var entry = FindEntryFor(row);
            if (entry == null) return;

            EnsureWorkLogPrompt();
            // The prompt is pre-filled with the entry's own span, title and category, and its
            // answer goes to ApplyEntryCorrection.
            _workLogAnswered = result => ApplyEntryCorrection(entry, result);
            _workLogPrompt.PrepareForSpan(
                "What were you doing, and when?", entry.Start, entry.End,
                description: entry.Title, categories: AvailableCategories(),
                category: entry.Category);
            WorkLogPromptHost.Content = _workLogPrompt;
            OpenWorkLogPrompt(element ?? (FrameworkElement)this);
        }

        /// <summary>Applies an edit to an existing entry. An entry recast as time
        /// off is removed from the log and written to the calendar instead.</summary>
        void ApplyEntryCorrection(WorkLogEntry entry, WorkLogPromptResult result)
        {
            var planner = Planner.Singleton;
            if (planner == null || entry == null || result == null) return;

            // Missing times fall back in turn: no start keeps the entry's start, and no end adds
            // the prompt's minutes to the start, so a 10:00 entry with 30 minutes and no end
            // becomes 10:00–10:30.
            var start = result.Start ?? entry.Start;
            var end = result.End ?? start.AddMinutes(result.Minutes);

            // Any kind other than Work counts as off-time, and off-time is kept out of the work
            // log.
            if (result.Kind != WorkLogPromptKind.Work)
            {
                // Recast as time off: drop the entry and write it to the calendar.
                planner.DeleteWorkLog(entry);
                WriteToCalendar(planner, result, start, end);
                return;
            }

            // A missing description keeps the old title, but the category is always replaced by
            // the prompt's value, even when that value is empty.
            entry.Title = result.Description ?? entry.Title;
            entry.Category = result.Category;
            entry.Start = start;
            entry.End = end;
            entry.Source = WorkLogSource.Manual;
            planner.UpdateWorkLog(entry);
        }

        void TimesheetDeleteEntry_Click(object sender, RoutedEventArgs e)
        {
            var element = sender as FrameworkElement;
            var entry = FindEntryFor(element?.Tag as TimesheetEntryRowViewModel);
            if (entry == null) return;

            // The entry is held until confirmation, since the popup's buttons carry no reference
            // to it.
            _pendingWorkLogDelete = entry;
            DeleteWorkLogMessage.Text =
                $"Remove “{entry.Title}” ({TimesheetViewModel.FormatSpan(entry.Minutes)}) from the record? This does not undo the work, only the note of it.";
            DeleteWorkLogPopup.PlacementTarget = element;
            DeleteWorkLogPopup.IsOpen = true;
        }

        void ConfirmDeleteWorkLog_Click(object sender, RoutedEventArgs e)
        {
            // The pending entry is taken and cleared before the popup closes, so
            // DeleteWorkLogPopup_Closed clearing it cannot lose the entry being confirmed.
            var entry = _pendingWorkLogDelete;
            _pendingWorkLogDelete = null;
            DeleteWorkLogPopup.IsOpen = false;
            if (entry == null) return;
            Planner.Singleton?.DeleteWorkLog(entry);
        }

        void CancelDeleteWorkLog_Click(object sender, RoutedEventArgs e)
        {
            DeleteWorkLogPopup.IsOpen = false;
        }

        void DeleteWorkLogPopup_Closed(object sender, EventArgs e)
        {
            // Closing the popup by any route drops the pending entry, so a later confirm cannot
            // delete an entry from an earlier, abandoned request.
            _pendingWorkLogDelete = null;
        }
        #endregion

        /// <summary>Adds an entry by hand for a period nothing else captured. The
        /// default span is the day's longest unaccounted gap, or otherwise a
        /// stretch ending now, or the last hour of the working day.</summary>
        void TimesheetAddEntry_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureCanRecord()) return;

            var model = TimesheetModel;
            if (model == null) return;

            EnsureWorkLogPrompt();
            var span = SuggestSpanForNewEntry(model);
            // The suggested start is also the fallback start if the prompt returns no start time
            // of its own.
            _workLogAnswered = result => RecordNewEntry(span.start, result);
            _workLogPrompt.PrepareForSpan(
                "What do you want to record?", span.start, span.end,
                description: null, categories: AvailableCategories());
            WorkLogPromptHost.Content = _workLogPrompt;
            OpenWorkLogPrompt(sender as FrameworkElement ?? (FrameworkElement)this);
        }

        (DateTime start, DateTime end) SuggestSpanForNewEntry(TimesheetViewModel model)
        {
            var shape = model.Shape;
            // The longest gap wins; for gaps 20 and 45 minutes long, the 45-minute gap is
            // suggested.
            var gap = shape?.Rows?.Where(r => r.Kind == TimesheetDayRowKind.Gap)
                                  .OrderByDescending(r => r.Minutes)
                                  .FirstOrDefault();
            if (gap != null) return (gap.Start, gap.End);

            var day = model.SelectedDate.Date;
            if (day == DateTime.Today)
            {
                var now = DateTime.Now;
                // For today with no gap, the span ends now and runs back by the estimate, but at
                // least five minutes: an estimate of 3 gives now minus 5 minutes.
                var minutes = WorkLogEstimate.For(now, null, LastRecordedEndOn(day));
                return (now.AddMinutes(-Math.Max(5, minutes)), now);
            }

            var working = TimesheetWorkingHours.ForDay(TimesheetWorkingHours.ArrayFor(
                MyPACore.Properties.Settings.Default, model.SelectedAccount?.EntryId), day);
            // For another day the span is the hour before the working day's end for the account;
            // when that end is zero, 17:00 is used, giving 16:00–17:00.
            var destination = working.End > TimeSpan.Zero ? day.Add(working.End) : day.AddHours(17);
            return (destination.AddHours(-1), destination);
        }

        /// <summary>The close of the latest recorded span on a day, for estimating
        /// how long a quick note took. Null when nothing was recorded.</summary>
        static DateTime? LastRecordedEndOn(DateTime day)
        {
            try
            {
                var entries = Planner.Singleton?.GetWorkLog(day);
                if (entries == null) return null;

                DateTime? latest = null;
                foreach (var entry in entries)
                {
                    // Zero-length and null entries are skipped, so only real spans set the latest
                    // end.
                    if (entry == null || entry.Minutes <= 0) continue;
                    if (latest == null || entry.End > latest.Value) latest = entry.End;
                }
                return latest;
            }
            catch (Exception ex)
            {
                // A failed read is logged and treated as nothing recorded, so the suggestion still
                // goes ahead.
                Logger.LogVerbose($"Could not read the day's log for the record prompt: {ex.Message}");
                return null;
            }
        }

        void RecordNewEntry(DateTime fallbackStart, WorkLogPromptResult result)
        {
            var planner = Planner.Singleton;
            if (planner == null || result == null || result.IsNone) return;

            var start = result.Start ?? fallbackStart;
            // Ends are derived as in ApplyEntryCorrection: with no explicit end, the prompt's
            // minutes are added to the start.
            var end = result.End ?? start.AddMinutes(result.Minutes);

            // Off-time never joins the work log: it is written to the Calendar instead.
            if (result.Kind != WorkLogPromptKind.Work)
            {
                WriteToCalendar(planner, result, start, end);
                return;
            }

            // New manual entries go to the default account as OtherWork, titled "Work" when no
            // description was given.
            planner.LogWork(new WorkLogEntry
            {
                AccountEntryId = DefaultWorkLogAccount(),
                Title = result.Description ?? "Work",
                Category = result.Category,
                Start = start,
                End = end,
                Kind = WorkLogKind.OtherWork,
                Source = WorkLogSource.Manual
            });
        }

        /// <summary>Writes off-time to the default account's Calendar: a commuting
        /// or out-of-office block, or otherwise a busy appointment.</summary>
        void WriteToCalendar(Planner planner, WorkLogPromptResult result, DateTime start, DateTime end)
        {
            var account = DefaultWorkLogAccount();
            // Without any account id nothing is written, and the timesheet is not refreshed.
            if (string.IsNullOrEmpty(account)) return;

            switch (result.Kind)
            {
                case WorkLogPromptKind.Commute:
                    planner.BlockOffTimeForCommuting(account, start, end);
                    RefreshTimesheetAfterCalendarWrite(start);
                    break;
                case WorkLogPromptKind.OutOfOffice:
                    planner.BlockOffTimeForOOO(account, start, end);
                    RefreshTimesheetAfterCalendarWrite(start);
                    break;
                // Every kind other than commute and out-of-office ends up here, as a busy
                // appointment with explicit times and the prompt's category if one was given.
                default:
                    var info = new QuickAppointmentInfo
                    {
                        Account = account,
                        Subject = result.Description ?? "Meeting",
                        Start = start,
                        End = end,
                        HasExplicitTime = true,
                        BusyStatus = (int)Microsoft.Office.Interop.Outlook.OlBusyStatus.olBusy
                    };
                    if (!string.IsNullOrWhiteSpace(result.Category)) info.Categories.Add(result.Category);
                    planner.CreateQuickAppointment(account, info);
                    RefreshTimesheetAfterCalendarWrite(start);
                    break;
            }
        }

        /// <summary>
        /// Only the day of the start is invalidated and possibly re-read.
        /// </summary>
        void RefreshTimesheetAfterCalendarWrite(DateTime start)
        {
            var model = TimesheetModel;
            if (model == null) return;

            // The write changed that day: drop its cached shape, and re-read it if
            // it is on screen.
            model.InvalidateDay(start.Date);
            // A day that is not on screen only loses its cached shape, and is read fresh when next
            // selected.
            if (model.SelectedDate == start.Date && _viewModel?.IsTimesheetHeavy == true)
                model.RefreshDayAsync();
        }

        IEnumerable<string> AvailableCategories()
        {
            var planner = Planner.Singleton;
            if (planner == null) return Enumerable.Empty<string>();
            try
            {
                // The list is built inside the try with ToList, so errors raised while the
                // categories are enumerated are caught here too. Blank names are dropped, and the
                // rest are sorted case-insensitively in the current culture.
                return planner.GetOutlookCategories(DefaultWorkLogAccount())
                    .Select(c => c?.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
            {
                Logger.LogVerbose($"Could not read the categories for the record prompt: {ex.Message}");
                return Enumerable.Empty<string>();
            }
        }

        static WorkLogEntry FindEntryFor(TimesheetEntryRowViewModel row)
        {
            // A null row or an empty id returns null without asking the planner.
            if (string.IsNullOrEmpty(row?.WorkLogId)) return null;
            return Planner.Singleton?.FindWorkLogEntry(row.WorkLogId);
        }

        bool EnsureCanRecord()
        {
            // When recording is not possible the user is told why and the caller stops.
            if (WorkLogRecorder.CanRecord) return true;
            MessageBox.Show("No account offers a Journal folder, so time cannot be recorded.",
                "Time Log", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        #endregion

        #region Timesheet strip (scaled to the work day)

        void TimesheetStrip_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Band positions come from the canvas's actual size, so every resize needs a fresh
            // layout.
            DrawTimesheetStrip();
        }

        /// <summary>Draws the day's busy spans in proportion to the work day: each band
        /// is placed and sized by where on the day it falls.</summary>
        void DrawTimesheetStrip()
        {
            var strip = TimesheetStripCanvas;
            var hours = TimesheetStripHours;
            var model = TimesheetModel;
            if (strip == null || hours == null) return;

            // Both canvases are cleared before the size and shape checks, so a missing shape or
            // zero size leaves them empty rather than showing a previous day.
            strip.Children.Clear();
            hours.Children.Clear();

            double height = strip.ActualHeight;
            double width = strip.ActualWidth;
            if (model?.Shape == null || height <= 0 || width <= 0) return;

            var shape = model.Shape;
            // A day whose end is not after its start has no scale, so no bands, labels or marker
            // are drawn.
            if ((shape.End - shape.Start).TotalMinutes <= 0) return;

            foreach (var band in model.StripBands)
            {
                // Offset and Extent are multiplied by the canvas height: with height 400, an
                // offset of 0.25 and an extent of 0.125 give a band at 100 pixels that is 50
                // pixels tall. The one-pixel minimum keeps very short bands visible.
                double top = band.Offset * height;
                double barHeight = Math.Max(1.0, band.Extent * height);

                var rect = new Rectangle
                {
                    Width = width,
                    Height = barHeight,
                    RadiusX = 2,
                    RadiusY = 2,
                    Fill = band.Fill,
                    ToolTip = band.Description
                };

                if (band.IsGap)
                {
                    // Gap bands swap their own fill for a fixed translucent one and use the band
                    // colour as a dashed outline instead.
                    rect.Fill = new SolidColorBrush(Color.FromArgb(0x26, 0xE0, 0xB9, 0x80));
                    rect.Stroke = band.Fill;
                    rect.StrokeThickness = 1;
                    rect.StrokeDashArray = new DoubleCollection { 2, 2 };
                }

                Canvas.SetLeft(rect, 0);
                Canvas.SetTop(rect, top);
                strip.Children.Add(rect);
            }

            DrawStripHours(hours, shape, height);
            DrawStripNowMarker(strip, shape, height, width);
        }

        static void DrawStripHours(Canvas hours, TimesheetDayShape shape, double height)
        {
            if ((shape.End - shape.Start).TotalMinutes <= 0) return;

            // Widen the step between labels until each has about 22 pixels, up to
            // every sixth hour.
            int step = 1;
            while ((shape.End - shape.Start).TotalMinutes / 60 / step * 22 > height && step < 6) step++;

            // Marks start on the whole hour at or before the day's start; a mark before the start,
            // such as 09:00 for a 09:30 start, is skipped.
            for (var mark = new DateTime(shape.Start.Year, shape.Start.Month, shape.Start.Day, shape.Start.Hour, 0, 0);
                 mark <= shape.End;
                 mark = mark.AddHours(1))
            {
                if (mark < shape.Start) continue;
                // The step is tested against the clock hour, not the hours since the start, so a
                // step of 2 labels 10:00, 12:00 and so on.
                if (mark.Hour % step != 0) continue;

                // A mark is placed at its share of the day: 12:00 in a 09:00–17:00 day on 100
                // pixels sits at 180 / 480 × 100 = 37.5.
                var offset = (mark - shape.Start).TotalMinutes / (shape.End - shape.Start).TotalMinutes * height;

                var label = new TextBlock
                {
                    Text = mark.ToString("HH:mm"),
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x98, 0xA0, 0xAC))
                };
                Canvas.SetLeft(label, 6);
                // Raising each label by 7 pixels centres its text on the hour, and the clamp keeps
                // the first label from going above the top of the canvas.
                Canvas.SetTop(label, Math.Max(0, offset - 7));
                hours.Children.Add(label);
            }
        }

        /// <summary>A line at today's current time, so the tab can be read as "how far
        /// through the day am I". Only drawn while the clock falls inside the day's
        /// span.</summary>
        static void DrawStripNowMarker(Canvas canvas, TimesheetDayShape shape, double height, double width)
        {
            var now = DateTime.Now;
            // Other days, and today outside the shape's span, get no marker.
            if (now < shape.Start || now > shape.End) return;

            double totalMinutes = (shape.End - shape.Start).TotalMinutes;
            if (totalMinutes <= 0) return;

            double offset = (now - shape.Start).TotalMinutes / totalMinutes * height;

            var marker = new Rectangle
            {
                Width = width,
                Height = 2,
                Fill = new SolidColorBrush(Color.FromRgb(0xB0, 0x21, 0x21)),
                ToolTip = "Now"
            };
            Canvas.SetLeft(marker, 0);
            // Raising the two-pixel line by one centres it on the current time; the clamp keeps it
            // on the canvas at the very start of the day.
            Canvas.SetTop(marker, Math.Max(0, offset - 1));
            canvas.Children.Add(marker);
        }
        #endregion

        #endregion
    }
}
