using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MyPA.Contacts;
using MyPA.Mail.Reader;
using MyPA.Planning;

namespace MyPA.Mail.Compose
{
    /// <summary>
    /// A message being composed: contact-first address lines, the same follow-up and link
    /// choices as a new appointment, and one rich-text editor. The draft is saved to Drafts
    /// while it is written.
    /// </summary>
    internal sealed class MailComposerViewModel : INotifyPropertyChanged
    {
        // Three seconds after the last change, and at least every thirty seconds while changes
        // keep coming.
        private static readonly TimeSpan SaveAfter = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan SaveAtLeastEvery = TimeSpan.FromSeconds(30);

        private const int MentionCount = 6;

        private readonly Dispatcher _dispatcher;
        private readonly Func<ContactBookSnapshot> _book;
        private readonly DispatcherTimer _saveTimer;

        private MailDraft _draft;
        private readonly List<string> _to = new List<string>();
        private readonly List<string> _cc = new List<string>();
        private readonly List<string> _bcc = new List<string>();
        private readonly List<string> _removedFiles = new List<string>();

        // Saves run one after another, never overlapping.
        private Task<bool> _saveTask = Task.FromResult(true);

        private string _html = string.Empty;
        private bool _empty = true;

        private string _subject = string.Empty;
        private DateTime? _sendAt;
        private bool _showCopies;
        private bool _dirty;
        // When the draft started being changed and not saved yet, so a long run of edits
        // still saves at least every SaveAtLeastEvery.
        private DateTime _dirtySinceUtc;
        private MailImportance _importance = MailImportance.Normal;
        private NewMailIntent _intent = NewMailIntent.None;
        private MailComposeKind _kind = MailComposeKind.New;

        // The formatting state the editor last reported for the cursor.
        private ComposerMessage _marks;
        private string _status = "Starting…";

        // Filled when the draft opens, and kept.
        private Task<IReadOnlyList<MailAttachmentItem>> _fromMail;
        private string _intentText;
        private bool _openedHere;
        // At most one save runs at a time.
        private bool _saving;

        private bool _userChanged;

        public MailComposerViewModel(Dispatcher dispatcher, Func<ContactBookSnapshot> book)
        {
            _dispatcher = dispatcher;
            // A null book is replaced by an empty snapshot, so every lookup below can call _book()
            // without checking.
            _book = book ?? (() => ContactBookSnapshot.Empty);
            ToPeople = Editor(_to);
            CcPeople = Editor(_cc);
            BccPeople = Editor(_bcc);
            _saveTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = SaveAfter };
            _saveTimer.Tick += async (s, e) =>
            {
                // Stopped first so it fires once per quiet period; Touched starts it again.
                _saveTimer.Stop();
                await SaveAsync();
            };
        }

        /// <summary>Raised when a draft was sent, discarded or closed, so open Drafts folders can refresh.</summary>
        public static event EventHandler DraftsChanged;

        /// <summary>A draft that was saved, as a row for the Drafts folder that is open now.</summary>
        public static event EventHandler<MailRow> Saved;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The body and the toolbar: one message puts everything in place when the page is ready.</summary>
        public event EventHandler<string> EditorLoad;

        /// <summary>A formatting button, carrying its command as JSON (see ComposerMessage.Command).</summary>
        public event EventHandler<string> EditorCommand;

        /// <summary>The draft was sent or discarded. The host closes itself.</summary>
        public event EventHandler<string> Finished;

        public MailDraft Draft => _draft;
        public string EntryId => _draft?.EntryId;

        /// <summary>The follow-up that opened this window. Null for anything else.</summary>
        public string WorkTaskKey { get; set; }

        /// <summary>The follow-up's own mail id.</summary>
        public string WorkEmailId { get; set; }

        /// <summary>The task the sent mail should be attached to - what the Link item offered.</summary>
        public OutlookTask LinkedTask => _intent.LinkTo?.Task;

        /// <summary>The composer loads the draft asynchronously, so Send may be clicked while
        /// there is nothing to send; everything that touches the draft must check first.</summary>
        public bool IsReady => _draft != null;

        public ContactChipEditorViewModel ToPeople { get; }
        public ContactChipEditorViewModel CcPeople { get; }
        public ContactChipEditorViewModel BccPeople { get; }

