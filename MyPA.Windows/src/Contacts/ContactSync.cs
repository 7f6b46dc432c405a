using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MyPA.Planning;

namespace MyPA.Contacts
{
    /// <summary>
    /// Makes the people list seem instant: the contact file remembers the work between runs, Outlook is read
    /// after it, and everything changed since then is caught up in the background.
    /// </summary>
    /// <remarks>
    /// The order is the whole of it.
    /// <para>
    /// 1. The contact file is read, and the people on it are on screen straight away.
    /// </para>
    /// <para>
    /// 2. Then Outlook's address book is read, and the contact folders are watched.
    /// </para>
    /// <para>
    /// 3. Then - and only then - the Sent Items watcher is switched on and sent mail since the last successful
    /// look is caught up, followed by the names in received mail.
    /// </para>
    /// </remarks>
    internal static class ContactSync
    {
        #region Deadlines

        /// <summary>
        /// A read's budget.
        /// </summary>
        private static readonly TimeSpan ReadDeadline = TimeSpan.FromMinutes(2);

        /// <summary>
        /// The catch-up's budget, shared by the sent-mail catch-up and the received-mail name scan.
        /// </summary>
        private static readonly TimeSpan CatchUpDeadline = TimeSpan.FromMinutes(30);

        /// <summary>A single contact write's budget.</summary>
        private static readonly TimeSpan WriteDeadline = TimeSpan.FromSeconds(60);

        /// <summary>How long an account's contacts wait after a folder change before they are re-read.</summary>
        private static readonly TimeSpan RefreshDebounce = TimeSpan.FromSeconds(2);

        /// <summary>How far back the received-mail name scan reads.</summary>
        private const int NameScanMonths = 3;

        #endregion

        #region State

        /// <summary>
        /// Guards the marks, the catch-up flag, the held messages and both timer slots; every touch
        /// of those goes through it.
        /// </summary>
        private static readonly object Gate = new object();

        private static ContactFile _file;
        private static bool _loaded;

        /// <summary>
        /// The mail marks, by account entry id.
        /// </summary>
        private static Dictionary<string, SentMailMark> _marks =
            new Dictionary<string, SentMailMark>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// While true, OnSent queues messages instead of applying them, so the catch-up and the
        /// live watcher never advance the same mark at once.
        /// </summary>
        private static bool _catchingUp;
        private static readonly List<KeyValuePair<string, SentMessage>> _heldWhileCatchingUp =
            new List<KeyValuePair<string, SentMessage>>();

        /// <summary>Saved a few seconds after the last change, so a catch-up is one write and not hundreds.</summary>
        private static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(3);

        private static Timer _saveTimer;

        /// <summary>One pending re-read per account.</summary>
        private static readonly Dictionary<string, Timer> _refreshTimers =
            new Dictionary<string, Timer>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Raised when the decisions on the contact file could not be used and were set aside.</summary>
        public static event EventHandler DecisionsSetAside;

        public static bool DecisionsWereSetAside
        {
            get;
            private set;
        }

        private static ContactBook Book
        {
            get { return Planner.Singleton?.Contacts; }
        }

        #endregion

        #region Loading

        public static async Task LoadAsync(
            IProgress<StoreLoadProgress> progress, CancellationToken cancellationToken)
        {
            Planner planner = Planner.Singleton;

            if (planner == null || planner.IsOffline)
            {
                return;
            }

            // Set before the work starts, so a second caller returns at once even if this load
            // later fails; a failed load is not retried.
            lock (Gate)
            {
                if (_loaded)
                {
                    return;
                }

                _loaded = true;
            }

            progress?.Report(new StoreLoadProgress(StoreLoadPhase.KeyContacts, 0, 0, 0, 0, null));

            await Task.Run(() =>
            {
                try
                {
                    ContactFile file = ContactFile.ForSweepModel();
                    // Marks and records come from the file before Outlook is read, which is what
                    // puts people on screen straight away.
                    ContactFileRecords read = file.LoadRecords();

                    lock (Gate)
                    {
                        // Copied, so later changes to the live marks never write back into what
                        // the file returned.
                        _marks = read.Marks.ToDictionary(p => p.Key, p => p.Value.Copy(), StringComparer.OrdinalIgnoreCase);
                    }

                    planner.Contacts.ReplaceMined(read.Records);

                    // Decisions load after the mined records; a set-aside flag is raised only
                    // once, on this load.
                    planner.Contacts.SetDecisions(file.LoadDecisions(out bool wasSetAside));
                    _file = file;
                    if (wasSetAside)
                    {
                        DecisionsWereSetAside = true;
                        DecisionsSetAside?.Invoke(null, EventArgs.Empty);
                    }
                }
                catch (Exception ex)
                {
                    // A bad file is logged and skipped; the address book is still read below.
                    Logger.LogError("Could not load the contact file.", ex);
                }
            }).ConfigureAwait(true);

            await OutlookWork.RunAsync(
                ReplanCoordinator.Health, OutlookWorkKind.Read, ReadDeadline,
                () => planner.LoadAddressBook(progress, cancellationToken),
                "Reading contacts").ConfigureAwait(true);

            // Folder watching starts only after the first full read, so a change event never
            // re-reads an account before it has been read once.
            StartWatchingContactFolders(planner);
        }

