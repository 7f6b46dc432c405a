/*
 * Provides the WPF views for composing a new email or meeting, creating a new contact, and drawing
 * addressed people as chips. ContactFormWindow builds a modal window and hosts one of two panels
 * in FormHost: a ContactComposePanel bound to a ContactComposeViewModel, or a NewContactPanel
 * bound to a NewContactViewModel. The panels raise CloseRequested and OpenRequested, and the
 * window turns these into Close and, for compose, a later call to the model's Open once the dialog
 * has returned. The compose panel adds files by drop, by Ctrl+O and by an attach menu built from
 * recent files and mail attachments, and rebuilds that menu when the mail attachments finish
 * loading. ContactRowTemplateSelector picks row templates, and ContactChipViewModel works out a
 * chip's initials, colour and tooltip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using MyPA.Mail;

namespace MyPA.Contacts
{
    // The people and the element a compose panel was asked for from.
    internal sealed class ContactComposeRequest
    {
        /// <summary>
        /// A null person gives an empty People list, so Person is null; any other person becomes a
        /// one-element list.
        /// </summary>
        public ContactComposeRequest(Contact person, UIElement anchor) : this(person == null ? Array.Empty<Contact>() : new[] { person }, anchor) { }
        public ContactComposeRequest(IReadOnlyList<Contact> people, UIElement anchor)
        {
            // A null list is replaced with an empty array, so People is never null and Person can
            // safely check Count.
            People = people ?? Array.Empty<Contact>();
            Person = People.Count > 0 ? People[0] : null;
            Anchor = anchor;
        }

        public Contact Person { get; } // the first of People, or null
        public IReadOnlyList<Contact> People { get; }
        public UIElement Anchor { get; }
    }

    // Picks the header template for section headers in a grouped people list and the card
    // template for everything else.
    public sealed class ContactRowTemplateSelector : DataTemplateSelector
    {
        public DataTemplate CardTemplate { get; set; }
        public DataTemplate HeaderTemplate { get; set; }

        /// <summary>
        /// Every item that is not a section header gets CardTemplate, and that includes null.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container) =>
            item is ContactSectionHeaderViewModel ? HeaderTemplate : CardTemplate;

        /// <summary>
        /// A shared one-way converter that lets bindings test whether a row is a header;
        /// ConvertBack returns Binding.DoNothing, so nothing is written back.
        /// </summary>
        public static readonly IValueConverter IsHeader = new IsHeaderConverter();

        private sealed class IsHeaderConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
                value is ContactSectionHeaderViewModel;

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
                Binding.DoNothing;
        }
    }

    public partial class ContactComposePanel : UserControl
    {
        public ContactComposePanel()
        {
            InitializeComponent();
            AllowDrop = true;
            // Only file drops are handled here. Copy is offered only when a model exists and is
            // not a meeting, and None is offered otherwise. The event is marked handled so that
            // this choice stands for the whole panel.
            PreviewDragOver += (s, e) =>
            {
                if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
                e.Effects = Model?.IsMeeting == false ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            Drop += (s, e) =>
            {
                // Uses the same rule as drag-over, and the ?? true makes a missing model count as
                // a meeting, so the drop is ignored.
                if (Model?.IsMeeting ?? true) return;
                if (!(e.Data.GetData(DataFormats.FileDrop) is string[] paths)) return;
                Model.AddFiles(paths);
                e.Handled = true;
            };
            // The LinkWanted subscription follows the DataContext. It is removed from the old
            // model and added to the new one, so a replaced model no longer calls into this panel.
            DataContextChanged += (s, e) =>
            {
                if (e.OldValue is ContactComposeViewModel oldModel) oldModel.LinkWanted -= Model_LinkWanted;
                if (e.NewValue is ContactComposeViewModel newModel) newModel.LinkWanted += Model_LinkWanted;
            };
            PeopleEditor.CloseRequested += (s, e) => CloseRequested?.Invoke(this, EventArgs.Empty);
            // Escape clears a search box that has text in it first; otherwise it closes.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key != Key.Escape) return;
                // Example: Escape in QueryBox holding "ann" stays unhandled so the box can clear
                // itself. Escape in an empty QueryBox, or from any other element, closes the
                // panel.
                if (!(e.OriginalSource is TextBox box) || box.Name != "QueryBox" || box.Text.Length <= 0)
                {
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                    e.Handled = true;
                }
            };
            // Loading of mail attachments starts when the panel loads, so the attach menu finds
            // them either loading or loaded. A model set after Loaded is not loaded here.
            Loaded += async (s, e) =>
            {
                var model = Model;
                if (model != null) await model.LoadEmailFilesAsync();
            };
            PreviewKeyDown += (s, e) =>
            {
                // Keyboard.Modifiers must equal Control exactly, so Ctrl+Shift+O does not browse,
                // and meetings never do.
                if (e.Key == Key.O && Keyboard.Modifiers == ModifierKeys.Control && Model?.IsMeeting == false)
                {
                    Browse();
                    e.Handled = true;
                }
            };
            // Focus is deferred to Input priority so it runs after the panel's content is loaded
            // and can take focus.
            Loaded += (s, e) => Dispatcher.BeginInvoke(new Action(FocusFirstField),
                                                       System.Windows.Threading.DispatcherPriority.Input);
        }

        public event EventHandler CloseRequested;
        public event EventHandler OpenRequested;

        private void Cancel_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

        private ContactComposeViewModel Model => DataContext as ContactComposeViewModel;

        private void FocusFirstField()
        {
            // When the prompt is collapsed the subject box gets focus. In every other case,
            // including a DataContext that is not a compose model, the people editor's query gets
            // it.
            if ((DataContext as ContactComposeViewModel)?.PromptVisibility == Visibility.Collapsed)
            {
                SubjectBox.Focus();
                return;
            }
            PeopleEditor.FocusQuery();
        }

        private void CategoriesButton_Click(object sender, RoutedEventArgs e)
        {
            // Categories are refreshed before every toggle, so they are fetched again on closing
            // as well as on opening.
            Model?.RefreshCategories();
            CategoriesPopup.IsOpen = !CategoriesPopup.IsOpen;
        }

        private void LinkButton_Click(object sender, RoutedEventArgs e) => Model?.ChooseLink(Window.GetWindow(this));

        // The model cannot reach into the view for a window, so it asks. If no link is
        // chosen, the item becomes a plain email.
        private void Model_LinkWanted(object sender, EventArgs e)
        {
            // The model is captured before deferring, so the callback uses the model that asked
            // even if the DataContext has changed since. ChooseLink returning false switches the
            // item to IsJustEmail.
            var model = Model;
            if (model == null) return;
            Dispatcher.BeginInvoke(new Action(() =>
				                                  {
					                                  if (!model.ChooseLink(Window.GetWindow(this))) model.IsJustEmail = true;
				                                  }),
			                       System.Windows.Threading.DispatcherPriority.Input);
        }

        private void ShowCopies_Click(object sender, RoutedEventArgs e)
        {
            var model = Model;
            if (model == null) return;
            // ShowCopies is set first and focus is deferred, so the copies editor has been shown
            // before CcEditor.FocusQuery runs.
            model.ShowCopies = true;
            Dispatcher.BeginInvoke(new Action(() => { CcEditor.FocusQuery(); }),
                                   System.Windows.Threading.DispatcherPriority.Input);
        }

        private void RemoveFile_Click(object sender, RoutedEventArgs e)
        {
            // A remove button's DataContext is the ComposeFile row it sits in; any other sender is
            // ignored.
            if (sender is FrameworkElement element && element.DataContext is ComposeFile file)
                Model?.RemoveFile(file);
        }

        private void AddFile_Click(object sender, RoutedEventArgs e)
        {
            var model = Model;
            if (model == null) return;

            // The wait cursor belongs to this menu only if no override was already set. Settle
            // clears the cursor only while it is still ours and still Wait, and then sets ours to
            // false, so the later calls from menu close, files arriving and the method's end do
            // nothing.
            var ours = Mouse.OverrideCursor == null;
            if (ours) Mouse.OverrideCursor = Cursors.Wait;
            void Settle()
            {
                if (ours && Mouse.OverrideCursor == Cursors.Wait) Mouse.OverrideCursor = null;
                ours = false;
            }

            var menu = new ContextMenu { PlacementTarget = AddFileButton, Placement = PlacementMode.Bottom };
            menu.Closed += (s, a) => Settle();

            IReadOnlyList<string> recent;
            // If reading recent files throws, the cursor is restored before the exception goes on.
            try { recent = RecentFiles.Read(6); }
            catch { Settle(); throw; }

            // Build clears and refills the menu, so it can run again when mail attachments arrive.
            // The order is browse, then recent files, then mail attachments.
            void Build()
            {
                menu.Items.Clear();
                var browse = new MenuItem { Header = "Browse this PC…", InputGestureText = "Ctrl+O" };
                browse.Click += (s, a) => Browse();
                menu.Items.Add(browse);

                if (recent.Count > 0)
                {
                    menu.Items.Add(Heading("Recent files"));
                    foreach (var path in recent)
                    {
                        var item = new MenuItem { Header = System.IO.Path.GetFileName(path), ToolTip = path, Icon = FileIcons.ImageFor(path) };
                        item.Click += (s, a) => model.AddFiles(new[] { path });
                        menu.Items.Add(item);
                    }
                }

                var files = model.EmailFiles;
                // The mail section is left out when there are no files and none are loading. While
                // loading with none yet, it shows a disabled placeholder instead.
                if (files.Count == 0 && !model.EmailFilesLoading) return;
                menu.Items.Add(Heading("From your email"));
                if (files.Count == 0) { menu.Items.Add(new MenuItem { Header = "Looking through your mail…", IsEnabled = false }); return; }
                foreach (var f in files.Take(3)) menu.Items.Add(EmailFileItem(model, f));
                // Example: with 25 files, 3 go at the top and files 4 to 23 go under More. The
                // last 2 are not shown.
                if (files.Count > 3)
                {
                    var more = new MenuItem { Header = "More from your email" };
                    foreach (var f in files.Skip(3).Take(20)) more.Items.Add(EmailFileItem(model, f));
                    menu.Items.Add(more);
                }
            }

            Build();
            // Only while loading, a one-shot handler unsubscribes itself and ends the wait. If the
            // menu is still open, it rebuilds the menu and closes and reopens it to show the new
            // items.
            if (model.EmailFilesLoading)
            {
                void OnFilesChanged(object s, EventArgs a)
                {
                    model.EmailFilesChanged -= OnFilesChanged;
                    Settle();
                    if (!menu.IsOpen) return;
                    Build();
                    menu.IsOpen = false;
                    menu.IsOpen = true;
                }
                model.EmailFilesChanged += OnFilesChanged;
                // On close the handler is removed only if loading has finished. If loading is
                // still going on, the handler stays attached and removes itself the first time it
                // runs.
                menu.Closed += (s, a) =>
                {
                    if (!model.EmailFilesLoading) model.EmailFilesChanged -= OnFilesChanged;
                };
            }
            menu.IsOpen = true;
            // With nothing loading, the wait ends once the menu is open. Otherwise it lasts until
            // the files arrive or the menu closes.
            if (!model.EmailFilesLoading) Settle(); // nothing more coming; the wait ends here
        }

        private void Browse()
        {
            var dlg = new OpenFileDialog { Multiselect = true, Title = "Attach files" };
            // ShowDialog returns a nullable bool, and only true adds files, so a cancelled dialog
            // adds nothing.
            if (dlg.ShowDialog(Window.GetWindow(this)) == true) Model?.AddFiles(dlg.FileNames);
        }

        private static MenuItem EmailFileItem(ContactComposeViewModel model, MailAttachmentItem file)
        {
            // The user's own messages are shown as "You". The tooltip joins the person and the
            // subject, and the size fills the gesture column.
            var person = file.Message.IsOwn ? "You" : file.Message.SenderName;
            var item = new MenuItem
            {
                Header = file.File.Name,
                InputGestureText = file.File.SizeText,
                ToolTip = person + " · " + file.Message.Subject,
                Icon = FileIcons.ImageFor(file.File.Name)
            };
            // The click handler is an async void lambda, so the menu does not wait for the file to
            // be added.
            item.Click += async (s, a) => await model.AddEmailFileAsync(file);
            return item;
        }

        private static MenuItem Heading(string text) =>
            new MenuItem { Header = text, IsEnabled = false, FontWeight = FontWeights.SemiBold };

        private void Open_Click(object sender, RoutedEventArgs e) => OpenRequested?.Invoke(this, EventArgs.Empty);

        private void SubjectBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter opens the item only when CanOpen is true; otherwise the key goes on to the
            // subject box.
            if (e.Key == Key.Return && (DataContext as ContactComposeViewModel)?.CanOpen == true)
            {
                OpenRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
            }
        }
    }

    public partial class NewContactPanel : UserControl
    {
        public NewContactPanel()
        {
            InitializeComponent();
            PreviewKeyDown += (s, e) =>
            {
                // Unlike the compose panel, Escape here always closes, whatever has focus.
                if (e.Key != Key.Escape) return;
                CloseRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
            };
            // Focus is deferred until the panel can take it. The sentence box wins if it is
            // visible; otherwise the name box is focused with its text selected, so typing
            // replaces it.
            Loaded += (s, e) => Dispatcher.BeginInvoke(new Action(() =>
                                                           {
                                                               if (SentenceBox.IsVisible)
                                                               {
                                                                   SentenceBox.Focus();
                                                                   return;
                                                               }
                                                               NameBox.Focus();
                                                               NameBox.SelectAll();
                                                           }),
                                                       System.Windows.Threading.DispatcherPriority.Input);
        }

        public event EventHandler CloseRequested;

        private void Cancel_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Save does not close the window itself; the window closes on the model's Saved event.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e) => (DataContext as NewContactViewModel)?.Save();

        private void CreateInOutlook_Click(object sender, RoutedEventArgs e) =>
            (DataContext as NewContactViewModel)?.CreateInOutlook();
    }

    public partial class ContactFormWindow : ModernWindow
    {
        private ContactFormWindow() { InitializeComponent(); }

        public static void ShowNewEmail(string defaultAccountEntryId = null) => ShowCompose(meeting: false, defaultAccountEntryId);

        /// <summary>
        /// The open flag is set by the panel's OpenRequested callback and checked after the modal
        /// dialog returns, so Open runs only after the window has closed. A false result and a
        /// thrown exception each produce a message, and the exception is also logged.
        /// </summary>
        private static void ShowCompose(bool meeting, string defaultAccountEntryId)
        {
            bool open = false;
            // A null account id falls back to ComposerAccounts.Current().
            var w = NewCompose(meeting, defaultAccountEntryId ?? ComposerAccounts.Current(), () => { open = true; });
            // The model is read back from the hosted panel before ShowDialog, because it is still
            // needed after the window has closed.
            var model = (ContactComposeViewModel)((FrameworkElement)w.FormHost.Content).DataContext;
            w.ShowDialog();
            if (!open) return;

            try
            {
                if (model.Open()) return;
                MessageBox.Show("Outlook would not open that window. The log says why.",
                                model.Header, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                Logger.LogError("Handing a new " + (meeting ? "meeting" : "email") + " to Outlook failed.", ex);
                MessageBox.Show("Outlook would not open that window: " + ex.Message,
                                model.Header, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>Builds a new email window without showing it; openRequested runs when the
        /// user asks to open the email.</summary>
        internal static ContactFormWindow NewEmail(string accountEntryId, Action openRequested) =>
            NewCompose(meeting: false, accountEntryId, openRequested);

        private static ContactFormWindow NewCompose(bool meeting, string accountEntryId, Action openRequested)
        {
            var w = new ContactFormWindow { Title = meeting ? "MyPA - New Meeting" : "MyPA - New Email" };
            // The model gets a delegate rather than a snapshot, so it reads the contact book when
            // it needs it, and gets ContactBookSnapshot.Empty when there is no planner or contact
            // book.
            var model = new ContactComposeViewModel(meeting, Array.Empty<Contact>(), AccountOptions(), accountEntryId,
                                                    () => MyPA.Planner.Singleton?.Contacts?.Snapshot() ?? ContactBookSnapshot.Empty);
            var panel = new ContactComposePanel { DataContext = model };
            panel.CloseRequested += (s, e) => w.Close();
            // openRequested runs before Close, so ShowCompose already sees open as true when
            // ShowDialog returns.
            panel.OpenRequested += (s, e) => { openRequested?.Invoke(); w.Close(); };
            w.FormHost.Content = panel;
            return w;
        }

        public static void ShowNewContact(string defaultAccountEntryId = null)
        {
            var w = new ContactFormWindow { Title = "MyPA - New Contact" };
            var model = new NewContactViewModel(null, AccountOptions(), defaultAccountEntryId ?? ComposerAccounts.Current(), Categories());
            var panel = new NewContactPanel { DataContext = model };
            model.Saved += (s, e) => w.Close();
            panel.CloseRequested += (s, e) => w.Close();
            w.FormHost.Content = panel;
            w.ShowDialog();
        }

        // The ones that talk to Outlook come back empty without it, so callers need not ask
        // whether they are there.

        private static IReadOnlyList<ContactFilterOption> AccountOptions() =>
            Planner.Singleton?.GetConfiguredAccounts()?
                .Where(a => !string.IsNullOrEmpty(a?.EntryId))
                .Select(a => new ContactFilterOption(a.DisplayName, a.EntryId, false, false, false))
                .ToList()
            ?? (IReadOnlyList<ContactFilterOption>)Array.Empty<ContactFilterOption>();

        private static IReadOnlyList<string> Categories()
        {
            // With no planner, the list is empty.
            var planner = Planner.Singleton;
            if (planner == null) return Array.Empty<string>();
            // Categories from all accounts are merged, and null lists and blank names are skipped.
            // Names are de-duplicated ignoring case, keeping the first one seen, so "Red" and
            // "red" give one entry; the result is sorted by the current culture, ignoring case.
            return planner.GetConfiguredAccounts()
                          .SelectMany(a => planner.GetOutlookCategories(a.EntryId) ?? Array.Empty<OutlookCategoryInfo>())
                          .Select(c => c?.Name)
                          .Where(n => !string.IsNullOrWhiteSpace(n))
                          .Distinct(StringComparer.OrdinalIgnoreCase)
                          .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                          .ToList();
        }
    }

    // One addressed person as it is drawn on a chip - the avatar's colour and initials, the
    // name, and an optional role label that also heads the tooltip.
    internal sealed class ContactChipViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private ContactChipViewModel(string key, string displayName, string address, string roleLabel, bool canRemove)
        {
            Key = key;
            // DisplayName falls back to the address, then to "(unknown)". Initials are still
            // worked out from the raw displayName and the key.
            DisplayName = displayName ?? address ?? "(unknown)";
            Address = address;
            RoleLabel = roleLabel;
            CanRemove = canRemove;
            Initials = ContactAvatar.Initials(displayName, key);
            Background = ContactPalette.For(key);
            // The address makes a second tooltip line only when it is non-empty and differs from
            // DisplayName ignoring case. A role label is then put in front, as in "To: Name"
            // followed by the address.
            Tooltip = string.IsNullOrEmpty(address) || string.Equals(address, DisplayName, StringComparison.OrdinalIgnoreCase)
                      ? DisplayName
                      : DisplayName + Environment.NewLine + address;
            if (!string.IsNullOrEmpty(roleLabel)) Tooltip = roleLabel + ": " + Tooltip;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public string Key { get; }
        public string DisplayName { get; }
        public string Address { get; }
        public string RoleLabel { get; }
        /// <summary>
        /// RoleVisibility tests for null, while the tooltip tests for empty, so an empty label
        /// shows the role area but adds no prefix.
        /// </summary>
        public Visibility RoleVisibility => RoleLabel != null ? Visibility.Visible : Visibility.Collapsed;
        public bool CanRemove { get; }
        public Visibility RemoveVisibility => CanRemove ? Visibility.Visible : Visibility.Collapsed;

        public string Initials { get; }
        public Brush Background { get; }
        public Brush Foreground => ContactPalette.Initials;
        // Set later by whoever has it; hidden while null.
        private string _coverage;
        public string Coverage
        {
            get => _coverage;
            // Change notices are raised only when the value differs, and both Coverage and
            // CoverageVisibility are raised, so bindings on either stay current.
            set { if (_coverage == value) return; _coverage = value; OnPropertyChanged(); OnPropertyChanged(nameof(CoverageVisibility)); }
        }
        public Visibility CoverageVisibility => _coverage != null ? Visibility.Visible : Visibility.Collapsed;

        public string Tooltip { get; }

        public static ContactChipViewModel ForPerson(Contact person, string roleLabel = null, bool canRemove = false) =>
            new ContactChipViewModel(person.Key, person.DisplayName, person.PrimaryAddress, roleLabel, canRemove);

        /// <summary>
        /// The key is used as both key and address, with no name, so DisplayName and the tooltip
        /// are the key itself.
        /// </summary>
        public static ContactChipViewModel ForKey(string key, bool canRemove = false) =>
            new ContactChipViewModel(key, null, key, null, canRemove);

        // The person who sent the message being replied to, and who is fixed. The key is
        // the address as the message gave it.
        public static ContactChipViewModel ForSender(string key, string displayName) =>
            new ContactChipViewModel(key, displayName, key, null, false);

        /// <summary>
        /// A name-only chip has no key or address and can never be removed; its tooltip is just the
        /// name, with any role in front.
        /// </summary>
        public static ContactChipViewModel ForName(ContactRef reference, string roleLabel = null) =>
            new ContactChipViewModel(null, reference.DisplayName, null, roleLabel, false);

        /// <summary>
        /// CallerMemberName fills in the calling property's name when none is passed.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