        /// <summary>The Details sub-view lists what is attached; hidden until there is something.</summary>
        public ObservableCollection<ComposerFile> Files { get; } = new ObservableCollection<ComposerFile>();
        public Visibility FilesVisibility => Files.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        public string Subject
        {
            get => _subject;
            set
            {
                // A null value is treated as empty, so setting null on an empty subject neither
                // raises events nor marks the draft changed.
                if (_subject == (value ?? string.Empty)) return;
                _subject = value ?? string.Empty;
                OnPropertyChanged(nameof(Subject));
                OnPropertyChanged(nameof(Title));
                Touched();
            }
        }

        /// <summary>What throwing this away is called, where the message is a reply or a forward.</summary>
        public string DiscardLabel => _kind == MailComposeKind.Reply || _kind == MailComposeKind.ReplyAll
            ? "Discard reply"
            : _kind == MailComposeKind.Forward ? "Discard forward" : "Discard";

        public string Title
        {
            get
            {
                if (_subject.Length > 0) return _subject;
                return _draft?.HasQuote == true ? "Reply" : "New Email";
            }
        }

        /// <summary>Where the draft stands.</summary>
        public string Status
        {
            get => _status;
            internal set { _status = value; OnPropertyChanged(nameof(Status)); }
        }

        /// <summary>Whether Cc and Bcc lines are showing; they stay shown while either has
        /// someone on it.</summary>
        public bool ShowCopies
        {
            // The lines stay shown while Cc or Bcc holds anyone, whatever was last set here.
            get => _showCopies || _cc.Count > 0 || _bcc.Count > 0;
            set { _showCopies = value; OnPropertyChanged(nameof(ShowCopies)); OnPropertyChanged(nameof(CopiesVisibility)); OnPropertyChanged(nameof(CopiesLinkVisibility)); }
        }

        public Visibility CopiesVisibility => ShowCopies ? Visibility.Visible : Visibility.Collapsed;
        public Visibility CopiesLinkVisibility => ShowCopies ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>What the rich-text toolbar shows as pressed for the word where the cursor is.</summary>
        public bool IsBold => _marks?.Bold == true;
        public bool IsItalic => _marks?.Italic == true;
        public bool IsUnderline => _marks?.Underline == true;
        public bool IsLink => _marks?.Link == true;
        public bool IsBullets => _marks?.Bullets == true;
        public bool IsNumbers => _marks?.Numbers == true;
        /// <summary>
        /// With no reported state, left alignment is shown as pressed.
        /// </summary>
        public bool IsAlignLeft => (_marks?.Align ?? "left") == "left";
        public bool IsAlignCenter => _marks?.Align == "center";
        public bool IsAlignRight => _marks?.Align == "right";
        public bool IsInTable => _marks?.Table == true;

        /// <summary>Whether the cells in the selection can be joined.</summary>
        public bool CanMergeCells => _marks?.CanMerge == true;

        /// <summary>Whether there is a merged cell to split here.</summary>
        public bool CanSplitCell => _marks?.CanSplit == true;

        /// <summary>Which command the merge/split toolbar button runs: the state it names.</summary>
        public string MergeOrSplitCommand => CanSplitCell ? "splitCell" : "mergeCells";

        /// <summary>The button shows one or the other, and is only there while there is something
        /// to do with it.</summary>
        public bool CanMergeOrSplit => CanMergeCells || CanSplitCell;

        public string MergeOrSplitTip => CanSplitCell
            ? "Split this merged cell back into its cells"
            : CanMergeCells ? "Merge the selected cells into one" : "Merge cells: select them by dragging across, then merge";

        /// <summary>One glyph or the other, for what the button will do.</summary>
        public Visibility MergeIconVisibility => CanSplitCell ? Visibility.Collapsed : Visibility.Visible;
        public Visibility SplitIconVisibility => CanSplitCell ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>A table's own controls show while the cursor is in a cell, and the text
        /// controls otherwise. Swapped, not disabled.</summary>
        public Visibility TableToolsVisibility => IsInTable ? Visibility.Visible : Visibility.Collapsed;
        public Visibility TextToolsVisibility => IsInTable ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>Sends a formatting button's command to the editor page.</summary>
        public void Command(string name, string href = null, string text = null)
            => EditorCommand?.Invoke(this, ComposerMessage.Command(name, href, text));

        /// <summary>When it leaves at; null sends on Send. Held until then by Outlook's Outbox.</summary>
        public DateTime? SendAt
        {
            get => _sendAt;
            set { _sendAt = value; OnPropertyChanged(nameof(SendAt)); OnPropertyChanged(nameof(SendLabel)); OnPropertyChanged(nameof(SendLaterLabel)); Touched(); }
        }

        public string SendLabel => _sendAt.HasValue && _sendAt.Value > DateTime.Now
            ? "Send " + _sendAt.Value.ToString("ddd HH:mm", CultureInfo.CurrentCulture) : "Send";

