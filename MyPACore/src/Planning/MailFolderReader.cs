using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using MyPA.Mail;

namespace MyPA.Planning
{
    /// <summary>
    /// A search kept where it stopped, so More pulls the next portion from the same folder
    /// instead of opening it as the list was when the search began.
    /// </summary>
    public sealed class MailFolderReader : IDisposable
    {
        /// <summary>
        /// Serialises reads and Dispose; the enumeration holds it for the whole of a read.
        /// </summary>
        private readonly object _gate = new object();
        private object _folder;
        private object _table;
        private IEnumerator<MailRow> _rows;
        private bool _hasPending;
        private bool _ended;


        internal MailFolderReader(string folderEntryId, object folder, object table, IEnumerable<MailRow> rows)
        {
            FolderEntryId = folderEntryId;
            _folder = folder;
            _table = table;
            // The enumerator is taken once and kept, so each read resumes where the last stopped
            // instead of restarting the query.
            _rows = rows.GetEnumerator();
        }

        public string FolderEntryId { get; }

        /// <summary>Where the next pull would start; nothing when this folder is read out.</summary>
        public DateTime? NextBefore { get; private set; }

        /// <summary>True when this folder's last read stopped at the point asked for.</summary>
        public bool Continues(string folderEntryId, DateTime? before)
        {
            // A read can resume only from the exact point the last one stopped at; a null point
            // never matches, so the caller must start afresh.
            return !_ended && before.HasValue && NextBefore == before && string.Equals(FolderEntryId, folderEntryId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads on from where the search last stopped. It never looks at a row it has
        /// already passed.
        /// </summary>
        public MailPage Read(int take, ISet<string> shown, CancellationToken cancellationToken)
        {
            lock (_gate)
            {
                if (_rows == null || _ended) return MailPage.Empty;
                // The page is cut from the pending rows; a row the cut looks at but does not pass
                // on stays pending for the next read.
                var page = MailPaging.Cut(Pending(cancellationToken), shown, take);
                NextBefore = page.NextBefore;
                // A page with nothing more ends the reader for good; later reads return Empty.
                if (!page.HasMore) _ended = true;
                return page;
            }
        }

        /// <summary>
        /// Outlook's enumeration runs only while the query above is asked for its next
        /// row, so the lock above stands for as long as this enumeration does. A row
        /// taken but not yet passed on is kept, so the next read starts with it.
        /// </summary>
        private IEnumerable<MailRow> Pending(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (!_hasPending)
                {
                    if (!_rows.MoveNext()) yield break;
                    // The flag is set before the row is yielded and cleared only when the consumer
                    // asks for the next one, so a row the consumer stopped on is yielded again
                    // next time.
                    _hasPending = true;
                }
                yield return _rows.Current;
                _hasPending = false;
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Marked ended first so a later Read returns Empty rather than touching released
                // objects.
                _ended = true;
                try { _rows?.Dispose(); } catch { }
                _rows = null;
                // The table is released before the folder it came from.
                Release(ref _table);
                Release(ref _folder);
            }
        }

        private static void Release(ref object com)
        {
            if (com != null && Marshal.IsComObject(com)) { try { Marshal.ReleaseComObject(com); } catch { } }
            com = null;
        }
    }

    public sealed class MailSearchFolder
    {
        public MailSearchFolder(string entryId, string purpose) { EntryId = entryId; Purpose = purpose; }
        public string EntryId { get; }
        public string Purpose { get; }
    }

    public sealed class MailSearchResult
    {
        /// <summary>
        /// Shared instance; its lists are empty arrays and never null.
        /// </summary>
        public static readonly MailSearchResult Empty = new MailSearchResult(new MailHit[0], new string[0]);
        public MailSearchResult(IReadOnlyList<MailHit> hits, IReadOnlyList<string> folders, bool onlyDownloadedMail = false, DateTime? downloadedSince = null)
        {
            Hits = hits ?? new MailHit[0];
            Folders = folders ?? new string[0];
            OnlyDownloadedMail = onlyDownloadedMail;
            DownloadedSince = downloadedSince;
        }
        public IReadOnlyList<MailHit> Hits { get; }
        public IReadOnlyList<string> Folders { get; }
        public bool OnlyDownloadedMail { get; }
        public DateTime? DownloadedSince { get; }
    }

    public sealed class MailSearchOptions
    {
        public static readonly MailSearchOptions None = new MailSearchOptions();
        public string Text { get; set; }
        public bool InBody { get; set; }
        public DateTime? Since { get; set; }
        public DateTime? Until { get; set; }
        public MailDirection Direction { get; set; }
        public bool AttachmentsOnly { get; set; }

        public bool InRange(DateTime when)
        {
            if (Since != null && when < Since.Value) return false;
            // Since is inclusive and Until exclusive, so adjacent ranges never both count the same
            // moment.
            if (Until != null && when >= Until.Value) return false;
            return true;
        }
    }

    public sealed class MailHit
    {
        public MailHit(string entryId, string subject, DateTime when, string counterpart, bool isSent, string accountEntryId)
        {
            EntryId = entryId; Subject = subject; When = when; Counterpart = counterpart; IsSent = isSent; AccountEntryId = accountEntryId;
        }
        public string EntryId { get; }
        public string Subject { get; }
        public DateTime When { get; }
        public string Counterpart { get; }
        public bool IsSent { get; }
        public string AccountEntryId { get; }
        public bool HasAttachments { get; set; }
        public bool IsUnread { get; set; }
        public string FolderName { get; set; }
        public bool FromFiledFolder { get; set; }
    }

    public sealed class OwnIdentity
    {
        public OwnIdentity(IReadOnlyList<string> addresses, string name, IReadOnlyDictionary<string, string> domainByAccount)
        {
            Addresses = addresses ?? new string[0];
            Name = name;
            DomainByAccount = domainByAccount ?? new Dictionary<string, string>();
        }

        public IReadOnlyList<string> Addresses { get; }
        public string Name { get; }
        public IReadOnlyDictionary<string, string> DomainByAccount { get; }
    }
}