        /// <summary>
        /// Switched on by readiness - after the file and the contact folders, never before either of them.
        /// </summary>
        public static async Task CatchUpAsync(
            IProgress<StoreLoadProgress> progress, CancellationToken cancellationToken)
        {
            Planner planner = Planner.Singleton;

            if (planner == null || planner.IsOffline)
            {
                return;
            }

            Dictionary<string, SentMailMark> marks;

            lock (Gate)
            {
                if (_catchingUp)
                {
                    return;
                }

                // The flag and the cleared queue are set under the same lock, so no message lands
                // in a stale queue.
                _catchingUp = true;
                _heldWhileCatchingUp.Clear();

                // The catch-up works on a copy; the live marks change only if the read finishes.
                marks = _marks.ToDictionary(p => p.Key, p => p.Value.Copy(), StringComparer.OrdinalIgnoreCase);
            }

            try
            {
                // The watcher starts before the catch-up reads, so mail sent during the read is
                // held rather than lost between the two.
                planner.StartWatchingSentItems(OnSent);
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not watch Sent Items for people; the next startup will catch up instead.", ex);
            }

            IReadOnlyList<ContactRecord> found = null;

            bool read = await OutlookWork.RunAsync(
                ReplanCoordinator.Health, OutlookWorkKind.Read, CatchUpDeadline,
                () => found = planner.CatchUpSentMail(marks, progress, cancellationToken),
                "Finding people in sent mail").ConfigureAwait(true);

            List<KeyValuePair<string, SentMessage>> held;

            lock (Gate)
            {
                // A timed-out or failed read keeps the old marks, so the next run covers the same
                // window again.
                if (read)
                {
                    _marks = marks;
                }

                _catchingUp = false;

                // Taken and cleared under the lock, and the flag dropped in the same lock, so each
                // message is either held here or applied live, never both.
                held = _heldWhileCatchingUp.ToList();
                _heldWhileCatchingUp.Clear();
            }

            if (read && found != null)
            {
                planner.Contacts.AddMined(found);
            }

            // Held messages are applied after the catch-up's results, in arrival order; Apply
            // drops any the advanced mark already covers.
            foreach (KeyValuePair<string, SentMessage> message in held)
            {
                Apply(message.Key, message.Value);
            }

            await ScanInboundNamesAsync(planner, progress, cancellationToken).ConfigureAwait(true);

            ScheduleSave();
        }

