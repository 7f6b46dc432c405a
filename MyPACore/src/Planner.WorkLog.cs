using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MyPA.Planning;
using OutlookInterop = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    /// <summary>
    /// Archiving mail, keeping the work log, turning a stretch of the calendar
    /// selection into a block of named kinds, and picking or clearing among
    /// meeting options (the HOLD: entries).
    /// </summary>
    public partial class Planner
    {
        /// <summary>
        /// Moves an item into the archive folder of the store it lives in.
        /// Sent mail is left alone, and unread mail is marked read first.
        /// Returns the moved item, or the original one where nothing was moved.
        /// </summary>
        private object MoveItemToArchive(object item, bool releaseOriginal = true)
        {
            // Only mail items get the sent check and the mark-as-read step. Any other item type
            // goes straight to the move.
            OutlookInterop.MailItem mail = item as OutlookInterop.MailItem;
            if (mail != null)
            {
                if (IsSentMailItem(mail))
                {
                    return item;
                }

                // The item is marked read before the move, so it arrives in the archive already
                // read.
                EnsureMailItemIsRead(mail);
            }

            OutlookInterop.Folder parent = null;
            OutlookInterop.Store store = null;
            OutlookInterop.MAPIFolder archive = null;
            string storeId = null;

            try
            {
                try
                {
                    // Parent is reached through dynamic because the item can be of any Outlook
                    // item type. If it cannot be read, the item is treated as having no folder and
                    // stays where it is.
                    parent = ((dynamic)item).Parent as OutlookInterop.Folder;
                }
                catch
                {
                    parent = null;
                }

                if (parent == null)
                {
                    return item;
                }

                try
                {
                    store = parent.Store;
                    // A null store id still goes on to OpenArchiveFolder. The catch below only
                    // forgets an archive when the id is known.
                    storeId = store != null ? store.StoreID : null;
                }
                catch
                {
                    store = null;
                    storeId = null;
                }

                // With no archive folder found and no exception, nothing is moved and the original
                // item is returned at the end.
                archive = MailFolders?.OpenArchiveFolder(storeId, true);
                if (archive != null)
                {
                    // The item's type is taken before Move, because the original reference is
                    // released straight afterwards.
                    bool isMail = item is OutlookInterop.MailItem;
                    // Move hands back a new object for the item in its new folder. That object,
                    // not the original, is what the caller gets.
                    object moved = ((dynamic)item).Move(archive);

                    if (isMail)
                    {
                        // Only mail moves are counted in the filing log. Other item types are
                        // moved silently.
                        MailFilingLog.Record(MailFilingKind.Read, archive);
                    }

                    if (releaseOriginal)
                    {
                        // The original is released only when the caller has said it will not use
                        // it again. A caller passing false keeps ownership of its reference.
                        Marshal.ReleaseComObject(item);
                    }

                    return moved;
                }
            }
            catch (Exception exception)
            {
                // The subject is read defensively, because the item may be in a state where
                // property access throws.
                object subject = SafeSubject((dynamic)item);
                Logger.LogError(string.Format("Could not archive '{0}'; it has been left where it was.", subject), exception);

                // The archive folder may have gone; it is looked up afresh next time.
                if (!string.IsNullOrEmpty(storeId))
                {
                    MailFolders?.ForgetArchive(storeId);
                }
            }
            finally
            {
                // The COM objects are released in the reverse order they were obtained, whether
                // the move succeeded, failed or returned early.
                if (archive != null)
                {
                    Marshal.ReleaseComObject(archive);
                }

                if (store != null)
                {
                    Marshal.ReleaseComObject(store);
                }

                if (parent != null)
                {
                    Marshal.ReleaseComObject(parent);
                }
            }

            // This is reached when no archive folder was found or the move threw. Either way the
            // caller gets the item it passed in.
            return item;
        }

        /// <summary>
        /// Raised when the work log changes, so the window holding it can refresh.
        /// </summary>
        public event EventHandler WorkLogChanged;

        /// <summary>
        /// Whether somewhere the work log can be kept has been found.
        /// </summary>
        public bool WorkLogAvailable { get; private set; }

        /// <summary>
        /// Whether this account keeps its own Journal folder, so a record made
        /// against it lands where it is held. Until the accounts have been
        /// checked every account is assumed to have one.
        /// </summary>
        public bool AccountHasWorkLog(string accountEntryId)
        {
            // The field is copied once. CheckWorkLogAvailable swaps in a complete new list, so
            // this reader sees either the old list or the new one, never a half-built one.
            List<string> journalled = _workLogAccounts;
            if (journalled == null)
            {
                // A null list means the accounts have not been checked yet. Answering true lets
                // records through until then.
                return true;
            }

            // A null account id is looked up as the empty string, and ids match ignoring case.
            return journalled.Contains(accountEntryId ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Finds the configured accounts that have a Journal folder, which is
        /// where the work log is kept.
        /// </summary>
        public bool CheckWorkLogAvailable()
        {
            bool any = false;
            List<string> journalled = new List<string>();

            // Accounts with no entry id are skipped, so they can never count as having a work log.
            foreach (PlannerAccountInfo info in GetConfiguredAccounts())
            {
                if (!string.IsNullOrEmpty(info?.EntryId) && Outlook.HasJournalFolder(info.EntryId))
                {
                    any = true;
                    journalled.Add(info.EntryId);
                }
            }

            // The list is assigned only after it is fully built, which is what lets
            // AccountHasWorkLog read it without the lock.
            _workLogAccounts = journalled;
            WorkLogAvailable = any;

            if (!any)
            {
                Logger.LogError("No account offers a Journal folder, so time spent cannot "
                                + "be recorded.", null);
            }

            // Listeners are told even when no account qualified, so a window can show that logging
            // is unavailable.
            WorkLogChanged?.Invoke(this, EventArgs.Empty);
            return any;
        }

        /// <summary>
        /// Records work under the entry's account. If that account has no
        /// Journal folder there is nowhere the entry can be created, so it is
        /// not recorded at all.
        /// </summary>
        public void LogWork(MyPA.Planning.WorkLogEntry entry)
        {
            // Entries of zero or negative minutes are ignored. Without a drain, nothing is
            // recorded, not even in the cache.
            if (entry == null || entry.Minutes <= 0 || Drain == null)
            {
                return;
            }

            if (!AccountHasWorkLog(entry.AccountEntryId))
            {
                Logger.LogInfo($"Not recording {entry.Minutes} min against {entry.AccountEntryId}: "
                               + "that account has no Journal folder to keep it in.");
                return;
            }

            // Visible immediately, so a reload landing before the drain cannot
            // revert to totals that do not count this.
            lock (_workLogGate)
            {
                // EntriesFor creates the day's list when it is missing, so a day that was never
                // read is started with just this entry.
                EntriesFor(entry.Date).Add(entry);
                Touch(entry.Date);
            }

            // The drain call sits outside the lock, so a slow Journal write does not hold up
            // readers of the cache.
            Drain.LogWork(entry);
            CountRecordedWork(entry);
            WorkLogChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Puts a day's entries into the cache if it does not already hold it,
        /// so a day is read from Outlook once rather than on every redraw of
        /// it. A day already cached is only marked as recently used.
        /// </summary>
        public void EnsureWorkLogCovers(System.DateTime date)
        {
            System.DateTime key = date.Date;
            bool have;
            lock (_workLogGate)
            {
                // Only the check happens under the lock. The Outlook read below runs without it,
                // so two callers may both read the same day, and the later result replaces the
                // earlier.
                have = _workLogByDate.ContainsKey(key);
                if (have)
                {
                    Touch(key);
                }
            }

            if (!have)
            {
                try
                {
                    RefreshWorkLog(key);
                }
                catch (System.Exception ex)
                {
                    // A day that cannot be read is known to be empty, rather than
                    // being asked again on every redraw.
                    Logger.LogError($"Could not read the work log for {key:d}: {ex.Message}", null);
                    lock (_workLogGate)
                    {
                        // The day is checked again because a refresh or another caller may have
                        // filled it while the read was failing. In that case the real entries win
                        // over the empty placeholder.
                        if (!_workLogByDate.ContainsKey(key))
                        {
                            _workLogByDate[key] = new List<MyPA.Planning.WorkLogEntry>();
                            Touch(key);
                        }
                    }
                }
            }
        }

        /// <summary>Marks a day as most recently used, and evicts the least
        /// recent ones beyond ten days; today is never evicted. Caller holds the lock.</summary>
        private void Touch(System.DateTime date)
        {
            // Remove-then-add moves the day to the end, which keeps the list ordered from least to
            // most recently used.
            _workLogDays.Remove(date);
            _workLogDays.Add(date);
            // With eleven days cached, one pass evicts the oldest day that is not today, bringing
            // the count back to ten.
            while (_workLogDays.Count > 10)
            {
                // Today is skipped even when it is the oldest, so the next-oldest day goes
                // instead.
                int i = _workLogDays.FindIndex(d => d != System.DateTime.Today);
                if (i < 0)
                {
                    break;
                }

                System.DateTime evicted = _workLogDays[i];
                _workLogDays.RemoveAt(i);
                // The entries are dropped along with the day. Entries still waiting in the drain
                // for that day are no longer visible in the cache.
                _workLogByDate.Remove(evicted);
            }
        }

        /// <summary>
        /// Amends an entry. An entry amended to no time at all is deleted.
        /// </summary>
        public void UpdateWorkLog(MyPA.Planning.WorkLogEntry entry)
        {
            if (entry == null || Drain == null)
            {
                return;
            }

            // The cache first, so a refresh landing before the drain cannot
            // revert to the old minutes.
            lock (_workLogGate)
            {
                // The entry is unfiled from every day, not just its own, because an amendment may
                // have moved it to another date.
                Unfile(entry.LocalId);
                // An entry amended to no minutes is only removed from the cache, never re-added.
                if (entry.Minutes > 0)
                {
                    EntriesFor(entry.Date).Add(entry);
                    Touch(entry.Date);
                }
            }

            // A zero-length amendment is an entry deleted.
            if (entry.Minutes > 0)
            {
                // Zero or negative minutes go to delete instead of update.
                Drain.UpdateWorkLog(entry);
            }
            else
            {
                Drain.DeleteWorkLog(entry);
            }

            RecountRecordedWork(entry, removed: false);

            WorkLogChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Removes an entry from the work log, from the cache at once and from
        /// the Journal through the drain.
        /// </summary>
        public void DeleteWorkLog(MyPA.Planning.WorkLogEntry entry)
        {
            if (entry == null || Drain == null)
            {
                return;
            }

            lock (_workLogGate)
            {
                // The cache removal happens first, under the lock, so a redraw never shows an
                // entry the drain is already deleting.
                Unfile(entry.LocalId);
            }

            Drain.DeleteWorkLog(entry);

            RecountRecordedWork(entry, removed: true);
            WorkLogChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Finds a cached entry by its local id or its entry id, for answering
        /// requests that name one.
        /// </summary>
        public MyPA.Planning.WorkLogEntry FindWorkLogEntry(string localId)
        {
            if (string.IsNullOrEmpty(localId))
            {
                return null;
            }

            lock (_workLogGate)
            {
                foreach (List<MyPA.Planning.WorkLogEntry> list in _workLogByDate.Values)
                {
                    // A match is accepted on either id, ignoring case. When several days hold a
                    // match, the first day the dictionary yields wins.
                    MyPA.Planning.WorkLogEntry found = list.FirstOrDefault(
                        e => e != null && (string.Equals(e.LocalId, localId, StringComparison.OrdinalIgnoreCase)
                                           || string.Equals(e.EntryId, localId, StringComparison.OrdinalIgnoreCase)));
                    if (found != null)
                    {
                        return found;
                    }
                }
            }

            return null;
        }

        private void Unfile(string localId)
        {
            if (string.IsNullOrEmpty(localId))
            {
                return;
            }

            foreach (List<MyPA.Planning.WorkLogEntry> list in _workLogByDate.Values)
            {
                // Null entries in a list are tolerated, and every entry with the id is removed,
                // not just the first.
                list.RemoveAll(e => string.Equals(e?.LocalId, localId, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// The cached entries for a day, in order of their start. Empty when
        /// the day is not cached.
        /// </summary>
        public IReadOnlyList<MyPA.Planning.WorkLogEntry> GetWorkLog(System.DateTime date)
        {
            lock (_workLogGate)
            {
                List<MyPA.Planning.WorkLogEntry> entries;
                if (!_workLogByDate.TryGetValue(date.Date, out entries))
                {
                    // An uncached day reads as empty. Call EnsureWorkLogCovers first to tell an
                    // empty day from an unread one.
                    return Array.Empty<MyPA.Planning.WorkLogEntry>();
                }

                // A sorted copy is returned, so callers cannot change the cached list or meet it
                // mid-change.
                return entries.OrderBy(e => e.Start).ToList();
            }
        }

        /// <summary>
        /// When the last cached entry of a day ended, or null when the day has none.
        /// </summary>
        public System.DateTime? LastWorkLoggedOn(System.DateTime date)
        {
            lock (_workLogGate)
            {
                List<MyPA.Planning.WorkLogEntry> entries;
                if (!_workLogByDate.TryGetValue(date.Date, out entries) || entries.Count == 0)
                {
                    return null;
                }

                // This is the latest end of any entry, which need not belong to the entry that
                // starts last.
                return entries.Max(e => e.End);
            }
        }

        /// <summary>
        /// Reads a day's entries from every configured account's Journal and
        /// replaces the cached day with them. Entries not yet written to the
        /// Journal (no entry id) are kept. Returns how many entries the day holds.
        /// </summary>
        public int RefreshWorkLog(System.DateTime date)
        {
            System.DateTime day = date.Date;
            List<MyPA.Planning.WorkLogEntry> entries = new List<MyPA.Planning.WorkLogEntry>();

            foreach (PlannerAccountInfo info in GetConfiguredAccounts())
            {
                if (!string.IsNullOrEmpty(info?.EntryId))
                {
                    // Outlook is read for the single day, outside the lock. An exception here
                    // leaves the cache untouched and reaches the caller.
                    entries.AddRange(Outlook.ReadWorkLog(info.EntryId, day, day));
                }
            }

            lock (_workLogGate)
            {
                List<MyPA.Planning.WorkLogEntry> cached;
                // Cached entries with no entry id have not reached the Journal yet. They are
                // carried over so a refresh before the drain does not lose them. Entries with an
                // id are replaced by what Outlook returned.
                List<MyPA.Planning.WorkLogEntry> pending = _workLogByDate.TryGetValue(day, out cached)
                    ? cached.Where(e => string.IsNullOrEmpty(e.EntryId)).ToList()
                    : new List<MyPA.Planning.WorkLogEntry>();

                entries.AddRange(pending);
                _workLogByDate[day] = entries;
                Touch(day);
            }

            WorkLogChanged?.Invoke(this, EventArgs.Empty);
            return entries.Count;
        }

        /// <summary>
        /// Marks the given days as recently used, so that eviction lets go of
        /// others first.
        /// </summary>
        public void TrimWorkLogCache(params System.DateTime[] keep)
        {
            lock (_workLogGate)
            {
                foreach (System.DateTime day in (keep ?? Array.Empty<System.DateTime>()).Select(d => d.Date))
                {
                    if (_workLogByDate.ContainsKey(day))
                    {
                        Touch(day);
                    }
                }
            }
        }

        /// <summary>The cached list for a day, created if missing. Caller holds the lock.</summary>
        private List<MyPA.Planning.WorkLogEntry> EntriesFor(System.DateTime date)
        {
            List<MyPA.Planning.WorkLogEntry> entries;
            if (!_workLogByDate.TryGetValue(date.Date, out entries))
            {
                entries = new List<MyPA.Planning.WorkLogEntry>();
                _workLogByDate[date.Date] = entries;
            }

            return entries;
        }

        /// <summary>
        /// One attempt at applying a journal write to Outlook: an update, a
        /// delete, or otherwise the creation of the entry.
        /// </summary>
        private bool ApplyJournalWriteToOutlook(MyPA.Planning.JournalWrite write)
        {
            MyPA.Planning.WorkLogEntry entry = write?.Entry;
            if (entry == null)
            {
                return false;
            }

            switch (write.Kind)
            {
                case MyPA.Planning.JournalWriteKind.Update:
                    return Outlook.UpdateWorkLogEntry(entry);
                case MyPA.Planning.JournalWriteKind.Delete:
                    // A delete is addressed by entry id, so it depends on the creation having
                    // recorded that id first.
                    return Outlook.DeleteWorkLogEntry(entry.EntryId);
                default:
                    // Creation hands back the entry id, which is what a later
                    // write refers to, so it is recorded on the entry.
                    string createdId = Outlook.CreateWorkLogEntry(entry);
                    // Without an id the creation counts as failed and the entry keeps no id, so it
                    // stays pending in any refresh.
                    if (string.IsNullOrEmpty(createdId))
                    {
                        return false;
                    }
                    // The id is set on the same entry object the cache holds, so later writes and
                    // refreshes see it as written.
                    entry.EntryId = createdId;
                    return true;
            }
        }

        /// <summary>
        /// The journal writes still owed.
        /// </summary>
        public MyPA.Planning.JournalWriteQueue JournalWrites => Drain?.JournalWrites;

        /// <summary>
        /// Applies up to the given number of journal writes still owed.
        /// </summary>
        public int DrainJournalWrites(int max = 20)
        {
            // With no drain, nothing is applied and zero is reported.
            return Drain?.DrainJournalWrites(max) ?? 0;
        }

        // ---- Time blocks --------------------------------------------------

        /// <summary>
        /// Block out time as out-of-office (Commute, Lunch).
        /// </summary>
        public void BlockOffTimeForCommuting()
        {
            Logger.LogCommand("Block off commuting time");
            BlockOffTime(_settings.CommutingApptTitle, OutlookInterop.OlBusyStatus.olOutOfOffice);
        }

        public void BlockOffTimeForLunch()
        {
            Logger.LogCommand("Block off lunch time");
            BlockOffTime(_settings.LunchApptTitle, OutlookInterop.OlBusyStatus.olOutOfOffice);
        }

        public void BlockOffTimeForOOO()
        {
            Logger.LogCommand("Block off out of office time");
            BlockOffTime(_settings.OOOApptTitle, OutlookInterop.OlBusyStatus.olOutOfOffice);
        }

        /// <summary>
        /// Block out time as a work session: Working Elsewhere, carrying the
        /// maximum intensity the session may rise to.
        /// </summary>
        public void BlockOffTimeForWorkingElsewhere(int? maxIntensity = null)
        {
            Logger.LogCommand("Block off working elsewhere", "maxIntensity=" + (maxIntensity?.ToString() ?? "none"));
            BlockOffTime(_settings.WorkSessionApptTitle, OutlookInterop.OlBusyStatus.olWorkingElsewhere,
                         maxIntensity: maxIntensity);
        }

        /// <summary>
        /// Block out time as a meeting option: Tentative, carrying the
        /// "HOLD: " prefix, its location and how far before it to be reminded.
        /// </summary>
        public void BlockOffTimeForTentativeMeeting(string meetingName, string location, int commuteTime, bool markAsPrivate)
        {
            Logger.LogCommand("Block off tentative meeting",
                              "meeting=" + meetingName + ", location=" + location
                              + ", commute=" + commuteTime + ", private=" + markAsPrivate);
            // The commute time becomes the reminder lead, in minutes before the start.
            BlockOffTime(HoldPrefix + meetingName, OutlookInterop.OlBusyStatus.olTentative,
                         location, commuteTime, markAsPrivate);
        }

        /// <summary>
        /// Reads the calendar selection: the folder it runs through and the
        /// stretch of time it covers.
        /// </summary>
        private bool TryGetCalendarSelection(out OutlookInterop.Folder folder, out DateTime start, out DateTime end)
        {
            folder = null;
            start = DateTime.MinValue;
            end = DateTime.MinValue;

            OutlookInterop.Explorer explorer = _outlookApp.ActiveExplorer();
            OutlookInterop.View view = explorer?.CurrentView as OutlookInterop.View;
            // Only a calendar view has a selected time range; from any other view nothing is
            // blocked out.
            if (view == null || view.ViewType != OutlookInterop.OlViewType.olCalendarView)
            {
                return false;
            }

            OutlookInterop.CalendarView calendar = view as OutlookInterop.CalendarView;
            if (calendar == null)
            {
                return false;
            }

            folder = explorer.CurrentFolder as OutlookInterop.Folder;
            if (folder == null)
            {
                return false;
            }

            // The selection is used as Outlook gives it, with no rounding or length check.
            start = calendar.SelectedStartTime;
            end = calendar.SelectedEndTime;
            return true;
        }

        /// <summary>
        /// Blocks out the current calendar selection with an appointment that
        /// has its reminder set.
        /// </summary>
        private void BlockOffTime(string title, OutlookInterop.OlBusyStatus busyStatus,
                                  string location = "", int reminderTime = 0,
                                  bool markAsPrivate = false, int? maxIntensity = null)
        {
            // The wait cursor is restored in finally, even when the selection cannot be read or
            // saving throws.
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                if (TryGetCalendarSelection(out OutlookInterop.Folder folder, out DateTime startTime, out DateTime endTime))
                {
                    CreateBlock(folder, title, startTime, endTime, busyStatus,
                                location, reminderTime, markAsPrivate, maxIntensity);
                }
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        private void CreateBlock(OutlookInterop.Folder folder, string title, DateTime start, DateTime end,
                                 OutlookInterop.OlBusyStatus busyStatus, string location, int reminderTime,
                                 bool markAsPrivate, int? maxIntensity, bool reminderSet = true)
        {
            // AddItemTo is asked for an appointment item, and the result is cast directly to
            // AppointmentItem.
            OutlookInterop.AppointmentItem block = (OutlookInterop.AppointmentItem)AddItemTo(folder, OutlookInterop.OlItemType.olAppointmentItem);

            block.Subject = title;
            block.Start = start;
            block.End = end;
            block.BusyStatus = busyStatus;
            // The reminder is on by default, and a reminder time of zero fires at the start
            // itself.
            block.ReminderSet = reminderSet;
            block.ReminderMinutesBeforeStart = reminderTime;
            block.Location = location ?? string.Empty;
            block.Sensitivity = markAsPrivate ? OutlookInterop.OlSensitivity.olPrivate : OutlookInterop.OlSensitivity.olNormal;

            // Importance carries the session's maximum intensity; Normal when
            // none is given.
            block.Importance = (OutlookInterop.OlImportance)(maxIntensity ?? (int)OutlookInterop.OlImportance.olImportanceNormal);

            block.Save();
        }

        // ---- Meeting options ----------------------------------------------

        /// <summary>
        /// Confirms the selected meeting option: frees the others that were
        /// blocked out as alternatives, then makes this one firm.
        /// </summary>
        public void PickMeetingOption()
        {
            Logger.LogCommand("Pick meeting option");

            Cursor.Current = Cursors.WaitCursor;
            try
            {
                if (TryGetSelectedHold(out OutlookInterop.Folder folder, out OutlookInterop.AppointmentItem hold))
                {
                    ConfirmMeetingOption(folder, hold);
                }
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Removes the selected meeting option and its siblings.
        /// </summary>
        public void ClearAllMeetingOptions()
        {
            Logger.LogCommand("Clear meeting options");

            Cursor.Current = Cursors.WaitCursor;
            try
            {
                if (TryGetSelectedHold(out OutlookInterop.Folder folder, out OutlookInterop.AppointmentItem hold))
                {
                    // With no entry id to keep, every option with this subject is deleted, the
                    // selected one included.
                    RemoveMeetingOptions(folder, hold.Subject, keepEntryId: null);
                }
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Meeting options are ordinary tentative appointments carrying the
        /// "HOLD: " prefix. Anything else selected does not count: picking one
        /// would strip the prefix from something that was never an option.
        /// </summary>
        private bool TryGetSelectedHold(out OutlookInterop.Folder folder, out OutlookInterop.AppointmentItem hold)
        {
            folder = null;
            hold = null;

            OutlookInterop.Explorer explorer = _outlookApp.ActiveExplorer();
            OutlookInterop.Selection selection = explorer?.Selection;
            // Exactly one item must be selected; any other count does nothing.
            if (selection == null || selection.Count != 1)
            {
                return false;
            }

            // Outlook's Selection is indexed from 1, so this is the only selected item.
            OutlookInterop.AppointmentItem item = selection[1] as OutlookInterop.AppointmentItem;
            if (!IsMeetingOption(item))
            {
                return false;
            }

            folder = explorer.CurrentFolder as OutlookInterop.Folder;
            if (folder == null)
            {
                return false;
            }

            hold = item;
            return true;
        }

        /// <summary>
        /// Whether an item is a meeting option: a tentative appointment whose
        /// subject carries the "HOLD: " prefix.
        /// </summary>
        public static bool IsMeetingOption(OutlookInterop.AppointmentItem item)
        {
            if (item == null)
            {
                return false;
            }

            try
            {
                return item.BusyStatus == OutlookInterop.OlBusyStatus.olTentative
                    && !string.IsNullOrEmpty(item.Subject)
                    && item.Subject.StartsWith(HoldPrefix, StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Makes a meeting option firm: its alternatives are removed, it becomes
        /// Busy, and the "HOLD: " prefix falls off its subject.
        /// </summary>
        private void ConfirmMeetingOption(OutlookInterop.Folder folder, OutlookInterop.AppointmentItem hold)
        {
            // The subject is read before the siblings are deleted, because it is what identifies
            // them.
            string heldSubject = hold.Subject;

            // The selected option is spared by its entry id, since it shares the exact subject
            // with the options being removed.
            RemoveMeetingOptions(folder, heldSubject, keepEntryId: hold.EntryID);

            hold.BusyStatus = OutlookInterop.OlBusyStatus.olBusy;
            // The prefix can be cut off by length because IsMeetingOption has already proved the
            // subject starts with it.
            hold.Subject = heldSubject.Substring(HoldPrefix.Length);
            hold.Save();
        }

        private void RemoveMeetingOptions(OutlookInterop.Folder folder, string subject, string keepEntryId)
        {
            foreach (OutlookInterop.AppointmentItem option in FindMeetingOptions(folder, subject))
            {
                try
                {
                    // The continue still passes through finally, so the kept option's extra
                    // reference is released too.
                    if (string.Equals(option.EntryID, keepEntryId, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    option.Delete();
                }
                finally
                {
                    SafeRelease(option);
                }
            }
        }

        /// <summary>
        /// Tentative appointments with the given subject from today onwards,
        /// found with a restricted Items set rather than by walking the
        /// calendar. Caller owns the returned items and must release them.
        /// </summary>
        private List<OutlookInterop.AppointmentItem> FindMeetingOptions(OutlookInterop.Folder folder, string subject)
        {
            List<OutlookInterop.AppointmentItem> matches = new List<OutlookInterop.AppointmentItem>();
            if (folder == null || string.IsNullOrEmpty(subject))
            {
                return matches;
            }

            OutlookInterop.Items items = null;
            OutlookInterop.Items restricted = null;

            try
            {
                items = folder.Items;
                // Restrict narrows the search to tentative items starting from today's midnight.
                // The subject is compared afterwards, exactly and with case.
                restricted = items.Restrict("[BusyStatus]=" + (int)OutlookInterop.OlBusyStatus.olTentative
                                            + " and [Start]>='" + DateTime.Today.ToString("g") + "'");

                foreach (object obj in restricted)
                {
                    OutlookInterop.AppointmentItem item = obj as OutlookInterop.AppointmentItem;
                    if (item != null && string.Equals(item.Subject, subject, StringComparison.Ordinal))
                    {
                        matches.Add(item);
                    }
                    else
                    {
                        // Items that do not match are released straight away. Matching items pass
                        // to the caller, which owns them.
                        SafeRelease(obj);
                    }
                }
            }
            catch (Exception exception)
            {
                // On failure, whatever matched before the error is still returned, and the
                // released collections are not reused.
                Logger.LogError("Could not read the meeting options from the calendar.", exception);
            }
            finally
            {
                SafeRelease(restricted);
                SafeRelease(items);
            }

            return matches;
        }

        /// <summary>
        /// The tentative holds in the planning store, one per subject in order
        /// of their start, for the planning window to list.
        /// </summary>
        public IReadOnlyList<HeldMeeting> GetHeldMeetings()
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<HeldMeeting> held = new List<HeldMeeting>();

            if (_store == null)
            {
                return held;
            }

            // Null entries sort last, so they are skipped after the real ones.
            foreach (OutlookAppointment entry in _store.Snapshot().Appointments.OrderBy(a => a != null ? a.StartTime : DateTime.MaxValue))
            {
                if (entry == null
                    || !entry.IsTentative
                    || string.IsNullOrEmpty(entry.Title)
                    || !entry.Title.StartsWith(HoldPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                // Titles are deduplicated ignoring case. Because of the ordering, the
                // earliest-starting hold of each subject is the one listed.
                if (!seen.Add(entry.Title))
                {
                    continue;
                }

                // The reminder minutes are shown as the commute time, mirroring how the hold was
                // created.
                held.Add(new HeldMeeting(entry.Title.Substring(HoldPrefix.Length), entry.Location,
                                         entry.ReminderMinutes, entry.IsPrivate));
            }

            return held;
        }
    }
}
