using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using DColumn = Microsoft.Office.Interop.Outlook.Column;
using DColumns = Microsoft.Office.Interop.Outlook.Columns;
using DRow = Microsoft.Office.Interop.Outlook.Row;
using DTable = Microsoft.Office.Interop.Outlook.Table;
using Exception = System.Exception;

namespace MyPA.Planning
{
    /// <summary>
    /// The messages of the conversation an item is part of, read through Outlook's own conversation view.
    ///
    /// The table Outlook builds for the item's Conversation object gives the client's own grouping and ordering rather than a
    /// reimplementation of Outlook's conversation rules.
    ///
    /// When that table cannot be read or yields nothing, the thread is read by its conversation identifier across the message's
    /// own folder, Sent Items and the Inbox. Folder membership is resolved per row, because a thread is rarely all in one place.
    /// </summary>
    internal sealed class ConversationReader
    {
        private readonly Application _outlook;

        /// <summary>
        /// The default cap on messages returned, which also bounds how many rows are read from each
        /// table.
        /// </summary>
        public const int DefaultLimit = 200;

        // Outlook's property schema URNs, which are the same everywhere and are what a table's columns take.
        private const string HasAttachment = "http://schemas.microsoft.com/mapi/proptag/0x0E1B000B";
        /// <summary>
        /// The flag status, compared against FlagMarked below.
        /// </summary>
        private const string FlagStatus = "http://schemas.microsoft.com/mapi/proptag/0x10900003";
        /// <summary>
        /// The parent folder's entry ID, returned as bytes and turned into hex for comparison with
        /// folder EntryIDs.
        /// </summary>
        private const string ParentEntryId = "http://schemas.microsoft.com/mapi/proptag/0x0E090102";
        private const string SenderSmtp = "http://schemas.microsoft.com/mapi/proptag/0x5D02001F";
        private const string PlainTextBody = "urn:schemas:httpmail:textdescription";
        /// <summary>
        /// Message flags, whose UnsentFlag bit marks a draft.
        /// </summary>
        private const string MessageFlags = "http://schemas.microsoft.com/mapi/proptag/0x0E070003";
        private const int UnsentFlag = 0x00000008;
        /// <summary>
        /// The flag status value for a flagged item; any other value reads as not flagged.
        /// </summary>
        private const int FlagMarked = 2;

        public ConversationReader(Application outlook)
        {
            _outlook = outlook ?? throw new ArgumentNullException("outlook");
        }

        /// <summary>The thread the message is in, newest first. Empty when it cannot be read.</summary>
        /// <param name="selfAddresses">Addresses that count as the account's own, for telling sent from received.</param>
        public IReadOnlyList<ConversationMessage> Read(string entryId,
            IEnumerable<string> selfAddresses = null,
            int limit = DefaultLimit)
        {
            var messages = new List<ConversationMessage>();
            // A null or empty ID answers an empty list rather than throwing.
            if (string.IsNullOrEmpty(entryId)) return messages;

            object source = null;
            try { source = _outlook.Session.GetItemFromID(entryId); }
            catch (Exception ex) { Logger.LogVerbose("Could not open " + entryId + " to read its thread: " + ex.Message); return messages; }

            var open = source as MailItem;
            // Anything but a mail item, such as a meeting, has no thread to read and is released
            // at once.
            if (open == null) { SafeRelease(source); return messages; }

            // Blank addresses are dropped, so an empty sender address cannot match the account's
            // own.
            var self = new HashSet<string>((selfAddresses ?? new string[0]).Where(address => !string.IsNullOrWhiteSpace(address)), StringComparer.OrdinalIgnoreCase);
            // Shared by both reading paths, so a message found by both the conversation table and
            // a folder search appears once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var folderNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var context = BuildContext(open, self, folderNames);
                // The fallback runs only when the conversation table gave no message at all, never
                // to add to a partial read.
                if (!TryReadConversation(open, context, seen, messages, limit))
                    ReadByConversationId(open, context, seen, messages, limit);
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not read the thread for a message.", ex);
            }
            finally
            {
                SafeRelease(open);
            }

