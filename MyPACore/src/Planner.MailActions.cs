/*
 * Carries out the Mail View's message actions: moving to Deleted Items, deleting for good, setting
 * categories, marking read, changing an Outbox send time, opening a draft, listing attachments and
 * creating drafts. Each public action first checks IsOffline: offline it works on the OfflineMail
 * rows, and online it opens the item through the Outlook session with OpenItem or OpenMail. Every
 * COM reference an action obtains is released in a finally block once the action is done.
 * Attachment lists are cached in _attachmentLists, which ReadLatestAttachments and
 * ReadRecentAttachments fill through ReadAttachmentList. CreateMailDraft saves the new item,
 * closes its hidden window and reads it back with ReadMailDraft, and WasBccd supplies its Bcc
 * flag.
 */
using Microsoft.Office.Interop.Outlook;
using MyPA.Planning;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Exception = System.Exception;
using MyPA.Contacts;
using MyPA.Mail;
using MyPA.Mail.Reader;

namespace MyPA
{
    public partial class Planner
    {
        // --- write-through to the account -----------------------------------------------------
        //
        // These four calls are what the Mail View's commands go through. Each one performs the
        // action on the real message (the inbox on disk, when the account is offline).

        /// <summary>
        /// Moves a message into the account's own Deleted Items folder, where the client's
        /// Restore command puts it back. The message is not moved when there is nowhere to put
        /// it back to.
        /// </summary>
        public MailMoved DeleteMail(string entryId, string storeId)
        {
            // An empty entry id gives null before any store is touched, so callers see it the same
            // way as a message that could not be moved.
            if (string.IsNullOrEmpty(entryId))
                return null;
            if (IsOffline)
            {
                // A null OfflineMail or a store with no Deleted folder leaves deleted null, so the
                // result is null. On success the offline row keeps its entry id and only its
                // folder changes.
                var deleted = OfflineMail?.FolderOfKind(storeId, MailFolderKind.Deleted);
                return deleted != null && OfflineMail.Move(entryId, deleted.EntryId)
                    ? new MailMoved(entryId, deleted.EntryId)
                    : null;
            }
            // The references are declared outside the try so that the finally can release
            // whichever ones were obtained, however far the steps got before a throw.
            MailItem mail = null;
            Store store = null;
            MAPIFolder deletedFolder = null;
            try
            {
                mail = OpenMail(entryId, storeId);
                if (mail == null)
                    return null;
                // The store is taken from the folder that holds the message, so the Deleted Items
                // used is that message's own store rather than the profile's default one.
                store = ((MAPIFolder)mail.Parent).Store;
                deletedFolder = store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
                // Move reports the entry id of the moved item together with the Deleted Items
                // folder's id, so the caller can find the message in its new place.
                return Move(mail, deletedFolder);
            }
            catch (Exception ex)
            {
                // Any COM failure is logged and reported as null, the same result as a message
                // that was not found.
                Logger.LogError($"Mail View could not delete message {Tail(entryId)}.", ex);
                return null;
            }
            finally
            {
                if (deletedFolder != null) Marshal.ReleaseComObject(deletedFolder);
                if (store != null) Marshal.ReleaseComObject(store);
                // The IsComObject check guards the release, so only a runtime-callable wrapper is
                // ever passed to ReleaseComObject.
                if (mail != null && Marshal.IsComObject(mail)) Marshal.ReleaseComObject(mail);
            }
        }

