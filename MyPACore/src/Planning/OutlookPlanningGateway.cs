/*
 * Connects the planner to Outlook over COM. It opens an account's calendar, Tasks, Journal and
 * Sent Items folders, keeps opened calendars in a shared cache, and watches folders for item
 * events. It also creates tasks and keeps work-log entries as Journal items stamped with MyPA user
 * properties. Settings map an account EntryID to its calendar, and a store lookup gives the other
 * default folders. COM objects are released in finally blocks unless a caller, the calendar cache
 * or a FolderSubscription takes them over. CalendarFor logs itself once by name when a replan is
 * running on its thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using MyPACore.Properties;

namespace MyPA.Planning
{
    /// <summary>
    /// Outlook implementation of <see cref="IBlockCommitTarget"/>.
    /// The gateway reads calendars from configured, explicitly opened folders.
    /// </summary>
    public sealed partial class OutlookPlanningGateway : IBlockCommitTarget
    {
        /// <summary>
        /// Named string properties addressed by DASL name; the two Column constants below repeat
        /// these names with a type suffix appended.
        /// </summary>
        private const string DaslBlockId = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-BlockId";
        private const string DaslBlockHash = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-BlockHash";
        private const string BlockIdColumn = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-BlockId/0x0000001F";
        private const string BlockHashColumn = "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-BlockHash/0x0000001F";
        /// <summary>
        /// Can be null; most members below then return null, false or an empty result instead of
        /// touching Outlook.
        /// </summary>
        private readonly Application _outlook;
        private readonly Settings _settings;
        private long _readItems;
        private long _readMs;

        public const string TaskEntryType = "Task";
        public const string EmailEntryType = "E-mail Message";
        public const string MeetingEntryType = "Meeting";
        private const string WorkLogKindProperty = "MyPA-WorkKind";
        private const string WorkLogSourceProperty = "MyPA-WorkSource";
        private const string WorkLogTaskIdProperty = "MyPA-WorkTaskId";
        private const int MapiNotFound = -2147221233;
        private const int ProgressRowInterval = 50;
        private const string PrAccess = "http://schemas.microsoft.com/mapi/proptag/0x0FF40003";
        private const int MapiAccessCreateContents = 16;
        private const string ContactPropertySet = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/";
        private const string Email1Column = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/8083001F";
        private const string Email2Column = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/8093001F";
        private const string Email3Column = "http://schemas.microsoft.com/mapi/id/{00062004-0000-0000-C000-000000000046}/80A3001F";
        private const string DisplayNameColumn = "http://schemas.microsoft.com/mapi/proptag/0x3001001F";
        private const string CompanyNameColumn = "http://schemas.microsoft.com/mapi/proptag/0x3A16001F";
        private const string HiddenProperty = "http://schemas.microsoft.com/mapi/proptag/0x10F4000B";
        private const string ContainerClassUnicode = "http://schemas.microsoft.com/mapi/proptag/0x3613001F";
        private const string ContainerClassAnsi = "http://schemas.microsoft.com/mapi/proptag/0x3613001E";
        public const int NameScanLimit = 4000;
        private const int MaxScannedWithoutDates = 2000;
        private const int MaxFoldersSearched = 250;
        private const int MaxFolderDepth = 6;
        private const string MailFlagStatus = "http://schemas.microsoft.com/mapi/proptag/0x10900003";
        private const string MailConversationId = "http://schemas.microsoft.com/mapi/proptag/0x30130102";
        private const string MailDeferredDelivery = "http://schemas.microsoft.com/mapi/proptag/0x000F0040";
        private const string MailPreview = "urn:schemas:httpmail:textdescription";
        private const int MaxMailFolderDepth = 8;
        private const int MaxMailFolders = 1000;
        private const string ContentCount = "http://schemas.microsoft.com/mapi/proptag/0x36020003";
        private const int MailBlockRows = 500;
        private const string ParentEntryId = "http://schemas.microsoft.com/mapi/proptag/0x0E090102";
        private const string StoreEntryId = "http://schemas.microsoft.com/mapi/proptag/0x0FFB0102";
        /// <summary>
        /// 3 * 1024 * 1024 = 3,145,728 bytes, computed as long because of the 3L.
        /// </summary>
        private const long MaxInlineImageBytes = 3L * 1024 * 1024;
        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes, also computed as long.
        /// </summary>
        private const long MaxInlineImagesBytes = 10L * 1024 * 1024;
        private const string MailUnreadFlag = "urn:schemas:httpmail:read";
        private const string MailKeywords = "urn:schemas-microsoft-com:office:office#Keywords";
        private const string MailAttachmentNames = "urn:schemas:httpmail:attachmentfilename";
        private const string MailLastModified = "DAV:getlastmodified";
        private const int MaxSearchRowsPerFolder = 300;
        private const int MaxSearchScannedWithoutDates = 3000;
        private const string AttachmentContentId = "http://schemas.microsoft.com/mapi/proptag/0x3712001F";
        private const string AttachmentHidden = "http://schemas.microsoft.com/mapi/proptag/0x7FFE000B";
        private const string CounterProposal = "http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/8257000B";
        private const string ProposedStart = "http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/82500040";
        private const string ProposedEnd = "http://schemas.microsoft.com/mapi/id/{00062002-0000-0000-C000-000000000046}/82510040";

        /// <summary>Connection state, for the replan's health gate: offline is
        /// untrustworthy, cached exchange is fine during a Microsoft outage.</summary>
        public bool IsConnected()
        {
            // Both references start null so the finally block releases only what was actually
            // obtained.
            NameSpace session = null;
            Accounts accounts = null;
            try
            {
                session = _outlook?.Session;
                if (session == null) return true;   // no evidence → assume healthy
                if (session.Offline) return false;

                // An account can be offline or disconnected while the session's
                // Offline still says no.
                accounts = session.Accounts;
                if (accounts != null)
                {
                    // Each Account is released in its own finally, including when the loop returns
                    // false early on an offline one.
                    foreach (Account account in accounts)
                    {
                        try
                        {
                            // If reading one account's mode throws, the empty catch skips that
                            // account, so it counts as connected and the loop goes on to the next.
                            OlExchangeConnectionMode mode = account.ExchangeConnectionMode;
                            if (mode == OlExchangeConnectionMode.olOffline
                                || mode == OlExchangeConnectionMode.olDisconnected)
                                return false;
                        }
                        catch { }
                        finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(account); }
                    }
                }
                // Reached when the session is online and no account reported offline or
                // disconnected. Cached or online modes do not change that, so two cached accounts
                // give true.
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not read Outlook's connection state: " + ex.Message);
                // As with a missing session, an unreadable state is treated as healthy rather than
                // as offline.
                return true;
            }
            finally
            {
                // Released in reverse order of acquisition, each guarded so one failure does not
                // skip the other.
                if (accounts != null) { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(accounts); } catch { } }
                if (session != null) { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(session); } catch { } }
            }
        }

        /// <summary>
        /// Opened calendar folders keyed by account EntryID, ignoring case. A value may be null: a
        /// calendar that failed to open is remembered as null until ReleaseCalendars empties the
        /// cache.
        /// </summary>
        private readonly Dictionary<string, MAPIFolder> _calendarFolders =
            new Dictionary<string, MAPIFolder>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards both the cache and _calendarUsers.
        /// </summary>
        private readonly object _calendarGate = new object();
        /// <summary>
        /// Number of scopes taken through UseCalendars; while it is above zero ReleaseCalendars
        /// leaves the cache alone.
        /// </summary>
        private int _calendarUsers;

        public OutlookPlanningGateway(Application outlook, Settings settings)
        {
            _outlook = outlook;
            _settings = settings;
        }

        /// <summary>
        /// Per thread, so a replan on one thread does not flag Outlook calls made on another; each
        /// thread starts at zero.
        /// </summary>
        [ThreadStatic]
        private static int _replanDepth;

        /// <summary>
        /// The distinct names NoteIfInsideReplan has recorded, one key per caller name.
        /// </summary>
        internal static ICollection<string> CallsReportedFromReplan { get { return _reportedFromReplan.Keys; } }

        /// <summary>
        /// Call at the top of anything that talks to Outlook. Inside a replan it
        /// records what called and carries on — the record is the point. The
        /// replan's post-phase records after itself, so a tick that replans more
        /// than once would otherwise name only its first caller.
        /// </summary>
        internal static void NoteIfInsideReplan(string what)
        {
            // Zero or below means no replan is active on this thread, so nothing is recorded.
            if (_replanDepth <= 0) return;
            // TryAdd fails for a name already present, so each caller name is logged once with its
            // stack trace and later calls return quietly.
            if (!_reportedFromReplan.TryAdd(what, true)) return;
            Logger.LogError("Outlook was called from inside a replan (" + what + "). A replan works from the store and must not call Outlook; this call goes round the drain and the health gate. Reported once per session."
                + Environment.NewLine + Environment.StackTrace, null);
        }

        /// <summary>
        /// Raises this thread's depth before returning the scope object; nested calls stack, so a
        /// depth of 2 still counts as inside a replan.
        /// </summary>
        public static IDisposable EnterReplan() { _replanDepth++; return new ReplanScope(); }

        public MAPIFolder CalendarFor(string accountEntryId)
        {
            // Noted before the argument checks, so even a call that ends in null is recorded
            // during a replan.
            NoteIfInsideReplan("CalendarFor");
            if (string.IsNullOrEmpty(accountEntryId) || _outlook == null || _settings == null)
                return null;
            MAPIFolder candidate;

            // Fast path: a cached entry, null included, is returned without opening anything.
            lock (_calendarGate)
                if (_calendarFolders.TryGetValue(accountEntryId, out candidate)) return candidate;

            // Resolve outside the lock, reacquire inside, and release the race loser.
            candidate = OpenConfiguredCalendar(accountEntryId);
            lock (_calendarGate)
            {
                // Another thread won while we were resolving. Never retain the loser.
                if (_calendarFolders.TryGetValue(accountEntryId, out MAPIFolder existing))
                {
                    // The losing thread's folder is released unless it is the very object already
                    // cached; a null candidate needs nothing.
                    if (candidate != null && !ReferenceEquals(candidate, existing))
                        try { System.Runtime.InteropServices.Marshal.ReleaseComObject(candidate); } catch { }
                    return existing;
                }
                // Stored even when null, so a calendar that cannot be opened is not retried until
                // ReleaseCalendars clears the cache.
                _calendarFolders[accountEntryId] = candidate;
                return candidate;
            }
        }

        /// <summary>
        /// Settings are checked in order primary, secondary, personal, so an account configured in
        /// more than one slot gets the first match. An account in none of them, or with an empty
        /// calendar id, gives null without logging.
        /// </summary>
        private MAPIFolder OpenConfiguredCalendar(string accountEntryId)
        {
            if (_settings == null || _outlook == null) return null;
            string calendarEntryId = null;
            if (accountEntryId == _settings.PrimaryAccountEntryId) calendarEntryId = _settings.PrimaryCalendarEntryId;
            else if (accountEntryId == _settings.SecondaryAccountEntryId) calendarEntryId = _settings.SecondaryCalendarEntryId;
            else if (accountEntryId == _settings.PersonalAccountEntryId) calendarEntryId = _settings.PersonalCalendarEntryId;
            if (string.IsNullOrEmpty(calendarEntryId)) return null;
            try
            {
                // The session is released on success; the returned folder belongs to the caller,
                // or to the cache when reached through CalendarFor.
                NameSpace session = _outlook.GetNamespace("MAPI");
                MAPIFolder opened = session.GetFolderFromID(calendarEntryId, accountEntryId);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(session);
                return opened;
            }
            catch (Exception ex)
            {
                // Only the end of the calendar id is logged, through Tail.
                Logger.LogError("Could not open the calendar …" + Tail(calendarEntryId) + " for " + Describe(accountEntryId) + ".", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the last twelve characters: an id of 48 characters logs characters 37 to 48, one
        /// of 8 characters logs whole, and null or empty gives "(none)".
        /// </summary>
        private static string Tail(string id)
        {
            if (string.IsNullOrEmpty(id)) return "(none)";
            return id.Length > 12 ? id.Substring(id.Length - 12) : id;
        }

        /// <summary>Open a calendar folder by EntryID directly. This does not establish
        /// that it is a default calendar.</summary>
        public MAPIFolder OpenCalendarFolder(string folderEntryId, string storeId)
        {
            // Unlike CalendarFor this bypasses the cache: each call opens a new folder, which the
            // caller must release.
            if (string.IsNullOrEmpty(folderEntryId) || _outlook == null) return null;
            NameSpace session = null;
            try
            {
                session = _outlook.GetNamespace("MAPI");
                // An empty storeId calls the overload without a store id; otherwise the store id
                // is passed along with the folder id.
                return string.IsNullOrEmpty(storeId)
                    ? session.GetFolderFromID(folderEntryId)
                    : session.GetFolderFromID(folderEntryId, storeId);
            }
            catch (Exception exception)
            {
                Logger.LogError("Could not open the calendar " + folderEntryId + " to plan around.", exception);
                return null;
            }
            finally { if (session != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(session); }
        }

        /// <summary>
        /// Counts one more user under the lock and hands this gateway to the returned
        /// CalendarScope. While the count is above zero, ReleaseCalendars does nothing.
        /// </summary>
        public IDisposable UseCalendars() { lock (_calendarGate) _calendarUsers++; return new CalendarScope(this); }
        public void ReleaseCalendars()
        {
            List<MAPIFolder> released;
            lock (_calendarGate)
            {
                // Any open scope defers the release completely, so a later call after the scopes
                // end is needed to empty the cache.
                if (_calendarUsers > 0) return;
                // Nulls stored for failed opens are left out. The folders are copied to a list and
                // the cache is cleared under the lock, then released after the lock is dropped.
                released = _calendarFolders.Values.Where(f => f != null).ToList();
                _calendarFolders.Clear();
            }
            // Release failures are swallowed so one bad folder does not stop the rest.
            foreach (MAPIFolder folder in released)
                try { System.Runtime.InteropServices.Marshal.ReleaseComObject(folder); } catch { }
        }

        public FolderSubscription WatchTaskFolders(IEnumerable<string> accountEntryIds, Action<string, object> onChanged)
        {
            // Watches each account's default Tasks folder; WatchCalendarFolders instead opens the
            // calendars configured in settings.
            return Watch(accountEntryIds, OpenDefaultTaskFolder, onChanged, "task");
        }

        public FolderSubscription WatchCalendarFolders(IEnumerable<string> accountEntryIds, Action<string, object> onChanged)
        {
            return Watch(accountEntryIds, OpenConfiguredCalendar, onChanged, "calendar");
        }

        /// <summary>
        /// Reports each message that lands in an account's Sent Items, with the people it went to.
        /// </summary>
        public FolderSubscription WatchSentItems(IEnumerable<string> accountEntryIds, Action<string, MyPA.Contacts.SentMessage> onSent)
        {
            // Only additions are passed through (addsOnly), and an added item that is not a
            // MailItem is dropped.
            return Watch(accountEntryIds, OpenSentFolder, (account, item) =>
            {
                if (!(item is MailItem mail) || onSent == null) return;
                try
                {
                    // Errors reading the message or thrown by onSent are only logged, so they do
                    // not escape the ItemAdd handler.
                    onSent(account, new MyPA.Contacts.SentMessage(ReadMailPeople(mail, true, null), mail.SentOn));
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("Could not read a message just sent: " + ex.Message);
                }
            }, "sent mail", addsOnly: true);
        }

        private MAPIFolder OpenSentFolder(string accountEntryId)
        {
            Store store = null;
            try
            {
                // Only the store is released here; the Sent Items folder returned goes to the
                // caller, and through Watch to the subscription.
                store = LookupStoreForAccount(accountEntryId);
                return store?.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
            }
            catch (Exception exception)
            {
                Logger.LogVerbose("Could not open the Sent Items folder for " + accountEntryId + ": " + exception.Message);
                return null;
            }
            finally { if (store != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(store); }
        }

        /// <summary>
        /// Watches one folder per account, opened by <paramref name="open"/>, and reports each
        /// item added or changed in it, and each removal with a null item. The subscription owns
        /// the folders and lets them go when disposed.
        /// </summary>
        private FolderSubscription Watch(IEnumerable<string> accountEntryIds, Func<string, MAPIFolder> open,
                                         Action<string, object> onChanged, string what, bool addsOnly = false)
        {
            // An empty subscription is returned instead of null when Outlook or the callback is
            // missing, so the result can be disposed on every path.
            var subscription = new FolderSubscription();
            if (_outlook == null || onChanged == null) return subscription;
            // Ids are de-duplicated ignoring case, so an account listed twice is watched once;
            // null or empty ids are skipped.
            var watched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var accountEntryId in accountEntryIds ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrEmpty(accountEntryId) || !watched.Add(accountEntryId)) continue;
                MAPIFolder folder = null;
                Items items = null;
                try
                {
                    // A null folder skips the account silently, for example an account with no
                    // calendar configured in settings.
                    folder = open(accountEntryId);
                    if (folder == null) continue;
                    // The Items collection raises the events, so it is kept in the subscription
                    // with the folder and the three handlers; an Items object that gets collected
                    // stops raising events.
                    items = folder.Items;
                    // The account is copied so each handler reports its own.
                    var account = accountEntryId;
                    ItemsEvents_ItemAddEventHandler onAdd = item => onChanged(account, item);
                    // Where only new items matter, changes and removals are heard and let pass.
                    ItemsEvents_ItemChangeEventHandler onChange = item => { if (!addsOnly) onChanged(account, item); };
                    // Removal events carry no item, so the callback receives null to mean
                    // something was removed.
                    ItemsEvents_ItemRemoveEventHandler onRemove = () => { if (!addsOnly) onChanged(account, null); };
                    items.ItemAdd += onAdd;
                    items.ItemChange += onChange;
                    items.ItemRemove += onRemove;
                    subscription.Add(folder, items, onAdd, onChange, onRemove);
                    // Ownership has passed to the subscription; clearing the locals keeps the
                    // finally block from releasing them.
                    folder = null;
                    items = null;
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose($"Could not watch the {what} folder of {accountEntryId}: " + ex.Message);
                }
                finally
                {
                    // Only a folder that could not be watched is released here.
                    if (items != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(items);
                    if (folder != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                }
            }
            // The count covers only folders that were opened and hooked, not every id passed in.
            Logger.LogVerbose($"Watching {subscription.Count} {what} folder(s).");
            return subscription;
        }
        private MAPIFolder OpenDefaultTaskFolder(string accountEntryId)
        {
            Store store = null;
            try
            {
                store = LookupStoreForAccount(accountEntryId);
                // The as cast means a default folder that is not a Folder comes back null.
                return store?.GetDefaultFolder(OlDefaultFolders.olFolderTasks) as Folder;
            }
            catch (Exception exception)
            {
                Logger.LogVerbose("Could not open the Tasks folder for " + accountEntryId + ": " + exception.Message);
                return null;
            }
            finally { if (store != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(store); }
        }

        /// <summary>
        /// Adds a task to the account's default Tasks folder, fills it from the OutlookTask, saves
        /// once and returns the new EntryID. It returns null for a null task, a missing store or
        /// folder, or any failure, and failures are logged.
        /// </summary>
        public string CreateTask(string accountEntryId, OutlookTask task, string notes = null)
        {
            if (task == null) return null;
            Store store = null;
            Folder tasks = null;
            TaskItem item = null;
            try
            {
                store = LookupStoreForAccount(accountEntryId);
                if (store == null) return null;
                tasks = store.GetDefaultFolder(OlDefaultFolders.olFolderTasks) as Folder;
                if (tasks == null) return null;

                item = (TaskItem)tasks.Items.Add(OlItemType.olTaskItem);
                item.Subject = task.Title ?? string.Empty;
                // Write notes only for explicitly new tasks: unlike status and
                // duration, notes are not yet reconciled as a sibling property.
                item.Categories = task.Category ?? string.Empty;
                // Negative estimates are clamped, so -15 minutes is saved as 0.
                item.TotalWork = Math.Max(0, task.EstimatedMinutes);
                // Priority and Status are cast straight to Outlook's enums, so their integer
                // values must already follow Outlook's numbering.
                item.Importance = (OlImportance)task.Priority;
                item.Status = (OlTaskStatus)task.Status;
                if (task.Intensity.HasValue) WriteIntensity(item, task.Intensity.Value);
                if (!string.IsNullOrWhiteSpace(notes)) item.Body = notes;
                // A completed task with no completion date gets today's date.
                if (task.Status == 2) // olTaskComplete
                    item.DateCompleted = task.DateCompleted ?? DateTime.Today;
                // DateTime.MinValue marks an unset date, which leaves the item's own value in
                // place.
                if (task.StartDate != DateTime.MinValue) item.StartDate = task.StartDate;
                if (task.DueDate != DateTime.MinValue) item.DueDate = task.DueDate;
                // Null = no alert.
                if (task.ReminderTime != null)
                    ReminderSupport.Apply(item, task.ReminderTime, ReminderSupport.StoreSupportsReminders(store));
                // The key and declared contacts are written only when present, so a task without
                // them carries no such properties.
                if (!string.IsNullOrEmpty(task.TaskKey)) WriteTaskKey(item, task.TaskKey);
                if (task.DeclaredContacts != null && task.DeclaredContacts.Count > 0)
                    WriteDeclaredContacts(item, task.DeclaredContacts);

                // A task created with time already recorded gets its ledger mark
                // in the same Save: this is a different store from the one that
                // holds the ledger, and there is no transaction across the pair,
                // so a separate follow-up save would be two failure windows for
                // one half-done action.
                if (task.RecordedMinutes > 0)
                    WriteRecordedWork(item, task.RecordedMinutes, task.RecordedOn);

                // One Save commits every field set above, the recorded-work mark included; the
                // EntryID is read after it.
                item.Save();
                return item.EntryID;
            }
            catch (Exception exception)
            {
                Logger.LogError("Could not create the task '" + task.Title + "'.", exception);
                return null;
            }
            finally
            {
                // Released in reverse order of acquisition, whether the call succeeded or not.
                if (item != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                if (tasks != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(tasks);
                if (store != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(store);
            }
        }
        /// <summary>
        /// Any kind other than Triage or Meeting maps to the Task entry type.
        /// </summary>
        public static string EntryTypeFor(WorkLogKind kind)
        {
            switch (kind)
            {
                case WorkLogKind.Triage: return EmailEntryType;
                case WorkLogKind.Meeting: return MeetingEntryType;
                default: return TaskEntryType;
            }
        }

        /// <summary>Open the Journal folder of an account's store. Callers own the
        /// returned COM object; it must be released.</summary>
        public MAPIFolder OpenJournalFolder(string accountEntryId)
        {
            Store store = null;
            try
            {
                store = LookupStoreForAccount(accountEntryId);
                // A missing store gives null through the null-conditional call; only the store is
                // released here.
                return store?.GetDefaultFolder(OlDefaultFolders.olFolderJournal);
            }
            catch (Exception exception)
            {
                Logger.LogError("Could not open the Journal folder for account " + accountEntryId + ".", exception);
                return null;
            }
            finally { if (store != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(store); }
        }

        public bool HasJournalFolder(string accountEntryId)
        {
            // Opens the folder only to test that it exists and releases it at once. Any open
            // failure is logged by OpenJournalFolder and reads as false.
            MAPIFolder folder = OpenJournalFolder(accountEntryId);
            if (folder == null) return false;
            System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
            return true;
        }

        /// <summary>Write one entry to the Journal of the account its time belongs
        /// to. Returns the EntryID, or null on failure.</summary>
        public string CreateWorkLogEntry(WorkLogEntry entry)
        {
            if (entry == null) return null;
            MAPIFolder journal = null;
            JournalItem item = null;
            try
            {
                // The Journal comes from the entry's own account, so entries of different accounts
                // land in different stores.
                journal = OpenJournalFolder(entry.AccountEntryId);
                if (journal == null)
                {
                    Logger.LogError("No Journal folder for account " + entry.AccountEntryId + "; the work log entry could not be saved.", null);
                    return null;
                }

                // If the added item is not a JournalItem, the call returns null without logging.
                item = journal.Items.Add(OlItemType.olJournalItem) as JournalItem;
                if (item == null) return null;
                // Fields and MyPA properties are all set before the single Save.
                ApplyToJournalItem(item, entry);
                item.Save();
                return item.EntryID;
            }
            catch (Exception exception)
            {
                Logger.LogError("Could not write the work log entry '" + entry.Title + "'.", exception);
                return null;
            }
            finally
            {
                if (item != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                if (journal != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(journal);
            }
        }

        public bool UpdateWorkLogEntry(WorkLogEntry entry)
        {
            // Only an entry that was already saved, and so has an EntryId, can be updated.
            if (string.IsNullOrEmpty(entry?.EntryId)) return false;
            // An id that cannot be resolved to a JournalItem returns false without logging.
            JournalItem item = ResolveJournalItem(entry.EntryId);
            if (item == null) return false;
            try
            {
                ApplyToJournalItem(item, entry);
                item.Save();
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogError("Could not update the work log entry '" + entry.Title + "'.", exception);
                return false;
            }
            finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(item); }
        }

        public bool DeleteWorkLogEntry(string entryId)
        {
            if (string.IsNullOrEmpty(entryId)) return false;
            // ResolveJournalItem also gives null when the lookup throws or the item is not a
            // JournalItem, so those cases report success too.
            JournalItem item = ResolveJournalItem(entryId);
            if (item == null) return true; // already gone is success
            try
            {
                item.Delete();
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogError("Could not delete work log entry " + entryId + ".", exception);
                return false;
            }
            finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(item); }
        }

        private JournalItem ResolveJournalItem(string entryId)
        {
            if (string.IsNullOrEmpty(entryId) || _outlook == null) return null;
            try
            {
                // An item of any other type comes back null through the as cast.
                return (_outlook.Session.GetItemFromID(entryId) as JournalItem);
            }
            catch (Exception)
            {
                // Lookup errors, such as an id no longer in the store, become null.
                return null;
            }
        }

        /// <summary>
        /// Writes the standard fields and then the three MyPA properties. ReadWorkLogEntry reads
        /// the same properties back and uses the kind property to recognise MyPA entries.
        /// </summary>
        private static void ApplyToJournalItem(JournalItem item, WorkLogEntry entry)
        {
            item.Type = EntryTypeFor(entry.Kind);
            item.Subject = entry.Title ?? string.Empty;
            item.Start = entry.Start;
            // Negative minutes are clamped, so -5 is saved as a duration of 0.
            item.Duration = Math.Max(0, entry.Minutes);
            item.Categories = entry.Category ?? string.Empty;

            UserProperties properties = item.UserProperties;
            try
            {
                // Kind and Source are stored as enum names that ParseEnum reads back; a null
                // TaskId is stored as empty text.
                SetUserProperty(properties, WorkLogKindProperty, entry.Kind.ToString());
                SetUserProperty(properties, WorkLogSourceProperty, entry.Source.ToString());
                SetUserProperty(properties, WorkLogTaskIdProperty, entry.TaskId ?? string.Empty);
            }
            finally
            {
                if (properties != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(properties);
            }
        }

        /// <summary>
        /// Reuses a property of that name or adds a text one; the false argument keeps it off the
        /// folder's field list. A null collection does nothing.
        /// </summary>
        private static void SetUserProperty(UserProperties properties, string name, string value)
        {
            if (properties == null) return;
            UserProperty property = null;
            try
            {
                property = properties.Find(name) ?? properties.Add(name, OlUserPropertyType.olText, false);
                if (property != null) property.Value = value ?? string.Empty;
            }
            catch (Exception exception)
            {
                // A failed stamp is only logged, so the caller still saves. If the kind stamp
                // fails, ReadWorkLogEntry later skips that entry.
                Logger.LogVerbose("Could not stamp " + name + " on a work log entry: " + exception.Message);
            }
            finally { if (property != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(property); }
        }

        /// <summary>All work-log entries in a local date range, from one account's
        /// Journal. Read-only.</summary>
        public IReadOnlyList<WorkLogEntry> ReadWorkLog(string accountEntryId, DateTime from, DateTime to)
        {
            // If anything fails, the entries read so far are still sorted and returned.
            var entries = new List<WorkLogEntry>();
            MAPIFolder journal = null;
            Items items = null;
            Items filtered = null;
            try
            {
                journal = OpenJournalFolder(accountEntryId);
                if (journal == null) return entries;

                items = journal.Items;
                // The window runs from midnight of from's day to midnight after to's day, so times
                // of day are ignored. A from at 14:00 and a to at 09:00 two days later cover three
                // whole days. Both bounds are written with the current culture's "g" pattern.
                filtered = items.Restrict("[Start] >= '" + from.Date.ToString("g") +
                    "' AND [Start] < '" + to.Date.AddDays(1).ToString("g") + "'");

                foreach (object rowObject in filtered)
                {
                    JournalItem item = rowObject as JournalItem;
                    // A row that is not a JournalItem is released and skipped.
                    if (item == null) { SafeReleaseCom(rowObject); continue; }
                    try
                    {
                        WorkLogEntry entry = ReadWorkLogEntry(item, accountEntryId);
                        // Journal items without the MyPA kind come back null and are left out.
                        if (entry != null) entries.Add(entry);
                    }
                    finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(item); }
                }
            }
            catch (Exception exception)
            {
                Logger.LogError("Could not read the work log for account " + accountEntryId + ".", exception);
            }
            finally
            {
                if (filtered != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(filtered);
                if (items != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(items);
                if (journal != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(journal);
            }

            // Sorted by Start in ascending order.
            entries.Sort((a, b) => a.Start.CompareTo(b.Start));
            return entries;
        }

        private static WorkLogEntry ReadWorkLogEntry(JournalItem item, string accountEntryId)
        {
            UserProperties properties = item.UserProperties;
            try
            {
                string kind = GetUserProperty(properties, WorkLogKindProperty);
                // Only the kind property marks an item as MyPA's; the source and task id may be
                // missing.
                if (string.IsNullOrEmpty(kind)) return null; // a Journal entry MyPA didn't write

                // End is derived as start plus duration: a 09:30 entry of 45 minutes ends at
                // 10:15. Negative durations count as zero.
                int minutes = Math.Max(0, item.Duration);
                DateTime start = item.Start;
                // An item with no EntryID gets a fresh GUID as LocalId, so each read gives it a
                // different one; otherwise LocalId equals EntryId.
                string entryId = item.EntryID;
                // Kind text that does not parse falls back to Task, and missing or unparsable
                // source text falls back to Stated.
                return new WorkLogEntry
                {
                    EntryId = entryId,
                    LocalId = string.IsNullOrEmpty(entryId) ? Guid.NewGuid().ToString("N") : entryId,
                    AccountEntryId = accountEntryId,
                    Title = item.Subject ?? string.Empty,
                    Category = item.Categories ?? string.Empty,
                    Start = start,
                    End = start.AddMinutes(minutes),
                    Kind = ParseEnum(kind, WorkLogKind.Task),
                    Source = ParseEnum(GetUserProperty(properties, WorkLogSourceProperty), WorkLogSource.Stated),
                    TaskId = GetUserProperty(properties, WorkLogTaskIdProperty),
                };
            }
            finally { if (properties != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(properties); }
        }

        /// <summary>
        /// Returns only string values: a missing property, a value of another type or any COM error
        /// gives null.
        /// </summary>
        private static string GetUserProperty(UserProperties properties, string name)
        {
            if (properties == null) return null;
            UserProperty property = null;
            try
            {
                property = properties.Find(name);
                return property?.Value as string;
            }
            catch (Exception) { return null; }
            finally { if (property != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(property); }
        }

        private static T ParseEnum<T>(string value, T fallback) where T : struct
        {
            // Matching ignores case, so "meeting" parses as Meeting. Null or unknown text gives
            // the fallback, while a numeric string parses as that number even when no member has
            // it.
            return Enum.TryParse(value, true, out T parsed) ? parsed : fallback;
        }

        /// <summary>Release a row that isn't the requested type. The Restrict
        /// collections above are Items objects; a row of another type is a COM
        /// reference the caller still owns.</summary>
        private static void SafeReleaseCom(object item)
        {
            // Null and non-COM objects are ignored, so the call can take any row.
            if (item != null && System.Runtime.InteropServices.Marshal.IsComObject(item))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
        }

    }
}