            // Newest first; messages with no timestamp carry DateTime.MinValue and so sort last.
            messages.Sort((left, right) => right.SentAt.CompareTo(left.SentAt));
            // The readers already stop at the limit; this trim keeps the answer within it
            // regardless.
            return messages.Count <= limit ? messages : messages.Take(limit).ToList();
        }

        private ReadContext BuildContext(MailItem mail, HashSet<string> self, Dictionary<string, string> folderNames)
        {
            var context = new ReadContext { SelfAddresses = self, FolderNames = folderNames };
            MAPIFolder parent = null;
            Store store = null;
            MAPIFolder sent = null;
            try
            {
                parent = mail.Parent as MAPIFolder;
                // With no parent folder or store, StoreId and SentItemsId stay null, and later
                // lookups go without a store ID.
                store = parent == null ? null : parent.Store;
                context.StoreId = store == null ? null : store.StoreID;
                if (store != null)
                {
                    // Sent Items is found by its role in the store, since its name is localised.
                    try
                    {
                        sent = store.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
                        context.SentItemsId = sent == null ? null : sent.EntryID;
                    }
                    catch { }
                }
            }
            catch (Exception ex) { Logger.LogVerbose("Could not resolve the store for a thread: " + ex.Message); }
            finally { SafeRelease(sent); SafeRelease(store); SafeRelease(parent); }
            return context;
        }

        // MARK: - The Outlook conversation view
        /// <summary>
        /// Outlook's own conversation table - the same one the client lists, and which is to be preferred
        /// because it is Outlook's own grouping rather than one reimplemented here.
        /// </summary>
        /// <remarks>
        /// Returns false, leaving the caller to fall back, when there is no usable table or it yields no message.
        /// </remarks>
        private bool TryReadConversation(MailItem mail, ReadContext context, HashSet<string> seen,
            List<ConversationMessage> into, int limit)
        {
            Conversation conversation = null;
            DTable table = null;
            try
            {
                conversation = mail.GetConversation();
                if (conversation == null) return false;

                table = conversation.GetTable();
                if (table == null) return false;

                ReadRows(table, context, seen, into, limit);
                // A table with rows that all failed to read counts as unusable, so the fallback
                // still gets its chance.
                return into.Count > 0;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("The conversation table was not available, falling back: " + ex.Message);
                return false;
            }
            finally { SafeRelease(table); SafeRelease(conversation); }
        }

        private void ReadByConversationId(MailItem mail, ReadContext context, HashSet<string> seen,
            List<ConversationMessage> into, int limit)
        {
            string conversationId;
            try { conversationId = mail.ConversationID; }
            catch { return; }
            if (string.IsNullOrEmpty(conversationId)) return;

            // A double quote inside the ID is doubled so it cannot end the filter's quoted string
            // early.
            var restriction = "[ConversationID] = \"" + conversationId.Replace("\"", "\"\"") + "\"";
            foreach (var folderEntryId in CandidateFolders(mail, context))
            {
                // The limit is shared across folders, so a full first folder means the others are
                // never opened.
                if (into.Count >= limit) return;
                // A folder whose ID could not be read is added as null and skipped here.
                if (string.IsNullOrEmpty(folderEntryId)) continue;

                MAPIFolder folder = null;
                DTable table = null;
                try
                {
                    // Passing the store ID as well makes the lookup cheaper, and it is left out
                    // when the store was never resolved.
                    folder = string.IsNullOrEmpty(context.StoreId)
                        ? _outlook.Session.GetFolderFromID(folderEntryId)
                        : _outlook.Session.GetFolderFromID(folderEntryId, context.StoreId);
                    table = folder == null ? null : folder.GetTable(restriction);
                    if (table == null) continue;
                    ReadRows(table, context, seen, into, limit);
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("Could not read a folder for the thread: " + ex.Message);
                }
                finally { SafeRelease(table); SafeRelease(folder); }
            }
        }