        /// <summary>
        /// Deletes a message for good, skipping the Deleted Items folder. The caller is
        /// expected to have made its own plain-English warning first.
        /// </summary>
        public bool DeleteMailPermanently(string entryId, string storeId)
        {
            if (string.IsNullOrEmpty(entryId))
                return false;
            // The command is logged before the offline and online branches split, so every attempt
            // is recorded, including one that fails.
            Logger.LogCommand("Delete permanently from Mail View", Tail(entryId));
            if (IsOffline)
                return OfflineMail?.Remove(entryId) ?? false;
            object item = null;
            try
            {
                item = OpenItem(entryId, storeId);
                if (item == null)
                    return false;
                // OpenItem returns an object of any item kind, so Parent, Move and Delete are
                // reached through dynamic instead of a MailItem cast.
                dynamic dyn = item;
                MAPIFolder parent = null;
                Store store = null;
                MAPIFolder deletedFolder = null;
                object moved = null;
                try
                {
                    // Deleting from the store's own Deleted Items is what removes an item for good,
                    // so the item is moved there first unless it is already there.
                    parent = (MAPIFolder)dyn.Parent;
                    store = parent.Store;
                    deletedFolder = store.GetDefaultFolder(OlDefaultFolders.olFolderDeletedItems);
                    // When the parent's entry id equals Deleted Items' entry id, the item itself
                    // is deleted. Otherwise Move returns the copy in Deleted Items and that copy
                    // is deleted. For example, a message in Inbox is moved first, and then Delete
                    // on the moved copy removes it for good.
                    moved = parent.EntryID == deletedFolder.EntryID ? item : (object)dyn.Move(deletedFolder);
                    ((dynamic)moved).Delete();
                }
                finally
                {
                    // The moved object is released here only when it is a different reference from
                    // item, because item is released by the outer finally.
                    if (moved != null && !ReferenceEquals(moved, item) && Marshal.IsComObject(moved))
                        Marshal.ReleaseComObject(moved);
                    if (deletedFolder != null) Marshal.ReleaseComObject(deletedFolder);
                    if (store != null) Marshal.ReleaseComObject(store);
                    if (parent != null) Marshal.ReleaseComObject(parent);
                }
                // True is reached only if Move and Delete both returned without throwing. Any
                // throw goes to the catch below and gives false.
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Mail View could not delete message {Tail(entryId)} permanently.", ex);
                return false;
            }
            finally
            {
                if (item != null && Marshal.IsComObject(item))
                    Marshal.ReleaseComObject(item);
            }
        }

        /// <summary>
        /// Puts the given category names on the message. An empty list takes every one off.
        /// </summary>
        public bool SetMailCategories(string entryId, string storeId, IReadOnlyList<string> categories)
        {
            if (string.IsNullOrEmpty(entryId))
                return false;
            // Null becomes an empty list, blank names are dropped, the rest are trimmed, and
            // duplicates are removed ignoring case, keeping the first spelling. For example, ["
            // Red", "red", "", "Blue "] becomes ["Red", "Blue"].
            var list = (categories ?? System.Array.Empty<string>())
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (IsOffline)
                return OfflineMail?.Update(entryId, r => r.Categories = list) ?? false;
            object item = null;
            try
            {
                item = OpenItem(entryId, storeId);
                if (item == null)
                    return false;
                dynamic dyn = item;
                // Online, Categories is a single string, so the names are joined with ", ". An
                // empty list writes an empty string, which takes every category off.
                dyn.Categories = string.Join(", ", list);
                // Save writes the change to the store. Setting the property alone only changes the
                // open item.
                dyn.Save();
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Mail View could not set the categories of message {Tail(entryId)}.", ex);
                return false;
            }
            finally
            {
                if (item != null && Marshal.IsComObject(item))
                    Marshal.ReleaseComObject(item);
            }
        }

        /// <summary>
        /// Marks a message read or unread, on the account itself.
        /// </summary>
        public bool SetMailRead(string entryId, string storeId, bool read)
        {
            if (string.IsNullOrEmpty(entryId))
                return false;
            if (IsOffline)
            {
                // Offline read state is kept in _offlineRead, alongside the row's IsUnread flag,
                // which is the inverse of read.
                if (read) _offlineRead.Add(entryId);
                else _offlineRead.Remove(entryId);
                OfflineMail?.Update(entryId, r => r.IsUnread = !read);
                return true;
            }
            object item = null;
            try
            {
                item = OpenItem(entryId, storeId);
                if (item == null)
                    return false;
                dynamic dyn = item;
                // If the item is already in the requested state, the method returns true without
                // calling Save, so nothing is written.
                if ((bool)dyn.UnRead == !read)
                    return true;
                dyn.UnRead = !read;
                dyn.Save();
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    $"Mail View could not mark message {Tail(entryId)} {(read ? "read" : "unread")}.", ex);
                return false;
            }
            finally
            {
                if (item != null && Marshal.IsComObject(item))
                    Marshal.ReleaseComObject(item);
            }
        }