        public string SendLaterLabel => _sendAt.HasValue ? "Change time" : "Send later";

        // An Outlook flag rather than a menu choice: the recipient sees it marked urgent or low,
        // which is the point. The stored value sorts Low before Normal before High.
        public bool IsHighImportance
        {
            get => _importance == MailImportance.High;
            set => SetImportance(value ? MailImportance.High : MailImportance.Normal);
        }

        public bool IsLowImportance
        {
            get => _importance == MailImportance.Low;
            set => SetImportance(value ? MailImportance.Low : MailImportance.Normal);
        }

        void SetImportance(MailImportance importance)
        {
            if (_importance == importance) return;
            _importance = importance;
            OnPropertyChanged(nameof(IsHighImportance));
            OnPropertyChanged(nameof(IsLowImportance));
            Touched();
        }

        /// <summary>The follow-up and link set on this composer, in the shape Planner already acts on.</summary>
        public NewMailIntent Intent
        {
            get => _intent;
            set
            {
                // Null becomes None, so the label and state properties below can read _intent
                // without checking for null.
                _intent = value ?? NewMailIntent.None;
                OnPropertyChanged(nameof(Intent));
                OnPropertyChanged(nameof(FollowUpLabel));
                OnPropertyChanged(nameof(LinkLabel));
                OnPropertyChanged(nameof(IsFollowUp));
                OnPropertyChanged(nameof(IsLinked));
            }
        }

        public string IntentText
        {
            get => _intentText;
            set { _intentText = value; OnPropertyChanged(nameof(FollowUpLabel)); OnPropertyChanged(nameof(LinkLabel)); }
        }

        /// <summary>
        /// Whether a follow-up or a link is set, so the toolbar button can show it. The words
        /// themselves come from IntentText.
        /// </summary>
        public bool IsFollowUp => _intent.FollowUp != null;
        public bool IsLinked => _intent.LinkTo != null || _intent.LinkToAppointment != null;
        /// <summary>
        /// The intent text is shown only while a follow-up is set; otherwise the label offers one.
        /// </summary>
        public string FollowUpLabel => IsFollowUp ? _intentText ?? "Follow up" : "Follow Up on Send";
        public string LinkLabel => IsLinked ? _intentText ?? "Linked" : "Link…";

        /// <summary>
        /// Starts a new message (or a reply, a reply-all or a forward) and writes the draft now,
        /// so it is visible in Drafts the moment the window opens. False if Outlook could not
        /// start one.
        /// </summary>
        public async Task<bool> StartAsync(
            string accountEntryId, MailComposeKind kind, string sourceEntryId = null, string sourceStoreId = null,
            IEnumerable<string> to = null, string subject = null)
        {
            var planner = Planner.Singleton;
            if (planner == null) return false;

            MailDraft draft = null;
            await OutlookApplicationContext.RunOnMainThreadAsync(
                () => draft = planner.CreateMailDraft(accountEntryId, kind, sourceEntryId, sourceStoreId));

            if (draft == null)
            {
                Status = "Outlook could not start the email.";
                return false;
            }

            _openedHere = true;
            _kind = kind;
            Load(draft);

            // A reply-all remembers who was already on the thread, for the send-time checks.
            _thread = kind == MailComposeKind.ReplyAll
                ? _to.Concat(_cc).ToList()
                : new List<string>();

            if (to != null)
                foreach (var address in to.Where(a => !string.IsNullOrWhiteSpace(a)))
                    if (!_to.Contains(address)) _to.Add(address);
            if (!string.IsNullOrWhiteSpace(subject)) _subject = subject;
            RefreshPeople();
            OnPropertyChanged(nameof(Subject));
            OnPropertyChanged(nameof(Title));

            // Addresses or a subject passed in by the caller make the draft dirty so they get
            // saved. They do not count as the person's own edit, so an otherwise empty draft can
            // still be thrown away on close.
            if (to != null || subject != null) Touched(false);
            return true;
        }

        /// <summary>
        /// Edits a draft Planner did not start: shows what it holds.
        /// </summary>
        public void Open(MailDraft draft)
        {
            _openedHere = false;
            _kind = MailComposeKind.New;
            if (draft != null) Load(draft);
        }

