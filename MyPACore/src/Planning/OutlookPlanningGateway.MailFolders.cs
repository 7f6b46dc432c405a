/*
 * Reads Outlook mail stores through the Outlook COM interop without changing them. It lists a
 * store's mail folders with their counts, recounts them, pages through a folder newest first,
 * opens a longer-lived reader over a folder, gathers body previews for time windows, collects the
 * latest mail with attachments and reads one conversation. Most readers open a folder from an
 * entry id and a store id, ask it for an Outlook Table narrowed by a restriction on the folder
 * kind's time column, and sort that column descending. They then turn the rows into MailRow values
 * through ReadMailRow, with TableBlocks pulling the rows lazily in blocks. Most COM objects it
 * opens are released with Marshal.ReleaseComObject in finally blocks, and failures generally end
 * in a log line and an empty or partial result rather than an exception. BuildPersonTerms
 * separately builds a DASL filter for one person's mail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using MyPA.Mail;

namespace MyPA.Planning
{
    /// <summary>
    /// The component that reads Outlook for planning and for mail triage.
    /// Every item is handed back by its Outlook entry id and its store id,
    /// never as the item itself.
    /// </summary>
    public sealed partial class OutlookPlanningGateway : IBlockCommitTarget
    {
        // The DASL terms that find a person's mail: the sender's address and
        // name columns, and the To and Cc display lines. Which half applies
        // depends on how the person is matched.
        private static string BuildPersonTerms(IReadOnlyList<string> addresses, string displayName, PersonMatch match)
        {
            // Each term is one LIKE comparison against a single column, so a message that matches
            // any one column matches the person once the terms are joined with OR below.
            var terms = new List<string>();

            // Who sent it: the sender's address columns, and its name when
            // that is long enough to be telling.
            if (match != PersonMatch.Recipients)
            {
                // This sender half runs for every match value except PersonMatch.Recipients, and
                // the recipient half below runs for every value except the enum's default. The
                // default value therefore yields sender terms only, Recipients yields recipient
                // terms only, and any other value yields both. A null address list is treated as
                // empty.
                foreach (var address in addresses ?? Array.Empty<string>())
                {
                    var like = Quote("%" + address.Replace("%", "").Replace("_", "") + "%");
                    // The same pattern is tried against three sender columns, which adds three
                    // terms per address.
                    terms.Add("\"http://schemas.microsoft.com/mapi/proptag/0x0C1F001F\" LIKE " + like);
                    terms.Add("\"http://schemas.microsoft.com/mapi/proptag/0x5D01001F\" LIKE " + like);
                    terms.Add("\"http://schemas.microsoft.com/mapi/proptag/0x5D02001F\" LIKE " + like);
                }
                // A name shorter than four characters after trimming, such as "Al", adds no
                // sender-name term, and neither does a null or blank name. The name is trimmed,
                // but unlike the addresses its % and _ are kept.
                if (!string.IsNullOrWhiteSpace(displayName) && displayName.Trim().Length >= 4)
                    terms.Add("\"http://schemas.microsoft.com/mapi/proptag/0x0C1A001F\" LIKE " + Quote("%" + displayName.Trim() + "%"));
            }

            // Who was written to — the To and Cc display lines, by name and
            // by address.
            if (match != default(PersonMatch))
            {
                // Here the name only needs to be non-blank, with no length minimum, and it is
                // tried against both display lines.
                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    var like = Quote("%" + displayName.Trim() + "%");
                    terms.Add("\"http://schemas.microsoft.com/mapi/proptag/0x0E04001F\" LIKE " + like);
                    terms.Add("\"http://schemas.microsoft.com/mapi/proptag/0x0E03001F\" LIKE " + like);
                }
                // Each address is stripped of % and _ as in the sender half and matched against
                // both display lines, which adds two terms per address.
                foreach (var address in addresses ?? Array.Empty<string>())
                {
                    var like = Quote("%" + address.Replace("%", "").Replace("_", "") + "%");
                    terms.Add("\"http://schemas.microsoft.com/mapi/proptag/0x0E04001F\" LIKE " + like);
                    terms.Add("\"http://schemas.microsoft.com/mapi/proptag/0x0E03001F\" LIKE " + like);
                }
            }

            // Unknown terms return nothing rather than everything — loosening
            // ownership is never safe.
            if (terms.Count == 0)
                return "\"http://schemas.microsoft.com/mapi/proptag/0x0037001F\" IS NULL AND \"http://schemas.microsoft.com/mapi/proptag/0x0037001F\" IS NOT NULL";

            // Each term is parenthesised before the OR join; for example, one address, no name and
            // a match value that takes only the sender half give three parenthesised terms joined
            // by two ORs. The fallback above can never hold, since no column is both null and not
            // null, so it matches no item.
            return string.Join(" OR ", terms.Select(t => "(" + t + ")"));
        }

        // ---------- Read-only mail triage ----------

        /// <summary>
        /// The store's mail folders, walked from its root up to eight levels
        /// deep, each with its path, its kind and its item count. Read-only;
        /// empty when the store cannot be found.
        /// </summary>
        public IReadOnlyList<MailFolderInfo> ReadMailFolders(
            string storeId, string archiveFolderEntryId, CancellationToken cancellationToken = default)
        {
            // found is both the result and the walk's running count: Walk stops adding once it
            // holds MaxMailFolders entries, and whatever was gathered before an error is still
            // returned.
            var found = new List<MailFolderInfo>();
            // Declared outside the try so that the finally can release them whichever step fails.
            Microsoft.Office.Interop.Outlook.Store store = null;
            Microsoft.Office.Interop.Outlook.MAPIFolder root = null;
            try
            {
                // A store that cannot be found returns the empty list, and the finally still runs
                // with nothing to release.
                store = LookupStoreForAccount(storeId);
                if (store == null)
                    return found;

                // Which stock folder each entryid is, so the list can give
                // the Sent box and the rest their usual places.
                var kinds = new Dictionary<string, MailFolderKind>(StringComparer.OrdinalIgnoreCase);
                // The kind map compares entry ids ignoring case, so an id in either letter case
                // finds the same kind.
                var stockDefaults = new[]
                {
                    (Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderDrafts, MailFolderKind.Drafts),
                    (Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderSentMail, MailFolderKind.Sent),
                    (Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderInbox, MailFolderKind.Inbox),
                    (Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderOutbox, MailFolderKind.Outbox),
                    (Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderDeletedItems, MailFolderKind.Deleted),
                    (Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderJunk, MailFolderKind.Junk)
                };
                foreach (var (olFolder, kind) in stockDefaults)
                {
                    Microsoft.Office.Interop.Outlook.MAPIFolder stock = null;
                    // A store that lacks one of these folders may throw or return null; the empty
                    // catch lets the remaining kinds still register.
                    try
                    {
                        stock = store.GetDefaultFolder(olFolder);
                        if (stock != null)
                            kinds[stock.EntryID] = kind;
                    }
                    catch { }
                    finally
                    {
                        // Only the entry id is kept, so each stock folder is released straight
                        // away.
                        if (stock != null)
                            Marshal.ReleaseComObject(stock);
                    }
                }

                // The archive folder, decided elsewhere; registered directly
                // when the stock folders above have not already named it.
                if (!string.IsNullOrEmpty(archiveFolderEntryId)
                    && !kinds.ContainsKey(archiveFolderEntryId))
                    kinds[archiveFolderEntryId] = MailFolderKind.Archive;

                // The root itself is never listed, only the folders beneath it, so a top-level
                // folder's path is its bare name.
                root = store.GetRootFolder();
                if (root == null)
                    return found;

                // Walk is a recursive local function that closes over found, kinds, storeId and
                // cancellationToken.
                void Walk(Microsoft.Office.Interop.Outlook.MAPIFolder parent, string parentPath, int depth)
                {
                    // The root's children are listed at depth 0, so calls at depths 0 to 7 reach
                    // folders one to eight levels below the root, and a call at depth 8 lists
                    // nothing. The cap and cancellation are checked here and again before each
                    // folder, so a walk can stop partway through a level.
                    if (depth >= 8 || found.Count >= MaxMailFolders || cancellationToken.IsCancellationRequested)
                        return;
                    // The Folders collection is itself a COM object, and the finally releases it
                    // even when an early return leaves the loop.
                    Microsoft.Office.Interop.Outlook.Folders subfolders = null;
                    try
                    {
                        subfolders = parent.Folders;
                        if (subfolders == null)
                            return;
                        // Each enumerated folder is released in the inner finally only after its
                        // subtree has been walked, because the recursive call still needs it.
                        foreach (Microsoft.Office.Interop.Outlook.MAPIFolder folder in subfolders)
                        {
                            try
                            {
                                if (found.Count >= MaxMailFolders || cancellationToken.IsCancellationRequested)
                                    return;
                                // A folder whose item type cannot be read counts as not holding
                                // mail. A non-mail folder is skipped together with all its
                                // subfolders, since the recursive call below is never reached for
                                // it.
                                var holdsMail = false;
                                try { holdsMail = folder.DefaultItemType == Microsoft.Office.Interop.Outlook.OlItemType.olMailItem; }
                                catch { }
                                if (!holdsMail)
                                    continue;

                                // Reading the id or the name can fail. A folder without an entry
                                // id is skipped, while one whose name alone failed is kept with a
                                // null name.
                                string entryId = null, name = null;
                                try
                                {
                                    entryId = folder.EntryID;
                                    name = folder.Name;
                                }
                                catch { }
                                if (string.IsNullOrEmpty(entryId))
                                    continue;

                                // For example, a folder named Projects under Inbox gets the path
                                // "Inbox › Projects"; at the top level parentPath is null and the
                                // path is the name alone.
                                var path = parentPath == null ? name : parentPath + " › " + name;
                                // A folder absent from kinds gets MailFolderKind's default value,
                                // because TryGetValue leaves kind at its default when the id is
                                // not found.
                                kinds.TryGetValue(entryId, out var kind);
                                found.Add(new MailFolderInfo(entryId, storeId, name, path, kind, CountItems(folder)));

                                // Sent and Archive also show how many of
                                // their items are from today.
                                {
                                    // The row just added is the last element of found. Today is
                                    // set on it after construction, and other kinds keep whatever
                                    // the constructor gave them.
                                    var row = found[found.Count - 1];
                                    if (row.Kind == MailFolderKind.Sent || row.Kind == MailFolderKind.Archive)
                                        row.Today = CountToday(folder, row.Kind);
                                }
                                Walk(folder, path, depth + 1);
                            }
                            finally
                            {
                                Marshal.ReleaseComObject(folder);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached when listing or handling a folder at this level throws, since
                        // the inner try has no catch. The remaining siblings at this level are
                        // dropped, but folders already added stay in found and the parent level
                        // goes on with its own next folder.
                        Logger.LogVerbose($"Could not list the folders under a mail folder: {ex.Message}");
                    }
                    finally
                    {
                        if (subfolders != null)
                            Marshal.ReleaseComObject(subfolders);
                    }
                }

                Walk(root, null, 0);
            }
            catch (Exception ex)
            {
                // Errors outside Walk, such as a failing store lookup or root folder, are logged
                // here, and the partial list is still returned.
                Logger.LogError($"Could not list the mail folders in {Describe(storeId)}.", ex);
            }
            finally
            {
                // Root and store are released only after the walk has finished with every folder
                // beneath them.
                if (root != null)
                    Marshal.ReleaseComObject(root);
                if (store != null)
                    Marshal.ReleaseComObject(store);
            }

            return found;
        }

        /// <summary>
        /// Recounts each folder's total, and today's count for Sent and
        /// Archive. A folder that cannot be opened keeps its old counts.
        /// </summary>
        public void RecountMailFolders(IEnumerable<MailFolderInfo> folders, CancellationToken cancellationToken = default)
        {
            // A null sequence is treated as empty. Each info is updated in place, so callers see
            // the new counts on the objects they passed in.
            foreach (var info in folders ?? Enumerable.Empty<MailFolderInfo>())
            {
                // Cancellation uses continue rather than break, so the loop still runs to the end
                // of the sequence but skips every remaining folder.
                if (info == null || cancellationToken.IsCancellationRequested)
                    continue;
                Microsoft.Office.Interop.Outlook.MAPIFolder folder = null;
                try
                {
                    // Each folder is reopened from its stored entry id and store id; if that
                    // throws, the exception is logged and the folder's counts stay as they were.
                    folder = _outlook.Session.GetFolderFromID(info.EntryId, info.StoreId);
                    if (folder == null)
                        continue;
                    // CountItems returns 0 rather than throwing when nothing can be read, so Total
                    // is always replaced once the folder opens.
                    info.Total = CountItems(folder);
                    // Only Sent and Archive folders get a count for today, as in ReadMailFolders.
                    if (info.Kind == MailFolderKind.Sent || info.Kind == MailFolderKind.Archive)
                        info.Today = CountToday(folder, info.Kind);
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose($"Could not count the folder {info.Name}: {ex.Message}");
                }
                finally
                {
                    if (folder != null)
                        Marshal.ReleaseComObject(folder);
                }
            }
        }

        /// <summary>
        /// How many of a sent or archived folder's items are from today, by
        /// the sent time or the last change respectively. -1 when the folder
        /// cannot be asked: the caller keeps its last count.
        /// </summary>
        private static int CountToday(Microsoft.Office.Interop.Outlook.MAPIFolder folder, MailFolderKind kind)
        {
            // The folder's Items collection and the restricted collection are separate COM
            // objects, released in reverse order of creation.
            Microsoft.Office.Interop.Outlook.Items items = null;
            Microsoft.Office.Interop.Outlook.Items restricted = null;
            try
            {
                // Sent folders are counted by SentOn; every other kind, Archive included, falls to
                // LastModificationTime.
                var column = kind == MailFolderKind.Sent ? "SentOn" : "LastModificationTime";
                items = folder.Items;
                // DateTime.Today is local midnight, so for a Sent folder the restriction keeps
                // items whose SentOn is at or after the start of today as formatted by JetDate;
                // items dated later, even in the future, also count.
                restricted = items.Restrict(
                    "[" + column + "] >= '" + JetDate(DateTime.Today) + "'");
                // A null restricted collection counts as zero, while an exception anywhere above
                // yields -1 instead.
                return restricted != null ? restricted.Count : 0;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose($"Could not count today's mail in a folder: {ex.Message}");
                return -1;
            }
            finally
            {
                if (restricted != null)
                    Marshal.ReleaseComObject(restricted);
                if (items != null)
                    Marshal.ReleaseComObject(items);
            }
        }

        // The folder's own content count; its items are counted instead when
        // that cannot be read.
        private static int CountItems(Microsoft.Office.Interop.Outlook.MAPIFolder folder)
        {
            // Tries the folder's content-count property first, then the Items count, and finally
            // gives 0, so a failure yields 0 rather than an exception.
            Microsoft.Office.Interop.Outlook.PropertyAccessor pa = null;
            try
            {
                pa = folder.PropertyAccessor;
                // A null accessor or a null value falls through to the Items count without
                // logging; only an exception is logged.
                var value = pa?.GetProperty(ContentCount);
                if (value != null)
                    return Convert.ToInt32(value);
            }
            catch (Exception ex)
            {
                Logger.LogVerbose(
                    $"A folder's own count could not be read; counting its items instead ({ex.Message}).");
            }
            finally
            {
                if (pa != null)
                    Marshal.ReleaseComObject(pa);
            }

            Microsoft.Office.Interop.Outlook.Items items = null;
            try
            {
                items = folder.Items;
                // A null Items collection counts as zero, as does any exception while reading it.
                return items != null ? items.Count : 0;
            }
            catch
            {
                return 0;
            }
            finally
            {
                if (items != null)
                    Marshal.ReleaseComObject(items);
            }
        }

        /// <summary>
        /// One page of a mail folder, NEWEST FIRST. The cursor is exclusive
        /// and strict: rows arrive in pages taken with "received before the
        /// last one shown", so no newer row can appear between pages and push
        /// an unseen one out of view mid-page.
        /// </summary>
        public MailPage ReadMailPage(
            string folderEntryId, string storeId, MailFolderKind kind,
            DateTime? before, int take, ISet<string> shown,
            CancellationToken cancellationToken = default,
            bool previews = true)
        {
            // Both COM objects are released in the finally on every exit, so nothing that reads
            // the table may outlive this call.
            Microsoft.Office.Interop.Outlook.MAPIFolder folder = null;
            Microsoft.Office.Interop.Outlook.Table table = null;

            try
            {
                folder = _outlook.Session.GetFolderFromID(folderEntryId, storeId);
                if (folder == null)
                    return MailPage.Empty;

                // TimeColumnFor picks one column per kind, and that column is used for the
                // restriction, the sort and each row's time.
                var timeColumn = TimeColumnFor(kind);
                // With no cursor the whole folder is read from its newest item. With a cursor,
                // only items strictly before MailPaging.RestrictionBound(before) are kept, which
                // is what makes the cursor exclusive.
                var restriction = before.HasValue
                    ? "[" + timeColumn + "] < '" + JetDate(MailPaging.RestrictionBound(before.Value)) + "'"
                    : null;

                table = restriction == null
                    ? folder.GetTable()
                    : folder.GetTable(restriction);
                if (table == null)
                    return MailPage.Empty;

                // TableBlocks maps the returned names to array positions by index, so they must
                // follow the order in which the columns were added to the table.
                var columns = AddMailRowColumns(table, timeColumn, previews);
                // The sort is descending on the time column, so the first block holds the newest
                // rows.
                table.Sort("[" + timeColumn + "]", true);

                // One more row than the step takes, only to know whether a
                // next page exists.
                var blockRows = Math.Min(take + 1, MailBlockRows);
                // Sent, Drafts and Outbox rows are marked as the user's own mail; other kinds,
                // Inbox and Archive included, are not.
                var own = kind == MailFolderKind.Sent || kind == MailFolderKind.Drafts
                          || kind == MailFolderKind.Outbox;
                // The rows are lazy: blocks of min(take + 1, MailBlockRows) rows are fetched only
                // as MailPaging.Cut enumerates them. For example, take 20 asks for blocks of 21
                // rows when MailBlockRows is larger.
                var rows = TableBlocks(table, columns, blockRows, cancellationToken).Select(
                    get => ReadMailRow(get, storeId, folderEntryId, timeColumn, own, previews));
                // Cut must finish reading the rows before it returns, because the finally below
                // releases the table they are read from.
                return MailPaging.Cut(rows, shown, take);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not read a page of mail from {Describe(storeId)}.", ex);
                // Any failure, including an entry id that does not resolve, gives an empty page
                // rather than an exception.
                return MailPage.Empty;
            }
            finally
            {
                if (table != null)
                    Marshal.ReleaseComObject(table);
                if (folder != null)
                    Marshal.ReleaseComObject(folder);
            }
        }

        /// <summary>
        /// A reader over one folder's mail from before a given time, newest
        /// first, read in blocks as the caller goes on. Null where the folder
        /// will not open to read.
        /// </summary>
        public MailFolderReader OpenMailReader(
            string folderEntryId, string storeId, MailFolderKind kind, DateTime before)
        {
            // Unlike ReadMailPage, a successful call releases neither the folder nor the table.
            // Both go to the MailFolderReader together with lazy rows that read from the table
            // later, so the table has to stay alive while those rows are read.
            Microsoft.Office.Interop.Outlook.MAPIFolder folder = null;
            Microsoft.Office.Interop.Outlook.Table table = null;
            try
            {
                folder = _outlook.Session.GetFolderFromID(folderEntryId, storeId);
                if (folder == null)
                    return null;
                var timeColumn = TimeColumnFor(kind);
                // A cursor is required here, so the table only ever holds items strictly before
                // RestrictionBound(before).
                table = folder.GetTable(
                    "[" + timeColumn + "] < '" + JetDate(MailPaging.RestrictionBound(before)) + "'");
                if (table == null)
                {
                    // The folder is released on this early return because no reader will receive
                    // it.
                    Marshal.ReleaseComObject(folder);
                    return null;
                }
                var columns = AddMailRowColumns(table, timeColumn, previews: false);
                table.Sort("[" + timeColumn + "]", true);
                var own = kind == MailFolderKind.Sent || kind == MailFolderKind.Drafts
                          || kind == MailFolderKind.Outbox;
                // CancellationToken.None is used because the rows are read after this method has
                // returned; each block holds MailBlockRows rows, and previews are left out.
                var rows = TableBlocks(table, columns, MailBlockRows, CancellationToken.None).Select(
                    get => ReadMailRow(get, storeId, folderEntryId, timeColumn, own, previews: false));
                return new MailFolderReader(folderEntryId, folder, table, rows);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not open a folder to read on in {Describe(storeId)}.", ex);
                // With no finally and no reader to hand them to, whatever was already opened is
                // released here on failure.
                if (table != null)
                    Marshal.ReleaseComObject(table);
                if (folder != null)
                    Marshal.ReleaseComObject(folder);
                return null;
            }
        }

        /// <summary>
        /// ENTRYID -> plain-text preview of that message's body, for the
        /// messages of one folder that fall in the given time windows.
        /// Best-effort and read-only: an entry that fails simply lacks a
        /// line.
        /// </summary>
        public IReadOnlyDictionary<string, string> ReadMailPreviews(
            string folderEntryId, string storeId, MailFolderKind kind,
            IReadOnlyList<MailTimeWindow> windows, CancellationToken cancellationToken = default)
        {
            // Keys are entry ids compared ignoring case. Null or empty windows return the empty
            // map without opening the folder.
            var previews = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (windows == null || windows.Count == 0)
                return previews;

            Microsoft.Office.Interop.Outlook.MAPIFolder folder = null;
            try
            {
                folder = _outlook.Session.GetFolderFromID(folderEntryId, storeId);
                if (folder == null)
                    return previews;

                var timeColumn = TimeColumnFor(kind);
                // Windows are read one after another on the same folder; cancellation is checked
                // between windows and, through TableBlocks, between blocks.
                foreach (var window in windows)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    // The inner try has no catch, so an exception in one window goes to the outer
                    // catch; that stops the remaining windows and returns the previews gathered so
                    // far.
                    Microsoft.Office.Interop.Outlook.Table table = null;
                    try
                    {
                        // Each window is half-open, with From inclusive and Before exclusive, so
                        // two windows that meet at one instant do not both take an item dated
                        // exactly there.
                        table = folder.GetTable(
                            "[" + timeColumn + "] >= '" + JetDate(window.From)
                            + "' AND [" + timeColumn + "] < '" + JetDate(window.Before) + "'");
                        if (table == null)
                            continue;

                        // The columns are cleared and then set to exactly EntryID and MailPreview,
                        // in the order the array passed to TableBlocks expects. A failure to clear
                        // is ignored and the two columns are added anyway.
                        try { table.Columns.RemoveAll(); }
                        catch { }
                        table.Columns.Add("EntryID");
                        table.Columns.Add(MailPreview);

                        foreach (var get in TableBlocks(table, new[] { "EntryID", MailPreview }, MailBlockRows, cancellationToken))
                        {
                            var entryId = AsString(get("EntryID"));
                            // Rows without an entry id are dropped. When windows overlap, a later
                            // window's preview for the same entry id replaces the earlier one.
                            if (!string.IsNullOrEmpty(entryId))
                                previews[entryId] = Squash(AsString(get(MailPreview)));
                        }
                    }
                    finally
                    {
                        if (table != null)
                            Marshal.ReleaseComObject(table);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not read mail previews from {Describe(storeId)}.", ex);
            }
            finally
            {
                if (folder != null)
                    Marshal.ReleaseComObject(folder);
            }

            return previews;
        }

        // Reads a table in blocks of rows; each row is handed back as a
        // lookup from column name to value.
        private static IEnumerable<Func<string, object>> TableBlocks(
            Microsoft.Office.Interop.Outlook.Table table, IReadOnlyList<string> columns,
            int blockRows, CancellationToken cancellationToken)
        {
            // Maps each column name to its index in the blocks GetArray returns, ignoring case, so
            // columns must list the names in the order they were added to the table. A repeated
            // name keeps its last position.
            var at = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < columns.Count; i++)
                at[columns[i]] = i;

            // As an iterator, this reads nothing until the caller enumerates. It then goes on
            // until the table reports its end, with cancellation checked only between blocks.
            while (!table.EndOfTable && !cancellationToken.IsCancellationRequested)
            {
                // Math.Max keeps each request at one row or more, so a blockRows of 0 or less
                // still makes progress. A result that is not a two-dimensional array ends the
                // sequence.
                var block = table.GetArray(Math.Max(1, blockRows)) as Array;
                if (block == null || block.Rank != 2)
                    yield break;

                // The bounds are read rather than assumed to be zero, since arrays from COM can
                // start at 1; dimension 0 is the row and dimension 1 is the column.
                var first = block.GetLowerBound(0);
                var last = block.GetUpperBound(0);
                var column0 = block.GetLowerBound(1);
                // An empty block ends the sequence even if the table has not yet reported its end.
                if (last < first)
                    yield break;

                for (var r = first; r <= last; r++)
                {
                    // The index is copied because a for loop's variable is shared across
                    // iterations; without the copy, every returned lookup would see the loop's
                    // final value.
                    var row = r;
                    // Each lookup holds its whole block, so it stays readable after the loop moves
                    // on. An unknown column name gives null rather than an exception.
                    yield return column => at.TryGetValue(column, out var index)
                        ? block.GetValue(row, column0 + index)
                        : null;
                }
            }
        }

        /// <summary>
        /// Blank or whitespace-only strings, and any value that is not a string, come back as null.
        /// </summary>
        private static string AsString(object value)
        {
            var text = value as string;
            return !string.IsNullOrWhiteSpace(text) ? text : null;
        }

        /// <summary>
        /// Accepts bool, int, short, text such as "True" or "False", and numeric text. For example
        /// "1" gives true, while "0", "yes" and null give false.
        /// </summary>
        private static bool AsBool(object value)
        {
            if (value is bool flag)
                return flag;
            if (value is int number)
                return number != 0;
            if (value is short small)
                return small != 0;
            if (value is string text && bool.TryParse(text, out var parsed))
                return parsed;
            return value is string digits && int.TryParse(digits, out var parsedNumber) && parsedNumber != 0;
        }

        /// <summary>
        /// Unrecognised values give 0, and a long or double is cast straight to int, so 3.9 becomes
        /// 3.
        /// </summary>
        private static int AsInt(object value)
        {
            if (value is int number)
                return number;
            if (value is short small)
                return small;
            if (value is long large)
                return (int)large;
            if (value is double real)
                return (int)real;
            if (value is string text && int.TryParse(text, out var parsed))
                return parsed;
            return 0;
        }

        /// <summary>
        /// Only a DateTime, or text that DateTime.TryParse accepts under the current culture, gives
        /// a value; anything else is null.
        /// </summary>
        private static DateTime? AsDateTime(object value)
        {
            if (value is DateTime when)
                return when;
            if (value is string text && DateTime.TryParse(text, out var parsed))
                return parsed;
            return null;
        }

        /// <summary>
        /// The latest mail with attachments from the Inbox and the Sent box
        /// together, newest first, at most the given number. Read-only.
        /// </summary>
        public IReadOnlyList<MailRow> ReadLatestWithAttachments(
            string storeId, int take, CancellationToken cancellationToken = default)
        {
            // Holds the rows from both boxes before the final sort, and is returned empty if the
            // store cannot be found.
            var latest = new List<MailRow>();
            Microsoft.Office.Interop.Outlook.Store store = null;
            try
            {
                store = LookupStoreForAccount(storeId);
                if (store == null)
                    return latest;

                // Only the Inbox and the Sent box are read, in that order. Each is handled on its
                // own, so a failure in one is logged and the other is still read.
                var boxes = new[]
                {
                    (Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderInbox, MailFolderKind.Inbox),
                    (Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderSentMail, MailFolderKind.Sent)
                };
                foreach (var (olFolder, kind) in boxes)
                {
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    Microsoft.Office.Interop.Outlook.MAPIFolder folder = null;
                    Microsoft.Office.Interop.Outlook.Table table = null;
                    try
                    {
                        folder = store.GetDefaultFolder(olFolder);
                        if (folder == null)
                            continue;

                        var timeColumn = TimeColumnFor(kind);
                        // Only items that have attachments.
                        table = folder.GetTable("@SQL=\"http://schemas.microsoft.com/mapi/proptag/0x0E1B000B\" = 1");
                        // The returned column list is not needed here, because rows are read one
                        // Row at a time through GetNextRow rather than in blocks.
                        AddMailRowColumns(table, timeColumn, previews: true);
                        table.Sort("[" + timeColumn + "]", true);

                        // Each row gets this folder's own entry id, since no folder id is given by
                        // the caller.
                        var folderEntryId = folder.EntryID;
                        var count = 0;
                        // Each box contributes at most take rows, counting only rows that
                        // ReadMailRow accepted; a take of 0 or less reads nothing.
                        while (!table.EndOfTable && count < take && !cancellationToken.IsCancellationRequested)
                        {
                            Microsoft.Office.Interop.Outlook.Row row = null;
                            try
                            {
                                row = table.GetNextRow();
                                if (row == null)
                                    break;
                                var mailRow = ReadMailRow(row, storeId, folderEntryId, timeColumn, kind == MailFolderKind.Sent);
                                // A row that ReadMailRow cannot turn into a MailRow is skipped and
                                // does not count toward take.
                                if (mailRow == null)
                                    continue;
                                mailRow.IsOwn = kind == MailFolderKind.Sent;
                                latest.Add(mailRow);
                                count++;
                            }
                            finally
                            {
                                if (row != null)
                                    Marshal.ReleaseComObject(row);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogVerbose($"Could not read the latest mail with files from {kind}: {ex.Message}");
                    }
                    finally
                    {
                        if (table != null)
                            Marshal.ReleaseComObject(table);
                        if (folder != null)
                            Marshal.ReleaseComObject(folder);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not find the latest mail with files in {Describe(storeId)}.", ex);
            }
            finally
            {
                if (store != null)
                    Marshal.ReleaseComObject(store);
            }

            // The two boxes are merged newest first and cut to take overall. For example, with
            // take 5, up to five Inbox and five Sent rows are gathered, and the five newest of
            // those ten are returned.
            return latest.OrderByDescending(r => r.When).Take(take).ToList();
        }

        /// <summary>
        /// Reads ONE conversation's messages as triage rows, newest first,
        /// at most 200 of them. Each row carries the entry id of the folder
        /// it is filed in and the store it belongs to.
        /// </summary>
        public IReadOnlyList<MailRow> ReadMailConversation(
            string entryId, string storeId, CancellationToken cancellationToken = default)
        {
            // GetItemFromID can return any kind of Outlook item, and only mail and meeting items
            // are asked for a conversation here.
            object item = null;
            Microsoft.Office.Interop.Outlook.Conversation conversation = null;
            Microsoft.Office.Interop.Outlook.Table table = null;
            var rows = new List<MailRow>();
            try
            {
                item = _outlook.Session.GetItemFromID(entryId, storeId);
                if (item is Microsoft.Office.Interop.Outlook.MailItem mail)
                    conversation = mail.GetConversation();
                else if (item is Microsoft.Office.Interop.Outlook.MeetingItem meeting)
                    conversation = meeting.GetConversation();
                // Any other kind of item, or an item without a conversation, returns the empty
                // list.
                if (conversation == null)
                    return rows;

                table = conversation.GetTable();
                if (table == null)
                    return rows;

                // ReceivedTime is the time column for every row here, whichever folder the message
                // is filed in.
                AddMailRowColumns(table, "ReceivedTime", previews: true);
                // The two id columns are added one at a time, so a column the table refuses is
                // logged and skipped without losing the other; HexOf then yields null for it.
                foreach (var column in new[] { ParentEntryId, StoreEntryId })
                {
                    try { table.Columns.Add(column); }
                    catch (Exception ex)
                    {
                        Logger.LogVerbose($"A conversation column was refused: {column} ({ex.Message})");
                    }
                }

                // The 200-row cap is applied in the table's own order, before the final sort, so a
                // longer conversation keeps the first 200 rows the table gives.
                while (!table.EndOfTable && !cancellationToken.IsCancellationRequested
                       && rows.Count < 200)
                {
                    Microsoft.Office.Interop.Outlook.Row row = null;
                    try
                    {
                        row = table.GetNextRow();
                        if (row == null)
                            break;
                        var parentHex = HexOf(row, ParentEntryId);
                        // A reply filed outside the source message's own store
                        // (an Archive twig) carries its OWN store's binary id;
                        // the caller's store is the fallback only.
                        var inStore = HexOf(row, StoreEntryId) ?? storeId;
                        // When the parent folder id cannot be read, the row carries an empty
                        // folder entry id rather than null.
                        var mailRow = ReadMailRow(
                            row, inStore, folderEntryId: parentHex ?? string.Empty,
                            "ReceivedTime", own: false);
                        if (mailRow != null)
                            rows.Add(mailRow);
                    }
                    finally
                    {
                        if (row != null)
                            Marshal.ReleaseComObject(row);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not read a conversation in {Describe(storeId)}.", ex);
            }
            finally
            {
                if (table != null)
                    Marshal.ReleaseComObject(table);
                if (conversation != null)
                    Marshal.ReleaseComObject(conversation);
                // The item from GetItemFromID is released only when it is a COM object.
                if (item != null && Marshal.IsComObject(item))
                    Marshal.ReleaseComObject(item);
            }

            return rows.OrderByDescending(r => r.When).ToList();
        }

        /// <summary>
        /// Reads one binary column as an uppercase hex entry id. Null when it
        /// is empty or cannot be read.
        /// </summary>
        private static string HexOf(Microsoft.Office.Interop.Outlook.Row row, string column)
        {
            // A missing column, a non-binary value, an empty array or any read error gives null.
            try
            {
                var value = row[column] as byte[];
                // For example, the bytes 0x0A and 0x1B become "0A-1B" from BitConverter and then
                // "0A1B" once the dashes are removed.
                return value != null && value.Length > 0
                    ? BitConverter.ToString(value).Replace("-", string.Empty)
                    : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
