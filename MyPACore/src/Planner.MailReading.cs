using MyPA.Contacts;
using MyPA.Mail;
using MyPA.Mail.Reader;
using MyPA.Planning;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MyPA
{
    public partial class Planner
    {
        // ------------------------------------------------------------------ mail views

        /// <summary>A store's mail folders, for the Mail tab's tree. Offline, the demo's synthetic
        /// Inbox is put at the top when the seed lists no Inbox of its own.</summary>
        public IReadOnlyList<MyPA.Mail.MailFolderInfo> GetMailFolders(string storeId,
            System.Threading.CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(storeId)) return Array.Empty<MyPA.Mail.MailFolderInfo>();
            if (IsOffline)
            {
                var folders = (OfflineMail?.Folders(storeId)
                               ?? Array.Empty<MyPA.Mail.MailFolderInfo>()).ToList();
                // The offline demo's synthetic Inbox leads the tree like a real store does, whether
                // or not the seed happened to list one.
                if (OfflineInbox != null && folders.All(f => f.Kind != MyPA.Mail.MailFolderKind.Inbox))
                    folders.Insert(0, new MyPA.Mail.MailFolderInfo(
                        OfflineSweepInbox.FolderFor(storeId), storeId, "Inbox", "Inbox",
                        MyPA.Mail.MailFolderKind.Inbox, OfflineInbox.Count(storeId)));
                return folders;
            }
            // The archive folder configured for this store, if any.
            string archiveEntryId = null;
            // If the archive lookup fails, only the log records it. The folders are still read
            // with a null archive id rather than failing the whole tree.
            try { archiveEntryId = MailFolders?.ArchiveFolderEntryId(storeId, false); }
            catch (Exception ex) { Logger.LogVerbose("Could not find the archive folder for Mail View: " + ex.Message); }
            return Outlook?.ReadMailFolders(storeId, archiveEntryId, cancellationToken)
                   ?? Array.Empty<MyPA.Mail.MailFolderInfo>();
        }

        /// <summary>Counts <paramref name="folders"/> again.</summary>
        public void RecountMailFolders(IReadOnlyList<MyPA.Mail.MailFolderInfo> folders,
            System.Threading.CancellationToken cancellationToken = default)
        {
            if (folders == null || folders.Count == 0) return;
            if (IsOffline) { OfflineMail?.Recount(folders); return; }
            Outlook?.RecountMailFolders(folders, cancellationToken);
        }

        /// <summary>One page of a folder, newest-first, below <paramref name="before"/> (null for
        /// the top). <paramref name="shown"/> are the EntryIds already listed; <paramref name="take"/>
        /// is the page size. <see cref="MailPage.HasMore"/> drives the scroll.</summary>
        public MyPA.Mail.MailPage ReadMailPage(MyPA.Mail.MailFolderInfo folder,
                                               DateTime? before, int take,
                                               ISet<string> shown,
                                               System.Threading.CancellationToken cancellationToken = default,
                                               bool previews = true)
        {
            if (folder == null) return MyPA.Mail.MailPage.Empty;
            if (IsOffline)
            {
                // The offline Inbox is served from the synthetic sweep inbox, not from
                // OfflineMail, whose seeded Inbox table may be empty.
                var page = folder.Kind == MyPA.Mail.MailFolderKind.Inbox
                    ? OfflineInboxPage(folder, before, take, shown)
                    : OfflineMail?.ReadPage(folder.EntryId, before, take, shown)
                      ?? MyPA.Mail.MailPage.Empty;
                // Offline rows come with previews built in, so a caller that asked for none gets
                // them stripped here to match the online shape.
                return previews ? page : MyPA.Mail.MailPaging.WithoutPreviews(page);
            }
            // A later page without previews continues on the folder's open reader. The first page,
            // and a page with previews, close it and read from Outlook directly.
            if (!previews && before.HasValue)
                return ReadMailOnwards(folder, before.Value, take, shown, cancellationToken);
            // Any onward reader belongs to an earlier scroll and would be out of step with this
            // read, so it is dropped first.
            CloseMailReader(null);
            return Outlook?.ReadMailPage(folder.EntryId, folder.StoreId, folder.Kind,
                                         before, take, shown, cancellationToken, previews)
                ?? MyPA.Mail.MailPage.Empty;
        }

        /// <summary>A page from the folder's open reader, opening one at the boundary when the
        /// current reader does not continue from it (a new folder, or a boundary out of step with
        /// its position).</summary>
        private MyPA.Mail.MailPage ReadMailOnwards(MyPA.Mail.MailFolderInfo folder,
                                                   DateTime before, int take,
                                                   ISet<string> shown,
                                                   System.Threading.CancellationToken cancellationToken)
        {
            MyPA.Planning.MailFolderReader reader;
            // The field is read under the gate but the reader is used outside it. Another thread
            // may close and replace it meanwhile, which is why CloseMailReader(reader) below
            // closes only this instance.
            lock (_mailReaderGate) reader = _mailReader;
            if (reader == null || !reader.Continues(folder.EntryId, before))
            {
                CloseMailReader(null);
                reader = Outlook?.OpenMailReader(folder.EntryId, folder.StoreId, folder.Kind, before);
                if (reader == null)
                    // The folder could not be opened onward – read it the old way instead of
                    // offering nothing.
                    return Outlook?.ReadMailPage(folder.EntryId, folder.StoreId, folder.Kind,
                                                 before, take, shown, cancellationToken, false)
                        ?? MyPA.Mail.MailPage.Empty;
                // The new reader is published only after it opened. A failed open leaves
                // _mailReader null, so the next call tries again.
                lock (_mailReaderGate) _mailReader = reader;
            }
            var page = reader.Read(take, shown, cancellationToken);
            // A finished reader is closed at once so its Outlook objects are not held until the
            // next folder change. Passing reader rather than null spares a newer reader opened by
            // another call.
            if (!page.HasMore) CloseMailReader(reader);  // ended with the folder
            return page;
        }

        /// <summary>Closes the folder's open reader. With <paramref name="only"/>, only if that is
        /// still the current one – a reader that lost a race is closed without taking its
        /// replacement with it.</summary>
        private void CloseMailReader(MyPA.Planning.MailFolderReader only)
        {
            MyPA.Planning.MailFolderReader reader;
            lock (_mailReaderGate)
            {
                reader = _mailReader;
                // With a non-null only, a reader that is no longer current is left alone. Its
                // caller must already have lost it, or it has been disposed by whoever replaced
                // it.
                if (reader == null || (only != null && !ReferenceEquals(reader, only))) return;
                _mailReader = null;
            }
            // Dispose runs outside the lock so a slow close cannot hold up other threads reading
            // or swapping _mailReader.
            reader.Dispose();
        }

        /// <summary>EntryId→preview for the folder's messages within <paramref name="windows"/>.</summary>
        public IReadOnlyDictionary<string, string> ReadMailPreviews(MyPA.Mail.MailFolderInfo folder,
                                                                     IReadOnlyList<MyPA.Mail.MailTimeWindow> windows,
                                                                     System.Threading.CancellationToken cancellationToken = default)
        {
            if (folder == null || windows == null || windows.Count == 0)
                return new Dictionary<string, string>();
            if (IsOffline)
            {
                // The offline Inbox is its synthetic one, not the seed folder's empty table.
                if (folder.Kind == MyPA.Mail.MailFolderKind.Inbox)
                    return MyPA.Mail.MailPaging.PreviewsIn(
                        OfflineInboxPage(folder, null, int.MaxValue, null).Rows, windows);
                return OfflineMail?.Previews(folder.EntryId, windows)
                    ?? new Dictionary<string, string>();
            }
            return Outlook?.ReadMailPreviews(folder.EntryId, folder.StoreId, folder.Kind, windows, cancellationToken)
                ?? new Dictionary<string, string>();
        }

        /// <summary>The conversation the message belongs to.</summary>
        public IReadOnlyList<MyPA.Mail.MailRow> ReadMailConversation(MyPA.Mail.MailRow message,
            System.Threading.CancellationToken cancellationToken = default)
        {
            if (message == null || string.IsNullOrEmpty(message.EntryId))
                return Array.Empty<MyPA.Mail.MailRow>();
            if (IsOffline)
                return OfflineMail?.Conversation(message) ?? Array.Empty<MyPA.Mail.MailRow>();
            return Outlook?.ReadMailConversation(message.EntryId, message.StoreId, cancellationToken)
                ?? Array.Empty<MyPA.Mail.MailRow>();
        }

        // ------------------------------------------------------------------ search

        /// <summary>Mail with a person – to or from any of <paramref name="addresses"/>, or naming
        /// <paramref name="displayName"/> – across every folder of the store, newest first, at most
        /// <paramref name="max"/> hits.</summary>
        private MyPA.Planning.MailSearchResult SearchOfflineMailFor(string storeId,
            IEnumerable<string> addresses, string displayName, int max,
            System.Threading.CancellationToken cancellationToken)
        {
            var folders = GetMailFolders(storeId, cancellationToken);
            var query = new MyPA.Mail.MailQuery
            {
                PersonName = displayName,
                PersonAddresses = (addresses ?? Array.Empty<string>()).Where(a => !string.IsNullOrWhiteSpace(a)).ToList(),
                PersonRole = MyPA.Mail.MailPersonRole.With
            };
            // ToDictionary throws on a duplicate EntryId. Keys compare case-insensitively, so two
            // folders differing only in case would also throw.
            var byId = folders.ToDictionary(f => f.EntryId, f => f.Name, StringComparer.OrdinalIgnoreCase);
            // SearchMail already sorts newest first, so Take keeps the newest hits. Math.Max makes
            // a max of zero or less still return one hit.
            var hits = SearchMail(storeId, folders, query, cancellationToken)
                       .Take(Math.Max(1, max))
                       .Select(r =>
                       {
                           string name;
                           // For sent mail the other party is the To line, otherwise the sender.
                           return new MyPA.Planning.MailHit(r.EntryId, r.Subject, r.When, r.IsOwn ? r.To : r.SenderName,
                               r.IsOwn, storeId)
                           {
                               HasAttachments = r.HasAttachments,
                               IsUnread = r.IsUnread,
                               FolderName = byId.TryGetValue(r.FolderEntryId ?? "", out name) ? name : null
                           };
                       })
                       .ToList();
            return new MyPA.Planning.MailSearchResult(hits, folders.Select(f => f.Name).ToList(), false, null);
        }

        /// <summary>The Mail tab's search, over the folders of <paramref name="folders"/> the query
        /// chooses. Newest first, capped at 300. Offline, the folders' rows (the synthetic Inbox's
        /// included) are matched in memory; online, a board query searches the board's email tasks
        /// and any other goes to Outlook.</summary>
        public IReadOnlyList<MyPA.Mail.MailRow> SearchMail(string storeId,
                                                            IReadOnlyList<MyPA.Mail.MailFolderInfo> folders,
                                                            MyPA.Mail.MailQuery query,
                                                            System.Threading.CancellationToken cancellationToken = default)
        {
            if (query == null || query.IsEmpty) return Array.Empty<MyPA.Mail.MailRow>();
            var chosen = MyPA.Mail.MailSearch.Choose(folders, query);
            // One now is used for the whole search, so relative date terms match every row against
            // the same instant.
            var now = DateTime.Now;
            if (IsOffline)
            {
                var found = new List<MyPA.Mail.MailRow>();
                foreach (var folder in chosen)
                {
                    var page = folder.Kind == MyPA.Mail.MailFolderKind.Inbox
                        ? OfflineInboxPage(folder, null, int.MaxValue, null)
                        : OfflineMail?.ReadPage(folder.EntryId, null, int.MaxValue, null)
                          ?? MyPA.Mail.MailPage.Empty;
                    found.AddRange(page.Rows.Where(r => MyPA.Mail.MailSearch.Matches(r, query, now)));
                }
                // Rows from every chosen folder are merged before the sort, so the 300 cap keeps
                // the newest across folders, not the first folders visited.
                return found.OrderByDescending(r => r.When).Take(300).ToList();
            }
            if (query.OnBoard) return SearchBoardMail(storeId, chosen, query, now, cancellationToken);
            return Outlook?.SearchMail(storeId, chosen, query, now, 300, cancellationToken)
                   ?? Array.Empty<MyPA.Mail.MailRow>();
        }

        /// <summary>The planning board's own email, for <see cref="SearchMail"/> on its view: the
        /// rows of the store's open email tasks, matched against the query and, when it names a
        /// folder, limited to the chosen folders.</summary>
        private IReadOnlyList<MyPA.Mail.MailRow> SearchBoardMail(string storeId,
            IReadOnlyList<MyPA.Mail.MailFolderInfo> chosen, MyPA.Mail.MailQuery query,
            DateTime now, System.Threading.CancellationToken cancellationToken)
        {
            // The store's email tasks that are not complete.
            var notes = _store.Snapshot().Tasks
                .Where(t => IsEmailTask(t)
                            && t.Status != (int)Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete
                            && (String.IsNullOrEmpty(t.AccountEntryId)
                                || String.Equals(t.AccountEntryId, storeId, StringComparison.OrdinalIgnoreCase)))
                .Select(t => t.Id)
                .ToList();
            // Without a folder in the query the board search is not limited by folder at all.
            // filed stays null and every matching task row passes.
            var filed = !String.IsNullOrWhiteSpace(query.Folder)
                        ? new HashSet<string>(chosen.Select(f => f.EntryId), StringComparer.OrdinalIgnoreCase)
                        : null;
            var rows = (Outlook?.ReadMailRows(notes, cancellationToken) ?? Array.Empty<MyPA.Mail.MailRow>())
                       .Where(r => MyPA.Mail.MailSearch.Matches(r, query, now)
                                   && (filed == null || filed.Contains(r.FolderEntryId)))
                       .OrderByDescending(r => r.When)
                       .Take(300)
                       .ToList();
            return rows;
        }

        /// <summary>An offline Inbox page – the synthetic Inbox's messages as mail rows, below the
        /// boundary and cut to the page.</summary>
        private MyPA.Mail.MailPage OfflineInboxPage(MyPA.Mail.MailFolderInfo folder,
            DateTime? before, int take, ISet<string> shown)
        {
            var box = OfflineInbox;
            if (box == null) return MyPA.Mail.MailPage.Empty;
            // The boundary goes through RestrictionBound, as online paging does, so offline pages
            // split at the same instant as live ones.
            var bound = before.HasValue ? (DateTime?)MyPA.Mail.MailPaging.RestrictionBound(before.Value) : null;
            // The whole synthetic Inbox is collected with no limit on every page and then cut.
            // Cost grows with the demo inbox size, not the page size.
            var suggestions = box.CollectSuggestions(folder.EntryId, folder.StoreId, int.MaxValue, null,
                                                     System.Threading.CancellationToken.None, true, null);
            var rows = suggestions
                .Select(s => new MyPA.Mail.MailRow
                {
                    EntryId = s.EntryId, StoreId = folder.StoreId, FolderEntryId = folder.EntryId,
                    ConversationId = s.ConversationId ?? string.Empty,
                    Subject = s.Subject ?? string.Empty, SenderName = s.SenderName ?? string.Empty,
                    SenderAddress = s.SenderAddress ?? string.Empty, To = s.ToLine ?? string.Empty,
                    Cc = s.CcLine ?? string.Empty, When = s.ReceivedTime,
                    IsUnread = !_offlineRead.Contains(s.EntryId), HasAttachments = s.HasAttachments,
                    IsFlagged = s.IsFlagged,
                    Preview = OutlookPlanningGateway.Squash(s.BodyPreview),
                    MessageClass = string.Equals(s.TriggeredRule, "meeting-item", StringComparison.OrdinalIgnoreCase)
                        ? "IPM.Schedule.Meeting.Request" : "IPM.Note"
                })
                .Where(r => !bound.HasValue || r.When < bound.Value)
                .OrderByDescending(r => r.When);
            return MyPA.Mail.MailPaging.Cut(rows, shown, take);
        }

        /// <summary>A message's rich body, by its own row.</summary>
        public MyPA.Mail.MailBody ReadMailBody(MyPA.Mail.MailRow row, System.Threading.CancellationToken cancel = default) =>
            row == null ? null : ReadMailBody(row.EntryId, row.StoreId, cancel);

        /// <summary>A message's rich body, for the reader pane. Null for an unknown item or when
        /// cancelled.</summary>
        public MyPA.Mail.MailBody ReadMailBody(string entryId, string storeId, System.Threading.CancellationToken cancel = default)
        {
            if (string.IsNullOrEmpty(entryId)) return null;
            var content = ReadMessageContent(entryId, storeId, cancel);
            // A cancellation after the content was read still returns null, so the caller never
            // shows a body it has already abandoned.
            if (content == null || cancel.IsCancellationRequested) return null;
            return PrepareMailBody(content, cancel);
        }

        /// <summary>Derives the UI-facing body from already-read content.</summary>
        public MyPA.Mail.MailBody PrepareMailBody(MyPA.Mail.Reader.MessageContent content, System.Threading.CancellationToken cancel = default)
        {
            if (content == null) return null;
            var cc = (string)null;
            var inlineParts = (IReadOnlyDictionary<string, string>)null;
            // Offline, or without Outlook, Cc stays null and no inline parts are resolved. Prepare
            // is still called, just with a null map.
            if (!IsOffline && Outlook != null)
            {
                // The Cc and the inline parts the HTML refers to come from Outlook.
                var extras = Outlook.ReadMailExtras(content.EntryId, content.StoreId,
                    MyPA.Mail.MailHtml.ContentIds(content.Html), cancel);
                cc = extras.Item1;
                inlineParts = extras.Item2;
            }
            return new MyPA.Mail.MailBody(content, cc, MyPA.Mail.MailHtml.Prepare(content, inlineParts),
                                          MyPA.Mail.MailHtml.HasRemoteImages(content.Html));
        }

        /// <summary>Opens the message in Outlook (its own window). False if it can't be found.</summary>
        public bool OpenMessage(string entryId, string storeId)
        {
            if (IsOffline) return false;
            return Outlook?.OpenMessage(entryId, storeId) ?? false;
        }

        /// <summary>An offline demo message's rich content: HTML with a greeting, a summary table,
        /// a quoted lead-in and a remote image, plus sample attachments when the row has any.</summary>
        private static MessageContent OfflineFiledContent(MyPA.Mail.MailRow row)
        {
            string Encode(string text) => System.Net.WebUtility.HtmlEncode(text ?? string.Empty);
            // When own, the greeting names the first recipient; otherwise the demo's owner.
            var firstName = (row.IsOwn
                ? (row.To ?? string.Empty).Split(';').FirstOrDefault()
                : "Jordan")
                ?.Trim().Split(' ').FirstOrDefault() ?? "there";
            var sender = row.IsOwn ? "Jordan" : row.SenderName;
            var html = new System.Text.StringBuilder();
            html.Append("<html><body style=\"font:14.5px Calibri,'Segoe UI',sans-serif;color:#1F1F1F\">");
            html.Append("<p>Hi ").Append(Encode(firstName)).Append(",</p>");
            html.Append("<p>").Append(Encode(row.Preview)).Append("</p>");
            html.Append("<p>To summarise where we are:</p>");
            html.Append("<table cellpadding=6 cellspacing=0 style=\"border-collapse:collapse;font-size:13.5px\">");
            html.Append("<tr style=\"background:#1F4E79;color:#FFF\"><th align=left>Item</th><th align=left>Owner</th><th align=right>Cost</th><th align=left>Status</th></tr>");
            html.Append("<tr style=\"border-bottom:1px solid #DDD\"><td>Survey</td><td>Marcus Reid</td><td align=right>£4,200</td><td style=\"color:#2E7D32\">Done</td></tr>");
            html.Append("<tr style=\"border-bottom:1px solid #DDD;background:#F5F8FC\"><td>Design stage 2</td><td>Isla Fraser</td><td align=right>£18,750</td><td style=\"color:#B26A00\">In progress</td></tr>");
            html.Append("<tr><td>Legal review</td><td>Rachel Moore</td><td align=right>£6,100</td><td>Not started</td></tr></table>");
            html.Append("<p>Can we pick this up on <b>Thursday's call</b>? I've held 30 minutes after the main agenda.</p>");
            html.Append("<p>Best,<br><b>").Append(Encode(sender)).Append("</b></p>");
            html.Append("<div style=\"border-left:3px solid #C8D3E0;padding-left:12px;margin-top:22px;color:#666;font-size:13.5px\">");
            html.Append("Can you send over where we are on this before the end of the week? The board would like to see it in the November pack.</div>");
            // A remote image.
            html.Append("<p style=\"margin-top:20px\"><img src=\"https://images.example.com/banner.png\" alt=\"[banner]\" width=\"300\" height=\"60\"></p>");
            html.Append("</body></html>");
            var atts = new List<MessageAttachment>();
            if (row.HasAttachments)
            {
                // The attachment name comes from the subject with "RE: " removed and text after an
                // em dash dropped. For example, "RE: Budget — Q3" gives "Budget.pdf".
                var stem = (row.Subject ?? "Document").Replace("RE: ", string.Empty)
                           .Split('—')[0].Trim();
                atts.Add(new MessageAttachment(1, stem + ".pdf", 412_000));
                atts.Add(new MessageAttachment(2, "Costs.xlsx", 38_000));
            }
            return new MessageContent
            {
                EntryId = row.EntryId, StoreId = row.StoreId, Subject = row.Subject,
                SenderName = row.SenderName, SenderAddress = row.SenderAddress,
                To = row.To, Cc = row.Cc, SentAt = row.When,
                Html = html.ToString(), Attachments = atts
            };
        }

        /// <summary>Seeds the offline demo's mailbox – its folders and rows – and the body map
        /// keyed by EntryId.</summary>
        private void SeedOfflineMail(OfflineSeed seed)
        {
            OfflineMail = new MyPA.Mail.OfflineMailbox(seed.MailFolders, seed.MailRows);
            // Body lookups use case-insensitive EntryIds, matching the folder map used for search.
            // The cache of derived bodies is cleared so none from an earlier seed survive.
            OfflineSeedBodies = new Dictionary<string, string>(seed.MailBodies, StringComparer.OrdinalIgnoreCase);
            _offlineBodies.Clear();
        }

        // ------------------------------------------------------------------ offline planner

        /// <summary>Offline demo and Visual Studio designer: no Outlook. The planner is a shell,
        /// seeded by <see cref="SeedOffline(OfflineSeed)"/>.</summary>
        public static Planner CreateOffline(MyPACore.Properties.Settings settings) =>
            new Planner(null, settings, offline: true);

        public bool IsOffline { get; }

        /// <summary>The offline demo's mailbox, for the sweep pipeline (null online).</summary>
        public OfflineSweepInbox OfflineInbox { get; private set; }

        /// <summary>Populates the offline planner from fixtures: account names, categories, the
        /// synthetic Inbox and mailbox, tasks and appointments with their calendar coverage, the
        /// work log, own addresses and the address book.</summary>
        public void SeedOffline(OfflineSeed seed)
        {
            // Seeding overwrites the task store and caches, so it is refused on a live planner.
            if (!IsOffline) throw new InvalidOperationException("Only an offline planner can be seeded.");
            if (seed == null) throw new ArgumentNullException(nameof(seed));
            lock (_accountDisplayNameCacheLock)
            {
                // Seeded names are merged over the cache rather than replacing it, so names cached
                // earlier but absent from the seed remain.
                foreach (var kv in seed.AccountNames) _accountDisplayNameCache[kv.Key] = kv.Value;
            }
            _offlineCategories = seed.Categories.ToList();
            // The inbox is created before SeedOfflineMail and the store, so folder lists built
            // afterwards already see the synthetic Inbox.
            OfflineInbox = new OfflineSweepInbox(seed.Mail);
            SeedOfflineMail(seed);
            _store.Hydrate(seed.Tasks, seed.Appointments);
            // Calendar coverage and categories, per configured account.
            foreach (var account in GetConfiguredAccounts())
            {
                _store.NoteAppointmentCoverage(account.EntryId, seed.CoverageFrom, seed.CoverageTo);
                PrimeCategoryCache(account.EntryId);
            }
            // The null account's category cache is primed too, besides each configured account.
            PrimeCategoryCache(null);
            NotePlanAroundCalendarsSeeded(seed.CoverageFrom, seed.CoverageTo);
            lock (_storeGate)
            {
                _storeCompletedFrom = DateTime.MinValue;
                _storeStale = false;
                _storeIsSynthetic = true;
            }
            lock (_workLogGate)
            {
                foreach (var day in seed.WorkLog.GroupBy(e => e.Date))
                {
                    _workLogByDate[day.Key] = day.ToList();
                    // Each seeded day replaces that date's entries outright, and Touch marks it
                    // changed.
                    Touch(day.Key);
                }
            }
            Contacts.SetOwnAddresses(seed.OwnAddresses);
            // A null account id is grouped under "", which becomes one address book of its own.
            foreach (var store in seed.AddressBook.GroupBy(e => e.AccountEntryId ?? string.Empty))
                Contacts.ReplaceAddressBook(store.Key, store);
            Logger.LogInfo($"Offline planner seeded: {seed.Tasks.Count} task(s), {seed.Appointments.Count} " +
                           $"appointment(s), {seed.AddressBook.Count} contact(s), {seed.Mail.Count} message(s).");
        }

        /// <summary>
        /// A copy is returned so callers cannot change the seeded list.
        /// </summary>
        private List<OutlookCategoryInfo> OfflineCategories() => _offlineCategories.ToList();

        /// <summary>Offline equivalent of <see cref="ApplySweepSuggestions"/>: makes tasks for
        /// flagged and held messages and removes every handled message from the synthetic Inbox.</summary>
        private SweepApplyResult ApplySweepSuggestionsOffline(IReadOnlyList<SweepSuggestion> suggestions)
        {
            var tasks = new List<OutlookTask>();
            var readIds = new List<string>();
            foreach (var s in suggestions)
            {
                var a = s.EffectiveAction;
                if (a == SweepAction.Leave) continue;
                if (a == SweepAction.Flag || a == SweepAction.Hold)
                {
                    var task = Drain.CreateTask(SweptTaskOffline(s, a));
                    if (task != null) tasks.Add(task);
                }
                // Every action other than Leave, including one whose task could not be made,
                // removes the message from the Inbox.
                readIds.Add(s.EntryId);
            }
            OfflineInbox?.Remove(readIds);            // gone from the Inbox, as the live sweep's read-marking would do
            Logger.LogInfo($"Offline sweep: {readIds.Count} message(s) filed, {tasks.Count} task(s) made.");
            // Offline nothing is deleted, so the delete list is always empty.
            return new SweepApplyResult(tasks, Array.Empty<string>(), null);   // no Outlook → nothing to delete
        }

        private OutlookTask SweptTaskOffline(SweepSuggestion suggestion, SweepAction action)
        {
            var accountId = suggestion.StoreId;
            var now = DateTime.Now;
            var task = new OutlookTask
            {
                Title = suggestion.Subject ?? string.Empty,
                AccountEntryId = accountId,
                TaskSetId = GetTaskSetIdForAccount(accountId),
                Type = OutlookTaskType.ReceivedEmail,
                SenderName = suggestion.SenderName,
                Participants = suggestion.People?.ToList() ?? new List<ContactRef>(),
                Category = suggestion.EffectiveCategory ?? string.Empty,
                Priority = suggestion.SuggestedPriority ?? 1,
                Status = (int)Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskNotStarted,
                StartDate = DateTime.MinValue,
                DueDate = DateTime.MinValue,
                CreatedDate = now,
                LastModified = now
            };
            // A held message becomes an unscheduled task. Its dates stay at MinValue, with no
            // reminder or estimate.
            if (action == SweepAction.Hold) return task;

            DateTime start, due;
            var target = suggestion.SuggestedTarget;
            // Custom and None have no fixed rule, so they use the suggestion's own dates, as does
            // a missing target.
            if (target.HasValue && target.Value != SweepScheduleTarget.Custom && target.Value != SweepScheduleTarget.None)
            {
                var resolved = SweepScheduleHelper.ResolveDates(suggestion.ReceivedTime, target.Value);
                start = resolved.Item1;
                due = resolved.Item2;
            }
            else
            {
                start = suggestion.SuggestedStartDate ?? NormalizeSweepStart(suggestion.ReceivedTime);
                // Without a suggested due date the task is due on its start day.
                due = suggestion.SuggestedDueDate ?? start;
            }
            (start, due) = SweepFlagDates(suggestion, start, due);
            task.StartDate = start;
            task.DueDate = due;
            task.ReminderTime = suggestion.TargetTimeFor(due, now);
            // A zero or negative suggested duration falls back to MaxCheckpointMinutes.
            task.EstimatedMinutes = suggestion.SuggestedDurationMinutes > 0 ? suggestion.SuggestedDurationMinutes : MaxCheckpointMinutes;
            task.Intensity = suggestion.SuggestedIntensity;
            task.Status = (int)NormalizeTaskStatus(suggestion.FinalTaskStatus ?? suggestion.SuggestedTaskStatus);
            return task;
        }

    }
}