        private void Load(MailDraft draft)
        {
            _draft = draft;
            _html = draft.Html ?? string.Empty;
            // The body counts as empty when nothing but whitespace is left after stripping tags.
            // For example, "<p> </p>" is empty, but "<p>Hi</p>" is not.
            _empty = string.IsNullOrWhiteSpace(Regex.Replace(_html, @"<[^>]+>", string.Empty));

            _subject = draft.Subject ?? string.Empty;
            _sendAt = draft.SendAt;
            _importance = draft.Importance;

            _to.Clear(); _to.AddRange(draft.To);
            _cc.Clear(); _cc.AddRange(draft.Cc);
            _bcc.Clear(); _bcc.AddRange(draft.Bcc);

            Files.Clear();
            foreach (var file in draft.Files)
                Files.Add(new ComposerFile(file.Name, file.Size, null));

            RefreshPeople();
            Status = draft.IsMeetingResponse
                ? "Your answer to the meeting · the note goes as plain text"
                : "Saved in Drafts";

            // A meeting response found in Drafts is edited as one.
            if (draft.IsMeetingResponse && !MailComposeKinds.IsMeetingResponse(_kind))
                _kind = MailComposeKind.AcceptMeeting;

            // An empty name tells WPF that every property changed, since Load replaces the whole
            // state at once.
            OnPropertyChanged(string.Empty);
            SendToEditor();

            // Starts gathering files from recent mail for the "attach from your mail" page.
            _ = FilesFromMail;
        }

        /// <summary>The part Outlook added - the signature and any quoted message - is not
        /// editable here; the rest belongs to the person.</summary>
        private void SendToEditor()
        {
            if (_draft == null) return;
            var locked = _draft.HasQuote
                ? "Added by Outlook: your signature and the message you're replying to · not editable here"
                : "Added by Outlook: your signature · not editable here";
            EditorLoad?.Invoke(this, ComposerMessage.Load(
                _html, _draft.Rest, locked, _draft.HasQuote ? "Write your reply" : "Write your email", MailComposeFont.Current));
        }

        /// <summary>
        /// Sends everything to the editor page again, for when the page opens the document anew.
        /// </summary>
        public void Reload()
        {
            OnPropertyChanged(string.Empty);
            SendToEditor();
        }

        /// <summary>
        /// What recent mail attaches, gathered the first time anything asks, and the same
        /// answer every time after.
        /// </summary>
        public Task<IReadOnlyList<MailAttachmentItem>> FilesFromMail => _fromMail ?? (_fromMail = ReadFilesFromMailAsync());

        private async Task<IReadOnlyList<MailAttachmentItem>> ReadFilesFromMailAsync()
        {
            var planner = Planner.Singleton;
            var store = _draft?.StoreId;
            // With no store to search, the list is empty rather than null.
            if (planner == null || string.IsNullOrEmpty(store)) return Array.Empty<MailAttachmentItem>();

            IReadOnlyList<MailAttachmentItem> found = null;
            await OutlookWork.RunAsync(
                ReplanCoordinator.Health, OutlookWorkKind.Update, TimeSpan.FromSeconds(45),
                () => found = planner.ReadLatestAttachments(store, 12, default),
                "Finding files in recent mail to attach");
            // If the work times out or does not run, the lambda never assigns, so null falls back
            // to an empty list.
            return found ?? Array.Empty<MailAttachmentItem>();
        }

        /// <summary>The contacts a "@" mention can resolve to: the same suggester the chip
        /// editors use, at most MentionCount of them. Each suggestion carries the mailbox
        /// address too, since one name can stand for several different addresses.</summary>
        public string Mentions(string query)
        {
            var suggestions = ContactSearch.Suggest(_book(), query, null, MentionCount)
                .Select(p => (key: p.Key, name: p.DisplayName, address: p.PrimaryAddress));
            return ComposerMessage.MentionResults(query, suggestions);
        }

