/*
 * Holds the state of the contact book window and turns the published sources into list rows,
 * filter choices, a letter index, a summary line and a detail pane for the selection. Reading the
 * sources happens in Rebuild on a one-shot timer's thread-pool callback. The results are then
 * handed to the dispatcher, which discards them if a newer rebuild has started since. Every filter
 * change, section toggle or order change goes through ApplyFilter, which rebuilds the
 * person-to-row map that selection, pinning, reveal and letter jumps all rely on. Actions on the
 * selection record decisions through ContactSync or write to Outlook, and ask the user through
 * Host.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using MyPA.Collections;

namespace MyPA.Contacts
{
    /// <summary>
    /// Everything the Contact Book window shows - the filters, the list and the pane that follows
    /// the selection.
    /// </summary>
    internal sealed class ContactBookViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Delay used when sources change while the window is active; because ScheduleRebuild
        /// resets the timer, a burst of changes each pushes the build back and yields one rebuild
        /// 400 ms after the last.
        /// </summary>
        private static readonly TimeSpan RebuildDelay = TimeSpan.FromMilliseconds(400);
        /// <summary>
        /// Wait before trying again after the contact book itself could not be read.
        /// </summary>
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Never null after construction; a missing argument is replaced by a default instance.
        /// </summary>
        private readonly ContactBookSources _sources;
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Runs on the window's dispatcher, so its Tick can call ApplyFilter directly.
        /// </summary>
        private readonly DispatcherTimer _searchDebounce;
        private static readonly TimeSpan SearchDelay = TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// Sections the user has folded; handed to ContactBookList.Build, flipped by ToggleSection
        /// and emptied by Reveal.
        /// </summary>
        private readonly HashSet<ContactSection> _collapsed = new HashSet<ContactSection>();
        /// <summary>
        /// Exactly one header object per section, reused for every build so expansion and counts
        /// persist; it also serves as the lock object for the rebuild timer.
        /// </summary>
        private readonly Dictionary<ContactSection, ContactSectionHeaderViewModel> _headers;

        /// <summary>
        /// The data published by the last accepted rebuild; replaced only on the dispatcher thread.
        /// </summary>
        private ContactBookSnapshot _book = ContactBookSnapshot.Empty;
        private MyPA.Planning.PlanningSnapshot _plan;
        private ActivityIndex _activity = ActivityIndex.Empty;

        /// <summary>
        /// Filter choices are object references into Accounts, Categories and Organisations; the
        /// setters compare them by reference, and Replace re-points them after each refill.
        /// </summary>
        private ContactFilterOption _account;
        private ContactFilterOption _category;
        private ContactFilterOption _organisation;
        private string _searchText = string.Empty;
        private bool _showInContacts = true;
        private bool _showFoundInMail = true;
        private bool _showHidden;
        private ContactOrder _order;
        private bool _isActive;
        private bool _dirty = true;
        /// <summary>
        /// Incremented at the start of every Rebuild; a finished rebuild publishes only if this
        /// still equals the value it took.
        /// </summary>
        private int _rebuildGeneration;
        /// <summary>
        /// One-shot timer, created on first use and rescheduled with Change afterwards.
        /// </summary>
        private System.Threading.Timer _rebuildTimer;
        private ContactDetailViewModel _detail;

        /// <summary>
        /// Never null; replaced as a whole by SetSelection.
        /// </summary>
        private IReadOnlyList<Contact> _selection = Array.Empty<Contact>();
        /// <summary>
        /// Maps a person's key to the key of the row holding them. With two people per row, both
        /// people in a row map to the same row key. Rebuilt on every ApplyFilter.
        /// </summary>
        private Dictionary<string, string> _rowKeyOf = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Shown people in list order, across both sections; used for shift-click ranges and as the
        /// fallback for letter jumps.
        /// </summary>
        private List<Contact> _ordered = new List<Contact>();
        /// <summary>
        /// Only the people in the Everyone section, in list order.
        /// </summary>
        private List<Contact> _alphabetical = new List<Contact>();
        /// <summary>
        /// People per row: a row carries Person and, optionally, Second.
        /// </summary>
        private const int Columns = 2;
        /// <summary>
        /// Key of the last plain or toggle click; the fixed end of a shift-click range.
        /// </summary>
        private string _anchorKey;
        private string _summary;
        /// <summary>
        /// True while Replace refills an option list, so the selection changes the bound lists
        /// report during the refill are ignored by the setters.
        /// </summary>
        private bool _refillingOptions;

        /// <summary>Raised once a rebuild has finished and the detail pane has been rebuilt to match, if there was a selection.</summary>
        public event EventHandler Rebuilt;

        /// <summary>
        /// Refilled by RefreshOptions after each rebuild; each list opens with its "all" entry, and
        /// categories and organisations follow it with a "none" entry.
        /// </summary>
        public ObservableCollection<ContactFilterOption> Accounts { get; } = new ObservableCollection<ContactFilterOption>();
        public ObservableCollection<ContactFilterOption> Categories { get; } = new ObservableCollection<ContactFilterOption>();
        public ObservableCollection<ContactFilterOption> Organisations { get; } = new ObservableCollection<ContactFilterOption>();

        /// <summary>
        /// Twenty-seven entries: "#" followed by A to Z, built from the character codes of 'A'
        /// onwards. ApplyFilter sets HasPeople on each one.
        /// </summary>
        public IReadOnlyList<ContactLetterViewModel> Letters { get; } = new[] { "#" }
            .Concat(Enumerable.Range('A', 26).Select(c => ((char)c).ToString()))
            .Select(l => new ContactLetterViewModel(l))
            .ToList();

        /// <summary>
        /// A null dispatcher falls back to the dispatcher of the constructing thread, so the object
        /// should be created on the UI thread in that case.
        /// </summary>
        public ContactBookViewModel(ContactBookSources sources, Dispatcher dispatcher)
        {
            _sources = sources ?? new ContactBookSources();
            _dispatcher = dispatcher ?? Dispatcher.CurrentDispatcher;
            _headers = new Dictionary<ContactSection, ContactSectionHeaderViewModel>
            {
                [ContactSection.Active] = new ContactSectionHeaderViewModel(ContactSection.Active),
                [ContactSection.Everyone] = new ContactSectionHeaderViewModel(ContactSection.Everyone),
            };
            // Each ContactRow becomes a view object through CreateRow and is identified by its
            // Key, which is what RowKeyOf, Pin and IndexOfKey work with.
            Rows = new VirtualizingItemSource<ContactRow, object>(CreateRow, row => row.Key, 512);
            // The debounce only coalesces keystrokes.
            _searchDebounce = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = SearchDelay };
            // Stopping first makes the timer fire once per pause in typing rather than repeatedly.
            _searchDebounce.Tick += (s, e) => { _searchDebounce.Stop(); ApplyFilter(); };
            // The first pane has no selection, no plan and no previous pane to carry anything over
            // from.
            _detail = new ContactDetailViewModel(Array.Empty<Contact>(), _activity, null, _dispatcher, _sources.SearchMail, AllAccountIds, null, null);
        }

        /// <summary>Raised with the key of the person asked for in Reveal, once that person is placed in the list.</summary>
        public event EventHandler<string> RevealRequested;
        public event PropertyChangedEventHandler PropertyChanged;

        public VirtualizingItemSource<ContactRow, object> Rows { get; }

        /// <summary>The categories a contact can be given, for the right-click menu. All and None are not categories.</summary>
        public IReadOnlyList<string> AssignableCategories => Categories
            .Where(c => !c.IsAll && !c.IsNone)
            .Select(c => c.Value)
            .ToList();

        // ---- Filters ----------------------------------------------------------------------

        public ContactFilterOption SelectedAccount
        {
            get => _account;
            // Null, the same option again, or changes raised during a refill are all ignored;
            // anything else filters at once.
            set { if (!_refillingOptions && value != null && !ReferenceEquals(_account, value)) { _account = value; OnPropertyChanged(); ApplyFilter(); } }
        }

        public ContactFilterOption SelectedCategory
        {
            get => _category;
            set { if (!_refillingOptions && value != null && !ReferenceEquals(_category, value)) { _category = value; OnPropertyChanged(); ApplyFilter(); } }
        }

        public ContactFilterOption SelectedOrganisation
        {
            get => _organisation;
            set
            {
                if (_refillingOptions)
                {
                    return;
                }
                // An editable list can drop its bound selection to null once its text is edited;
                // that falls back to "all" rather than clearing the filter.
                ContactFilterOption chosen = value ?? Organisations.FirstOrDefault(o => o.IsAll);
                // Chosen is still null if Organisations has no "all" entry yet, for example before
                // the first rebuild; the current choice is then kept.
                if (chosen == null || ReferenceEquals(_organisation, chosen))
                {
                    return;
                }
                _organisation = chosen;
                OnPropertyChanged();
                ApplyFilter();
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                string text = value ?? string.Empty;
                // Ordinal comparison, so a change only in letter case still counts as new text.
                if (string.Equals(_searchText, text, StringComparison.Ordinal))
                {
                    return;
                }
                _searchText = text;
                OnPropertyChanged();
                // Restarting the timer on each keystroke means typing "abc" with gaps under 200 ms
                // filters once, 200 ms after the "c".
                _searchDebounce.Stop();
                _searchDebounce.Start();
            }
        }

        /// <summary>Enter in the search box applies at once rather than waiting for the debounce.</summary>
        public void ApplySearchNow()
        {
            _searchDebounce.Stop();
            ApplyFilter();
        }

        public bool ShowInContacts
        {
            get => _showInContacts;
            // Each of the three source and visibility switches filters immediately; only the
            // search text is debounced.
            set { if (_showInContacts != value) { _showInContacts = value; OnPropertyChanged(); ApplyFilter(); } }
        }

        public bool ShowFoundInMail
        {
            get => _showFoundInMail;
            set { if (_showFoundInMail != value) { _showFoundInMail = value; OnPropertyChanged(); ApplyFilter(); } }
        }

        public bool ShowHidden
        {
            get => _showHidden;
            set { if (_showHidden != value) { _showHidden = value; OnPropertyChanged(); ApplyFilter(); } }
        }

        /// <summary>
        /// The two flags act as a radio pair: setting either to false does nothing, and setting the
        /// other to true moves the order.
        /// </summary>
        public bool IsRecent { get => _order == ContactOrder.Recent; set { if (value && _order != ContactOrder.Recent) { _order = ContactOrder.Recent; OrderChanged(); } } }
        public bool IsAlphabetical { get => _order == ContactOrder.Alphabetical; set { if (value && _order != ContactOrder.Alphabetical) { _order = ContactOrder.Alphabetical; OrderChanged(); } } }
        /// <summary>The order button's caption: the order in use, named as its menu names it.</summary>
        public string ListMenuLabel => IsAlphabetical ? "Alphabetical" : "Recent";

        /// <summary>
        /// Set only by ApplyFilter.
        /// </summary>
        public string Summary { get => _summary; private set { _summary = value; OnPropertyChanged(); } }

        // ---- The pane that follows the selection -------------------------------------------

        /// <summary>Which letter a name opens under. Anything not opening with a letter - a number, a bracket - goes under '#'.</summary>
        internal static string LetterOf(string displayName)
        {
            // An empty or blank name yields '\0', which is not a letter, so it lands under "#"; "
            // bob" gives "B".
            char first = (displayName ?? string.Empty).TrimStart().FirstOrDefault();
            return char.IsLetter(first) ? char.ToUpperInvariant(first).ToString() : "#";
        }

        /// <summary>The built-list row holding the first person under a letter, looked for first in the alphabetical section and
        /// then in the whole list; -1 when nobody shown opens with that letter.</summary>
        public int RowIndexForLetter(string letter)
        {
            // Falls back to the whole list when the Everyone section has nobody under the letter,
            // for instance while it is collapsed.
            Contact target = _alphabetical.FirstOrDefault(p => string.Equals(LetterOf(p.DisplayName), letter, StringComparison.Ordinal))
                             ?? _ordered.FirstOrDefault(p => string.Equals(LetterOf(p.DisplayName), letter, StringComparison.Ordinal));
            // The person is translated to the row holding them, because rows, not people, are the
            // unit the list scrolls to.
            return target == null ? -1 : Rows.IndexOfKey(RowKeyOf(target.Key));
        }

        /// <summary>The entry id of every known account.</summary>
        private IReadOnlyList<string> AllAccountIds() => (_sources.Accounts() ?? Array.Empty<MyPA.PlannerAccountInfo>())
            .Select(a => a.EntryId).Where(id => !string.IsNullOrEmpty(id)).ToList();

        /// <summary>The pane. Never null; it is rebuilt whenever the selection is set.</summary>
        public ContactDetailViewModel Detail
        {
            // Replaced rather than updated, by SetSelection.
            get => _detail;
            private set { _detail = value; OnPropertyChanged(); }
        }

        public IReadOnlyList<Contact> Selection => _selection;
        /// <summary>
        /// These selection-derived values are computed on every read; SetSelection raises a change
        /// for each so bindings re-read them.
        /// </summary>
        public Visibility SelectionBarVisibility => _selection.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        public string SelectionText => _selection.Count == 1 ? "1 selected" : string.Format("{0:N0} selected", _selection.Count);
        public bool CanMerge => _selection.Count > 1;
        /// <summary>
        /// Splitting needs exactly one person who belongs to a merge group.
        /// </summary>
        public bool CanSplit => _selection.Count == 1 && _selection[0].MergeGroupId != null;
        /// <summary>
        /// The Count check matters because All is true for an empty selection.
        /// </summary>
        public bool CanSaveToContacts => _selection.Count > 0 && _selection.All(p => p.Source == ContactSource.FoundInMail);
        public bool CanUnhide => _selection.Count > 0 && _selection.All(p => p.IsHidden);
        /// <summary>
        /// Entry ids starting with "provisional:" are excluded from opening in Outlook.
        /// </summary>
        public bool CanOpenInOutlook => _selection.Count == 1 && _selection[0].OutlookEntryId != null
            && !_selection[0].OutlookEntryId.StartsWith("provisional:", StringComparison.Ordinal);

        // ---- Arriving from somewhere else --------------------------------------------------

        private System.Action _goBack;
        /// <summary>
        /// A reveal still waiting for its person to be placed; cleared once RevealRequested is
        /// raised.
        /// </summary>
        private string _revealKey;
        private string _backText;

        /// <summary>What the back button is labelled with. Null means there is nowhere to go back to, and the button is not shown.</summary>
        public string BackText
        {
            get => _backText;
            // BackVisibility derives from this text, so it is raised too.
            private set { _backText = value; OnPropertyChanged(); OnPropertyChanged(nameof(BackVisibility)); }
        }

        public Visibility BackVisibility => string.IsNullOrEmpty(_backText) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Shows one contact, selected and brought into view. The caller keeps the way back through a callback rather than
        /// through this class knowing what it opened.
        /// </summary>
        public void Reveal(string key, string backText, System.Action goBack)
        {
            // Clear the search, the filters and any collapsed sections, so arriving here is the same every time.
            _searchDebounce.Stop();
            // Filter fields below are written directly rather than through their setters, so the
            // list is rebuilt once, at the end, instead of once per change.
            _goBack = goBack;
            BackText = backText;
            Contact found = _book.Find(key);
            // When the person is not in the current book yet, the normalised key is kept so a
            // later rebuild can still reveal them.
            _revealKey = found?.Key ?? ContactKey.Normalize(key);
            _searchText = string.Empty;
            OnPropertyChanged(nameof(SearchText));
            // Before the first refresh these lists are empty and the choices become null;
            // CurrentFilter treats null the same as "all".
            _account = Accounts.FirstOrDefault(a => a.IsAll);
            _category = Categories.FirstOrDefault(c => c.IsAll);
            _organisation = Organisations.FirstOrDefault(o => o.IsAll);
            OnPropertyChanged(nameof(SelectedAccount));
            OnPropertyChanged(nameof(SelectedCategory));
            OnPropertyChanged(nameof(SelectedOrganisation));
            _showInContacts = _showFoundInMail = true;
            OnPropertyChanged(nameof(ShowInContacts));
            OnPropertyChanged(nameof(ShowFoundInMail));
            // Hidden people are only shown when the revealed person is hidden; an already-on
            // ShowHidden is left as it is.
            if (found?.IsHidden == true)
            {
                _showHidden = true;
                OnPropertyChanged(nameof(ShowHidden));
            }
            _collapsed.Clear();
            foreach (ContactSectionHeaderViewModel header in _headers.Values)
            {
                header.IsExpanded = true;
            }
            // The list is rebuilt before selecting, so SetSelection pins rows using the fresh
            // person-to-row map.
            ApplyFilter();
            if (found != null)
            {
                // When the person is not found, the previous selection is left unchanged.
                SetSelection(new[] { found });
            }
            // If the person is not placed yet, each later rebuild asks again through the same
            // call.
            RaiseRevealIfShown();
        }

        /// <summary>Goes back to wherever this window was reached from.</summary>
        public void GoBack()
        {
            // The callback is taken and cleared before it runs, so a callback that leads to
            // another Reveal keeps the new way back it sets.
            System.Action back = _goBack;
            _goBack = null;
            BackText = null;
            back?.Invoke();
        }

        /// <summary>Asks to be brought into view, if the person revealed is placed. Called again after every rebuild so the question
        /// survives the first build publishing before the people behind it have been loaded.</summary>
        private void RaiseRevealIfShown()
        {
            // The person counts as placed only when their row is present in Rows.
            if (_revealKey == null || Rows.IndexOfKey(RowKeyOf(_revealKey)) < 0)
            {
                return;
            }
            string key = _revealKey;
            // Cleared before raising, so the request is raised at most once.
            _revealKey = null;
            RevealRequested?.Invoke(this, key);
        }

        public void ToggleSection(ContactSection section)
        {
            // Remove returns false when the section was not collapsed, which makes this a toggle.
            if (!_collapsed.Remove(section))
            {
                _collapsed.Add(section);
            }
            _headers[section].IsExpanded = !_collapsed.Contains(section);
            ApplyFilter();
        }

        // ---- Building ----------------------------------------------------------------------

        /// <summary>Called when the window is shown. Picks up anything published since it was last on screen.</summary>
        public void Activate()
        {
            // Builds straight away on activation whether or not anything changed.
            _isActive = true;
            ScheduleRebuild(TimeSpan.Zero);
        }

        /// <summary>
        /// Only stops future scheduling; a build already on the timer still runs.
        /// </summary>
        public void Deactivate() => _isActive = false;

        /// <summary>Builds immediately, whether or not anything has changed - used when the delayed first load has just finished.</summary>
        public void Prime() => ScheduleRebuild(TimeSpan.Zero);

        /// <summary>
        /// While inactive, changes are only remembered; Activate builds once the window is shown
        /// again.
        /// </summary>
        public void SourcesChanged()
        {
            _dirty = true;
            if (_isActive)
            {
                ScheduleRebuild(RebuildDelay);
            }
        }

        private void ScheduleRebuild(TimeSpan delay)
        {
            // Serialises creating and rescheduling the shared timer.
            lock (_headers)
            {
                if (_rebuildTimer == null)
                {
                    // Due once after the delay with no period; the callback runs on a thread-pool
                    // thread, so Rebuild must not touch UI objects before it reaches the
                    // dispatcher.
                    _rebuildTimer = new System.Threading.Timer(_ => Rebuild(), null, delay, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    // Changing the due time replaces any pending one, so a Zero request from
                    // Activate or Prime overrides a pending 400 ms delay.
                    _rebuildTimer.Change(delay, Timeout.InfiniteTimeSpan);
                }
            }
        }

        /// <summary>
        /// Reads all sources off the UI thread, then publishes on the dispatcher.
        /// </summary>
        private void Rebuild()
        {
            // Example: rebuild A takes generation 1 and rebuild B starts and takes 2 before A
            // finishes; A's dispatched work sees 2, not 1, and returns without publishing.
            int generation = Interlocked.Increment(ref _rebuildGeneration);
            _dirty = false;
            ContactBookSnapshot book;
            try
            {
                // Only a failure to read the book abandons the rebuild, because every other read
                // depends on it; the rest degrade through Ask.
                book = _sources.Book() ?? ContactBookSnapshot.Empty;
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not read the contact book; the Contact Book will try again.", ex);
                RetryRebuild();
                return;
            }
            // Each read is independent and gets its own chance, so one of them failing cannot throw the whole
            // rebuild away.
            var plan = Ask(() => _sources.Plan(), null, "the plan");
            // The activity index is built from this book and this plan, which may be null if
            // reading the plan failed.
            var activity = Ask(() => ActivityIndex.Build(book, plan, _sources.Waiting(), DateTime.Now), ActivityIndex.Empty, "what is live");
            var accounts = Ask(() => _sources.Accounts(), Array.Empty<MyPA.PlannerAccountInfo>(), "the accounts") ?? Array.Empty<MyPA.PlannerAccountInfo>();
            // Organisations are counted from the people themselves, not read from a source.
            var organisations = Ask(() => ContactBookList.Organisations(book.People), Array.Empty<KeyValuePair<string, int>>(), "the organisations");
            // Category names combine the known list with those found on people, drop blanks, merge
            // case variants, keeping the first spelling met, and sort by the current culture:
            // "Work", "work" and "" become one "Work".
            var categories = (Ask(() => (_sources.Categories() ?? Enumerable.Empty<string>()).ToList(), new List<string>(), "the categories")
                .Concat(book.People.SelectMany(p => ContactFilter.SplitCategories(p.Category))).Where(c => !string.IsNullOrWhiteSpace(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase)
                .ToList());

            // Background priority lets input and rendering on the dispatcher go first.
            _dispatcher.BeginInvoke(new Action(() =>
            {
                // A rebuild that was overtaken while it was reading the sources is thrown away rather
                // than waited for - the newer one already has everything this one read.
                if (generation != Volatile.Read(ref _rebuildGeneration))
                {
                    return;
                }
                // Published only here, on the dispatcher thread, so readers on that thread see a
                // consistent book, plan and activity.
                _book = book;
                _plan = plan;
                _activity = activity;
                // Options are refilled before filtering so CurrentFilter sees the restored choices
                // rather than stale option objects.
                RefreshOptions(accounts, categories, organisations);
                ApplyFilter();
                // Rows already built take the fresh numbers in place, so the scroll position survives.
                foreach (Contact person in book.People)
                {
                    // Only rows already built need updating in place; rows built later get fresh
                    // data through CreateRow.
                    if (!Rows.TryGetBuilt(RowKeyOf(person.Key), out object item) || !(item is ContactPairViewModel pair))
                    {
                        continue;
                    }
                    foreach (ContactCardViewModel card in pair.Cards)
                    {
                        // A pair holds up to two cards, so each card is matched to the person by
                        // key.
                        if (string.Equals(card.Person.Key, person.Key, StringComparison.Ordinal))
                        {
                            card.Update(person, activity.For(person.Key));
                        }
                    }
                }
                if (_selection.Count > 0)
                {
                    // The selection is re-resolved against the new book; anyone no longer in it
                    // drops out, and the detail pane is rebuilt with the new data.
                    SetSelection(_selection.Select(p => book.Find(p.Key)).Where(p => p != null));
                }
                RaiseRevealIfShown();
                Rebuilt?.Invoke(this, EventArgs.Empty);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Runs one read, logging a failure and returning the fallback instead of throwing.
        /// </summary>
        private static T Ask<T>(Func<T> read, T whenItFails, string what)
        {
            try { return read(); }
            catch (Exception ex) { Logger.LogError($"The Contact Book could not read {what}; carrying on without it.", ex); return whenItFails; }
        }

        private void RetryRebuild()
        {
            // Marked so that, if inactive, the next Activate still builds.
            _dirty = true;
            if (_isActive)
            {
                ScheduleRebuild(RetryDelay);
            }
        }

        /// <summary>
        /// Runs on the dispatcher thread; rebuilds the rows and the person-to-row map, then the
        /// letter flags, header counts and summary.
        /// </summary>
        private void ApplyFilter()
        {
            ContactFilter filter = CurrentFilter();
            IReadOnlyList<ContactRow> rows = ContactBookList.Build(_book.People, _activity, filter, _order, _collapsed, Columns);
            _rowKeyOf = new Dictionary<string, string>(StringComparer.Ordinal);
            // Capacity is an upper bound: header rows are counted too but hold nobody.
            _ordered = new List<Contact>(rows.Count * Columns);
            _alphabetical = new List<Contact>();
            foreach (ContactRow row in rows.Where(r => !r.IsHeader))
            {
                _rowKeyOf[row.Person.Key] = row.Key;
                _ordered.Add(row.Person);
                if (row.Section == ContactSection.Everyone)
                {
                    _alphabetical.Add(row.Person);
                }
                if (row.Second != null)
                {
                    _rowKeyOf[row.Second.Key] = row.Key;
                    _ordered.Add(row.Second);
                    if (row.Section == ContactSection.Everyone)
                    {
                        _alphabetical.Add(row.Second);
                    }
                }
            }
            foreach (ContactRow row in rows.Where(r => r.IsHeader))
            {
                // Header rows carry their section's count, which is copied onto the shared header
                // objects.
                _headers[row.Section].Count = row.Count;
            }
            // The row list is applied only after the key map is complete, since row creation and
            // pinning look people up through it.
            Rows.Apply(rows);

            // Letters are lit for everyone shown, in either section.
            HashSet<string> withPeople = new HashSet<string>(_ordered.Select(p => LetterOf(p.DisplayName)), StringComparer.Ordinal);
            foreach (ContactLetterViewModel letter in Letters)
            {
                letter.HasPeople = withPeople.Contains(letter.Label);
            }

            int shown = _ordered.Count;
            // The total ignores the search and filters, counting everyone except self and, unless
            // ShowHidden is on, the hidden. Example: 120 people, one self and five hidden gives
            // 114; a search showing 10 reads "10 of 114 people".
            int total = _book.People.Count(p => !p.IsSelf && (_showHidden || !p.IsHidden));
            int saved = _ordered.Count(p => p.Source == ContactSource.OutlookContacts);
            // Everyone shown who is not an Outlook contact is counted as found in sent mail.
            int mail = shown - saved;
            string headline = shown == total
                ? string.Format("{0:N0} people", total)
                : string.Format("{0:N0} of {1:N0} people", shown, total);
            // With nobody shown, only the headline is used, without the breakdown.
            Summary = shown == 0 ? headline : string.Format("{0}  ·  {1:N0} in Outlook, {2:N0} from sent mail", headline, saved, mail);
        }

        private ContactFilter CurrentFilter()
        {
            // Turning both switches off is treated as showing both, so the list never empties from
            // that alone.
            ContactSourceFilter sources = _showInContacts && _showFoundInMail ? ContactSourceFilter.All
                : _showInContacts ? ContactSourceFilter.InContacts
                : _showFoundInMail ? ContactSourceFilter.FoundInMail
                : ContactSourceFilter.All;
            // The "all" and "none" options carry a null Value, so the flags, not the value, tell
            // the filter which one is meant.
            return new ContactFilter(
                accountEntryId: _account == null || _account.IsAll ? null : _account.Value,
                category: _category?.Value,
                categoryIsAll: _category == null || _category.IsAll,
                categoryIsNone: _category?.IsNone ?? false,
                organisation: _organisation == null || _organisation.IsAll || _organisation.IsNone ? null : _organisation.Value,
                organisationIsNone: _organisation?.IsNone ?? false,
                searchText: _searchText,
                source: sources,
                showHidden: _showHidden);
        }

        private void OrderChanged()
        {
            OnPropertyChanged(nameof(IsRecent));
            OnPropertyChanged(nameof(IsAlphabetical));
            OnPropertyChanged(nameof(ListMenuLabel));
            ApplyFilter();
        }

        private void RefreshOptions(IReadOnlyList<MyPA.PlannerAccountInfo> accounts, IReadOnlyList<string> categories, IReadOnlyList<KeyValuePair<string, int>> organisations)
        {
            // Accounts without an entry id are left out of the list.
            Replace(Accounts, new[] { new ContactFilterOption("All accounts", null, isAll: true) }
                .Concat(accounts.Where(a => !string.IsNullOrEmpty(a?.EntryId)).Select(a => new ContactFilterOption(a.DisplayName, a.EntryId))),
                ref _account, nameof(SelectedAccount));
            Replace(Categories, new ContactFilterOption[]
                {
                    new ContactFilterOption("All categories", null, isAll: true),
                    new ContactFilterOption("No category", null, isNone: true),
                }.Concat(categories.Select(c => new ContactFilterOption(c, c, isCategory: true))),
                ref _category, nameof(SelectedCategory));
            // Each organisation is labelled with its count formatted for the current culture, e.g.
            // a name with 1234 people shows as "name (1,234)", while its Value stays the bare
            // name.
            Replace(Organisations, new ContactFilterOption[]
                {
                    new ContactFilterOption("All organisations", null, isAll: true),
                    new ContactFilterOption("No organisation", null, isNone: true),
                }.Concat(organisations.Select(o => new ContactFilterOption(string.Format("{0} ({1:N0})", o.Key, o.Value), o.Key))),
                ref _organisation, nameof(SelectedOrganisation));
            // Categories changed, so the derived list for the right-click menu is re-read.
            OnPropertyChanged(nameof(AssignableCategories));
        }

        // Refills the list wholesale, ignoring the selection changes the refill itself causes, and then puts
        // back the option matching the previous selection - or the first one when it is gone.
        private void Replace(ObservableCollection<ContactFilterOption> target, IEnumerable<ContactFilterOption> options, ref ContactFilterOption selected, string propertyName)
        {
            List<ContactFilterOption> list = options.ToList();
            ContactFilterOption previous = selected;
            // The options are new objects on every refresh, so the old choice is found by its kind
            // and value, ignoring case, rather than by reference.
            ContactFilterOption restored = previous == null ? null : list.FirstOrDefault(o => o.IsAll == previous.IsAll && o.IsNone == previous.IsNone
                && string.Equals(o.Value, previous.Value, StringComparison.OrdinalIgnoreCase));
            // The finally clause guarantees the flag is reset even if filling the list throws.
            _refillingOptions = true;
            try
            {
                target.Clear();
                foreach (ContactFilterOption option in list)
                {
                    target.Add(option);
                }
            }
            finally
            {
                _refillingOptions = false;
            }
            // Falling back to the first option gives the "all" entry. The field is assigned
            // directly, so no filtering happens here; the caller filters afterwards.
            selected = restored ?? list.FirstOrDefault();
            OnPropertyChanged(propertyName);
        }

        // ---- Rows --------------------------------------------------------------------------

        private object CreateRow(ContactRow row)
        {
            // Header rows share the long-lived header objects so their expansion and counts
            // survive rebuilds.
            if (row.IsHeader)
            {
                return _headers[row.Section];
            }
            // A row becomes a pair of cards; the second is null when the row holds one person.
            return new ContactPairViewModel(Card(row.Person), row.Second == null ? null : Card(row.Second));
        }

        private ContactCardViewModel Card(Contact person)
        {
            // Selection is set when the card is created, so rows that come into view later match
            // the current selection.
            return new ContactCardViewModel(person, _activity.For(person.Key))
            {
                IsSelected = _selection.Any(p => string.Equals(p.Key, person.Key, StringComparison.Ordinal)),
            };
        }

        private void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // ---- Actions -----------------------------------------------------------------------

        /// <summary>The window in front of the user, when there is one. While it is null the actions that need it do nothing.</summary>
        public IContactBookHost Host { get; set; }

        /// <summary>Select exactly these people.</summary>
        public void SetSelection(IEnumerable<Contact> people)
        {
            // Null people are dropped; a null sequence selects nobody.
            List<Contact> chosen = (people ?? Enumerable.Empty<Contact>()).Where(p => p != null).ToList();
            // Previous pins are cleared, then the rows holding the new selection are pinned by row
            // key.
            Rows.UnpinAll();
            foreach (Contact person in chosen)
            {
                Rows.Pin(RowKeyOf(person.Key));
            }
            _selection = chosen;
            // Only built cards are updated here; cards built later pick up selection in Card.
            foreach (ContactCardViewModel card in Rows.BuiltItems.OfType<ContactPairViewModel>().SelectMany(p => p.Cards))
            {
                card.IsSelected = chosen.Any(p => string.Equals(p.Key, card.Person.Key, StringComparison.Ordinal));
            }
            // The previous pane is passed to the new one.
            Detail = new ContactDetailViewModel(_selection, _activity, _plan, _dispatcher, _sources.SearchMail, AllAccountIds, Detail, _sources.SearchInOutlook);
            OnPropertyChanged(nameof(Selection));
            OnPropertyChanged(nameof(SelectionBarVisibility));
            OnPropertyChanged(nameof(SelectionText));
            OnPropertyChanged(nameof(CanMerge));
            OnPropertyChanged(nameof(CanSplit));
            OnPropertyChanged(nameof(CanSaveToContacts));
            OnPropertyChanged(nameof(CanUnhide));
            OnPropertyChanged(nameof(CanOpenInOutlook));
        }

        /// <summary>The key of the built row that holds a person - the person's own key when they are not placed.</summary>
        public string RowKeyOf(string personKey) => personKey != null && _rowKeyOf.TryGetValue(personKey, out string row) ? row : personKey;

        /// <summary>
        /// Ctrl-style toggle and Shift-style range clicks both go through this; a range without a
        /// usable anchor falls back to a plain or toggle click.
        /// </summary>
        public void ClickCard(Contact person, bool toggle, bool range)
        {
            if (person == null)
            {
                return;
            }
            if (range && _anchorKey != null)
            {
                int from = _ordered.FindIndex(p => string.Equals(p.Key, _anchorKey, StringComparison.Ordinal));
                int to = _ordered.FindIndex(p => string.Equals(p.Key, person.Key, StringComparison.Ordinal));
                // Both ends must still be shown; otherwise the click is treated as if Shift were
                // not held.
                if (from >= 0 && to >= 0)
                {
                    // Example: anchor at index 7 and click at 3 gives GetRange(3, 5), indices 3 to
                    // 7; the anchor is not moved, so the next Shift-click ranges from the same
                    // place.
                    List<Contact> span = _ordered.GetRange(Math.Min(from, to), Math.Abs(to - from) + 1);
                    SetSelection(span);
                    return;
                }
            }
            _anchorKey = person.Key;
            if (toggle)
            {
                // Toggling removes a selected person or appends an unselected one.
                List<Contact> current = _selection.ToList();
                int existing = current.FindIndex(p => string.Equals(p.Key, person.Key, StringComparison.Ordinal));
                if (existing >= 0)
                {
                    current.RemoveAt(existing);
                }
                else
                {
                    current.Add(person);
                }
                SetSelection(current);
            }
            else
            {
                SetSelection(new[] { person });
            }
        }

        /// <summary>
        /// With no Host these do nothing.
        /// </summary>
        public void Email() => Host?.OpenCompose(false, _selection.ToList());
        public void Meeting() => Host?.OpenCompose(true, _selection.ToList());
        public void NewContact() => Host?.OpenNewContact(null);

        /// <summary>
        /// Opens the single selected contact in Outlook's own contact window.
        /// </summary>
        public void OpenInOutlook()
        {
            // Needs exactly one selected person with an entry id and a running planner; otherwise
            // nothing happens.
            string entryId = _selection.Count == 1 ? _selection[0].OutlookEntryId : null;
            var planner = MyPA.Planner.Singleton;
            if (entryId == null || planner == null)
            {
                return;
            }
            MyPA.OutlookWork.RunAsync(
                MyPA.ReplanCoordinator.Health, MyPA.Planning.OutlookWorkKind.Read, TimeSpan.FromSeconds(30),
                () => planner.DisplayOutlookContact(entryId), "Opening a contact", null, true);
        }

        public async void Delete()
        {
            // The selection is copied first because the awaits below can let it change.
            List<Contact> selection = _selection.ToList();
            if (selection.Count == 0 || Host == null)
            {
                return;
            }
            List<Contact> outlook = selection.Where(p => p.Source == ContactSource.OutlookContacts).ToList();
            // Names found in mail that are already hidden are left out; there is nothing more to
            // do to them.
            List<Contact> mail = selection.Where(p => p.Source == ContactSource.FoundInMail && !p.IsHidden).ToList();
            List<string> parts = new List<string>();
            if (outlook.Count > 0)
            {
                parts.Add(Count(outlook.Count, "contact", "contacts") + " will be moved to Outlook's Deleted Items, where they can still be recovered.");
            }
            if (mail.Count > 0)
            {
                parts.Add(Count(mail.Count, "name", "names") + " found in your mail will be hidden. Show hidden brings them back.");
            }
            // Nothing to confirm, for example when every selected person is an already hidden name
            // from mail.
            if (parts.Count == 0)
            {
                return;
            }
            if (!Host.Confirm("Delete", string.Join(Environment.NewLine + Environment.NewLine, parts)))
            {
                return;
            }
            // Deleting an Outlook contact does not stop their address coming back from the sent items,
            // so offer to hide them as well - the only way a delete holds.
            bool hideInMail = false;
            // An Outlook contact with a last-seen time or any message count is treated as also
            // present in mail.
            List<Contact> willComeBack = outlook.Where(p => p.LastSeen != null || p.MessageCount > 0).ToList();
            if (willComeBack.Count > 0)
            {
                bool? answer = Host.Ask("Delete", Count(willComeBack.Count, "of these contacts is", "of these contacts are")
                    + " also in your mail, and would come straight back as a name found there. Hide them as well?");
                // A null answer cancels the whole delete; nothing has been changed yet at this
                // point.
                if (answer == null)
                {
                    return;
                }
                hideInMail = answer.Value;
            }
            List<string> hide = mail.SelectMany(p => p.Addresses).ToList();
            if (hideInMail)
            {
                hide.AddRange(willComeBack.SelectMany(p => p.Addresses));
            }
            if (hide.Count > 0)
            {
                // The hide decisions are recorded before any Outlook deletion is attempted.
                ContactSync.ChangeDecisions(d => d.Hide(hide));
            }
            int failed = 0;
            // Deletions run one after another and resume on the UI context; a failure is counted
            // and the rest still go ahead.
            foreach (Contact person in outlook)
            {
                if (!await ContactSync.DeleteContactAsync(person.OutlookEntryId, person.OutlookAccountEntryId).ConfigureAwait(true))
                {
                    failed++;
                }
            }
            if (failed > 0)
            {
                Host.Report("Delete", "Outlook would not delete " + Count(failed, "contact", "contacts") + ". Nothing else was changed.");
            }
        }

        public void Unhide()
        {
            // Every address of each hidden selected person is unhidden.
            List<string> keys = _selection.Where(p => p.IsHidden).SelectMany(p => p.Addresses).ToList();
            if (keys.Count > 0)
            {
                ContactSync.ChangeDecisions(d => d.Unhide(keys));
            }
        }

        public async void Merge()
        {
            List<Contact> picked = _selection.ToList();
            if (picked.Count < 2 || Host == null)
            {
                return;
            }
            List<Contact> saved = picked.Where(p => p.Source == ContactSource.OutlookContacts).ToList();
            // The merged name is the first saved contact's, or else the most recently seen
            // person's; a missing last-seen time sorts as the oldest.
            string name = saved.FirstOrDefault()?.DisplayName
                ?? picked.OrderByDescending(p => p.LastSeen ?? DateTime.MinValue).First().DisplayName;
            // Say what it will do, in words, before doing it.
            string message = string.Format("Show these {0} as one person, “{1}”?", picked.Count, name);
            if (saved.Count > 1)
            {
                message += Environment.NewLine + Environment.NewLine
                    + string.Format("The {0} Outlook contacts stay separate in Outlook - MyPA only shows them as one. ", saved.Count)
                    + "Delete the duplicate yourself if you want it gone.";
            }
            message += Environment.NewLine + Environment.NewLine + "Split undoes this.";
            if (!Host.Confirm("Merge", message))
            {
                return;
            }
            // An existing group id is reused so merging into a group extends it; otherwise a fresh
            // GUID in its 32-digit "N" form is used.
            string groupId = picked.Select(p => p.MergeGroupId).FirstOrDefault(g => g != null) ?? Guid.NewGuid().ToString("N");
            List<string> keys = picked.SelectMany(p => p.Addresses).ToList();
            // All addresses of every picked person are put in the group.
            ContactSync.ChangeDecisions(d => d.Merge(groupId, keys, name));
            // One saved contact and others behind it: offer to fold those addresses into it. When there are
            // two saved ones there is no single contact to change - that is what the message above already said.
            if (saved.Count == 1 && saved[0].OutlookEntryId != null)
            {
                // Extra addresses are the other people's SMTP addresses not already on the saved
                // contact. Only the first three are named in the question, but the whole list is
                // passed on.
                List<string> extra = picked.Where(p => !ReferenceEquals(p, saved[0])).SelectMany(p => p.Addresses)
                    .Where(ContactKey.IsSmtp).Except(saved[0].Addresses, StringComparer.Ordinal).ToList();
                if (extra.Count > 0 && Host.Confirm("Merge", "Also add " + string.Join(", ", extra.Take(3))
                    + " to " + saved[0].DisplayName + "'s Outlook contact? Outlook has room for three addresses; anything more stays merged in MyPA."))
                {
                    await ContactSync.AddContactAddressesAsync(saved[0].OutlookEntryId, saved[0].OutlookAccountEntryId, extra).ConfigureAwait(true);
                }
            }
        }

        public void Split()
        {
            // Does nothing unless exactly one person in a merge group is selected.
            string groupId = _selection.Count == 1 ? _selection[0].MergeGroupId : null;
            if (groupId != null)
            {
                ContactSync.ChangeDecisions(d => d.Split(groupId));
            }
        }

        public async void SetCategory(string category)
        {
            List<Contact> picked = _selection.ToList();
            if (picked.Count == 0)
            {
                return;
            }
            // Mined contacts carry their category in the decisions; saved ones are written to Outlook below.
            List<string> mined = picked.Where(p => p.Source == ContactSource.FoundInMail).SelectMany(p => p.Addresses).ToList();
            if (mined.Count > 0)
            {
                ContactSync.ChangeDecisions(d => d.SetCategory(mined, category));
            }
            // Outlook writes run one at a time; a contact without an entry id is skipped.
            foreach (Contact person in picked.Where(p => p.Source == ContactSource.OutlookContacts && p.OutlookEntryId != null))
            {
                await ContactSync.SetContactCategoryAsync(person.OutlookEntryId, person.OutlookAccountEntryId, category ?? string.Empty).ConfigureAwait(true);
            }
        }

        public async void SaveToContacts()
        {
            // Only people found in mail can be saved; Outlook contacts in the selection are
            // ignored.
            List<Contact> mined = _selection.Where(p => p.Source == ContactSource.FoundInMail).ToList();
            if (mined.Count == 0 || Host == null)
            {
                return;
            }
            // One person gets the window, so it can be reviewed and named properly; more go straight
            // through, named as they were found, because opening a window per contact defeats the point.
            if (mined.Count == 1)
            {
                Host.OpenNewContact(mined[0]);
                return;
            }
            // Null when there are no known accounts and no account filter is set.
            string account = AccountForNewContacts();
            // People without any SMTP address cannot be saved and are reported as left out.
            List<Contact> savable = mined.Where(p => p.Addresses.Any(ContactKey.IsSmtp)).ToList();
            int skipped = mined.Count - savable.Count;
            string message = "Save " + Count(savable.Count, "person", "people") + " as Outlook contacts?";
            if (skipped > 0)
            {
                message += " " + Count(skipped, "internal colleague has", "internal colleagues have") + " no address to save and will be left out.";
            }
            if (savable.Count == 0 || !Host.Confirm("Save to Contacts", message))
            {
                return;
            }
            int failed = 0;
            foreach (Contact person in savable)
            {
                // At most three SMTP addresses are sent for each contact.
                List<string> smtps = person.Addresses.Where(ContactKey.IsSmtp).Take(3).ToList();
                // The organisation is left empty when it merely repeats the domain of the primary
                // address.
                if (!await ContactSync.CreateContactAsync(account, person.DisplayName, smtps,
                    ContactKey.DomainOf(person.PrimaryAddress) == person.Organisation ? null : person.Organisation,
                    person.Category, null).ConfigureAwait(true))
                {
                    failed++;
                }
            }
            if (failed > 0)
            {
                Host.Report("Save to Contacts", "Outlook would not save " + Count(failed, "contact", "contacts") + ".");
            }
        }

        /// <summary>The filtered account, or - when the filter is "all" - the first known account.</summary>
        public string AccountForNewContacts()
        {
            // A specific account filter wins; otherwise the first known account is used, or null
            // if there is none.
            if (_account != null && !_account.IsAll)
            {
                return _account.Value;
            }
            return (_sources.Accounts() ?? Array.Empty<MyPA.PlannerAccountInfo>()).FirstOrDefault()?.EntryId;
        }

        /// <summary>
        /// One gives "1 contact"; any other count is formatted for the current culture, so 1234
        /// gives "1,234 contacts" and 0 gives "0 contacts".
        /// </summary>
        private static string Count(int count, string one, string many) => count == 1 ? "1 " + one : string.Format("{0:N0} {1}", count, many);
    }
}
