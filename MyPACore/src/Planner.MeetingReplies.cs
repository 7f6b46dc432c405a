/*
 * Drafts, saves and sends answers to Outlook meeting requests, and serves the planner's read,
 * reply, attachment and meeting calls either through the Outlook bridge or, when IsOffline is set,
 * from the offline mailbox. A meeting answer is made by CreateMeetingResponseDraft, reopened by
 * ReadMeetingResponseDraft, updated by SaveMeetingResponseDraft and finished by
 * SendMeetingResponseDraft. The request's entry id, the chosen reply and the editor's HTML travel
 * between those steps as user properties on the response item. COM objects these methods obtain
 * are released in finally blocks, and UserText and SetUserText also release the property
 * collection they are handed. The offline helpers build fixed message bodies and meeting details
 * from an offline message's subject, sender and times.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using MyPA.Mail;
using MyPA.Mail.Reader;
using Exception = System.Exception;

namespace MyPA
{
    /// <summary>
    /// The planning engine: reads the mailbox and the calendar through Outlook and
    /// answers meeting requests.
    /// </summary>
    public partial class Planner
    {
        /// <summary>
        /// Starts answering a meeting request. Outlook's own Respond makes the
        /// accept, tentative or decline response; it is saved unsent, with the
        /// request's entry id and the reply kept on it as user properties so a
        /// reopen finds the text again and the send can tidy the request away.
        /// </summary>
        private MailDraft CreateMeetingResponseDraft(MailComposeKind kind, string requestEntryId, string requestStoreId)
        {
            // Typed as object because OpenItem can hand back any kind of item; it is released only
            // when it really is a COM object.
            object item = null;
            AppointmentItem appointment = null;
            MeetingItem response = null;
            try
            {
                item = OpenItem(requestEntryId, requestStoreId);
                MeetingItem request = item as MeetingItem;
                if (request == null) return null;
                // Passing true asks Outlook to add the appointment to the calendar if it is not
                // there yet, so Respond has an appointment to act on.
                appointment = request.GetAssociatedAppointment(true);
                if (appointment == null) return null;

                MeetingReply reply = ReplyFor(kind);
                OlMeetingResponse state;
                // Only Tentative and Accept get their own states; every other reply that ReplyFor
                // returns falls through to a decline.
                switch (reply)
                {
                    case MeetingReply.Tentative: state = OlMeetingResponse.olMeetingTentative; break;
                    case MeetingReply.Accept: state = OlMeetingResponse.olMeetingAccepted; break;
                    default: state = OlMeetingResponse.olMeetingDeclined; break;
                }

                // The second argument, true, runs Respond without Outlook's UI, and the third,
                // false, keeps the additional-text dialog shut; the result is an unsent
                // MeetingItem.
                response = appointment.Respond(state, true, false);
                if (response == null)
                {
                    // A null response is not treated as a failure: the meeting is answered
                    // already, and the caller simply gets no draft to edit.
                    Logger.LogInfo("The organiser asked for no responses: the meeting was answered without one.");
                    return null;
                }

                // Each call reads response.UserProperties afresh because SetUserText releases the
                // collection it is given; sharing one collection across the three calls would pass
                // a released object to the second.
                SetUserText(response.UserProperties, ResponseRequestProperty, requestEntryId);
                SetUserText(response.UserProperties, ResponseReplyProperty, reply.ToString());
                // The HTML starts empty; SaveMeetingResponseDraft fills it as the user writes, and
                // ReadMeetingResponseDraft shows whatever it holds.
                SetUserText(response.UserProperties, ComposeHtmlProperty, string.Empty);
                // Saving before reading EntryID gives the response a stored identity, which
                // ReadMailDraft then reopens in the request's store.
                response.Save();

                string entryId = response.EntryID;
                // The draft is read back from the store rather than built here, so the caller gets
                // the same shape a later reopen produces.
                return ReadMailDraft(entryId, requestStoreId);
            }
            catch (Exception ex)
            {
                // Any failure along the way, whether opening the request, responding or saving,
                // ends here with null, the same result as when the item is not a request.
                Logger.LogError(string.Format("Could not start the response to meeting request {0} ({1}).",
                    Tail(requestEntryId), kind), ex);
                return null;
            }
            finally
            {
                // Released in reverse order of acquisition; request is the same reference as item,
                // so releasing item covers it too.
                if (response != null) Marshal.ReleaseComObject(response);
                if (appointment != null) Marshal.ReleaseComObject(appointment);
                if (item != null && Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
            }
        }

        /// <summary>
        /// Puts a meeting response on the page exactly as it will read. Outlook's
        /// BODY is plain text, so the HTML editor's words travel separately - on the
        /// item, where a reopen and a send both find them. The body's plain text is
        /// kept in step as the fallback a response always carries.
        /// </summary>
        private MailDraft ReadMeetingResponseDraft(object item, string entryId, string storeId)
        {
            // The caller owns item; only the Recipients collection and each Recipient taken below
            // are released in this method.
            MeetingItem response = item as MeetingItem;
            if (response == null) return null;

            var to = new List<string>();
            Recipients recipients = null;
            try
            {
                recipients = response.Recipients;
                // Outlook collections are indexed from 1, so the loop runs from 1 to Count
                // inclusive.
                for (int i = 1; i <= recipients.Count; i++)
                {
                    Recipient recipient = null;
                    try
                    {
                        recipient = recipients[i];
                        string address = SafeGet(() => recipient.Address);
                        // An address starting "/o=" is a directory-style name rather than a mail
                        // address, so the recipient's display name is shown instead; an empty
                        // address falls back the same way.
                        if (string.IsNullOrWhiteSpace(address) || address.StartsWith("/o=", StringComparison.OrdinalIgnoreCase))
                        {
                            address = SafeGet(() => recipient.Name);
                        }
                        // A recipient with neither a usable address nor a name is left out rather
                        // than shown as blank.
                        if (!string.IsNullOrWhiteSpace(address)) to.Add(address);
                    }
                    finally
                    {
                        if (recipient != null) Marshal.ReleaseComObject(recipient);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure stops the loop but not the draft: recipients gathered so far are kept
                // and the draft still opens.
                Logger.LogVerbose("Could not read a meeting response's recipients: " + ex.Message);
            }
            finally
            {
                if (recipients != null) Marshal.ReleaseComObject(recipients);
            }

            // The HTML comes from the compose property, not from Body, because Body holds only the
            // plain-text fallback; a missing property reads as empty.
            return new MailDraft
            {
                EntryId = entryId,
                StoreId = storeId,
                Editable = true,
                Html = UserText(response.UserProperties, ComposeHtmlProperty) ?? string.Empty,
                Subject = SafeGet(() => response.Subject) ?? string.Empty,
                To = to,
                IsMeetingResponse = true
            };
        }

        /// <summary>
        /// Writes the user's edits onto the response: the subject only when it differs, the body as
        /// trimmed plain text, and the full HTML into the compose property, then saves. Returns
        /// false only when item is not a MeetingItem; an exception from Outlook is not caught here
        /// and goes on to the caller.
        /// </summary>
        private static bool SaveMeetingResponseDraft(object item, MailDraftChanges changes, string clean)
        {
            MeetingItem response = item as MeetingItem;
            if (response == null) return false;

            // Null on either side counts as empty, so a null subject against an empty one is no
            // change and causes no write.
            if (!string.Equals(SafeGet(() => response.Subject) ?? string.Empty, changes.Subject ?? string.Empty, StringComparison.Ordinal))
            {
                response.Subject = changes.Subject ?? string.Empty;
            }
            // The body gets the plain-text form of the cleaned HTML, with leading and trailing
            // whitespace trimmed.
            response.Body = MailSendChecks.PlainText(clean).Trim();
            // The formatted HTML goes into the property so a reopen shows it again; a null HTML is
            // stored as empty.
            SetUserText(response.UserProperties, ComposeHtmlProperty, clean ?? string.Empty);
            response.Save();
            return true;
        }

        /// <summary>
        /// Sends the response Outlook prepared, then deletes this mailbox's copy of
        /// the request. A decline also deletes the appointment the request placed
        /// in the calendar.
        /// </summary>
        private bool SendMeetingResponseDraft(object item, string storeId)
        {
            // The caller owns item; this method releases only the request and appointment it opens
            // itself.
            MeetingItem response = item as MeetingItem;
            if (response == null) return false;

            // Both values come from properties CreateMeetingResponseDraft stored, and they are
            // read before Send; nothing on the response is touched after it.
            string requestEntryId = UserText(response.UserProperties, ResponseRequestProperty);
            // The stored reply is the enum's name, so only an exact ordinal match with Decline's
            // name marks a decline.
            bool declined = string.Equals(UserText(response.UserProperties, ResponseReplyProperty),
                MeetingReply.Decline.ToString(), StringComparison.Ordinal);

            response.Send();

            // A response with no stored request id is still sent and reported as a success, with
            // nothing to tidy.
            if (string.IsNullOrEmpty(requestEntryId)) return true;
            object requestItem = null;
            AppointmentItem appointment = null;
            try
            {
                requestItem = OpenItem(requestEntryId, storeId);
                // The request is reopened by id in the store passed in; if it no longer opens as a
                // MeetingItem, nothing is deleted.
                if (requestItem is MeetingItem request)
                {
                    if (declined)
                    {
                        try
                        {
                            // False here means the appointment is only looked up, never added to
                            // the calendar, so a missing one gives null and nothing is deleted.
                            appointment = request.GetAssociatedAppointment(false);
                            if (appointment != null) appointment.Delete();
                        }
                        catch { }
                    }
                    // Each delete sits in its own empty catch, so a failed appointment delete does
                    // not stop the request delete.
                    try { request.Delete(); }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Tidy-up failures are only logged verbosely, because the response has already
                // gone.
                Logger.LogVerbose("The meeting request answered could not be tidied away: " + ex.Message);
            }
            finally
            {
                if (appointment != null) Marshal.ReleaseComObject(appointment);
                if (requestItem != null && Marshal.IsComObject(requestItem)) Marshal.ReleaseComObject(requestItem);
            }
            // True whenever Send returned, whatever happened to the tidy-up.
            return true;
        }

        /// <summary>
        /// Opens an item by id, runs work on it and releases it afterwards. A null item, or any
        /// exception from opening or from work, gives default(T), which is null, false or zero, and
        /// an exception is logged with Tail of the id.
        /// </summary>
        private T WithItem<T>(string entryId, string storeId, Func<object, T> work)
        {
            object item = null;
            try
            {
                item = OpenItem(entryId, storeId);
                return item == null ? default(T) : work(item);
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not work on item " + Tail(entryId) + ".", ex);
                return default(T);
            }
            finally
            {
                if (item != null && Marshal.IsComObject(item)) Marshal.ReleaseComObject(item);
            }
        }

        /// <summary>A user-property value by name, or null when it is not there.</summary>
        private static string UserText(UserProperties properties, string name)
        {
            // Any COM error gives null, like a missing property; a value that is not a string also
            // gives null through the as cast.
            UserProperty property = null;
            try
            {
                property = properties?.Find(name);
                return property?.Value as string;
            }
            catch { return null; }
            finally
            {
                if (property != null) Marshal.ReleaseComObject(property);
                // The collection passed in is released as well, so callers pass a freshly read
                // UserProperties on each call and must not use that collection afterwards.
                if (properties != null) Marshal.ReleaseComObject(properties);
            }
        }

        /// <summary>
        /// Sets a user-property value, adding it as a text property on first use.
        /// </summary>
        private static void SetUserText(UserProperties properties, string name, string value)
        {
            UserProperty property = null;
            try
            {
                // A missing property is added as text; Add's third argument, false, keeps it out
                // of the folder's fields.
                property = properties.Find(name) ?? properties.Add(name, OlUserPropertyType.olText, false);
                // Null is stored as empty, so UserText later reads back an empty string, not null.
                property.Value = value ?? string.Empty;
            }
            finally
            {
                // Released even when Find or Add throws; the exception itself goes on to the
                // caller.
                if (property != null) Marshal.ReleaseComObject(property);
                if (properties != null) Marshal.ReleaseComObject(properties);
            }
        }

        /// <summary>Opens a message's reading content by its id.</summary>
        public MessageContent ReadMessageContent(string entryId, string storeId, CancellationToken cancel)
        {
            // Offline, a message found in OfflineMail is shown from its filed row, and any other
            // id goes to ReadMessageContentOffline.
            if (IsOffline)
            {
                MailRow row = OfflineMail?.Find(entryId);
                if (row == null) return ReadMessageContentOffline(entryId, cancel);
                return OfflineFiledContent(row);
            }
            // With no Outlook bridge the result is null.
            return Outlook?.ReadMessageContent(entryId, storeId, cancel);
        }

        /// <summary>Opens a reply or forward of a message, with the original quoted, for the user to finish.</summary>
        public bool OpenReply(string entryId, string storeId, MessageReplyKind kind)
        {
            // Replies need Outlook, so offline or with no bridge the answer is false.
            if (IsOffline) return false;
            return Outlook?.OpenReply(entryId, storeId, kind) ?? false;
        }

        /// <summary>
        /// True when the loaded calendar covers [from,to] for every configured
        /// account, and there is at least one such account.
        /// </summary>
        public bool HoldsCalendarFor(DateTime from, DateTime to)
        {
            // Nothing counts as covered until the store is hydrated.
            if (!_store.IsHydrated) return false;
            bool anyAccount = false;
            foreach (PlannerAccountInfo account in GetConfiguredAccounts())
            {
                // Accounts with no entry id are skipped and do not count; for example, accounts A
                // covered and B uncovered give false at B, and a list where every entry id is
                // empty gives false.
                if (string.IsNullOrEmpty(account?.EntryId)) continue;
                anyAccount = true;
                if (!_store.AppointmentCoverageIncludes(account.EntryId, from, to)) return false;
            }
            return anyAccount;
        }

        /// <summary>
        /// Answers a meeting request through Outlook or, offline, takes the
        /// request out of the offline inbox.
        /// </summary>
        public bool RespondToMeeting(string entryId, string storeId, MeetingReply reply,
            MeetingReplyMode mode = MeetingReplyMode.Send)
        {
            if (IsOffline)
            {
                // Offline, the request must be described by the offline inbox; a missing inbox or
                // an unknown id gives false.
                OfflineSweepInbox sweep = OfflineInbox;
                OfflineSweepInbox.Described message;
                if (sweep == null || !sweep.TryDescribe(entryId, out message)) return false;
                // Editing an answer and accepting a proposal leave the request in place.
                if (mode != MeetingReplyMode.Edit
                    && reply != MeetingReply.AcceptProposal)
                {
                    // Removing the request mirrors the online send, which deletes the answered
                    // request from the mailbox.
                    sweep.Remove(new[] { entryId });
                }
                return true;
            }
            return Outlook?.RespondToMeeting(entryId, storeId, reply, mode) ?? false;
        }

        /// <summary>
        /// Proposes another time for a meeting request through Outlook. Offline it
        /// only checks that the request is there.
        /// </summary>
        public bool ProposeNewTime(string entryId, string storeId)
        {
            if (IsOffline)
            {
                OfflineSweepInbox.Described message;
                // The described message is discarded; only whether the request is found matters,
                // and a missing inbox gives false.
                return OfflineInbox?.TryDescribe(entryId, out message) ?? false;
            }
            return Outlook?.ProposeNewTime(entryId, storeId) ?? false;
        }

        /// <summary>The message's text alone - what a translation is asked for.</summary>
        public string ReadMessageText(string entryId, string storeId)
        {
            // Offline there is no message text to translate, so the result is null.
            if (IsOffline) return null;
            return Outlook?.ReadMessageText(entryId, storeId);
        }

        /// <summary>
        /// Recomputed on each read from the current temp path; SaveAttachmentForOpening and
        /// ClearOldAttachments both build on it.
        /// </summary>
        static string AttachmentFolder =>
            Path.Combine(Path.GetTempPath(), "MyPA", "Attachments");

        /// <summary>
        /// Saves one attachment into the given folder, under the given file name
        /// or its own, and returns the path that was written. Null where nothing
        /// was saved.
        /// </summary>
        public string SaveAttachmentTo(string entryId, string storeId, int position, string folder, string fileName = null)
        {
            if (IsOffline) return null;
            // The last argument is true exactly when no file name was given.
            return Outlook?.SaveAttachment(entryId, storeId, position, folder, fileName, fileName == null);
        }

        /// <summary>
        /// Saves one attachment into a fresh folder under this software's temp
        /// folder and returns the path that was written.
        /// </summary>
        public string SaveAttachmentForOpening(string entryId, string storeId, int position)
        {
            if (IsOffline) return null;
            // Old folders are swept first, so the clean-up runs every time an attachment is
            // opened.
            ClearOldAttachments();
            // A fresh GUID in "N" format, 32 hex digits without hyphens, gives each save its own
            // folder, so two attachments with the same name never collide.
            string folder = Path.Combine(AttachmentFolder, Guid.NewGuid().ToString("N"));
            return Outlook?.SaveAttachment(entryId, storeId, position, folder, null, false);
        }

        /// <summary>
        /// Removes the folders saved for opening more than a day ago. Only this
        /// software's own folder is touched - never a path the user chose.
        /// </summary>
        static void ClearOldAttachments()
        {
            try
            {
                var info = new DirectoryInfo(AttachmentFolder);
                if (!info.Exists) return;
                // Age is judged by creation time in UTC; a folder created 25 hours ago is removed,
                // one created 23 hours ago stays.
                DateTime cutoff = DateTime.UtcNow.AddDays(-1);
                foreach (DirectoryInfo child in info.GetDirectories())
                {
                    if (child.CreationTimeUtc < cutoff)
                    {
                        // Deletes the folder with everything in it; a failure for one folder
                        // leaves the others to be tried.
                        try { child.Delete(true); }
                        catch { /* a file still open; it is removed on a later run */ }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure to list the folder is only logged verbosely; opening the attachment
                // goes on.
                Logger.LogVerbose("Could not clear old saved attachments: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads an extra delay for offline reads, in milliseconds, from the
        /// MYPA_TEST_READ_DELAY_MS environment variable. Unset, unparsable, zero or negative values
        /// give 0, and anything above 10000 is capped, so "25000" gives 10000 while "250" gives
        /// 250.
        /// </summary>
        static int ReadOfflineReadDelay()
        {
            int millis;
            if (!int.TryParse(Environment.GetEnvironmentVariable("MYPA_TEST_READ_DELAY_MS"), out millis)
                || millis <= 0) return 0;
            return Math.Min(millis, 10000);
        }

        /// <summary>
        /// Appends the body kept for a known offline subject to html as Word-style paragraphs: the
        /// paragraphs, then any bullet list, then any closing line, each followed by an empty
        /// spacer paragraph. Matching is on the exact subject text; an unknown subject returns
        /// without appending anything. Only the text passes through encode, while the markup is
        /// appended as written.
        /// </summary>
        static void AppendOfflineRest(StringBuilder html, string subject, Func<string, string> encode)
        {
            string[] paragraphs;
            string[] bullets = null;
            string signature = null;
            // A null subject becomes empty, which matches no case and so takes the default return.
            switch (subject ?? string.Empty)
            {
                case "Workshop catering - numbers by Wednesday?":
                    paragraphs = new[]
                    {
                        "The venue have been good about the room change but they are firm on the catering deadline: numbers and any dietary requirements by close of play Wednesday, or we get the default sandwich platter for everyone.",
                        "On our side it is me, Liam and probably two of the engineers, which makes five. Tom said he would come for the afternoon session only - I have counted him in for lunch anyway."
                    };
                    bullets = new[] { "Who from Fernhill, and any dietary requirements", "Whether you want the room laid out as a boardroom or in cabaret style", "A rough finish time, so I can book the taxis" };
                    signature = "If I don't hear by Wednesday morning I will assume two from your side and no requirements. Looking forward to it.";
                    break;
                case "Q4 proposal - could we see a draft by Thursday?":
                    paragraphs = new[]
                    {
                        "The ops board meets on Tuesday week and I would like to table something concrete rather than another slide of intentions. A first draft by Thursday would give us the Friday to react and the weekend for you to tidy it.",
                        "Ben's numbers are attached. The Avonmouth volumes are still provisional - he expects the final figures on Friday - so please treat that line as indicative and we will update it before the board sees anything.",
                        "On scope, I think we agreed: the two distribution centres, the inbound side only, and a phased start in January. If you remember it differently, say so now rather than in the draft."
                    };
                    signature = "Thanks again for Tuesday - it was the most useful session we have had on this.";
                    break;
                case "Board paper for Tuesday - your comments on section 4":
                    paragraphs = new[]
                    {
                        "Section 4 is the data platform: where we are, what it will cost to finish, and what we lose if we stop. It is the part the board will push on, and the part I am least sure I have pitched at the right level.",
                        "Tracked changes are fine, or a note by paragraph number if that is quicker. I need the final version on Monday morning, so anything by Sunday evening works."
                    };
                    signature = "James is copied as he owns the numbers in 4.3.";
                    break;
                case "RE: Kestrel runbook - draft v2":
                    paragraphs = new[]
                    {
                        "Changes since v1: the escalation paths are filled in for every service, the on-call rota is linked rather than copied, and the rollback steps now say who signs them off.",
                        "The out-of-hours contacts for Kestrel are the gap. I have left those rows highlighted in yellow - if you know who the right people are at their end, could you fill them in, or tell me who to ask?"
                    };
                    signature = "Once those are in I think this is ready to share with their service desk.";
                    break;
                case "Two more CVs for the Senior Analyst role":
                    paragraphs = new[]
                    {
                        "Both came in after the closing date, which is why they were not in the pack on Monday, but I think they are the two strongest we have seen."
                    };
                    bullets = new[]
                    {
                        "The first has six years at a mid-sized consultancy, mostly retail clients, and is looking for something closer to the work",
                        "The second is more junior but has done exactly the data migration we are about to start"
                    };
                    signature = "No action needed if you would rather stick with Monday's shortlist - say the word and I will let them know.";
                    break;
                case "Rollout dashboard - access for the Fernhill team":
                    paragraphs = new[]
                    {
                        "The dashboard is on our side of the firewall, so access is per person rather than per company. I need full names and work email addresses, and whether each person should be able to edit the rollout dates or only see them.",
                        "Accounts take about a day to come through once I have raised the request, so if you can get me the list this week they will be ready for the kick-off."
                    };
                    // This subject has no bullets and no closing line; both stay null, and those
                    // blocks are skipped below.
                    break;
                case "FW: Consultation summary - network charging":
                    paragraphs = new[]
                    {
                        "Forwarding the summary Liam mentioned on the call. The short version is that the regulator has gone with option B, which is the one we expected, and the transition period is two years rather than the one we had planned for.",
                        "Nothing for you to do with this now. It may come up at the workshop if the Brightwater people have read it, so worth a skim beforehand."
                    };
                    break;
                case "Notes from Monday's pipeline review":
                    paragraphs = new[]
                    {
                        "Notes and actions are attached. The headlines, for anyone who does not open the attachment:"
                    };
                    bullets = new[]
                    {
                        "Brightwater phase 2 moves from 60% to 80% - contract expected before month end",
                        "Harbourside quarterly review is confirmed for the 9th",
                        "Kestrel runbook handover slips a week; Hannah has the detail",
                        "Two new leads from the conference, both early"
                    };
                    signature = "Next review is Monday, same time.";
                    break;
                case "Could you look over my first client memo?":
                    paragraphs = new[]
                    {
                        "It is the Harbourside one we talked about - two pages on the warehouse options, with a recommendation at the end. I have tried to keep it to what Rachel actually asked rather than everything I found out.",
                        "Mostly I would like to know whether the tone is right for a client and whether the recommendation is too strong for a first memo. Anything else you spot is a bonus."
                    };
                    signature = "No rush at all if today is busy - tomorrow is fine.";
                    break;
                default:
                    return;
            }

            // Every paragraph is followed by its own empty spacer paragraph.
            foreach (string paragraph in paragraphs)
            {
                html.Append("<p class=MsoNormal>").Append(encode(paragraph)).Append("<o:p></o:p></p>");
                html.Append("<p class=MsoNormal><o:p>&nbsp;</o:p></p>");
            }
            if (bullets != null)
            {
                foreach (string bullet in bullets)
                {
                    // Each bullet is drawn Word-style: a Symbol-font character in a span marked
                    // mso-list:Ignore, with an 18pt hanging indent so the text lines up past it.
                    html.Append("<p class=MsoListParagraph style=\"text-indent:-18.0pt;mso-list:l0 level1 lfo1\"")
                        .Append("><span style=\"font-family:Symbol\"><span style=\"mso-list:Ignore\">·")
                        .Append("<span style=\"font:7.0pt 'Times New Roman'\">&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;</span></span></span>")
                        .Append(encode(bullet)).Append("<o:p></o:p></p>");
                }
                // One spacer follows the whole list, not each bullet.
                html.Append("<p class=MsoNormal><o:p>&nbsp;</o:p></p>");
            }
            if (signature != null)
            {
                html.Append("<p class=MsoNormal>").Append(encode(signature)).Append("<o:p></o:p></p>");
                html.Append("<p class=MsoNormal><o:p>&nbsp;</o:p></p>");
            }
        }

        /// <summary>
        /// The timezone an offline online meeting is generated in. Null for a
        /// normal run.
        /// </summary>
        internal static string OfflineMeetingZoneId { get; set; }

        /// <summary>
        /// Builds offline reading content for a meeting message from its subject, sender,
        /// recipients and times. The subject decides the kind and any answer; a missing start is
        /// set to 10:00 on the day after the message arrived, lasting an hour unless a series gives
        /// a length. Every kind except a cancellation is treated as an online meeting, which sets
        /// its location, time zone and join text.
        /// </summary>
        private static MessageContent OfflineMeetingContent(string entryId, OfflineSweepInbox.Described message)
        {
            var kind = MeetingText.KindForSubject(message.Subject, out MeetingAnswer answer);
            // For example, a message received at 16:20 on a Tuesday with no start gives Wednesday
            // 10:00 to 11:00.
            DateTime meetingStart = message.MeetingStart
                ?? message.ReceivedTime.Date.AddDays(1).AddHours(10);
            bool online = kind != MeetingMessageKind.Cancellation;
            // For a response, the organiser is taken from the To line, since a response is sent to
            // the organiser, and only a response carries Declined as MyAnswer.
            var details = new MeetingDetails
            {
                Kind = kind,
                Response = answer,
                IsUpdate = MeetingText.IsUpdateSubject(message.Subject),
                Start = meetingStart,
                End = meetingStart.AddHours(1),
                Location = online ? "Microsoft Teams Meeting" : "Quayside House, Room 2",
                Organiser = kind == MeetingMessageKind.Response ? message.ToLine : message.SenderName,
                Required = string.Join("; ", message.Others),
                MyAnswer = kind == MeetingMessageKind.Response ? MeetingAnswer.Declined : MeetingAnswer.None,
                TimeZoneId = online ? OfflineMeetingZoneId : null
            };
            if (message.MeetingSeries != null)
            {
                details.Series = message.MeetingSeries;
                // A series with zero or negative length leaves the one-hour end in place.
                if (message.MeetingSeries.Length > TimeSpan.Zero)
                    details.End = meetingStart + message.MeetingSeries.Length;
            }
            // A counter-proposal answer proposes three to four hours after the start, so a 10:00
            // start gives 13:00 to 14:00.
            if (kind == MeetingMessageKind.Response && MeetingMailRules.IsCounterProposalSubject(message.Subject))
            {
                details.ProposesNewTime = true;
                details.ProposedStart = meetingStart.AddHours(3);
                details.ProposedEnd = meetingStart.AddHours(4);
            }
            var text = new StringBuilder();
            // The preview comes first, followed by a blank line, when there is one.
            if (!string.IsNullOrWhiteSpace(message.Preview))
            {
                text.Append(message.Preview).Append("\r\n\r\n");
            }
            // Only online requests get the joining block; responses and cancellations carry just
            // the preview.
            if (online && kind == MeetingMessageKind.Request)
            {
                text.Append("________________________________________________________________________________\r\n");
                text.Append("Microsoft Teams meeting\r\n");
                text.Append("Join on your computer, mobile app or room device\r\n");
                text.Append("Click here to join the meeting <https://teams.microsoft.com/l/meetup-join/19%3ameeting_Zm9v%40thread.v2/0?context=%7b%7d>\r\n");
                text.Append("Meeting ID: 372 114 906 55\r\nPasscode: kT9wQa\r\n");
                text.Append("Download Teams <https://www.microsoft.com/microsoft-teams/download-app> | Join on the web <https://www.microsoft.com/microsoft-teams/join-a-meeting>\r\n");
                text.Append("Learn More <https://aka.ms/JoinTeamsMeeting> | Meeting options <https://teams.microsoft.com/meetingOptions/?organizerId=1>\r\n");
            }

            return new MessageContent
            {
                EntryId = entryId,
                Subject = message.Subject,
                SenderName = message.SenderName,
                SenderAddress = message.SenderAddress,
                To = message.ToLine,
                Cc = message.CcLine,
                SentAt = message.ReceivedTime,
                Text = text.ToString(),
                Meeting = details
            };
        }

        private static bool IsSentByAProgram(string address)
        {
            if (string.IsNullOrEmpty(address)) return false;
            return address.StartsWith("noreply@", StringComparison.OrdinalIgnoreCase)
                || address.StartsWith("no-reply@", StringComparison.OrdinalIgnoreCase)
                || address.StartsWith("editor@", StringComparison.OrdinalIgnoreCase)
                || address.StartsWith("news@", StringComparison.OrdinalIgnoreCase)
                || address.StartsWith("notifications@", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Appends a complete HTML booking-confirmation mail for an offline message: header links,
        /// the subject as a heading, the preview, booking details, a button, help text and a
        /// footer. Every link and image is built from the sender's domain, and only message text
        /// passes through encode.
        /// </summary>
        private static void AppendOfflineBulkMail(StringBuilder html, OfflineSweepInbox.Described message, Func<string, string> encode)
        {
            string site = "www.example.com";
            int at = (message.SenderAddress ?? string.Empty).IndexOf('@');
            if (at >= 0 && at + 1 < message.SenderAddress.Length)
            {
                site = "www." + message.SenderAddress.Substring(at + 1);
            }
            // Each link wraps the escaped full target in a redirect URL; its separators are
            // written as &amp; because the link goes straight into an href attribute.
            Func<string, string> link = path =>
                "https://swe01.safelinks.protection.outlook.com/?url=" + Uri.EscapeDataString("https://" + site + path)
                + "&amp;data=05%7C02%7Cjordan&amp;reserved=0";

            html.Append("<html><head><style>.t{font-size:14px;font-family:Arial}</style></head><body>");
            // The preview is repeated first in a zero-size white span, the hidden text many mail
            // clients show beside the subject in a message list.
            html.Append("<span style=\"font-size:0;line-height:0;color:#ffffff\">")
                .Append(encode(message.Preview)).Append(" &zwnj;&nbsp;&zwnj;&nbsp;</span>");
            html.Append("<table role=\"presentation\" width=\"100%\" style=\"font-size:0\"><tr><td align=\"center\" class=\"t\"><table width=\"600\">");
            html.Append("<tr><td><a href=\"").Append(link("/")).Append("\"><img src=\"https://")
                .Append(site).Append("/logo.png\" width=\"160\" height=\"40\" alt=\"")
                .Append(encode(message.SenderName)).Append("\"></a></td>");
            html.Append("<td><a href=\"").Append(link("/account")).Append("\">Your account</a></td>");
            html.Append("<td><a href=\"").Append(link("/bookings")).Append("\">Your bookings</a></td>");
            html.Append("<td><a href=\"").Append(link("/help")).Append("\">Help</a></td></tr>");
            html.Append("<tr><td colspan=\"4\" style=\"font-size:22px\"><h1>")
                .Append(encode(message.Subject)).Append("</h1></td></tr>");
            html.Append("<tr><td colspan=\"4\"><p>").Append(encode(message.Preview)).Append("</p></td></tr>");
            // The date shown is the received date plus three days, written as weekday, day and
            // month name in the current culture, for example "Friday 7 March".
            html.Append("<tr><td colspan=\"4\"><p><b>Reference:</b> CW-48213</p><p><b>Date:</b> ")
                .Append(encode(message.ReceivedTime.AddDays(3).ToString("dddd d MMMM"))).Append("</p><p><b>Departs:</b> 07:30</p><p><b>Seat:</b> Coach C, 24A</p></td></tr>");
            html.Append("<tr><td colspan=\"4\"><a href=\"").Append(link("/manage/48213"))
                .Append("\" style=\"background:#0a7;color:#fff;padding:12px\">View or change this booking</a></td></tr>");
            html.Append("<tr><td colspan=\"4\"><p>You can also see it at <a href=\"")
                .Append(link("/manage/48213")).Append("\">https://").Append(site)
                .Append("/manage/48213?utm_source=email&amp;utm_campaign=confirm</a>.</p></td></tr>");
            string mailPath = site.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
                ? site.Substring(4) : site;
            html.Append("<tr><td colspan=\"4\"><p>Something not right? Write to <a href=\"mailto:help@")
                .Append(mailPath).Append("?subject=Booking%20CW-48213\">our help desk</a> and quote your reference.</p></td></tr>");
            html.Append("<tr><td colspan=\"4\"><p style=\"font-size:11px;color:#888\">This email was sent to you because you have an account with ")
                .Append(encode(message.SenderName)).Append(". Please do not reply to this message.</p>");
            html.Append("<p style=\"font-size:11px\"><a href=\"").Append(link("/unsubscribe")).Append("\">Unsubscribe</a> | <a href=\"")
                .Append(link("/privacy")).Append("\">Privacy</a> | <a href=\"").Append(link("/terms")).Append("\">Terms</a></p>");
            html.Append("<p style=\"font-size:11px\">&copy; ").Append(encode(message.SenderName)).Append(" Ltd. Registered in England.</p></td></tr>");
            // Closes both tables, then ends the body with a 1×1 image from the same site.
            html.Append("</table></td></tr></table><img src=\"https://")
                .Append(site).Append("/o.gif\" width=\"1\" height=\"1\"></body></html>");
        }
    }
}