        /// <summary>
        /// A word became a mention link: adopt it as that recipient when it names someone not
        /// already on the message, then bring the address lines up to date. Duplicates are
        /// suppressed rather than asked about - a contact can be reachable at more than one
        /// address.
        /// </summary>
        public void Mentioned(string key, string href)
        {
            // The page leaves the key empty when the contact has none; the mailto address
            // stands in for it.
            if (string.IsNullOrWhiteSpace(key) && href != null
                && href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                key = href.Substring("mailto:".Length);
            if (string.IsNullOrWhiteSpace(key)) return;

            var book = _book();
            var person = book.Find(key);
            // Skipped if the key, any address of the same contact, or another key for the same
            // contact is already on To, Cc or Bcc. One person reachable at several addresses is
            // therefore added only once.
            if (_to.Concat(_cc).Concat(_bcc).Any(other =>
                string.Equals(other, key, StringComparison.OrdinalIgnoreCase)
                || (person != null && (person.Addresses.Contains(other, StringComparer.OrdinalIgnoreCase)
                    || book.Find(other)?.Key == person.Key)))) return;

            _to.Add(key);
            RefreshPeople();
            Touched();
        }

        private ContactChipEditorViewModel Editor(List<string> keys)
        {
            var editor = new ContactChipEditorViewModel(_book);
            editor.Added += (s, key) =>
            {
                // The Added event may fire for a key that is already listed; the Contains check
                // keeps the list free of duplicates.
                if (!keys.Contains(key)) keys.Add(key);
                RefreshPeople();
                Touched();
            };
            editor.Removed += (s, chip) =>
            {
                // Removing a key that is not in the list does nothing.
                keys.Remove(chip.Key);
                RefreshPeople();
                Touched();
            };
            return editor;
        }

        private void RefreshPeople()
        {
            var book = _book();
            ContactChipViewModel Resolve(string key)
            {
                // A key the book does not know as written is tried again in its normalized form,
                // and a chip without a contact is shown otherwise.
                var p = book.Find(key) ?? book.Find(ContactKey.Normalize(key));
                return p != null ? ContactChipViewModel.ForPerson(p) : ContactChipViewModel.ForKey(key, true);
            }
            // The lists are copied with ToList before handing them to the editors, so a later
            // change to a list here does not affect what those editors enumerate.
            ToPeople.SetPeople(null, _to.ToList().Select(Resolve));
            CcPeople.SetPeople(null, _cc.ToList().Select(Resolve));
            BccPeople.SetPeople(null, _bcc.ToList().Select(Resolve));
            OnPropertyChanged(nameof(CopiesVisibility));
            OnPropertyChanged(nameof(CopiesLinkVisibility));
        }

        private IReadOnlyList<string> Addresses(IEnumerable<string> keys)
        {
            var book = _book();
            // Each key becomes the contact's primary address, or stays as written when there is no
            // contact. Duplicates are dropped ignoring case, so two keys for one person produce a
            // single address.
            return keys.Select(k => book.Find(k)?.PrimaryAddress ?? k).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Attaches one file by path, for the paperclip's file dialog.</summary>
        internal void AddFile(string path) => AddFiles(new[] { path });

        /// <summary>
        /// Attaches files that exist, skipping what is already attached rather than attaching
        /// it once more.
        /// </summary>
        public void AddFiles(IEnumerable<string> paths)
        {
            foreach (var path in paths ?? Enumerable.Empty<string>())
            {
                // Paths that are blank, missing, or already attached (compared ignoring case) are
                // skipped, so dropping the same file twice attaches it once.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || Files.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
                long size = 0;
                // A file whose size cannot be read is still attached with size 0, so the send-time
                // size check counts it as nothing.
                try { size = new FileInfo(path).Length; }
                catch (IOException) { /* no size is not a reason not to attach it */ }
                catch (UnauthorizedAccessException) { }
                Files.Add(new ComposerFile(Path.GetFileName(path), size, path));
            }
            OnPropertyChanged(nameof(FilesVisibility));
            Touched();
        }

        public void RemoveFile(ComposerFile file)
        {
            if (file == null) return;
            Files.Remove(file);
            // Only files already on the draft, which have no path, need Outlook to remove them; a
            // file chosen but not yet saved just leaves the list.
            if (file.Path == null) _removedFiles.Add(file.Name);
            OnPropertyChanged(nameof(FilesVisibility));
            Touched();
        }

        /// <summary>Messages from the editor page: a changed body, or the formatting state at the cursor.</summary>
        public void OnEditor(ComposerMessage message)
        {
            switch (message.Type)
            {
                case "changed":
                    _html = message.Html ?? string.Empty;
                    _empty = message.Empty;
                    Touched();
                    break;
                case "state":
                    _marks = message;
                    foreach (var name in new[] {
                        nameof(IsBold), nameof(IsItalic), nameof(IsUnderline), nameof(IsLink),
                        nameof(IsBullets), nameof(IsNumbers), nameof(IsAlignLeft), nameof(IsAlignCenter), nameof(IsAlignRight),
                        nameof(IsInTable), nameof(CanMergeCells), nameof(CanSplitCell), nameof(TableToolsVisibility), nameof(TextToolsVisibility),
                        nameof(MergeOrSplitCommand), nameof(CanMergeOrSplit), nameof(MergeOrSplitTip),
                        nameof(MergeIconVisibility), nameof(SplitIconVisibility) })
                        OnPropertyChanged(name);
                    break;
            }
        }

        private void Touched(bool byUser = true)
        {
            // Once the composer is closing, sending or discarding, edits no longer start saves. A
            // late save could otherwise write back a draft that is being sent or deleted.
            if (_draft == null || _closed) return;
            if (byUser) _userChanged = true;
            // Only the first change after a save sets the start time, so a steady run of edits is
            // measured from when it began, not from its latest keystroke.
            if (!_dirty) _dirtySinceUtc = DateTime.UtcNow;
            _dirty = true;
            Status = "Not saved yet";
            // Restarting the timer makes the three seconds count from this change.
            _saveTimer.Stop();
            // For example, with edits every second, the three-second timer keeps being restarted
            // and never fires; after thirty seconds of unsaved edits this branch saves anyway.
            if (DateTime.UtcNow - _dirtySinceUtc >= SaveAtLeastEvery)
                _ = SaveAsync();
            else
                _saveTimer.Start();
        }

        private MailDraftChanges Changes() => new MailDraftChanges
        {
            Html = _html,
            To = Addresses(_to),
            Cc = Addresses(_cc),
            Bcc = Addresses(_bcc),
            Subject = _subject,
            // A send held until a later time. Nothing to hold when the time is now or past.
            SendAt = _sendAt.HasValue && _sendAt.Value > DateTime.Now ? _sendAt : null,
            Importance = _importance,
            AddFiles = Files.Where(f => f.Path != null).Select(f => f.Path).ToList(),
            RemoveFiles = _removedFiles.ToList(),
        };

        // Saves go one at a time in the order they were asked for.
        public Task<bool> SaveAsync() => _saveTask = SaveAfterAsync(_saveTask);

        private async Task<bool> SaveAfterAsync(Task<bool> before)
        {
            // A failure in the earlier save is swallowed so this save still runs; that earlier
            // save's own caller saw its result.
            try { await before; } catch { /* its own failure is not this one's to rethrow */ }
            return await SaveNowAsync();
        }

        private async Task<bool> SaveNowAsync()
        {
            if (_draft == null || !_dirty) return true;
            var planner = Planner.Singleton;
            if (planner == null) return false;

            // Held true only while Outlook is writing. Touched can still restart the timer during
            // that time, but the dirty check after the save decides whether another save follows.
            _saving = true;
            // Cleared before the save runs, so an edit that arrives while Outlook is saving sets
            // it again and gets its own save afterwards; if this were cleared after the save, that
            // edit would be lost.
            _dirty = false;
            Status = "Saving…";
            var changes = Changes();

            var ok = false;
            await OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.Update, TimeSpan.FromSeconds(30),
                () => ok = planner.SaveMailDraft(_draft.EntryId, _draft.StoreId, changes),
                "Saving a draft written in MyPA");
            _saving = false;

            if (ok)
            {
                // The chosen files are on the draft now, so they are not added again.
                foreach (var file in Files.Where(f => f.Path != null && changes.AddFiles.Contains(f.Path)).ToList())
                {
                    var i = Files.IndexOf(file);
                    // A null path marks a file as already on the draft; RemoveFile relies on that
                    // to decide whether Outlook must delete it.
                    Files[i] = new ComposerFile(file.Name, file.Size, null);
                }
                // The removals have reached the draft, so sending them again would ask Outlook to
                // remove names that are gone.
                foreach (var name in changes.RemoveFiles) _removedFiles.Remove(name);
                Status = "Saved in Drafts · " + DateTime.Now.ToString("HH:mm", CultureInfo.CurrentCulture);

                Saved?.Invoke(this, SavedRow(changes));
            }
            else
            {
                // A failed save marks the draft dirty again so the retry sends every change,
                // including those taken from this attempt.
                _dirty = true;
                Status = "Could not save to Drafts. It will try again.";
                if (!_closed) _saveTimer.Start();
            }

            // An edit made during the save left the draft dirty, so the timer is started again
            // here. Without this, the edit would wait for the next keystroke before it saved.
            if (_dirty && !_saving && !_closed) _saveTimer.Start();
            return ok;
        }

        // ── before it is sent ──────────────────────────────────────────────
        // The checks live in MailSendChecks; these adapters hand them what the message is, and
        // drop any the settings page switched off.
        public ObservableCollection<MailSendIssue> SendIssues { get; } = new ObservableCollection<MailSendIssue>();

        public Visibility SendIssuesVisibility
            => SendIssues.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        public bool ShowSendIssues()
        {
            // A check must never be what stops the message going.
            IReadOnlyList<MailSendIssue> found;
            // Any exception from the checks is logged and treated as no issues, so Send carries
            // on.
            try { found = MailSendChecks.Run(SendCheckInput()); }
            catch (Exception e) { Logger.LogError("The send-time checks failed; sending without them.", e); found = Array.Empty<MailSendIssue>(); }

            SendIssues.Clear();
            foreach (var issue in found) SendIssues.Add(issue);
            OnPropertyChanged(nameof(SendIssuesVisibility));
            return SendIssues.Count > 0;
        }

        public void HideSendIssues()
        {
            SendIssues.Clear();
            OnPropertyChanged(nameof(SendIssuesVisibility));
        }

        public void Dismiss(MailSendIssue issue)
        {
            SendIssues.Remove(issue);
            OnPropertyChanged(nameof(SendIssuesVisibility));
        }

        /// <summary>Does what the warning offers, then forgets it - the message is still there to
        /// send, and the next send asks again if there is still something worth asking.</summary>
        public void ApplyFix(MailSendIssue issue)
        {
            if (issue == null) return;
            switch (issue.Fix)
            {
                case MailSendFix.AddMentioned:
                    foreach (var p in issue.People)
                        // The same path a @mention in the body takes.
                        Mentioned(null, "mailto:" + p.Address);
                    break;
                case MailSendFix.AddDropped:
                    foreach (var p in issue.People)
                        if (!_cc.Contains(p.Address, StringComparer.OrdinalIgnoreCase)) _cc.Add(p.Address);
                    ShowCopies = true;
                    RefreshPeople();
                    Touched();
                    break;
                case MailSendFix.SenderOnly:
                    // Down to the first person on the To line; Cc is cleared.
                    var keep = _to.FirstOrDefault();
                    _to.Clear();
                    _cc.Clear();
                    if (keep != null) _to.Add(keep);
                    RefreshPeople();
                    Touched();
                    break;
                case MailSendFix.SendNextMorning:
                    SendAt = MailSendChecks.NextWorkingMorning(DateTime.Now);
                    break;
            }
            // The issue is dismissed after any fix, including one this switch does not handle.
            Dismiss(issue);
        }

        private MailSendCheckInput SendCheckInput()
        {
            var book = _book();
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var person in book.People)
            {
                if (person.IsSelf || string.IsNullOrWhiteSpace(person.DisplayName)) continue;
                var first = MailSendChecks.FirstNameOf(new MailSendRecipient(person.PrimaryAddress, person.DisplayName, true));
                // Single-letter first names are left out of the known names.
                if (first.Length > 1) known.Add(first);
            }

            var planner = Planner.Singleton;
            return new MailSendCheckInput
            {
                Html = _html,
                Subject = _subject,
                Kind = _kind,
                To = _to.Select(Recipient).ToList(),
                Cc = _cc.Select(Recipient).ToList(),
                Bcc = _bcc.Select(Recipient).ToList(),
                Thread = _thread.Select(Recipient).ToList(),
                ReceivedAsBcc = _draft?.ReceivedAsBcc ?? false,
                FileSizes = Files.Select(f => f.Size).ToList(),
                SendAt = _sendAt,
                Now = DateTime.Now,
                OwnDomains = planner?.Contacts?.OwnDomains ?? Array.Empty<string>(),
                KnownFirstNames = known,
                Off = MailSendChecks.ParseOff(MyPACore.Properties.Settings.Default.MailSendChecksOff),
                Misspelled = MailSpelling.Misspelled,
            };

            MailSendRecipient Recipient(string key)
            {
                var person = book.Find(key) ?? book.Find(ContactKey.Normalize(key));
                return person != null
                    ? new MailSendRecipient(person.PrimaryAddress ?? key, person.DisplayName, person.MessageCount > 0 || !string.IsNullOrEmpty(person.OutlookEntryId))
                    : new MailSendRecipient(key, key, false);
            }
        }

