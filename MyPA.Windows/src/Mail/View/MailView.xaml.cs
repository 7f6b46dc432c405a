using System;
using System.Collections;
using MyPA.Contacts;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MyPA.Agenda;
using Microsoft.Win32;
using MyPA.Mail.Compose;
using MyPA.Mail.Reader;
using MyPA.Planning;
using MyPA.Tasks;
using OlTaskStatus = Microsoft.Office.Interop.Outlook.OlTaskStatus;
using Logger = MyPA.Logger;

namespace MyPA.Mail.View
{
    /// <summary>A folder, and its unread mail, for the Mail Overview.</summary>
    public partial class MailView : UserControl
    {
        readonly DispatcherTimer _previewTimer;

        MailViewViewModel Model => DataContext as MailViewViewModel;

        /// <summary>Shortcuts one keystroke from the mail in hand: T for a task, L for a link, M to move it, Delete to remove it.</summary>
        bool HandleActionKey(KeyEventArgs e)
        {
            var model = Model;
            // Any modifier held, or nothing targeted, leaves the key to the rest of the view.
            if (model == null || Keyboard.Modifiers != ModifierKeys.None || model.Targets.Count == 0) return false;
            switch (e.Key)
            {
                case Key.T:
                    if (model.WorkActionsVisibility == Visibility.Visible) OpenMakeTask(MakeTaskButton);
                    else if (model.IsDraftsFolder) OpenFollowUpMenu(RowList);       // T follows up once a draft is out
                    else return false;
                    break;
                case Key.L:
                    if (model.WorkActionsVisibility == Visibility.Visible || model.IsDraftsFolder)
                        { if (model.IsDraftsFolder) LinkDraft(); else Link(); } else return false;
                    break;
                case Key.M:
                    if (model.WorkActionsVisibility == Visibility.Visible || model.OpenKind == MailFolderKind.Deleted)
                        OpenMovePicker(RowList); else return false;
                    break;
                case Key.Delete:
                    // Delete asks the model directly, whatever folder is open; the model shows the
                    // confirmation through the callback.
                    Delete();
                    break;
                default:
                    return false;
            }
            e.Handled = true;
            return true;
        }

        /// <summary>Stands for a new email being written in the pane.</summary>
        static readonly MailRow NewEmailRow = new MailRow { EntryId = "(new email)" };

        /// <summary>The open move that can still be taken back.</summary>
        private void Undo_Click(object sender, RoutedEventArgs e) => Model?.Undo();

        /// <summary>Deselects the rows, and shows the mail in hand in the reader again.</summary>
        private void ClearSelection_Click(object sender, RoutedEventArgs e)
        {
            var hand = Model?.SelectedRow;
            RowList.SelectedItems.Clear();                    // chips down, rows back to white
            if (hand != null) RowList.SelectedItem = hand;     // ...and the mail in hand back on screen
        }

        private void NotJunk_Click(object sender, RoutedEventArgs e) => Model?.NotJunkAsync();

        /// <summary>Move to any folder, yours or a colleague's. The picker opens under the button you used.</summary>
        private void Move_Click(object sender, RoutedEventArgs e)
            => OpenMovePicker(sender as UIElement);

        private void Delete_Click(object sender, RoutedEventArgs e) => Delete();

        private void Delete()
            => Model?.DeleteAsync(count => MessageBox.Show(
                   Window.GetWindow(this), $"Delete {(count == 1 ? "this email" : $"{count} emails")} permanently? This cannot be undone.",
                   "Delete permanently", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) == MessageBoxResult.OK);

        // === making a task out of it, without leaving Outlook ===

        private MailRowViewModel _taskRow;
        private DateTime? _taskStart;
        private DateTime? _taskDue;
        private TimeSpan? _taskByTime;
        private int _taskMinutes = 30;

        private void MakeTask_Click(object sender, RoutedEventArgs e) => OpenMakeTask(sender as UIElement);

        /// <summary>Raised when the thread is already a task, and filing another copy the user wants it on the board rather.</summary>
        internal event EventHandler<MailRow> ShowOnBoardRequested;

        /// <summary>A chip that opens the board fires this and does nothing more: the reading pane underneath never sees it.</summary>
        private void Band_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var chip = (sender as FrameworkElement)?.DataContext as MailRowChip;
            // Only chips that open the board take the click. Any other leaves it to the reading
            // pane.
            if (chip == null || !chip.OpensBoard) return;
            var mail = Model?.ReadingRow;
            if (mail != null) ShowOnBoardRequested?.Invoke(this, mail);
            e.Handled = true;
        }

        /// <summary>T: the selected mail made into a task, filed under the account that was open here.</summary>
        private async void OpenMakeTask(UIElement anchor)
        {
            var model = Model;
            var row = model?.SelectedRow;
            if (row == null) return;
            if (row.Message.IsFlagged) { ShowOnBoardRequested?.Invoke(this, row.Message); return; }   // already one: take the user to it

            // Whether the conversation already has a task.
            var task = await model.ThreadTaskOfAsync(row.Message);
            // The lookup awaited. If the selection moved meanwhile, the popup is not opened for a
            // row no longer in hand.
            if (!ReferenceEquals(row, model.SelectedRow)) return;             // clicked elsewhere in the time it took to find out
            ThreadTaskBand.Visibility = task != null ? Visibility.Visible : Visibility.Collapsed;
            ThreadTaskText.Text = task == null
                ? string.Empty
                : $"This conversation is already a task: “{task}”. Its other emails are usually filed under it with Link. Add to board makes a second task.";
            _taskRow = row;

            TaskTitleBox.Text = StripPrefixes(row.Message.Subject);
            Fill(TaskColumnBox, TaskColumns.Select(c => c.Item1), 0);
            // A new task starts aimed at Friday, with no time of day and 30 minutes.
            var (start, due) = SweepScheduleHelper.ResolveDates(DateTime.Now, SweepScheduleTarget.Friday);
            _taskStart = start; _taskDue = due; _taskByTime = null;
            _taskMinutes = 30;
            ShowTaskChips();
            TaskNote.Text = model.OpenKind == MailFolderKind.Sent
                ? "A follow-up: the email stays in Sent, and goes on the board as a chase."
                : "The email goes to your email tasks folder, where the board keeps its email tasks.";

            // From the keyboard there is no button, so the popup opens under the list.
            MakeTaskPopup.PlacementTarget = anchor ?? RowList;
            MakeTaskPopup.IsOpen = true;
            TaskTitleBox.Focus();
            TaskTitleBox.SelectAll();
        }

        /// <summary>The two icon chips say today's target and how long it takes: the words are the tooltips.</summary>
        private void ShowTaskChips()
        {
            TaskTargetText.Text = _taskDue == null ? "No target date"
                : DayLabel(_taskDue.Value) + (_taskByTime == null ? string.Empty : " by " + DateTime.Today.Add(_taskByTime.Value).ToString("HH:mm"));
            TaskMinutesText.Text = MinutesLabel(_taskMinutes);
        }

        private static string DayLabel(DateTime day)
        {
            // Whole days between the dates, time ignored. 0 is Today, 1 Tomorrow, 2 to 6 the
            // weekday name. Past days and those a week or more out show a date, with the year only
            // when it is not this year.
            var days = (day.Date - DateTime.Today).Days;
            if (days == 0) return "Today";
            if (days == 1) return "Tomorrow";
            if (days > 1 && days < 7) return day.ToString("dddd");
            return day.Year == DateTime.Today.Year ? day.ToString("ddd d MMM") : day.ToString("d MMM yyyy");
        }

        private static string MinutesLabel(int minutes)
        {
            if (minutes < 60) return $"{minutes} min";
            // 45 gives "45 min", 60 gives "1 hr", 120 gives "2 hrs", 90 gives "1 hr 30 min", 150
            // gives "2 hr 30 min".
            return minutes % 60 == 0 ? $"{minutes / 60} {(minutes == 60 ? "hr" : "hrs")}" : $"{minutes / 60} hr {minutes % 60} min";
        }

