using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using MyPA.Contacts;
using Setting = MyPACore.Properties.Settings;
using Planning = MyPA.Planning;

namespace MyPA.Mail.View
{
    /// <summary>
    /// Mail View's inbox (SPEC §29.3): reads the chosen folders off the UI thread,
    /// a folder's first page first, more as the reader scrolls on toward the bottom,
    /// and never twice the same message.
    /// </summary>
    internal sealed class MailViewViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// A full page is this many rows.
        /// </summary>
        public const int PageSize = 500;

        /// <summary>
        /// How many rows sit between what's on screen and the end of what's been read
        /// when Mail View asks for more mail, so a reader seldom meets the end of
        /// what's loaded.
        /// </summary>
        private const int ReadAheadRows = 150;

        /// <summary>
        /// What a row is counted as when the folder hasn't been read that far yet —
        /// a typical one-line row plus its margin — so the scroll bar owns up to how
        /// much mail there is rather than to how much has been read.
        /// </summary>
        private const double RowHeightGuess = 57.0;

        /// <summary>
        /// On top of what's on screen, the rows either side that still need a preview:
        /// scrolling at any speed then finds the next few already written.
        /// </summary>
        private const int PreviewMargin = 40;

        /// <summary>
        /// What the preview reads per pass.
        /// </summary>
        private const int PreviewWindowRows = 400;

        /// <summary>
        /// What gets read first, so the window has something on it almost straight
        /// away (SPEC §29.3.7).
        /// </summary>
        public const int FirstPageSize = 50;

        /// <summary>
        /// Typing waits 350 ms after the last key before a search runs.
        /// </summary>
        private static readonly TimeSpan SearchPause = TimeSpan.FromMilliseconds(350);

        /// <summary>
        /// What this folder said about itself the last time it was open, so a folder
        /// already seen shows with nothing to wait for and is re-read in the
        /// background. Per folder, in this sitting only — SPEC §29.3.7.
        /// </summary>
        private readonly Dictionary<string, List<MailRow>> _firstPages =
            new Dictionary<string, List<MailRow>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether what's on screen is the folder's own page, ready waiting.</summary>
        private bool _fromMemory;

        private readonly MailViewSources _sources;
        private readonly Dispatcher _dispatcher;
        private bool _isActive;
        private bool _accountsLoaded;

        /// <summary>
        /// Bumped every time Mail View opens a folder, so a read that was still running
        /// for the last one can't put its messages in the new one's list.
        /// </summary>
        private int _folderGeneration;

        /// <summary>
        /// Bumped every time the account is switched, so a folder list that took too
        /// long to answer can't put back the account that's just been left behind
        /// (SPEC §29.3.5).
        /// </summary>
        private int _accountGeneration;

        private int _recountGeneration;
        private int _totalsGeneration;

        /// <summary>Where the next page of the folder starts, older than this.</summary>
        private DateTime? _nextBefore;
        private bool _hasMore;
        private bool _reading;
        private Stopwatch _readClock;
        private CancellationTokenSource _readCancel;

        private readonly List<MailRow> _loaded = new List<MailRow>();
        /// <summary>
        /// _shown holds the entry ids in _loaded, so the same message is never listed twice.
        /// </summary>
        private readonly HashSet<string> _shown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, MailRowViewModel> _byThread =
            new Dictionary<string, MailRowViewModel>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The threads the reader has opened out, by their key (SPEC §29.3.4).</summary>
        private readonly HashSet<string> _expanded =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// What each category on this account's mail is coloured, by name, so a row's
        /// dots and text carry the colour the reader sees in Outlook.
        /// </summary>
        private Dictionary<string, Brush> _categoryBrushes = new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The messages whose preview has already been asked for, so none is asked for twice.</summary>
        private readonly HashSet<MailRow> _previewAsked = new HashSet<MailRow>();

        private IReadOnlyList<MailFolderInfo> _folders = Array.Empty<MailFolderInfo>();
        public ObservableCollection<MailAccountOption> Accounts { get; } = new ObservableCollection<MailAccountOption>();
        public ObservableCollection<MailFolderButton> MajorFolders { get; } = new ObservableCollection<MailFolderButton>();
        public ObservableCollection<MailFolderButton> MinorFolders { get; } = new ObservableCollection<MailFolderButton>();
        public ObservableCollection<MailFolderButton> PinnedFolders { get; } = new ObservableCollection<MailFolderButton>();