        /// <summary>Who was already on the thread when a reply-all started, for the send-time checks.</summary>
        private List<string> _thread = new List<string>();

        /// <summary>Why nothing would be sent, or null when sending makes sense.</summary>
        public string CannotSendBecause
            => _to.Count + _cc.Count + _bcc.Count == 0 ? "Who is it to? Add someone on the To line." : null;

        /// <summary>False when Outlook would not send it. The draft stays in Drafts for sending
        /// later; the host keeps the window open so that happens from here.</summary>
        public async Task<bool> SendAsync()
        {
            var planner = Planner.Singleton;
            if (_draft == null || planner == null) return false;
            // Refuses before anything is stopped or closed, so the composer stays fully editable.
            if (CannotSendBecause != null) { Status = CannotSendBecause; return false; }

            _saveTimer.Stop();
            // Set before waiting so no new save is queued between the wait and the send; it is
            // cleared again if Outlook refuses, so editing and saving resume.
            _closed = true;
            Status = "Sending…";

            // The save already queued has to have landed before Outlook sends the draft.
            try { await _saveTask; } catch { /* Send is still worth attempting */ }

            // What is on screen now goes with the send.
            var changes = Changes();

            var intent = _intent;
            var ok = false;
            // Local copies let the main-thread lambda use the draft and intent as they were when
            // Send was pressed.
            var draft = _draft;
            await OutlookApplicationContext.RunOnMainThreadAsync(() =>
                ok = planner.SendMailDraft(draft.EntryId, draft.StoreId, changes, intent));

            if (!ok)
            {
                _closed = false;
                Status = planner.LastSendOpenInOutlook
                    ? "Not sent: it is open in Outlook. Close it there, then press Send again."
                    : "Outlook would not send it. It is still in Drafts.";
                return false;
            }

            // Gone first, so Drafts drops the row before it is told to redraw.
            Gone?.Invoke(this, draft.EntryId);
            DraftsChanged?.Invoke(this, EventArgs.Empty);
            Finished?.Invoke(this, changes.SendAt.HasValue
                ? "Held in the Outbox until " + changes.SendAt.Value.ToString("ddd d MMM HH:mm", CultureInfo.CurrentCulture)
                : "Sent");
            return true;
        }