        /// <summary>
        /// Reads the received mail of the last few months and folds the sender names in, for as long as any account
        /// has not had its names scanned yet.
        /// </summary>
        private static async Task ScanInboundNamesAsync(
            Planner planner, IProgress<StoreLoadProgress> progress, CancellationToken cancellationToken)
        {
            bool needed;

            lock (Gate)
            {
                // Only accounts with an entry id count; one without a mark, or with a mark never
                // name-scanned, makes the scan run.
                needed = planner.GetConfiguredAccounts()
                    .Where(a => !string.IsNullOrEmpty(a?.EntryId))
                    .Any(a => !_marks.TryGetValue(a.EntryId, out SentMailMark mark) || !mark.NamesScannedOn.HasValue);
            }

            if (!needed)
            {
                return;
            }

            IReadOnlyList<ContactObservation> names = null;

            bool read = await OutlookWork.RunAsync(
                ReplanCoordinator.Health, OutlookWorkKind.Read, CatchUpDeadline,
                () => names = planner.ReadInboundNames(progress, NameScanMonths, cancellationToken),
                "Finding names in received mail").ConfigureAwait(true);

            // On failure no account is marked, so the scan runs again next time.
            if (!read || names == null)
            {
                return;
            }

            planner.Contacts.ObserveNames(names);

            DateTime today = DateTime.Today;

            lock (Gate)
            {
                foreach (PlannerAccountInfo account in planner.GetConfiguredAccounts())
                {
                    if (string.IsNullOrEmpty(account?.EntryId))
                    {
                        continue;
                    }

                    if (!_marks.TryGetValue(account.EntryId, out SentMailMark mark))
                    {
                        mark = new SentMailMark();
                        _marks[account.EntryId] = mark;
                    }

                    // Every configured account is stamped, including ones with no mark yet, so the
                    // scan is not repeated for any of them.
                    mark.NamesScannedOn = today;
                }
            }
        }

        /// <summary>
        /// A sent message. One that arrives while the catch-up is running is held, then applied in received order
        /// once the catch-up is done.
        /// </summary>
        private static void OnSent(string accountEntryId, SentMessage message)
        {
            lock (Gate)
            {
                if (_catchingUp)
                {
                    _heldWhileCatchingUp.Add(new KeyValuePair<string, SentMessage>(accountEntryId, message));
                    return;
                }
            }

            Apply(accountEntryId, message);
        }

        private static void Apply(string accountEntryId, SentMessage message)
        {
            lock (Gate)
            {
                if (!_marks.TryGetValue(accountEntryId, out SentMailMark mark))
                {
                    mark = new SentMailMark();
                    _marks[accountEntryId] = mark;
                }

                // A message at or behind the mark is skipped, which keeps a held message from
                // being counted twice after the catch-up.
                if (!SentMailCatchUp.IsNews(mark, message))
                {
                    return;
                }

                SentMailCatchUp.Advance(mark, message);
            }

            // Added outside the lock; the book is not touched under Gate here.
            Book?.AddMined(ContactRecord.FromSentMessages(new[] { message }, accountEntryId));

            ScheduleSave();
        }

        private static void StartWatchingContactFolders(Planner planner)
        {
            try
            {
                // Unsubscribe first so repeated calls, as from Rewatch, leave exactly one handler.
                planner.ContactFolderChanged -= Planner_ContactFolderChanged;
                planner.ContactFolderChanged += Planner_ContactFolderChanged;
                planner.StartWatchingContactFolders();
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    "Could not watch the Contacts folders; contacts will refresh at the next startup.", ex);
            }
        }

        /// <summary>
        /// A store's contacts changed. Several changes often arrive together, so each account's re-read waits
        /// until two seconds after the last change for that account.
        /// </summary>
        private static void Planner_ContactFolderChanged(object sender, string accountEntryId)
        {
            if (string.IsNullOrEmpty(accountEntryId))
            {
                return;
            }

            lock (Gate)
            {
                // A pending timer is pushed back, so a burst of changes gives one re-read two
                // seconds after the last.
                if (_refreshTimers.TryGetValue(accountEntryId, out Timer timer))
                {
                    timer.Change(RefreshDebounce, Timeout.InfiniteTimeSpan);
                    return;
                }

                _refreshTimers[accountEntryId] = new Timer(
                    _ => RefreshAddressBook(accountEntryId), null, RefreshDebounce, Timeout.InfiniteTimeSpan);
            }
        }

        private static void RefreshAddressBook(string accountEntryId)
        {
            lock (Gate)
            {
                // The timer is removed before the re-read, so a change arriving during it starts a
                // new debounce.
                if (_refreshTimers.TryGetValue(accountEntryId, out Timer timer))
                {
                    timer.Dispose();
                    _refreshTimers.Remove(accountEntryId);
                }
            }

            Planner planner = Planner.Singleton;

            if (planner == null)
            {
                return;
            }

            // Fire and forget; this runs on a timer thread and nobody waits for it.
            _ = OutlookWork.RunAsync(
                ReplanCoordinator.Health, OutlookWorkKind.TransientRead, ReadDeadline,
                () => planner.RefreshAddressBook(accountEntryId),
                "Re-reading contacts");
        }

