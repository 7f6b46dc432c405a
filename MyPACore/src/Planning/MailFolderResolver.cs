using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using MyPACore.Properties;

using Outlook = Microsoft.Office.Interop.Outlook;
using OlDefaultFolders = Microsoft.Office.Interop.Outlook.OlDefaultFolders;

namespace MyPA.Planning
{
    /// <summary>
    /// Resolves, per mailbox, where MyPA puts the mail it moves.
    ///
    /// There are two destinations:
    ///
    /// - <b>An Archive folder</b> for mail that has been dealt with: the folder
    ///   chosen in Settings, or one with a well-known Archive name below the
    ///   store's root. When none exists and creation is allowed it is created
    ///   with the first of those names.
    /// - <b>The "Flagged" folder under the Inbox</b> for mail marked as a task:
    ///   the folder chosen in Settings, or one named "Flagged" under the
    ///   store's Inbox, created when missing and creation is allowed. An
    ///   account that is not configured gets none.
    /// </summary>
    /// <remarks>
    /// All Outlook access is injected, so the resolution and caching decisions
    /// are reachable by unit tests:
    /// <list type="bullet">
    ///   <item><c>lookupStore</c> resolves a store id to an Outlook store, which
    ///   is released here once used.</item>
    ///   <item><c>openFolder</c> opens a folder by entry id.</item>
    /// </list>
    /// </remarks>
    public sealed class MailFolderResolver
    {
        private readonly Func<string, Outlook.Store> _lookupStore;
        private readonly Func<string, Outlook.MAPIFolder> _openFolder;
        private readonly Settings _settings;
        private readonly object _gate = new object();

        // Keyed by the store and its setting, so a changed setting is resolved
        // afresh rather than answered from the cache.
        private readonly Dictionary<string, string> _archiveCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _taskCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public MailFolderResolver(
            Settings settings,
            Func<string, Outlook.Store> lookupStore,
            Func<string, Outlook.MAPIFolder> openFolder)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _lookupStore = lookupStore ?? throw new ArgumentNullException(nameof(lookupStore));
            _openFolder = openFolder ?? throw new ArgumentNullException(nameof(openFolder));
        }

        /// <summary>Raised when an Archive folder has been created. Arguments: (store id, entry id).</summary>
        public event Action<string, string> ArchiveFolderCreated;

        /// <summary>The reading of the Archive setting for <paramref name="storeId"/>.</summary>
        public MailFolderChoice ArchiveChoiceFor(string storeId)
        {
            return MailFolderChoice.ForArchiveFolder(ArchiveSettingFor(storeId));
        }

        /// <summary>The reading of the task folder setting; "none" for an account that is not configured.</summary>
        public MailFolderChoice TaskChoiceFor(string storeId)
        {
            // An account the user has not configured gets none.
            string raw = TaskSettingFor(storeId, out bool configured);
            if (!configured)
            {
                return MailFolderChoice.ForTaskFolder("none");
            }

            return MailFolderChoice.ForTaskFolder(raw);
        }

        /// <summary>
        /// The Archive lookup checks Primary, Personal, Secondary in that order; the task lookup
        /// checks Primary, Secondary, Personal. Either order only matters if two accounts share an
        /// id.
        /// </summary>
        private string ArchiveSettingFor(string storeId)
        {
            if (Same(storeId, _settings.PrimaryAccountEntryId))
                return _settings.PrimaryArchiveFolderEntryId;
            if (Same(storeId, _settings.PersonalAccountEntryId))
                return _settings.PersonalArchiveFolderEntryId;
            if (Same(storeId, _settings.SecondaryAccountEntryId))
                return _settings.SecondaryArchiveFolderEntryId;
            return null;
        }

        private string TaskSettingFor(string storeId, out bool configured)
        {
            // Set before the checks so every matched account reports configured, even when its own
            // setting is null.
            configured = true;
            if (Same(storeId, _settings.PrimaryAccountEntryId))
                return _settings.PrimaryTaskFolderEntryId;
            if (Same(storeId, _settings.SecondaryAccountEntryId))
                return _settings.SecondaryTaskFolderEntryId;
            if (Same(storeId, _settings.PersonalAccountEntryId))
                return _settings.PersonalTaskFolderEntryId;

            configured = false;
            return null;
        }

