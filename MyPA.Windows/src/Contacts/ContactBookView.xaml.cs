using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MyPA.Contacts;
using MyPA.Mail.Compose;
using MyPA.Planning;

namespace MyPA.Contacts
{
    /// <summary>
    /// The Contact Book as a pane of the primary window. Its dialogs and forms
    /// are owned by the window the pane sits in, and the view model reaches
    /// them through <see cref="IContactBookHost"/>.
    /// </summary>
    public partial class ContactBookView : UserControl, IContactBookHost
    {
        private UIElement _formAnchor;

        public ContactBookView()
        {
            InitializeComponent();
            DataContextChanged += (s, e) =>
            {
                // The old model is unhooked so a swapped-out model can no longer scroll this list.
                if (e.OldValue is ContactBookViewModel old)
                    old.RevealRequested -= Model_RevealRequested;
                if (Model == null)
                    return;
                // The host is set before any reveal is hooked so the model can reach the dialogs
                // and forms through it.
                Model.Host = this;
                Model.RevealRequested += Model_RevealRequested;
            };
            // A form left open over a hidden pane would float over whatever
            // replaced it.
            IsVisibleChanged += (s, e) =>
            {
                if (!(bool)e.NewValue && FormPopup.IsOpen)
                    FormPopup.IsOpen = false;
            };
        }

        /// <summary>
        /// A key with no row, whether missing or unknown to RowKeyOf, leaves the list where it is.
        /// </summary>
        private void Model_RevealRequested(object sender, string key)
        {
            var rows = Model?.Rows;
            var index = rows == null ? -1 : rows.IndexOfKey(Model.RowKeyOf(key));
            if (index >= 0)
                ContactList.ScrollIntoView(rows[index]);
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // An open contact goes back to the list, which shows while nobody is open.
            Model?.SetSelection(null);
            Model?.GoBack();
        }