        public MailViewViewModel(MailViewSources sources, Dispatcher dispatcher)
        {
            _sources = sources ?? throw new ArgumentNullException(nameof(sources));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

            Compose.MailComposerViewModel.DraftsChanged += (s, e) =>
                _dispatcher.BeginInvoke((Action)(() => RecountBarAsync()));

            Compose.MailComposerViewModel.Saved += (s, row) =>
                _dispatcher.BeginInvoke((Action)(() => ShowDraftSaved(row)));
            Compose.MailComposerViewModel.Gone += (s, id) =>
                _dispatcher.BeginInvoke((Action)(() => ShowDraftGone(id)));

            ShowOptions = new[]
            {
                new MailShowOption(MailShowFilter.All, "All mail"),
                new MailShowOption(MailShowFilter.Unread, "Unread"),
                new MailShowOption(MailShowFilter.Attachments, "With attachments"),
                new MailShowOption(MailShowFilter.TasksAndLinks, "Tasks and links")
            };
            _show = ShowOptions[0];

            ViewOptions = new[] { "Conversations", "Messages" };

            Files = new MailAttachmentsViewModel(
                (store, folders, messages) => _sources.RecentAttachments?.Invoke(store, folders, messages, CancellationToken.None),
                () => Book,
                FolderOf);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler ListReplaced;

        // --- panels ---

        public MailAccountOption SelectedAccount
        {
            get => _selectedAccount;
            set
            {
                // A null account is ignored, so the list can't be set to nothing while folders
                // from the old account stay open.
                if (ReferenceEquals(_selectedAccount, value) || value == null) return;
                _selectedAccount = value;
                OnPropertyChanged();
                LoadFoldersAsync();
            }
        }
        private MailAccountOption _selectedAccount;

        public IReadOnlyList<MailFolderInfo> AllFolders => _folders;

        /// <summary>
        /// Shown only when nothing is pinned — Mail View starts with just the
        /// special folders, and pinning is how the reader adds more (SPEC §29.3.5).
        /// </summary>
        public Visibility NoPinsVisibility =>
            PinnedFolders.Count == 0 && PinnedSearches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        public MailFolderInfo SelectedFolder => _selectedFolder;
        private MailFolderInfo _selectedFolder;

        public void OpenFolder(MailFolderInfo folder)
        {
            if (folder == null) return;
            var opening = Stopwatch.StartNew();
            HideAttachments();
            EndSearchForFolder();
            ForgetToast();
            _selectedFolder = folder;
            OnPropertyChanged(nameof(SelectedFolder));
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(CountText));
            OnPropertyChanged(nameof(BandText));
            OnPropertyChanged(nameof(BandVisibility));
            OnPropertyChanged(nameof(CanPinSelected));
            OnPropertyChanged(nameof(IsSelectedPinned));
            RaiseActionState();
            RebuildFolderButtons();
            LoadFirstPageAsync();
            RaiseFolderOpened(folder);
            MyPA.Logger.LogInfo($"Mail View: {folder.Name} opened in {opening.ElapsedMilliseconds} ms, {RowCount} row(s) shown from memory.");
            // When the window actually paints — the first read is asynchronous, so
            // the rows arrive afterwards (SPEC §29.7.3).
            _dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                MyPA.Logger.LogInfo($"Mail View: {folder.Name} drawn {opening.ElapsedMilliseconds} ms after it was opened.")));
        }

        /// <summary>Opens a folder for the action board's step-in, by its label, path or name.</summary>
        internal void OpenFolderNamed(string name)
        {
            // The button's label is tried first, then the path or plain name. For example, a
            // special folder can be found by its shown label.
            var folder = _folders.FirstOrDefault(f => new MailFolderButton(f, MailFolderButtonSize.Major, false, -1).Label.Equals(name, StringComparison.OrdinalIgnoreCase))
                      ?? _folders.FirstOrDefault(f => f.Path.Equals(name, StringComparison.OrdinalIgnoreCase)
                                                   || f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            OpenFolder(folder);
        }

        /// <summary>
        /// Expands or collapses the row at the given position, for the action
        /// board's Expand and Collapse (SPEC §29.9.7).
        /// </summary>
        internal void ExpandRowAt(string index)
        {
            // The index comes in as text. Anything that doesn't parse or is out of range does
            // nothing.
            if (_rows != null && int.TryParse(index, out int i) && i >= 0 && i < _rows.Count)
                ToggleExpanded(_rows[i]);
        }

        /// <summary>Selects the row at the given position, for the action board.</summary>
        internal void SelectRowAt(string index)
        {
            if (_rows != null && int.TryParse(index, out int i) && i >= 0 && i < _rows.Count)
                SelectedRow = _rows[i];
        }

        public bool IsPinned(MailFolderInfo folder) =>
            folder != null && MailPins.IsPinned(Setting.Default.MailViewPins, folder.StoreId, folder.EntryId);

        public void TogglePin(MailFolderInfo folder)
        {
            if (folder == null || IsSpecial(folder)) return;
            // Special folders can't be pinned; they are always on the bar anyway.
            Setting.Default.MailViewPins = MailPins.Toggle(Setting.Default.MailViewPins, folder.StoreId, folder.EntryId);
            Setting.Default.Save();
            RebuildFolderButtons();
            OnPropertyChanged(nameof(IsSelectedPinned));
        }

        public bool CanPinSelected => !_searchShowing && _selectedFolder != null && !IsSpecial(_selectedFolder);
        public bool IsSelectedPinned => IsPinned(_selectedFolder);

        private static bool IsSpecial(MailFolderInfo folder) => folder.Kind != MailFolderKind.Other;

        /// <summary>
        /// Counts what's in each folder shown on the bar — the special ones, the
        /// open one and the pinned ones — without touching the list beneath it.
        /// </summary>
        public async Task RecountBarAsync()
        {
            var account = _selectedAccount;
            if (account == null || _sources.Recount == null) return;

            // Pins are kept per account, by store id.
            var pins = MailPins.For(Setting.Default.MailViewPins, account.EntryId);
            var folders = _folders
                .Where(f => IsSpecial(f) || ReferenceEquals(f, _selectedFolder)
                            || pins.Contains(f.EntryId, StringComparer.OrdinalIgnoreCase))
                .ToList();
            if (folders.Count == 0) return;

            // Only the newest recount may redraw the buttons. An older one that finishes late, or
            // one for an account that has been left, is dropped.
            int generation = ++_recountGeneration;
            var done = await Read(ct => { _sources.Recount(folders, ct); return folders; }, "Counting the folder bar's mail");
            // A null result means the read failed or there was nothing to count, and the bar is
            // left as it was.
            if (done == null || generation != _recountGeneration || !ReferenceEquals(account, _selectedAccount)) return;
            RebuildFolderButtons();
            OnPropertyChanged(nameof(CountText));
        }

        private void RebuildFolderButtons()
        {
            var storeId = _selectedAccount?.EntryId;
            MajorFolders.Clear();
            MinorFolders.Clear();
            PinnedFolders.Clear();

            // The main folders across the top, the rest beneath (SPEC §29.3.3).
            foreach (var kind in new[] { MailFolderKind.Inbox, MailFolderKind.Drafts, MailFolderKind.Sent, MailFolderKind.Archive })
            {
                var folder = _folders.FirstOrDefault(f => f.Kind == kind);
                if (folder != null) MajorFolders.Add(new MailFolderButton(folder, MailFolderButtonSize.Major, IsOpen(folder),
                    kind == MailFolderKind.Inbox ? _sweepCount : -1));
            }
            foreach (var kind in new[] { MailFolderKind.Outbox, MailFolderKind.Deleted, MailFolderKind.Junk })
            {
                var folder = _folders.FirstOrDefault(f => f.Kind == kind);
                if (folder != null) MinorFolders.Add(new MailFolderButton(folder, MailFolderButtonSize.Minor, IsOpen(folder), -1));
            }

            var pins = MailPins.For(Setting.Default.MailViewPins, storeId);

            // Openable, but not kept in prefs.
            if (_selectedFolder != null && !IsSpecial(_selectedFolder)
                && !pins.Contains(_selectedFolder.EntryId, StringComparer.OrdinalIgnoreCase))
                PinnedFolders.Add(new MailFolderButton(_selectedFolder, MailFolderButtonSize.Opened, true, -1));

            foreach (var id in pins)
            {
                var folder = _folders.FirstOrDefault(f => string.Equals(f.EntryId, id, StringComparison.OrdinalIgnoreCase));
                if (folder != null) PinnedFolders.Add(new MailFolderButton(folder, MailFolderButtonSize.Pinned, IsOpen(folder), -1));
            }
            RebuildPinnedSearches();
            OnPropertyChanged(nameof(NoPinsVisibility));
            OnPropertyChanged(nameof(IsInboxOpen));
            OnPropertyChanged(nameof(InboxSwitchVisibility));
            OnPropertyChanged(nameof(InboxTotalText));
            OnPropertyChanged(nameof(SweepVisibility));
            OnPropertyChanged(nameof(MailListVisibility));
            OnPropertyChanged(nameof(ReadingHostVisibility));
            OnPropertyChanged(nameof(SweepPaneVisibility));
        }

        /// <summary>
        /// No folder button shows as open while a search or the attachments view holds the list.
        /// </summary>
        private bool IsOpen(MailFolderInfo folder) =>
            !_searchShowing && !_attachmentsShowing && _selectedFolder != null
            && string.Equals(_selectedFolder.EntryId, folder.EntryId, StringComparison.OrdinalIgnoreCase);

        /// <summary>The heading above the list (SPEC §29.3.3).</summary>
        public string Title => _searchShowing ? "Search"
            : _selectedFolder is MailFolderInfo folder ? new MailFolderButton(folder, MailFolderButtonSize.Major, false, -1).Label : "Mail";

        /// <summary>
        /// How many messages there are, or results in a search. The Inbox says
        /// nothing here: its count is on the Sweep switch (SPEC §29.3.3).
        /// </summary>
        public string CountText
        {
            get
            {
                if (_searchShowing) return SearchCountText;
                // The Inbox count is shown on the Sweep switch instead.
                if (_selectedFolder?.Kind == MailFolderKind.Inbox) return string.Empty;
                int total = _selectedFolder?.Total ?? 0;
                return total == 1 ? "1 message" : $"{total.ToString("N0", CultureInfo.CurrentCulture)} messages";
            }
        }

        /// <summary>
        /// The grouping bar's words for the folder being looked at, where its kind
        /// has something to say (SPEC §29.3.3). <c>null</c> where there's nothing
        /// to say.
        /// </summary>
        public string BandText
        {
            get
            {
            if (_searchShowing) return null;
            switch (_selectedFolder?.Kind)
            {
                case MailFolderKind.Inbox:
                    return _sweepCount > 0
                        ? $"Smart Sweep has a proposal for {SweepCountText} of these. Sweep, above, puts them in its bands."
                        : null;
                case MailFolderKind.Deleted: return "Deleting from here is permanent.";
                case MailFolderKind.Junk: return "Outlook's junk filter put these here. Links and pictures stay off until you mark one Not Junk.";
                case MailFolderKind.Outbox:
                    // The Outbox counts only the messages loaded so far, not the folder's total.
                    int scheduled = _loaded.Count(r => r.DeferredUntil.HasValue);
                    int queued = _loaded.Count - scheduled;
                    var parts = new List<string>();
                    if (scheduled > 0) parts.Add($"{scheduled} scheduled to send later");
                    if (queued > 0) parts.Add($"{queued} waiting for Outlook to send");
                    return parts.Count > 0 ? string.Join(" · ", parts) : null;
            }
                return null;
            }
        }

        public Visibility BandVisibility => string.IsNullOrEmpty(BandText) ? Visibility.Collapsed : Visibility.Visible;

        // --- the view (SPEC §29.3.4) ---

        /// <summary>The two ways of looking at the same list: one row per conversation, or one per message.</summary>
        public IReadOnlyList<string> ViewOptions { get; }

        /// <summary>
        /// Whether the list's rows are conversations (SPEC §29.3.7).
        /// </summary>
        internal bool ShowsConversations => _showConversations;

        public string SelectedView
        {
            get => _showConversations ? ViewOptions[0] : ViewOptions[1];
            set
            {
                // Any value other than "Messages" means conversations.
                bool conversations = value != ViewOptions[1];
                if (conversations == _showConversations) return;
                _showConversations = conversations;
                OnPropertyChanged();
                // The same folder's messages, regrouped — nothing read twice.
                ReplaceRows();
            }
        }
        private bool _showConversations = true;

        // --- Show (SPEC §29.3.4) ---

        public IReadOnlyList<MailShowOption> ShowOptions { get; }

        /// <summary>
        /// The restriction on what the list lists, cut down from what's loaded.
        /// </summary>
        public MailShowOption Show
        {
            get => _show;
            set
            {
                if (value == null || ReferenceEquals(value, _show)) return;
                _show = value;
                OnPropertyChanged();
                ReplaceRows();
            }
        }
        private MailShowOption _show;

        /// <summary>What's under the list on the left — a moment, an error, or nothing at all.</summary>
        public string Status
        {
            get => _status;
            private set
            {
                if (_status == value) return;
                _status = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusVisibility));
            }
        }
        private string _status;

        public Visibility StatusVisibility => string.IsNullOrEmpty(_status) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Whether the folder's first page or a search is being read (SPEC §29.3.7).
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                if (_isLoading == value) return;
                _isLoading = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ListLoadingVisibility));
                OnPropertyChanged(nameof(LoadingText));
            }
        }
        private bool _isLoading;

        /// <summary>One row per conversation, or per message, as far as <see cref="Show"/> lets them through (SPEC §29.3.6).</summary>
        public ObservableCollection<MailRowViewModel> Rows
        {
            get => _rows;
            private set { _rows = value; OnPropertyChanged(); }
        }
        private ObservableCollection<MailRowViewModel> _rows = new ObservableCollection<MailRowViewModel>();

        /// <summary>
        /// The row at the end that keeps room for the mail not yet read, so the
        /// scroll bar owns up to the whole folder (SPEC §29.3.7).
        /// </summary>
        private MailRowViewModel _spacer;
        private MailRowViewModel _selectedRow;
        public MailRowViewModel SelectedRow
        {
            get => _selectedRow;
            set
            {
                if (ReferenceEquals(_selectedRow, value)) return;
                // The selection change is turned down, but the event is still raised, so the list
                // puts its own selection back on the previous row.
                if (value != null && value.IsSpacer)
                {
                    // The room the thumb has reserved is not mail to open — keep it where it was.
                    OnPropertyChanged();
                    return;
                }
                _selectedRow = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ReadingRow));
                OnPropertyChanged(nameof(ReadingVisibility));
                OnPropertyChanged(nameof(EmptyReadingVisibility));
                OnPropertyChanged(nameof(ReadingBands));
                OnPropertyChanged(nameof(ReadingTaskLabel));
                OnPropertyChanged(nameof(ReadingIsUnread));
                ReadingChanged();
                OnPropertyChanged(nameof(ReadingTaskGlyph));
                OnPropertyChanged(nameof(DraftActionsVisibility));
                if (_searchShowing)
                {
                    // The reader acted on one of these, deliberately, so it's taken as opened
                    // and counted as a hit the search was right about (SPEC §29.3.13.6).
                    RaiseActionState();
                    // The first row is selected automatically when results arrive, so only
                    // selecting another row counts as the reader opening a result.
                    if (value != null && !ReferenceEquals(value, _rows.FirstOrDefault())) NoteResultOpened();
                }
            }
        }

        /// <summary>
        /// The reading pane's group-bar area (SPEC §29.3.8): the selected message
        /// wearing the band its folder gives it.
        /// </summary>
        public IReadOnlyList<MailRowChip> ReadingBands =>
            MailRowViewModel.BandsFor(ReadingRow, OpenKind);

        /// <summary>
        /// The message of the row after the one being looked at (SPEC §29.3.8.3).
        /// </summary>
        public MailRow NextRow
        {
            get
            {
                if (_selectedRow == null || _rows == null) return null;
                int i = _rows.IndexOf(_selectedRow);
                // Returns null at the end of the list and when the selected row is no longer in
                // it.
                return i < 0 || i + 1 >= _rows.Count ? null : _rows[i + 1].Message;
            }
        }

        public MailRow ReadingRow => _selectedRow?.Message;
        public Visibility ReadingVisibility => ReadingRow == null ? Visibility.Collapsed : Visibility.Visible;
        public Visibility EmptyReadingVisibility => ReadingRow == null ? Visibility.Visible : Visibility.Collapsed;

        // --- conversations (SPEC §29.3.4) ---

        /// <summary>
        /// Opens a row's conversation out, or closes it, and reads the rest of the
        /// conversation the first time (SPEC §29.3.4.3).
        /// </summary>
        public void ToggleExpanded(MailRowViewModel row)
        {
            if (row == null || !row.CanExpand) return;
            int i = _rows.IndexOf(row);
            if (i < 0) return;

            // Remove is true only when the thread was open, so the same call both tells the state
            // and closes it.
            if (_expanded.Remove(row.ThreadKey))
            {
                row.IsExpanded = false;
                while (i + 1 < _rows.Count && _rows[i + 1].IsChild) _rows.RemoveAt(i + 1);
                return;
            }

            _expanded.Add(row.ThreadKey);
            row.IsExpanded = true;
            InsertChildren(row, i);
            if (!row.RelatedRead) ReadRelatedAsync(row);
        }

        /// <summary>
        /// The row's children — the messages its conversation holds here and
        /// elsewhere, newest first, each carrying where it lives unless it's in the
        /// folder the conversation came from.
        /// </summary>
        private void InsertChildren(MailRowViewModel row, int index)
        {
            while (index + 1 < _rows.Count && _rows[index + 1].IsChild) _rows.RemoveAt(index + 1);

            int at = index + 1;
            var shown = new HashSet<MailRow>(row.Conversation.Messages);
            // The folder's own messages and those found elsewhere are merged newest first. Only
            // those from elsewhere carry a folder note.
            foreach (var message in row.Conversation.Messages.Concat(row.Related).OrderByDescending(m => m.When))
            {
                var child = MailRowViewModel.Child(row.Conversation, message, this);
                if (!shown.Contains(message)) child.FolderNote = FolderNameOf(message);
                _rows.Insert(at++, child);
            }
        }

        /// <summary>
        /// Reads the rest of one conversation, anywhere in the mailbox (SPEC §29.3.4),
        /// adding what it finds in other folders to the row.
        /// </summary>
        private async Task ReadRelatedAsync(MailRowViewModel row)
        {
            // Marked first, so the read isn't asked for twice.
            row.RelatedRead = true;

            var message = row.Message;
            var folder = _selectedFolder;
            int generation = _folderGeneration;
            var found = await Read(ct => _sources.Conversation?.Invoke(message, ct), "Reading the rest of a conversation")
                        ?? Array.Empty<MailRow>();
            // If another folder was opened during the read, its rows are left alone.
            if (generation != _folderGeneration) return;

            // What the row already carries, and what's in this folder, is not
            // "the rest of the conversation" (SPEC §29.4.8.1).
            var mine = new HashSet<string>(row.Conversation.Messages.Select(m => m.EntryId), StringComparer.OrdinalIgnoreCase);
            // The related set excludes messages the row already has, anything in the open folder,
            // and anything in Deleted Items or Junk.
            var others = found.Where(m => !mine.Contains(m.EntryId)
                                          && !string.Equals(m.FolderEntryId, folder?.EntryId, StringComparison.OrdinalIgnoreCase)
                                          // Deleted Items and Junk stay out of the relatives.
                                          && FolderOf(m)?.Kind is not (MailFolderKind.Deleted or MailFolderKind.Junk)).ToList();
            foreach (var m in others)
            {
                // The reader's own copies (SPEC §29.3.9).
                var kind = FolderOf(m)?.Kind;
                if (kind == MailFolderKind.Sent || kind == MailFolderKind.Drafts || kind == MailFolderKind.Outbox) m.IsOwn = true;
            }
            row.SetRelated(others);

            // If the row's still there and still open, its children widen by the
            // other copies (SPEC §29.3.4.3).
            int i = _rows.IndexOf(row);
            // The row may have been removed or closed while the read ran. Its related messages are
            // kept, but nothing is inserted.
            if (i < 0 || !row.IsExpanded) return;

            // Where the rest of the conversation turned out to be nothing at all, the
            // row closes again (SPEC §29.5.6.1).
            if (!row.CanExpand)
            {
                _expanded.Remove(row.ThreadKey);
                row.IsExpanded = false;
                while (i + 1 < _rows.Count && _rows[i + 1].IsChild) _rows.RemoveAt(i + 1);
                return;
            }

            InsertChildren(row, i);
        }

        private string FolderNameOf(MailRow message)
        {
            var folder = FolderOf(message);
            if (folder != null) return new MailFolderButton(folder, MailFolderButtonSize.Major, false, -1).Label;
            // A message from a folder that isn't listed is named by whether its store differs from
            // the account's. An empty StoreId counts as this mailbox.
            return !string.Equals(message.StoreId, _selectedAccount?.EntryId, StringComparison.OrdinalIgnoreCase)
                   && !string.IsNullOrEmpty(message.StoreId)
                ? "Another mailbox" : "Another folder";
        }

        // --- loading ---

        public void Activate()
        {
            _isActive = true;
            // Accounts are only read the first time. After that, coming back just asks the view
            // for its rows and recounts the bar.
            if (!_accountsLoaded) LoadAccounts();
            else
            {
                ShownRowsWanted?.Invoke(this, EventArgs.Empty);
                RecountBarAsync();
            }
        }

        /// <summary>Mail View goes away far more often than it's closed (SPEC §29.3.6).</summary>
        public void Deactivate() => _isActive = false;

        /// <summary>The Refresh setting's menu (SPEC §29.3.8.1), and the timer's when it's on.</summary>
        public void Refresh()
        {
            if (_selectedAccount == null) LoadAccounts();
            else LoadFoldersAsync(keepFolder: true);
        }

        /// <summary>
        /// Re-reads how many there are in each folder, and lets the numbers alone
        /// update where they differ (SPEC §29.3.6) — not a re-read of what's loaded.
        /// </summary>
        public async Task RefreshTotalsAsync()
        {
            var account = _selectedAccount;
            if (account == null || _folders.Count == 0) return;
            int generation = ++_totalsGeneration;
            // The folder list is read again only to compare its numbers. The folders themselves,
            // their order and the selection stay as they are.
            var fresh = await Read(ct => _sources.Folders?.Invoke(account.EntryId, ct), "Counting mail folders");
            if (fresh == null || generation != _totalsGeneration || !ReferenceEquals(account, _selectedAccount)) return;

            bool any = false;
            foreach (var f in fresh)
            {
                var existing = _folders.FirstOrDefault(x => string.Equals(x.EntryId, f.EntryId, StringComparison.OrdinalIgnoreCase));
                if (existing == null) continue;
                // Only a change in Total or Today sets the flag, so an unchanged refresh redraws
                // nothing.
                if (existing.Total != f.Total || existing.Today != f.Today)
                {
                    existing.Total = f.Total;
                    existing.Today = f.Today;
                    any = true;
                }
            }
            if (!any) return;
            RebuildFolderButtons();
            OnPropertyChanged(nameof(CountText));
        }

        private void LoadAccounts()
        {
            _accountsLoaded = true;
            Accounts.Clear();
            foreach (var account in _sources.Accounts?.Invoke() ?? Array.Empty<MyPA.PlannerAccountInfo>())
                Accounts.Add(new MailAccountOption(account.EntryId, account.DisplayName));
            if (Accounts.Count > 0) SelectedAccount = Accounts[0];
        }

        private async Task LoadFoldersAsync(bool keepFolder = false)
        {
            var account = _selectedAccount;
            if (account == null) return;
            // Each switch gets a new generation. A folder list that returns for an older one is
            // thrown away.
            int generation = ++_accountGeneration;
            // On refresh the open folder is kept by its id, because the folder objects are all
            // replaced.
            string keep = keepFolder ? _selectedFolder?.EntryId : null;

            Status = "Reading the folders…";
            var folders = await Read(ct => _sources.Folders?.Invoke(account.EntryId, ct), "Listing mail folders")
                          ?? Array.Empty<MailFolderInfo>();

            // Another switch landed meanwhile: this account can't be put back over
            // the one that's open (SPEC §29.3.5).
            if (generation != _accountGeneration) return;

            _folders = folders;
            _categoryBrushes = BuildCategoryBrushes(account.EntryId);
            OnPropertyChanged(nameof(AllFolders));
            var start = FirstFolderOf(folders, keep);
            Status = null;
            // Reopening the folder that was already open doesn't raise FolderOpened, so a refresh
            // looks like no navigation at all.
            if (start != null && keep != null && string.Equals(start.EntryId, keep, StringComparison.OrdinalIgnoreCase)) OpenQuietly(start);
            else if (start != null) OpenFolder(start);
            else RebuildFolderButtons();
        }

        private Dictionary<string, Brush> BuildCategoryBrushes(string storeId)
        {
            var brushes = new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);

            var categories = _sources.Categories?.Invoke(storeId) ?? Array.Empty<MyPA.OutlookCategoryInfo>();
            CategoryChoices = categories.Where(c => c != null).ToList();
            foreach (var category in categories)
                if (category != null && !brushes.ContainsKey(category.Name))
                    brushes[category.Name] = MyPA.CategoryBrushHelper.ResolveBrush(category.Color);
            return brushes;
        }

        /// <summary>The account's categories, for the Categories popup (SPEC §29.3.10.2).</summary>
        public IReadOnlyList<MyPA.OutlookCategoryInfo> CategoryChoices { get; private set; } = Array.Empty<MyPA.OutlookCategoryInfo>();

        internal Brush BrushFor(string category)
        {
            // An unknown or null category falls back to the helper's own colour for the name.
            return category != null && _categoryBrushes.TryGetValue(category, out var brush)
                ? brush : MyPA.CategoryBrushHelper.ResolveBrush(category);
        }

        internal ContactBookSnapshot Book => _sources.Book?.Invoke();

        private async Task LoadFirstPageAsync()
        {
            var folder = _selectedFolder;
            if (folder == null) return;
            // Any page read still running for the previous folder is cancelled before the new
            // one's state is set up.
            _readCancel?.Cancel();
            _readCancel = new CancellationTokenSource();

            // The generation changes before anything is cleared, so any read still in flight sees
            // it's out of date.
            int generation = ++_folderGeneration;
            _loaded.Clear();
            _shown.Clear();
            _expanded.Clear();
            _previewAsked.Clear();

            _nextBefore = null;
            // _nextBefore of null marks the next read as the first page.
            _hasMore = false;

            _readClock = Stopwatch.StartNew();
            // What this folder said about itself last time is on screen straight
            // away (SPEC §29.3.7), and what follows refreshes it.
            _fromMemory = _firstPages.TryGetValue(folder.EntryId, out var remembered);
            // The remembered rows go through _shown as well, so a page that repeats an id is only
            // kept once.
            if (_fromMemory)
                foreach (var row in remembered)
                    if (_shown.Add(row.EntryId)) _loaded.Add(row);

            ReplaceRows();
            await LoadPageAsync(folder, generation, _readCancel.Token);
        }

        /// <summary>Nothing more is loaded yet, but more of this folder is waiting (SPEC §29.3.7).</summary>
        internal bool HasMoreForTest => _hasMore || _reading;

        /// <summary>
        /// The pipe's probe (SPEC §29.4.9.1): how many rows the list holds and in
        /// what grouping, written to the log.
        /// </summary>
        internal void LogRowsForTest() =>
            MyPA.Logger.LogInfo($"Mail View rows ({SelectedView}): {RowCount} row(s) " +
                                $"from {_loaded.Count} message(s); " +
                                $"{_rows.Count(r => !r.IsSpacer && r.Conversation.Messages.Count > 1)} with several, " +
                                $"{_rows.Count(r => !r.IsSpacer && r.CanExpand)} with a chevron.");

        /// <summary>
        /// Reads on if there is any of the folder left and nothing of it is in flight
        /// (SPEC §29.3.7).
        /// </summary>
        private void ReadOn()
        {
            // Nothing more is read while the view is inactive or Sweep covers the list, or while a
            // page is already being read.
            if (!_hasMore || _reading || _selectedFolder == null || !_isActive || _sweepShowing) return;
            LoadPageAsync(_selectedFolder, _folderGeneration, _readCancel?.Token ?? CancellationToken.None);
        }

        /// <summary>
        /// Reads the folder's next page — its first, when nothing's been read — and
        /// adds what hasn't been shown yet (SPEC §29.3.7).
        /// </summary>
        private async Task LoadPageAsync(MailFolderInfo folder, int generation, CancellationToken cancel)
        {
            DateTime? before = _nextBefore;
            _reading = true;
            if (before == null) IsLoading = true;
            if (before == null && !_searchShowing) Status = "Loading…";

            // A first page read over the remembered one starts the list again.
            bool refreshing = before == null && _fromMemory;
            var shown = refreshing
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(_shown, StringComparer.OrdinalIgnoreCase);
            // The worker gets its own copy of the shown ids, so later changes to _shown on the UI
            // thread can't alter the set mid-read. A refresh over the remembered page passes an
            // empty set, because that page is about to be thrown away and every row it held must
            // be read again.
            var page = await Read(ct => _sources.Page?.Invoke(folder, before, shown, cancel), "Reading a page of mail");
            // A read for a folder that has since been left (or reopened) stops here. It must not
            // touch _nextBefore, _hasMore, _loaded or the rows, which already belong to the newer
            // read.
            if (generation != _folderGeneration) return;

            _reading = false;
            if (before == null) IsLoading = false;
            if (page == null)
            {
                // A read that failed or ran out of time leaves what's loaded, and where to read on
                // from, as they were.
                if (!_searchShowing) Status = "Mail couldn't be read just now. Try Refresh.";
                OnPropertyChanged(nameof(EmptyListVisibility));
                OnPropertyChanged(nameof(ListLoadingVisibility));
                return;
            }
            _nextBefore = page.NextBefore;
            _hasMore = page.HasMore;
            if (before == null)
            {
                // The first page is saved as it arrived, so the next time this folder opens it can
                // be shown at once. Later pages are never saved here.
                _firstPages[folder.EntryId] = page.Rows.ToList();
                MyPA.Logger.LogInfo($"Mail View: the first page of {folder.Name} read {_readClock?.ElapsedMilliseconds ?? 0L} ms after it was asked for: {page.Rows.Count} row(s).");
            }

            // Clearing and rebuilding from the fresh page drops any remembered message that has
            // since left the folder, and the rebuild is quicker than adding rows one by one.
            if (refreshing)
            {
                _fromMemory = false;
                _loaded.Clear();
                _shown.Clear();
                foreach (var row in page.Rows)
                    if (_shown.Add(row.EntryId)) _loaded.Add(row);
                if (!_searchShowing) ReplaceRows();
            }
            else
            {
                // _shown.Add is false for an id already listed, so a page that overlaps the last
                // one adds nothing twice.
                var fresh = page.Rows.Where(r => _shown.Add(r.EntryId)).ToList();
                _loaded.AddRange(fresh);
                // While a search is showing, the folder keeps reading underneath, but its rows
                // stay off screen until the search is left.
                if (!_searchShowing) ApplyPage(fresh);
            }

            if (!_searchShowing)
            {
                SelectAskedFor();
                PlaceSpacer();
                // The "everything" line only shows once the last page is in and something was
                // found. An empty folder shows the empty-list text instead.
                Status = _hasMore || _loaded.Count == 0 ? null : "That's everything in " + Title + ".";
            }
            OnPropertyChanged(nameof(BandText));
            OnPropertyChanged(nameof(BandVisibility));
            OnPropertyChanged(nameof(EmptyListVisibility));
            OnPropertyChanged(nameof(ListLoadingVisibility));
            ShownRowsWanted?.Invoke(this, EventArgs.Empty);
            if (!_hasMore)
                MyPA.Logger.LogInfo($"Mail View: all of {folder.Name} read - {_loaded.Count} message(s), {RowCount} row(s) - in {_readClock?.ElapsedMilliseconds ?? 0L} ms.");
        }

        /// <summary>The rows that are mail — the spacer at the end doesn't count.</summary>
        private int RowCount => _rows.Count > 0 && _rows[_rows.Count - 1].IsSpacer ? _rows.Count - 1 : _rows.Count;

        /// <summary>
        /// Puts the spacer at the end of the list while more of the folder is to be
        /// read, sized for what's left, and takes it away when there's none.
        /// </summary>
        private void PlaceSpacer()
        {
            bool placed = _rows.Count > 0 && ReferenceEquals(_rows[_rows.Count - 1], _spacer);
            // The spacer is taken off when there's nothing more to read, when a search holds the
            // list, or when no folder is open, so the scroll bar then covers only the real rows.
            if (!_hasMore || _searchShowing || _selectedFolder == null)
            {
                if (placed) _rows.RemoveAt(_rows.Count - 1);
                return;
            }

            _spacer = _spacer ?? MailRowViewModel.Spacer(this);
            // This is clamped at zero because the count can fall behind what's loaded, for example
            // after AdjustCount or when messages arrive between reads.
            int left = Math.Max(0, _selectedFolder.Total - _loaded.Count);
            // Rows per message so far, so conversations aren't given a row per message.
            double perMessage = _loaded.Count == 0 ? 1.0 : Math.Min(1.0, (double)RowCount / _loaded.Count);
            // For example, a Total of 1,000 with 500 loaded and 0.4 rows per message gives 500 ×
            // 0.4 × 57 = 11,400 px. The height is never less than one row, so the spacer is still
            // there to scroll onto.
            _spacer.SpacerHeight = Math.Max(RowHeightGuess, left * perMessage * RowHeightGuess);
            _spacer.SpacerText = "Reading the rest of " + Title + "…";
            // An existing spacer is resized in place rather than removed and added again, so the
            // list doesn't jump.
            if (placed) return;
            _rows.Add(_spacer);
            MyPA.Logger.LogInfo($"Mail View: room kept for {left} more message(s) of {_selectedFolder.Total}: {_spacer.SpacerHeight:0} px after {RowCount} row(s).");
        }

        /// <summary>
        /// The list says which rows are on screen: more of the folder is asked for as
        /// its end comes near, and the previews of the rows around them are read.
        /// </summary>
        public async void ShowingRows(int first, int last)
        {
            var folder = _selectedFolder;
            // More is asked for once the last row on screen is within 150 rows of the end. For
            // example, with 500 rows loaded, showing row 350 triggers the next page.
            if (folder != null && !_searchShowing && _hasMore && last + ReadAheadRows >= RowCount) ReadOn();
            if (folder == null || _searchShowing || _sources.Previews == null) return;

            var wanted = new List<MailRow>();
            // 40 rows either side of what's on screen are included, clamped to the list's bounds.
            for (int i = Math.Max(0, first - PreviewMargin); i <= Math.Min(_rows.Count - 1, last + PreviewMargin); i++)
            {
                var message = _rows[i].Message;
                // _previewAsked.Add is false for a message already asked for, so scrolling back
                // and forth never asks for the same preview twice.
                if (message != null && message.PreviewPending && _previewAsked.Add(message)) wanted.Add(message);
            }
            if (wanted.Count == 0) return;

            int generation = _folderGeneration;
            // The wanted messages are grouped by their place in the folder into windows of at most
            // 400 rows, so one pass can read several nearby previews.
            var windows = MailPaging.Windows(wanted.Select(m => m.When), PlaceInFolder, PreviewWindowRows);
            var clock = Stopwatch.StartNew();
            var previews = await Read(ct => _sources.Previews(folder, windows, ct), "Reading previews");
            if (generation != _folderGeneration) return;
            // A null result means the read failed. The messages are let go from _previewAsked so a
            // later scroll asks for them again.
            if (previews == null)
            {
                // Asked for again the next time they're on screen.
                foreach (var message in wanted) _previewAsked.Remove(message);
                return;
            }

            var written = new HashSet<MailRow>();
            // All of _loaded is searched, not just the wanted messages, because a window can
            // return previews for loaded messages that weren't asked for.
            foreach (var message in _loaded)
            {
                if (message.PreviewPending && previews.TryGetValue(message.EntryId, out string preview))
                {
                    // A null preview is stored as empty, so the row stops waiting for it.
                    message.Preview = preview ?? string.Empty;
                    message.PreviewPending = false;
                    written.Add(message);
                }
            }
            // A message that was asked for but had no preview returned is still marked done, so it
            // isn't asked for again on every scroll.
            foreach (var message in wanted) message.PreviewPending = false;
            foreach (var row in _rows)
                if (row.Message != null && written.Contains(row.Message)) row.RefreshPreview();
            MyPA.Logger.LogInfo($"Mail View: {written.Count} preview(s) for {wanted.Count} row(s) wanted, in {windows.Count} window(s), {clock.ElapsedMilliseconds} ms.");
        }

        /// <summary>How many loaded messages are newer than <paramref name="when"/> — the loaded list runs newest first.</summary>
        private int PlaceInFolder(DateTime when)
        {
            // This is a binary search over _loaded, which must stay sorted newest first. For
            // example, with times 10:00, 09:00, 08:00 and a "when" of 09:00, the result is 1: only
            // the 10:00 message is newer.
            int low = 0, high = _loaded.Count;
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (_loaded[mid].When > when) low = mid + 1;
                else high = mid;
            }
            return low;
        }

        public Visibility ListLoadingVisibility => _isLoading && RowCount == 0 ? Visibility.Visible : Visibility.Collapsed;

        public string LoadingText => _searchShowing ? "Searching…" : "Reading " + Title + "…";

        public Visibility EmptyListVisibility => !_isLoading && RowCount == 0 ? Visibility.Visible : Visibility.Collapsed;

        public string EmptyListText => _searchShowing
            ? "Nothing found. Try fewer words, or take a filter off."
            : _show.Value != MailShowFilter.All ? "Nothing in this folder matches the Show filter." : "Nothing here";

        /// <summary>Adds a page's new messages to the list: into their conversations, or as rows at the end.</summary>
        private void ApplyPage(IReadOnlyList<MailRow> fresh)
        {
            var clock = Stopwatch.StartNew();
            int before = RowCount;
            foreach (var group in _showConversations ? MailConversations.Group(fresh) : MailConversations.Singles(fresh))
            {
                // In conversation view, a message whose thread already has a row joins that row
                // instead of making a second one.
                if (_showConversations && _byThread.TryGetValue(group.Key, out var existing))
                {
                    existing.Merge(group.Messages);
                    continue;
                }
                var row = MailRowViewModel.ForConversation(group, _selectedFolder, this);
                if (!Passes(row)) continue;
                _byThread[group.Key] = row;
                // New rows go in at RowCount, which is just before the spacer, so the spacer stays
                // last.
                _rows.Insert(RowCount, row);
            }
            // The first row that arrives is selected only when nothing is selected yet. A later
            // page never moves the reader's choice.
            if (_selectedRow == null && RowCount > 0) SelectedRow = _rows[0];
            MyPA.Logger.LogInfo($"Mail View: a page of {fresh.Count} message(s) added {RowCount - before} row(s) to {RowCount} in {clock.ElapsedMilliseconds} ms.");
        }

        /// <summary>Builds the list again from what's loaded, keeping the selected thread where it can.</summary>
        private void ReplaceRows()
        {
            // _byThread is rebuilt along with the rows, so it only ever maps keys to rows that are
            // on screen.
            _byThread.Clear();
            var rows = new ObservableCollection<MailRowViewModel>();
            foreach (var group in _showConversations ? MailConversations.Group(_loaded) : MailConversations.Singles(_loaded))
            {
                var row = MailRowViewModel.ForConversation(group, _selectedFolder, this);
                if (!Passes(row)) continue;
                _byThread[group.Key] = row;
                rows.Add(row);
            }
            // The selected thread is kept by its key, because the rebuilt rows are new objects. If
            // the thread is gone or filtered out, the first row is taken, or none.
            string keep = _selectedRow?.ThreadKey;
            Rows = rows;
            SelectedRow = rows.FirstOrDefault(r => r.ThreadKey == keep) ?? rows.FirstOrDefault();
            PlaceSpacer();
            OnPropertyChanged(nameof(ListLoadingVisibility));
            OnPropertyChanged(nameof(EmptyListVisibility));
            OnPropertyChanged(nameof(EmptyListText));
            ListReplaced?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Whether the row gets through <see cref="Show"/>.</summary>
        private bool Passes(MailRowViewModel row)
        {
            var messages = row.Conversation.Messages;
            switch (_show.Value)
            {
                case MailShowFilter.Unread:
                    return messages.Any(m => m.IsUnread);
                case MailShowFilter.Attachments:
                    return messages.Any(m => m.HasAttachments);
                case MailShowFilter.TasksAndLinks:
                    return messages.Any(m => m.IsFlagged || !string.IsNullOrEmpty(m.LinkedTaskKey) || !string.IsNullOrEmpty(m.LinkedAppointmentKey));
                default:
                    return true;
            }
        }

        /// <summary>
        /// Whether the Sweep view stands in for the mail list; leaving it re-reads
        /// the Inbox it was holding back.
        /// </summary>
        public bool SweepShowing
        {
            get => _sweepShowing;
            set
            {
                if (_sweepShowing == value) return;
                _sweepShowing = value;
                RaiseSweep();
                // Only leaving Sweep triggers a read. Turning it on just hides the list.
                if (value) return;

                // To a plain folder: what the sweep was holding back is now read
                // (SPEC §29.3.7).
                if (_selectedFolder?.Kind == MailFolderKind.Inbox && !_searchShowing && !_attachmentsShowing)
                    LoadFirstPageAsync();
                else ShownRowsWanted?.Invoke(this, EventArgs.Empty);
            }
        }
        private bool _sweepShowing;

        /// <summary>Not <see cref="SweepShowing"/>, spelled only where the label binds.</summary>
        public bool AllMailShowing => !_sweepShowing;

        /// <summary>
        /// The reading pane gives over to a composer sitting in its place
        /// (SPEC §29.4.9).
        /// </summary>
        public bool WritingInPane
        {
            get => _writingInPane;
            set
            {
                if (_writingInPane == value) return;
                _writingInPane = value;
                OnPropertyChanged(nameof(ReadingHostVisibility));
                OnPropertyChanged(nameof(SweepPaneVisibility));
            }
        }
        private bool _writingInPane;

        public Visibility ReadingHostVisibility =>
            MailListVisibility == Visibility.Visible || (_writingInPane && !_attachmentsShowing)
                ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The pane the Sweep button puts up over the folder (SPEC §29.3.9), unless a
        /// message is being written in its place.
        /// </summary>
        public Visibility SweepPaneVisibility =>
            SweepVisibility == Visibility.Visible && !_writingInPane
                ? Visibility.Visible : Visibility.Collapsed;

        public Visibility SweepVisibility =>
            _sweepShowing && !_attachmentsShowing && !_searchShowing ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Whether the opened folder is the Inbox — Sweep's own home folder
        /// (SPEC §29.3.9.1).
        /// </summary>
        public bool IsInboxOpen => !_searchShowing && !_attachmentsShowing
                                   && _selectedFolder?.Kind == MailFolderKind.Inbox;
        public Visibility InboxSwitchVisibility =>
            IsInboxOpen ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The count inside the Sweep button (SPEC §29.3.3); empty while there's
        /// no proposal to count.
        /// </summary>
        public string SweepCountText =>
            _sweepCount > 0 ? _sweepCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;

        /// <summary>
        /// How many there are in the Inbox, for the Sweep switch (SPEC §29.3.3).
        /// </summary>
        public string InboxTotalText =>
            (_selectedFolder?.Kind == MailFolderKind.Inbox
                ? _selectedFolder.Total : 0).ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

        public void SetSweepCount(int count)
        {
            if (_sweepCount == count) return;
            _sweepCount = count;
            OnPropertyChanged(nameof(SweepCountText));
            OnPropertyChanged(nameof(BandText));
            OnPropertyChanged(nameof(BandVisibility));
            RebuildFolderButtons();
        }

        /// <summary>
        /// A ribbon asks for one of the two panels this tab's group switches
        /// between (SPEC §29.3.9.1).
        /// </summary>
        public void RequestSweepView(bool sweep) => SweepViewRequested?.Invoke(this, sweep);
        public event EventHandler<bool> SweepViewRequested;

        /// <summary>Raised when the reader opens a folder.</summary>
        public event EventHandler<MailFolderInfo> FolderOpened;

        /// <summary>
        /// The other mailbox's Sweep asks for its folder to be shown — in the same
        /// window, never a second one (SPEC §29.3.11.5): the mailbox's owner first, so
        /// there is a folder list to look the named one up in.
        /// </summary>
        public void ShowSweepFolder(string accountEntryId, string folderEntryId)
        {
            if (string.IsNullOrEmpty(folderEntryId)) return;

            var account = Accounts.FirstOrDefault(a => string.Equals(a.EntryId, accountEntryId, StringComparison.OrdinalIgnoreCase));
            // Another account's folder needs that account's folder list first. The id waits in
            // _pendingFolderId until LoadFoldersAsync picks it.
            if (account != null && !ReferenceEquals(account, _selectedAccount))
            {
                _pendingFolderId = folderEntryId;
                SelectedAccount = account;
                return;
            }

            // The folder is already on screen as plain mail, so it is not reopened.
            if (string.Equals(_selectedFolder?.EntryId, folderEntryId, StringComparison.OrdinalIgnoreCase)
                && !_searchShowing && !_attachmentsShowing) return;

            var folder = _folders.FirstOrDefault(f => string.Equals(f.EntryId, folderEntryId, StringComparison.OrdinalIgnoreCase));
            // The folder isn't listed yet, so the id is kept for the next folder list.
            if (folder == null) { _pendingFolderId = folderEntryId; return; }
            OpenQuietly(folder);
        }

        /// <summary>
        /// Opens a folder without a FolderOpened (SPEC §29.3.11.5).
        /// </summary>
        private void OpenQuietly(MailFolderInfo folder)
        {
            _quietOpen = true;
            // The flag is reset in finally, so an exception in OpenFolder can't leave every later
            // open silent.
            try { OpenFolder(folder); }
            finally { _quietOpen = false; }
        }
        private bool _quietOpen;

        private void RaiseFolderOpened(MailFolderInfo folder)
        {
            if (!_quietOpen) FolderOpened?.Invoke(this, folder);
        }

        private string _pendingFolderId;

        /// <summary>The folder asked for, or the one kept, or the Inbox, Drafts, or the first.</summary>
        private MailFolderInfo FirstFolderOf(IReadOnlyList<MailFolderInfo> folders, string keep)
        {
            string pending = _pendingFolderId;
            // A pending request is used once. If the folder isn't there, the kept folder, the
            // Inbox, Drafts or the first folder is used instead, in that order.
            _pendingFolderId = null;
            return (pending != null
                       ? folders.FirstOrDefault(f => string.Equals(f.EntryId, pending, StringComparison.OrdinalIgnoreCase))
                       : null)
                ?? (keep != null
                    ? folders.FirstOrDefault(f => string.Equals(f.EntryId, keep, StringComparison.OrdinalIgnoreCase))
                    : null)
                ?? folders.FirstOrDefault(f => f.Kind == MailFolderKind.Inbox)
                ?? folders.FirstOrDefault(f => f.Kind == MailFolderKind.Drafts)
                ?? folders.FirstOrDefault();
        }

        private void RaiseSweep()
        {
            OnPropertyChanged(nameof(SweepShowing));
            OnPropertyChanged(nameof(AllMailShowing));
            OnPropertyChanged(nameof(SweepVisibility));
            OnPropertyChanged(nameof(MailListVisibility));
            OnPropertyChanged(nameof(ReadingHostVisibility));
            OnPropertyChanged(nameof(SweepPaneVisibility));
            OnPropertyChanged(nameof(IsInboxOpen));
            OnPropertyChanged(nameof(InboxSwitchVisibility));
            OnPropertyChanged(nameof(InboxTotalText));
        }

        /// <summary>What the folder list shows instead while the attachments view is up (SPEC §29.3.5.8).</summary>
        public MailAttachmentsViewModel Files { get; }

        private bool _attachmentsShowing;
        private string _selectAfterLoad;

        public bool AttachmentsShowing => _attachmentsShowing;
        public Visibility AttachmentsVisibility => _attachmentsShowing ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ColumnsVisibility => _attachmentsShowing ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>Folders, rows and reading pane — gone while either tool's view is showing (SPEC §29.3.5.8).</summary>
        public Visibility MailListVisibility =>
            _attachmentsShowing || (_sweepShowing && !_searchShowing)
                ? Visibility.Collapsed : Visibility.Visible;

        public void ToggleAttachments()
        {
            if (_attachmentsShowing) { HideAttachments(); return; }

            // Each tool asks something different, so neither one's text carries over
            // into the other's box (SPEC §29.3.5.9).
            ResetSearchState();
            LeaveSearch();

            _attachmentsShowing = true;
            RaiseAttachments();
            Files.LoadAsync(_selectedAccount?.EntryId, _folders, false);
        }

        /// <summary>
        /// Hides the attachments view, taking its search text with it
        /// (SPEC §29.3.13.9.3).
        /// </summary>
        private void HideAttachments()
        {
            if (!_attachmentsShowing) return;
            _attachmentsShowing = false;
            Files.Text = string.Empty;
            // The shared box is emptied only when it has text, so it doesn't raise needless
            // property changes.
            if (_searchText.Length > 0) ResetSearchState();
            RaiseAttachments();
        }

        /// <summary>
        /// The hint behind the search box (SPEC §29.3.13.8.2).
        /// </summary>
        public string SearchHintText => _attachmentsShowing
            ? "Search attachments: file names, senders and subjects"
            : "Search mail: words, people, or from: to: has:attachment is:unread in: when:";

        private void RaiseAttachments()
        {
            OnPropertyChanged(nameof(SearchHintText));
            OnPropertyChanged(nameof(AttachmentsShowing));
            OnPropertyChanged(nameof(AttachmentsVisibility));
            OnPropertyChanged(nameof(SweepVisibility));
            OnPropertyChanged(nameof(MailListVisibility));
            OnPropertyChanged(nameof(ReadingHostVisibility));
            OnPropertyChanged(nameof(SweepPaneVisibility));
            OnPropertyChanged(nameof(ColumnsVisibility));
            RebuildFolderButtons();
        }

        /// <summary>
        /// Opens a message out of the attachments view and selects it once its
        /// folder's page arrives (SPEC §29.3.5.7).
        /// </summary>
        public void GoToMessage(MailRow message)
        {
            var folder = FolderOf(message);
            // Without a known folder there's nowhere to open. The message id waits in
            // _selectAfterLoad until SelectAskedFor runs on the first page.
            if (message == null || folder == null) return;
            _selectAfterLoad = message.EntryId;
            OpenFolder(folder);
        }

        private void SelectAskedFor()
        {
            if (_selectAfterLoad == null) return;
            var row = _rows.FirstOrDefault(r => r.Conversation.Messages.Any(
                m => string.Equals(m.EntryId, _selectAfterLoad, StringComparison.OrdinalIgnoreCase)));
            // The request is cleared even when the message isn't on the first page, so a later
            // page doesn't jump the selection.
            _selectAfterLoad = null;
            if (row != null) SelectedRow = row;
        }

        // --- search (SPEC §29.3.13) ---

        private bool _searchShowing;
        private int _searchGeneration;
        private DispatcherTimer _searchDelay;
        private CancellationTokenSource _searchCancel;

        public string SearchText
        {
            get => _searchText;
            set
            {
                string text = value ?? string.Empty;
                if (text == _searchText) return;

                // The attachments view shares the box but not the search: its own
                // filter reads the text as it stands (SPEC §29.3.13.3).
                if (_attachmentsShowing)
                {
                    _searchText = text;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(SearchHintVisibility));
                    OnPropertyChanged(nameof(ClearSearchVisibility));
                    Files.Text = text;
                    return;
                }

                // Filters typed into the box are taken out of the words and into the query.
                string before = MailQueryParser.Format(_query);
                // Absorb takes filter tokens out of the text and into _query. What's left is only
                // the words.
                text = MailQueryParser.Absorb(text, _query, true);
                bool filtersChanged = MailQueryParser.Format(_query) != before;
                if (filtersChanged) { ResolvePerson(); RaiseFilters(); }

                _searchText = text;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SearchHintVisibility));
                OnPropertyChanged(nameof(ClearSearchVisibility));
                RefreshSuggestions();
                ScheduleSearch();
            }
        }
        private string _searchText = string.Empty;
        private MailQuery _query = new MailQuery();

        public Visibility SearchHintVisibility => _searchText.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ClearSearchVisibility => _searchText.Length > 0 || !_query.IsEmpty ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>The query as it stands — the words box and every filter (SPEC §29.3.13.4.3).</summary>
        public MailQuery EffectiveQuery
        {
            get
            {
                // The query is cloned, so adding the words never writes them into _query.
                var q = _query.Clone();
                q.Words = _searchText.Trim();
                return q;
            }
        }

        public ObservableCollection<MailSuggestion> Suggestions { get; } = new ObservableCollection<MailSuggestion>();

        // --- pinned searches (SPEC §29.3.13.7.3) ---

        public ObservableCollection<MailSearchButton> PinnedSearches { get; } = new ObservableCollection<MailSearchButton>();

        /// <summary>A search is on, rather than the folder — no pin to toggle for a folder.</summary>
        public bool IsSearchShowing => _searchShowing;

        /// <summary>Searches now, rather than waiting out the typing pause — Enter's case.</summary>
        public void SearchNow()
        {
            if (_attachmentsShowing) return;
            _searchDelay?.Stop();
            RunSearchAsync(remember: true);
        }

        /// <summary>Clear, or Escape: the box and the screen back to the folder.</summary>
        public void ClearSearch()
        {
            if (_attachmentsShowing) { SetWords(string.Empty); Files.Text = string.Empty; return; }
            ResetSearchState();
            LeaveSearch();
        }

        /// <summary>Loads a saved search's words and filters into the box and searches at once (SPEC §29.3.13.7.2).</summary>
        public void LoadQuery(string text)
        {
            var parsed = MailQueryParser.Parse(text);
            // The words go into the box and are blanked in the stored query, so they are held in
            // one place only.
            _searchText = parsed.Words ?? string.Empty;
            parsed.Words = string.Empty;
            _query = parsed;
            ResolvePerson();
            RaiseFilters();
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(SearchHintVisibility));
            OnPropertyChanged(nameof(ClearSearchVisibility));
            SearchNow();
        }

        private void ScheduleSearch()
        {
            // The timer is made once and restarted on every keystroke, so a search runs only after
            // 350 ms without typing.
            _searchDelay ??= new DispatcherTimer(SearchPause, DispatcherPriority.Input, (s, e) =>
            {
                ((DispatcherTimer)s).Stop();
                RunSearchAsync(remember: false);
            }, _dispatcher);
            _searchDelay.Stop();
            _searchDelay.Start();
        }

        /// <summary>Nothing remembers what it could do next, or means it any more (SPEC §29.3.13.5.10, §29.3.13.7.4).</summary>
        private void ResetSearchState()
        {
            _searchDelay?.Stop();
            _searchCancel?.Cancel();
            _query = new MailQuery();
            _searchText = string.Empty;
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(SearchHintVisibility));
            OnPropertyChanged(nameof(ClearSearchVisibility));
            RaiseFilters();
            Suggestions.Clear();
        }

        /// <summary>
        /// Searches the account's folders for the query (SPEC §29.3.13.5.2); an
        /// empty query goes back to the folder.
        /// </summary>
        private async Task RunSearchAsync(bool remember)
        {
            var query = EffectiveQuery;
            var account = _selectedAccount;
            if (account == null) return;

            // An empty query, with no words and no filters, returns to the folder instead of
            // searching.
            if (query.IsEmpty) { LeaveSearch(); return; }

            _searchCancel?.Cancel();
            _searchCancel = new CancellationTokenSource();
            var cancel = _searchCancel.Token;
            int generation = ++_searchGeneration;
            // The folder list is captured now, so a refresh during the search can't change what's
            // searched.
            var folders = _folders;

            IsLoading = true;
            Status = "Searching…";
            Searching = true;
            var found = await Read(ct => _sources.Search?.Invoke(account.EntryId, folders, query, cancel), "Searching mail");
            var results = found ?? Array.Empty<MailRow>();

            // A later search has taken this one's place: its own busy flag keeps
            // showing until it lands (SPEC §29.3.13.7.6).
            if (generation == _searchGeneration) Searching = false;
            // A result is dropped if a newer search started or this one was cancelled by a reset.
            if (generation != _searchGeneration || cancel.IsCancellationRequested) return;
            IsLoading = false;

            ShowResults(results, query);
            if (remember) Remember(query);
        }

        /// <summary>
        /// Whether a search is still on the way (SPEC §29.3.13.6).
        /// </summary>
        public bool Searching
        {
            get => _searching;
            private set
            {
                if (_searching == value) return;
                _searching = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(SearchingVisibility));
            }
        }
        private bool _searching;

        public Visibility SearchingVisibility => _searching ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Shows what a search found, the three closest at the top in their own
        /// section (SPEC §29.3.13.5.8).
        /// </summary>
        private void ShowResults(IReadOnlyList<MailRow> found, MailQuery query)
        {
            bool newSearch = !_searchShowing;
            _searchShowing = true;
            _resultCount = found.Count;

            // The top three come first, and the rest follow in the order they were found, without
            // repeating the top ones.
            var top = MailSearch.TopResults(found, query, 3);
            var topIds = new HashSet<MailRow>(top);
            var rows = new ObservableCollection<MailRowViewModel>();
            foreach (var message in top.Concat(found.Where(m => !topIds.Contains(m))))
            {
                var folder = FolderOf(message);
                // Each result is its own one-message row, never grouped into a conversation.
                var row = MailRowViewModel.ForConversation(
                    new MailConversation(message.EntryId, new[] { message }), folder, this);
                row.FolderNote = folder == null ? null : MailSearch.ShortName(folder);
                rows.Add(row);
            }
            if (top.Count > 0)
            {
                rows[0].SectionHeader = "Top results";
                // The "All results" header only appears when there are results past the top ones.
                if (rows.Count > top.Count) rows[top.Count].SectionHeader = "All results";
            }

            // The folder's thread map and expanded threads are cleared because the search rows
            // replace them.
            _byThread.Clear();
            _expanded.Clear();
            Rows = rows;
            SelectedRow = rows.FirstOrDefault();

            Status = found.Count == 0
                ? null
                : found.Count >= 300
                    ? $"The newest {300} are shown. Add a word or a filter to narrow it."
                    : null;
            RaiseListHeader();
            if (newSearch) RebuildFolderButtons();
            ListReplaced?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>What was loaded comes back, where there was something loaded (SPEC §29.3.13.5.16).</summary>
        private void LeaveSearch()
        {
            // The generation is bumped even when no search is showing, so one still in flight
            // can't bring its results up after the reader has left.
            _searchGeneration++;
            Searching = false;
            if (!_searchShowing) return;
            _searchShowing = false;
            IsLoading = false;

            // The folder's own "everything" line comes back, worked out the same way as after a
            // page.
            Status = _hasMore || _loaded.Count == 0 ? null : "That's everything in " + Title + ".";
            ReplaceRows();
            RaiseListHeader();
            RebuildFolderButtons();
        }

        /// <summary>
        /// A folder opened while a search was on is a folder chosen over it, so the
        /// search is over (SPEC §29.3.13.5.15).
        /// </summary>
        private void EndSearchForFolder()
        {
            // This does nothing when there's no search and no query or text, so opening a folder
            // doesn't raise needless changes.
            if (!_searchShowing && _query.IsEmpty && _searchText.Length == 0) return;
            ResetSearchState();
            _searchShowing = false;
            _searchGeneration++;
            RaiseListHeader();
        }

        private void RaiseListHeader()
        {
            OnPropertyChanged(nameof(IsSearchShowing));
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(CountText));
            OnPropertyChanged(nameof(BandText));
            OnPropertyChanged(nameof(BandVisibility));
            OnPropertyChanged(nameof(CanPinSelected));
            OnPropertyChanged(nameof(FolderPinVisibility));
            OnPropertyChanged(nameof(SearchPinVisibility));
            OnPropertyChanged(nameof(IsSearchPinned));
            OnPropertyChanged(nameof(EmptyListVisibility));
            OnPropertyChanged(nameof(EmptyListText));
            RaiseActionState();
        }

        private string SearchCountText =>
            _resultCount == 1 ? "1 result" : $"{_resultCount.ToString("N0", CultureInfo.CurrentCulture)} results";
        private int _resultCount;

        /// <summary>The folder a row lives in, whether it was loaded from there or from elsewhere in the store.</summary>
        internal MailFolderInfo FolderOf(MailRow message) =>
            message == null ? null
                : _folders.FirstOrDefault(f => string.Equals(f.EntryId, message.FolderEntryId, StringComparison.OrdinalIgnoreCase));

        // --- the filters (SPEC §29.3.13.4) ---

        /// <summary>
        /// A typed name with no addresses behind it goes looking for the person it
        /// names, and takes the first match's name and addresses.
        /// </summary>
        private void ResolvePerson()
        {
            // Only a person given by name with no addresses is looked up. A person already
            // resolved is left alone.
            if (!_query.HasPerson || _query.PersonAddresses.Count > 0 || string.IsNullOrWhiteSpace(_query.PersonName)) return;

            var match = ContactSearch.Suggest(Book, _query.PersonName, null, 1).FirstOrDefault();
            if (match == null) return;
            _query.PersonName = match.DisplayName;
            _query.PersonAddresses = match.Addresses.ToList();
        }

        /// <summary>Chosen from the suggestions, or asked for by the person's own action (SPEC §29.3.15).</summary>
        public void SearchPerson(Contact person, MailPersonRole role = MailPersonRole.With)
        {
            if (person == null) return;
            _query.PersonName = person.DisplayName;
            _query.PersonAddresses = person.Addresses.ToList();
            _query.PersonRole = role;
            AfterFilterChange();
        }

        public string PersonFilterText => _query.HasPerson
            ? $"{(_query.PersonRole == MailPersonRole.From ? "From " : _query.PersonRole == MailPersonRole.To ? "To " : "With ")}{_query.PersonName ?? _query.PersonAddresses.FirstOrDefault()}"
            : "Person";
        public bool PersonFilterActive => _query.HasPerson;

        public bool HasAttachmentActive => _query.HasAttachment;
        public bool UnreadActive => _query.Unread;
        public bool OnBoardActive => _query.OnBoard;
        public string WhenFilterText
        {
            get
            {
                if (_query.After != null || _query.Before != null)
                {
                    string after = _query.After is { } a ? a.ToString("d MMM", CultureInfo.CurrentCulture) : null;
                    string before = _query.Before is { } b ? b.ToString("d MMM", CultureInfo.CurrentCulture) : null;
                    return after != null && before != null ? $"{after} – {before}" : after != null ? $"After {after}" : $"Before {before}";
                }
                return _query.When switch
                {
                    MailWhen.Today => "Today",
                    MailWhen.ThisWeek => "This week",
                    MailWhen.ThisMonth => "This month",
                    MailWhen.ThisYear => "This year",
                    _ => "When"
                };
            }
        }
        public bool WhenFilterActive => _query.When != MailWhen.Any || _query.After != null || _query.Before != null;

        /// <summary>
        /// The Folder filter's label (SPEC §29.3.13.4.5).
        /// </summary>
        public string FolderFilterText => string.IsNullOrWhiteSpace(_query.Folder) ? "Folder" : $"In {_query.Folder}";
        public bool FolderFilterActive => !string.IsNullOrWhiteSpace(_query.Folder);

        /// <summary>"Not found? All mail": a search held to a folder can take the folder off and search all your mail — every folder but junk and deleted.</summary>
        public bool CanSearchArchiveNow => FolderFilterActive;
        public System.Windows.Input.ICommand SearchArchiveNowCommand => _searchArchiveNow ??= new PlannerAddIn.UI.RelayCommand(_ => SetFilter(q => q.Folder = null));
        private System.Windows.Input.ICommand _searchArchiveNow;

        public string CategoryFilterText => string.IsNullOrWhiteSpace(_query.Category) ? "Category" : _query.Category;
        public bool CategoryFilterActive => !string.IsNullOrWhiteSpace(_query.Category);

        public void SetFilter(Action<MailQuery> change)
        {
            change?.Invoke(_query);
            AfterFilterChange();
        }

        private void AfterFilterChange()
        {
            RaiseFilters();
            OnPropertyChanged(nameof(ClearSearchVisibility));
            SearchNow();
        }

        private void RaiseFilters()
        {
            foreach (var p in new[] { nameof(PersonFilterText), nameof(PersonFilterActive), nameof(HasAttachmentActive),
                                      nameof(UnreadActive), nameof(OnBoardActive), nameof(WhenFilterText), nameof(WhenFilterActive),
                                      nameof(FolderFilterText), nameof(FolderFilterActive),
                                      nameof(CategoryFilterText), nameof(CategoryFilterActive) })
                OnPropertyChanged(p);
            OnPropertyChanged(nameof(CanSearchArchiveNow));
        }

        // --- suggestions (SPEC §29.3.13.8) ---

        /// <summary>What's offered while the cursor's in the token being typed now.</summary>
        public void RefreshSuggestions()
        {
            Suggestions.Clear();
            if (_attachmentsShowing) return;

            string text = _searchText.Trim();
            // Only the last word typed counts for suggestions. People and subjects need at least
            // two characters and no colon, so a filter token being typed offers only recent
            // searches.
            string last = text.Split(' ').LastOrDefault() ?? string.Empty;

            var groups = new List<MailSuggestion>();

            // People from the address book, then subjects from whatever's loaded
            // (SPEC §29.3.13.8.5).
            if (last.Length >= 2 && last.IndexOf(':') < 0)
            {
                foreach (var person in ContactSearch.Suggest(Book, last, null, 4))
                    groups.Add(new MailSuggestion("People", "\uE77B", $"Everything with {person.DisplayName}",
                        person.PrimaryAddress, () => { _searchText = DropLastWord(_searchText); OnPropertyChanged(nameof(SearchText)); SearchPerson(person); }));

                // Subjects come from the loaded messages and the rows on screen, so search results
                // count too. Distinct drops case-only repeats.
                var subjects = _loaded
                    .Concat(_rows.Select(r => r.Message).Where(m => m != null))
                    .Select(m => StripPrefixes(m.Subject)).Where(s => s.Length > 0 && s.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase).Take(3);
                foreach (var subject in subjects)
                    groups.Add(new MailSuggestion("Subjects", "\uE8BD", subject, null, () => { SetWords(subject); SearchNow(); }));
            }

            // Saved searches that could match (SPEC §29.3.13.8.4) — per mailbox, from its own
            // list rather than a shared one (SPEC §29.3.13.7.3).
            foreach (var recent in MailSavedSearches.For(Setting.Default.MailViewRecentSearches, _selectedAccount?.EntryId).Where(q => text.Length == 0 || q.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).Take(4))
                groups.Add(new MailSuggestion("Recent searches", "\uE81C", recent, null, () => LoadQuery(recent)));

            // A blank box still offers the filters, so there's something to start from.
            if (text.Length == 0)
            {
                groups.Add(new MailSuggestion("Filters", "\uE723", "Has attachment", "has:attachment", () => SetFilter(q => q.HasAttachment = true)));
                groups.Add(new MailSuggestion("Filters", "\uE715", "Unread", "is:unread", () => SetFilter(q => q.Unread = true)));
                groups.Add(new MailSuggestion("Filters", "\uE7C1", "On the board", "is:task", () => SetFilter(q => q.OnBoard = true)));
                groups.Add(new MailSuggestion("Filters", "\uE787", "This week", "when:week", () => SetFilter(q => q.When = MailWhen.ThisWeek)));
            }

            // One heading per family, over its whole run of prompts (SPEC §29.4.4.7).
            string section = null;
            foreach (var suggestion in groups)
            {
                suggestion.StartsSection = suggestion.Section != section;
                section = suggestion.Section;
                Suggestions.Add(suggestion);
            }
        }

        private void SetWords(string words)
        {
            _searchText = words ?? string.Empty;
            OnPropertyChanged(nameof(SearchText));
            OnPropertyChanged(nameof(SearchHintVisibility));
            OnPropertyChanged(nameof(ClearSearchVisibility));
        }

        private static string DropLastWord(string text)
        {
            string trimmed = (text ?? string.Empty).TrimEnd();
            int cut = trimmed.LastIndexOf(' ');
            // The trailing space is kept, so typing can carry on after the name is dropped. For
            // example, "mail from jo" becomes "mail from ".
            return cut < 0 ? string.Empty : trimmed.Substring(0, cut + 1);
        }

        private static string StripPrefixes(string subject)
        {
            string s = (subject ?? string.Empty).Trim();
            while (true)
            {
                string lower = s.ToLowerInvariant();
                // This loops, so stacked prefixes all go. For example, "Re: Fwd: Plan" becomes
                // "Plan".
                string prefix = new[] { "re:", "fw:", "fwd:" }.FirstOrDefault(p => lower.StartsWith(p, StringComparison.Ordinal));
                if (prefix == null) return s;
                s = s.Substring(prefix.Length).Trim();
            }
        }

        /// <summary>The last search remembered, so the same one isn't saved twice in a row (SPEC §29.3.13.6).</summary>
        private string _rememberedQuery;
        private void Remember(MailQuery query)
        {
            string text = MailQueryParser.Format(query);
            // The same query run twice in a row is remembered once.
            if (string.IsNullOrWhiteSpace(text) || text == _rememberedQuery) return;
            _rememberedQuery = text;
            var s = Setting.Default;
            s.MailViewRecentSearches = MailSavedSearches.Remember(s.MailViewRecentSearches, _selectedAccount?.EntryId, text);
            s.Save();
        }

        /// <summary>Opening a result counts the search (SPEC §29.3.13.6).</summary>
        private void NoteResultOpened()
        {
            // Called only when a search is showing and the reader deliberately landed
            // on a row that isn't the list's first — which is what "opened a result"
            // means here (SPEC §29.3.13.6).
            if (_searchShowing) Remember(EffectiveQuery);
        }

        // --- pinning what a search found (SPEC §29.3.13.7.7) ---

        /// <summary>The folder's pin, or the search's while one's showing.</summary>
        public Visibility FolderPinVisibility => _searchShowing ? Visibility.Collapsed : Visibility.Visible;
        public Visibility SearchPinVisibility => _searchShowing ? Visibility.Visible : Visibility.Collapsed;
        public bool IsSearchPinned => _searchShowing
            && MailSavedSearches.Contains(Setting.Default.MailViewPinnedSearches, _selectedAccount?.EntryId, MailQueryParser.Format(EffectiveQuery));

        public void TogglePinSearch()
        {
            string text = MailQueryParser.Format(EffectiveQuery);
            if (string.IsNullOrWhiteSpace(text)) return;
            var s = Setting.Default;
            s.MailViewPinnedSearches = MailSavedSearches.Toggle(s.MailViewPinnedSearches, _selectedAccount?.EntryId, text);
            s.Save();
            RebuildFolderButtons();
            OnPropertyChanged(nameof(IsSearchPinned));
        }

        private void RebuildPinnedSearches()
        {
            PinnedSearches.Clear();
            string showing = _searchShowing ? MailQueryParser.Format(EffectiveQuery) : null;
            foreach (var text in MailSavedSearches.For(Setting.Default.MailViewPinnedSearches, _selectedAccount?.EntryId))
                PinnedSearches.Add(new MailSearchButton(text, Describe(MailQueryParser.Parse(text)),
                    string.Equals(text, showing, StringComparison.OrdinalIgnoreCase)));
        }

        private static string Describe(MailQuery query)
        {
            var parts = new List<string>();
            if (query.HasPerson) parts.Add(query.PersonName ?? query.PersonAddresses.FirstOrDefault());
            if (!string.IsNullOrWhiteSpace(query.Words)) parts.Add($"“{query.Words.Trim()}”");
            if (query.HasAttachment) parts.Add("attachments");
            if (query.Unread) parts.Add("unread");
            if (query.OnBoard) parts.Add("on the board");
            if (!string.IsNullOrWhiteSpace(query.Category)) parts.Add(query.Category);
            if (!string.IsNullOrWhiteSpace(query.Folder)) parts.Add($"in {query.Folder}");
            // At most three parts are shown. For example, a person, words, unread and a folder
            // shows only the first three.
            return parts.Count == 0 ? "Search" : string.Join(", ", parts.Take(3));
        }

        /// <summary>Asks the view for the rows it's showing, so their previews can be read (SPEC §29.3.13.5.2).</summary>
        public event EventHandler ShownRowsWanted;

        // --- row actions (SPEC §29.3.12) ---

        /// <summary>The move's recent targets, newest first (SPEC §29.3.12.5.3).</summary>
        private readonly List<string> _recentMoves = new List<string>();

        /// <summary>
        /// The kind of folder the reader is acting in: the open one, or in a search
        /// the selected result's own.
        /// </summary>
        public MailFolderKind OpenKind
        {
            get
            {
                // In a search, the selected result's own folder decides which actions apply.
                var folder = _searchShowing ? FolderOf(_selectedRow?.Message) : _selectedFolder;
                return folder?.Kind ?? MailFolderKind.Other;
            }
        }

        /// <summary>Deleted Items, Junk and Outbox, where mail isn't worked on.</summary>
        public bool IsLimitedFolder =>
            OpenKind == MailFolderKind.Deleted || OpenKind == MailFolderKind.Junk || OpenKind == MailFolderKind.Outbox;

        public bool IsDraftsFolder => OpenKind == MailFolderKind.Drafts;

        public bool IsDraft(MailRow row) => row != null && IsDraftsFolder
                                            && (string.IsNullOrEmpty(row.FolderEntryId)
                                                || string.Equals(row.FolderEntryId, _selectedFolder?.EntryId, StringComparison.OrdinalIgnoreCase));

        public Visibility WorkActionsVisibility => IsLimitedFolder || IsDraftsFolder ? Visibility.Collapsed : Visibility.Visible;

        public Visibility DraftActionsVisibility =>
            !IsDraftsFolder || (ReadingRow != null && !IsDraft(ReadingRow)) ? Visibility.Collapsed : Visibility.Visible;

        public Visibility JunkActionsVisibility => OpenKind == MailFolderKind.Junk ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DeletedActionsVisibility => OpenKind == MailFolderKind.Deleted ? Visibility.Visible : Visibility.Collapsed;
        public Visibility OutboxActionsVisibility => OpenKind == MailFolderKind.Outbox ? Visibility.Visible : Visibility.Collapsed;

        public string DeleteLabel => IsDraftsFolder ? "Discard"
            : OpenKind == MailFolderKind.Deleted ? "Delete permanently" : "Delete";

        public bool CanReply => !IsLimitedFolder && !IsDraftsFolder;

        public string ReadingTaskLabel => (ReadingRow?.IsFlagged ?? false) ? "On the board" : "Make Task";
        public string ReadingTaskGlyph => (ReadingRow?.IsFlagged ?? false) ? "\uE73E" : "\uE7C1";

        private void RaiseActionState()
        {
            OnPropertyChanged(nameof(ReadingTaskLabel));
            OnPropertyChanged(nameof(ReadingTaskGlyph));
            OnPropertyChanged(nameof(OpenKind));
            OnPropertyChanged(nameof(IsLimitedFolder));
            OnPropertyChanged(nameof(IsDraftsFolder));
            OnPropertyChanged(nameof(WorkActionsVisibility));
            OnPropertyChanged(nameof(DraftActionsVisibility));
            OnPropertyChanged(nameof(JunkActionsVisibility));
            OnPropertyChanged(nameof(DeletedActionsVisibility));
            OnPropertyChanged(nameof(OutboxActionsVisibility));
            OnPropertyChanged(nameof(DeleteLabel));
            OnPropertyChanged(nameof(CanReply));
        }

        // --- reading (SPEC §29.3.12.4) ---

        private DispatcherTimer _readTimer;
        private MailRow _onShow;

        private MailReadSettings ReadSettings => MailReadSettings.Read();

        private void ReadingChanged()
        {
            var previous = _onShow;
            var current = ReadingRow;
            _onShow = current;
            _readTimer?.Stop();

            // While the Sweep view is up, nothing is marked read from here (SPEC §29.3.9).
            if (_sweepShowing && !_searchShowing) return;

            var settings = ReadSettings;

            // Marked read when the reader moves on from it (SPEC §29.3.12.4.1).
            if (settings.Mode == MailMarkRead.OnSelectionChange && previous != null && !ReferenceEquals(previous, current) && previous.IsUnread)
                SetReadAsync(previous, read: true);

            if (settings.Mode != MailMarkRead.WhenViewed || current == null || !current.IsUnread) return;
            // A delay of zero marks the message read at once, without a timer.
            if (settings.Seconds == 0) { SetReadAsync(current, read: true); return; }

            if (_readTimer == null)
            {
                _readTimer = new DispatcherTimer(DispatcherPriority.Background);
                _readTimer.Tick += (s, e) =>
                {
                    _readTimer.Stop();
                    var row = ReadingRow;
                    // The timer only marks the message still on show, and only if it's still
                    // unread, so moving on cancels it.
                    if (row != null && ReferenceEquals(row, _onShow) && row.IsUnread) SetReadAsync(row, read: true);
                };
            }
            _readTimer.Interval = TimeSpan.FromSeconds(settings.Seconds);
            _readTimer.Start();
        }

        /// <summary>The toolbar's Read/Unread button, and the actions board's (SPEC §29.3.9).</summary>
        public Task MarkReadingAsync(bool read) => ReadingRow != null ? SetReadAsync(ReadingRow, read) : Task.CompletedTask;
        public bool ReadingIsUnread => ReadingRow?.IsUnread ?? false;

        private async Task SetReadAsync(MailRow message, bool read)
        {
            // Nothing is done when the message is already in the asked-for state.
            if (message == null || message.IsUnread == !read) return;
            // The row changes straight away. If Outlook refuses, it goes back below.
            message.IsUnread = !read;
            RefreshReadState(message);

            bool done = await Run(() => MyPA.Planner.Singleton?.SetMailRead(message.EntryId, message.StoreId, read) ?? false,
                                  read ? "Marking mail read" : "Marking mail unread");
            if (!done)
            {
                // Put back what Outlook still says, rather than leaving the folder's
                // count and the row's emphasis disagreeing (SPEC §29.3.12.10.10).
                message.IsUnread = read;
                RefreshReadState(message);
            }
        }

        private void RefreshReadState(MailRow message)
        {
            foreach (var row in _rows.Where(r => r.Conversation.Messages.Contains(message))) row.Refresh();
            OnPropertyChanged(nameof(ReadingIsUnread));
        }

        /// <summary>
        /// What's actually selected: the cursor's row when there's nothing more (SPEC §29.3.12.1),
        /// every selected conversation's messages when there is — the menu acts on this, and the
        /// reading pane still shows the cursor's message (SPEC §29.3.8.6.4).
        /// </summary>
        private IReadOnlyList<MailRowViewModel> _selection = Array.Empty<MailRowViewModel>();
        public IReadOnlyList<MailRowViewModel> Selection
        {
            get => _selection;
            set
            {
                // Null is treated as an empty selection, so Count is always safe to read.
                _selection = value ?? Array.Empty<MailRowViewModel>();
                OnPropertyChanged();
                OnPropertyChanged(nameof(SelectionBarVisibility));
                OnPropertyChanged(nameof(SelectionText));
            }
        }
        public Visibility SelectionBarVisibility => _selection.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        public string SelectionText => $"{_selection.Count} selected";

        /// <summary>The rows this action acts on: the selection when there is one, the cursor's row when not.</summary>
        public IReadOnlyList<MailRowViewModel> Targets =>
            _selection.Count > 1 ? _selection
                : _selectedRow != null ? new[] { _selectedRow } : Array.Empty<MailRowViewModel>();

        /// <summary>The move flyout's recently used folders, ahead of its own list (SPEC §29.3.12.5.3).</summary>
        public IReadOnlyList<MailFolderInfo> RecentMoveFolders => _recentMoves
            .Select(id => _folders.FirstOrDefault(f => string.Equals(f.EntryId, id, StringComparison.OrdinalIgnoreCase)))
            .Where(f => f != null).ToList();

        private int _sweepCount = -1;

        /// <summary>The most recent action's message, and its undo while it lasts (SPEC §29.3.12.8.5).</summary>
        private string _toast;
        private Func<Task> _undo;
        private DispatcherTimer _toastTimer;
        public string Toast
        {
            get => _toast;
            private set
            {
                _toast = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ToastVisibility));
                OnPropertyChanged(nameof(UndoVisibility));
            }
        }
        public Visibility ToastVisibility => string.IsNullOrEmpty(_toast) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility UndoVisibility => _undo == null ? Visibility.Collapsed : Visibility.Visible;

        private static readonly TimeSpan ToastLife = TimeSpan.FromSeconds(8);

        internal void Say(string text, Func<Task> undo = null)
        {
            _undo = undo;
            Toast = text;
            if (_toastTimer == null)
            {
                _toastTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = ToastLife };
                // When the message expires, its undo goes too.
                _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); _undo = null; Toast = null; };
            }
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>Drops the message and its undo — there's no stack (SPEC §29.3.12.5.5).</summary>
        private void ForgetToast()
        {
            _undo = null;
            _toastTimer?.Stop();
            if (_toast != null) Toast = null;
        }

        public async void Undo()
        {
            var undo = _undo;
            // The undo is taken off before it runs, so a second click can't run it again.
            _undo = null;
            _toastTimer?.Stop();
            Toast = null;
            if (undo != null) await undo();
        }

        /// <summary>Moves every selected row's messages to the folder (SPEC §29.3.12.5).</summary>
        public Task MoveAsync(MailFolderInfo target) => MoveAsync(target, verb: "Moved");

        private async Task MoveAsync(MailFolderInfo target, string verb)
        {
            var rows = Targets;
            if (target == null || rows.Count == 0) return;

            // The three most recent targets, newest first.
            _recentMoves.Remove(target.EntryId);
            _recentMoves.Insert(0, target.EntryId);
            if (_recentMoves.Count > 3) _recentMoves.RemoveAt(3);

            // Distinct keeps a message shared by two selected rows from being moved twice.
            var messages = rows.SelectMany(r => r.Messages).Distinct().ToList();
            var moved = await MoveMessagesAsync(messages, m => Planner.Singleton?.MoveMail(m.EntryId, m.StoreId, target.EntryId), "Moving mail");

            // A partial failure still shows "moved", with an undo for only the messages that went.
            if (moved.Count == 0) { Say("Those could not be moved. Try again, or move them in Outlook."); return; }
            Say($"{verb} {Counted(rows.Count)} to {new MailFolderButton(target, MailFolderButtonSize.Major, false, -1).Label}",
                undo: () => MoveBackAsync(moved));
        }

        /// <summary>Sends the rows to deleted items — or, in Drafts, throws the draft away (SPEC §29.3.12.6.7).</summary>
        public async Task DeleteAsync(Func<int, bool> confirmPermanent)
        {
            var rows = Targets;
            if (rows.Count == 0) return;
            var messages = rows.SelectMany(r => r.Messages).Distinct().ToList();

            // From Deleted Items the delete is permanent, once confirmed (SPEC §29.3.12.8.6).
            if (OpenKind == MailFolderKind.Deleted)
            {
                // Permanent deletion needs a confirmation. No confirmation, or no confirm
                // callback, means nothing is deleted.
                if (confirmPermanent == null || !confirmPermanent(messages.Count)) return;
                var gone = new List<MailRow>();
                foreach (var message in messages)
                {
                    if (await Run(() => Planner.Singleton?.DeleteMailPermanently(message.EntryId, message.StoreId) ?? false, "Deleting mail permanently"))
                        gone.Add(message);
                }
                RemoveMessages(gone);
                // Only the messages actually deleted lower their folder's count.
                foreach (var message in gone) AdjustCount(message.FolderEntryId, -1);
                Say(gone.Count == messages.Count ? $"Deleted {Counted(rows.Count)} permanently"
                                                 : "Some could not be deleted. Try again, or delete them in Outlook.");
                return;
            }

            var moved = await MoveMessagesAsync(messages, m => Planner.Singleton?.DeleteMail(m.EntryId, m.StoreId), "Deleting mail");

            if (moved.Count == 0) { Say("Those could not be deleted. Try again, or delete them in Outlook."); return; }
            Say($"{(IsDraftsFolder ? "Discarded" : "Deleted")} {Counted(rows.Count)}", undo: () => MoveBackAsync(moved));
        }

        /// <summary>Moves the selection back to the store's Inbox (SPEC §29.3.14.2).</summary>
        public Task NotJunkAsync()
        {
            var inbox = _folders.FirstOrDefault(f => f.Kind == MailFolderKind.Inbox);
            return inbox == null ? Task.CompletedTask : MoveAsync(inbox, "Not junk: moved");
        }

        /// <summary>
        /// The move itself, message by message, for whatever asked for it
        /// (SPEC §29.3.12.5.1): Outlook gives a moved item a new EntryID, so each
        /// one's outcome is kept for putting it back.
        /// </summary>
        private async Task<List<(MailRow Row, MailMoved Outcome)>> MoveMessagesAsync(
            IReadOnlyList<MailRow> messages, Func<MailRow, MailMoved> move, string what)
        {
            var moved = new List<(MailRow Row, MailMoved Outcome)>();
            foreach (var message in messages)
            {
                // On the worker, by the one queue every Outlook operation waits its
                // turn on (SPEC §29.3.12.8.7).
                var outcome = await Run(() => move(message), what);
                // A null outcome means Outlook didn't move the message. It stays in the list and
                // is left out of the undo.
                if (outcome != null) moved.Add((message, outcome));
            }
            // The rows are removed after every move is done, so the list changes once.
            RemoveMessages(moved.Select(m => m.Row).ToList());
            foreach (var (row, outcome) in moved)
            {
                AdjustCount(row.FolderEntryId, -1);
                // The count moves from the old folder to the new one.
                AdjustCount(outcome.FolderEntryId, 1);
            }
            RecountBarAsync();
            return moved;
        }

        private async Task MoveBackAsync(IReadOnlyList<(MailRow Row, MailMoved Outcome)> moved)
        {
            var back = new List<MailRow>();
            foreach (var (row, to) in moved)
            {
                // The home folder is the message's folder id before the move, which
                // MoveMessagesAsync doesn't change.
                string home = row.FolderEntryId;
                var outcome = await Run(() => Planner.Singleton?.MoveMail(to.EntryId, row.StoreId, home), "Undoing a move");
                if (outcome == null) continue;
                // The message gets the id Outlook gives it on return, so later actions find it.
                row.EntryId = outcome.EntryId;
                back.Add(row);
                AdjustCount(to.FolderEntryId, -1);
                AdjustCount(home, 1);
            }
            // In a search the results are read again, because the message may or may not match.
            // Otherwise only messages whose home is the open folder come back into the list.
            if (_searchShowing) RunSearchAsync(remember: false);
            else InsertMessages(back.Where(r => string.Equals(r.FolderEntryId, _selectedFolder?.EntryId, StringComparison.OrdinalIgnoreCase)).ToList());
            Say(back.Count == moved.Count ? "Undone" : "Some could not be put back. Look for them in Outlook.");
            RecountBarAsync();
        }

        /// <summary>The title of the task in the message's conversation, if Outlook has one — null when it doesn't.</summary>
        public Task<string> ThreadTaskOfAsync(MailRow message)
        {
            return message == null ? Task.FromResult<string>(null)
                : Run(() => Planner.Singleton?.ThreadTaskTitle(message.EntryId, message.StoreId), "Checking the conversation for a task");
        }

        /// <summary>Makes the message a task, which may file it elsewhere (SPEC §29.3.12.6.1, SPEC §29.3.12.8.4).</summary>
        public async Task MakeTaskAsync(MailRowViewModel row, MailTaskRequest request)
        {
            var message = row?.Message;
            if (message == null || IsLimitedFolder) return;

            var outcome = await Run(() => Planner.Singleton?.MakeMailTask(message.EntryId, message.StoreId, request), "Making a task");
            if (outcome == null) { Say("That could not be made a task. Try again, or flag it in Outlook."); return; }

            message.IsFlagged = true;
            message.IsFlagComplete = false;

            // If Outlook gives a different folder for the task, and it isn't null, the message has
            // been filed away and leaves the list.
            if (!string.Equals(outcome.FolderEntryId, message.FolderEntryId, StringComparison.OrdinalIgnoreCase) && outcome.FolderEntryId != null)
            {
                // Filed in another folder, so it leaves this one.
                AdjustCount(message.FolderEntryId, -1);
                AdjustCount(outcome.FolderEntryId, 1);
                RemoveMessages(new[] { message });
                Say("Added to the Task Board, and filed with your email tasks");
                return;
            }

            // In the same folder the message can still get a new id, so it's updated before the
            // rows are redrawn.
            message.EntryId = outcome.EntryId;
            RefreshRowsOf(message);
            Say(OpenKind == MailFolderKind.Sent ? "Added to the Task Board as a follow-up" : "Added to the Task Board");
        }

        /// <summary>Links every selected message to the task, or the event (SPEC §29.3.12.7, SPEC §29.3.12.8.3).</summary>
        public async Task LinkAsync(OutlookTask task, OutlookAppointment appointment, string title)
        {
            var messages = Targets.Select(r => r.Message).Where(m => m != null).Distinct().ToList();
            if (messages.Count == 0 || IsLimitedFolder) return;

            int linked = 0;
            foreach (var message in messages)
            {
                if (await Run(() => Planner.Singleton?.LinkMailTo(message.EntryId, message.StoreId, task, appointment) ?? false, "Linking mail"))
                {
                    linked++;
                    message.LinkedTaskKey = task?.TaskKey ?? task?.Id;
                    message.LinkedAppointmentKey = appointment?.StoreKey;
                    // Linking clears the flag on the row.
                    message.IsFlagged = false;
                    RefreshRowsOf(message);
                }
            }
            Say(linked == messages.Count ? $"Linked to {title}" : "Some could not be linked. Try again, or link them from the ribbon.");
        }

        /// <summary>Categories in Outlook's own style — a replace, never additive (SPEC §29.3.12.9).</summary>
        public async Task SetCategoriesAsync(MailRowViewModel row, IReadOnlyList<string> categories)
        {
            if (row == null) return;

            // Every message of the row's conversation (SPEC §29.5.6.3).
            bool all = true;
            foreach (var message in row.Messages)
            {
                // Each message keeps its own categories only if Outlook took them. A failure
                // leaves the old ones and sets the "some failed" message.
                if (await Run(() => Planner.Singleton?.SetMailCategories(message.EntryId, message.StoreId, categories) ?? false, "Setting categories"))
                    message.Categories = categories.ToList();
                else all = false;
            }
            RefreshRowsOf(row.Message);
            if (!all) Say("Some categories could not be set. Try again, or set them in Outlook.");
        }

        /// <summary>
        /// Moves when an Outbox message is sent, or, with no time, sends it now.
        /// </summary>
        public async Task ChangeSendTimeAsync(MailRowViewModel row, DateTime? when)
        {
            var message = row?.Message;
            if (message == null) return;

            bool done = await Run(() => Planner.Singleton?.SetDeferredSend(message.EntryId, message.StoreId, when) ?? false,
                                  "Changing when an email is sent");
            if (!done)
            {
                Say("Outlook would not change when that is sent. Open it in Outlook to change it there.");
                return;
            }

            if (when.HasValue)
            {
                message.DeferredUntil = when;
                RefreshRowsOf(message);
                OnPropertyChanged(nameof(ReadingBands));
                OnPropertyChanged(nameof(ReadingTaskLabel));
                OnPropertyChanged(nameof(ReadingTaskGlyph));
                Say("It will be sent " + when.Value.ToString("dddd d MMMM 'at' HH:mm"));
            }
            else
            {
                // A message with no send time goes now, so it leaves the Outbox and its count.
                AdjustCount(message.FolderEntryId, -1);
                RemoveMessages(new[] { message });
                Say("Sending now");
            }
        }

        /// <summary>A draft that's been dealt with leaves the list, and what became of it is said.</summary>
        internal void DraftFinished(MailRow message, string said)
        {
            if (message != null)
            {
                RemoveMessages(new[] { message });
                AdjustCount(message.FolderEntryId, -1);
            }
            Say(said);
        }

        /// <summary>
        /// A draft's own reply or forward intent: the draft is opened in Outlook with
        /// the intent set, for when it is sent (SPEC §29.3.12.20.11).
        /// </summary>
        public async Task OpenDraftWithAsync(MailRowViewModel row, NewMailIntent intent, string what)
        {
            var message = row?.Message;
            var planner = Planner.Singleton;
            if (message == null) return;
            if (planner == null || planner.IsOffline)
            {
                Say("There is no Outlook in test mode to open the draft in.");
                return;
            }

            bool opened = await Run(() => planner.OpenDraftWithIntent(message.EntryId, message.StoreId, intent), "Opening a draft");
            Say(opened ? $"{what}: set on the draft in Outlook, for when it is sent"
                       : "Outlook could not open the draft.");
        }

        /// <summary>
        /// Removes messages from every place the list keeps them, and any
        /// conversation row left empty (SPEC §29.3.12.8.5).
        /// </summary>
        private void RemoveMessages(IReadOnlyList<MailRow> messages)
        {
            if (messages == null || messages.Count == 0) return;
            var gone = new HashSet<MailRow>(messages);

            // The remembered first pages lose these messages too, so reopening the folder doesn't
            // bring them back.
            _loaded.RemoveAll(m => gone.Contains(m));
            foreach (var page in _firstPages.Values)
                page.RemoveAll(m => gone.Contains(m));

            // The selected row's index is taken before any removal, so the selection can move to
            // whatever now sits in its place.
            int at = _selectedRow != null ? _rows.IndexOf(_selectedRow) : -1;
            bool wasSelected = false;
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                var row = _rows[i];
                if (row.IsSpacer) continue;
                var left = row.Conversation.Messages.Where(m => !gone.Contains(m)).ToList();
                // A child row goes when its own message is gone. A parent row goes when its whole
                // conversation is gone, otherwise it's cut down to what's left.
                if (row.IsChild ? gone.Contains(row.Message) : left.Count == 0)
                {
                    if (ReferenceEquals(row, _selectedRow)) wasSelected = true;
                    if (!row.IsChild)
                    {
                        _byThread.Remove(row.ThreadKey);
                        _expanded.Remove(row.ThreadKey);
                    }
                    _rows.RemoveAt(i);
                }
                else if (left.Count != row.Conversation.Messages.Count)
                    row.Replace(left);
            }

            if (wasSelected || _selectedRow == null)
                SelectedRow = RowCount == 0 ? null : _rows[Math.Max(0, Math.Min(at, RowCount - 1))];
            else
            {
                OnPropertyChanged(nameof(ReadingRow));
                OnPropertyChanged(nameof(ReadingBands));
                OnPropertyChanged(nameof(ReadingTaskLabel));
                OnPropertyChanged(nameof(ReadingTaskGlyph));
            }
            OnPropertyChanged(nameof(EmptyListVisibility));
        }

        /// <summary>
        /// Puts messages back into the list, in their conversations (SPEC §29.3.12.8.5).
        /// </summary>
        private void InsertMessages(IReadOnlyList<MailRow> messages, bool select = true)
        {
            if (messages == null || messages.Count == 0) return;
            _loaded.AddRange(messages);
            // Inserted ids go into _shown, so a later page doesn't list them again.
            foreach (var message in messages) _shown.Add(message.EntryId);

            MailRowViewModel last = null;
            foreach (var group in _showConversations ? MailConversations.Group(messages) : MailConversations.Singles(messages))
            {
                if (_showConversations && _byThread.TryGetValue(group.Key, out var existing))
                {
                    existing.Merge(group.Messages);
                    last = last ?? existing;
                    continue;
                }
                var row = MailRowViewModel.ForConversation(group, _selectedFolder, this);
                if (!Passes(row)) continue;
                int at = 0;
                while (at < RowCount && (_rows[at].IsChild || _rows[at].Conversation.When > group.When)) at++;
                _byThread[group.Key] = row;
                _rows.Insert(at, row);
                last = last ?? row;
            }
            // The first row touched is selected, unless the caller asks not to.
            if (last != null && select) SelectedRow = last;
            OnPropertyChanged(nameof(EmptyListVisibility));
        }

        // --- the Drafts tab, while a message is being written into one (SPEC §29.3.9.1.3) ---

        /// <summary>
        /// A draft saved from the composer shows in the open Drafts folder
        /// (SPEC §29.3.9.1.3): updated in place if it's already listed, added if not.
        /// </summary>
        internal void ShowDraftSaved(MailRow saved)
        {
            var folder = _selectedFolder;
            if (saved == null || folder?.Kind != MailFolderKind.Drafts || _searchShowing || _attachmentsShowing) return;
            // The draft counts if its store is the folder's or the account's. Anything else is
            // another mailbox's and is ignored.
            if (!string.Equals(saved.StoreId, folder.StoreId, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(saved.StoreId, _selectedAccount?.EntryId, StringComparison.OrdinalIgnoreCase)) return;

            // The folder id is set so IsDraft and counts treat it as this folder's draft.
            saved.FolderEntryId = folder.EntryId;

            // A draft already listed: its existing row, updated in place.
            var existing = _loaded.FirstOrDefault(m => string.Equals(m.EntryId, saved.EntryId, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Subject = saved.Subject;
                existing.To = saved.To;
                existing.Cc = saved.Cc;
                existing.When = saved.When;
                existing.Preview = saved.Preview;
                existing.PreviewPending = false;
                existing.HasAttachments = saved.HasAttachments;
                RefreshRowsOf(existing);
                return;
            }

            InsertMessages(new[] { saved }, select: false);
            // Only a newly added draft raises the count. One updated in place doesn't.
            AdjustCount(folder.EntryId, 1);
        }

        /// <summary>
        /// A draft sent or discarded from the composer leaves the open Drafts folder.
        /// </summary>
        internal void ShowDraftGone(string entryId)
        {
            var folder = _selectedFolder;
            if (string.IsNullOrEmpty(entryId) || folder?.Kind != MailFolderKind.Drafts || _searchShowing) return;
            var row = _loaded.FirstOrDefault(m => string.Equals(m.EntryId, entryId, StringComparison.OrdinalIgnoreCase));
            if (row == null) return;
            RemoveMessages(new[] { row });
            AdjustCount(folder.EntryId, -1);
        }

        /// <summary>
        /// A row's state changed (read, flagged, moved away): redraw it, and the
        /// reading pane's own words if it's what's shown.
        /// </summary>
        private void RefreshRowsOf(MailRow message)
        {
            foreach (var row in _rows)
                if (row.Conversation.Messages.Contains(message)) row.Refresh();
            if (ReferenceEquals(ReadingRow, message))
            {
                OnPropertyChanged(nameof(ReadingRow));
                OnPropertyChanged(nameof(ReadingBands));
                OnPropertyChanged(nameof(ReadingTaskLabel));
                OnPropertyChanged(nameof(ReadingTaskGlyph));
            }
        }

        /// <summary>A move known without re-reading the folder it went into (SPEC §29.3.12.8.3).</summary>
        private void AdjustCount(string folderEntryId, int delta)
        {
            var folder = _folders.FirstOrDefault(f => string.Equals(f.EntryId, folderEntryId, StringComparison.OrdinalIgnoreCase));
            // An unknown folder or a zero change does nothing.
            if (folder == null || delta == 0) return;
            // The count never drops below zero.
            folder.Total = Math.Max(0, folder.Total + delta);
            RebuildFolderButtons();
            OnPropertyChanged(nameof(CountText));
        }

        private static string Counted(int conversations) => conversations == 1 ? "1 conversation" : $"{conversations} conversations";

        /// <summary>Outlook changes on the worker, by the one queue it has (SPEC §29.3.12.8.7).</summary>
        private static async Task<T> Run<T>(Func<T> work, string what)
        {
            T result = default;
            await OutlookWork.RunAsync(
                ReplanCoordinator.Health, Planning.OutlookWorkKind.Automatic, TimeSpan.FromSeconds(60),
                () => result = work(), $"Mail View: {what}", null, false);
            return result;
        }

        /// <summary>Mail View's reads, on the same worker, with a shorter wait.</summary>
        private static async Task<T> Read<T>(Func<CancellationToken, T> work, string what) where T : class
        {
            T result = null;
            await OutlookWork.RunAsync(
                ReplanCoordinator.Health, Planning.OutlookWorkKind.Automatic, TimeSpan.FromSeconds(30),
                () => result = work(CancellationToken.None), $"Mail View: {what}", null, true);
            return result;
        }

        private void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
