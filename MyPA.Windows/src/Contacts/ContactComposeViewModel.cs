/*
 * Holds the state of a compose panel that opens either a new email or a new meeting in Outlook,
 * and turns it into what the planner needs. The constructor fills the accounts, people and
 * follow-up choices, then builds the copies and send-time options, draws the people chips and
 * reads the categories. Chip-editor events keep the key lists in step, and each change re-raises
 * the properties that depend on it. Attachments, categories and a chosen link are gathered as the
 * user works. Open, or OpenOnOutlookThreadAsync, finally passes addresses, subject, Intent and
 * Extras for an email, or addresses and any time parsed from the subject for a meeting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using MyPA.Mail;
using MyPA.Planning;
using MyPA.Tasks;

namespace MyPA.Contacts
{
    /// <summary>
    /// Writes a new email, or puts a new meeting into Outlook, alongside its prepared
    /// follow-up - the open doorway out of the Contact Book.
    /// </summary>
    internal sealed class ContactComposeViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Contact keys of the People row, in the order they were added. A key that is not in the
        /// contact book is passed to Outlook as it stands.
        /// </summary>
        readonly List<string> _keys = new List<string>();
        /// <summary>
        /// Called on every read, so addresses and chips always come from the latest contact book
        /// rather than one captured at construction.
        /// </summary>
        readonly Func<ContactBookSnapshot> _snapshot;
        ContactFilterOption _account;
        string _subject = string.Empty;
        AfterSend _afterSend;
        FollowUpOption _followUp;
        /// <summary>
        /// Computed once when the panel is made, so it is the day after the panel opened, not after
        /// it is used.
        /// </summary>
        DateTime? _followUpDate = DateTime.Today.AddDays(1);
        LinkChoice _link;

        // What goes to Outlook on top of People and Subject - extra correspondents, attachments,
        // and when to send.
        readonly List<string> _ccKeys = new List<string>();
        readonly List<string> _bccKeys = new List<string>();
        bool _showCopies;
        SendOption _send;
        DateTime? _sendDate;
        TimeSpan? _sendTime;

        public ContactComposeViewModel(
            bool isMeeting,
            IEnumerable<Contact> people,
            IEnumerable<ContactFilterOption> accounts,
            string accountEntryId,
            Func<ContactBookSnapshot> snapshot)
        {
            IsMeeting = isMeeting;
            // A missing snapshot source becomes one that returns the empty book, so no later call
            // has to test for null.
            _snapshot = snapshot ?? (() => ContactBookSnapshot.Empty);

            foreach (var account in (accounts ?? Enumerable.Empty<ContactFilterOption>()).ToList())
            {
                Accounts.Add(account);
            }

            // Prefers the account whose value matches accountEntryId, ignoring case, and otherwise
            // the first. With no accounts at all it stays null, and account-dependent reads then
            // receive null.
            _account = Accounts.FirstOrDefault(a => string.Equals(a.Value, accountEntryId, StringComparison.OrdinalIgnoreCase))
                       ?? Accounts.FirstOrDefault();

            // Keys are taken as given, repeats included. Addresses later drops a repeated address.
            _keys.AddRange((people ?? Enumerable.Empty<Contact>()).ToList().Select(p => p.Key));

            People = new ContactChipEditorViewModel(_snapshot);
            // An added key goes in only once. Refresh then rebuilds the chips and re-raises
            // CanOpen and PromptVisibility.
            People.Added += (s, key) => { if (!_keys.Contains(key)) _keys.Add(key); Refresh(); };
            // List.Remove takes out only the first matching key.
            People.Removed += (s, chip) => { _keys.Remove(chip.Key); Refresh(); };

            FollowUpOptions = new List<FollowUpOption>
            {
                new FollowUpOption(FollowUpWhen.Today, "Today"),
                new FollowUpOption(FollowUpWhen.Tomorrow, "Tomorrow"),
                new FollowUpOption(FollowUpWhen.ThisWeek, "This week"),
                new FollowUpOption(FollowUpWhen.NextWeek, "Next week"),
                new FollowUpOption(FollowUpWhen.ThisMonth, "This month"),
                new FollowUpOption(FollowUpWhen.NextMonth, "Next month"),
                new FollowUpOption(FollowUpWhen.OnDate, "On a date…"),
            };
            // Tomorrow is the default because it sits at position 1 of the list above, so
            // reordering that list changes the default.
            _followUp = FollowUpOptions[1];

            // InitialiseExtras has to run here, because it creates CcPeople, BccPeople and
            // SendOptions, which bindings and SelectSendAt read.
            InitialiseExtras();
            Refresh();
            RefreshCategories();
        }

        // --- Extras: extra correspondents, attachments, and when the email goes out --------------

        /// <summary>From Contact Book - carbon copies and blind copies, which are only ever email's.</summary>
        public ContactChipEditorViewModel CcPeople { get; private set; }
        /// <summary>
        /// Set once by InitialiseExtras and wired, like CcPeople, to keep the Bcc key list in step.
        /// </summary>
        public ContactChipEditorViewModel BccPeople { get; private set; }

        /// <summary>The choices for when the email goes out.</summary>
        public IReadOnlyList<SendOption> SendOptions { get; private set; }

        /// <summary>The attachments, whether from this machine or from an email.</summary>
        public ObservableCollection<ComposeFile> Files { get; } = new ObservableCollection<ComposeFile>();

        /// <summary>Recent attachments from the chosen account's mail, offered for attaching.</summary>
        public IReadOnlyList<MailAttachmentItem> EmailFiles { get; private set; } = Array.Empty<MailAttachmentItem>();

        /// <summary>True while the folders are still being read, so the box says so instead of going quiet.</summary>
        public bool EmailFilesLoading { get; private set; } = true;

        /// <summary>Raised when EmailFiles or EmailFilesLoading changes, so the expander rebuilds its cards.</summary>
        public event EventHandler EmailFilesChanged;

        /// <summary>Whose reading is still the one wanted - switching the From box starts another, and only the latest is kept.</summary>
        int _emailFilesGeneration;

        public Visibility FilesVisibility
        {
            get { return Files.Count > 0 ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>A note about an attachment that could not be fetched, or nothing at all.</summary>
        public string FilesNote
        {
            get { return _filesNote; }
            private set
            {
                _filesNote = value;
                OnPropertyChanged(nameof(FilesNote));
                OnPropertyChanged(nameof(FilesNoteVisibility));
            }
        }

        string _filesNote;

        public Visibility FilesNoteVisibility
        {
            get { return !string.IsNullOrEmpty(_filesNote) ? Visibility.Visible : Visibility.Collapsed; }
        }

        internal void AddFile(string path)
        {
            AddFiles(new[] { path });
        }

        /// <summary>Adds each file once - one that is already attached is skipped.</summary>
        public void AddFiles(IEnumerable<string> paths)
        {
            foreach (var path in paths ?? Enumerable.Empty<string>())
            {
                // Skips blank paths, and paths already attached under any casing. This includes
                // paths added earlier in the same loop, because Files grows as it goes. Email
                // attachments held without a path never match.
                if (string.IsNullOrWhiteSpace(path) || Files.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // The size stays 0 when the file cannot be read for IO or access reasons. Only
                // those two failures are swallowed here.
                long size = 0;
                try { size = new FileInfo(path).Length; }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                Files.Add(new ComposeFile(Path.GetFileName(path), path, size));
            }

            // Raised once after the loop, even when nothing was added.
            OnPropertyChanged(nameof(FilesVisibility));
        }

        /// <summary>Picks the send option at the given position, if there is one.</summary>
        internal void SelectSendAt(string index)
        {
            int at;
            if (int.TryParse(index, out at) && at >= 0 && at < SendOptions.Count)
            {
                SelectedSend = SendOptions[at];
            }
        }

        public void RemoveFile(ComposeFile file)
        {
            Files.Remove(file);
            OnPropertyChanged(nameof(FilesVisibility));
        }

        /// <summary>
        /// Saves an email's attachment to a file of its own and attaches that; offline, it is listed
        /// without a file.
        /// </summary>
        public async Task AddEmailFileAsync(MailAttachmentItem item)
        {
            var planner = Planner.Singleton;
            // Returns without touching FilesNote when there is nothing to attach or no planner.
            if (item == null || planner == null)
            {
                return;
            }

            // Clears any earlier failure note before this attempt.
            FilesNote = null;

            if (planner.IsOffline)
            {
                // Offline, the attachment is listed with a null path. Extras leaves it out of what
                // goes to Outlook.
                Files.Add(new ComposeFile(item.File.Name, null, item.File.Size, item.Message.Subject));
                OnPropertyChanged(nameof(FilesVisibility));
                return;
            }

            // Off the window's own thread.
            string saved = null;
            // saved stays null unless the work assigns it. A null result, however it arises,
            // becomes the note below.
            await OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.Editing, TimeSpan.FromSeconds(60), () =>
                saved = planner.SaveAttachmentForOpening(item.Message.EntryId, item.Message.StoreId, item.File.Position),
                "Saving an email's attachment to attach it");

            if (saved == null)
            {
                FilesNote = item.File.Name + " could not be fetched from its email.";
                return;
            }

            // Each call adds a new entry; the duplicate check in AddFiles is not applied here.
            Files.Add(new ComposeFile(item.File.Name, saved, item.File.Size, item.Message.Subject));
            OnPropertyChanged(nameof(FilesVisibility));
        }

        /// <summary>Fills EmailFiles from the chosen account's recent mail, off the window's own thread; only the latest reading is kept.</summary>
        public async Task LoadEmailFilesAsync()
        {
            var planner = Planner.Singleton;
            var account = _account?.Value;
            // The generation is taken before any await, so a later call, even one started while
            // this one waits, always wins.
            var generation = ++_emailFilesGeneration;
            // EmailFiles and EmailFilesLoading raise no PropertyChanged. Listeners hear of them
            // only through EmailFilesChanged.
            EmailFiles = Array.Empty<MailAttachmentItem>();

            // Meetings, a missing planner and an empty account value read nothing at all.
            if (planner == null || string.IsNullOrEmpty(account) || IsMeeting)
            {
                EmailFilesLoading = false;
                return;
            }

            EmailFilesLoading = true;
            IReadOnlyList<MailAttachmentItem> items = null;
            // The account's folders are listed and then read inside the same Outlook work item,
            // with a 60-second limit.
            await OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.Querying, TimeSpan.FromSeconds(60), () =>
                items = planner.ReadRecentAttachments(account, planner.GetMailFolders(account), 25),
                "Reading recent attachments for New Email");
            // Example: the From box switches to A (generation 1) and then to B (generation 2).
            // When A's reading returns, the counter is 2, so A's items are dropped and only B's
            // are shown.
            if (generation != _emailFilesGeneration)
            {
                return;
            }

            EmailFiles = items ?? Array.Empty<MailAttachmentItem>();
            EmailFilesLoading = false;
            EmailFilesChanged?.Invoke(this, EventArgs.Empty);
        }

        public SendOption SelectedSend
        {
            get { return _send; }
            set
            {
                // A null from the binding, such as a cleared combo box, keeps the current option.
                if (value == null)
                {
                    return;
                }

                _send = value;
                OnPropertyChanged(nameof(SelectedSend));
                RaiseSend();
            }
        }

        /// <summary>
        /// Both the date and the time re-raise the send text, because SendAt combines them.
        /// </summary>
        public DateTime? SendDate { get { return _sendDate; } set { _sendDate = value; OnPropertyChanged(nameof(SendDate)); RaiseSend(); } }
        public TimeSpan? SendTime { get { return _sendTime; } set { _sendTime = value; OnPropertyChanged(nameof(SendTime)); RaiseSend(); } }

        public Visibility SendAtVisibility
        {
            // Only the "At a time…" option shows the date and time pickers.
            get { return _send?.IsCustom == true ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>When the email goes out, or nothing for straight away.</summary>
        public DateTime? SendAt
        {
            get
            {
                // No option, an option with no time ("Straight away"), or a custom option with no
                // date all mean sending now.
                if (_send == null)
                {
                    return null;
                }

                if (!_send.IsCustom)
                {
                    return _send.At;
                }

                if (_sendDate == null)
                {
                    return null;
                }

                // Only the day of SendDate is used. Example: a chosen Friday with 14:30 gives
                // Friday 14:30, and with the time cleared gives Friday 08:00.
                return _sendDate.Value.Date + (_sendTime ?? TimeSpan.FromHours(8));
            }
        }

        /// <summary>What it says back about when it will be sent.</summary>
        public string SendText
        {
            get
            {
                var at = SendAt;
                if (at == null)
                {
                    return null;
                }

                // Compared with the clock on every read, so a time that passes while the panel is
                // open only shows as passed when RaiseSend next fires.
                if (at.Value <= DateTime.Now)
                {
                    return "That time has already passed.";
                }

                // Added only when the follow-up choice is ticked.
                var follow = IsFollowUp ? " The follow-up counts from when it goes." : string.Empty;
                return "Sends " + at.Value.ToString("dddd d MMMM 'at' HH:mm", CultureInfo.CurrentCulture)
                       + ". Outlook holds it in the Outbox until then." + follow;
            }
        }

        public Brush SendTextBrush
        {
            // Red for a time at or before now, blue otherwise. A new blue brush is made on each
            // read.
            get { return SendAt != null && SendAt.Value <= DateTime.Now ? Brushes.Firebrick : new SolidColorBrush(Color.FromRgb(42, 91, 184)); }
        }

        public Visibility SendTextVisibility
        {
            get { return SendText != null ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// SendAt itself is not raised; these are the properties the view binds that derive from
        /// it.
        /// </summary>
        void RaiseSend()
        {
            OnPropertyChanged(nameof(SendAtVisibility));
            OnPropertyChanged(nameof(SendText));
            OnPropertyChanged(nameof(SendTextBrush));
            OnPropertyChanged(nameof(SendTextVisibility));
        }

        /// <summary>
        /// Moves at least one day, then past Saturday and Sunday only. Example: a Friday or a
        /// Saturday gives Monday, and a Tuesday gives Wednesday. Holidays are not considered.
        /// </summary>
        static DateTime NextWorkingDay(DateTime day)
        {
            var next = day.AddDays(1);
            while (next.DayOfWeek == DayOfWeek.Saturday || next.DayOfWeek == DayOfWeek.Sunday)
            {
                next = next.AddDays(1);
            }

            return next;
        }

        /// <summary>The copies, attachments and send time to pass to Outlook.</summary>
        public NewMailExtras Extras
        {
            get
            {
                // Read once, so the filter below and the value passed agree.
                var at = SendAt;
                var extras = new NewMailExtras
                {
                    Cc = AddressesOf(_ccKeys),
                    Bcc = AddressesOf(_bccKeys),
                    Files = Files.Where(f => f.Path != null).Select(f => f.Path).ToList(),
                    SendAt = at != null && at.Value > DateTime.Now ? at : null,
                };
                return extras;
            }
        }

        /// <summary>
        /// Fixed at construction. Every meeting or email difference in labels and visibility rests
        /// on it.
        /// </summary>
        public bool IsMeeting { get; }

        public string Header
        {
            get { return IsMeeting ? "New Meeting" : "New Email"; }
        }

        /// <summary>What the People row is called - “To” is a name for mail, not for a meeting anyone is invited to.</summary>
        public string ToLabel
        {
            get { return IsMeeting ? "Invite" : "To"; }
        }

        /// <summary>What the button that writes this into Outlook says - "Invite in Outlook…" still opens a meeting window.</summary>
        public string OpenLabel
        {
            get { return IsMeeting ? "Invite in Outlook…" : "Write in Outlook…"; }
        }

        public string SubjectPlaceholder
        {
            get { return IsMeeting ? "What, and when - “Kick-off Tuesday 10am”" : string.Empty; }
        }

        public ContactChipEditorViewModel People { get; }

        /// <summary>Whose mailbox the email is written in - switching it re-reads the categories and attachments to match.</summary>
        public ObservableCollection<ContactFilterOption> Accounts { get; } = new ObservableCollection<ContactFilterOption>();

        public ContactFilterOption SelectedAccount
        {
            get { return _account; }
            set
            {
                if (value == null)
                {
                    return;
                }

                // Categories are re-read even when the same account is set again. Attachments are
                // re-read only for a different account.
                var changed = !ReferenceEquals(value, _account);
                _account = value;
                OnPropertyChanged(nameof(SelectedAccount));
                RefreshCategories();
                if (changed)
                {
                    // Not awaited. The generation counter keeps an older reading from overwriting
                    // a newer one.
                    LoadEmailFilesAsync();
                }
            }
        }

        public Visibility AccountVisibility
        {
            // The From row shows only when there is more than one account to choose from.
            get { return Accounts.Count > 1 ? Visibility.Visible : Visibility.Collapsed; }
        }

        public string Subject
        {
            get { return _subject; }
            set
            {
                // A null subject is stored as empty. WhenText depends on the subject, so it is
                // raised too.
                _subject = value ?? string.Empty;
                OnPropertyChanged(nameof(Subject));
                OnPropertyChanged(nameof(SubjectPlaceholderVisibility));
                OnPropertyChanged(nameof(WhenText));
                OnPropertyChanged(nameof(WhenVisibility));
            }
        }

        public Visibility SubjectPlaceholderVisibility
        {
            get { return string.IsNullOrEmpty(_subject) ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>What time the subject names, given as a time and nothing else - or null.</summary>
        public string WhenText
        {
            get
            {
                // ParseMeeting returns null for emails, blank subjects and subjects with no time
                // in them.
                var parsed = ParseMeeting();
                if (parsed == null)
                {
                    return null;
                }

                var date = parsed.Start.ToString("ddd d MMM", CultureInfo.CurrentCulture);
                // All-day gives "date, all day". Otherwise the short-time pattern of the current
                // culture gives the start and end, joined by a dash.
                return parsed.AllDayEvent
                    ? date + ", all day"
                    : date + ", " + parsed.Start.ToString("t", CultureInfo.CurrentCulture) + "–" + parsed.End.ToString("t", CultureInfo.CurrentCulture);
            }
        }

        public Visibility WhenVisibility
        {
            // Shown for a meeting only, and only when the subject yields a time.
            get { return IsMeeting && WhenText != null ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility AfterSendVisibility
        {
            get { return IsMeeting ? Visibility.Collapsed : Visibility.Visible; }
        }

        /// <summary>
        /// These three act as radio buttons. A false from the view is ignored, and setting one true
        /// re-raises all three through SetAfterSend.
        /// </summary>
        public bool IsJustEmail
        {
            get { return _afterSend == AfterSend.JustEmail; }
            set { if (value) SetAfterSend(AfterSend.JustEmail); }
        }

        public bool IsFollowUp
        {
            get { return _afterSend == AfterSend.FollowUp; }
            set { if (value) SetAfterSend(AfterSend.FollowUp); }
        }

        public bool IsLink
        {
            get { return _afterSend == AfterSend.Link; }
            set { if (value) SetAfterSend(AfterSend.Link); }
        }

        public IReadOnlyList<FollowUpOption> FollowUpOptions { get; }

        public FollowUpOption SelectedFollowUp
        {
            get { return _followUp; }
            set
            {
                if (value == null)
                {
                    return;
                }

                // The date box depends on the option, so its visibility is re-raised here.
                _followUp = value;
                OnPropertyChanged(nameof(SelectedFollowUp));
                OnPropertyChanged(nameof(FollowUpDateVisibility));
            }
        }

        /// <summary>Only for the option that asks for a date.</summary>
        public DateTime? FollowUpDate
        {
            get { return _followUpDate; }
            // Kept even when another option is chosen. Intent passes it along either way.
            set { _followUpDate = value; OnPropertyChanged(nameof(FollowUpDate)); }
        }

        public Visibility FollowUpDateVisibility
        {
            get
            {
                // Needs both the follow-up choice and the "On a date…" option.
                return _afterSend == AfterSend.FollowUp && _followUp?.When == FollowUpWhen.OnDate
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        public Visibility FollowUpVisibility
        {
            get { return _afterSend == AfterSend.FollowUp ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility LinkVisibility
        {
            get { return _afterSend == AfterSend.Link ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>The addresses of what is in People, in order.</summary>
        public IReadOnlyList<string> Addresses
        {
            get
            {
                var snapshot = _snapshot();
                // Each key becomes its contact's primary address when the book has one, and
                // otherwise stays as it is. Repeats are removed ignoring case, and the first
                // occurrence keeps its place.
                return _keys.Select(k => snapshot.Find(k)?.PrimaryAddress ?? k)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        public string LinkText
        {
            get
            {
                if (_link == null)
                {
                    return "Choose a task or appointment…";
                }

                // A missing appointment or task inside the choice leaves its part of the text
                // blank instead of failing.
                return _link.IsAppointment
                    ? "Appointment: " + _link.Appointment.Appointment?.Title + " · " + _link.Appointment.Appointment?.StartTime.ToString("ddd d MMM", CultureInfo.CurrentCulture)
                    : "Task: " + _link.Task?.Task?.Title;
            }
        }

        /// <summary>Asks which task or appointment this email is about, ranked by its subject and people.</summary>
        public bool ChooseLink(Window owner)
        {
            var planner = Planner.Singleton;
            if (planner == null)
            {
                return false;
            }

            IReadOnlyList<TaskLinkCandidate> tasks;
            IReadOnlyList<AppointmentLinkCandidate> appointments;
            try
            {
                // A missing store or snapshot falls through to empty task and appointment lists
                // below.
                var planning = planner.Store?.Snapshot();
                var context = new TaskLinkContext();
                // The ranking context gets the subject, when there is one, and every key in
                // People.
                if (!string.IsNullOrWhiteSpace(_subject))
                {
                    context.Subjects.Add(_subject);
                }

                foreach (var key in _keys)
                {
                    context.PeopleKeys.Add(key);
                }

                var now = DateTime.Now;
                // The casts make both sides of ?? the same type, so a null planning snapshot ranks
                // an empty list.
                tasks = TaskLinkRanking.Rank((IEnumerable<OutlookTask>)planning?.Tasks ?? Array.Empty<OutlookTask>(), context, _account?.Value, null, now);
                appointments = AppointmentLinkRanking.Rank((IEnumerable<OutlookAppointment>)planning?.Appointments ?? Array.Empty<OutlookAppointment>(), context, _account?.Value, now);
            }
            catch (Exception exception)
            {
                // Any failure in reading or ranking is logged and reported as no link chosen. The
                // previous link, if any, stays.
                Logger.LogError("Could not list what a new email could be linked to.", exception);
                return false;
            }

            // The user is told, rather than shown an empty chooser, when nothing can be linked.
            if (tasks.Count == 0 && appointments.Count == 0)
            {
                MessageBox.Show(owner, "There are no open tasks or upcoming appointments in this mailbox to link to.", "MyPA", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            var dialog = new LinkToTaskWindow(tasks, appointments, "Which task or appointment is this email about?", false, false) { Owner = owner };
            // A cancelled dialog, or one closed with no choice, keeps whatever link was chosen
            // before.
            if (dialog.ShowDialog() != true || dialog.Choice == null)
            {
                return false;
            }

            _link = dialog.Choice;
            OnPropertyChanged(nameof(LinkText));
            // A link that was missing may have been what held CanOpen false.
            OnPropertyChanged(nameof(CanOpen));
            return true;
        }

        /// <summary>What happens after the email is sent, with the ticked categories.</summary>
        public NewMailIntent Intent
        {
            get
            {
                NewMailIntent intent;
                switch (_afterSend)
                {
                    case AfterSend.FollowUp:
                        // With no option selected this falls back to Tomorrow. The date is passed
                        // whatever the option is.
                        intent = NewMailIntent.FollowUpOn(_followUp?.When ?? FollowUpWhen.Tomorrow, _followUpDate);
                        break;
                    case AfterSend.Link:
                        // The Link choice with nothing chosen sends no intent, though CanOpen
                        // already refuses to open in that state.
                        intent = _link == null
                            ? NewMailIntent.None
                            : _link.IsAppointment ? NewMailIntent.Link(_link.Appointment) : NewMailIntent.Link(_link.Task);
                        break;
                    default:
                        intent = NewMailIntent.None;
                        break;
                }

                // Ticked categories ride along with every choice, including JustEmail.
                return intent.WithCategories(CategoriesText);
            }
        }

        public bool CanOpen
        {
            // An email may open with nobody in People, but a meeting needs at least one person.
            // Either way, the Link choice needs a link. Example: an email with no people and
            // JustEmail is allowed; the same email with Link and nothing chosen is not.
            get { return (_keys.Count > 0 || !IsMeeting) && (_afterSend != AfterSend.Link || _link != null); }
        }

        public string Prompt
        {
            get
            {
                return IsMeeting
                    ? "Who are you inviting? Add at least one person, then finish the meeting in Outlook."
                    : "Who is it to? Add people here, or leave it to Outlook.";
            }
        }

        public Visibility PromptVisibility
        {
            // Shown only while People is empty.
            get { return _keys.Count > 0 ? Visibility.Collapsed : Visibility.Visible; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Opens the email or meeting in Outlook, with its people and subject already there and
        /// everything else left to Outlook.
        /// </summary>
        public bool Open()
        {
            var planner = Planner.Singleton;
            // Returns false, opening nothing, when there is no planner or CanOpen refuses.
            if (planner == null || !CanOpen)
            {
                return false;
            }

            var account = _account?.Value;
            var addresses = Addresses;

            if (!IsMeeting)
            {
                // Intent and Extras only go with an email. The meeting path below passes neither.
                return planner.DisplayNewMailInOutlook(account, addresses, _subject, Intent, Extras);
            }

            QuickAppointmentInfo parsed = null;
            // A parser failure is logged, and the meeting then opens with the full subject and no
            // times.
            try { parsed = ParseMeeting(); }
            catch (Exception exception) { Logger.LogError("Could not read a time out of the meeting subject.", exception); }

            var subject = parsed?.Subject ?? _subject;
            // When a time was parsed but the parsed subject, trimmed, equals the whole subject,
            // the meeting opens with an empty subject.
            if (parsed != null && string.Equals((subject ?? string.Empty).Trim(), _subject.Trim(), StringComparison.Ordinal))
            {
                subject = string.Empty;
            }

            return planner.DisplayNewMeetingInOutlook(
                account,
                addresses,
                subject,
                parsed?.Start,
                parsed?.End,
                null);
        }

        /// <summary>Open, run on Outlook's own thread.</summary>
        public async Task<bool> OpenOnOutlookThreadAsync()
        {
            var opened = false;
            // Open runs inside the delegate on Outlook's thread. ConfigureAwait(true) returns to
            // the caller's context before opened is read.
            await OutlookApplicationContext.RunOnMainThreadAsync(() => opened = Open()).ConfigureAwait(true);
            return opened;
        }

        /// <summary>A time in the subject, or nothing - only for a meeting, and only somewhere it parses to.</summary>
        QuickAppointmentInfo ParseMeeting()
        {
            if (!IsMeeting || string.IsNullOrWhiteSpace(_subject))
            {
                return null;
            }

            var parsed = QuickAppointmentParser.Parse(_subject);
            // A parse with no spans counts as no time found, so WhenText, WhenVisibility and Open
            // treat such a subject as plain text.
            return parsed != null && parsed.Spans != null && parsed.Spans.Count > 0 ? parsed : null;
        }

        void Refresh()
        {
            var snapshot = _snapshot();
            // The chips are rebuilt in full from a copy of _keys. A key missing from the book
            // shows as a bare key chip.
            People.SetPeople(null, _keys.ToList().Select(k =>
            {
                var person = snapshot.Find(k);
                return person == null ? ContactChipViewModel.ForKey(k) : ContactChipViewModel.ForPerson(person);
            }));

            OnPropertyChanged(nameof(CanOpen));
            OnPropertyChanged(nameof(PromptVisibility));
        }

        void SetAfterSend(AfterSend choice)
        {
            // Choosing the same option again raises nothing and never asks again for a link.
            if (_afterSend == choice)
            {
                return;
            }

            _afterSend = choice;
            OnPropertyChanged(nameof(IsJustEmail));
            OnPropertyChanged(nameof(IsFollowUp));
            OnPropertyChanged(nameof(IsLink));
            OnPropertyChanged(nameof(FollowUpDateVisibility));
            OnPropertyChanged(nameof(FollowUpVisibility));
            OnPropertyChanged(nameof(LinkVisibility));
            OnPropertyChanged(nameof(CanOpen));

            // Raised only when Link is chosen and no link exists yet, so listeners can ask for
            // one. Choosing Link when one is already held keeps it.
            if (choice == AfterSend.Link && _link == null)
            {
                LinkWanted?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raised by SetAfterSend; ChooseLink is the method here that fills the link.
        /// </summary>
        public event EventHandler LinkWanted;

        // --- Categories ---------------------------------------------------

        /// <summary>The ticked categories, comma-separated, or null when none is ticked.</summary>
        public string CategoriesText
        {
            get
            {
                // Example: with Red and Blue ticked, in that order, this gives "Red, Blue".
                var chosen = CategoryChoices.Where(c => c.IsSelected).Select(c => c.Name).ToList();
                return chosen.Count == 0 ? null : string.Join(", ", chosen);
            }
        }

        /// <summary>What the row shows, where CategoriesText says nothing.</summary>
        public string CategoriesLabel { get { return CategoriesText ?? "None"; } }

        public Visibility CategoriesVisibility { get { return IsMeeting ? Visibility.Collapsed : Visibility.Visible; } }

        public ObservableCollection<ComposeCategory> CategoryChoices { get; } = new ObservableCollection<ComposeCategory>();

        /// <summary>Re-reads Outlook's categories for the chosen account, keeping what is already ticked.</summary>
        public void RefreshCategories()
        {
            // Ticked names are remembered ignoring case before the list is cleared, so a switch of
            // account keeps them.
            var ticked = new HashSet<string>(CategoryChoices.Where(c => c.IsSelected).Select(c => c.Name), StringComparer.OrdinalIgnoreCase);

            IReadOnlyList<OutlookCategoryInfo> available;
            // Any failure, or a missing planner, leaves an empty category list instead of an
            // error.
            try { available = Planner.Singleton?.GetOutlookCategories(_account?.Value) ?? Array.Empty<OutlookCategoryInfo>(); }
            catch { available = Array.Empty<OutlookCategoryInfo>(); }

            CategoryChoices.Clear();
            foreach (var category in available)
            {
                // Each category is given CategoriesChanged, so ticking it re-raises
                // CategoriesLabel.
                CategoryChoices.Add(new ComposeCategory(category.Name, CategoryBrushHelper.ResolveBrush(category.Color), ticked.Contains(category.Name), CategoriesChanged));
            }

            // A ticked name that the new account lacks is kept, still ticked, with a brush
            // resolved from the name. Example: "Urgent" ticked under one account stays listed and
            // ticked after switching to an account without it.
            foreach (var name in ticked.Where(n => !CategoryChoices.Any(c => string.Equals(c.Name, n, StringComparison.OrdinalIgnoreCase))))
            {
                CategoryChoices.Add(new ComposeCategory(name, CategoryBrushHelper.ResolveBrush(name), true, CategoriesChanged));
            }
        }

        void CategoriesChanged()
        {
            OnPropertyChanged(nameof(CategoriesLabel));
        }

        /// <summary>
        /// Resolves keys in the same way as Addresses, for the Cc and Bcc lists.
        /// </summary>
        IReadOnlyList<string> AddressesOf(IEnumerable<string> keys)
        {
            var snapshot = _snapshot();
            return keys
                .Select(k => snapshot.Find(k)?.PrimaryAddress ?? k)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        void InitialiseExtras()
        {
            CcPeople = new ContactChipEditorViewModel(_snapshot);
            // Copies follow the same rules as People: added once, the first match removed, chips
            // rebuilt.
            CcPeople.Added += (s, key) => { if (!_ccKeys.Contains(key)) _ccKeys.Add(key); RefreshCopies(); };
            CcPeople.Removed += (s, chip) => { _ccKeys.Remove(chip.Key); RefreshCopies(); };

            BccPeople = new ContactChipEditorViewModel(_snapshot);
            BccPeople.Added += (s, key) => { if (!_bccKeys.Contains(key)) _bccKeys.Add(key); RefreshCopies(); };
            BccPeople.Removed += (s, chip) => { _bccKeys.Remove(chip.Key); RefreshCopies(); };

            // The options are built once from this moment, so "Later today" and "This time next
            // week" do not move while the panel stays open.
            var now = DateTime.Now;
            // Despite its name, monday is the next working day. It falls on a Monday only from
            // Friday to Sunday.
            var monday = NextWorkingDay(now.Date);

            var options = new List<SendOption>
            {
                new SendOption("Straight away"),
            };

            // Offered only before 16:00. Example: made on a Friday at 15:00, the list holds
            // "Straight away", "Later today, 17:00", "Next working morning, Mon 08:00", "This time
            // next week" and "At a time…"; made at 16:30, the second one is missing.
            if (now.Hour < 16)
            {
                options.Add(new SendOption("Later today, 17:00", now.Date.AddHours(17)));
            }

            options.Add(new SendOption("Next working morning, " + monday.ToString("ddd 08:00", CultureInfo.CurrentCulture), monday.AddHours(8)));
            options.Add(new SendOption("This time next week", now.AddDays(7)));
            // The only custom option; it has no time of its own and takes SendDate and SendTime.
            options.Add(new SendOption("At a time…", null, true));

            SendOptions = options;
            // Set on the fields, raising nothing, before any view is bound. The custom pickers
            // start on the next working day at 08:00.
            _send = options[0];
            _sendDate = monday.Date;
            _sendTime = TimeSpan.FromHours(8);
        }

        /// <summary>Whether the Cc and Bcc boxes are open - they stay open once either holds someone.</summary>
        public bool ShowCopies
        {
            // Copies holding anyone keep the boxes open, whatever was last set.
            get { return _showCopies || _ccKeys.Count > 0 || _bccKeys.Count > 0; }
            set
            {
                _showCopies = value;
                OnPropertyChanged(nameof(ShowCopies));
                OnPropertyChanged(nameof(CopiesVisibility));
                OnPropertyChanged(nameof(CopiesLinkVisibility));
            }
        }

        /// <summary>Whether the Copies boxes show at all - email only, and only opened.</summary>
        public Visibility CopiesVisibility
        {
            // Meetings never show the copies boxes.
            get { return !IsMeeting && ShowCopies ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility CopiesLinkVisibility
        {
            // The link that opens the copies boxes shows only while they are closed, and only for
            // email.
            get { return !IsMeeting && !ShowCopies ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility ExtrasVisibility
        {
            get { return !IsMeeting ? Visibility.Visible : Visibility.Collapsed; }
        }

        void RefreshCopies()
        {
            var snapshot = _snapshot();
            // Both chip rows are rebuilt in full, with unknown keys shown as bare key chips.
            CcPeople.SetPeople(null, _ccKeys.ToList().Select(k => { var p = snapshot.Find(k); return p == null ? ContactChipViewModel.ForKey(k) : ContactChipViewModel.ForPerson(p); }));
            BccPeople.SetPeople(null, _bccKeys.ToList().Select(k => { var p = snapshot.Find(k); return p == null ? ContactChipViewModel.ForKey(k) : ContactChipViewModel.ForPerson(p); }));
            // A copy added or removed can open the boxes or let them close, so both visibilities
            // are raised.
            OnPropertyChanged(nameof(CopiesVisibility));
            OnPropertyChanged(nameof(CopiesLinkVisibility));
        }

        void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// JustEmail is the zero value, so a new panel starts with no follow-up and no link.
        /// </summary>
        enum AfterSend
        {
            JustEmail,
            FollowUp,
            Link,
        }
    }
}