        private void CopyField_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the field value. A blank value copies nothing and shows no
            // tick.
            if (sender is not Button button || button.Tag is not string text
                || string.IsNullOrWhiteSpace(text))
                return;
            // SetText can throw while another process holds the clipboard. A failed copy is only
            // logged, and the glyph stays as it was.
            try { Clipboard.SetText(text.Trim()); }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not copy a contact field: " + ex.Message);
                return;
            }
            // A copy that says nothing is indistinguishable from a dead button,
            // so the glyph turns to a tick for a moment.
            if (button.Content is not System.Windows.Controls.TextBlock glyph)
                return;
            // The restored glyph below must match the copy glyph in the field template, or the
            // button keeps a different icon after the first copy.
            glyph.Text = "\uE73E"; // Fluent CheckMark
            button.ToolTip = "Copied";
            // The timer stops itself on its first tick, so it fires once.
            var timer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromSeconds(1.2) };
            timer.Tick += (s, args) =>
            {
                timer.Stop();
                glyph.Text = "\uE8C8"; // Fluent Copy
                button.ToolTip = "Copy";
            };
            timer.Start();
        }

        private ContactBookViewModel Model => DataContext as ContactBookViewModel;

        private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ContactCardViewModel card)
                return;
            // Marking it handled keeps the ListBoxItem from selecting on this click, so the
            // selection stays the one the model keeps.
            e.Handled = true;
            // The first click of a double-click has already gone through ClickCard below, so a
            // double-click acts on a card that is selected.
            if (e.ClickCount == 2)
            {
                // A double-click opens the contact in Outlook, or saves it to
                // the contacts when it is not there yet.
                if (card.IsInContacts) Model?.OpenInOutlook();
                else Model?.SaveToContacts();
                return;
            }
            var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            var shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            // Changing the selection swaps this pane into the detail view, so
            // the wait cursor is held until that has settled. A plain click on
            // the card already selected changes nothing, so the cursor is left
            // alone.
            if (ctrl || shift || !card.IsSelected)
                HoldWaitCursor();
            Model?.ClickCard(card.Person, ctrl, shift);
        }

        private void Card_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A right-click acts on the card under the pointer, so it becomes
            // the selection before the menu opens; right-clicking within an
            // existing multi-selection keeps it.
            if ((sender as FrameworkElement)?.DataContext is ContactCardViewModel card
                && !card.IsSelected)
            {
                HoldWaitCursor();
                Model?.ClickCard(card.Person, false, false);
            }
        }

        /// <summary>
        /// This does nothing when the pane sits in any window other than an AgendaWindow.
        /// </summary>
        private void HoldWaitCursor()
            => (Window.GetWindow(this) as AgendaWindow)?.HoldWaitCursorUntilSettled();

        private void SectionHeader_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is ContactSectionHeaderViewModel header)
            {
                Model?.ToggleSection(header.Section);
                e.Handled = true;
            }
        }

        private void CardMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Items are matched by their Tag string. A Tag renamed in the XAML without a matching
            // change here leaves that item always shown. x:Shared="False" gives each card its own
            // menu, so these settings touch only this card's menu.
            if (sender is not ContextMenu menu || Model is not ContactBookViewModel model) return;
            // Separators have no presentation model of their own, so they take
            // their visibility from the menu state they open, marked by Tag.
            foreach (var separator in menu.Items.OfType<Separator>())
                if ((separator.Tag as string) == "Count")
                    separator.Visibility = Show(model.Selection.Count > 1);

            foreach (MenuItem item in menu.Items.OfType<MenuItem>())
                switch (item.Tag as string)
                {
                    case "Merge":  item.Visibility = Show(model.CanMerge); break;
                    case "Split":  item.Visibility = Show(model.CanSplit); break;
                    case "Save":   item.Visibility = Show(model.CanSaveToContacts); break;
                    case "Unhide": item.Visibility = Show(model.CanUnhide); break;
                    case "Open":   item.Visibility = Show(model.CanOpenInOutlook); break;
                    // The submenu's items are replaced on every opening.
                    case "Category": FillCategoryMenu(item); break;
                    case "Count":
                        item.Header = model.SelectionText;
                        item.Visibility = Show(model.Selection.Count > 1);
                        break;
                }
        }

        /// <summary>
        /// The exception's message and first stack frame: enough to say which
        /// operation failed.
        /// </summary>
        private static string Describe(Exception ex)
            => ex.Message + " ("
               + (ex.StackTrace ?? string.Empty).Split(
                     new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                     .FirstOrDefault()?.Trim() + ")";

        private static Visibility Show(bool condition)
            => condition ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Rebuilt each time the menu opens: categories can appear or vanish
        /// while the book is open, and a colour needs resolving against the
        /// theme that is current now.
        /// </summary>
        private void FillCategoryMenu(ItemsControl menu)
        {
            // "No category" always comes first and clears the category by passing null.
            menu.Items.Clear();
            var none = new MenuItem { Header = "No category" };
            none.Click += (s, e) => Model?.SetCategory(null);
            menu.Items.Add(none);
            menu.Items.Add(new Separator());
            // With no model only the "No category" choice is offered.
            foreach (var name in Model?.AssignableCategories ?? Array.Empty<string>())
            {
                var chosen = name;
                var item = new MenuItem
                {
                    Header = name,
                    // A swatch of the category's colour.
                    Icon = new Border
                    {
                        Width = 12, Height = 12, CornerRadius = new CornerRadius(3),
                        Background = CategoryBrushHelper.ResolveBrush(name),
                    },
                };
                item.Click += (s, e) => Model?.SetCategory(chosen);
                menu.Items.Add(item);
            }
        }

        private void Email_Click(object sender, RoutedEventArgs e)
        {
            // The anchor is stored before the model call so a form opened in answer to it hangs
            // below this element. TakeAnchor clears it after one use.
            _formAnchor = sender as UIElement;
            Model?.Email();
        }

        private void Meeting_Click(object sender, RoutedEventArgs e)
        {
            _formAnchor = sender as UIElement;
            Model?.Meeting();
        }

        private void Merge_Click(object sender, RoutedEventArgs e) => Model?.Merge();

        private void Split_Click(object sender, RoutedEventArgs e) => Model?.Split();

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            _formAnchor = sender as UIElement;
            Model?.SaveToContacts();
        }

        private void Unhide_Click(object sender, RoutedEventArgs e) => Model?.Unhide();

        private void Delete_Click(object sender, RoutedEventArgs e) => Model?.Delete();

        private void OpenInOutlook_Click(object sender, RoutedEventArgs e) => Model?.OpenInOutlook();

        internal event EventHandler<ContactComposeRequest> NewTaskForContactRequested;
        internal event EventHandler<ContactComposeRequest> NewAppointmentForContactRequested;

        private void AddTaskForContact_Click(object sender, RoutedEventArgs e)
            => RaiseComposeRequest(NewTaskForContactRequested, sender);

        private void AddAppointmentForContact_Click(object sender, RoutedEventArgs e)
            => RaiseComposeRequest(NewAppointmentForContactRequested, sender);

        private void RaiseComposeRequest(EventHandler<ContactComposeRequest> handler, object sender)
        {
            var person = Model?.Detail?.Person;
            // Nothing is raised while the list is showing, since only an open contact supplies the
            // person. The clicked button becomes the anchor.
            if (handler == null || person == null) return;
            handler(this, new ContactComposeRequest(person, sender as UIElement));
        }

        /// <summary>
        /// Opens a blank new-contact form over the panel. Shared with the
        /// general insert bar, which adds a contact without going through the
        /// book first.
        /// </summary>
        public void ShowNewContact(UIElement anchor)
        {
            // The toggle check comes first, so a second click on the same anchor closes the form
            // and never asks the model.
            if (ToggledClosed(anchor)) return;
            _formAnchor = anchor;
            Model?.NewContact();
        }

        /// <summary>
        /// Opens a new email with no recipients filled in. Shared with the
        /// general insert bar.
        /// </summary>
        public void ShowNewEmail(UIElement anchor)
        {
            if (ToggledClosed(anchor)) return;
            // Unlike OpenCompose, this opens even with no recipients.
            ShowCompose(meeting: false, Array.Empty<Contact>(), anchor);
        }

        /// <summary>
        /// The insert buttons toggle their form, so a second click on a button
        /// whose form is already open closes it rather than replacing it with
        /// the same thing.
        /// </summary>
        private bool ToggledClosed(UIElement anchor)
        {
            // The anchors are compared by reference. A click on a different anchor replaces the
            // open form.
            if (FormPopup.IsOpen && FormPopup.PlacementTarget == anchor)
            {
                FormPopup.IsOpen = false;
                return true;
            }
            return false;
        }

        private void ClearEmailFilters_Click(object sender, RoutedEventArgs e)
            => Model?.Detail?.Emails?.ClearFilters();

        private void ShowMoreEmails_Click(object sender, RoutedEventArgs e)
            => Model?.Detail?.Emails?.ShowMore();

        private void ClearEmailSearch_Click(object sender, RoutedEventArgs e)
        {
            EmailSearchBox.Clear();
            EmailSearchBox.Focus();
        }

        private void SearchInOutlook_Click(object sender, RoutedEventArgs e)
            => Model?.Detail?.Emails?.SearchInOutlook();

        private void EmailFilterButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.ContextMenu == null)
                return;
            // A menu opened by setting IsOpen, not by a right-click, is given its data context and
            // placement here, so its Choices bind to the email list.
            button.ContextMenu.DataContext = Model?.Detail?.Emails;
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }

        private void EmailFilterChoice_Click(object sender, RoutedEventArgs e)
            => Model?.Detail?.Emails?.Choose((sender as FrameworkElement)?.DataContext);

        private void DetailLine_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ContactItemCard card)
                return;
            e.Handled = true;
            SelectItem(card);
            if (e.ClickCount == 2)
                Open(card);
        }

        private void DetailLine_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is ContactItemCard card)
                SelectItem(card);
        }

        // A right-click acts on the row under the pointer, so it becomes what
        // the context menu is about even before the item is opened.
        private void SelectItem(ContactItemCard card) => Model?.Detail?.Select(card);

        internal event EventHandler<MyPA.OutlookTask> ShowTaskInBoardRequested;
        internal event EventHandler<ContactItemCard> ShowInDayPlanRequested;

        private static ContactItemCard CardOf(object sender)
            => (sender as FrameworkElement)?.DataContext as ContactItemCard;

        private void ItemShowInBoard_Click(object sender, RoutedEventArgs e)
        {
            // Only rows with a task raise this. Appointment and email rows do nothing.
            if (CardOf(sender) is { Task: { } task })
                ShowTaskInBoardRequested?.Invoke(this, task);
        }

        private void ItemShowInDayPlan_Click(object sender, RoutedEventArgs e)
        {
            if (CardOf(sender) is ContactItemCard card)
                ShowInDayPlanRequested?.Invoke(this, card);
        }

        private void ItemOpen_Click(object sender, RoutedEventArgs e)
        {
            if (CardOf(sender) is ContactItemCard card)
                Open(card);
        }

        private void Open(ContactItemCard card)
        {
            if (card == null) return;
            // A resolved email opens in the viewer, the way every mail anywhere
            // else in the Planner opens; a provisional one has no Outlook item
            // behind it for the viewer to fetch, and a task never has one.
            if (!card.IsEmail || string.IsNullOrEmpty(card.EntryId)
                || OutlookDrain.IsProvisional(card.EntryId))
            { OpenInOutlook(card); return; }
            var hit = card.Mail;
            var owner = hit == null
                ? card.Task?.SenderName
                : hit.IsSent ? "You" : hit.Counterpart;
            MyPA.Mail.MailReadWindow.Open(
                Window.GetWindow(this), card.EntryId, mailbox: null,
                owner: owner, fromAddress: null, subject: card.Title,
                received: hit == null ? card.Task?.CreatedDate ?? DateTime.Now : hit.When,
                preview: null);
        }

        private void ItemOpenInOutlook_Click(object sender, RoutedEventArgs e)
        {
            if (CardOf(sender) is ContactItemCard card)
                OpenInOutlook(card);
        }

        /// <summary>
        /// Opens the item behind a row in its own Outlook window: an
        /// appointment in its inspector, anything else as Outlook displays it.
        /// The work runs as Outlook work, off this thread.
        /// </summary>
        private static void OpenInOutlook(ContactItemCard card)
        {
            var planner = Planner.Singleton;
            // An appointment's Id is used before the row's EntryId, and a row with neither is
            // ignored.
            var entryId = card?.Appointment?.Id ?? card?.EntryId;
            if (planner is null || string.IsNullOrEmpty(entryId)
                || OutlookDrain.IsProvisional(entryId))
                return;
            void Open() => planner.ShowAppointmentInspector(entryId);
            void OpenMail() => planner.DisplayItemInOutlook(entryId);
            // Local functions are method groups with no type of their own, so one branch is cast
            // to give the conditional the type Action.
            OutlookWork.RunAsync(
                ReplanCoordinator.Health, OutlookWorkKind.General, TimeSpan.FromSeconds(30),
                card.Appointment is not null ? Open : (Action)OpenMail,
                "Opening an item from the Contact Book");
        }

        private void Letter_Click(object sender, RoutedEventArgs e)
        {
            var label = (sender as Button)?.DataContext is ContactLetterViewModel letter
                ? letter.Label : null;
            var model = Model;
            if (label == null || model == null) return;
            // A letter with no row returns a negative index and scrolls nothing.
            var index = model.RowIndexForLetter(label);
            if (index >= 0)
                ContactList.ScrollIntoView(model.Rows[index]);
        }

        private void AddContact_Click(object sender, RoutedEventArgs e) => ShowNewContact(sender as UIElement);

        private void ListMenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.ContextMenu == null) return;
            // The order menu binds IsRecent and IsAlphabetical against the book's model, set here
            // for the same reason.
            button.ContextMenu.DataContext = DataContext;
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }

        private void OrderRecent_Click(object sender, RoutedEventArgs e)
        {
            if (Model != null) Model.IsRecent = true;
        }

        private void OrderAlphabetical_Click(object sender, RoutedEventArgs e)
        {
            if (Model != null) Model.IsAlphabetical = true;
        }

        /// <summary>
        /// Every close, whatever its cause, drops the form, so the next ShowForm always starts from
        /// fresh content.
        /// </summary>
        private void FormPopup_Closed(object sender, EventArgs e) => FormHost.Content = null;

        public bool Confirm(string title, string message)
            => MessageBox.Show(Window.GetWindow(this), message, title,
                   MessageBoxButton.OKCancel, MessageBoxImage.Question)
               == MessageBoxResult.OK;

        public bool? Ask(string title, string message)
        {
            var answer = MessageBox.Show(Window.GetWindow(this), message, title,
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                MessageBoxResult.Yes);
            // Yes is the default button. Cancel and closing the box give null, and No gives false.
            return answer == MessageBoxResult.Cancel ? (bool?)null
                : answer == MessageBoxResult.Yes;
        }

        public void Report(string title, string message)
            => MessageBox.Show(Window.GetWindow(this), message, title,
                MessageBoxButton.OK, MessageBoxImage.Information);

        /// <summary>
        /// Opens the new-contact form over the panel, offering the accounts a
        /// contact can be saved to.
        /// </summary>
        public void OpenNewContact(Contact prefill)
        {
            var model = Model;
            if (model == null) return;
            try
            {
                var form = new NewContactViewModel(
                    prefill, model.Accounts.Where(a => !a.IsAll), model.AccountForNewContacts(),
                    model.AssignableCategories);
                var panel = new NewContactPanel { DataContext = form };
                // Saving and closing both just close the popup, and its Closed handler drops the
                // form.
                form.Saved += (s, e) => FormPopup.IsOpen = false;
                panel.CloseRequested += (s, e) => FormPopup.IsOpen = false;
                ShowForm(panel, TakeAnchor());
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not open the new contact form.", ex);
                Report("New contact", "Something went wrong opening that form: " + Describe(ex));
            }
        }

        /// <summary>
        /// A meeting is handed to the host as a new appointment for these
        /// people; an email opens a compose window addressed to them.
        /// </summary>
        public void OpenCompose(bool meeting, IReadOnlyList<Contact> people)
        {
            // An empty or null list opens nothing.
            if (people == null || people.Count == 0) return;
            if (meeting)
            {
                NewAppointmentForContactRequested?.Invoke(
                    this, new ContactComposeRequest(people, TakeAnchor()));
                return;
            }
            ShowCompose(false, people, TakeAnchor());
        }

        /// <summary>
        /// The element the pending form was asked for from, falling back to
        /// the list; it is used once.
        /// </summary>
        private UIElement TakeAnchor()
        {
            // With no pending anchor the form goes over the list, which ShowForm centres. Merge,
            // Split, Unhide and Delete never set one.
            var anchor = _formAnchor ?? ContactList;
            _formAnchor = null;
            return anchor;
        }

        private void ShowCompose(bool meeting, IReadOnlyList<Contact> people, UIElement anchor)
        {
            var model = Model;
            if (model == null) return;
            // An email opens in the mail compose window; a meeting uses the
            // form over the panel.
            if (!meeting)
            {
                MailComposeWindow.OpenNew(
                    Window.GetWindow(this), model.AccountForNewContacts(),
                    (people ?? Array.Empty<Contact>())
                        .Select(p => p.PrimaryAddress ?? p.Key)
                        .Where(a => !string.IsNullOrEmpty(a))
                        .ToArray());
                return;
            }
            try
            {
                var form = new ContactComposeViewModel(
                    meeting, people,
                    model.Accounts.Where(a => !a.IsAll),
                    model.AccountForNewContacts(),
                    () => MyPA.Planner.Singleton?.Contacts?.Snapshot()
                          ?? MyPA.Contacts.ContactBookSnapshot.Empty);
                var panel = new ContactComposePanel { DataContext = form };
                panel.CloseRequested += (s, e) => FormPopup.IsOpen = false;
                panel.OpenRequested += (s, e) =>
                {
                    FormPopup.IsOpen = false;
                    // Handed over once the popup has closed and the UI is idle.
                    Dispatcher.BeginInvoke(
                        new Action(() => HandOverToOutlook(form)),
                        System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                };
                ShowForm(panel, anchor);
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not open the " + (meeting ? "new meeting" : "new email") + " form.", ex);
                Report("Planner", "Something went wrong opening that form: " + Describe(ex));
            }
        }

        /// <summary>
        /// Opens the new item on Outlook's own thread.
        /// </summary>
        private async void HandOverToOutlook(ContactComposeViewModel form)
        {
            try
            {
                // False means Outlook declined without throwing; the reason is only in the log.
                if (await form.OpenOnOutlookThreadAsync()) return;
                Report(form.Header, "Outlook would not open that window. The log says why.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Handing a new " + (form.IsMeeting ? "meeting" : "email") + " to Outlook failed.", ex);
                Report(form.Header, "Outlook would not open that window: " + Describe(ex));
            }
        }

        private void ShowForm(UIElement content, UIElement anchor)
        {
            FormHost.Content = content;
            Point? at = null;
            try
            {
                // An anchor that is not on screen has no presentation source, and PointToScreen
                // would throw, so the point is left null.
                if (anchor != null && PresentationSource.FromVisual(anchor) != null)
                    at = anchor.PointToScreen(new Point(0, 0));
            }
            catch (InvalidOperationException) { /* not attached to a visual tree */ }
            // The frame is kept 30 below the work area height but never under 240. A 1040 work
            // area gives 1010, and a 200 one gives 240.
            FormFrame.MaxHeight = Math.Max(240,
                ScreenBounds.WorkAreaFor(Window.GetWindow(this), at).Height - 30);
            FormPopup.PlacementTarget = anchor;
            // A form opened from the list is centred over it; one opened from
            // a button hangs just below that button instead.
            FormPopup.Placement = ReferenceEquals(anchor, ContactList)
                ? PlacementMode.Center : PlacementMode.Bottom;
            // StaysOpen keeps a click elsewhere from closing the form. It closes only through
            // Saved, CloseRequested, a second click on its button, or the pane being hidden.
            FormPopup.StaysOpen = true;
            FormPopup.IsOpen = true;
        }

    }
}
