/*
 * Reads and acts on Outlook items through the COM session: it checks free/busy time, opens reply,
 * forward or propose-new-time windows for the user to finish, reads message text, and lists and
 * saves attachments under cleaned, non-clashing file names. Each public method gets the session,
 * finds the item by entry id (adding the store id when one is given), and logs and returns null or
 * false on any failure. Each one also releases, in a finally block, every COM object it obtained.
 * ReadAttachments reports 1-based positions, and SaveAttachment takes those same positions back.
 * The nested disposable classes undo a scope counter, a calendar user count or a set of folder
 * event handlers, and adapt a calendar folder to IBlockCalendar.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using RuntimeBinderException = Microsoft.CSharp.RuntimeBinder.RuntimeBinderException;

namespace MyPA.Planning
{
    /// <summary>
    /// Free/busy, mail and the calendar, read through the local Outlook mail profile
    /// (or a secondary mailbox the user has added there).
    /// </summary>
    public sealed partial class OutlookPlanningGateway : IBlockCommitTarget
    {
        /// <summary>
        /// Keys here are compared ordinally, so they are case-sensitive.
        /// </summary>
        static readonly ConcurrentDictionary<string, bool> _reportedFromReplan = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Unlike the set above, keys here are compared ignoring case.
        /// </summary>
        static readonly ConcurrentDictionary<string, bool> _reportedReadOnly = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Pairs a display label with the MAPI property path that is read for that kind of phone
        /// number.
        /// </summary>
        static readonly (string Label, string Column)[] PhoneColumns =
        {
            ("Mobile", "http://schemas.microsoft.com/mapi/proptag/0x3A1C001F"),
            ("Work", "http://schemas.microsoft.com/mapi/proptag/0x3A08001F"),
            ("Work 2", "http://schemas.microsoft.com/mapi/proptag/0x3A1B001F"),
            ("Home", "http://schemas.microsoft.com/mapi/proptag/0x3A09001F"),
            ("Company", "http://schemas.microsoft.com/mapi/proptag/0x3A57001F"),
        };

        static readonly TimeSpan SearchBudget = TimeSpan.FromSeconds(20);

        /// <summary>True / false, or null when federation blocks the lookup or
        /// the mailbox can't be resolved.</summary>
        public bool? IsFree(string address, DateTime start, DateTime end)
        {
            // Null means "unknown", not "busy": it is returned for an empty address, no Outlook
            // instance, or an empty or reversed span.
            if (string.IsNullOrEmpty(address) || _outlook == null || end <= start) return null;
            Microsoft.Office.Interop.Outlook.NameSpace session = null;
            Microsoft.Office.Interop.Outlook.Recipient recipient = null;
            try
            {
                session = _outlook.Session;
                recipient = session.CreateRecipient(address);

                // A recipient that cannot be resolved against the address book has no free/busy to
                // read.
                if (!recipient.Resolve()) return null;

                // The string begins at midnight of the start day, with one character per 30-minute
                // slot, and '0' marks a free slot. An empty or null string means no data.
                var block = recipient.FreeBusy(start.Date, /*MinPerChar*/ 30, /*CompleteFormat*/ true) ?? "";
                if (block.Length == 0) return null;

                // Slots are counted from start.Date, so a span crossing midnight runs on into
                // later characters. For example, 09:15–10:00 gives first = floor(555/30) = 18 and
                // last = ceil(600/30) - 1 = 19, so the slots for 09:00–09:30 and 09:30–10:00 are
                // checked.
                var first = (int)Math.Floor((start - start.Date).TotalMinutes / 30.0);
                var last = (int)Math.Ceiling((end - start.Date).TotalMinutes / 30.0) - 1;
                // If the span runs past the returned data, the answer is unknown rather than
                // guessed as free.
                if (last >= block.Length) return null;

                // Any slot that is not '0' (tentative, busy, away and so on) makes the whole span
                // not free.
                for (var i = Math.Max(0, first); i <= last; i++)
                    if (block[i] != '0') return false;
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Free/busy could not be read for " + address + ": " + ex.Message);
                return null;
            }
            finally
            {
                // The recipient is released before the session that created it.
                if (recipient != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(recipient);
                if (session != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(session);
            }
        }

        public bool ProposeNewTime(string entryId, string storeId)
        {
            // Returns true once the invitation is showing, whether or not a ribbon command ran.
            // False means the item could not be opened or is not a MeetingItem.
            if (string.IsNullOrEmpty(entryId) || _outlook == null) return false;
            Microsoft.Office.Interop.Outlook.NameSpace session = null;
            object item = null;
            Microsoft.Office.Interop.Outlook.Inspector inspector = null;
            try
            {
                session = _outlook.Session;
                // Without a store id, Outlook looks the entry up in the default store.
                item = string.IsNullOrEmpty(storeId)
                    ? session.GetItemFromID(entryId)
                    : session.GetItemFromID(entryId, storeId);

                var meeting = item as Microsoft.Office.Interop.Outlook.MeetingItem;
                if (meeting == null) return false;   // not a meeting invite

                // Outlook can't propose another time through Object Model: the action
                // exists only on the invitation's inspector ribbon. Show that inspector
                // and press the action.
                inspector = meeting.GetInspector;
                // Display(false) opens the inspector without blocking, so this method returns
                // while the window stays open.
                inspector.Display(false);

                // The command names are tried in order, and the first that runs ends the method. A
                // name that fails is only logged, so the next name is tried.
                foreach (var name in new[] { "TentativeAndProposeNewTime", "MeetingTentativeAndProposeNewTime", "ProposeNewTime" })
                {
                    try
                    {
                        ((dynamic)inspector).CommandBars.ExecuteMso(name);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogVerbose("Propose New Time: the ribbon command "
                            + name + " was not taken (" + ex.Message + ").");
                    }
                }

                // The invitation is still open: the user can pick the action up
                // from there.
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not open the invitation in message " + Tail(entryId) + " to propose a new time.", ex);
                return false;
            }
            finally
            {
                if (inspector != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(inspector);
                // GetItemFromID returns object, so it is checked to be a COM object before
                // release.
                if (item != null && System.Runtime.InteropServices.Marshal.IsComObject(item))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                if (session != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(session);
            }
        }

        /// <summary>
        /// Opens, and never sends, a reply, reply-all or forward draft. It works for mail items and
        /// meeting items. Any other item type gives false.
        /// </summary>
        public bool OpenReply(string entryId, string storeId, MyPA.Mail.Reader.MessageReplyKind kind)
        {
            if (string.IsNullOrEmpty(entryId) || _outlook == null) return false;
            Microsoft.Office.Interop.Outlook.NameSpace session = null;
            object item = null;
            Microsoft.Office.Interop.Outlook.MailItem original = null;
            try
            {
                session = _outlook.Session;
                item = string.IsNullOrEmpty(storeId)
                    ? session.GetItemFromID(entryId)
                    : session.GetItemFromID(entryId, storeId);

                var mail = item as Microsoft.Office.Interop.Outlook.MailItem;
                if (mail != null)
                {
                    // Any kind other than ReplyAll or Forward falls through to a plain Reply.
                    // Despite its name, original holds the new draft, which is displayed and then
                    // released below.
                    original = kind == MyPA.Mail.Reader.MessageReplyKind.ReplyAll
                        ? mail.ReplyAll() : kind == MyPA.Mail.Reader.MessageReplyKind.Forward
                        ? mail.Forward() : mail.Reply();
                }
                else
                {
                    var meeting = item as Microsoft.Office.Interop.Outlook.MeetingItem;
                    if (meeting == null) return false;
                    // A forwarded meeting is displayed and released right here, so it never
                    // reaches the shared display and release steps below.
                    if (kind == MyPA.Mail.Reader.MessageReplyKind.Forward)
                    {
                        var forwarded = meeting.Forward();
                        try { forwarded.Display(false); } finally
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(forwarded);
                        }
                        return true;
                    }
                    original = kind == MyPA.Mail.Reader.MessageReplyKind.ReplyAll
                        ? meeting.ReplyAll() : meeting.Reply();
                }

                // Leave the response visible and unsent. The user reviews the already
                // threaded draft and chooses Send themselves; no recipient is typed
                // by this add-in and nothing leaves the machine.
                original.Display(false);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    $"Could not open a {kind} to message {Tail(entryId)}.", ex);
                return false;
            }
            finally
            {
                // This releases the draft wrapper only. The window opened by Display stays up for
                // the user.
                if (original != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(original);
                if (item != null && System.Runtime.InteropServices.Marshal.IsComObject(item))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                if (session != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(session);
            }
        }

        public string ReadMessageText(string entryId, string storeId)
        {
            // Returns the plain-text Body of a mail or meeting item. It returns null for other
            // item types, for missing input and on any error, so the caller cannot tell these
            // cases apart.
            if (string.IsNullOrEmpty(entryId) || _outlook == null) return null;
            Microsoft.Office.Interop.Outlook.NameSpace session = null;
            object item = null;
            try
            {
                session = _outlook.Session;
                item = string.IsNullOrEmpty(storeId)
                    ? session.GetItemFromID(entryId)
                    : session.GetItemFromID(entryId, storeId);

                var mail = item as Microsoft.Office.Interop.Outlook.MailItem;
                if (mail != null)
                    return mail.Body;

                var invitation = item as Microsoft.Office.Interop.Outlook.MeetingItem;
                return invitation == null ? null : invitation.Body;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not read the text of message " + Tail(entryId) + ": " + ex.Message);
                return null;
            }
            finally
            {
                if (item != null && System.Runtime.InteropServices.Marshal.IsComObject(item))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                if (session != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(session);
            }
        }

        /// <summary>
        /// The caller hands over the attachments collection: it is released in the finally block,
        /// even when the list is cut short.
        /// </summary>
        static IReadOnlyList<MyPA.Mail.Reader.MessageAttachment> ReadAttachments(
            Microsoft.Office.Interop.Outlook.Attachments attachments, string html,
            System.Threading.CancellationToken cancel)
        {
            var found = new List<MyPA.Mail.Reader.MessageAttachment>();
            try
            {
                var count = attachments == null ? 0 : attachments.Count;
                // Outlook collections are 1-based. At most 40 entries are returned, and a
                // cancelled token stops the scan with the entries found so far.
                for (var n = 1; n <= count && found.Count < 40; n++)
                {
                    if (cancel.IsCancellationRequested) break;
                    Microsoft.Office.Interop.Outlook.Attachment attachment = null;
                    try
                    {
                        // The recorded position is the collection index n, not the list index. If
                        // attachment 2 is skipped as inline, the list holds positions 1 and 3,
                        // which SaveAttachment accepts unchanged.
                        attachment = attachments[n];
                        // Embedded messages and links are not files; inline pictures
                        // within the message are part of its text.
                        if (attachment.Type
                            != Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue)
                            continue;
                        if (IsPartOfTheText(attachment, html)) continue;
                        string name = null;
                        long size = 0;
                        // Each property is read in its own try block, so one unreadable property
                        // still leaves an entry. The name falls back from FileName to DisplayName
                        // and may end up null, and the size falls back to 0.
                        try { name = attachment.FileName; } catch { }
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            try { name = attachment.DisplayName; } catch { }
                        }
                        try { size = attachment.Size; } catch { }
                        found.Add(new MyPA.Mail.Reader.MessageAttachment(n, name, size));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogVerbose(
                            $"Could not read one of a message's attachments: {ex.Message}");
                    }
                    finally
                    {
                        if (attachment != null)
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(attachment);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose($"Could not list a message's attachments: {ex.Message}");
            }
            finally
            {
                if (attachments != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(attachments);
            }
            return found;
        }

        /// <summary>
        /// Treats an attachment as part of the text when its hidden property is true, or when its
        /// content id appears in the HTML body as "cid:&lt;id&gt;", matched ignoring case.
        /// </summary>
        static bool IsPartOfTheText(Microsoft.Office.Interop.Outlook.Attachment attachment, string html)
        {
            Microsoft.Office.Interop.Outlook.PropertyAccessor accessor = null;
            try
            {
                accessor = attachment.PropertyAccessor;
                try
                {
                    // The hidden flag counts only if it comes back as a boolean true. A missing
                    // property throws and is ignored, and the content id is then checked.
                    var hidden = accessor.GetProperty(AttachmentHidden);
                    if (hidden is bool && (bool)hidden) return true;
                }
                catch { }

                string contentId = null;
                try { contentId = accessor.GetProperty(AttachmentContentId) as string; }
                catch { }
                // With no HTML body or no content id, the attachment is treated as a real file.
                return !string.IsNullOrEmpty(contentId)
                    && !string.IsNullOrEmpty(html)
                    && html.IndexOf("cid:" + contentId, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
            finally
            {
                if (accessor != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(accessor);
            }
        }

        public string SaveAttachment(
            string entryId, string storeId, int position, string folder, string fileName = null,
            bool keepExisting = false)
        {
            // Position is the 1-based index reported by ReadAttachments. Returns the full path
            // written, or null if input is missing or anything fails.
            if (string.IsNullOrEmpty(entryId) || _outlook == null
                || position < 1 || string.IsNullOrEmpty(folder)) return null;
            Microsoft.Office.Interop.Outlook.NameSpace session = null;
            object item = null;
            Microsoft.Office.Interop.Outlook.Attachments attachments = null;
            Microsoft.Office.Interop.Outlook.Attachment attachment = null;
            try
            {
                session = _outlook.Session;
                item = string.IsNullOrEmpty(storeId)
                    ? session.GetItemFromID(entryId)
                    : session.GetItemFromID(entryId, storeId);

                var mail = item as Microsoft.Office.Interop.Outlook.MailItem;
                // Only MailItem is handled here, so attachments on a meeting item give null.
                if (mail == null) return null;
                attachments = mail.Attachments;
                if (position > attachments.Count) return null;
                attachment = attachments[position];
                string original = null;
                try { original = attachment.FileName; } catch { }
                // Creates any missing folders along the path; an existing folder is left as it is.
                System.IO.Directory.CreateDirectory(folder);
                // A caller-supplied fileName takes precedence over the attachment's own name, and
                // both are cleaned. If the attachment's name is unreadable, the cleaned name
                // becomes "attachment".
                var path = System.IO.Path.Combine(folder, SafeFileName(fileName ?? original));
                // Without keepExisting, the combined path is used as is, even when a file already
                // exists there.
                if (keepExisting) path = FreePath(path);
                attachment.SaveAsFile(path);
                return path;
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    "Could not save an attachment of message " + Tail(entryId) + ".", ex);
                return null;
            }
            finally
            {
                if (attachment != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(attachment);
                if (attachments != null)
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(attachments);
                if (item != null && System.Runtime.InteropServices.Marshal.IsComObject(item))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
                if (session != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(session);
            }
        }

        /// <summary>The first path that names nothing yet: "dir\name (2).ext", ...</summary>
        internal static string FreePath(string path)
        {
            // A path that does not exist yet is returned unchanged. Otherwise numbering starts at
            // 2: if "dir\report.pdf" exists, "dir\report (2).pdf" is tried, then "(3)" and so on.
            // The loop has no upper bound.
            if (!System.IO.File.Exists(path)) return path;
            var directory = System.IO.Path.GetDirectoryName(path);
            var stem = System.IO.Path.GetFileNameWithoutExtension(path);
            var extension = System.IO.Path.GetExtension(path);
            for (var n = 2; ; n++)
            {
                var candidate = System.IO.Path.Combine(
                    directory, $"{stem} ({n}){extension}");
                if (!System.IO.File.Exists(candidate)) return candidate;
            }
        }

        /// <summary>
        /// Turns a possibly hostile name into a single file name: folder parts are dropped, invalid
        /// characters become '_', and empty results become "attachment".
        /// </summary>
        internal static string SafeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "attachment";
            var cleaned = new System.Text.StringBuilder(name.Length);
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            // GetFileName keeps only the part after the last separator, so a name carrying folder
            // parts cannot place the file outside the target folder.
            var trimmed = System.IO.Path.GetFileName(name.Trim());
            for (var n = 0; n < trimmed.Length; n++)
            {
                var c = trimmed[n];
                cleaned.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            }
            // Leading and trailing spaces and dots are trimmed: "report. . " becomes "report", and
            // a name made only of dots becomes "attachment".
            var result = cleaned.ToString().Trim(' ', '.');
            if (result.Length == 0) return "attachment";
            // A pathological name must not overflow MAX_PATH once the folder is prefixed.
            return result.Length <= 150 ? result : result.Substring(result.Length - 150);
        }

        /// <summary>
        /// Dispose lowers the static replan depth by one. The flag makes a second Dispose do
        /// nothing, so each scope lowers the count only once.
        /// </summary>
        sealed class ReplanScope : IDisposable
        {
            bool _disposed;

            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                OutlookPlanningGateway._replanDepth--;
            }
        }

        /// <summary>
        /// Counts one user of the calendars. Dispose lowers the shared count under the owner's
        /// lock, and the user that brings it to zero or below releases the calendars.
        /// </summary>
        sealed class CalendarScope : IDisposable
        {
            OutlookPlanningGateway _owner;

            public CalendarScope(OutlookPlanningGateway owner) { _owner = owner; }

            public void Dispose()
            {
                var owner = _owner;
                // Clearing the owner first makes any later Dispose return at once, so the count is
                // lowered only once.
                _owner = null;
                if (owner == null) return;
                bool lastOne;
                lock (owner._calendarGate)
                {
                    lastOne = --owner._calendarUsers <= 0;
                }
                // ReleaseCalendars runs after the lock is released, so it is not called while
                // holding _calendarGate.
                if (lastOne) owner.ReleaseCalendars();
            }
        }

        /// <summary>
        /// Owns the folders and Items objects passed to Add, together with the handlers attached to
        /// them. Dispose detaches those handlers and releases the COM objects.
        /// </summary>
        public sealed class FolderSubscription : IDisposable
        {
            /// <summary>How many folders are currently watched.</summary>
            public int Count { get { return _watchers.Count; } }

            /// <summary>
            /// Records a watched folder and its handlers for disposal.
            /// </summary>
            internal void Add(Microsoft.Office.Interop.Outlook.MAPIFolder folder,
                Microsoft.Office.Interop.Outlook.Items items,
                Microsoft.Office.Interop.Outlook.ItemsEvents_ItemAddEventHandler onAdd,
                Microsoft.Office.Interop.Outlook.ItemsEvents_ItemChangeEventHandler onChange,
                Microsoft.Office.Interop.Outlook.ItemsEvents_ItemRemoveEventHandler onRemove)
            {
                // The Items reference is kept here because the handlers must be removed from the
                // same Items object they were added to. Holding it also keeps that object alive,
                // which Outlook needs for its item events to keep firing.
                _watchers.Add(new Watcher
                {
                    Folder = folder, Items = items,
                    OnAdd = onAdd, OnChange = onChange, OnRemove = onRemove,
                });
            }

            /// <summary>Detaches every handler and releases the folders.</summary>
            public void Dispose()
            {
                foreach (var watcher in _watchers)
                {
                    // Detaching and releasing each sit in their own try block, so one failed
                    // watcher does not stop the others from being cleaned up.
                    try
                    {
                        watcher.Items.ItemAdd -= watcher.OnAdd;
                        watcher.Items.ItemChange -= watcher.OnChange;
                        watcher.Items.ItemRemove -= watcher.OnRemove;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogVerbose("Could not detach a folder watcher: " + ex.Message);
                    }
                    try
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(watcher.Items);
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(watcher.Folder);
                    }
                    catch { }
                }
                // Clearing the list makes a second Dispose do nothing, so no object is released
                // twice.
                _watchers.Clear();
            }

            sealed class Watcher
            {
                public Microsoft.Office.Interop.Outlook.MAPIFolder Folder;
                public Microsoft.Office.Interop.Outlook.Items Items;
                public Microsoft.Office.Interop.Outlook.ItemsEvents_ItemAddEventHandler OnAdd;
                public Microsoft.Office.Interop.Outlook.ItemsEvents_ItemChangeEventHandler OnChange;
                public Microsoft.Office.Interop.Outlook.ItemsEvents_ItemRemoveEventHandler OnRemove;
            }
            readonly System.Collections.Generic.List<Watcher> _watchers =
                new System.Collections.Generic.List<Watcher>();
        }

        /// <summary>
        /// Adapts one calendar folder to IBlockCalendar. Reads go through the folder and new blocks
        /// are created in its Items, while update, delete and trim find items by entry id alone.
        /// Each call hands straight on to the gateway, and this class releases neither COM object.
        /// </summary>
        sealed class OutlookBlockCalendar : IBlockCalendar
        {
            private readonly OutlookPlanningGateway _gateway;
            private readonly global::Microsoft.Office.Interop.Outlook.MAPIFolder _folder;
            private readonly global::Microsoft.Office.Interop.Outlook.Items _items;

            public OutlookBlockCalendar(OutlookPlanningGateway gateway, global::Microsoft.Office.Interop.Outlook.MAPIFolder folder, global::Microsoft.Office.Interop.Outlook.Items items)
            {
                _gateway = gateway;
                _folder = folder;
                _items = items;
            }

            public IReadOnlyDictionary<string, IReadOnlyList<string>> NamedBlocksAfter(DateTime after)
                => _gateway.ReadNamedBlocks(_folder, after);

            public string Create(PlannedBlock block) => _gateway.CreateBlockItem(_items, block);
            public BlockUpdateResult Update(string entryId, PlannedBlock block) => _gateway.UpdateBlockItem(entryId, block);
            public bool Delete(string entryId) => _gateway.DeleteBlockItem(entryId);
            public TrimResult Trim(string entryId, DateTime end) => _gateway.TrimAppointment(entryId, end);
        }
    }
}