        #endregion

        #region The contact file

        public static void ChangeDecisions(Func<ContactDecisions, ContactDecisions> change)
        {
            ContactBook book = Book;

            if (book == null || change == null)
            {
                return;
            }

            lock (Gate)
            {
                // The change runs under Gate, so two callers never read and set decisions over
                // each other.
                book.SetDecisions(change(book.Decisions));
            }

            ScheduleSave();
        }

        public static void ScheduleSave()
        {
            lock (Gate)
            {
                // One shared timer; each call pushes the save three seconds past the latest
                // change.
                if (_saveTimer == null)
                {
                    _saveTimer = new Timer(_ => SaveNow(), null, SaveDelay, Timeout.InfiniteTimeSpan);
                    return;
                }

                _saveTimer.Change(SaveDelay, Timeout.InfiniteTimeSpan);
            }
        }

        public static void SaveNow()
        {
            ContactBook book = Book;
            // Null until LoadAsync has read the file, so nothing is saved before a load.
            ContactFile file = _file;

            if (book == null || file == null)
            {
                return;
            }

            try
            {
                Dictionary<string, SentMailMark> marks;

                lock (Gate)
                {
                    // Marks are copied under the lock and written outside it, so a slow write
                    // never holds Gate.
                    marks = _marks.ToDictionary(p => p.Key, p => p.Value.Copy(), StringComparer.OrdinalIgnoreCase);
                }

                file.SaveRecords(book.MinedRecords(), marks);
                file.SaveDecisions(book.Decisions);
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not save the contact file.", ex);
            }
        }

        #endregion

        #region Creating contacts

        public static async Task<bool> CreateContactAsync(
            string accountEntryId,
            string displayName,
            IReadOnlyList<string> addresses,
            string companyName,
            string category,
            string mobilePhone = null)
        {
            Planner planner = Planner.Singleton;

            if (planner == null || addresses == null || addresses.Count == 0)
            {
                return false;
            }

            // Committed at once, so the person appears now. The real entry id follows when Outlook says.
            string provisional = "provisional:" + Guid.NewGuid().ToString("N");
            // The provisional key makes the row visible before Outlook answers; it is removed on
            // failure or rekeyed to the real id.
            planner.Contacts.UpsertAddressBookEntry(new AddressBookEntry(
                provisional, accountEntryId, displayName, addresses, companyName, category,
                new[] { new ContactPhone("Mobile", mobilePhone) }));

            string entryId = null;

            bool saved = await OutlookWork.RunAsync(
                ReplanCoordinator.Health, OutlookWorkKind.Read, WriteDeadline,
                () => entryId = planner.CreateOutlookContact(
                    accountEntryId, displayName, addresses, companyName, category, mobilePhone),
                "Saving a contact", cooperative: true).ConfigureAwait(true);

            if (!saved || string.IsNullOrEmpty(entryId))
            {
                planner.Contacts.RemoveAddressBookEntry(provisional);
                return false;
            }

            planner.Contacts.RekeyAddressBookEntry(provisional, entryId);

            // With an Outlook category, the local category decision for these addresses is cleared
            // so the two do not disagree.
            if (!string.IsNullOrEmpty(category))
            {
                ChangeDecisions(d => d.SetCategory(addresses, null));
            }

            return true;
        }

        public static async Task<bool> CreateContactInOutlookAsync(
            string accountEntryId,
            string displayName,
            IReadOnlyList<string> addresses,
            string companyName,
            string category,
            string mobilePhone)
        {
            Planner planner = Planner.Singleton;

            if (planner == null)
            {
                return false;
            }

            bool shown = false;

            bool ran = await OutlookWork.RunAsync(
                ReplanCoordinator.Health, OutlookWorkKind.Read, WriteDeadline,
                () => shown = planner.DisplayNewContactInOutlook(
                    accountEntryId,
                    displayName,
                    addresses,
                    companyName,
                    category,
                    mobilePhone),
                "Opening a new contact in Outlook",
                cooperative: true).ConfigureAwait(true);

            // True only when the work ran and Outlook showed the form.
            return ran & shown;
        }

