/*
 * Reads Outlook mail through COM interop into MailRow objects, opens messages, lists their visible
 * attachments and extracts a message's Bcc and inline pictures. Rows come from two paths.
 * SearchMail asks each folder for a filtered Table, sets its columns with AddMailRowColumns and
 * converts each row with ReadMailRow. ReadMailRows opens each MailItem by entry id instead. Every
 * COM object obtained is released in a finally block, and a failure on one item, attachment or
 * folder is logged and skipped so the rest of the loop continues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using MyPA.Mail;
using MyPA.Mail.Reader;
using Exception = System.Exception;

namespace MyPA.Planning
{
    public sealed partial class OutlookPlanningGateway : IBlockCommitTarget
    {
        /// <summary>
        /// The returned name has to match in three places: AddMailRowColumns adds it as a column,
        /// SearchMail sorts on it, and ReadMailRow reads it back as MailRow.When.
        /// </summary>
        private static string TimeColumnFor(MyPA.Mail.MailFolderKind kind)
        {
            switch (kind)
            {
                case MyPA.Mail.MailFolderKind.Sent: return "SentOn";
                case MyPA.Mail.MailFolderKind.Drafts:
                case MyPA.Mail.MailFolderKind.Outbox: return "LastModificationTime";  // receive time is unset there
                default: return "ReceivedTime";
            }
        }

        /// <summary>Replaces a table's columns with a mail row's; returns the columns the store accepted.</summary>
        private static IReadOnlyList<string> AddMailRowColumns(Microsoft.Office.Interop.Outlook.Table table, string timeColumn, bool previews = true)
        {
            // Clearing first means the table holds only the columns added below. A failure here is
            // ignored so that adding can still go ahead.
            try { table.Columns.RemoveAll(); } catch { }
            // Only columns whose Add call succeeded go into this list, so it shows what the store
            // actually accepted.
            var added = new List<string>();
            foreach (var column in new[]
            {
                "EntryID", "Subject", timeColumn, "UnRead", "MessageClass", "Categories",
                "http://schemas.microsoft.com/mapi/proptag/0x0C1A001F",  // PR_SENDER_NAME
                "http://schemas.microsoft.com/mapi/proptag/0x5D01001F",  // PR_SENDER_SMTP_ADDRESS
                "http://schemas.microsoft.com/mapi/proptag/0x0C1F001F",  // PR_SENDER_EMAIL_ADDRESS
                "http://schemas.microsoft.com/mapi/proptag/0x0E04001F",  // PR_DISPLAY_TO
                "http://schemas.microsoft.com/mapi/proptag/0x0E03001F",  // PR_DISPLAY_CC
                "http://schemas.microsoft.com/mapi/proptag/0x0E1B000B",  // PR_HASATTACH
                MailFlagStatus, MailConversationId, MailDeferredDelivery,
                previews ? MailPreview : null,  // only with previews
                "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-LinkedTask/0x0000001F",
                "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-LinkedAppointment/0x0000001F",
            })
            {
                // The preview slot is null when previews is false. It is skipped rather than
                // passed to Add.
                if (column == null) continue;
                // Each column gets its own try, so one refused property does not stop the others.
                // A refused column is logged and left out of the returned list.
                try
                {
                    table.Columns.Add(column);
                    added.Add(column);
                }
                catch (Exception ex) { Logger.LogVerbose("A mail column was refused: " + column + " (" + ex.Message + ")"); }
            }
            return added;
        }

        /// <summary>One table row as a mail row, or null when it is not a mail message.</summary>
        private static MyPA.Mail.MailRow ReadMailRow(Microsoft.Office.Interop.Outlook.Row row, string storeId, string folderEntryId, string timeColumn, bool own)
        {
            // Adapts an interop Row to the getter form. Any column that throws, such as one the
            // store refused, reads as null, and ReadMailRow then falls back to its defaults. This
            // overload always passes previews as true.
            return ReadMailRow(delegate (string column) { try { return row[column]; } catch { return null; } }, storeId, folderEntryId, timeColumn, own, true);
        }

        /// <summary>
        /// Returns null for rows without an EntryID or whose MessageClass fails IsMailClass, and
        /// callers skip those. Missing strings become string.Empty and a missing time becomes
        /// DateTime.MinValue.
        /// </summary>
        private static MyPA.Mail.MailRow ReadMailRow(Func<string, object> get, string storeId, string folderEntryId, string timeColumn, bool own, bool previews)
        {
            var entryId = AsString(get("EntryID"));
            if (string.IsNullOrEmpty(entryId)) return null;
            var messageClass = AsString(get("MessageClass"));
            if (!MyPA.Mail.MailRow.IsMailClass(messageClass)) return null;  // not a mail item class
            var flag = AsInt(get(MailFlagStatus));
            var conversation = get(MailConversationId);
            // A binary conversation id becomes hex with the dashes removed. For example, bytes
            // 0x0A,0xFF give "0A-FF" from BitConverter and then "0AFF". Any other value is read as
            // a string.
            string convId = conversation is byte[] bytes ? BitConverter.ToString(bytes).Replace("-", string.Empty) : AsString(conversation);
            var deferred = OutlookProperties.TableUtcToLocal(AsDateTime(get(MailDeferredDelivery)));
            // SenderAddress prefers the SMTP sender column and falls back to the other sender
            // address column. IsUnread is forced to false for own messages. DeferredUntil is kept
            // only for years 1901 to 3999, so any other value counts as no deferral. Without
            // previews, Preview is empty and PreviewPending is set.
            return new MyPA.Mail.MailRow
            {
                EntryId = entryId,
                StoreId = storeId,
                FolderEntryId = folderEntryId,
                ConversationId = convId ?? string.Empty,
                Subject = AsString(get("Subject")) ?? string.Empty,
                SenderName = AsString(get("http://schemas.microsoft.com/mapi/proptag/0x0C1A001F")) ?? string.Empty,
                SenderAddress = AsString(get("http://schemas.microsoft.com/mapi/proptag/0x5D01001F")) ?? AsString(get("http://schemas.microsoft.com/mapi/proptag/0x0C1F001F")) ?? string.Empty,
                To = AsString(get("http://schemas.microsoft.com/mapi/proptag/0x0E04001F")) ?? string.Empty,
                Cc = AsString(get("http://schemas.microsoft.com/mapi/proptag/0x0E03001F")) ?? string.Empty,
                When = AsDateTime(get(timeColumn)) ?? DateTime.MinValue,
                IsUnread = !own && AsBool(get("UnRead")),
                HasAttachments = AsBool(get("http://schemas.microsoft.com/mapi/proptag/0x0E1B000B")),
                Categories = SplitCategories(AsString(get("Categories"))),
                MessageClass = messageClass ?? string.Empty,
                IsFlagged = flag == 2,
                IsFlagComplete = flag == 1,
                LinkedTaskKey = AsString(get("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-LinkedTask/0x0000001F")),
                LinkedAppointmentKey = AsString(get("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-LinkedAppointment/0x0000001F")),
                DeferredUntil = deferred.HasValue && deferred.Value.Year > 1900 && deferred.Value.Year < 4000 ? deferred : (DateTime?)null,
                Preview = previews ? Squash(AsString(get(MailPreview))) : string.Empty,
                PreviewPending = !previews,
                IsOwn = own,
            };
        }

        /// <summary>Opens a message in its own Outlook window.</summary>
        public bool OpenMessage(string entryId, string storeId)
        {
            // Returns false without touching COM when there is no entry id or no Outlook instance.
            if (string.IsNullOrEmpty(entryId) || _outlook == null) return false;
            Microsoft.Office.Interop.Outlook.NameSpace ns = null;
            object item = null;
            try
            {
                ns = _outlook.Session;
                // With no store id the item is looked up by entry id alone; otherwise the lookup
                // is limited to that store.
                item = string.IsNullOrEmpty(storeId) ? ns.GetItemFromID(entryId) : ns.GetItemFromID(entryId, storeId);
                if (item == null) return false;
                // A dynamic call reaches Display on whatever item type comes back without a cast.
                // Passing false opens the window non-modally.
                dynamic window = item;
                window.Display(false);
                return true;
            }
            catch (Exception ex) { Logger.LogError("Could not open message " + Tail(entryId) + " in Outlook.", ex); return false; }
            finally
            {
                // The item is typed as object, so it is checked to be a COM object before release.
                if (item != null && Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
                if (ns != null) Marshal.ReleaseComObject(ns);
            }
        }

        /// <summary>A message's Bcc and, for the content ids its body references, its inline pictures as data URIs.</summary>
        public (string Bcc, IReadOnlyDictionary<string, string> InlineImages) ReadMailExtras(string entryId, string storeId, IReadOnlyCollection<string> contentIds, CancellationToken cancel = default(CancellationToken))
        {
            // Keys ignore case, matching the case-insensitive Contains check on content ids below.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string bcc = null;
            if (string.IsNullOrEmpty(entryId) || _outlook == null) return (null, result);
            Microsoft.Office.Interop.Outlook.NameSpace ns = null;
            object item = null;
            Attachments attachments = null;
            string tempDir = null;
            try
            {
                ns = _outlook.Session;
                item = string.IsNullOrEmpty(storeId) ? ns.GetItemFromID(entryId) : ns.GetItemFromID(entryId, storeId);
                // Only MailItem is handled; any other item type gives no Bcc and no pictures.
                if (!(item is MailItem mail)) return (null, result);
                // The Bcc read has its own try, so a failure leaves it null while the pictures are
                // still attempted.
                try { bcc = mail.BCC; } catch { }
                // With no content ids, or after cancellation, the attachment walk is skipped.
                // tempDir is still null then, so the finally block deletes nothing.
                if (contentIds == null || contentIds.Count == 0 || cancel.IsCancellationRequested) return (bcc, result);
                attachments = mail.Attachments;
                int count = attachments == null ? 0 : attachments.Count;
                long total = 0;
                // A fresh GUID subfolder per call keeps concurrent calls from sharing files. It is
                // created only once a picture qualifies and is deleted recursively in finally.
                tempDir = Path.Combine(Path.GetTempPath(), "MyPA", "Inline", Guid.NewGuid().ToString("N"));
                // Outlook collections are 1-based. Cancellation is checked between attachments.
                for (int i = 1; i <= count && !cancel.IsCancellationRequested; i++)
                {
                    Microsoft.Office.Interop.Outlook.Attachment attachment = null;
                    PropertyAccessor pa = null;
                    try
                    {
                        attachment = attachments[i];
                        pa = attachment.PropertyAccessor;  // the attachment's own MAPI properties
                        string contentId = null;
                        try { contentId = pa.GetProperty(AttachmentContentId) as string; } catch { }
                        // An attachment without a content id is never embedded in the body, so it
                        // cannot be one of the requested pictures.
                        if (string.IsNullOrEmpty(contentId)) continue;  // not an inline picture
                        // Angle brackets are stripped, so "<abc>" compares equal to "abc" as
                        // referenced from the body.
                        contentId = contentId.Trim('<', '>');
                        if (!contentIds.Contains(contentId, StringComparer.OrdinalIgnoreCase)) continue;  // not referenced from this body
                        long size = 0;
                        try { size = attachment.Size; } catch { }
                        // A picture that breaks either the per-picture or the running-total cap is
                        // skipped, not the whole loop, so a later smaller picture may still fit. A
                        // size that fails to read stays 0 and passes this check. The total counts
                        // bytes actually read.
                        if (size > MaxInlineImageBytes || total + size > MaxInlineImagesBytes) continue;
                        string name = null;
                        try { name = attachment.FileName; } catch { }
                        Directory.CreateDirectory(tempDir);
                        // Prefixing the 1-based index stops two attachments with the same file
                        // name from overwriting each other.
                        var path = Path.Combine(tempDir, i + "_" + SafeFileName(name));
                        // The picture is written to disk with SaveAsFile and read back as bytes
                        // for DataUri.
                        attachment.SaveAsFile(path);
                        var data = File.ReadAllBytes(path);
                        total += data.Length;
                        // If a content id appears twice, the later attachment overwrites the
                        // earlier entry.
                        result[contentId] = MyPA.Mail.MailHtml.DataUri(name, data);
                    }
                    catch (Exception ex) { Logger.LogVerbose("Could not read one of a message's inline pictures: " + ex.Message); }
                    finally
                    {
                        // The accessor and attachment are released on every path, including the
                        // continue statements above.
                        if (pa != null) Marshal.ReleaseComObject(pa);
                        if (attachment != null) Marshal.ReleaseComObject(attachment);
                    }
                }
            }
            catch (Exception ex) when (IsItemGone(ex)) { }
            catch (Exception ex) { Logger.LogError("Could not read the extras of message " + Tail(entryId) + " for Mail View.", ex); }
            finally
            {
                // Release runs in the order attachments, item, namespace. Errors while deleting
                // the temp folder are swallowed so they cannot hide the result.
                if (attachments != null) Marshal.ReleaseComObject(attachments);
                if (item != null && Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
                if (ns != null) Marshal.ReleaseComObject(ns);
                if (tempDir != null)
                {
                    try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
                }
            }
            // After a caught exception, the Bcc and any pictures gathered so far are still
            // returned.
            return (bcc, result);
        }

        /// <summary>
        /// Splits on commas or semicolons, trims, drops empty entries and removes case-insensitive
        /// duplicates, keeping the first spelling. For example, "Red; blue ,red,," gives ["Red",
        /// "blue"].
        /// </summary>
        internal static IReadOnlyList<string> SplitCategories(string categories)
        {
            if (string.IsNullOrWhiteSpace(categories)) return Array.Empty<string>();
            return categories.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim()).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Collapses every whitespace run, including newlines and tabs, into one space, then trims
        /// and cuts to 240 characters. For example, "a\r\n\tb" becomes "a b".
        /// </summary>
        internal static string Squash(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            var flat = System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
            return flat.Length <= 240 ? flat : flat.Substring(0, 240);
        }

        /// <summary>Most useful first when a search has to stop at its budget.</summary>
        private static int SearchOrder(MyPA.Mail.MailFolderKind kind)
        {
            // Lower numbers are searched first. OrderBy is stable, so folders of the same kind
            // keep their input order. Any kind not listed, Outbox included, gets 5.
            switch (kind)
            {
                case MyPA.Mail.MailFolderKind.Inbox: return 0;
                case MyPA.Mail.MailFolderKind.Archive: return 1;
                case MyPA.Mail.MailFolderKind.Sent: return 2;
                case MyPA.Mail.MailFolderKind.Drafts: return 3;
                case MyPA.Mail.MailFolderKind.Other: return 4;
                default: return 5;
            }
        }

        /// <summary>Mail rows for given mailbox messages; messages that no longer open (moved, deleted) or are not mail are skipped.</summary>
        public IReadOnlyList<MyPA.Mail.MailRow> ReadMailRows(IEnumerable<string> entryIds, CancellationToken cancellationToken = default(CancellationToken))
        {
            var rows = new List<MyPA.Mail.MailRow>();
            if (entryIds == null || _outlook == null) return rows;
            // Empty ids are dropped and duplicates are removed ignoring case, so each message is
            // opened once.
            foreach (var entryId in entryIds.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (cancellationToken.IsCancellationRequested) break;
                object item = null;
                Microsoft.Office.Interop.Outlook.MAPIFolder parent = null;
                PropertyAccessor accessor = null;
                try
                {
                    // No store id is available here, so the lookup uses the entry id alone.
                    item = _outlook.Session.GetItemFromID(entryId);
                    // Non-mail items are skipped. The continue still runs the finally block, so
                    // the item is released.
                    if (!(item is MailItem mail)) continue;
                    parent = mail.Parent as MAPIFolder;
                    accessor = mail.PropertyAccessor;
                    // A message counts as own when it was sent and has no ReceivedByName. Own
                    // messages take When from SentOn instead of ReceivedTime and are never unread.
                    var own = mail.Sent && string.IsNullOrEmpty(mail.ReceivedByName);
                    // The preview takes the first 400 characters of the body, and Squash then cuts
                    // the result to 240.
                    var body = mail.Body ?? string.Empty;
                    var flag = mail.FlagStatus;
                    rows.Add(new MyPA.Mail.MailRow
                    {
                        EntryId = mail.EntryID,
                        StoreId = parent?.StoreID ?? string.Empty,
                        FolderEntryId = parent?.EntryID ?? string.Empty,
                        ConversationId = mail.ConversationID ?? string.Empty,
                        Subject = mail.Subject ?? string.Empty,
                        SenderName = mail.SenderName ?? string.Empty,
                        SenderAddress = Prop("http://schemas.microsoft.com/mapi/proptag/0x5D01001F") ?? mail.SenderEmailAddress ?? string.Empty,
                        To = mail.To ?? string.Empty,
                        Cc = mail.CC ?? string.Empty,
                        When = own ? mail.SentOn : mail.ReceivedTime,
                        IsUnread = !own && mail.UnRead,
                        HasAttachments = mail.Attachments.Count > 0,
                        Categories = SplitCategories(mail.Categories),
                        MessageClass = mail.MessageClass ?? string.Empty,
                        IsFlagged = flag == OlFlagStatus.olFlagMarked,
                        IsFlagComplete = flag == OlFlagStatus.olFlagComplete,
                        LinkedTaskKey = Prop("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-LinkedTask"),
                        LinkedAppointmentKey = Prop("http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-LinkedAppointment"),
                        Preview = Squash(body.Length > 400 ? body.Substring(0, 400) : body),
                        IsOwn = own,
                    });
                    // Ends the iteration before the local function below. That function only
                    // serves the initializer above through the accessor of this iteration.
                    continue;

                    // Returns null on any failure or non-string value, so the ?? fallbacks take
                    // over.
                    string Prop(string name)
                    {
                        try { return accessor.GetProperty(name) as string; } catch { return null; }
                    }
                }
                catch (Exception ex) { if (!IsItemGone(ex)) Logger.LogVerbose("Could not read message " + Tail(entryId) + " for the board's tasks: " + ex.Message); }
                finally
                {
                    // Each iteration releases its accessor, parent folder and item whether it
                    // succeeded, skipped or failed.
                    if (accessor != null) Marshal.ReleaseComObject(accessor);
                    if (parent != null) Marshal.ReleaseComObject(parent);
                    if (item != null && Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
                }
            }
            return rows;
        }

        /// <summary>Messages in the given folders matching a query, newest first. Reads only table columns and is bounded:
        /// rows per folder, a time budget for the whole search and a cap on scans without a date filter.</summary>
        public IReadOnlyList<MyPA.Mail.MailRow> SearchMail(string storeId, IReadOnlyList<MyPA.Mail.MailFolderInfo> folders, MyPA.Mail.MailQuery query, DateTime now, int max, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Rows from all folders collect here and are trimmed to max only at the end.
            var found = new List<MyPA.Mail.MailRow>();
            if (query == null || query.IsEmpty || folders == null) return found;
            // The optional since and until bounds apply per row in SearchOne.
            var (since, until) = query.Range(now);
            // The budget is checked only between folders, so a folder already being scanned runs
            // to its own limits.
            var clock = Stopwatch.StartNew();
            foreach (var folder in folders.OrderBy(f => SearchOrder(f.Kind)))
            {
                if (cancellationToken.IsCancellationRequested) break;
                if (clock.Elapsed > SearchBudget) break;
                SearchOne(folder);
            }
            // Each folder adds at most min(max, MaxSearchRowsPerFolder) rows, so the merged list
            // is re-sorted. For example, with max 50 and three folders giving 50 each, the newest
            // 50 of 150 are returned.
            return found.OrderByDescending(r => r.When).Take(max).ToList();

            void SearchOne(MyPA.Mail.MailFolderInfo info)
            {
                Microsoft.Office.Interop.Outlook.MAPIFolder folder = null;
                Microsoft.Office.Interop.Outlook.Table table = null;
                try
                {
                    // Every folder is looked up in the single storeId passed to SearchMail.
                    folder = _outlook.Session.GetFolderFromID(info.EntryId, storeId);
                    if (folder == null) return;
                    // The first filter the store accepts is used.
                    bool ordered = true;
                    // Tries up to four filters and keeps the first table GetTable returns without
                    // throwing. Refusals are logged and the next variant is tried.
                    foreach (var (useDates, own) in new[] { (true, true), (true, false), (false, true), (false, false) })
                    {
                        // A dated filter is tried only when the query has words.
                        if (useDates && !query.WordList.Any()) continue;
                        var filter = BuildSearchFilter(query, info.Kind, now, own, useDates);
                        try
                        {
                            table = folder.GetTable(filter);
                            // When the accepted variant's second flag is false, ordered becomes
                            // false and the row scan is capped.
                            ordered = own;
                            break;
                        }
                        catch (Exception ex) { Logger.LogInfo(info.Path + " refused a search filter (" + ex.Message + "). Filter: " + filter); }
                    }
                    // If every filter was refused, the folder is skipped; each refusal was already
                    // logged.
                    if (table == null) return;
                    var timeColumn = TimeColumnFor(info.Kind);
                    AddMailRowColumns(table, timeColumn);
                    // Sorting descending returns rows newest first. That order lets the since
                    // check end the folder early.
                    table.Sort("[" + timeColumn + "]", true);
                    // Rows from Sent, Drafts and Outbox are read as own, which keeps them from
                    // showing as unread.
                    bool own2 = info.Kind == MyPA.Mail.MailFolderKind.Sent || info.Kind == MyPA.Mail.MailFolderKind.Drafts || info.Kind == MyPA.Mail.MailFolderKind.Outbox;
                    int taken = 0, scanned = 0;
                    while (!table.EndOfTable && taken < Math.Min(max, MaxSearchRowsPerFolder) && !cancellationToken.IsCancellationRequested)
                    {
                        Microsoft.Office.Interop.Outlook.Row row = null;
                        try
                        {
                            row = table.GetNextRow();
                            if (row == null) break;
                            // For an unordered filter, every fetched row counts toward
                            // MaxSearchScannedWithoutDates before it is read, non-mail rows
                            // included.
                            if (!ordered && ++scanned > MaxSearchScannedWithoutDates) break;
                            var candidate = ReadMailRow(row, storeId, info.EntryId, timeColumn, own2);
                            if (candidate == null) continue;
                            // A row at or after until is skipped, but the scan goes on because
                            // older rows follow. A row before since ends the folder, since every
                            // later row is older still.
                            if (until.HasValue && candidate.When >= until.Value) continue;
                            if (since.HasValue && candidate.When < since.Value) break;
                            found.Add(candidate);
                            taken++;
                        }
                        finally { if (row != null) Marshal.ReleaseComObject(row); }
                    }
                }
                catch (Exception ex) { Logger.LogError("Could not search " + info.Path + " for Mail View: " + ex.Message, ex); }
                finally
                {
                    // The table and folder are released even when the search threw.
                    if (table != null) Marshal.ReleaseComObject(table);
                    if (folder != null) Marshal.ReleaseComObject(folder);
                }
            }
        }

        /// <summary>Visible attachments of a mail or meeting message, at most 40.</summary>
        public IReadOnlyList<MessageAttachment> ReadAttachmentList(string entryId, string storeId, CancellationToken cancel)
        {
            var result = new List<MessageAttachment>();
            if (string.IsNullOrEmpty(entryId) || _outlook == null) return result;
            object item = null;
            Attachments attachments = null;
            try
            {
                item = string.IsNullOrEmpty(storeId) ? _outlook.Session.GetItemFromID(entryId) : _outlook.Session.GetItemFromID(entryId, storeId);
                // Mail and meeting items both have Attachments. Any other item type gives null and
                // a count of 0.
                attachments = item is MailItem mail ? mail.Attachments
                    : item is MeetingItem meeting ? meeting.Attachments : null;
                int count = attachments == null ? 0 : attachments.Count;
                // Positions are 1-based, and the walk stops after 40 listed attachments or on
                // cancellation.
                for (int i = 1; i <= count && result.Count < 40 && !cancel.IsCancellationRequested; i++)
                {
                    Microsoft.Office.Interop.Outlook.Attachment att = null;
                    PropertyAccessor pa = null;
                    try
                    {
                        att = attachments[i];
                        // Only by-value attachments are listed; every other attachment type is
                        // skipped.
                        if (att.Type != OlAttachmentType.olByValue) continue;
                        string name = null;
                        long size = 0;
                        try { name = att.FileName; } catch { }
                        try { size = att.Size; } catch { }
                        pa = att.PropertyAccessor;
                        bool hidden = false;
                        // Only a property value of bool true hides an attachment. A failed read
                        // leaves it visible.
                        try { hidden = (pa.GetProperty(AttachmentHidden) is bool b && b); } catch { }
                        string cid = null;  // a picture with a content id is shown inline, not as an attachment
                        try { cid = pa.GetProperty(AttachmentContentId) as string; } catch { }
                        // An attachment is skipped when hidden, or when it has a content id and a
                        // picture extension. A non-picture with a content id is still listed.
                        if (hidden || (!string.IsNullOrEmpty(cid) && IsPicture(name))) continue;
                        // Stores i, the position in the message's Attachments collection, not the
                        // index in this list. Skipped attachments leave gaps.
                        result.Add(new MessageAttachment(i, name, size));
                    }
                    catch (Exception ex) { Logger.LogVerbose("Could not read one of a message's attachments: " + ex.Message); }
                    finally
                    {
                        if (pa != null) Marshal.ReleaseComObject(pa);
                        if (att != null) Marshal.ReleaseComObject(att);
                    }
                }
            }
            catch (Exception ex) { if (!IsItemGone(ex)) Logger.LogError("Could not list the attachments of message " + Tail(entryId) + ".", ex); }
            finally
            {
                if (attachments != null) Marshal.ReleaseComObject(attachments);
                if (item != null && Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
            }
            // Attachments read before any failure are still returned.
            return result;
        }

        private static bool IsPicture(string name)
        {
            // The extension is lowercased, so ".PNG" matches. A null name gives an empty extension
            // and false.
            var ext = Path.GetExtension(name ?? string.Empty).ToLowerInvariant();
            return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".bmp";
        }
    }
}
