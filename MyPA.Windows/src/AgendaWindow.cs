using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Office.Interop.Outlook;
using MyPA.Agenda;
using MyPA.Planning;
using MyPA.Tasks;
using Action = System.Action;
using Button = System.Windows.Controls.Button;
using Exception = System.Exception;
using Rectangle = System.Windows.Shapes.Rectangle;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Timers.Timer;

namespace MyPA
{
    public partial class AgendaWindow
    {
        // ===== composing forms =====
        // Each opens in a popup. Opened over a card or a day it pops up against that anchor; opened
        // against the window itself it is centred over the window.

        private static async Task AttachEmailFileAsync(MyPA.Mail.Compose.MailComposerViewModel form, MyPA.Mail.MailAttachmentItem item)
        {
            var planner = Planner.Singleton;
            // Nothing is fetched while offline or without a planner or an item.
            if (planner is null || item == null || planner.IsOffline) return;
            string path = null;
            // The attachment is saved through the interactive Outlook work queue with a 60-second
            // limit.
            await OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.Interactive, TimeSpan.FromSeconds(60),
                () => path = planner.SaveAttachmentForOpening(item.Message.EntryId, item.Message.StoreId, item.File.Position),
                "Fetching an attachment for a new email");
            // When the attachment could not be saved, the path stays null and no file is added.
            if (path != null) form.AddFiles(new[] { path });
        }

