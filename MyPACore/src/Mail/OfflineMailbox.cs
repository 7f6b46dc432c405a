/*
 * Keeps the owner's folder tree and mail rows in memory behind a single lock and answers the reads
 * and edits the Mail surface needs. Folder counts are derived from the rows on every call rather
 * than stored. Paging goes through MailPaging, so offline pages follow the shared cursor and bound
 * rules, and conversations are found by conversation id or by MailConversations.Topic. The private
 * helpers read the lists without locking and rely on their callers holding _gate.
 */
namespace MyPA.Mail
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The owner's mail held in process memory. Nothing is persisted.
    /// </summary>
    public sealed class OfflineMailbox
    {
        private readonly List<MailFolderInfo> _folders;
        private readonly List<MailRow> _rows;
        /// <summary>
        /// Every public member reads or changes _folders and _rows only while holding this lock.
        /// </summary>
        private readonly object _gate = new object();

        /// <param name="folders">The owner's folder tree; Total/Today are
        /// computed from <paramref name="rows"/>, whatever they carry.</param>
        /// <param name="rows">The mail. Both collections are copied in:
        /// the caller's lists stay its own.</param>
        public OfflineMailbox(IEnumerable<MailFolderInfo> folders, IEnumerable<MailRow> rows)
        {
            _folders = (folders ?? Enumerable.Empty<MailFolderInfo>()).Where(f => f != null).ToList();
            _rows = (rows ?? Enumerable.Empty<MailRow>()).Where(r => r != null).ToList();
        }

        /// <summary>The folders of a store, each with its counts taken from the
        /// rows held.</summary>
        public IReadOnlyList<MailFolderInfo> Folders(string storeId)
        {
            // Each call builds fresh MailFolderInfo objects, so the held tree keeps whatever
            // counts it was given, and callers can change the results freely.
            lock (_gate)
            {
                // Total counts the rows held; Today only for sent and archive
                // folders, -1 otherwise.
                return _folders
                    .Where(f => string.Equals(f.StoreId, storeId, StringComparison.OrdinalIgnoreCase))
                    .Select(f => new MailFolderInfo(f.EntryId, f.StoreId, f.Name, f.Path, f.Kind, CountIn(f.EntryId)) { Today = TodayIn(f) })
                    .ToList();
            }
        }

        /// <summary>
        /// Set Total and Today on the given folders that the mailbox knows,
        /// counted from the rows held.
        /// </summary>
        public void Recount(IEnumerable<MailFolderInfo> folders)
        {
            lock (_gate)
            {
                foreach (MailFolderInfo info in folders ?? Enumerable.Empty<MailFolderInfo>())
                {
                    if (info == null) continue;
                    // A folder counts as known if its id matches any held folder, in any store;
                    // folders that are not known keep their counts.
                    if (!_folders.Any(f => string.Equals(f.EntryId, info.EntryId, StringComparison.OrdinalIgnoreCase))) continue;

                    info.Total = CountIn(info.EntryId);
                    info.Today = TodayIn(info);
                }
            }
        }

        /// <summary>
        /// The rows held in a sent or archive folder that were received today;
        /// -1 for any other kind of folder.
        /// </summary>
        private int TodayIn(MailFolderInfo folder)
        {
            if (folder.Kind != MailFolderKind.Sent && folder.Kind != MailFolderKind.Archive) return -1;

            // The cutoff is local midnight of the current day, compared with each row's receive
            // time.
            DateTime today = DateTime.Today;
            return _rows.Count(r => string.Equals(r.FolderEntryId, folder.EntryId, StringComparison.OrdinalIgnoreCase)
                && r.When >= today);
        }

        /// <summary>
        /// The next page of rows for a folder, newest-first, as copies.
        /// </summary>
        public MailPage ReadPage(string folderEntryId, DateTime? before, int take, ISet<string> shown)
        {
            lock (_gate)
            {
                // The cursor is rounded up to the next minute: before 10:42:37 keeps rows earlier
                // than 10:43:00, and rows from that minute that are already shown are dropped by
                // Cut through shown.
                DateTime? bound = before.HasValue ? (DateTime?)MailPaging.RestrictionBound(before.Value) : null;
                // Copies are handed out, so a caller can change a page's rows, as
                // MailPaging.WithoutPreviews does, without touching the held mail.
                List<MailRow> candidates = _rows
                    .Where(r => string.Equals(r.FolderEntryId, folderEntryId, StringComparison.OrdinalIgnoreCase))
                    .Where(r => !bound.HasValue || r.When < bound.Value)
                    .OrderByDescending(r => r.When)
                    .Select(r => r.Copy())
                    .ToList();
                return MailPaging.Cut(candidates, shown, take);
            }
        }

        /// <summary>
        /// Body previews of the rows of a folder that fall in the given time
        /// windows, keyed by entry id.
        /// </summary>
        public IReadOnlyDictionary<string, string> Previews(string folderEntryId, IReadOnlyList<MailTimeWindow> windows)
        {
            lock (_gate)
            {
                return MailPaging.PreviewsIn(
                    _rows.Where(r => string.Equals(r.FolderEntryId, folderEntryId, StringComparison.OrdinalIgnoreCase)),
                    windows);
            }
        }

        /// <summary>
        /// The held row an id names, or null.
        /// </summary>
        public MailRow Find(string entryId)
        {
            lock (_gate)
            {
                // Returns the held instance, not a copy, and returns the first match when ids
                // repeat.
                return _rows.FirstOrDefault(r => string.Equals(r.EntryId, entryId, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Apply a change to a held row by id. Returns whether a held row
        /// changed.
        /// </summary>
        public bool Update(string entryId, Action<MailRow> change)
        {
            lock (_gate)
            {
                MailRow row = _rows.FirstOrDefault(r => string.Equals(r.EntryId, entryId, StringComparison.OrdinalIgnoreCase));
                if (row == null || change == null) return false;

                // The change runs under the lock, so other callers wait until it returns.
                change(row);
                return true;
            }
        }

        /// <summary>
        /// Move a held row to another folder by id.  A row moved to a folder
        /// the mailbox does not know is dropped.  Returns whether a held row
        /// was found.
        /// </summary>
        public bool Move(string entryId, string folderEntryId)
        {
            lock (_gate)
            {
                MailRow row = _rows.FirstOrDefault(r => string.Equals(r.EntryId, entryId, StringComparison.OrdinalIgnoreCase));
                if (row == null) return false;

                // Folder ids are matched across all stores. A target that no held folder has
                // removes the row, and the result is still true.
                if (_folders.Any(f => string.Equals(f.EntryId, folderEntryId, StringComparison.OrdinalIgnoreCase)))
                {
                    row.FolderEntryId = folderEntryId;
                }
                else
                {
                    _rows.Remove(row);
                }

                return true;
            }
        }

        /// <summary>
        /// Add a row to the held mail.
        /// </summary>
        public void Add(MailRow row)
        {
            if (row == null) return;

            lock (_gate)
            {
                // No duplicate check is made; Find, Update and Move act on the first row with an
                // id, while Remove takes out all of them.
                _rows.Add(row);
            }
        }

        /// <summary>
        /// Remove the held rows with an id.  Returns whether a held row was
        /// removed.
        /// </summary>
        public bool Remove(string entryId)
        {
            lock (_gate)
            {
                return _rows.RemoveAll(r => string.Equals(r.EntryId, entryId, StringComparison.OrdinalIgnoreCase)) > 0;
            }
        }

        /// <summary>
        /// The held rows of a message's conversation in its store, newest
        /// first: those with its conversation id, or, when it has none, those
        /// with its topic.
        /// </summary>
        public IReadOnlyList<MailRow> Conversation(MailRow message)
        {
            if (message == null) return Array.Empty<MailRow>();

            // The topic is taken before locking, because it depends only on the message passed in.
            string topic = MailConversations.Topic(message.Subject);
            lock (_gate)
            {
                // With no conversation id and a subject that is empty once its prefixes are
                // stripped, nothing matches, not even the message itself. For example, "Re: Eight
                // seats left" with no id matches held rows titled "Eight seats left" and "Fwd:
                // Eight seats left" in the same store.
                return _rows
                    .Where(r => string.Equals(r.StoreId, message.StoreId, StringComparison.OrdinalIgnoreCase)
                        && (!string.IsNullOrEmpty(message.ConversationId)
                            ? string.Equals(r.ConversationId, message.ConversationId, StringComparison.OrdinalIgnoreCase)
                            : topic.Length > 0
                                && string.Equals(MailConversations.Topic(r.Subject), topic, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(r => r.When)
                    .ToList();
            }
        }

        /// <summary>The first folder of a kind in a store, in the tree's held
        /// order (null when there is none).</summary>
        public MailFolderInfo FolderOfKind(string storeId, MailFolderKind kind)
        {
            lock (_gate)
            {
                return _folders.FirstOrDefault(f => f.Kind == kind && string.Equals(f.StoreId, storeId, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Counts every held row filed under the folder id; it is called only while _gate is held.
        /// </summary>
        private int CountIn(string folderEntryId)
        {
            return _rows.Count(r => string.Equals(r.FolderEntryId, folderEntryId, StringComparison.OrdinalIgnoreCase));
        }
    }
}
