/*
 * Reads, imports, saves and sends mail drafts that MyPA edits, either through Outlook's COM object
 * model or, when IsOffline, through OfflineMail and the _offlineBodies cache of imported bodies.
 * ReadMailDraft builds a MailDraft from the item. ImportMailDraft rewrites a body into the
 * composed form and reads it back. SaveMailDraft writes a MailDraftChanges onto the item.
 * SendMailDraft saves first, then moves the draft into the sending account's Drafts, closes
 * windows holding it, registers what is to become of the sent copy, and sends. COM objects taken
 * here are released in finally blocks, a MailItem handed back by a helper is the caller's to
 * release, and the Describe helpers turn their own read failures into placeholder text for log
 * lines.
 */
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using MyPA.Mail;
using MyPA.Mail.Reader;
using MyPA.Planning;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace MyPA
{
    public partial class Planner
    {
        /// <summary>
        /// Reads a mail item: its recipients and subject and what is written on it. It does not open an editing
        /// window for it, and does not change anything. It works whether the item is a draft or somebody else's
        /// mail.
        /// </summary>
        public MailDraft ReadMailDraft(string entryId, string storeId)
        {
            // An empty or null entry id gives null before anything is opened, so callers get null
            // both for a missing id and for a read that failed.
            if (string.IsNullOrEmpty(entryId))
            {
                return null;
            }

            // Offline, the draft is read from the offline store rather than from Outlook.
            if (IsOffline)
            {
                return ReadOfflineDraft(entryId, storeId);
            }

            MailItem mail = null;
            try
            {
                mail = OpenMail(entryId, storeId);
                // When OpenMail gives no MailItem, the item is handed to WithItem and read by
                // ReadMeetingResponseDraft instead.
                if (mail == null)
                {
                    return WithItem(entryId, storeId, item => ReadMeetingResponseDraft(item, entryId, storeId));
                }

                // The whole HTML body is kept apart from the composed part: it decides HasQuote
                // and supplies Rest, what lies outside the part MyPA wrote.
                var wholeHtml = SafeGet(() => mail.HTMLBody) ?? string.Empty;
                var html = UserText(mail, ComposeHtmlProperty);
                var checksum = UserText(mail, ComposeChecksumProperty);
                // The draft is Editable only when StillWritten accepts the stored compose HTML and
                // its checksum against the current whole body; otherwise Html stays empty.
                var composed = MailComposeHtml.StillWritten(html, checksum, wholeHtml);
                // For Html, the picture content ids found by PictureIds are read off the mail by
                // ReadPictures and substituted back into the compose HTML by FromContentIds.
                var draft = new MailDraft
                {
                    EntryId = entryId,
                    StoreId = storeId,
                    Editable = composed,
                    Html = composed
                        ? MailComposeHtml.FromContentIds(html, ReadPictures(mail, MailComposeHtml.PictureIds(html)))
                        : string.Empty,
                    HasQuote = MailComposeHtml.HasQuote(wholeHtml),
                    Subject = SafeGet(() => mail.Subject) ?? string.Empty,
                    SendAt = DeferralOf(mail),
                    Importance = ImportanceOf(mail)
                };
                // Recipients are filled in after the object is built, so ReadRecipients writes
                // straight onto draft.
                ReadRecipients(mail, draft);
                draft.Rest = PrepareRest(entryId, storeId, MailComposeHtml.RestOf(wholeHtml));
                // Attachments are listed through the Outlook helper by id, not through this
                // MailItem; with no helper the list is empty rather than null.
                draft.Files = Outlook?.ReadAttachmentList(entryId, storeId, CancellationToken.None) ?? Array.Empty<MessageAttachment>();
                return draft;
            }
            catch (Exception ex)
            {
                // Any failure is logged with only the tail of the id and reported as null, the
                // same as an empty id.
                Logger.LogError($"Could not read draft {Tail(entryId)}.", ex);
                return null;
            }
            finally
            {
                // The MailItem is released here on every path, including the returns above; on the
                // WithItem path mail is null and nothing is released.
                if (mail != null && Marshal.IsComObject(mail))
                {
                    Marshal.ReleaseComObject(mail);
                }
            }
        }

        /// <summary>
        /// Brings a draft over to be edited in MyPA: its body is imported and saved, and what it then holds is
        /// marked as composed. Returns the draft as read afterwards.
        /// </summary>
        public MailDraft ImportMailDraft(string entryId, string storeId)
        {
            // Same null contract as ReadMailDraft: no id, no work.
            if (string.IsNullOrEmpty(entryId))
            {
                return null;
            }

            if (IsOffline)
            {
                // Offline, a body already in the cache is imported again; otherwise it is read
                // afresh from the offline store with OfflineDraftBody. The imported form is stored
                // back under the entry id before the draft is read.
                if (!_offlineBodies.TryGetValue(entryId, out var imported))
                {
                    imported = OfflineDraftBody(OfflineMail?.Find(entryId), false);
                }
                _offlineBodies[entryId] = MailComposeHtml.Imported(imported);
                return ReadOfflineDraft(entryId, storeId);
            }

            MailItem mail = null;
            try
            {
                mail = OpenMail(entryId, storeId);
                if (mail == null)
                {
                    // Unlike reading and saving, no WithItem fallback is tried here: null from
                    // OpenMail ends the import with null.
                    return null;
                }
                // The body is rewritten into the imported form and saved before MarkComposed runs,
                // so the compose part it records is taken from the saved body.
                mail.HTMLBody = MailComposeHtml.Imported(SafeGet(() => mail.HTMLBody));
                mail.Save();
                // When ComposeOf finds a compose part in the new body, its cleaned HTML is what
                // gets marked; otherwise an empty string is marked.
                MarkComposed(mail,
                    MailComposeHtml.ComposeOf(SafeGet(() => mail.HTMLBody)) is string own
                        ? MailComposeHtml.Clean(own)
                        : string.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not bring draft {Tail(entryId)} over to edit in MyPA.", ex);
                return null;
            }
            finally
            {
                // The item is released here, before ReadMailDraft opens it again by id below.
                if (mail != null && Marshal.IsComObject(mail))
                {
                    Marshal.ReleaseComObject(mail);
                }
            }

            // The result is read back through ReadMailDraft, so the caller sees the draft as
            // Outlook now holds it, Editable flag included; a failure there also gives null.
            return ReadMailDraft(entryId, storeId);
        }

        /// <summary>
        /// Writes a draft edited in MyPA back to Outlook: the mail's recipients, subject, attachments, body and
        /// its inline pictures. Returns true when the draft was opened and written.
        /// </summary>
        public bool SaveMailDraft(string entryId, string storeId, MailDraftChanges changes)
        {
            // A missing id or null changes gives false before anything is opened; SendMailDraft
            // relies on this, since it reads changes only after a true result.
            if (string.IsNullOrEmpty(entryId) || changes == null)
            {
                return false;
            }

            // The HTML is cleaned once, up front, so the offline, meeting-response and mail paths
            // all start from the same cleaned text.
            var html = MailComposeHtml.Clean(changes.Html);
            if (IsOffline)
            {
                return SaveOfflineDraft(entryId, changes, html);
            }

            MailItem mail = null;
            try
            {
                mail = OpenMail(entryId, storeId);
                if (mail == null)
                {
                    // As in ReadMailDraft, an item OpenMail gives no MailItem for is saved through
                    // WithItem as a meeting-response draft, with the cleaned HTML before
                    // ToContentIds has run on it.
                    return WithItem(entryId, storeId, item => SaveMeetingResponseDraft(item, changes, html));
                }
                // ToContentIds moves the pictures out of the HTML into pictures and leaves
                // content-id references behind; the pictures are attached before the body naming
                // them is written.
                html = MailComposeHtml.ToContentIds(html, out var pictures);
                // Subject, recipients, attachment changes, deferral and importance are written
                // before the body.
                WriteFields(mail, changes);
                AttachPictures(mail, pictures);
                // The new part is spliced into the body Outlook already holds rather than assigned
                // over it; ToEmail gets null as its second argument.
                mail.HTMLBody = MailComposeHtml.Splice(SafeGet(() => mail.HTMLBody), MailComposeHtml.ToEmail(html, null));
                WriteMentions(mail, html);
                // MarkComposed is given the content-id form of the HTML, after the body is
                // written; true is returned only once every step here has passed without throwing.
                MarkComposed(mail, html);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not save draft {Tail(entryId)}.", ex);
                return false;
            }
            finally
            {
                if (mail != null && Marshal.IsComObject(mail))
                {
                    Marshal.ReleaseComObject(mail);
                }
            }
        }

        /// <summary>
        /// What Outlook would send, in one log line: recipients, deferral, account, mentions header, class,
        /// folder and store, open windows, attachments and body length.
        /// </summary>
        private string DescribeForSend(MailItem mail)
        {
            // A null mail, as when SendMailDraft failed before opening one, gives a fixed phrase
            // instead of a description.
            if (mail == null)
            {
                return "the draft could not be opened";
            }

            var description = new List<string>();
            Recipients recipients = null;
            try
            {
                recipients = mail.Recipients;
                var unresolved = 0;
                // COM collections are indexed from 1; each Recipient is released as soon as it is
                // checked.
                for (var i = 1; i <= recipients.Count; i++)
                {
                    Recipient recipient = null;
                    try
                    {
                        recipient = recipients[i];
                        if (!recipient.Resolved)
                        {
                            unresolved++;
                        }
                    }
                    finally
                    {
                        if (recipient != null)
                        {
                            Marshal.ReleaseComObject(recipient);
                        }
                    }
                }
                // For example, three recipients with one not resolved gives '3 recipient(s), 1
                // unresolved'; if the collection cannot be read, its error message is logged in
                // place of the counts.
                description.Add($"{recipients.Count} recipient(s), {unresolved} unresolved");
            }
            catch (Exception ex)
            {
                description.Add($"recipients unreadable: {ex.Message}");
            }
            finally
            {
                if (recipients != null)
                {
                    Marshal.ReleaseComObject(recipients);
                }
            }

            // Each part below is read on its own and falls back to a placeholder, such as 'now'
            // for no deferral or 'default' for no account, so one unreadable property does not
            // lose the rest of the line.
            description.Add($"send at {DeferralOf(mail)?.ToString("g") ?? "now"}");
            description.Add($"account {SafeGet(() => mail.SendUsingAccount?.SmtpAddress) ?? "default"}");
            // The mentions header is reported only as present or absent, never its value.
            description.Add($"mentions header {(string.IsNullOrEmpty(SafeGet(() => mail.PropertyAccessor.GetProperty(OutlookProperties.XMentions) as string)) ? "no" : "yes")}");
            description.Add($"class {SafeGet(() => mail.MessageClass) ?? "?"}");
            description.Add($"filed in {DescribeFolder(mail)}");
            description.Add($"account's own store {SafeGet(() => DescribeAccountStore(mail)) ?? "?"}");
            description.Add($"open in {OpenInspectorsOf(mail)} window(s)");
            description.Add($"attachments {DescribeAttachments(mail)}");
            // Only the length of the plain-text body is logged, not its text.
            description.Add($"body {SafeGet(() => mail.Body)?.Length ?? 0} chars");
            return string.Join(", ", description);
        }

        /// <summary>
        /// Which folder and store a draft is in, by path, store display name and Exchange store type.
        /// </summary>
        // The store of the account the mail is sent from, by name; null when it has no account.
        private static string DescribeAccountStore(MailItem mail)
        {
            Account account = null;
            Store store = null;
            try
            {
                // Account and store are released after the name is read, even when a read throws;
                // the exception itself goes to the caller, which in DescribeForSend wraps this
                // call in SafeGet and shows '?'.
                account = mail.SendUsingAccount;
                store = account?.DeliveryStore;
                return store == null ? null : $"'{store.DisplayName}'";
            }
            finally
            {
                if (store != null) Marshal.ReleaseComObject(store);
                if (account != null) Marshal.ReleaseComObject(account);
            }
        }

        private static string DescribeFolder(MailItem mail)
        {
            MAPIFolder parent = null;
            Store store = null;
            try
            {
                // Parent counts only when it is a folder; otherwise parent and store stay null and
                // each part shows '?'.
                parent = mail.Parent as MAPIFolder;
                store = parent?.Store;
                // Every property is read through SafeGet, so one missing piece shows as '?' inside
                // the text: the folder path, then the store's name and its ExchangeStoreType name
                // in brackets; only a failure outside those reads reaches the catch.
                return $"'{SafeGet(() => parent?.FolderPath) ?? "?"}' (store '{SafeGet(() => store?.DisplayName) ?? "?"}', " +
                    $"{(store != null ? SafeGet(() => store.ExchangeStoreType.ToString()) ?? "?" : "?")})";
            }
            catch (Exception ex)
            {
                return $"unknown ({ex.Message})";
            }
            finally
            {
                if (store != null)
                {
                    Marshal.ReleaseComObject(store);
                }
                if (parent != null)
                {
                    Marshal.ReleaseComObject(parent);
                }
            }
        }

        /// <summary>
        /// Closes, discarding what they hold, any Outlook windows that hold the draft about to be sent, and
        /// opens the draft afresh when one was closed.
        /// </summary>
        /// <returns>The item to send: the one still open, or the draft opened afresh when a window was closed.</returns>
        private MailItem WithNoWindowHolding(Microsoft.Office.Interop.Outlook.MailItem mail, string storeId)
        {
            // Without an entry id the windows cannot be matched, so the item goes on as it is.
            var entryId = SafeGet(() => mail.EntryID);
            if (string.IsNullOrEmpty(entryId))
            {
                return mail;
            }

            var closed = 0;
            Inspectors inspectors = null;
            try
            {
                inspectors = _outlookApp.Inspectors;
                // The loop counts down so that closing a window, which takes it out of Inspectors,
                // does not shift the indexes still to be visited.
                for (var i = inspectors.Count; i >= 1; i--)
                {
                    Inspector inspector = null;
                    object item = null;
                    try
                    {
                        inspector = inspectors[i];
                        item = inspector.CurrentItem;
                        // Windows holding another item, or something that is not a mail, are
                        // skipped; entry ids are compared without regard to case.
                        if (!(item is MailItem holding)
                            || !string.Equals(SafeGet(() => holding.EntryID), entryId, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // olDiscard closes without saving, so anything typed into that window is
                        // dropped and the copy SendMailDraft has just saved stands.
                        inspector.Close(OlInspectorClose.olDiscard);
                        closed++;
                    }
                    catch (Exception ex)
                    {
                        // A failure on one window is logged and the loop goes on to the next.
                        Logger.LogError("Could not close a window holding a draft about to be sent.", ex);
                    }
                    finally
                    {
                        if (item != null && Marshal.IsComObject(item))
                        {
                            Marshal.ReleaseComObject(item);
                        }
                        if (inspector != null)
                        {
                            Marshal.ReleaseComObject(inspector);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not look for windows holding a draft about to be sent.", ex);
            }
            finally
            {
                if (inspectors != null)
                {
                    Marshal.ReleaseComObject(inspectors);
                }
            }

            // With no window closed, the same item goes back unchanged and stays the caller's to
            // release.
            if (closed == 0)
            {
                return mail;
            }

            // The store id is read before the item is released; if it cannot be read, the caller's
            // storeId is used instead.
            var reopenStoreId = StoreIdOf(mail) ?? storeId;
            Marshal.ReleaseComObject(mail);
            Logger.LogError($"A draft about to be sent was held by {closed} Outlook window(s); closed, and the draft opened afresh.");
            // The caller gets a freshly opened item in place of the released one, or null if
            // OpenMail cannot open it, which SendMailDraft treats as a failed send.
            return OpenMail(entryId, reopenStoreId);
        }

        /// <summary>
        /// The number of Outlook windows that currently hold a draft, or -1 when they cannot be counted.
        /// </summary>
        private int OpenInspectorsOf(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            Inspectors inspectors = null;
            var count = 0;
            try
            {
                var entryId = SafeGet(() => mail.EntryID);
                inspectors = _outlookApp.Inspectors;
                // Unlike WithNoWindowHolding this counts upward, since nothing is closed along the
                // way.
                for (var i = 1; i <= inspectors.Count; i++)
                {
                    Inspector inspector = null;
                    object item = null;
                    try
                    {
                        inspector = inspectors[i];
                        item = inspector.CurrentItem;
                        // A window that cannot be read is passed over silently and not counted.
                        if (item is MailItem holding
                            && string.Equals(SafeGet(() => holding.EntryID), entryId, StringComparison.OrdinalIgnoreCase))
                        {
                            count++;
                        }
                    }
                    catch { }
                    finally
                    {
                        if (item != null && Marshal.IsComObject(item))
                        {
                            Marshal.ReleaseComObject(item);
                        }
                        if (inspector != null)
                        {
                            Marshal.ReleaseComObject(inspector);
                        }
                    }
                }
            }
            catch
            {
                // Only a failure reaching the collection itself gives -1, which DescribeForSend
                // then logs as the window count.
                return -1;
            }
            finally
            {
                if (inspectors != null)
                {
                    Marshal.ReleaseComObject(inspectors);
                }
            }
            return count;
        }

        /// <summary>
        /// Moves a draft filed in a store other than the sending account's own into that account's Drafts, so it
        /// is sent from there.
        /// </summary>
        /// <returns>
        /// The draft to send: the same one, or the moved one when it was moved into the account's own Drafts.
        /// </returns>
        private MailItem IntoSendingDrafts(MailItem mail)
        {
            MAPIFolder current = null;
            Store currentStore = null;
            Account account = null;
            Store accountStore = null;
            MAPIFolder drafts = null;
            try
            {
                // The folder's store and the sending account's delivery store are both needed; if
                // either is unknown, or both have the same store id, the draft stays where it is.
                current = mail.Parent as MAPIFolder;
                currentStore = current?.Store;
                account = mail.SendUsingAccount;
                accountStore = account?.DeliveryStore;
                if (currentStore == null || accountStore == null
                    || string.Equals(currentStore.StoreID, accountStore.StoreID, StringComparison.OrdinalIgnoreCase))
                {
                    return mail;
                }
                // The account store's default Drafts folder is the target; without one the draft
                // is not moved.
                drafts = accountStore.GetDefaultFolder(OlDefaultFolders.olFolderDrafts);
                if (drafts == null)
                {
                    return mail;
                }
                // The old store's name is read before the move, for the log line.
                var from = SafeGet(() => currentStore.DisplayName);
                // Move gives a new item in the target folder; if that is not a MailItem the
                // original is sent instead.
                var moved = mail.Move(drafts) as MailItem;
                if (moved == null)
                {
                    return mail;
                }
                Logger.LogInfo($"A draft filed in '{from}' was moved to the Drafts of '{SafeGet(() => accountStore.DisplayName)}' to be sent from there.");
                // Once moved, the original reference is released and the moved item returned, so
                // the caller must release only what comes back.
                Marshal.ReleaseComObject(mail);
                return moved;
            }
            catch (Exception ex)
            {
                // Any failure leaves the draft where it is and returns the original item, so the
                // send still goes ahead.
                Logger.LogError("Could not move a draft into the sending account's Drafts; sending it where it is.", ex);
                return mail;
            }
            finally
            {
                // Only the helper objects are released here; the MailItem returned is left for the
                // caller.
                if (drafts != null)
                {
                    Marshal.ReleaseComObject(drafts);
                }
                if (accountStore != null)
                {
                    Marshal.ReleaseComObject(accountStore);
                }
                if (account != null)
                {
                    Marshal.ReleaseComObject(account);
                }
                if (currentStore != null)
                {
                    Marshal.ReleaseComObject(currentStore);
                }
                if (current != null)
                {
                    Marshal.ReleaseComObject(current);
                }
            }
        }

        /// <summary>
        /// What a message's attachment table holds: each attachment's type, name and size, and whether it
        /// carries a content id (inline) or is hidden.
        /// </summary>
        private static string DescribeAttachments(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            Microsoft.Office.Interop.Outlook.Attachments attachments = null;
            try
            {
                attachments = mail.Attachments;
                // An empty attachment table gives 'none'.
                if (attachments.Count == 0)
                {
                    return "none";
                }
                var description = new List<string>();
                for (var i = 1; i <= attachments.Count; i++)
                {
                    Microsoft.Office.Interop.Outlook.Attachment attachment = null;
                    Microsoft.Office.Interop.Outlook.PropertyAccessor accessor = null;
                    try
                    {
                        attachment = attachments[i];
                        string contentId = null;
                        var hidden = false;
                        // Content id and hidden flag are read in separate tries, so a missing
                        // content id still lets the hidden flag be read; if the accessor itself
                        // could not be had, it stays null and hidden stays false.
                        try
                        {
                            accessor = attachment.PropertyAccessor;
                            contentId = accessor.GetProperty(AttachmentContentIdProperty) as string;
                        }
                        catch { }
                        try
                        {
                            var value = accessor?.GetProperty(AttachmentHiddenProperty);
                            // Only a boolean true counts as hidden; any other value, or none, does
                            // not.
                            hidden = value is bool flag && flag;
                        }
                        catch { }
                        // An entry gives the type, the quoted file name and the size in bytes,
                        // then ' inline' when a content id is present and ' hidden' when flagged,
                        // for example olByValue 'a.png' 2048 bytes inline.
                        description.Add($"{attachment.Type} '{SafeGet(() => attachment.FileName)}' {attachment.Size} bytes" +
                            (string.IsNullOrEmpty(contentId) ? string.Empty : " inline") + (hidden ? " hidden" : string.Empty));
                    }
                    catch (Exception ex)
                    {
                        // One unreadable attachment becomes its own entry rather than spoiling the
                        // others.
                        description.Add($"unreadable ({ex.Message})");
                    }
                    finally
                    {
                        if (accessor != null)
                        {
                            Marshal.ReleaseComObject(accessor);
                        }
                        if (attachment != null)
                        {
                            Marshal.ReleaseComObject(attachment);
                        }
                    }
                }
                // Entries are joined with ' / ' so they stay apart from the commas of
                // DescribeForSend's line.
                return string.Join(" / ", description);
            }
            catch (Exception ex)
            {
                return $"unreadable: {ex.Message}";
            }
            finally
            {
                if (attachments != null)
                {
                    Marshal.ReleaseComObject(attachments);
                }
            }
        }

        /// <summary>
        /// True only when the most recent online send threw with 'inline' in its message; every
        /// SendMailDraft call resets it first.
        /// </summary>
        public bool LastSendOpenInOutlook { get; private set; }

        /// <summary>
        /// Sends a draft: saves what is on it, then sends. Offline, the draft is moved to the Outbox when it is
        /// deferred and to Sent Items otherwise. Online, it is first moved into the sending account's Drafts and
        /// any window holding it is closed; what is to become of the sent copy is registered before the send.
        /// </summary>
        public bool SendMailDraft(string entryId, string storeId, MailDraftChanges changes, NewMailIntent intent)
        {
            // Cleared first so a value left from an earlier send is never reported for this one.
            LastSendOpenInOutlook = false;
            // The draft is saved before any send; a failed save ends the send with false.
            if (!SaveMailDraft(entryId, storeId, changes))
            {
                return false;
            }
            // changes is not null past here, since SaveMailDraft returned false for null.
            Logger.LogCommand("Send an email written in MyPA", changes.SendAt.HasValue ? $"at {changes.SendAt.Value:g}" : "now");
            Microsoft.Office.Interop.Outlook.MailItem mail;
            if (IsOffline)
            {
                // Offline, the cached imported body for this draft is dropped.
                _offlineBodies.Remove(entryId);
                // A deferred send goes to the Outbox of the same store, an immediate one to its
                // Sent Items; with no such folder the record is removed instead.
                var target = changes.SendAt.HasValue
                    ? OfflineMail?.FolderOfKind(storeId, MailFolderKind.Outbox)
                    : OfflineMail?.FolderOfKind(storeId, MailFolderKind.Sent);
                if (target != null)
                {
                    OfflineMail.Move(entryId, target.EntryId);
                }
                else
                {
                    OfflineMail?.Remove(entryId);
                }
                // The record's time becomes now and DeferredUntil takes the send time, which is
                // null for an immediate send.
                OfflineMail?.Update(entryId, r =>
                {
                    r.When = DateTime.Now;
                    r.DeferredUntil = changes.SendAt;
                });
                return true;
            }
            mail = null;
            try
            {
                mail = OpenMail(entryId, storeId);
                if (mail == null)
                {
                    // An item OpenMail gives no MailItem for is sent through WithItem as a
                    // meeting-response draft, and the intent is not registered on that path.
                    return WithItem(entryId, storeId, item => SendMeetingResponseDraft(item, storeId));
                }
                // The move comes first, so the window check and the send work on the item in the
                // account's own Drafts; each step may hand back a different item, which replaces
                // mail and is what finally releases.
                mail = IntoSendingDrafts(mail);
                mail = WithNoWindowHolding(mail, storeId);
                if (mail == null)
                {
                    // Null here means the draft could not be opened again after its windows were
                    // closed.
                    return false;
                }
                // What becomes of the sent copy is registered against the draft before Send is
                // called.
                if (intent != null && !intent.IsNone)
                {
                    RegisterIntentOnSend(mail, intent);
                }
                mail.Send();
                return true;
            }
            catch (Exception ex)
            {
                // The log carries the HRESULT in hex, the thread id and DescribeForSend's reading
                // of the item, which may be null if opening failed.
                Logger.LogError($"Could not send draft {Tail(entryId)} (0x{ex.HResult:X8}, thread {Thread.CurrentThread.ManagedThreadId}): {DescribeForSend(mail)}", ex);
                // The flag is set by a case-insensitive search for 'inline' in the exception
                // message; a null message counts as empty.
                LastSendOpenInOutlook = (ex.Message ?? string.Empty).IndexOf("inline", StringComparison.OrdinalIgnoreCase) >= 0;
                return false;
            }
            finally
            {
                if (mail != null && Marshal.IsComObject(mail))
                {
                    Marshal.ReleaseComObject(mail);
                }
            }
        }

        /// <summary>
        /// Arranges what the sent copy of a draft is to become: linked to a task or an appointment, or chased
        /// on a follow-up date. Any categories go with it.
        /// </summary>
        private void RegisterIntentOnSend(Microsoft.Office.Interop.Outlook.MailItem draft, NewMailIntent intent)
        {
            // The intent cases are tried in this order and only one is registered: a link to a
            // task or appointment, then a follow-up, then categories alone; categories also go
            // with the first two.
            var categories = intent.Categories;
            if (intent.LinkTo != null || intent.LinkToAppointment != null)
            {
                // The title is used only for the description and the log text, and falls back to
                // '(untitled)'.
                var title = intent.LinkTo?.Task?.Title ?? intent.LinkToAppointment?.Appointment?.Title ?? "(untitled)";
                // The callback runs later, on the sent copy, and does nothing for anything that is
                // not a MailItem.
                RegisterFollowUpOnSend(draft, $"linked to '{title}'", sent =>
                {
                    if (!(sent is Microsoft.Office.Interop.Outlook.MailItem mail))
                    {
                        return;
                    }
                    AddCategoriesTo(mail, categories);
                    // An appointment link wins over a task link when both are set.
                    if (intent.LinkToAppointment != null)
                    {
                        LinkMailToAppointment(mail, intent.LinkToAppointment.Appointment?.StoreKey, false);
                        return;
                    }
                    // A task that needs promotion is promoted first; the mail is linked only when
                    // a task key can be had, otherwise the failure is logged and the categories
                    // already added remain.
                    var task = intent.LinkTo.NeedsPromotion ? PromoteEmailTask(intent.LinkTo.Task) : intent.LinkTo.Task;
                    var taskKey = task == null ? null : EnsureTaskKey(task);
                    if (string.IsNullOrEmpty(taskKey))
                    {
                        Logger.LogError("Could not link the sent email to '" + title + "': the task is no longer there.");
                        return;
                    }
                    LinkMailToTask(mail, taskKey, false);
                });
                return;
            }
            if (intent.FollowUp is FollowUpWhen when)
            {
                // With no follow-up date, today plus one day is used; the time of day is dropped
                // either way.
                var date = (intent.FollowUpDate ?? DateTime.Today.AddDays(1)).Date;
                RegisterFollowUpOnSend(draft, when.ToString(), sent =>
                {
                    if (!(sent is Microsoft.Office.Interop.Outlook.MailItem mail))
                    {
                        return;
                    }
                    AddCategoriesTo(mail, categories);
                    // The chase goes on the thread's task when OpenThreadTask finds one, otherwise
                    // on the sent mail itself; the task is released afterwards.
                    var task = OpenThreadTask(mail);
                    try
                    {
                        MakeChase(task ?? mail, when, date);
                    }
                    finally
                    {
                        if (task != null)
                        {
                            Marshal.ReleaseComObject(task);
                        }
                    }
                });
                return;
            }
            // With neither a link nor a follow-up, a callback is registered only when categories
            // hold more than blank text.
            if (!string.IsNullOrWhiteSpace(categories))
            {
                RegisterFollowUpOnSend(draft, "categories", sent =>
                {
                    if (sent is Microsoft.Office.Interop.Outlook.MailItem mail)
                    {
                        AddCategoriesTo(mail, categories);
                    }
                });
            }
        }

        private void MakeChase(object item, FollowUpWhen when, DateTime date)
        {
            // Each named span has its own flagging helper; any other value flags the item to start
            // and be due on the given date.
            switch (when)
            {
                case FollowUpWhen.Today:
                    FlagItemForToday(item);
                    break;
                case FollowUpWhen.Tomorrow:
                    FlagItemForTomorrow(item, true);
                    break;
                case FollowUpWhen.ThisWeek:
                    FlagItemForEndOfWeek(item, true);
                    break;
                case FollowUpWhen.NextWeek:
                    FlagItemForNextWeek(item, true, true);
                    break;
                case FollowUpWhen.ThisMonth:
                    FlagItemForThisMonth(item);
                    break;
                case FollowUpWhen.NextMonth:
                    FlagItemForNextMonth(item);
                    break;
                default:
                    FlagItemForDate(item, date.Date, date.Date);
                    break;
            }
            // Whatever the span, the item is then marked waiting, and gets 5 through SetWorkToDo
            // when it has no positive duration yet.
            UpdateTaskStatus(item, OlTaskStatus.olTaskWaiting, true);
            if (GetTaskDuration(item) <= TimeSpan.Zero)
            {
                SetWorkToDo(5, item);
            }
        }

        private static void AddCategoriesTo(Microsoft.Office.Interop.Outlook.MailItem item, string categories)
        {
            // A null mail or blank categories change nothing and do not save.
            if (item == null || string.IsNullOrWhiteSpace(categories))
            {
                return;
            }
            try
            {
                var existing = (item.Categories ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                var added = categories.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                // Both lists are split on commas and semicolons and trimmed, and duplicates are
                // dropped without regard to case, keeping the first spelling; for example existing
                // 'Red; Blue' plus 'blue,Green' becomes 'Red, Blue, Green'.
                item.Categories = string.Join(", ", existing.Concat(added).Select(c => c.Trim()).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
                // The item is saved at once; a failure is logged rather than thrown, so the send
                // callback carries on.
                item.Save();
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not put New Email's categories on the sent copy.", ex);
            }
        }

        private static void WriteFields(MailItem mail, MailDraftChanges changes)
        {
            // The subject is written only when it differs by ordinal comparison, with null counted
            // as empty on both sides.
            if (!string.Equals(SafeGet(() => mail.Subject) ?? string.Empty, changes.Subject ?? string.Empty, StringComparison.Ordinal))
            {
                mail.Subject = changes.Subject ?? string.Empty;
            }
            ReplaceRecipients(mail, changes);
            Microsoft.Office.Interop.Outlook.Attachments attachments = null;
            try
            {
                attachments = mail.Attachments;
                // Each listed name deletes at most one attachment, the highest-indexed match
                // compared without regard to case, and counting down keeps indexes valid after a
                // Delete; a name listed twice deletes two. Removal runs before adding, so a
                // removed name can be added back in the same save.
                foreach (var name in changes.RemoveFiles ?? Array.Empty<string>())
                {
                    for (var i = attachments.Count; i >= 1; i--)
                    {
                        Microsoft.Office.Interop.Outlook.Attachment attachment = null;
                        try
                        {
                            attachment = attachments[i];
                            if (string.Equals(SafeGet(() => attachment.FileName), name, StringComparison.OrdinalIgnoreCase))
                            {
                                attachment.Delete();
                                break;
                            }
                        }
                        finally
                        {
                            if (attachment != null)
                            {
                                Marshal.ReleaseComObject(attachment);
                            }
                        }
                    }
                }
                foreach (var path in changes.AddFiles ?? Array.Empty<string>())
                {
                    // Blank paths and files that do not exist are skipped without notice; each
                    // added attachment is released at once.
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    {
                        var attachment = attachments.Add(path, OlAttachmentType.olByValue, Type.Missing, Type.Missing);
                        if (attachment != null)
                        {
                            Marshal.ReleaseComObject(attachment);
                        }
                    }
                }
            }
            finally
            {
                if (attachments != null)
                {
                    Marshal.ReleaseComObject(attachments);
                }
            }
            // With no SendAt, NoDeferral is written, which replaces any earlier deferral.
            mail.DeferredDeliveryTime = changes.SendAt ?? NoDeferral;
            // MailImportance and OlImportance are cast into each other by number here and in
            // ImportanceOf, so their values must line up; importance is written only when it
            // differs.
            if (ImportanceOf(mail) != changes.Importance)
            {
                mail.Importance = (OlImportance)changes.Importance;
            }
        }

        /// <summary>
        /// Outlook's importance of a draft; a draft whose importance cannot be read is of normal importance.
        /// </summary>
        private static MailImportance ImportanceOf(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            try
            {
                // Any read failure counts as Normal, so WriteFields then writes the requested
                // importance unless that is Normal too.
                return (MailImportance)mail.Importance;
            }
            catch
            {
                return MailImportance.Normal;
            }
        }
    }
}