        /// <summary>Where a thread can be: its own folder first, then Sent Items and the Inbox.</summary>
        private List<string> CandidateFolders(MailItem mail, ReadContext context)
        {
            var folders = new List<string>();
            MAPIFolder parent = null;
            try
            {
                parent = mail.Parent as MAPIFolder;
                // The message's own folder comes first, so its copies are the ones kept when the
                // same entry is met again.
                if (parent != null) folders.Add(parent.EntryID);
            }
            catch { }
            finally { SafeRelease(parent); }

            // When the message is already in Sent Items or the Inbox, that folder is listed twice,
            // and seen keeps its rows from being added a second time.
            if (!string.IsNullOrEmpty(context.SentItemsId)) folders.Add(context.SentItemsId);

            Store store = null;
            MAPIFolder inbox = null;
            try
            {
                if (!string.IsNullOrEmpty(context.StoreId))
                {
                    store = _outlook.Session.GetStoreFromID(context.StoreId);
                    inbox = store == null ? null : store.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
                    if (inbox != null) folders.Add(inbox.EntryID);
                }
            }
            catch { }
            finally { SafeRelease(inbox); SafeRelease(store); }
            return folders;
        }

        // MARK: - Reading rows

        private void ReadRows(DTable table, ReadContext context, HashSet<string> seen,
            List<ConversationMessage> into, int limit)
        {
            PrepareColumns(table);
            // Stops at the limit even with rows left, and a row that fails to read is skipped
            // without ending the loop.
            while (!table.EndOfTable && into.Count < limit)
            {
                DRow row = null;
                try
                {
                    row = table.GetNextRow();
                    if (row == null) break;
                    var message = ReadRow(row, context);
                    if (message == null) continue;
                    // A message is added only the first time its entry ID is met, across tables
                    // and folders alike.
                    if (!seen.Add(message.EntryId)) continue;
                    into.Add(message);
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("Skipped a row of a thread: " + ex.Message);
                }
                finally { SafeRelease(row); }
            }
        }

        /// <summary>
        /// Only the columns needed are asked for; a column the table refuses is skipped.
        /// </summary>
        private static void PrepareColumns(DTable table)
        {
            // Clearing the default columns keeps each row to just the values read below.
            try { table.Columns.RemoveAll(); } catch { }
            foreach (var name in new[]
            {
                "EntryID", "Subject", "SenderName", "ReceivedTime", "SentOn", "UnRead",
                HasAttachment, FlagStatus, ParentEntryId, SenderSmtp, PlainTextBody, MessageFlags, "LastModificationTime"
            })
            {
                // A refused column reads as null, false or 0 on every row rather than failing the
                // whole table.
                try { table.Columns.Add(name); }
                catch (Exception ex) { Logger.LogVerbose("A thread column was refused: " + name + " (" + ex.Message + ")"); }
            }
        }

        private ConversationMessage ReadRow(DRow row, ReadContext context)
        {
            var entryId = Text(row, "EntryID");
            // A row without an entry ID cannot be deduplicated or opened later, so it is dropped.
            if (string.IsNullOrEmpty(entryId)) return null;

            var received = Moment(row, "ReceivedTime");
            var sent = Moment(row, "SentOn");
            var folderEntryId = Hex(row, ParentEntryId);
            var isDraft = (Number(row, MessageFlags) & UnsentFlag) != 0;
            // A draft has neither an arrival nor a send time, so its last save stands in for them.
            DateTime? savedAt = null;
            if (isDraft)
                savedAt = Moment(row, "LastModificationTime");
            var message = new ConversationMessage
            {
                EntryId = entryId,
                StoreId = context.StoreId,
                Subject = Text(row, "Subject"),
                SenderName = Text(row, "SenderName"),
                SenderAddress = Text(row, SenderSmtp),
                SentAt = received ?? sent ?? savedAt ?? DateTime.MinValue,
                IsDraft = isDraft,
                IsUnread = Flag(row, "UnRead"),
                HasAttachments = Flag(row, HasAttachment),
                IsFlagged = Number(row, FlagStatus) == FlagMarked,
                FolderName = FolderNameFor(folderEntryId, context),
                Snippet = ConversationText.Snippet(Text(row, PlainTextBody)),
            };
            // Sent by one of the account's own addresses, or kept in its Sent Items.
            message.IsFromMe = (!string.IsNullOrEmpty(message.SenderAddress) && context.SelfAddresses.Contains(message.SenderAddress))
                || (!string.IsNullOrEmpty(folderEntryId) && string.Equals(folderEntryId, context.SentItemsId, StringComparison.OrdinalIgnoreCase));
            return message;
        }