        /// <summary>A draft that was sent or thrown away, so Drafts can take it out without
        /// re-reading its own folder.</summary>
        public static event EventHandler<string> Gone;

        MailRow SavedRow(MailDraftChanges changes) => new MailRow
        {
            EntryId = _draft.EntryId,
            StoreId = _draft.StoreId,
            Subject = changes.Subject ?? string.Empty,
            To = string.Join("; ", changes.To ?? Array.Empty<string>()),
            Cc = string.Join("; ", changes.Cc ?? Array.Empty<string>()),
            When = DateTime.Now,
            IsOwn = true,
            MessageClass = "IPM.Note",
            HasAttachments = Files.Count > 0,
            Preview = MailSendChecks.PlainText(changes.Html ?? string.Empty).Trim(),
        };

        public async Task DiscardAsync()
        {
            var planner = Planner.Singleton;
            // Deleted only once every queued save has finished, so none can write it back.

            _saveTimer.Stop();
            _closed = true;
            // Both the timer and _closed are set before the wait, so no save can be queued behind
            // the delete and write the draft back.
            try { await _saveTask; } catch { /* nothing left to save, and discarding either way */ }

            if (_draft != null && planner != null)
            {
                var draft = _draft;
                await OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.Update, TimeSpan.FromSeconds(30),
                    () => planner.DeleteMail(draft.EntryId, draft.StoreId),
                    "Discarding a draft written in MyPA");
                // Gone is raised only when a delete was attempted; DraftsChanged and Finished are
                // raised either way so the host closes.
                Gone?.Invoke(this, draft.EntryId);
            }

