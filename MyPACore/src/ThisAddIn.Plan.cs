/*
 * Reads and writes Outlook drafts through COM interop (recipients, inline pictures, the mentions
 * header, user properties recording the composed html, deferral), and also keeps offline drafts in
 * memory. The interop helpers release the COM objects they fetch in finally blocks, so a failure
 * partway still lets go of them. Offline drafts live as rows in OfflineMail, with html bodies in
 * _offlineBodies and importance and meeting-response flags in side collections, all keyed by entry
 * id. CreateOfflineDraft adds a row and a body, then reads it back through ReadOfflineDraft, which
 * fills in a body lazily. SaveOfflineDraft splices new compose html into that body with
 * MailComposeHtml, leaving the signature and quoted original below it untouched.
 */
using System.Windows.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using MyPA.Mail;
using MyPA.Mail.Reader;
using MyPA.Planning;
using HtmlAgilityPack;
using Microsoft.Office;
using Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    public partial class Planner
    {
        /// <summary>
        /// Sets the draft's To, Cc and Bcc to the lists in changes. Same treats a null list as
        /// empty and sorts both sides case-insensitively before comparing, so a current To of [a@x,
        /// B@y] and a new To of [b@y, A@x] count as equal and nothing is rebuilt. When any list
        /// differs, every recipient is removed, the three lists are added again and the result is
        /// resolved.
        /// </summary>
        private static void ReplaceRecipients(Microsoft.Office.Interop.Outlook.MailItem mail, MailDraftChanges changes)
        {
            // When the recipients are unchanged they are left alone rather than rebuilt.
            bool Same(IReadOnlyList<string> def, IReadOnlyList<string> fin) =>
                (def ?? Array.Empty<string>()).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .SequenceEqual((fin ?? Array.Empty<string>()).OrderBy(x => x, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
            var current = new MailDraft();
            // The current lists are read in the same form ReadRecipients gives elsewhere, so the
            // comparison is against what a reader of the draft would see.
            ReadRecipients(mail, current);
            if (Same(current.To, changes.To) && Same(current.Cc, changes.Cc) && Same(current.Bcc, changes.Bcc))
            {
                return;
            }

            Microsoft.Office.Interop.Outlook.Recipients recipients = null;
            try
            {
                recipients = mail.Recipients;
                // Outlook collections are 1-based and removal shifts later entries down, so
                // counting backwards from Count to 1 removes every entry; counting upwards would
                // skip every other one.
                for (var index = recipients.Count; index >= 1; index--)
                {
                    recipients.Remove(index);
                }
            }
            finally
            {
                if (recipients != null)
                {
                    Marshal.ReleaseComObject(recipients);
                }
            }

            // These adds run only after every old recipient is gone, so the draft ends up holding
            // just the new lists, in the order To, Cc, Bcc.
            AddRecipients(mail.Recipients, changes.To, (int)OlMailRecipientType.olTo);
            AddRecipients(mail.Recipients, changes.Cc, (int)OlMailRecipientType.olCC);
            AddRecipients(mail.Recipients, changes.Bcc, (int)OlMailRecipientType.olBCC);
            // Reset so that, if reading mail.Recipients below throws, the finally does not release
            // the collection already released above.
            recipients = null;
            try
            {
                recipients = mail.Recipients;
                // If ResolveAll fails, the recipients added above stay on the draft as they were
                // added.
                recipients.ResolveAll();
            }
            catch
            {
                // Resolving is best effort.
            }
            finally
            {
                if (recipients != null)
                {
                    Marshal.ReleaseComObject(recipients);
                }
            }
        }

        /// <remarks>
        /// A recipient is read by its SMTP address. Where there is none, its Address is used, and where
        /// that is an X.500 DN ("/o=...") or missing, its display name.
        /// </remarks>
        private static void ReadRecipients(Microsoft.Office.Interop.Outlook.MailItem mail, MailDraft draft)
        {
            // The lists are built locally and assigned only at the end, so the draft's lists are
            // replaced even when reading stops early.
            var to = new List<string>();
            var cc = new List<string>();
            var bcc = new List<string>();
            Microsoft.Office.Interop.Outlook.Recipients recipients = null;
            try
            {
                recipients = mail.Recipients;
                // 1-based, up to and including Count.
                for (var index = 1; index <= recipients.Count; index++)
                {
                    Microsoft.Office.Interop.Outlook.Recipient recipient = null;
                    Microsoft.Office.Interop.Outlook.PropertyAccessor property = null;
                    try
                    {
                        recipient = recipients[index];
                        string address = null;
                        try
                        {
                            property = recipient.PropertyAccessor;
                            // A failure here is swallowed, leaving address null so the fallbacks
                            // below run.
                            address = property.GetProperty(SmtpAddressProperty) as string;
                        }
                        catch
                        {
                            // The property does not 'exist for the requested recipient'.
                            // An unresolved recipient has no SMTP address at all.
                        }

                        // An unresolved recipient has neither: fall back gracefully.
                        if (string.IsNullOrWhiteSpace(address))
                        {
                            address = SafeGet(() => recipient.Address);
                        }
                        if (string.IsNullOrWhiteSpace(address) ||
                            address.StartsWith("/o=", StringComparison.OrdinalIgnoreCase))
                        {
                            address = SafeGet(() => recipient.Name);
                        }
                        if (string.IsNullOrWhiteSpace(address))
                        {
                            // Skipping still runs the finally below, so the recipient and its
                            // accessor are released.
                            continue;
                        }

                        // CC and BCC go to their own lists; any other type, such as the
                        // originator, is counted as To.
                        switch ((OlMailRecipientType)recipient.Type)
                        {
                            case OlMailRecipientType.olCC:
                                cc.Add(address);
                                break;
                            case OlMailRecipientType.olBCC:
                                bcc.Add(address);
                                break;
                            default:
                                to.Add(address);
                                break;
                        }
                    }
                    finally
                    {
                        // The accessor was obtained from the recipient, so it is released first.
                        if (property != null)
                        {
                            Marshal.ReleaseComObject(property);
                        }
                        if (recipient != null)
                        {
                            Marshal.ReleaseComObject(recipient);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Only logged: whatever was read before the failure is still assigned to the draft
                // below.
                Logger.LogVerbose("Could not read a draft's recipients: " + ex.Message);
            }
            finally
            {
                if (recipients != null)
                {
                    Marshal.ReleaseComObject(recipients);
                }
            }

            // After a failure these hold the recipients read up to that point, possibly none.
            draft.To = to;
            draft.Cc = cc;
            draft.Bcc = bcc;
        }

        /// <summary>
        /// The draft's deferred delivery time, or null when it is not one. Outlook keeps a far
        /// future date there for a message that is not deferred, so only a date before the year
        /// 4500 is taken to mean deferred.
        /// </summary>
        private static DateTime? DeferralOf(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            try
            {
                var deferred = mail.DeferredDeliveryTime;
                // Reading the time can throw, and that case also gives null through the catch
                // below.
                return deferred.Year < 4500 ? deferred : (DateTime?)null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Attach a draft's inline pictures under their content ids. Pictures of ours ("mypa-" ids)
        /// that are already attached and still wanted are kept; the rest of ours, and duplicates, are
        /// removed. The missing ones are written to a temporary folder and attached from there.
        /// </summary>
        private static void AttachPictures(
            Microsoft.Office.Interop.Outlook.MailItem mail, IReadOnlyList<MailInlinePicture> pictures)
        {
            // A null list means no wanted pictures, so every attachment with a "mypa-" id is
            // deleted. Content ids must be unique ignoring case, because ToDictionary throws on a
            // duplicate key before the try below is reached.
            var wanted = (pictures ?? Array.Empty<MailInlinePicture>())
                .ToDictionary(p => p.ContentId, StringComparer.OrdinalIgnoreCase);
            // Ids kept so far; a second attachment with an id already here is deleted as a
            // duplicate.
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Microsoft.Office.Interop.Outlook.Attachments attachments = null;
            try
            {
                attachments = mail.Attachments;
                // Walks backwards because Delete shifts the attachments after it down by one.
                for (var index = attachments.Count; index >= 1; index--)
                {
                    Microsoft.Office.Interop.Outlook.Attachment attachment = null;
                    Microsoft.Office.Interop.Outlook.PropertyAccessor property = null;
                    try
                    {
                        attachment = attachments[index];
                        property = attachment.PropertyAccessor;
                        string id = null;
                        // An attachment apart from one of ours reads as nothing, exactly like one
                        // with no id at all.
                        try
                        {
                            id = property.GetProperty(AttachContentIdProperty) as string;
                        }
                        catch
                        {
                        }
                        if (string.IsNullOrEmpty(id) || !id.StartsWith("mypa-", StringComparison.OrdinalIgnoreCase))
                        {
                            // Attachments without a "mypa-" id are left on the mail untouched.
                            continue;
                        }
                        // HashSet.Add returns false for a repeat. So of two attachments both
                        // carrying a wanted "mypa-1", the one with the higher index is kept (the
                        // loop meets it first) and the other is deleted.
                        if (wanted.ContainsKey(id) && have.Add(id))
                        {
                            continue;
                        }
                        attachment.Delete();
                    }
                    finally
                    {
                        if (property != null)
                        {
                            Marshal.ReleaseComObject(property);
                        }
                        if (attachment != null)
                        {
                            Marshal.ReleaseComObject(attachment);
                        }
                    }
                }

                // Wanted pictures that no kept attachment carries; when all are already present
                // nothing is written to disk.
                var missing = wanted.Values.Where(p => !have.Contains(p.ContentId)).ToList();
                if (missing.Count == 0)
                {
                    return;
                }
                // A new GUID folder per call, so files from separate calls never share a path.
                var folder = Path.Combine(Path.GetTempPath(), "MyPA", "Pictures", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                try
                {
                    foreach (var picture in missing)
                    {
                        var path = Path.Combine(folder, picture.FileName);
                        // Two missing pictures with the same FileName write the same path, and the
                        // later one replaces the file after the earlier has been attached.
                        File.WriteAllBytes(path, picture.Bytes);
                        Microsoft.Office.Interop.Outlook.Attachment added = null;
                        Microsoft.Office.Interop.Outlook.PropertyAccessor property = null;
                        try
                        {
                            // olByValue stores a copy of the file in the message, which is why the
                            // temporary folder can be deleted in the finally below.
                            added = attachments.Add(
                                path, OlAttachmentType.olByValue, Type.Missing, picture.FileName);
                            property = added.PropertyAccessor;
                            // The content id is what the html's cid: references point at, and the
                            // mime tag records the picture's type.
                            property.SetProperty(AttachContentIdProperty, picture.ContentId);
                            property.SetProperty(AttachMimeTagProperty, picture.MimeType);
                            // Hidden, so the picture is not listed among the attachments.
                            property.SetProperty(AttachmentHiddenProperty, true);
                        }
                        finally
                        {
                            if (property != null)
                            {
                                Marshal.ReleaseComObject(property);
                            }
                            if (added != null)
                            {
                                Marshal.ReleaseComObject(added);
                            }
                        }
                    }
                }
                finally
                {
                    // Cleanup errors are ignored so they cannot hide the outcome of attaching.
                    try { Directory.Delete(folder, true); } catch { }
                }
            }
            catch (System.Exception ex)
            {
                // Logged rather than thrown. Pictures attached before the failure stay on the
                // mail.
                Logger.LogError("Could not attach the pictures in an email being written.", ex);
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
        /// The pictures a draft holds under the given content ids, as data URLs by content id.
        /// </summary>
        private static IReadOnlyDictionary<string, string> ReadPictures(
            Microsoft.Office.Interop.Outlook.MailItem mail, IReadOnlyList<string> contentIds)
        {
            var pools = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // No ids means nothing to look for, so the mail's attachments are never opened.
            if (contentIds == null || contentIds.Count == 0)
            {
                return pools;
            }
            // Repeated ids collapse here, so each counts once toward the early stop in the loop.
            var wanted = new HashSet<string>(contentIds, StringComparer.OrdinalIgnoreCase);
            Microsoft.Office.Interop.Outlook.Attachments attachments = null;
            var folder = Path.Combine(Path.GetTempPath(), "MyPA", "Pictures", Guid.NewGuid().ToString("N"));
            try
            {
                attachments = mail.Attachments;
                // Stops as soon as every wanted id has a data URL, without visiting the remaining
                // attachments.
                for (var index = 1; index <= attachments.Count && pools.Count < wanted.Count; index++)
                {
                    Microsoft.Office.Interop.Outlook.Attachment attachment = null;
                    Microsoft.Office.Interop.Outlook.PropertyAccessor property = null;
                    try
                    {
                        attachment = attachments[index];
                        property = attachment.PropertyAccessor;
                        string id = null;
                        try
                        {
                            id = property.GetProperty(AttachContentIdProperty) as string;
                        }
                        catch
                        {
                        }
                        if (string.IsNullOrEmpty(id) || !wanted.Contains(id))
                        {
                            continue;
                        }
                        // SafeGet turns an unreadable FileName into null, and the name then
                        // defaults to "picture.png".
                        var name = SafeGet(() => attachment.FileName) ?? "picture.png";
                        // The folder is created only once a wanted picture turns up, which is why
                        // cleanup checks that it exists.
                        Directory.CreateDirectory(folder);
                        // Named by the attachment's index plus the original extension, so
                        // attachment 3 called "chart.jpg" is saved as "3.jpg" and two attachments
                        // sharing a file name do not overwrite each other.
                        var path = Path.Combine(folder, index + Path.GetExtension(name));
                        attachment.SaveAsFile(path);
                        // TypeOf derives the type from the file name, falling back to "png" when
                        // it gives null. The saved bytes are read back and turned into a data URL
                        // for this id.
                        pools[id] = MailInlinePicture.For(MailInlinePicture.TypeOf(name) ?? "png", File.ReadAllBytes(path)).DataUrl;
                    }
                    catch (System.Exception ex)
                    {
                        // One unreadable attachment is logged and skipped; the loop goes on to the
                        // next.
                        Logger.LogVerbose("Could not read a picture in a draft: " + ex.Message);
                    }
                    finally
                    {
                        if (property != null)
                        {
                            Marshal.ReleaseComObject(property);
                        }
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
                try
                {
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                }
                catch
                {
                }
            }
            return pools;
        }

        /// <summary>
        /// Write the addresses mentioned in the body to the X-Mentions header, or remove the header
        /// when there are none.
        /// </summary>
        private static void WriteMentions(Microsoft.Office.Interop.Outlook.MailItem mail, string cleanHtml)
        {
            // The addresses are joined with commas, so two mentions give "a@x,b@y".
            var mentioned = MailComposeHtml.MentionedAddresses(cleanHtml);
            Microsoft.Office.Interop.Outlook.PropertyAccessor property = null;
            try
            {
                property = mail.PropertyAccessor;
                if (mentioned.Count > 0)
                {
                    property.SetProperty("http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/X-Mentions", string.Join(",", mentioned));
                }
                else
                {
                    try
                    {
                        // Deleting a header the mail does not have can throw, and that case is
                        // ignored.
                        property.DeleteProperty("http://schemas.microsoft.com/mapi/string/{00020386-0000-0000-C000-000000000046}/X-Mentions");
                    }
                    catch
                    {
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogError("Could not write the mentions header.", ex);
            }
            finally
            {
                // Only a COM object is released, so a non-COM accessor is left alone.
                if (property != null && Marshal.IsComObject(property))
                {
                    Marshal.ReleaseComObject(property);
                }
            }
        }

        /// <summary>
        /// Note on a draft the clean html that was written and the checksum of its body at that
        /// point, then save it.
        /// </summary>
        private static void MarkComposed(Microsoft.Office.Interop.Outlook.MailItem mail, string cleanHtml)
        {
            // The checksum is taken of the body as it reads now, before the user properties are
            // written. If the body cannot be read, SafeGet passes null to Checksum.
            var checksum = MailComposeHtml.Checksum(SafeGet(() => mail.HTMLBody));
            SetUserText(mail, ComposeHtmlProperty, cleanHtml ?? string.Empty);
            SetUserText(mail, ComposeChecksumProperty, checksum);
            // Saving persists both user properties together with the rest of the draft.
            mail.Save();
        }

        /// <summary>
        /// The text of a draft's named user property, or null when it has none.
        /// </summary>
        private static string UserText(Microsoft.Office.Interop.Outlook.MailItem mail, string name)
        {
            Microsoft.Office.Interop.Outlook.UserProperties properties = null;
            Microsoft.Office.Interop.Outlook.UserProperty property = null;
            try
            {
                properties = mail.UserProperties;
                property = properties.Find(name);
                // Find gives null when the property is absent, and a non-string value also reads
                // as null through the as cast.
                return property?.Value as string;
            }
            catch
            {
                // Any interop failure reads as having no value.
                return null;
            }
            finally
            {
                if (property != null) { Marshal.ReleaseComObject(property); }
                if (properties != null) { Marshal.ReleaseComObject(properties); }
            }
        }

        private static void SetUserText(Microsoft.Office.Interop.Outlook.MailItem mail, string name, string value)
        {
            Microsoft.Office.Interop.Outlook.UserProperties properties = null;
            Microsoft.Office.Interop.Outlook.UserProperty property = null;
            try
            {
                properties = mail.UserProperties;
                // Reuses the property if it exists, otherwise adds a text property without adding
                // it to the folder's fields.
                property = properties.Find(name) ?? properties.Add(name, OlUserPropertyType.olText, false);
                // A null value is stored as an empty string. Unlike UserText, a failure here
                // propagates to the caller.
                property.Value = value ?? string.Empty;
            }
            finally
            {
                if (property != null) { Marshal.ReleaseComObject(property); }
                if (properties != null) { Marshal.ReleaseComObject(properties); }
            }
        }

        /// <summary>
        /// The html below the compose part, prepared for display with the pictures it refers to
        /// read from the mail.
        /// </summary>
        private string PrepareRest(string entryId, string storeId, string rest)
        {
            if (string.IsNullOrWhiteSpace(rest))
            {
                return string.Empty;
            }
            var contentIds = MailHtml.ContentIds(rest);
            // Outlook is asked for files only when the html refers to at least one content id.
            // Without a connected Outlook, files stays null and PrepareHtml gets no pictures.
            var files = contentIds.Count > 0
                ? Outlook?.ReadMailExtras(entryId, storeId, contentIds).Item2
                : null;
            return MailHtml.PrepareHtml(rest, files);
        }

        /// <summary>
        /// The store id of the folder a mail is filed in, or null when it cannot be read.
        /// </summary>
        private static string StoreIdOf(Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            Microsoft.Office.Interop.Outlook.MAPIFolder parent = null;
            Microsoft.Office.Interop.Outlook.Store store = null;
            try
            {
                // A parent that is not a folder casts to null, and the store id then comes back
                // null.
                parent = mail.Parent as Microsoft.Office.Interop.Outlook.MAPIFolder;
                store = parent?.Store;
                return store?.StoreID;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (store != null) { Marshal.ReleaseComObject(store); }
                if (parent != null) { Marshal.ReleaseComObject(parent); }
            }
        }

        /// <summary>
        /// Turns any exception from read into null; the class constraint is what lets null be
        /// returned.
        /// </summary>
        private static T SafeGet<T>(Func<T> read) where T : class
        {
            try { return read(); } catch { return null; }
        }

        /// <summary>
        /// Release the objects held while a written mail was being applied, so
        /// the message file is not left locked.
        /// </summary>
        private static void ReleaseAll(
            ref Microsoft.Office.Interop.Outlook.Inspector inspector,
            ref Microsoft.Office.Interop.Outlook.Account account,
            ref object source,
            ref Microsoft.Office.Interop.Outlook.MailItem mail)
        {
            // Each reference is set to null after release so the caller cannot touch a released
            // object.
            if (inspector != null)
            {
                Marshal.ReleaseComObject(inspector);
                inspector = null;
            }
            // A non-COM account, source or mail is neither released nor cleared.
            if (account != null && Marshal.IsComObject(account))
            {
                Marshal.ReleaseComObject(account);
                account = null;
            }
            if (source != null && Marshal.IsComObject(source))
            {
                Marshal.ReleaseComObject(source);
                source = null;
            }
            if (mail != null && Marshal.IsComObject(mail))
            {
                Marshal.ReleaseComObject(mail);
                mail = null;
            }
        }

        // ---- Offline drafts -------------------------------------------------------------
        //
        // Drafts in the offline fixture are held in memory by id.

        private static string OfflineSignature(string storeId)
        {
            // Any store id containing "home", ignoring case, gets the first note, so "x-home-1"
            // takes it and any other id takes the second.
            var note = storeId != null && storeId.IndexOf("home", StringComparison.OrdinalIgnoreCase) >= 0
                ? "Sent from my own account"
                : "Fernhill Partners · 0161 555 0142";
            return "<div id=\"Signature\"><p style=\"margin:0\">Best,</p><p style=\"margin:0\"><b>Jordan Ellis</b></p>"
                + "<p style=\"margin:0;color:#6B6B6B;font-size:10pt\">" + note + "</p></div>";
        }

        /// <summary>
        /// Returns null when a reply, forward or meeting response has no findable source, or when
        /// the chosen store has no Drafts folder.
        /// </summary>
        private MailDraft CreateOfflineDraft(string accountEntryId, MailComposeKind kind, string sourceEntryId)
        {
            // A source is looked up among the offline mail first, then described from the offline
            // inbox.
            var source = sourceEntryId != null ? OfflineMail?.Find(sourceEntryId) ?? OfflineInboxRow(sourceEntryId) : null;
            if (kind != MailComposeKind.New && source == null)
            {
                return null;
            }
            // The draft lives in the source's store, else in the given account, else in the first
            // configured account.
            var store = !string.IsNullOrEmpty(source?.StoreId) ? source.StoreId
                : !string.IsNullOrEmpty(accountEntryId) ? accountEntryId
                : ConfiguredAccountEntryIds().FirstOrDefault();
            // A non-null folder also means OfflineMail is non-null, which is why OfflineMail.Add
            // below needs no null check.
            var folder = OfflineMail?.FolderOfKind(store, MailFolderKind.Drafts);
            if (folder == null)
            {
                return null;
            }
            // Ids are "test-draft-" plus the first eight hex digits of a GUID.
            var id = "test-draft-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var respond = MailComposeKinds.IsMeetingResponse(kind);
            // New, Reply and ReplyAll all fall through to "RE: ". A new draft has no source and
            // gets an empty subject anyway.
            var prefix = kind == MailComposeKind.DeclineMeeting ? "Declined: "
                : kind == MailComposeKind.TentativeMeeting ? "Tentative: "
                : kind == MailComposeKind.AcceptMeeting ? "Accepted: "
                : kind == MailComposeKind.Forward ? "FW: " : "RE: ";
            // Only one leading re:/fw:/fwd: is stripped, so replying to "RE: RE: x" gives "RE: RE:
            // x" and forwarding "Re: Budget" gives "FW: Budget".
            var subject = source == null ? string.Empty
                : prefix + Regex.Replace(source.Subject ?? string.Empty, "^(re|fw|fwd):\\s*", string.Empty, RegexOptions.IgnoreCase);
            if (respond)
            {
                // Recorded so ReadOfflineDraft reports this draft as a meeting response.
                _offlineResponses.Add(id);
            }
            // A forward goes to no one yet; a reply goes to the sender, or for a message of our own
            // to its recipients.
            var to = kind == MailComposeKind.Forward || source == null ? string.Empty
                : source.IsOwn ? source.To : source.SenderName;
            // Reply all goes to everyone on the message, bar the mailbox itself.
            var everyone = string.Join("; ", new[] { to, source?.To, source?.Cc }
                .SelectMany(line => (line ?? string.Empty).Split(new[] { ';' }))
                .Select(name => name.Trim())
                .Where(name => name.Length > 0 && !string.Equals(name, "Jordan Ellis", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase));
            // With a sender "D", To "A; B" and Cc "C; a", reply all goes to "D; A; B; C": blanks
            // are dropped, and "a" is dropped as a case-insensitive repeat of "A".
            if (kind == MailComposeKind.ReplyAll && source != null)
            {
                to = everyone;
            }
            OfflineMail.Add(new MailRow
            {
                EntryId = id,
                StoreId = store,
                FolderEntryId = folder.EntryId,
                Subject = subject,
                To = to ?? string.Empty,
                When = DateTime.Now,
                IsOwn = true,
                MessageClass = "IPM.Note",
                SenderName = "Jordan Ellis",
                HasAttachments = kind == MailComposeKind.Forward && source?.HasAttachments == true
            });
            // A meeting response starts empty; anything else with an empty line, the signature and
            // the quoted original.
            var original = respond ? string.Empty : "<div class=WordSection1><p style=\"margin:0\">&nbsp;</p>"
                + OfflineSignature(store) + (source != null ? OfflineQuote(source) : string.Empty) + "</div>";
            // Splice places an empty compose part into the body, ready for the prose written
            // later.
            _offlineBodies[id] = MailComposeHtml.Splice(respond
                ? "<html><body><div class=WordSection1></div></body></html>"
                : "<html><body>" + original + "</body></html>", MailComposeHtml.ToEmail(string.Empty, null));
            // Read back so the caller gets the same shape of draft as any other read.
            return ReadOfflineDraft(id, store);
        }

        /// <summary>
        /// A row for a message known only to the offline inbox, described as far as a reply to it needs.
        /// </summary>
        private MailRow OfflineInboxRow(string entryId)
        {
            // Returns null when there is no offline inbox or it cannot describe the id.
            var sweep = OfflineInbox;
            return sweep != null && sweep.TryDescribe(entryId, out var described)
                ? new MailRow
                {
                    EntryId = entryId,
                    Subject = described.Subject,
                    SenderName = described.SenderName,
                    SenderAddress = described.SenderAddress,
                    To = "Jordan Ellis",
                    Cc = string.Join("; ", described.Others),
                    When = described.ReceivedTime,
                    Preview = described.Preview
                }
                : null;
        }

        /// <summary>
        /// The quoted original below a reply or forward, laid out the way Outlook writes it.
        /// </summary>
        private static string OfflineQuote(MailRow source)
        {
            // Every value inserted into the markup is HTML-encoded first.
            string Encode(string s) => WebUtility.HtmlEncode(s ?? string.Empty);
            return "<div id=\"divRplyFwdMsg\" style=\"border:none;border-top:solid #E1E1E1 1.0pt;padding:3.0pt 0 0 0;margin-top:12pt\">"
                + "<p style=\"margin:0\"><b>From:</b> " + Encode(source.IsOwn ? "Jordan Ellis" : source.SenderName) + "<br>"
                + "<b>Sent:</b> " + Encode(source.When.ToString("dddd, d MMMM yyyy HH:mm")) + "<br>"
                + "<b>To:</b> " + Encode(source.IsOwn ? source.To : "Jordan Ellis") + "<br>"
                + "<b>Subject:</b> " + Encode(source.Subject) + "</p></div>"
                + "<p style=\"margin:0\">" + Encode(source.Preview) + "</p>"
                + "<p style=\"margin:0\">&nbsp;</p><p style=\"margin:0\">Best,<br>"
                + Encode(source.IsOwn ? "Jordan" : source.SenderName) + "</p>";
        }

        /// <summary>
        /// The fixture body of an offline draft: with <paramref name="writtenHere"/> in the compose wrap,
        /// otherwise as Outlook would have written it.
        /// </summary>
        private static string OfflineDraftBody(MailRow row, bool writtenHere)
        {
            // The preview serves as the body prose, encoded so it can go straight into markup.
            var prose = System.Net.WebUtility.HtmlEncode(row?.Preview ?? string.Empty);
            // A quote appears only for a subject starting with "RE:", ignoring case. It is built
            // from a made-up original: To "A; B" with subject "RE: Plan" gives a sender of A, a
            // subject of "Plan" and a sent time 20 hours before the row.
            var quote = (row?.Subject ?? string.Empty).StartsWith("RE:", StringComparison.OrdinalIgnoreCase)
                ? OfflineQuote(new MailRow
                {
                    SenderName = (row.To ?? "Isla Fraser").Split(';')[0].Trim(),
                    Subject = row.Subject.Substring(3).Trim(),
                    When = row.When.AddHours(-20),
                    Preview = "Can you send over where we are on this before the end of the week?"
                })
                : string.Empty;
            // Without writtenHere, the body is Word-style markup with no compose wrap spliced in.
            if (!writtenHere)
            {
                return "<html><head><style>p.MsoNormal{margin:0cm;font-family:Calibri}</style></head><body><div class=WordSection1>" +
                    "<p class=MsoNormal><span style=\"font-family:Georgia;color:#1F497D\">" + prose + "</span></p>" +
                    "<table border=1><tr><td>Option A</td><td>Tue 4th</td></tr></table>" +
                    "<p class=MsoNormal><a name=\"_MailAutoSig\">Best,</a><br><b>Jordan Ellis</b></p>" +
                    quote + "</div></body></html>";
            }
            // The prose goes in the compose part, above the signature and the quote.
            return MailComposeHtml.Splice("<html><body><div class=WordSection1>" +
                OfflineSignature(row?.StoreId) + quote + "</div></body></html>",
                MailComposeHtml.ToEmail(prose.Length == 0 ? string.Empty : "<p>" + prose + "</p>", null));
        }

        private MailDraft ReadOfflineDraft(string entryId, string storeId)
        {
            // No row, no draft.
            var row = OfflineMail?.Find(entryId);
            if (row == null)
            {
                return null;
            }
            // The body is made once and cached, taken from the seed bodies when one exists for
            // this id and generated otherwise. Later reads and saves then work on the same html.
            if (!_offlineBodies.TryGetValue(entryId, out var html))
            {
                var fixture = OfflineSeedBodies;
                html = fixture != null && fixture.TryGetValue(entryId, out var seeded) ? seeded : OfflineDraftBody(row, true);
                _offlineBodies[entryId] = html;
            }
            // Editable only when a compose part is found; otherwise Html is empty and the whole
            // body lies in Rest.
            var compose = MailComposeHtml.ComposeOf(html);
            return new MailDraft
            {
                EntryId = entryId,
                StoreId = row.StoreId ?? storeId,
                Editable = compose != null,
                Html = compose != null ? MailComposeHtml.Clean(compose) : string.Empty,
                Rest = MailHtml.PrepareHtml(MailComposeHtml.RestOf(html), null),
                HasQuote = MailComposeHtml.HasQuote(html),
                IsMeetingResponse = _offlineResponses.Contains(entryId),
                Subject = row.Subject ?? string.Empty,
                To = SplitList(row.To),
                Cc = SplitList(row.Cc),
                Files = row.HasAttachments ? OfflineFiledContent(row).Attachments : Array.Empty<MessageAttachment>(),
                SendAt = row.DeferredUntil,
                Importance = _offlineImportance.TryGetValue(entryId, out var importance) ? importance : MailImportance.Normal
            };
        }

        private bool SaveOfflineDraft(string entryId, MailDraftChanges changes, string clean)
        {
            // False when there is no row, so nothing is stored for an unknown id.
            if (OfflineMail?.Find(entryId) == null)
            {
                return false;
            }
            if (!_offlineBodies.TryGetValue(entryId, out var html))
            {
                // ReadOfflineDraft caches the body as a side effect, which is why the dictionary
                // is read right after it.
                html = ReadOfflineDraft(entryId, null) != null ? _offlineBodies[entryId] : string.Empty;
            }
            // Only the compose part is replaced; the rest of the body stays as it was.
            _offlineBodies[entryId] = MailComposeHtml.Splice(html, MailComposeHtml.ToEmail(clean, null));
            // Importance is kept beside the body because the row has no place for it.
            _offlineImportance[entryId] = changes.Importance;
            // Tags become spaces so adjacent paragraphs do not run together: "<p>Hi</p><p>there
            // &amp; you</p>" decodes and trims to "Hi  there & you", and the collapse below makes
            // it "Hi there & you".
            var text = WebUtility.HtmlDecode(Regex.Replace(clean, "<[^>]+>", " ")).Trim();
            OfflineMail.Update(entryId, row =>
            {
                row.Subject = changes.Subject ?? string.Empty;
                row.To = string.Join("; ", changes.To ?? Array.Empty<string>());
                row.Cc = string.Join("; ", changes.Cc ?? Array.Empty<string>());
                row.Preview = Regex.Replace(text, "\\s+", " ");
                row.DeferredUntil = changes.SendAt;
                // Saving moves the draft's time to now.
                row.When = DateTime.Now;
                // Added files set HasAttachments, but this method never clears it.
                if ((changes.AddFiles?.Count ?? 0) > 0)
                {
                    row.HasAttachments = true;
                }
            });
            return true;
        }

        // Bodies the offline drafts start with, by entry id.
        private IReadOnlyDictionary<string, string> OfflineSeedBodies { get; set; }

        /// <summary>
        /// Any kind other than TentativeMeeting or AcceptMeeting, including kinds that are not
        /// meeting responses, maps to Decline.
        /// </summary>
        private static MeetingReply ReplyFor(MailComposeKind kind)
        {
            switch (kind)
            {
                case MailComposeKind.TentativeMeeting: return MeetingReply.Tentative;
                case MailComposeKind.AcceptMeeting: return MeetingReply.Accept;
                default: return MeetingReply.Decline;
            }
        }
    }
}