        /// <summary>
        /// Two null or empty ids never match, so an unset account id in Settings cannot claim a
        /// store whose id is also empty.
        /// </summary>
        private static bool Same(string a, string b)
        {
            return !string.IsNullOrEmpty(a)
                && !string.IsNullOrEmpty(b)
                && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The entry id of the store's Archive folder — the explicit choice, or
        /// an Archive named below the root — or null when the mailbox has none
        /// and creation was not allowed.
        /// </summary>
        public string ArchiveFolderEntryId(string storeId, bool create)
        {
            if (string.IsNullOrEmpty(storeId))
                return null;

            // An explicit folder choice is returned without touching Outlook or the cache, so it
            // is never checked for existence here.
            MailFolderChoice choice = ArchiveChoiceFor(storeId);
            if (choice.Kind == MailFolderChoiceKind.Folder)
                return choice.EntryId;

            // The key joins store id and current setting, e.g. "S1|" for an unset setting and
            // "S1|auto" after it changes, so a new setting misses the old entry.
            string key = storeId + "|" + ArchiveSettingFor(storeId);
            // The lock covers only the cache, not the Outlook work, so two callers can both miss
            // and both search; the later write simply overwrites.
            lock (_gate)
            {
                if (_archiveCache.TryGetValue(key, out string cached))
                    return cached;
            }

            bool created = false;
            // created is captured by the lambda and read after WithStore returns; it stays false
            // when the store lookup fails.
            string entryId = WithStore(storeId, store => FindOrCreateArchive(store, create, out created));
            // Null or empty results are never cached, so a mailbox without an Archive is searched
            // again on every call.
            if (!string.IsNullOrEmpty(entryId))
            {
                lock (_gate)
                    _archiveCache[key] = entryId;

                if (created)
                {
                    Logger.LogInfo("Created the 'Archive' folder in store " + storeId + " for archived mail.");
                    // Raised outside the lock, and only for the call that did the creating, not
                    // for later cache hits.
                    ArchiveFolderCreated?.Invoke(storeId, entryId);
                }
            }

            return entryId;
        }

        /// <summary>
        /// The entry id of the <c>Flagged</c> folder under the store's Inbox, or
        /// null when the account leaves flagged mail alone, or there is none and
        /// creation was not allowed.
        /// </summary>
        public string TaskFolderEntryId(string storeId, bool create)
        {
            if (string.IsNullOrEmpty(storeId))
                return null;

            MailFolderChoice choice = TaskChoiceFor(storeId);
            // Leave means the account keeps flagged mail where it is, which includes every account
            // not configured.
            if (choice.Kind == MailFolderChoiceKind.Leave)
                return null;
            if (choice.Kind == MailFolderChoiceKind.Folder)
                return choice.EntryId;

            // The out flag is discarded: an unconfigured account has already returned at the Leave
            // check.
            string key = storeId + "|" + TaskSettingFor(storeId, out bool _);
            lock (_gate)
            {
                if (_taskCache.TryGetValue(key, out string cached))
                    return cached;
            }

            bool created = false;
            string entryId = WithStore(storeId, store => FindOrCreateFlagged(store, create, out created));
            if (!string.IsNullOrEmpty(entryId))
            {
                lock (_gate)
                    _taskCache[key] = entryId;

                if (created)
                    Logger.LogInfo("Created the 'Flagged' folder under the Inbox in store " + storeId + " for emails marked as tasks.");
            }

            return entryId;
        }

        public Outlook.MAPIFolder OpenArchiveFolder(string storeId, bool create)
        {
            // A failed open clears every cached Archive id for the store, so the next call
            // searches or creates again.
            return Open(ArchiveFolderEntryId(storeId, create), () => ForgetArchive(storeId));
        }

        public Outlook.MAPIFolder OpenTaskFolder(string storeId, bool create)
        {
            return Open(TaskFolderEntryId(storeId, create), () => ForgetTaskFolder(storeId));
        }

        /// <summary>
        /// Forgets whatever was resolved for this store, so that a folder
        /// the user has since removed is looked for again.
        /// </summary>
        public void ForgetArchive(string storeId) => Forget(_archiveCache, storeId);

        public void ForgetTaskFolder(string storeId) => Forget(_taskCache, storeId);

        /// <summary>
        /// Removes every key starting with "storeId|", whatever setting it was cached under.
        /// </summary>
        private void Forget(Dictionary<string, string> cache, string storeId)
        {
            if (string.IsNullOrEmpty(storeId))
                return;

            lock (_gate)
            {
                string prefix = storeId + "|";
                List<string> stale = new List<string>();
                // Keys are gathered first because a Dictionary cannot be changed while it is being
                // enumerated.
                foreach (string key in cache.Keys)
                {
                    if (key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        stale.Add(key);
                }
                foreach (string key in stale)
                    cache.Remove(key);
            }
        }

        /// <summary>
        /// Any exception from opening turns into null after onFailure runs; callers cannot tell a
        /// missing folder from a failed one.
        /// </summary>
        private Outlook.MAPIFolder Open(string entryId, Action onFailure)
        {
            if (string.IsNullOrEmpty(entryId))
                return null;

            try
            {
                return _openFolder(entryId);
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("A configured mail folder could not be opened: " + ex.Message);

                // A folder that no longer opens may simply have been removed.
                // Forget it so it is resolved afresh rather than retrying the
                // same dead entry id.
                onFailure();
                return null;
            }
        }

        /// <summary>
        /// Resolves the store, runs <paramref name="work"/>, and releases the
        /// store whatever happens. Null when the store cannot be resolved.
        /// </summary>
        private string WithStore(string storeId, Func<Outlook.Store, string> work)
        {
            // Only the store is released here; COM objects obtained inside work must be released
            // by work itself.
            Outlook.Store store = null;
            try
            {
                store = _lookupStore(storeId);
                // A null store yields null without calling work.
                return store == null ? null : work(store);
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not resolve a mail folder in store " + storeId + ": " + ex.Message);
                return null;
            }
            finally
            {
                // The check allows test doubles that are not COM objects; releasing one would
                // throw.
                if (store != null && Marshal.IsComObject(store))
                    Marshal.ReleaseComObject(store);
            }
        }

        private static string FindOrCreateArchive(Outlook.Store store, bool create, out bool created)
        {
            created = false;
            Outlook.MAPIFolder root = null;
            try
            {
                root = store.GetRootFolder();
                return FindOrCreateChild(root, MailFolderChoice.ArchiveFolderNames, create, out created);
            }
            finally
            {
                if (root != null) Marshal.ReleaseComObject(root);
            }
        }

        private static string FindOrCreateFlagged(Outlook.Store store, bool create, out bool created)
        {
            created = false;
            Outlook.MAPIFolder inbox = null;
            try
            {
                inbox = store.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                return FindOrCreateChild(inbox, new[] { "Flagged" }, create, out created);
            }
            finally
            {
                if (inbox != null) Marshal.ReleaseComObject(inbox);
            }
        }

        /// <summary>
        /// Children are matched by name ignoring case against every entry of names; the first match
        /// in Outlook's own order wins.
        /// </summary>
        private static string FindOrCreateChild(
            Outlook.MAPIFolder parent,
            string[] names,
            bool create,
            out bool created)
        {
            created = false;
            if (parent == null)
                return null;

            Outlook.Folders children = null;
            Outlook.MAPIFolder made = null;
            try
            {
                children = parent.Folders;
                if (children == null)
                    return null;

                int count = children.Count;
                // Outlook collections are 1-based, so the loop runs 1 to Count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    Outlook.MAPIFolder child = null;
                    try
                    {
                        child = children[i];
                        string candidateName = child?.Name;
                        if (candidateName != null && Array.Exists(
                                names,
                                n => string.Equals(candidateName, n, StringComparison.OrdinalIgnoreCase)))
                        {
                            // EntryID is read before the finally releases child.
                            return child.EntryID;
                        }
                    }
                    finally
                    {
                        if (child != null) Marshal.ReleaseComObject(child);
                    }
                }

                // With create false a missing folder gives null and created stays false.
                if (!create)
                    return null;

                // Created with the first of the names.
                made = children.Add(names[0], OlDefaultFolders.olFolderInbox);
                created = made != null;
                return made?.EntryID;
            }
            finally
            {
                // made is released after its EntryID has been read into the return value.
                if (made != null) Marshal.ReleaseComObject(made);
                if (children != null) Marshal.ReleaseComObject(children);
            }
        }
    }
}