            DraftsChanged?.Invoke(this, EventArgs.Empty);
            Finished?.Invoke(this, "Discarded");
        }

        private bool _closed;

        /// <summary>Closing without sending discards what MyPA itself started when the person
        /// left it empty and untouched; otherwise the draft is saved.</summary>
        public async Task CloseAsync()
        {
            if (_closed || _draft == null) return;
            _saveTimer.Stop();
            // Only a draft this composer started, never edited by the person, with an empty body
            // both here and in Outlook, is deleted. Anything else is kept as a saved draft.
            var empty = !_userChanged && _empty && string.IsNullOrEmpty(_draft.Html) && _openedHere;
            var planner = Planner.Singleton;
            if (empty && planner != null)
            {
                // The save chain decides the fate - a save queued before this must not be able
                // to write what is about to be discarded.
                var draft = _draft;
                // Set before waiting on the save chain, so Touched cannot queue another save while
                // the delete is pending.
                _closed = true;
                try { await _saveTask; } catch { /* what matters is that none can run from here */ }
                await OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.Update, TimeSpan.FromSeconds(30),
                    () => planner.DeleteMailPermanently(draft.EntryId, draft.StoreId),
                    "Throwing away an empty draft");
                Gone?.Invoke(this, draft.EntryId);
                return;
            }
            await SaveAsync();
            // Set only after the save, because Touched ignores changes once closed and this save
            // must still run.
            _closed = true;
            _saveTimer.Stop();
            DraftsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