        /// <summary>
        /// Changes when an Outbox email goes out, by setting its delivery time and sending it
        /// again. No time sends it now.
        /// </summary>
        public bool SetDeferredSend(string entryId, string storeId, System.DateTime? when)
        {
            if (string.IsNullOrEmpty(entryId))
                return false;
            // A null time is logged as "now". Otherwise the time is logged in a sortable
            // year-month-day form.
            Logger.LogCommand("Change an Outbox email's send time", when?.ToString("yyyy-MM-dd HH:mm") ?? "now");
            // Offline, no time removes the row from the offline store, and a time is stored as
            // DeferredUntil. Either branch gives false when OfflineMail is null.
            if (IsOffline)
                return when == null
                    ? OfflineMail?.Remove(entryId) ?? false
                    : OfflineMail?.Update(entryId, r => r.DeferredUntil = when) ?? false;
            MailItem mail = null;
            try
            {
                mail = OpenMail(entryId, storeId);
                if (mail == null)
                    return false;
                // With no time given, the fixed date below is written instead of a real time. The
                // summary's "no time sends it now" rests on this value.
                mail.DeferredDeliveryTime = when ?? new System.DateTime(4501, 1, 1);
                // Send submits the message again with the new delivery time. The same reference is
                // still read afterwards to log the subject.
                mail.Send();
                Logger.LogInfo($"Mail View: '{SafeSubject(mail)}' sent again, to go {when?.ToString("f") ?? "now"}.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Mail View could not change when message {Tail(entryId)} is sent.", ex);
                return false;
            }
            finally
            {
                if (mail != null && Marshal.IsComObject(mail))
                    Marshal.ReleaseComObject(mail);
            }
        }

        /// <summary>
        /// Shows a draft to its author on screen, the way the Drafts folder does on a double-click,
        /// with the new-mail intent laid in over it - it is a draft, it is still being composed, and
        /// nothing is done to it.
        /// </summary>
        public bool OpenDraftWithIntent(string entryId, string storeId, NewMailIntent intent)
        {
            // Offline there is no Outlook window to show, so the call returns false at once.
            if (string.IsNullOrEmpty(entryId) || IsOffline)
                return false;
            MailItem mail = null;
            try
            {
                mail = OpenMail(entryId, storeId);
                if (mail == null)
                    return false;
                // Display(false) opens the window without waiting for it to close, so the method
                // returns while the draft stays on screen. The intent is then applied to the item
                // that is already showing.
                mail.Display(false);
                if (intent != null && !intent.IsNone)
                    NewMailIntentApplier?.Invoke(mail, intent);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Mail View could not open draft {Tail(entryId)} with a follow-up.", ex);
                return false;
            }
            finally
            {
                if (mail != null && Marshal.IsComObject(mail))
                    Marshal.ReleaseComObject(mail);
            }
        }

        /// <summary>
        /// Each part (Cc, Bcc, files and send time) has its own try, so a failure in one is logged
        /// and the others are still applied.
        /// </summary>
        private static void ApplyNewMailExtras(MailItem mail, NewMailExtras extras)
        {
            try
            {
                AddRecipients(mail.Recipients, extras.Cc, (int)OlMailRecipientType.olCC);
            }
            catch (Exception ex) { Logger.LogError("Could not put the Cc line on a new email.", ex); }
            try
            {
                AddRecipients(mail.Recipients, extras.Bcc, (int)OlMailRecipientType.olBCC);
            }
            catch (Exception ex) { Logger.LogError("Could not put the Bcc line on a new email.", ex); }
            Attachments attachments = null;
            try
            {
                // Files that have gone from disk since are left out, and a file that will not
                // attach is logged rather than left to fail the whole command.
                attachments = mail.Attachments;
                // A null Files list counts as empty. Blank paths and files no longer on disk are
                // skipped without a log entry.
                foreach (var file in extras.Files ?? System.Array.Empty<string>())
                {
                    if (string.IsNullOrWhiteSpace(file) || !System.IO.File.Exists(file))
                        continue;
                    try
                    {
                        // olByValue attaches a copy of the file. Type.Missing leaves the optional
                        // position and display name at Outlook's defaults.
                        Attachment added = attachments.Add(file, OlAttachmentType.olByValue,
                            System.Type.Missing, System.Type.Missing);
                        // The returned attachment is released at once, because only the act of
                        // adding it matters here.
                        if (added != null)
                            Marshal.ReleaseComObject(added);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(
                            $"Could not attach {System.IO.Path.GetFileName(file)} to a new email.", ex);
                    }
                }
            }
            catch (Exception ex) { Logger.LogError("Could not attach files to a new email.", ex); }
            finally
            {
                if (attachments != null) Marshal.ReleaseComObject(attachments);
            }
            // The delivery time is changed only when SendAt has a value. Otherwise the new email
            // keeps whatever time it already had.
            if (extras.SendAt.HasValue)
            {
                try { mail.DeferredDeliveryTime = extras.SendAt.Value; }
                catch (Exception ex) { Logger.LogError("Could not set when a new email is sent.", ex); }
            }
        }