        private void TaskTargetChip_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            if (owner == null) return;
            var picker = TargetDatePopup.For(owner);
            var request = new TargetDateRequest
            {
                Title = TaskTitleBox.Text,
                Start = _taskStart, Due = _taskDue,
                Reminder = _taskDue != null && _taskByTime != null ? _taskDue.Value.Date + _taskByTime.Value : (DateTime?)null,
                AllowNone = false,
                Timeline = TargetDateSource.TimelineForAccount(Model?.SelectedAccount?.EntryId),
            };
            // Held before the picker shows. If it does not show, the task box is released at once,
            // since no Closed event will come to do it.
            HoldMakeTask();
            if (!picker.Show(TaskTargetChip, request, choice =>
            {
                // AllowNone is false, so a clear or a dismissal leaves the dates as they were.
                if (choice == null || choice.Clear) return;
                var schedule = choice.ScheduleFor(_taskStart, DateTime.Today);    // keeps the due date when only the time changed
                _taskStart = schedule.Start; _taskDue = schedule.Due;
                // No new time keeps the old one, unless the picker asked to clear it.
                _taskByTime = choice.ClearTime ? null : choice.Time ?? _taskByTime;
                ShowTaskChips();
            }, PopupPlacement.Below))
            { ReleaseMakeTask(); return; }
            // TaskPickerClosed removes this handler again, so reopening the picker does not stack
            // handlers.
            if (picker.Popup != null) picker.Popup.Closed += TaskPickerClosed;
        }

        private void TaskMinutesChip_Click(object sender, RoutedEventArgs e)
        {
            var owner = Window.GetWindow(this);
            if (owner == null) return;
            var picker = DurationPopup.For(owner);
            var request = new TimeNeededRequest
            {
                Title = TaskTitleBox.Text, Minutes = _taskMinutes, Target = _taskDue,
                Hours = DurationSource.HoursForAccount(Model?.SelectedAccount?.EntryId), Now = DateTime.Now,
            };
            HoldMakeTask();
            if (!picker.ShowNeeded(TaskMinutesChip, request, minutes =>
            {
                // Kept at one minute or more, so the chip never shows 0 min.
                _taskMinutes = Math.Max(1, minutes);
                ShowTaskChips();
            }, PopupPlacement.Below))
            { ReleaseMakeTask(); return; }
            if (picker.Popup != null) picker.Popup.Closed += TaskPickerClosed;
        }

        /// <summary>The chips' own popups take the focus away; holding the task box keeps this one on screen until they close.</summary>
        void HoldMakeTask() => MakeTaskPopup.StaysOpen = true;

        void ReleaseMakeTask()
        {
            MakeTaskPopup.StaysOpen = false;
            if (MakeTaskPopup.IsOpen) TaskTitleBox.Focus();
        }

        /// <summary>A chip popup closed: the task box that opened this one is the focus to come back to.</summary>
        void TaskPickerClosed(object sender, EventArgs e)
        {
            if (sender is Popup popup) popup.Closed -= TaskPickerClosed;
            // Deferred so the closing popup finishes moving focus before the task box takes it
            // back and may close again.
            Dispatcher.BeginInvoke(new Action(ReleaseMakeTask), DispatcherPriority.Input);
        }

        private void MakeTaskOk_Click(object sender, RoutedEventArgs e) => FinishMakeTask();

        private void MakeTaskCancel_Click(object sender, RoutedEventArgs e) => MakeTaskPopup.IsOpen = false;

        /// <summary>Return anywhere in the popup files the task it shows; Escape closes it.</summary>
        private void MakeTaskPopup_KeyDown(object sender, KeyEventArgs e)
        {
            // Return in a combo box is left to the combo box, so choosing a column does not file
            // the task.
            if (e.Key == Key.Return && !(e.OriginalSource is System.Windows.Controls.ComboBox))
            { FinishMakeTask(); e.Handled = true; }
            else if (e.Key == Key.Escape)
            { MakeTaskPopup.IsOpen = false; e.Handled = true; }
        }

        private void FinishMakeTask()
        {
            // The popup closes and _taskRow is cleared before filing, so a second Return or click
            // finds no row and files nothing.
            MakeTaskPopup.IsOpen = false;
            var row = _taskRow;
            _taskRow = null;
            if (row == null) return;
            var request = new MailTaskRequest
            {
                Title = TaskTitleBox.Text,
                Due = _taskDue,
                Start = _taskStart,
                ByTime = _taskByTime,
                Minutes = _taskMinutes,
                Status = (int)TaskColumns[Math.Max(0, TaskColumnBox.SelectedIndex)].Item2,
            };
            Model?.MakeTaskAsync(row, request);
        }

        /// <summary>The board's own task columns, trimmed to the ones a sweep needs; values are what the board expects.</summary>
        static readonly (string, OlTaskStatus)[] TaskColumns = { ("Not started", OlTaskStatus.olTaskNotStarted), ("In progress", OlTaskStatus.olTaskInProgress), ("Waiting", OlTaskStatus.olTaskWaiting) };

        private static void Fill(ComboBox box, IEnumerable<string> items, int selected)
        {
            box.ItemsSource = items.ToList();
            box.SelectedIndex = selected;
        }

        /// <summary>"Re: Fwd: Hello" → "Hello"; the board says the same, and says nothing about where the mail came from.</summary>
        private static string StripPrefixes(string subject)
        {
            // Null reads as empty. Prefixes come off in any case and any number, so "RE: fwd: Re:
            // Hi" becomes "Hi".
            var s = (subject ?? string.Empty).Trim();
            while (true)
            {
                var lower = s.ToLowerInvariant();
                var prefix = new[] { "re:", "fw:", "fwd:" }.FirstOrDefault(p => lower.StartsWith(p));
                if (prefix == null) return s;
                s = s.Substring(prefix.Length).Trim();
            }
        }

        // === filing it against a task your team can see ===

        /// <summary>L: link the selected mails to a task or appointment.</summary>
        private void Link_Click(object sender, RoutedEventArgs e) => Link();

        private void Link()
        {
            var messages = Model?.Targets.Select(r => r.Message).ToList();
            var choice = PickLink(messages);
            if (choice == null) return;

            Model?.LinkAsync(choice.Task?.Task, choice.Appointment?.Appointment, choice.Title);
        }

        /// <summary>L on a draft: the chosen task or appointment is linked through a draft opened with it.</summary>
        private void LinkDraft_Click(object sender, RoutedEventArgs e) => LinkDraft();

        private void LinkDraft()
        {
            var row = Model?.SelectedRow;
            var choice = PickLink(row == null ? null : new[] { row.Message });
            if (choice == null) return;
            var intent = choice.IsAppointment
                ? NewMailIntent.Link(choice.Appointment)
                : NewMailIntent.Link(choice.Task);
            Model?.OpenDraftWithAsync(row, intent, "Link to " + choice.Title);
        }

        /// <summary>Ranks the account's open tasks and upcoming appointments against the mails' subjects, people and existing links,
        /// and lets the user choose one.</summary>
        private LinkChoice PickLink(IReadOnlyList<MailRow> messages)
        {
            var planner = Planner.Singleton;
            // No planner or no messages: nothing is picked, and callers then link nothing.
            if (planner == null || messages == null || messages.Count == 0) return null;

            var context = new TaskLinkContext();
            foreach (var message in messages)
            {
                context.Subjects.Add(message.Subject ?? string.Empty);
                if (message.IsMeeting) context.AboutMeeting = true;          // an invitation: meetings win a literal tie
                var person = Contacts.ContactRef.Create(message.SenderAddress, message.SenderName, Contacts.ContactRole.From);
                if (!string.IsNullOrEmpty(person?.Key)) context.PeopleKeys.Add(person.Key);
                if (!string.IsNullOrEmpty(message.LinkedTaskKey)) context.LinkedTaskKeys.Add(message.LinkedTaskKey);
                if (!string.IsNullOrEmpty(message.LinkedAppointmentKey)) context.LinkedAppointmentKeys.Add(message.LinkedAppointmentKey);
            }
            // Ranking uses the first message's store as the account for all of them.
            var accountEntryId = messages[0].StoreId;

            var snapshot = planner.Store?.Snapshot();
            var tasks = TaskLinkRanking.Rank(
                snapshot?.Tasks ?? System.Array.Empty<MyPA.OutlookTask>(), context, accountEntryId,
                messages.Select(r => r.EntryId), DateTime.Now);
            var meetings = AppointmentLinkRanking.Rank(
                snapshot?.Appointments ?? System.Array.Empty<MyPA.OutlookAppointment>(), context, accountEntryId, DateTime.Now);

            var window = Window.GetWindow(this);
            // Nothing to rank against: the user is told why, instead of getting an empty picker.
            if (tasks.Count == 0 && meetings.Count == 0)
            {
                MessageBox.Show(window, "There are no open tasks or upcoming appointments in this mailbox to link to.", "Mail View", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            // A meeting's mail asks about the meeting: the tab that is open first.
            var picker = new LinkToTaskWindow(tasks, meetings, "Which task or appointment is this email about?",
                offerTime: false, preferAppointments: context.AboutMeeting || context.LinkedAppointmentKeys.Count > 0)
                { Owner = window };
            if (picker.ShowDialog() != true) return null;
            return picker.Choice;
        }

        // === following a message up once it has gone out ===

        /// <summary>Offers a follow-up, once the draft is sent, on a day chosen from a menu.</summary>
        private void FollowUpOnSend_Click(object sender, RoutedEventArgs e) => OpenFollowUpMenu(sender as UIElement);

        /// <summary>Opens the follow-up day menu under `anchor`, or under the list itself when there is none.</summary>
        private void OpenFollowUpMenu(UIElement anchor)
        {
            var row = Model?.SelectedRow;
            if (row == null) return;

            var menu = new ContextMenu { PlacementTarget = anchor ?? RowList, Placement = PlacementMode.Bottom };
            menu.Items.Add(new MenuItem { Header = "Follow up once it's sent", IsEnabled = false, FontWeight = FontWeights.SemiBold });
            foreach (var item in new[] {
                ("Today", FollowUpWhen.Today),
                ("Tomorrow", FollowUpWhen.Tomorrow),
                ("This week", FollowUpWhen.ThisWeek),
                ("Next week", FollowUpWhen.NextWeek),
                ("This month", FollowUpWhen.ThisMonth) })
            {
                var (label, when) = item;
                var button = new MenuItem { Header = label };
                button.Click += (s, ev) =>
                    Model?.OpenDraftWithAsync(row, NewMailIntent.FollowUpOn(when), "Follow up " + label.ToLowerInvariant());
                menu.Items.Add(button);
            }
            menu.IsOpen = true;
        }

        /// <summary>Changes when a draft in the list waits to go out.</summary>
        private void ChangeSendTime_Click(object sender, RoutedEventArgs e)
        {
            var row = Model?.SelectedRow;
            if (!(sender is UIElement anchor) || row == null) return;

            var now = DateTime.Now;
            var whens = new List<(string Label, DateTime Value)>();
            // Before 16:00, 17:00 today is offered. At 16:00 or later it is not.
            if (now.Hour < 16) whens.Add(("Later today, 17:00", now.Date.AddHours(17)));
            // Friday or Saturday gives Monday 08:00.
            var morning = NextWorkingDay(now.Date).AddHours(8);
            whens.Add(("Next working morning, " + morning.ToString("ddd 08:00"), morning));
            whens.Add(("This time next week, " + now.AddDays(7).ToString("ddd d MMM HH:mm"), now.AddDays(7)));

            var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
            foreach (var (label, when) in whens)
            {
                var item = new MenuItem { Header = label };
                item.Click += (s, ev) => Model?.ChangeSendTimeAsync(row, when);
                menu.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            var other = new MenuItem { Header = "Another time…" };
            other.Click += (s, ev) =>
            {
                // The time picker opens at the current hold if there is one, otherwise at the next
                // working morning.
                var current = row.Message.DeferredUntil ?? morning;
                SendDateField.SelectedDate = current.Date;
                SendTimeField.Time = current.TimeOfDay;
                SendTimePopup.PlacementTarget = anchor;
                SendTimePopup.IsOpen = true;
            };
            menu.Items.Add(other);
            menu.IsOpen = true;
        }

        private void SendTimeOk_Click(object sender, RoutedEventArgs e)
        {
            SendTimePopup.IsOpen = false;
            var row = Model?.SelectedRow;
            if (row == null || SendDateField.SelectedDate == null) return;
            // A date with no time is held until 08:00 that day.
            var when = SendDateField.SelectedDate.Value.Date + (SendTimeField.Time ?? TimeSpan.FromHours(8));
            if (when <= DateTime.Now) when = DateTime.Now.AddMinutes(1);   // a time in the past would send at once, which is not a hold
            Model.ChangeSendTimeAsync(row, when);
        }

        private void SendTimeCancel_Click(object sender, RoutedEventArgs e) => SendTimePopup.IsOpen = false;

        private void SendNow_Click(object sender, RoutedEventArgs e)
            => Model?.ChangeSendTimeAsync(Model.SelectedRow, null);


        private static DateTime NextWorkingDay(DateTime day)
        {
            var next = day.AddDays(1);
            while (next.DayOfWeek == DayOfWeek.Saturday || next.DayOfWeek == DayOfWeek.Sunday) next = next.AddDays(1);
            return next;
        }

        // === categories: the colours the board groups by ===

        /// <summary>Tall enough for a long category list, short enough to keep the menu on the screen.</summary>
        internal const double CategoryMenuHeight = 360;

        /// <summary>Ticks and unticks a mail's categories, from the account's own category list.</summary>
        private void Category_Click(object sender, RoutedEventArgs e)
        {
            var model = Model;
            if (model == null || !((sender as FrameworkElement)?.DataContext is MailRowViewModel row)) return;

            var menu = new ContextMenu
            {
                PlacementTarget = (UIElement)sender,
                Placement = PlacementMode.Bottom,
                MaxHeight = CategoryMenuHeight,          // scrolls inside the window instead of past the bottom of it
            };
            // Case-insensitive, so a category stored in another case still shows ticked.
            var chosen = new HashSet<string>(row.Categories, StringComparer.OrdinalIgnoreCase);
            foreach (var category in model.CategoryChoices)
            {
                var name = category.Name;
                var item = new MenuItem
                {
                    Header = name, IsCheckable = true, IsChecked = chosen.Contains(name), StaysOpenOnClick = false,
                    Icon = new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(3), Background = model.BrushFor(name) },
                };
                item.Click += (s, ev) =>
                {
                    // Built from the row's categories at the time of the click, not when the menu
                    // opened.
                    var next = new List<string>(row.Categories);
                    // A checkable MenuItem flips IsChecked before raising Click, so IsChecked is
                    // already the new state here.
                    if (item.IsChecked) next.Add(name); else next.RemoveAll(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
                    model.SetCategoriesAsync(row, next);
                };
                menu.Items.Add(item);
            }
            if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = "This account has no categories", IsEnabled = false });
            // "No category" is offered only when something is ticked.
            if (chosen.Count > 0)
            {
                menu.Items.Add(new Separator());
                var clear = new MenuItem { Header = "No category" };
                clear.Click += (s, ev) => model.SetCategoriesAsync(row, Array.Empty<string>());
                menu.Items.Add(clear);
            }
            menu.IsOpen = true;
            e.Handled = true;
        }

        public event EventHandler SearchRequested;

        // === searching and filtering ===

        private void PinnedSearch_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is MailSearchButton search) Model?.LoadQuery(search.Query);
        }

        /// <summary>A press on a filter chip's clear mark removes that filter, and nothing else happens.</summary>
        private void FilterChip_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            bool OnClear(DependencyObject from, DependencyObject top)
            {
                // Walks from the pressed element up to the chip, and no further, looking for the
                // part tagged "clear".
                for (var node = from; node != null && node != top; node = VisualTreeHelper.GetParent(node))
                    if (node is FrameworkElement element && "clear".Equals(element.Tag)) return true;
                return false;
            }

            var model = Model;
            // This runs on the tunnelling press. Marking it handled keeps the chip's own click,
            // which opens its menu, from happening.
            if (model == null || !(sender is Button chip) || !OnClear(e.OriginalSource as DependencyObject, chip)) return;
            // The chip's automation id says which filter it stands for. An unknown one is left to
            // the normal click.
            switch (AutomationProperties.GetAutomationId(chip))
            {
                case "MailFilterPerson":
                    model.SetFilter(q => { q.PersonName = null; q.PersonAddresses = Array.Empty<string>(); });
                    break;
                case "MailFilterAttachment":
                    model.SetFilter(q => { q.HasAttachment = false; });
                    break;
                case "MailFilterWhen":
                    model.SetFilter(q => { q.When = MailWhen.Any; q.After = null; q.Before = null; });
                    break;
                case "MailFilterFolder":
                    model.SetFilter(q => { q.Folder = null; });
                    break;
                case "MailFilterCategory":
                    model.SetFilter(q => { q.Category = null; });
                    break;
                case "MailFilterUnread":
                    model.SetFilter(q => { q.Unread = false; });
                    break;
                case "MailFilterOnBoard":
                    model.SetFilter(q => { q.OnBoard = false; });
                    break;
                default:
                    return;
            }
            e.Handled = true;
        }

        private void PinSearch_Click(object sender, RoutedEventArgs e) => Model?.TogglePinSearch();

        private void AttachmentFilter_Click(object sender, RoutedEventArgs e)
            => Model?.SetFilter(q => { q.HasAttachment = !q.HasAttachment; });

        private void UnreadFilter_Click(object sender, RoutedEventArgs e)
            => Model?.SetFilter(q => { q.Unread = !q.Unread; });

        private void OnBoardFilter_Click(object sender, RoutedEventArgs e)
            => Model?.SetFilter(q => { q.OnBoard = !q.OnBoard; });

        /// <summary>With a person chosen: which way round the mail goes, or no person. Without: the ten people seen most recently.</summary>
        private void PersonFilter_Click(object sender, RoutedEventArgs e)
        {
            var model = Model;
            if (model == null) return;
            var menu = Menu(sender);
            if (model.PersonFilterActive)
            {
                foreach (var (label, role) in new[] {
                    ("Everything with them", MailPersonRole.With),
                    ("From them", MailPersonRole.From),
                    ("To them", MailPersonRole.To) })
                    Add(menu, label, () => model.SetFilter(q => { q.PersonRole = role; }));
                menu.Items.Add(new Separator());
                Add(menu, "No person", () => model.SetFilter(q => { q.PersonName = null; q.PersonAddresses = Array.Empty<string>(); }));
            }
            else
            {
                // People never seen sort last; self and hidden contacts are left out.
                var recent = (model.Book?.People ?? Enumerable.Empty<Contact>())
                    .Where(p => !p.IsSelf && !p.IsHidden)
                    .OrderByDescending(p => p.LastSeen ?? DateTime.MinValue)
                    .Take(10)
                    .ToList();
                menu.Items.Add(new MenuItem { Header = "Everything with…", IsEnabled = false, FontWeight = FontWeights.SemiBold });
                foreach (var person in recent)
                {
                    var chosen = person;
                    Add(menu, chosen.DisplayName, () => model.SearchPerson(chosen, MailPersonRole.With));
                }
                menu.Items.Add(new Separator());
                Add(menu, "Someone else: type their name in the search box", () => SearchRequested?.Invoke(this, EventArgs.Empty));
            }
            menu.IsOpen = true;
        }

        private void WhenFilter_Click(object sender, RoutedEventArgs e)
        {
            var model = Model;
            if (model == null) return;
            var menu = Menu(sender);
            foreach (var (label, when) in new[] {
                ("Today", MailWhen.Today),
                ("This week", MailWhen.ThisWeek),
                ("This month", MailWhen.ThisMonth),
                ("This year", MailWhen.ThisYear) })
                Add(menu, label, () => model.SetFilter(q => { q.When = when; q.After = null; q.Before = null; }));
            if (model.WhenFilterActive)
            {
                menu.Items.Add(new Separator());
                Add(menu, "Any time", () => model.SetFilter(q => { q.When = MailWhen.Any; q.After = null; q.Before = null; }));
            }
            menu.IsOpen = true;
        }

        /// <summary>A folder filter in place is cleared by the click; otherwise the folders are offered, named folders first.</summary>
        private void FolderFilter_Click(object sender, RoutedEventArgs e)
        {
            var model = Model;
            if (model == null) return;
            // With a folder filter on, the button only clears it; the folder menu does not open.
            if (model.FolderFilterActive)
            {
                model.SetFilter(q => { q.Folder = null; });
                return;
            }
            var menu = Menu(sender);
            // Standard folders come before the user's own, each group by path.
            foreach (var folder in model.AllFolders.OrderBy(f => f.Kind == MailFolderKind.Other ? 1 : 0).ThenBy(f => f.Path))
            {
                var name = folder.Kind == MailFolderKind.Other ? folder.Path : MailSearch.ShortName(folder);
                // The user's own folders filter by folder name; standard ones by the short name
                // shown.
                Add(menu, name, () => model.SetFilter(q => { q.Folder = folder.Kind == MailFolderKind.Other ? folder.Name : name; }));
            }
            menu.MaxHeight = 420;
            menu.IsOpen = true;
        }

        private void CategoryFilter_Click(object sender, RoutedEventArgs e)
        {
            var model = Model;
            if (model == null) return;
            if (model.CategoryFilterActive)
            {
                model.SetFilter(q => { q.Category = null; });
                return;
            }
            var menu = Menu(sender);
            foreach (var category in model.CategoryChoices)
            {
                var name = category.Name;
                // Add returns the item, so its colour swatch can be set.
                Add(menu, name, () => model.SetFilter(q => { q.Category = name; })).Icon =
                    new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(3), Background = model.BrushFor(name) };
            }
            if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = "This account has no categories", IsEnabled = false });
            menu.MaxHeight = CategoryMenuHeight;
            menu.IsOpen = true;
        }

        private static ContextMenu Menu(object anchor)
            => new ContextMenu { PlacementTarget = anchor as UIElement, Placement = PlacementMode.Bottom };

        private static MenuItem Add(ContextMenu menu, string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (s, e) => action();
            menu.Items.Add(item);
            return item;
        }

        // === attachments ===

        public event EventHandler<MailAttachmentItem> AttachToNewEmailRequested;

        MailAttachmentsViewModel FilesModel => Model?.Files;

        private void FileFilter_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is MailFileFilter filter) FilesModel?.ChooseKind(filter.Kind);
        }

        private void MoreFiles_Click(object sender, RoutedEventArgs e) => FilesModel?.LoadMoreAsync();

        private void FileList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => FilesModel?.OpenAsync(FilesModel.Selected);

        private void FileOpen_Click(object sender, RoutedEventArgs e) => FilesModel?.OpenAsync(FilesModel.Selected);

        private void FileSaveAs_Click(object sender, RoutedEventArgs e)
        {
            var file = FilesModel?.Selected;
            if (file == null) return;
            var dialog = new SaveFileDialog { FileName = file.Name, Title = "Save attachment", OverwritePrompt = true, AddExtension = false };
            var extension = file.Item.File.Extension;
            // A file without an extension gets no type filter. ".pdf" gives "PDF file|*.pdf|All
            // files|*.*".
            if (extension.Length > 0)
                dialog.Filter = extension.TrimStart('.').ToUpperInvariant() + " file|*" + extension + "|All files|*.*";
            if (dialog.ShowDialog(Window.GetWindow(this)) == true) FilesModel.SaveAsAsync(file, dialog.FileName);
        }

        private void FileAttach_Click(object sender, RoutedEventArgs e)
        {
            var file = FilesModel?.Selected;
            if (file != null) AttachToNewEmailRequested?.Invoke(this, file.Item);
        }

        private void FileEmail_Click(object sender, RoutedEventArgs e)
        {
            var file = FilesModel?.Selected;
            if (file != null) Model?.GoToMessage(file.Item.Message);
        }

        // === writing drafts and replies in the pane ===

        private MailRow _draftRow;
        private MailComposerViewModel _draftModel;
        private bool _replying;
        private int _draftGeneration;

        /// <summary>Drafts that were popped out into their own window, and so are not opened in the pane again.</summary>
        private readonly HashSet<string> _poppedOut = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private void InitializeDrafts()
        {
            DraftComposer.DataContext = null;
            DraftComposer.Finished += (s, said) =>
            {
                // The row and the reply flag are read before LeaveDraft clears them.
                var row = _draftRow;
                var replying = _replying;
                LeaveDraft();
                if (replying)
                {
                    ShowReadingRow();
                    // A discarded reply is reported as "Reply discarded"; a discarded new email
                    // keeps the composer's own words.
                    Model?.Say(said == "Discarded" && !ReferenceEquals(row, NewEmailRow) ? "Reply discarded" : said, null);
                    return;
                }
                Model?.DraftFinished(row, said);
            };
            Reader.ReplyRequested += (s, kind) => StartReply(kind);
            Reader.MeetingResponseRequested += (s, answer) =>
                MailComposeWindow.OpenReply(Window.GetWindow(this), null, answer.Kind, answer.EntryId, answer.StoreId);
            DraftComposer.CanPopOut = true;
            DraftComposer.PopOutRequested += async (s, e) => await PopOutAsync();
            // Hiding the pane leaves any draft, closing its composer.
            ReadingHost.IsVisibleChanged += (s, e) => { if (!(bool)e.NewValue) LeaveDraft(); };
        }

        /// <summary>Whether the row is a draft that the pane shows for editing, opening it when it is a new one.</summary>
        private bool ShowsDraft(MailRow row)
        {
            // During the sweep, a draft in hand stays on screen whatever row is reading, unless a
            // search is showing.
            if (Model?.SweepShowing == true && _draftRow != null && !Model.IsSearchShowing) return true;
            // Choosing another row leaves the current draft first, which closes its composer.
            if (_draftRow != null && !ReferenceEquals(_draftRow, row)) LeaveDraft();
            if (row != null && ReferenceEquals(_draftRow, row)) return true;
            if (row == null || Model?.IsDraft(row) != true) return false;
            // A draft with its own window open is shown read-only in the pane rather than opened a
            // second time.
            if (_poppedOut.Contains(row.EntryId)) return false;
            _draftRow = row;
            OpenDraft(row);
            return true;
        }

        /// <summary>Reads the draft from Outlook: an editable one opens in the composer, any other is shown in the reader.</summary>
        private async void OpenDraft(MailRow row)
        {
            // Every start, reply, import and leave bumps this counter. A read that comes back
            // after another draft has taken over sees a different number and drops its result, so
            // the pane never shows the wrong draft.
            var generation = ++_draftGeneration;
            ShowPane(false);
            var planner = Planner.Singleton;
            MailDraft draft = null;
            if (planner != null)
                await OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.ReadingPane, TimeSpan.FromSeconds(30),
                    () => { draft = planner.ReadMailDraft(row.EntryId, row.StoreId); }, "Mail View: opening a draft");
            if (generation != _draftGeneration) return;
            if (draft?.Editable == true)
            {
                ShowComposer(draft);
                return;
            }
            ShowPane(true);
            // The band shows only when Outlook gave back a draft it would not let the composer
            // edit. A draft that could not be read at all just shows in the reader.
            OutlookDraftBand.Visibility = draft != null ? Visibility.Visible : Visibility.Collapsed;
            ShowInReader(row);
        }

        private void ShowComposer(MailDraft draft)
        {
            var composer = ShowComposer();
            // A draft opened for a row carries that row's task link into the composer.
            composer.WorkTaskKey = _draftRow?.LinkedTaskKey;
            composer.Open(draft);
        }

        /// <summary>The composer on screen in the pane, if any.</summary>
        internal MailComposerViewModel WritingModel => DraftHost.Visibility == Visibility.Visible ? _draftModel : null;

        private MailComposerViewModel ShowComposer()
        {
            var composer = new MailComposerViewModel(Dispatcher,
                () => Planner.Singleton?.Contacts?.Snapshot() ?? ContactBookSnapshot.Empty);
            _draftModel = composer;
            // The model is told a draft is in the pane; LeaveDraft sets this back.
            if (Model != null) Model.WritingInPane = true;
            DraftComposer.DataContext = composer;
            ShowPane(false);
            DraftHost.Visibility = Visibility.Visible;
            return composer;
        }

        /// <summary>A new email, written in the pane.</summary>
        public async void StartNew(string accountEntryId, string[] to = null, string subject = null)
        {
            if (Planner.Singleton == null) return;
            LeaveDraft();
            _draftRow = NewEmailRow;
            // A new email is treated as a reply, so finishing it goes back to the reading row
            // instead of to the model's draft handling.
            _replying = true;
            var generation = ++_draftGeneration;
            var model = ShowComposer();
            var started = await model.StartAsync(accountEntryId, MailComposeKind.New, null, null, to, subject);
            // Another draft or a leave came in while Outlook was starting this one. If it did
            // start, it is closed so it is not left open behind the newer one.
            if (generation != _draftGeneration)
            {
                if (started) await model.CloseAsync();
                return;
            }
            if (!started)
            {
                LeaveDraft();
                ShowReadingRow();
                Model?.Say("Outlook could not start the email.", null);
                return;
            }
            DraftComposer.FocusStart();
        }

        /// <summary>Saves the draft in hand and carries on with it in a window of its own.</summary>
        private async Task PopOutAsync()
        {
            var model = _draftModel;
            if (model == null || !model.IsReady) return;
            await model.SaveAsync();
            // The save awaited: if the pane moved on to another draft meanwhile, this pop-out is
            // abandoned.
            if (model != _draftModel) return;
            _draftModel = null;
            var entryId = model.EntryId;
            if (!string.IsNullOrEmpty(entryId)) _poppedOut.Add(entryId);
            LeaveDraft();
            ShowReadingRow();
            var composeWindow = MailComposeWindow.OpenWith(Window.GetWindow(this), model);
            // The entry id is captured before leaving. Once the window closes, the pane may open
            // that draft for editing again.
            composeWindow.Closed += (s, e) => { if (entryId != null) _poppedOut.Remove(entryId); };
            composeWindow.Sent += (s, said) => Model?.Say(said, null);
        }

        private void StartReply(MessageReplyKind kind) => StartReply(kind, Model?.ReadingRow);

        /// <summary>A reply to a message that is not necessarily in the list.</summary>
        public void StartReplyTo(MessageReplyKind kind, string entryId, string storeId)
        {
            if (string.IsNullOrEmpty(entryId)) return;
            StartReply(kind, new MailRow { EntryId = entryId, StoreId = storeId });
        }

        private async void StartReply(MessageReplyKind kind, MailRow row)
        {
            if (row == null || Planner.Singleton == null) return;
            LeaveDraft();
            _draftRow = row;
            _replying = true;
            var generation = ++_draftGeneration;
            var model = ShowComposer();
            model.WorkTaskKey = row.LinkedTaskKey;
            model.WorkEmailId = row.EntryId;
            var composeKind = kind == MessageReplyKind.ReplyAll ? MailComposeKind.ReplyAll
                : kind == MessageReplyKind.Forward ? MailComposeKind.Forward
                : MailComposeKind.Reply;
            var started = await model.StartAsync(Model?.SelectedAccount?.EntryId, composeKind, row.EntryId, row.StoreId, null, null);
            // Same rule as a new email: a superseded reply that did start is closed, not shown.
            if (generation != _draftGeneration)
            {
                if (started) await model.CloseAsync();
                return;
            }
            if (!started)
            {
                LeaveDraft();
                ShowReadingRow();
                Model?.Say("Outlook could not start the " + (kind == MessageReplyKind.Forward ? "forward." : "reply."), null);
                return;
            }
            DraftComposer.FocusStart();
        }

        /// <summary>The reader and its actions, or neither; the composer and the Outlook draft band are hidden either way.</summary>
        private void ShowPane(bool reader)
        {
            // Hiding the reader clears it too, so the last message does not reappear under a
            // draft.
            if (!reader) Reader.Clear();
            Reader.Visibility = reader ? Visibility.Visible : Visibility.Collapsed;
            ReadingActions.Visibility = reader ? Visibility.Visible : Visibility.Collapsed;
            DraftHost.Visibility = Visibility.Collapsed;
            OutlookDraftBand.Visibility = Visibility.Collapsed;
        }

        public void PutDraftAwayForSweep()
        {
            if (Model?.SweepShowing == true && Model.WritingInPane) LeaveDraft();
        }

        private void LeaveDraft()
        {
            // Nothing to leave without a draft row. The old composer is closed last, after the
            // fields are cleared and the reader is back.
            if (_draftRow == null) return;
            var model = _draftModel;
            _draftRow = null;
            _draftModel = null;
            _replying = false;
            // Bumping the counter here makes any draft still being read or started find itself
            // superseded when its await returns.
            _draftGeneration++;
            DraftComposer.DataContext = null;
            ShowPane(true);
            if (Model != null) Model.WritingInPane = false;
            model?.CloseAsync();
        }

        private void ContinueInOutlook_Click(object sender, RoutedEventArgs e) => OpenInOutlook();

        private void EditDraftHere_Click(object sender, RoutedEventArgs e) => ImportDraft();

        /// <summary>Brings a draft Outlook could not hand over for editing into the composer, with simple formatting.</summary>
        internal async void ImportDraft()
        {
            var row = _draftRow;
            var planner = Planner.Singleton;
            if (row == null || planner == null) return;
            var generation = ++_draftGeneration;
            MailDraft draft = null;
            await OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.ReadingPane, TimeSpan.FromSeconds(30),
                () => { draft = planner.ImportMailDraft(row.EntryId, row.StoreId); }, "Mail View: bringing a draft over from Outlook");
            // Both the counter and the row are checked, because a leave in the meantime clears the
            // row as well as bumping the counter.
            if (generation != _draftGeneration || !ReferenceEquals(row, _draftRow)) return;
            if (draft == null)
            {
                Model?.Say("Outlook could not bring the draft over. Continue it in Outlook instead.", null);
                return;
            }
            ShowComposer(draft);
            Model?.Say("Brought over with simple formatting", null);
        }

        public MailView()
        {
            InitializeComponent();
            Loaded += (s, e) => RestorePaneShare();
            DataContextChanged += (s, e) =>
            {
                if (e.OldValue is MailViewViewModel old)
                {
                    old.PropertyChanged -= Model_PropertyChanged;
                    old.ShownRowsWanted -= Model_ShownRowsWanted;
                }
                if (e.NewValue is MailViewViewModel fresh)
                {
                    fresh.PropertyChanged += Model_PropertyChanged;
                    fresh.ShownRowsWanted += Model_ShownRowsWanted;
                }
                // A new model may have a different reading row, so the pane is redrawn at once.
                ShowReadingRow();
            };
            SearchRequested += (s, e) => SearchBox.FocusBox();
            Reader.ContactRequested += (s, key) => ContactRequested?.Invoke(this, key);
            Reader.MailRequested += (s, mail) => MailRequested?.Invoke(this, mail);
            Reader.DayPlanRequested += (s, when) => DayPlanRequested?.Invoke(this, when);
            Reader.OriginalRequested += (s, e) => OpenInOutlook();
            Reader.UnreadState = () => Model?.ReadingRow == null ? null : (bool?)Model.ReadingIsUnread;
            Reader.MarkReadRequested += async (s, read) => { if (Model != null) await Model.MarkReadingAsync(read); };
            Reader.PopOutRequested += (s, e) =>
            {
                var r = Model?.ReadingRow;
                if (r != null) MailReadWindow.Open(Window.GetWindow(this), r.EntryId, r.StoreId, r.SenderName, r.SenderAddress, r.Subject, r.When, r.Preview);
            };
            InitializeDrafts();
            // ReadingActions is taken out of its place in the layout so the reader can host it.
            // Its DataContext is bound to this view's, because it no longer inherits one from
            // here.
            if (ReadingActions.Parent is Panel p) p.Children.Remove(ReadingActions);
            ReadingActions.SetBinding(FrameworkElement.DataContextProperty,
                new Binding { Source = this, Path = new PropertyPath(DataContextProperty) });
            Reader.HostActions = ReadingActions;

            RowList.SelectionChanged += (s, e) =>
            {
                foreach (var spacer in e.AddedItems.OfType<MailRowViewModel>().Where(r => r.IsSpacer).ToList())
                    RowList.SelectedItems.Remove(spacer);       // the over-scroll white space is never a selection
                if (Model != null)
                    Model.Selection = RowList.SelectedItems.Cast<MailRowViewModel>().Where(r => !r.IsSpacer).ToList();
            };

            // previews are wanted only when the list has come to rest: the wheel and the keys fire a changed event per notch
            _previewTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(120), DispatcherPriority.Background,
                (s, e) => { _previewTimer.Stop(); AskForShownPreviews(); }, Dispatcher);
            // This DispatcherTimer constructor starts the timer, so it is stopped at once. Only a
            // scroll or a visibility change asks for previews.
            _previewTimer.Stop();
            // ContextIdle lets layout run first, so the containers measured in AskForShownPreviews
            // have their real positions.
            RowList.IsVisibleChanged += (s, e) => { if ((bool)e.NewValue) Dispatcher.BeginInvoke(new Action(AskForShownPreviews), DispatcherPriority.ContextIdle); };
            ReadingHost.IsVisibleChanged += (s, e) => { if ((bool)e.NewValue) ShowReadingRow(); };
        }

        /// <summary>A link to another mail was clicked in the reader.</summary>
        public event EventHandler<MailLinkEventArgs> MailRequested;

        /// <summary>A day in the reader was asked for in the planner.</summary>
        public event EventHandler<DateTime> DayPlanRequested;

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        { if (e.PropertyName == nameof(MailViewViewModel.ReadingRow)) ShowReadingRow(); else if (e.PropertyName == nameof(MailViewViewModel.IsLoading)) ShowListWait(Model?.IsLoading == true); }

        private bool _listWait;

        /// <summary>The whole window is held back while the list is being written: the arrow says a click will do nothing, not that the button is broken.
        /// Several reloads overlap on purpose (the next one is already running while the last one's rows are still landing), so the arrow only changes at the
        /// ends: busy for the first of them, ready again only once none are left and there is something on screen to show.</summary>
        private void ShowListWait(bool loading)
        {
            if (loading)
            {
                // A cursor someone else set (a dialog, say) is left alone. A second overlapping
                // load finds _listWait already set and changes nothing.
                if (_listWait || !IsVisible || Mouse.OverrideCursor != null) return;     // never over a dialog someone else put up, and an overlap does not tell lies from the first
                Mouse.OverrideCursor = Cursors.Wait;
                _listWait = true;
            }
            else if (_listWait)
            {
                _listWait = false;
                // Cleared only if it is still the wait cursor set here, so a cursor set since is
                // not wiped.
                if (ReferenceEquals(Mouse.OverrideCursor, Cursors.Wait)) Mouse.OverrideCursor = null;
            }
        }

        private void ShowReadingRow()
        {
            // Hidden: whatever was shown stays put, and nothing is opened or cleared until the
            // pane is visible again.
            if (!ReadingHost.IsVisible) return;                          // back on the board: whatever the last mail was stays open, still read
            var row = Model?.ReadingRow;
            if (ShowsDraft(row)) return;
            if (row == null) { Reader.Clear(); return; }
            ShowInReader(row);
        }

        /// <summary>Asks the reader to pull a message's real content: called for the new one and for the one behind it.</summary>
        private void ShowInReader(MailRow row)
        {
            Reader.IsUntrusted = Model.OpenKind == MailFolderKind.Junk;   // junk: shown as untrusted
            Reader.CanReply = Model.CanReply;                             // news and alert mail is read, not answered
            Reader.ShowMessage(row.EntryId, row.StoreId, row.SenderName, row.SenderAddress, row.Subject, row.When, row.Preview, false);
            var next = Model?.NextRow;
            // The next row is handed over early so the reader can have it ready when it is
            // reached.
            if (next != null) Reader.ExpectNext(next.EntryId, next.StoreId);
        }

        private void OpenInOutlook()
        {
            var row = Model?.ReadingRow;
            var planner = Planner.Singleton;
            // Offline or with nothing reading, the click does nothing.
            if (row == null || planner == null || planner.IsOffline) return;
            // Off the dispatcher: opening the item is a busy Outlook call.
            var entryId = row.EntryId;
            var storeId = row.StoreId;
            Task.Run(() => OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.ReadingPane, TimeSpan.FromSeconds(30),
                () => planner.OpenMessage(entryId, storeId), "Opening a message from Mail View"));
        }

        public event EventHandler<string> ContactRequested;


        // === moving a message on, without leaving the view ===




        private void Folder_Click(object sender, RoutedEventArgs e)
        {
            var button = (sender as FrameworkElement)?.DataContext as MailFolderButton;
            if (button != null) Model?.OpenFolder(button.Folder);
        }

        private void Pin_Click(object sender, RoutedEventArgs e)
        {
            var model = Model;            // the mutation changes the button list out from under the click
            model?.TogglePin(model.SelectedFolder);
        }

        private void Attachments_Click(object sender, RoutedEventArgs e) => Model?.ToggleAttachments();

        /// <summary>`>` opens every folder, below the pinned ones.</summary>
        private void AllFolders_Click(object sender, RoutedEventArgs e) => OpenAllFolders();

        /// <summary>Opens the popup of all folders under its button; also reachable from code.</summary>
        internal void OpenAllFolders()
        {
            // Decides what PickFolder does with the choice: open the folder, or move the mail into
            // it.
            _pickForMove = false;
            FolderPopupTitle.Text = "All folders";
            AllFoldersPopup.PlacementTarget = AllFoldersButton;
            AllFoldersPopup.HorizontalOffset = -250;   // wider than the button: line the two right edges up
            ShowFolderPopup();
        }

        private bool _pickForMove;

        private void OpenMovePicker(UIElement anchor)
        {
            _pickForMove = true;
            FolderPopupTitle.Text = Model?.OpenKind == MailFolderKind.Deleted ? "Move back to" : "Move to";
            AllFoldersPopup.PlacementTarget = anchor ?? RowList;
            AllFoldersPopup.HorizontalOffset = 0;
            ShowFolderPopup();
        }

        private void ShowFolderPopup()
        {
            // Clearing the box also refills the list through TextChanged. FillFolderList runs
            // again anyway for the case where it was already empty.
            FolderFilter.Text = string.Empty;
            FillFolderList();
            AllFoldersPopup.IsOpen = true;
            FolderFilter.Focus();
        }

        private void PickFolder(MailFolderInfo folder)
        {
            AllFoldersPopup.IsOpen = false;
            if (folder == null) return;
            if (_pickForMove) Model?.MoveAsync(folder); else Model?.OpenFolder(folder);
        }

        private void FillFolderList()
        {
            var model = Model;
            if (model == null) return;
            var filter = FolderFilter.Text?.Trim() ?? string.Empty;
            // Recent first when moving: the folders mail was last moved into come to the top.
            var recent = _pickForMove
                ? model.RecentMoveFolders.Select(f => f.EntryId).ToList()
                : new List<string>();
            FolderList.ItemsSource = model.AllFolders
                .Where(f => filter.Length == 0 || f.Path.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(f => !_pickForMove || !string.Equals(f.EntryId, model.SelectedFolder?.EntryId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => { var i = recent.IndexOf(f.EntryId); return i < 0 ? recent.Count : i; })
                .ThenBy(f => f.Kind == MailFolderKind.Inbox ? 0 : 1)
                .Select(f => new MailFolderPickRow(f, model.IsPinned(f), _pickForMove))
                .ToList();
            // The first row is selected so Return right away takes the top folder.
            if (FolderList.Items.Count > 0) FolderList.SelectedIndex = 0;
        }

        private void FolderFilter_TextChanged(object sender, TextChangedEventArgs e) => FillFolderList();

        /// <summary>Whether the element sits inside a hosted window such as the browser; the walk follows logical parents where there is no visual one.</summary>
        private static bool InBrowser(DependencyObject element)
        {
            var node = element;
            while (node != null)
            {
                if (node is HwndHost) return true;
                // VisualTreeHelper.GetParent takes only Visual or Visual3D. Content elements such
                // as a Run are walked by their logical parent instead.
                node = node is Visual || node is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
            }
            return false;
        }

        /// <summary>Down and Up walk the list; Return takes the folder in hand.</summary>
        private void FolderFilter_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down && FolderList.Items.Count > 0)
            { FolderList.SelectedIndex = Math.Min(FolderList.Items.Count - 1, FolderList.SelectedIndex + 1); e.Handled = true; }
            else if (e.Key == Key.Up && FolderList.Items.Count > 0)
            { FolderList.SelectedIndex = Math.Max(0, FolderList.SelectedIndex - 1); e.Handled = true; }
            else if (e.Key == Key.Return && FolderList.SelectedItem is MailFolderPickRow pick)
            { PickFolder(pick.Folder); e.Handled = true; }
            else if (e.Key == Key.Escape) { AllFoldersPopup.IsOpen = false; e.Handled = true; }
        }

        private void FolderList_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A click on the chip turns pinning on or off; anywhere else on the row takes the folder.
            if (e.OriginalSource is DependencyObject hit && FindAncestor<ToggleButton>(hit) != null) return;
            if (FolderList.SelectedItem is MailFolderPickRow pick) PickFolder(pick.Folder);
        }

        private void FolderPin_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is MailFolderPickRow row)
            {
                Model?.TogglePin(row.Folder);
                // Refilled so the pin shows its new state, and the pinned list follows it.
                FillFolderList();       // the chip and the pinned list both follow the click
            }
        }


        /// <summary>How fast the list can be scrolled: the time to read all rows, then the time of each of `steps` drag moves, written to the log.</summary>
        internal async void MeasureScrollForTest(int steps, string unit)
        {
            var model = Model;
            if (model == null) return;
            var viewer = FindChild<System.Windows.Controls.ScrollViewer>(RowList);
            if (viewer == null) return;
            RowList.UpdateLayout();
            var early = $"{model.Rows.Count} row(s) in, extent {viewer.ExtentHeight:0} px";
            var load = Stopwatch.StartNew();
            while (model.HasMoreForTest) await Task.Delay(20);
            load.Stop();
            // Waits for idle so the rows just read are laid out before the extent is measured.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            RowList.UpdateLayout();
            Logger.LogInfo($"Mail View scroll test: at the start {early}; once all read, extent {viewer.ExtentHeight:0} px.");
            if (!string.IsNullOrEmpty(unit))
                System.Windows.Controls.VirtualizingPanel.SetScrollUnit(RowList,
                    unit == "item" ? System.Windows.Controls.ScrollUnit.Item : System.Windows.Controls.ScrollUnit.Pixel);
            viewer.ScrollToTop();
            RowList.UpdateLayout();
            var times = new List<double>();
            for (int i = 0; i <= steps; i++)
            {
                var step = Stopwatch.StartNew();
                // steps + 1 offsets from top to bottom. With steps = 4 they are 0, ¼, ½, ¾ and all
                // of the scrollable height.
                viewer.ScrollToVerticalOffset(viewer.ScrollableHeight * i / steps);
                RowList.UpdateLayout();
                times.Add(step.Elapsed.TotalMilliseconds);
                await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);   // render and let the previews catch up, as it does to a person
            }
            times.Sort();
            Logger.LogInfo($"Mail View scroll test ({System.Windows.Controls.VirtualizingPanel.GetScrollUnit(RowList)}): " +
                $"{model.Rows.Count} row(s), all read in {load.ElapsedMilliseconds} ms; extent {viewer.ExtentHeight:0} px; " +
                $"{steps} drag moves: median {times[times.Count / 2]:0.0} ms, 90th {times[times.Count * 9 / 10]:0.0} ms, " +
                $"worst {times[times.Count - 1]:0.0} ms, total {times.Sum():0} ms.");
        }

        private static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T hit) return hit;
                var deeper = FindChild<T>(child);
                if (deeper != null) return deeper;
            }
            return null;
        }

        /// <summary>Any movement of the list can reveal rows: start the timer again so previews are asked for once it rests.</summary>
        private void RowList_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
        { _previewTimer.Stop(); _previewTimer.Start(); }

        /// <summary>The model changed the rows: hold the place now and again once layout has settled, then ask for the previews on screen.</summary>
        void Model_ShownRowsWanted(object sender, EventArgs e)
        {
            HoldPlace();
            // The place is held now, and again once layout has settled, since the new rows can
            // push the offset after this first call.
            Dispatcher.BeginInvoke(new Action(() => { HoldPlace(); AskForShownPreviews(); }), DispatcherPriority.ContextIdle);
        }

        /// <summary>While a spacer row was on screen, keeps the list at the offset it had then, or at its end if it had reached the end.</summary>
        void HoldPlace()
        {
            if (_heldOffset == null) return;
            var viewer = FindChild<System.Windows.Controls.ScrollViewer>(RowList);
            if (viewer != null && _heldAtEnd) viewer.ScrollToEnd();
            else if (viewer != null && Math.Abs(viewer.VerticalOffset - _heldOffset.Value) > 1) viewer.ScrollToVerticalOffset(_heldOffset.Value);
        }

        /// <summary>The offset to hold while a spacer row is on screen; none otherwise.</summary>
        double? _heldOffset;

        /// <summary>Whether the last view was the very end: a later edit there scrolls to the end again rather than to wherever it was.</summary>
        bool _heldAtEnd;

        /// <summary>Which rows are on screen, handed to the model for their previews.</summary>
        private void AskForShownPreviews()
        {
            var model = Model;
            var stack = FindChild<VirtualizingStackPanel>(RowList);
            var viewer = FindChild<System.Windows.Controls.ScrollViewer>(RowList);
            if (model == null || stack == null || viewer == null) return;
            // When no row container is on screen, last stays -1 and the model is not asked for
            // anything.
            int first = Int32.MaxValue, last = -1;
            bool spacerSeen = false;
            foreach (UIElement child in stack.Children)
            {
                if (!(child is FrameworkElement element) || !element.IsVisible || element.ActualHeight <= 0) continue;
                var top = element.TranslatePoint(new Point(0, 0), viewer).Y;
                // A row counts as shown when any part of it is inside the viewer, even one cut off
                // at the top or bottom.
                if (top + element.ActualHeight < 0 || top > viewer.ActualHeight) continue;    // outside what is drawn
                var index = RowList.ItemContainerGenerator.IndexFromContainer(child);
                if (index < 0) continue;                        // the placeholder, not a row
                if (child is FrameworkElement wrapper && wrapper.DataContext is MailRowViewModel rowOnScreen &&
                    rowOnScreen.IsSpacer) spacerSeen = true;    // a spacer is on screen: hold still while the mails come in
                first = Math.Min(first, index); last = Math.Max(last, index);
            }
            // Held only while a spacer is seen; otherwise HoldPlace does nothing.
            _heldOffset = spacerSeen ? (double?)viewer.VerticalOffset : null;
            // Within 1 px of the bottom counts as the end, allowing for fractional offsets.
            _heldAtEnd = spacerSeen && viewer.VerticalOffset >= viewer.ScrollableHeight - 1;
            if (last >= 0) model.ShowingRows(first, last);
        }

        /// <summary>Conversation view: the chevron on a row opens and closes the thread's other mail beneath it.</summary>
        private void Chevron_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is MailRowViewModel row) Model?.ToggleExpanded(row);
        }

        /// <summary>Clicking a face is the same as clicking the name next to it: the person's page opens in the docked search pane.</summary>
        private void Avatar_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is MailRowViewModel row && row.Avatar?.Key != null)
                ContactRequested?.Invoke(this, row.Avatar.Key);
        }

        /// <summary>The list's keys: / or Ctrl+F opens search, S shows the sweep, then the action keys,
        /// and Right and Left open and close a thread. Keys typed in a text box or in the browser are left alone.</summary>
        private void View_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // typing in a box or in the browser: the list's keys are not taken
            if (e.OriginalSource is TextBoxBase || InBrowser(e.OriginalSource as DependencyObject)) return;

            var row = Model?.SelectedRow;
            // Oem2 is the / key on a US layout; Divide is the numpad one.
            if ((e.Key == Key.Oem2 || e.Key == Key.Divide) && Keyboard.Modifiers == ModifierKeys.None
                || e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            { SearchRequested?.Invoke(this, EventArgs.Empty); e.Handled = true; return; }

            // While the sweep shows, its own keys apply.
            if (Model?.SweepShowing == true) return;
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.None) { Model?.RequestSweepView(true); e.Handled = true; return; }

            // T, L, M and Delete are tried before the arrows. Any key they do not use falls
            // through.
            if (HandleActionKey(e)) return;
            // Right and Left open and close a thread.
            if (e.Key == Key.Right && row != null && row.CanExpand && !row.IsExpanded)
            { Model.ToggleExpanded(row); e.Handled = true; }
            else if (e.Key == Key.Left && row != null && row.IsExpanded)
            { Model.ToggleExpanded(row); e.Handled = true; }
        }

        /// <summary>The sweep's apply button was pressed.</summary>
        public event EventHandler ApplyRequested;

        private void SweepApply_Click(object sender, RoutedEventArgs e) => ApplyRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>Shows the sweep view.</summary>
        private void SweepView_Click(object sender, RoutedEventArgs e) => Model?.RequestSweepView(true);

        /// <summary>Shows all mail instead of the sweep.</summary>
        private void AllMailView_Click(object sender, RoutedEventArgs e) => Model?.RequestSweepView(false);

        /// <summary>The list, with the selected row's own container focused when it is realised — so the arrow keys are
        /// heard by the item, not left at the list the way a chip click leaves them.</summary>
        internal void FocusList()
        {
            // A row scrolled out of view has no container (the list virtualises), so the list
            // itself takes focus.
            if (RowList.SelectedItem != null
                && RowList.ItemContainerGenerator.ContainerFromItem(RowList.SelectedItem) is ListBoxItem container)
                container.Focus();
            else
                RowList.Focus();
        }

        /// <summary>Put the saved share of the reading pane onto the two columns; an out-of-range share falls back to the default.</summary>
        void RestorePaneShare()
        {
            var share = MyPACore.Properties.Settings.Default.MailViewReadingPaneShare;
            // Outside 0.25 to 0.8 the default is used. For example 0.9 becomes 0.55, leaving the
            // list 0.45.
            if (share < 0.25 || share > 0.8) share = 0.55;
            ListColumn.Width = new GridLength(1 - share, GridUnitType.Star);
            PaneColumn.Width = new GridLength(share, GridUnitType.Star);
        }

        /// <summary>The grip was let go: remember the widths the drag left the columns at, whether by the grip or by double-clicking it.</summary>
        private void Splitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            var total = ListColumn.ActualWidth + PaneColumn.ActualWidth;
            // Not yet laid out (no width): nothing is saved, so a zero share is never stored.
            if (total <= 0) return;
            var settings = MyPACore.Properties.Settings.Default;
            // For example 660 px of pane in 1200 px stores 0.55.
            settings.MailViewReadingPaneShare = PaneColumn.ActualWidth / total;
            settings.Save();
        }

        static T FindAncestor<T>(DependencyObject node) where T : DependencyObject
        {
            for (; node != null; node = VisualTreeHelper.GetParent(node))
                if (node is T hit) return hit;
            return null;
        }
    }
}