        #endregion

        #region Editing an Outlook contact

        /// <summary>
        /// Deletes the Outlook contact this entry came from.
        /// </summary>
        public static async Task<bool> DeleteContactAsync(string entryId, string accountEntryId)
        {
            Planner planner = Planner.Singleton;

            if (planner == null || string.IsNullOrEmpty(entryId))
            {
                return false;
            }

            // The row goes at once.
            planner.Contacts.RemoveAddressBookEntry(entryId);

            bool deleted = false;

            await OutlookWork.RunAsync(
                ReplanCoordinator.Health, OutlookWorkKind.Read, WriteDeadline,
                () => deleted = planner.DeleteOutlookContact(entryId),
                "Deleting a contact", cooperative: true).ConfigureAwait(true);

            if (!deleted)
            {
                RefreshAddressBook(accountEntryId);
            }

            return deleted;
        }

        /// <summary>
        /// Files an Outlook contact under a category. <paramref name="accountEntryId"/> names the account whose
        /// contacts are read back from Outlook afterwards.
        /// </summary>
        public static async Task<bool> SetContactCategoryAsync(
            string entryId, string accountEntryId, string category)
        {
            Planner planner = Planner.Singleton;

            if (planner == null || string.IsNullOrEmpty(entryId))
            {
                return false;
            }

            bool done = false;

            await OutlookWork.RunAsync(
                ReplanCoordinator.Health, OutlookWorkKind.Read, WriteDeadline,
                () => done = planner.SetOutlookContactCategories(entryId, category),
                "Categorising a contact", cooperative: true).ConfigureAwait(true);

            // Re-read whatever the outcome, so the list shows what Outlook really holds.
            RefreshAddressBook(accountEntryId);
            return done;
        }

        /// <summary>
        /// Adds addresses to a contact's blank slots. Returns how many were placed - maybe fewer than offered, and
        /// often none at all.
        /// </summary>
        public static async Task<int> AddContactAddressesAsync(
            string entryId, string accountEntryId, IReadOnlyList<string> addresses)
        {
            Planner planner = Planner.Singleton;

            if (planner == null || string.IsNullOrEmpty(entryId))
            {
                return 0;
            }

            int placed = 0;

            await OutlookWork.RunAsync(
                ReplanCoordinator.Health, OutlookWorkKind.Read, WriteDeadline,
                () => placed = planner.AddOutlookContactAddresses(entryId, addresses),
                "Adding addresses to a contact", cooperative: true).ConfigureAwait(true);

            RefreshAddressBook(accountEntryId);
            return placed;
        }

        /// <summary>
        /// Re-establishes the Contacts folder watches after they were cleared. The Sent Items watch is restarted
        /// too - the same hiccup can have stopped it.
        /// </summary>
        public static void Rewatch()
        {
            Planner planner = Planner.Singleton;

            if (planner == null)
            {
                return;
            }

            bool loaded;

            lock (Gate)
            {
                loaded = _loaded;
            }

            // Before LoadAsync has started, there is nothing to rewatch.
            if (!loaded)
            {
                // The initial load owns start-up; rewatching here would race it.
                return;
            }

            try
            {
                StartWatchingContactFolders(planner);
                planner.StartWatchingSentItems(OnSent);
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not re-establish the contact watches.", ex);
            }

            // A watch does not report the changes it missed while it was down.
            foreach (PlannerAccountInfo account in planner.GetConfiguredAccounts())
            {
                if (!string.IsNullOrEmpty(account?.EntryId))
                {
                    // Each account is queued for a debounced re-read to pick up changes made while
                    // the watch was down.
                    Planner_ContactFolderChanged(null, account.EntryId);
                }
            }
        }

        public static void Shutdown()
        {
            Planner planner = Planner.Singleton;

            try
            {
                if (planner != null)
                {
                    planner.ContactFolderChanged -= Planner_ContactFolderChanged;
                    planner.StopWatchingContactFolders();
                    planner.StopWatchingSentItems();
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not detach the contact watchers: " + ex.Message);
            }

            // A final save flushes any change still waiting on the save timer.
            SaveNow();
        }

        #endregion
    }
}