        // --- attachments ----------------------------------------------------------------------

        /// <summary>
        /// A message's attachments - name, size and where each one came from. Outlook's own
        /// service when Outlook is the client, the message on disk when the account is offline.
        /// Empty when the message cannot be reached.
        /// </summary>
        public IReadOnlyList<MessageAttachment> ReadAttachmentList(string entryId, string storeId,
            CancellationToken cancel = default)
        {
            if (string.IsNullOrEmpty(entryId))
                return System.Array.Empty<MessageAttachment>();
            // The cache is keyed by entry id alone, so a second request for the same message
            // returns the stored list without reaching Outlook or disk.
            if (_attachmentLists.TryGetValue(entryId, out var cached))
                return cached;
            // Offline, a row found in the offline store supplies its filed content. Otherwise the
            // message is read from disk. Online, the Outlook service is asked, and it may be null.
            var result = IsOffline
                ? (OfflineMail?.Find(entryId) is MailRow row
                    ? OfflineFiledContent(row).Attachments
                    : ReadMessageContentOffline(entryId, cancel)?.Attachments)
                : Outlook?.ReadAttachmentList(entryId, storeId, cancel);
            result = result ?? System.Array.Empty<MessageAttachment>();
            // A list is cached only when the read was not cancelled, so a list cut short by
            // cancellation is not kept. An empty list from a message that could not be reached is
            // still cached.
            if (!cancel.IsCancellationRequested)
                _attachmentLists[entryId] = result;
            return result;
        }

        /// <summary>
        /// Every attachment on the latest messages that have one, one row per file - the list a
        /// user walks through before clearing out old attachments. <paramref name="messages"/>
        /// is how many messages to look at, not how many rows come back.
        /// </summary>
        public IReadOnlyList<MailAttachmentItem> ReadLatestAttachments(string storeId, int messages,
            CancellationToken cancel = default)
        {
            // Offline, the search covers every folder of the store through ReadRecentAttachments.
            if (IsOffline)
                return ReadRecentAttachments(storeId, GetMailFolders(storeId, cancel), messages, cancel);
            // Max(1, messages) means zero or a negative count still asks for one message. For
            // example, messages = 0 asks for 1.
            var rows = Outlook?.ReadLatestWithAttachments(storeId, System.Math.Max(1, messages), cancel)
                ?? System.Array.Empty<MailRow>();
            var result = new List<MailAttachmentItem>();
            foreach (var row in rows)
            {
                // Cancellation is checked before each message, so the rows gathered so far are
                // returned.
                if (cancel.IsCancellationRequested)
                    break;
                // Going through ReadAttachmentList shares its cache, so a message whose list was
                // read before costs nothing.
                foreach (var att in ReadAttachmentList(row.EntryId, row.StoreId, cancel))
                    result.Add(new MailAttachmentItem(row, att));
            }
            return result;
        }

        /// <summary>The same, searched over the given folders.</summary>
        public IReadOnlyList<MailAttachmentItem> ReadRecentAttachments(string storeId,
            IReadOnlyList<MailFolderInfo> folders, int messages, CancellationToken cancel = default)
        {
            // Drafts, Outbox, Junk and Deleted folders are left out of the search. A null folder
            // list means nothing is searched.
            var candidates = (folders ?? System.Array.Empty<MailFolderInfo>())
                .Where(f => f.Kind != MailFolderKind.Drafts && f.Kind != MailFolderKind.Outbox
                    && f.Kind != MailFolderKind.Junk && f.Kind != MailFolderKind.Deleted)
                .ToList();
            // Only messages that have an attachment are matched, and at most Max(1, messages) of
            // them are taken.
            var rows = SearchMail(storeId, candidates, new MailQuery { HasAttachment = true }, cancel)
                .Take(System.Math.Max(1, messages));
            var result = new List<MailAttachmentItem>();
            foreach (var row in rows)
            {
                if (cancel.IsCancellationRequested)
                    break;
                foreach (var att in ReadAttachmentList(row.EntryId, row.StoreId, cancel))
                    result.Add(new MailAttachmentItem(row, att));
            }
            return result;
        }

        /// <summary>
        /// With a store id the lookup is made in that store. An empty store id falls back to the
        /// entry-id-only lookup.
        /// </summary>
        private object OpenItem(string entryId, string storeId)
        {
            if (!string.IsNullOrEmpty(storeId))
                return _outlookApp.Session.GetItemFromID(entryId, storeId);
            return _outlookApp.Session.GetItemFromID(entryId);
        }