        private string FolderNameFor(string folderEntryId, ReadContext context)
        {
            if (string.IsNullOrEmpty(folderEntryId)) return null;
            string cached;
            // A failed lookup is cached as null too, so a folder that cannot be opened is tried
            // only once per read.
            if (context.FolderNames.TryGetValue(folderEntryId, out cached)) return cached;

            string name = null;
            MAPIFolder folder = null;
            try
            {
                folder = string.IsNullOrEmpty(context.StoreId)
                    ? _outlook.Session.GetFolderFromID(folderEntryId)
                    : _outlook.Session.GetFolderFromID(folderEntryId, context.StoreId);
                name = folder == null ? null : folder.Name;
            }
            catch { name = null; }
            finally { SafeRelease(folder); }

            context.FolderNames[folderEntryId] = name;
            return name;
        }

        // MARK: - Bodies

        /// <summary>
        /// Fills in snippets for whatever the table did not carry by opening each message in turn, capped at
        /// <paramref name="limit"/> so a long thread cannot turn one render into thousands of COM round trips.
        /// </summary>
        public void FillSnippets(IReadOnlyList<ConversationMessage> messages, int limit)
        {
            if (messages == null) return;
            var opened = 0;
            foreach (var message in messages)
            {
                // The cap counts only messages actually opened; ones that already have a snippet
                // do not use it up.
                if (opened >= limit) return;
                if (message == null || !string.IsNullOrEmpty(message.Snippet) || string.IsNullOrEmpty(message.EntryId)) continue;
                opened++;
                object source = null;
                try
                {
                    source = _outlook.Session.GetItemFromID(message.EntryId);
                    var open = source as MailItem;
                    if (open != null) message.Snippet = ConversationText.Snippet(open.Body);
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("Could not read a thread message's body: " + ex.Message);
                }
                finally { SafeRelease(source); }
                // A single space marks the message as tried, so a later call passes it by instead
                // of opening it again.
                if (string.IsNullOrEmpty(message.Snippet)) message.Snippet = " ";
            }
        }

        // MARK: - Column reading helpers

        private static string Text(DRow row, string column)
        {
            try
            {
                var value = row[column];
                var text = value as string;
                if (text != null) return text;
                var bytes = value as byte[];
                // Binary values, such as entry IDs, come back as bytes and are turned into
                // uppercase hex without separators.
                return bytes == null ? null : BitConverter.ToString(bytes).Replace("-", string.Empty);
            }
            catch { return null; }
        }

        private static string Hex(DRow row, string column)
        {
            try
            {
                var bytes = row[column] as byte[];
                return bytes == null ? null : BitConverter.ToString(bytes).Replace("-", string.Empty);
            }
            catch { return null; }
        }

        private static DateTime? Moment(DRow row, string column)
        {
            try
            {
                var value = row[column] as DateTime?;
                if (value == null) return null;
                var moment = value.Value;
                // Outlook's stand-ins for a missing timestamp lie outside this range and are not dates at all.
                return moment.Year < 1900 || moment.Year >= 2100 ? (DateTime?)null : moment;
            }
            catch { return null; }
        }

        private static bool Flag(DRow row, string column)
        {
            try
            {
                var value = row[column];
                if (value is bool) return (bool)value;
                if (value is int) return ((int)value) != 0;
                if (value is short) return ((short)value) != 0;
                // A value of any other type, including a missing one, reads as false.
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// A number read off a row. A MAPI error code returned in place of a value reads as 0, the same as an absent one.
        /// </summary>
        private static int Number(DRow row, string column)
        {
            try
            {
                var value = row[column];
                if (value is int)
                {
                    var number = (int)value;
                    return PropertyReads.IsMapiFailure(number) ? 0 : number;
                }
                // Any value that is neither int nor short reads as 0.
                return value is short ? (short)value : 0;
            }
            catch { return 0; }
        }

        private static void SafeRelease(object com)
        {
            // Both null and a plain .NET object are passed over, and a failed release is ignored.
            try { if (com != null && Marshal.IsComObject(com)) Marshal.ReleaseComObject(com); }
            catch { }
        }

        private sealed class ReadContext
        {
            public string StoreId;
            public string SentItemsId;
            public HashSet<string> SelfAddresses;
            public Dictionary<string, string> FolderNames;
        }
    }
}