        /// <summary>
        /// In the mail and triage weightings the New Email button starts a new message in the mail view.
        /// Everywhere else it opens the email composer.
        /// </summary>
        private void MailNewEmail_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel?.Weighting == AgendaWeighting.Mail || _viewModel?.Weighting == AgendaWeighting.Triage) {
                if (MailViewControl != null) {
                    // The selected mail account is used first, then the agenda's chosen calendar
                    // account. If the mail view is missing, this falls through to the composer.
                    MailViewControl.StartNew(_viewModel.MailView?.SelectedAccount?.EntryId ?? AccountForNewItems(), null, null);
                    return;
                }
            }
            ShowEmailComposer(MailNewEmailButton);
        }

        /// <summary>
        /// In the triage weighting the window's own refresh serves the calendar too; otherwise only the mail view is refreshed.
        /// </summary>
        private void MailRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Without a triage view model, the Triage weighting refreshes only the mail view.
            if (_viewModel?.Weighting == AgendaWeighting.Triage && _triageViewModel != null) {
                RefreshButton_Click(sender, e);
                return;
            }
            _viewModel?.MailView?.Refresh();
        }

        /// <summary>
        /// The target-date calendar shared by every editor's date button, hosted over this window.
        /// </summary>
        private TargetDatePopup _targetDate => TargetDatePopup.For(this);

        /// <summary>
        /// Shows the target-date calendar against a date button. Opening it closes the contacts and thread
        /// popups so they never stack up over each other.
        /// </summary>
        internal void ShowTargetDate(FrameworkElement anchor, TargetDateRequest request, Action<TargetDateResult> apply,
            PopupPlacement placement = PopupPlacement.Below)
        {
            // The other popups stay as they are when the calendar declines to show.
            if (!_targetDate.Show(anchor, request, apply, placement)) return;
            if (ContactsPopup != null) ContactsPopup.IsOpen = false;
            if (ThreadPopup != null) ThreadPopup.IsOpen = false;
        }

        /// <summary>Whether the target-date calendar is open.</summary>
        internal bool IsTargetDateOpen => _targetDate.IsOpen;

        /// <summary>Closes the target-date calendar.</summary>
        internal void CloseTargetDate() => _targetDate.Close();

        /// <summary>The durations popup, hosted over this window: a clock for time left, a calendar for when it is needed.</summary>
        private DurationPopup Durations => _durations ?? (_durations = DurationPopup.For(this));

        /// <summary>
        /// Shows the time-left picker for the given tasks: each one's own facts when alone, or the average
        /// working day when several are checked.
        /// </summary>
        internal void ShowTimeLeft(IReadOnlyList<OutlookTask> tasks, FrameworkElement anchor, Action<int> apply,
            PopupPlacement placement = PopupPlacement.Below, bool withTitle = true)
        {
            // Null entries are skipped. With no tasks left, or no callback, nothing opens.
            var list = (tasks ?? Array.Empty<OutlookTask>()).Where(t => t != null).ToList();
            if (list.Count == 0 || apply == null) return;
            var now = DateTime.Now;
            TimeLeftRequest request;
            if (list.Count == 1) {
                request = new TimeLeftRequest {
                    Title = withTitle ? list[0].Title : null,
                    Facts = DurationSource.For(list[0], now),
                    LeftMinutes = Math.Max(0, list[0].EstimatedMinutes)
                };
            } else {
                // With several tasks, the estimate shown is only the first task's. The working day
                // is averaged over the task sets of all the checked tasks.
                var estimateMinutes = Math.Max(0, list[0].EstimatedMinutes);
                var avgDayMinutes = WorkingDay.AverageMinutes(DurationSource.HoursFor(list.Select(t => t.TaskSetId)));
                request = new TimeLeftRequest {
                    Title = list.Count + " tasks",
                    Facts = new TaskTimeFacts { EstimateMinutes = estimateMinutes, DayMinutes = avgDayMinutes },
                    LeftMinutes = estimateMinutes
                };
            }
            if (Durations.ShowLeft(anchor, request, apply, placement)) CloseListPopups();
        }

        /// <summary>
        /// Shows the time-needed calendar for the given tasks, aimed at the earliest due date from today on.
        /// </summary>
        internal void ShowTimeNeeded(IReadOnlyList<OutlookTask> tasks, FrameworkElement anchor, string title, Action<int> apply)
        {
            var list = (tasks ?? Array.Empty<OutlookTask>()).Where(t => t != null).ToList();
            if (list.Count == 0 || apply == null) return;
            // Due dates before today are ignored, and the earliest remaining one is used. When
            // every date is past or missing, the target is null.
            var target = list.Select(t => TargetDateText.FromTask(t.DueDate))
                .Where(d => d is { } at && at >= DateTime.Today).OrderBy(d => d.Value).FirstOrDefault();
            var request = new TimeNeededRequest {
                Title = title ?? (list.Count == 1 ? list[0].Title : list.Count + " tasks"),
                Minutes = list.Count == 1 ? Math.Max(0, list[0].EstimatedMinutes) : 30,
                Target = target,
                Hours = DurationSource.HoursFor(list.Select(t => t.TaskSetId)),
                Now = DateTime.Now
            };
            if (Durations.ShowNeeded(anchor, request, apply)) CloseListPopups();
        }

        /// <summary>
        /// The duration popup for a card's tasks, anchored per where the card is. No time left marks the tasks complete.
        /// </summary>
        private void ShowTimeLeftForPanelTasks(IReadOnlyList<OutlookTask> tasks, FrameworkElement anchor, object cardDataContext)
            => ShowTimeLeft(tasks, anchor, async minutes => {
                TaskCommandResult result;
                // Any positive value sets the duration. Zero or less means no time is left, so the
                // tasks are marked complete.
                if (minutes > 0) {
                    result = TaskCommands.SetDuration(tasks, minutes);
                } else {
                    // Nothing is replanned while the tasks are set to zero minutes and marked
                    // complete. Replanning between the two calls would see zero-minute tasks that
                    // are still open.
                    using (ReplanCoordinator.SuspendReplanning(true)) {
                        TaskCommands.SetDuration(tasks, 0);
                        // Only the status result is reported. If the zero duration fails but
                        // completion succeeds, the card is still marked pending.
                        result = TaskCommands.SetStatus(tasks, OlTaskStatus.olTaskComplete);
                    }
                }
                // Only a card on the agenda canvas marks its task pending. Cards from the day list
                // or the inventory just get the report and refresh.
                if (result.AnySucceeded && cardDataContext is AgendaBlockItemViewModel block)
                    _viewModel?.MarkTaskPending(block.Task?.Id);
                await ReportAndRefresh(result);
            }, SidePlacement(cardDataContext), withTitle: true);

        /// <summary>Closes the contacts and thread dropdowns.</summary>
        internal void CloseListPopups()
        {
            if (ContactsPopup != null) ContactsPopup.IsOpen = false;
            if (ThreadPopup != null) ThreadPopup.IsOpen = false;
        }

        /// <summary>
        /// Closes whichever anchored picker is showing over this window.
        /// </summary>
        internal void ClosePickerPopups() => AnchoredPopup.ShowingOver(this)?.Close();

        /// <summary>
        /// Which side of a duration button the picker appears on, by what the card is showing: day and inventory
        /// tasks get it beside the button, everything else below it.
        /// </summary>
        internal static PopupPlacement SidePlacement(object cardDataContext) =>
            cardDataContext is DayTaskViewModel or InventoryTaskViewModel ? PopupPlacement.Beside : PopupPlacement.Below;

        /// <summary>
        /// Shows the new-task composing form, defaulting when triggered from the particular buttons.
        /// If the clicked button is clicked again while the form is open, it closes instead of reopening.
        /// </summary>
        private void ShowTaskComposer(object anchor, DateTime? dueDate = null, int? status = null)
        {
            try {
                if (ToggledClosed(anchor)) return;
                // The first use builds the form. Later uses reset it with the current account
                // choice, so a reused form does not keep a stale account.
                if (_taskComposer == null) EnsureTaskComposer();
                else _taskComposer.PrepareForReuse(AccountForNewItems(), AccountsForNewItems());
                _taskComposer.IsCompact = false;
                // The due date and status are prefilled only when given, so a plain Add leaves the
                // form's own defaults.
                if (dueDate.HasValue) _taskComposer.PrefillDueDate(dueDate.Value);
                if (status.HasValue) _taskComposer.PrefillStatus(status.Value);
                OpenComposePopup(anchor, _taskComposer);
            } catch (Exception ex) {
                Logger.LogError("Planner: failed to open the new task composer.", ex);
                MessageBox.Show(this, "Unable to open the new task form: " + ex.Message,
                    "Planner", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Edits an existing task in the composing form (see <see cref="QuickTaskComposer.BeginEdit"/>),
        /// anchored over the card the task came from, or against the window itself when there isn't one.
        /// The form closes if the anchoring card is recycled for another item.
        /// </summary>
        private void ShowTaskEditor(OutlookTask task, FrameworkElement anchor)
        {
            if (task == null || string.IsNullOrEmpty(task.Id)) return;
            try {
                EnsureTaskComposer();
                _taskComposer.IsCompact = false;
                _taskComposer.BeginEdit(task, AccountsForNewItems());
                // A hidden or missing card cannot anchor the form, so it is centred over the
                // window instead.
                var target = anchor != null && anchor.IsVisible ? anchor : (FrameworkElement)this;
                OpenComposePopup(target, _taskComposer);
                // The data-context watch is attached after OpenComposePopup. OpenComposePopup
                // calls ReleaseAnchor, which clears _editAnchor, so hooking it earlier would be
                // undone at once. The window itself is never watched, because it is never
                // recycled.
                if (!ReferenceEquals(target, this)) { _editAnchor = target; _editAnchor.DataContextChanged += EditAnchor_DataContextChanged; }
            } catch (Exception ex) {
                Logger.LogError("Planner: failed to open the task form.", ex);
                MessageBox.Show(this, "Unable to open the task form: " + ex.Message,
                    "Planner", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Edits an existing appointment in its form. Generated and plan-around-only appointments
        /// keep the read-only inspector.
        /// </summary>
        private void ShowAppointmentEditor(OutlookAppointment appointment, FrameworkElement anchor)
        {
            if (appointment == null || string.IsNullOrEmpty(appointment.Id)) return;
            // Generated and plan-around-only appointments are never opened in the editable form.
            if (appointment.Generated || appointment.PlanAroundOnly)
            {
                ShowAppointmentInspectorWithWait(appointment.Id);
                return;
            }
            try {
                EnsureAppointmentComposer();
                _appointmentComposer.IsCompact = false;
                _appointmentComposer.BeginEdit(appointment, AccountsForNewItems());
                var target = anchor != null && anchor.IsVisible ? anchor : (FrameworkElement)this;
                OpenComposePopup(target, _appointmentComposer);
                // This is attached after the popup opens for the same reason as in the task
                // editor: OpenComposePopup releases any earlier edit anchor.
                if (!ReferenceEquals(target, this)) { _editAnchor = target; _editAnchor.DataContextChanged += EditAnchor_DataContextChanged; }
            } catch (Exception ex) {
                Logger.LogError("Planner: failed to open the appointment form.", ex);
                MessageBox.Show(this, "Unable to open the appointment form: " + ex.Message,
                    "Planner", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void EnsureAppointmentComposer()
        {
            if (_appointmentComposer != null) return;
            _appointmentComposer = new QuickAppointmentComposer(AccountForNewItems(), AccountsForNewItems()) {
                FormWidth = ComposeFormWidth
            };
            _appointmentComposer.Cancelled += (s, e) => { CloseComposePopup(); };
            _appointmentComposer.AppointmentSaved += (s, a) => { CloseComposePopup(); };
            _appointmentComposer.ShowAppointmentRequested += (s, appointment) => { CloseComposePopup(); NavigateTo(appointment.StartTime, appointment.Id); };
            _appointmentComposer.Expanded += (s, e) => ReflowComposePopup();
            _appointmentComposer.WidthChangeRequested += (s, delta) => ReflowComposePopup();
        }

        /// <summary>
        /// The anchored card changed its data context while the task or appointment editor was up, so
        /// what it belonged to is no longer what is on screen: the form closes.
        /// </summary>
        private void EditAnchor_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) => CloseComposePopup();

        private void EnsureTaskComposer()
        {
            if (_taskComposer != null) return;
            _taskComposer = new QuickTaskComposer(AccountForNewItems(), AccountsForNewItems()) {
                FormWidth = ComposeFormWidth
            };
            _taskComposer.TaskCreated += QuickTaskWindow_TaskCreated;
            _taskComposer.ShowTaskRequested += (s, task) => { CloseComposePopup(); ShowTaskInBoard(task); };
            _taskComposer.TaskSaved += (s, task) => { CloseComposePopup(); };
            _taskComposer.Cancelled += (s, e) => { CloseComposePopup(); };
            _taskComposer.Expanded += (s, e) => ReflowComposePopup();
            _taskComposer.WidthChangeRequested += (s, delta) => ReflowComposePopup();
        }

        /// <summary>
        /// Shows the new-appointment form, toggling like the task form. A selected range prefills start and end;
        /// otherwise a given day date prefills the start date.
        /// </summary>
        private void ShowAppointmentComposer(object anchor, DateTime? date = null)
        {
            try {
                if (ToggledClosed(anchor)) return;
                if (_appointmentComposer == null) EnsureAppointmentComposer();
                else _appointmentComposer.PrepareForReuse(AccountForNewItems(), AccountsForNewItems());
                _appointmentComposer.IsCompact = false;
                // A selected range on the agenda wins over the given day. The date only prefills
                // the form when no range is selected.
                if (_viewModel?.SelectedRange is AgendaRangeSelection selection)
                    _appointmentComposer.PrefillRange(selection.Start, selection.End);
                else if (date.HasValue) _appointmentComposer.PrefillDate(date.Value);
                OpenComposePopup(anchor, _appointmentComposer);
            } catch (Exception ex) {
                Logger.LogError("Planner: failed to open the new appointment composer.", ex);
                MessageBox.Show(this, "Unable to open the new appointment form: " + ex.Message,
                    "Planner", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens a new email.
        /// </summary>
        private void ShowEmailComposer(object anchor)
            => ShowContactComposer(anchor, meeting: false);

        /// <summary>
        /// Opens a standalone message window, handing it prepare to run on its form.
        /// </summary>
        internal void ShowEmailComposerWith(object anchor, Func<MyPA.Mail.Compose.MailComposerViewModel, Task> prepare)
        {
            CloseComposePopup();
            OpenEmailWindow(null, null, prepare);
        }

        /// <summary>
        /// Opens a standalone message window (see MyPA.Mail.Compose.MailComposeWindow). Every email entry point
        /// lands here.
        /// </summary>
        internal void OpenEmailWindow(string toAddress, string subject,
            Func<MyPA.Mail.Compose.MailComposerViewModel, Task> prepare = null)
        {
            // A blank address means no recipients. Any other address is trimmed and becomes the
            // only recipient.
            var recipients = string.IsNullOrWhiteSpace(toAddress) ? null : new[] { toAddress.Trim() };
            _lastEmailWindow = MyPA.Mail.Compose.MailComposeWindow.OpenNew(this, AccountForNewItems(), recipients, subject, prepare);
        }

        /// <summary>Writes a new email to a chosen recipient.</summary>
        internal void ShowEmailComposerTo(string address, string subject)
        {
            CloseComposePopup();
            ShowContactComposer(this, meeting: false, toAddress: address, subject: subject);
        }

        /// <summary>
        /// Opens a new email or meeting. An email opens its own standalone window; a meeting opens the shared
        /// contact compose form with the chosen contact already in its To field, and Open hands it over to Outlook.
        /// </summary>
        private void ShowContactComposer(object anchor, bool meeting, string toAddress = null, string subject = null,
            Action<MyPA.Contacts.ContactComposeViewModel> prepare = null)
        {
            // Emails never use the compose popup. Any open form is closed and a standalone window
            // is opened instead.
            if (!meeting) {
                CloseComposePopup();
                OpenEmailWindow(toAddress, subject);
                return;
            }
            try {
                if (ToggledClosed(anchor)) return;
                // The "All" entry and accounts without an EntryId are left out of the account
                // choices.
                var accounts = (_board?.Accounts ?? Enumerable.Empty<AccountOption>())
                    .Where(a => a != null && !a.IsAll && !string.IsNullOrEmpty(a.EntryId))
                    .Select(a => new MyPA.Contacts.ContactFilterOption(a.DisplayName, a.EntryId, false, false, false))
                    .ToList();
                var normal = MyPA.Contacts.ContactKey.Normalize(toAddress);
                var contact = normal != null ? Planner.Singleton?.Contacts?.Snapshot()?.Find(normal) : null;
                var form = new MyPA.Contacts.ContactComposeViewModel(meeting,
                    contact != null ? new[] { contact } : Array.Empty<MyPA.Contacts.Contact>(), accounts, AccountForNewItems(),
                    () => Planner.Singleton?.Contacts?.Snapshot() ?? MyPA.Contacts.ContactBookSnapshot.Empty);
                // A known contact is already chosen; a raw address becomes a new contact.
                if (contact == null && normal != null) form.People.Choose(MyPA.Contacts.ContactSuggestionViewModel.ForNewAddress(normal));
                if (!string.IsNullOrWhiteSpace(subject)) form.Subject = subject;
                prepare?.Invoke(form);
                var panel = new MyPA.Contacts.ContactComposePanel { DataContext = form };
                panel.CloseRequested += (s, e) => CloseComposePopup();
                // The hand-over to Outlook waits for application idle, after the popup has closed.
                // This keeps the Outlook window from opening over a popup that is still being torn
                // down.
                panel.OpenRequested += (s, e) => { CloseComposePopup(); Dispatcher.BeginInvoke(new Action(() => HandOverEmail(form)), DispatcherPriority.ApplicationIdle); };
                OpenComposePopup(anchor, new Border { Padding = new Thickness(14), Width = 440, Child = panel });
            } catch (Exception ex) {
                Logger.LogError("Planner: failed to open the new " + (meeting ? "meeting" : "email") + " form.", ex);
                MessageBox.Show(this, "Unable to open the new " + (meeting ? "meeting" : "email") + " form: " + ex.Message,
                    "Planner", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void HandOverEmail(MyPA.Contacts.ContactComposeViewModel form)
        {
            try {
                // A false result means Outlook declined to open the window; the reason is written
                // to the log.
                if (await form.OpenOnOutlookThreadAsync()) return;
                MessageBox.Show(this, "Outlook would not open that window. The log says why.", form.Header, MessageBoxButton.OK, MessageBoxImage.Information);
            } catch (Exception ex) {
                Logger.LogError("Handing a new email to Outlook failed.", ex);
                MessageBox.Show(this, "Outlook would not open that window: " + ex.Message, form.Header, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // ===== compose menu plumbing =====
        private bool ToggledClosed(object anchor)
        {
            // A repeat click only counts as a toggle when the popup is open and anchored to this
            // exact object. A click on a different anchor reopens the form there.
            if (!ComposePopup.IsOpen || !ReferenceEquals(_composeAnchor, anchor)) return false;
            CloseComposePopup();
            return true;
        }

        private void OpenComposePopup(object anchor, UIElement content)
        {
            // Subscriptions from an earlier anchor are dropped first, so a reused popup never
            // closes because an old card was hidden or recycled.
            ReleaseAnchor();
            // An anchor that is not a FrameworkElement becomes null. The popup then has no
            // placement target and gets the Bottom placement.
            _composeAnchor = anchor as FrameworkElement;
            if (_composeAnchor != null) _composeAnchor.IsVisibleChanged += ComposeAnchor_IsVisibleChanged;
            ComposeHost.Content = content;
            FitComposeFrameToScreen();
            ComposePopup.PlacementTarget = _composeAnchor;
            // Opened against the window itself, the form is centred over the window; against any
            // other anchor it drops below it.
            ComposePopup.Placement = ReferenceEquals(_composeAnchor, this) ? PlacementMode.Center : PlacementMode.Bottom;
            ComposePopup.IsOpen = true;
        }

        private void CloseComposePopup()
        {
            ComposePopup.IsOpen = false;
            ReleaseAnchor();
            // Focus goes back to the window so keyboard input does not stay with the closed popup.
            Focus();
        }

        /// <summary>
        /// Detaches the open popup from its anchors so neither lingers as an event subscription once the form is gone.
        /// </summary>
        private void ReleaseAnchor()
        {
            if (_composeAnchor != null) {
                _composeAnchor.IsVisibleChanged -= ComposeAnchor_IsVisibleChanged;
                _composeAnchor = null;
            }
            if (_editAnchor != null) {
                _editAnchor.DataContextChanged -= EditAnchor_DataContextChanged;
                _editAnchor = null;
            }
        }

        private void ComposeAnchor_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The anchor went out of view: there is nothing left to stay pinned to, so the form closes.
            if (!(bool)e.NewValue) CloseComposePopup();
        }

        /// <summary>
        /// Keeps the form inside the work area of the screen its anchor is on.
        /// </summary>
        private void FitComposeFrameToScreen()
        {
            if (ComposeFrame is null) return;
            Point? screenPoint = null;
            try {
                // With no anchor the window itself is measured. When the visual has no
                // presentation source, screenPoint stays null and the work area is found from the
                // window alone.
                var anchor = (UIElement)(_composeAnchor ?? this);
                if (PresentationSource.FromVisual(anchor) != null)
                    screenPoint = anchor.PointToScreen(new Point(0, 0));
            } catch (InvalidOperationException) { /* not connected to a presentation source */ }
            var work = screenPoint.HasValue ? ScreenBounds.WorkAreaFor(this, screenPoint.Value) : ScreenBounds.OutlookWorkArea(this);
            // Cap the form at the work area height less 30, but never below 240. For example, a
            // 1040-high work area gives 1010, and a 200-high work area still gives 240.
            ComposeFrame.MaxHeight = Math.Max(240, work.Height - 30);
        }

        /// <summary>
        /// Re-measures the popup when a child resizes it. A repeat of HorizontalOffset's current
        /// value would be short-circuited by WPF's change check, so it is nudged away and back synchronously.
        /// </summary>
        private void ReflowComposePopup()
        {
            if (!ComposePopup.IsOpen) return;
            // Setting HorizontalOffset to the value it already holds raises no change, so the
            // popup would not re-measure. Moving it one unit away and straight back forces a
            // re-layout and leaves the popup where it was.
            var offset = ComposePopup.HorizontalOffset;
            ComposePopup.HorizontalOffset = offset + 1;
            ComposePopup.HorizontalOffset = offset;
        }

        /// <summary>
        /// EntryId of the currently chosen calendar account; null when All or nothing is chosen.
        /// </summary>
        private string AccountForNewItems()
        {
            var account = _board?.SelectedAccount;
            // The "All" choice counts as no account, so new items get a null account.
            return account != null && !account.IsAll ? account.EntryId : null;
        }

        /// <summary>
        /// The agenda's calendar accounts, formatted as the compose popups want them.
        /// </summary>
        private IReadOnlyList<ComposerAccount> AccountsForNewItems()
        {
            var accounts = _board?.Accounts;
            // A missing board gives null instead of an empty list.
            if (accounts == null) return null;
            return accounts
                .Where(a => a != null && !a.IsAll && !string.IsNullOrEmpty(a.EntryId))
                .Select(a => new ComposerAccount(a.EntryId, ComposerAccounts.Describe(a.EntryId, a.DisplayName)))
                .ToList();
        }

        // ===== private button events =====
        private void DayTasksAddButton_Click(object sender, RoutedEventArgs e)
            => ShowTaskComposer(sender, dueDate: _viewModel?.SelectedDate);

        private void InventoryAddButton_Click(object sender, RoutedEventArgs e) {
            switch (_viewModel?.SelectedLens)
            {
                case InventoryLens.Backlog: ShowTaskComposer(sender); break;
                // Each lens prefills its own status code: In Progress 1, Waiting 3, Done 2.
                // Backlog gets no due date and no status.
                case InventoryLens.InProgress: ShowTaskComposer(sender, dueDate: _viewModel?.SelectedDate, status: 1); break;
                case InventoryLens.Waiting: ShowTaskComposer(sender, dueDate: _viewModel?.SelectedDate, status: 3); break;
                case InventoryLens.Done: ShowTaskComposer(sender, dueDate: _viewModel?.SelectedDate, status: 2); break;
                default: ShowTaskComposer(sender, dueDate: _viewModel?.SelectedDate); break;
            }
        }


        private void CanvasAddButton_Click(object sender, RoutedEventArgs e)
            => ShowAppointmentComposer(sender, date: _viewModel?.SelectedDate);

        private void InventorySearchBox_TextChanged(object sender, TextChangedEventArgs e)
            => _viewModel?.SetInventoryFilter((sender as TextBox)?.Text);

        private void InventorySearchClear_Click(object sender, RoutedEventArgs e)
        {
            if (InventorySearchBox is null) return;
            // Clearing the box raises TextChanged, which clears the inventory filter too.
            InventorySearchBox.Clear();
            InventorySearchBox.Focus();
        }

        private void InventoryLensButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's own context menu below it.
            var button = sender as Button;
            var menu = button?.ContextMenu;
            // A button without a context menu does nothing.
            if (menu is null) return;
            menu.PlacementTarget = button;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }
}