        /// <summary>
        /// Only a MailItem is returned. Any other item kind is released and turned into null, so
        /// callers treat it as not found.
        /// </summary>
        private MailItem OpenMail(string entryId, string storeId)
        {
            var item = OpenItem(entryId, storeId);
            if (item is MailItem mail)
                return mail;
            if (item != null && Marshal.IsComObject(item))
                Marshal.ReleaseComObject(item);
            return null;
        }

        /// <summary>
        /// The moved item, not the original reference, supplies the entry id reported after the
        /// move. It is released in the finally once the id has been read.
        /// </summary>
        private static MailMoved Move(MailItem mail, MAPIFolder folder)
        {
            if (mail == null || folder == null)
                return null;
            var moved = mail.Move(folder) as MailItem;
            if (moved == null)
                return null;
            try
            {
                return new MailMoved(moved.EntryID, folder.EntryID);
            }
            finally
            {
                Marshal.ReleaseComObject(moved);
            }
        }

        /// <summary>
        /// Returns null when the parent is not a folder or reading it throws. The parent reference
        /// is released whichever way the method ends.
        /// </summary>
        private static string ParentEntryId(MailItem mail)
        {
            MAPIFolder parent = null;
            try
            {
                parent = mail.Parent as MAPIFolder;
                return parent?.EntryID;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (parent != null) Marshal.ReleaseComObject(parent);
            }
        }

        /// <summary>
        /// If reading ReceivedTime throws, the current local time is used instead, so callers
        /// always get a date.
        /// </summary>
        private static System.DateTime SafeReceived(MailItem mail)
        {
            try { return mail.ReceivedTime; }
            catch { return System.DateTime.Now; }
        }

        // --- drafting through Outlook ---------------------------------------------------------

        /// <summary>
        /// A new email, a reply, a reply-all or a forward as an unsent draft in the chosen
        /// account's Drafts folder (<paramref name="accountEntryId"/> - empty for the default
        /// account). The original is what supplies the recipients, the quoted thread and the
        /// subject for the last three kinds.
        /// </summary>
        public MailDraft CreateMailDraft(string accountEntryId, MailComposeKind kind,
            string sourceEntryId = null, string sourceStoreId = null)
        {
            Logger.LogCommand("Write an email in MyPA", kind.ToString());
            // Offline drafts and meeting responses each take their own path before any Outlook
            // item is created here.
            if (IsOffline)
                return CreateOfflineDraft(accountEntryId, kind, sourceEntryId);
            if (MailComposeKinds.IsMeetingResponse(kind))
                return CreateMeetingResponseDraft(kind, sourceEntryId, sourceStoreId);
            // These references are declared outside the try so the finally's ReleaseAll can clean
            // up on the exception path as well.
            MailItem mail = null;
            object source = null;
            Account account = null;
            Inspector inspector = null;
            bool receivedAsBcc = false;
            try
            {
                if (kind == MailComposeKind.New)
                {
                    // A failure to find or set the account is logged, and the email keeps
                    // Outlook's default sending account.
                    mail = _outlookApp.CreateItem(OlItemType.olMailItem) as MailItem;
                    try
                    {
                        account = FindAccountForStore(accountEntryId);
                        if (account != null)
                            mail.SendUsingAccount = account;
                    }
                    catch (Exception ex) { Logger.LogError("Could not choose the account for a new email; using the default.", ex); }
                }
                else
                {
                    source = OpenItem(sourceEntryId, sourceStoreId);
                    // A source that cannot be opened, or that is not a MailItem, gives null.
                    // Whatever was opened is released by the finally.
                    if (!(source is MailItem original))
                        return null;
                    mail = kind == MailComposeKind.Forward ? original.Forward()
                        : kind == MailComposeKind.ReplyAll ? original.ReplyAll() : original.Reply();
                    // A reply notes whether the user got the original on Bcc.
                    if (kind != MailComposeKind.Forward)
                        receivedAsBcc = WasBccd(original);
                }
                if (mail == null)
                    return null;
                // The body format is set to HTML before the inspector is reached.
                mail.BodyFormat = OlBodyFormat.olFormatHTML;
                try
                {
                    // Per its log message, reaching the inspector is the step that adds the
                    // signature. A failure here is logged and the draft is still saved.
                    inspector = mail.GetInspector;
                }
                catch (Exception ex) { Logger.LogError("Outlook would not add the signature to a new draft.", ex); }
                object wordEditor = null;
                try
                {
                    wordEditor = inspector?.WordEditor;
                    // A failure to reach the Word editor is logged only at verbose level, because
                    // the draft can still be made without it.
                    MailComposeOptions.NoteFrom(wordEditor);
                }
                catch (Exception ex) { Logger.LogVerbose($"Could not reach the draft's Word editor: {ex.Message}"); }
                finally
                {
                    if (wordEditor != null && Marshal.IsComObject(wordEditor))
                        Marshal.ReleaseComObject(wordEditor);
                }
                // An item gets its EntryID from Save, so the draft is saved before the id is read.
                mail.Save();
                MarkComposed(mail, string.Empty);
                var entryId = mail.EntryID;
                // The store id comes from the draft itself if it can be read, then from the source
                // message's store, then from the account id.
                var storeId = StoreIdOf(mail) ?? sourceStoreId ?? accountEntryId;
                try
                {
                    // Closing with discard drops only changes made after the Save above, so the
                    // saved draft stays in Drafts while its hidden window goes.
                    if (inspector != null)
                        inspector.Close(OlInspectorClose.olDiscard);
                }
                catch (Exception ex) { Logger.LogError("Could not close a new draft's hidden window.", ex); }
                // The references are released before ReadMailDraft reads the draft back by id. The
                // finally calls ReleaseAll again to cover the exception path.
                ReleaseAll(ref inspector, ref account, ref source, ref mail);
                var draftResult = ReadMailDraft(entryId, storeId);
                if (draftResult != null)
                    draftResult.ReceivedAsBcc = receivedAsBcc;
                return draftResult;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not make a draft ({kind}).", ex);
                return null;
            }
            finally
            {
                ReleaseAll(ref inspector, ref account, ref source, ref mail);
            }
        }

        /// <summary>
        /// Whether none of the user's own addresses - the account's and the signed-in user's -
        /// is among the original's recipients other than Bcc, checked by the recipient's address
        /// and by its SMTP address.
        /// </summary>
        private bool WasBccd(MailItem original)
        {
            // Own addresses are gathered from the contacts' OwnKeys and the normalised self
            // addresses. Matching is ordinal, so every key must go through ContactKey.Normalize.
            var ours = new HashSet<string>(Contacts?.OwnKeys ?? System.Array.Empty<string>(), StringComparer.Ordinal);
            foreach (var address in SelfAddresses())
            {
                var key = ContactKey.Normalize(address);
                if (key != null) ours.Add(key);
            }
            // With no known own address there is nothing to compare, so the answer is false,
            // meaning not Bcc'd.
            if (ours.Count == 0)
                return false;
            Recipients recips = null;
            try
            {
                recips = original.Recipients;
                int count = recips.Count;
                // A message with no recipients is reported as not Bcc'd.
                if (count == 0)
                    return false;
                // Outlook's Recipients collection is indexed from 1, so the loop runs from 1 to
                // count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    Recipient recip = null;
                    PropertyAccessor accessor = null;
                    // If reading one recipient throws, that recipient is skipped and the loop goes
                    // on to the next.
                    try
                    {
                        recip = recips[i];
                        // Bcc recipients are skipped, because only a match on To or Cc shows the
                        // user was openly addressed.
                        if (recip.Type == (int)OlMailRecipientType.olBCC) continue;
                        var addr = ContactKey.Normalize(recip.Address);
                        if (addr != null && ours.Contains(addr)) return false;
                        accessor = recip.PropertyAccessor;
                        // The SMTP address property is also checked, so a recipient whose Address
                        // is not in SMTP form can still match an own address.
                        var resolved = ContactKey.Normalize(accessor.GetProperty(SmtpAddressProperty) as string);
                        if (resolved != null && ours.Contains(resolved)) return false;
                    }
                    catch { }
                    finally
                    {
                        if (accessor != null && Marshal.IsComObject(accessor)) Marshal.ReleaseComObject(accessor);
                        if (recip != null && Marshal.IsComObject(recip)) Marshal.ReleaseComObject(recip);
                    }
                }
                // True only after every non-Bcc recipient has been checked without a match. For
                // example, To a@x and Cc b@y, when the user is me@z, gives true.
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogVerbose($"Could not tell whether a message came on Bcc: {ex.Message}");
                // A failure to read the recipient list counts as not Bcc'd, so the draft is not
                // flagged.
                return false;
            }
            finally
            {
                if (recips != null && Marshal.IsComObject(recips)) Marshal.ReleaseComObject(recips);
            }
        }
    }
}
