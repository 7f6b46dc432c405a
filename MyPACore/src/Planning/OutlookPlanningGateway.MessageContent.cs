using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using Microsoft.Office.Interop.Outlook;

using Exception = System.Exception;
using MeetingText = MyPA.Mail.Reader.MeetingText;
using MessageContent = MyPA.Mail.Reader.MessageContent;
using MeetingDetails = MyPA.Mail.Reader.MeetingDetails;
using MeetingRecurrence = MyPA.Mail.Reader.MeetingRecurrence;
using MeetingAnswer = MyPA.Mail.Reader.MeetingAnswer;
using MeetingMessageKind = MyPA.Mail.Reader.MeetingMessageKind;
using MeetingRepeat = MyPA.Mail.Reader.MeetingRepeat;
using MeetingReply = MyPA.Mail.Reader.MeetingReply;
using MeetingReplyMode = MyPA.Mail.Reader.MeetingReplyMode;
using Thread = System.Threading.Thread;

namespace MyPA.Planning
{
    /// <summary>
    /// What the planning page asks of Outlook: search filters, the reading pane's messages and meetings, answers to
    /// meetings, the rooms of the address books and free/busy times.
    /// </summary>
    public sealed partial class OutlookPlanningGateway : IBlockCommitTarget
    {
        #region Find a message again
        /// <summary>The DASL filter for a mail query; the date clauses only when they are asked for.</summary>
        internal static string BuildSearchFilter(MyPA.Mail.MailQuery query, MyPA.Mail.MailFolderKind kind,
                                                 DateTime now, bool includeDates, bool indexed = false)
        {
            var clauses = new List<string>();

            if (query.HasPerson)
            {
                // A role other than From or To matches the person on either side.
                var side = query.PersonRole == Mail.MailPersonRole.From ? PersonMatch.Sender
                         : query.PersonRole == Mail.MailPersonRole.To ? PersonMatch.Recipients
                         : PersonMatch.Either;
                clauses.Add("(" + BuildPersonTerms(query.PersonAddresses, query.PersonName, side) + ")");
            }

            // Subject, body, sender name and the To line. One clause per word, each matching any of these properties.
            var properties = new[]
            {
                "http://schemas.microsoft.com/mapi/proptag/0x0037001F", // PR_SUBJECT
                "http://schemas.microsoft.com/mapi/proptag/0x1000001F", // PR_BODY
                "http://schemas.microsoft.com/mapi/proptag/0x0C1A001F", // PR_SENDER_NAME
                "http://schemas.microsoft.com/mapi/proptag/0x0E04001F"  // PR_DISPLAY_TO
            };

            foreach (var term in query.WordList)
            {
                // Percent signs come out of the word, so a word cannot put its own wildcards into
                // the LIKE pattern. Only the "%" is taken out here; quoting is left to Quote.
                var clean = term.Replace("%", string.Empty);

                // With the index, ci_phrasematch; otherwise a LIKE around the word.
                clauses.Add("(" + string.Join(" OR ", properties.Select(p => indexed
                    ? "\"" + p + "\" ci_phrasematch " + Quote(clean)
                    : "\"" + p + "\" LIKE " + Quote("%" + clean + "%"))) + ")");
            }

            if (query.HasAttachment)
                clauses.Add("\"http://schemas.microsoft.com/mapi/proptag/0x0E1B000B\" = 1"); // PR_HASATTACH
            if (query.Unread)
                clauses.Add("\"urn:schemas:httpmail:read\" = 0");
            if (query.OnBoard)
                clauses.Add("\"http://schemas.microsoft.com/mapi/proptag/0x10900003\" = 2"); // PR_FLAG_STATUS: flagged

            if (!string.IsNullOrWhiteSpace(query.Category))
                clauses.Add("\"urn:schemas-microsoft-com:office:office#Keywords\" LIKE " + Quote("%" + query.Category.Trim() + "%"));

            if (includeDates)
            {
                // Sent mail is dated by its submit time, drafts and outbox items by their last
                // change, and everything else by its delivery time. Outside these folders, the
                // delivery time may not be set.
                var dateProperty = (kind == Mail.MailFolderKind.Sent)
                    ? "http://schemas.microsoft.com/mapi/proptag/0x00390040"   // PR_CLIENT_SUBMIT_TIME
                    : (kind == Mail.MailFolderKind.Drafts || kind == Mail.MailFolderKind.Outbox)
                        ? MailLastModified
                        : "http://schemas.microsoft.com/mapi/proptag/0x0E060040"; // PR_MESSAGE_DELIVERY_TIME
                var (after, before) = query.Range(now);
                // The bounds are widened by a minute on each side, so a message stamped right on
                // the boundary still falls inside the range.
                if (after != null) clauses.Add("\"" + dateProperty + "\" >= " + Quote(JetDate(after.Value.ToUniversalTime().AddMinutes(-1))));
                if (before != null) clauses.Add("\"" + dateProperty + "\" <= " + Quote(JetDate(before.Value.ToUniversalTime().AddMinutes(1))));
            }

            // With no clauses, the filter still has to match every item, so it is built as a
            // subject that is either null or not null; an empty "@SQL=" would not give a valid
            // filter.
            return clauses.Count == 0
                ? "@SQL=\"http://schemas.microsoft.com/mapi/proptag/0x0037001F\" IS NOT NULL OR \"http://schemas.microsoft.com/mapi/proptag/0x0037001F\" IS NULL"
                : "@SQL=" + string.Join(" AND ", clauses);
        }

        /// <summary>
        /// The subject, addresses, date, body and attachments of the selected message, for the reading pane; a meeting message
        /// goes through <see cref="ReadMeetingContent"/>. Null when cancelled, when the message is gone or cannot be read.
        /// </summary>
        public MyPA.Mail.Reader.MessageContent ReadMessageContent(string entryId, string storeId, CancellationToken cancel)
        {
            if (string.IsNullOrEmpty(entryId) || _outlook == null) return null;
            if (cancel.IsCancellationRequested) return null;

            // Session inside the try: it can throw too (profile locked, Outlook busy).
            NameSpace session = null;
            object item = null;

            try
            {
                session = _outlook.Session;

                item = string.IsNullOrEmpty(storeId)
                    ? session.GetItemFromID(entryId)
                    : session.GetItemFromID(entryId, storeId);

                // A meeting message is read on a separate path that also returns the calendar
                // details; ReadMeetingContent owns its own COM objects, but the meeting itself is
                // released in this method's finally.
                if (item is MeetingItem meeting) return ReadMeetingContent(meeting, entryId, storeId, cancel);
                // Other kinds of item, such as reports or posts, are not shown in the pane.
                if (!(item is MailItem message)) return null;

                // Checked between the calls that are each slow.
                if (cancel.IsCancellationRequested) return null;

                var content = new MessageContent { EntryId = entryId, StoreId = storeId };

                // One round trip for the five strings.
                var scalars = ReadStrings(message, new[]
                {
                    "http://schemas.microsoft.com/mapi/proptag/0x0037001F", // PR_SUBJECT
                    "http://schemas.microsoft.com/mapi/proptag/0x0C1A001F", // PR_SENDER_NAME
                    "http://schemas.microsoft.com/mapi/proptag/0x5D01001F", // PR_SENDER_SMTP_ADDRESS
                    "http://schemas.microsoft.com/mapi/proptag/0x0E04001F", // PR_DISPLAY_TO
                    "http://schemas.microsoft.com/mapi/proptag/0x0E03001F"  // PR_DISPLAY_CC
                });

                content.Subject = scalars[0];
                content.SenderName = scalars[1];
                content.SenderAddress = scalars[2];
                content.To = scalars[3];
                content.Cc = scalars[4];

                try { content.SentAt = message.ReceivedTime; } catch { /* unavailable; the mail list has the date */ }

                if (cancel.IsCancellationRequested) return null;

                // Plain text as it is; otherwise the HTML body, and the plain body when there is no HTML.
                bool plain = false;
                try { plain = message.BodyFormat == OlBodyFormat.olFormatPlain; } catch { }
                if (plain)
                {
                    try { content.Text = message.Body; } catch { /* no body */ }
                }
                else
                {
                    try { content.Html = message.HTMLBody; } catch { /* no HTML body */ }
                    if (string.IsNullOrWhiteSpace(content.Html))
                        try { content.Text = message.Body; } catch { }
                }

                if (cancel.IsCancellationRequested) return null;
                Attachments mailAttachments = null;
                try { mailAttachments = message.Attachments; } catch { }
                // The HTML is passed along, presumably so attachments referenced from the body can
                // be told apart; a null attachments collection is handed on as it is.
                content.Attachments = ReadAttachments(mailAttachments, content.Html, cancel);

                return cancel.IsCancellationRequested ? null : content;
            }
            catch (Exception ex) when (IsItemGone(ex))
            {
                // The message is no longer in the store.
                return null;
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not read message " + Tail(entryId) + " for the reading pane.", ex);
                return null;
            }
            finally
            {
                // The item can be a non-COM value or null, so it is checked before it is released.
                if (item is object o && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
                if (session != null)
                    Marshal.ReleaseComObject(session);
            }
        }

        /// <summary>A message stored as a meeting object: its text, where and when, and the reply already chosen.</summary>
        private MessageContent ReadMeetingContent(MeetingItem meeting, string entryId, string storeId, CancellationToken cancel)
        {
            var content = new MessageContent { EntryId = entryId, StoreId = storeId };
            var scalars = ReadStrings(meeting, new[]
            {
                "http://schemas.microsoft.com/mapi/proptag/0x0037001F", // PR_SUBJECT
                "http://schemas.microsoft.com/mapi/proptag/0x0C1A001F", // PR_SENDER_NAME
                "http://schemas.microsoft.com/mapi/proptag/0x5D01001F", // PR_SENDER_SMTP_ADDRESS
                "http://schemas.microsoft.com/mapi/proptag/0x0E04001F", // PR_DISPLAY_TO
                "http://schemas.microsoft.com/mapi/proptag/0x0E03001F"  // PR_DISPLAY_CC
            });
            content.Subject = scalars[0];
            content.SenderName = scalars[1];
            content.SenderAddress = scalars[2];
            content.To = scalars[3];
            content.Cc = scalars[4];
            try { content.SentAt = meeting.ReceivedTime; } catch { }

            string messageClass = null;
            try { messageClass = meeting.MessageClass; } catch { }

            var details = new MeetingDetails
            {
                Kind = MeetingText.KindFor(messageClass) ?? default,
                Response = MeetingText.ResponseFor(messageClass),
                IsUpdate = MeetingText.IsUpdateSubject(content.Subject),

                // From the subject; for a response the MAPI property read below has the last word when it is there.
                ProposesNewTime = MeetingMailRules.IsCounterProposalSubject(content.Subject),
            };

            // Only a response can carry a counter-proposal's MAPI properties.
            if (details.Kind == MeetingMessageKind.Response)
                ReadProposedTime(meeting, details);

            if (cancel.IsCancellationRequested) return null;

            // The associated calendar item, when there is one: then the date, the recurrence and the attendees can be read.
            AppointmentItem appointment = null;
            RecurrencePattern pattern = null;
            try
            {
                // False, so reading never creates a calendar item; an invitation already deleted
                // from the calendar just yields no details.
                appointment = meeting.GetAssociatedAppointment(false);
                if (appointment != null)
                {
                    try { details.Start = appointment.Start; } catch { }
                    try { details.End = appointment.End; } catch { }
                    try { details.AllDay = appointment.AllDayEvent; } catch { }
                    // The zone is read through a helper that handles its own failures, which is
                    // why it has no try here.
                    details.TimeZoneId = StartZoneOf(appointment);
                    try { details.Location = appointment.Location; } catch { }
                    try { details.Organiser = appointment.Organizer; } catch { }
                    try { details.Required = appointment.RequiredAttendees; } catch { }
                    try { details.Optional = appointment.OptionalAttendees; } catch { }

                    try
                    {
                        switch (appointment.ResponseStatus)
                        {
                            case OlResponseStatus.olResponseAccepted: details.MyAnswer = MeetingAnswer.Accepted; break;
                            case OlResponseStatus.olResponseTentative: details.MyAnswer = MeetingAnswer.Tentative; break;
                            case OlResponseStatus.olResponseDeclined: details.MyAnswer = MeetingAnswer.Declined; break;
                            case OlResponseStatus.olResponseOrganized: details.MyAnswer = MeetingAnswer.Organiser; break;
                            default: details.MyAnswer = MeetingAnswer.None; break;
                        }
                    }
                    catch { }

                    try
                    {
                        var state = appointment.RecurrenceState;
                        // Only the series master has a pattern to read. Occurrences and exceptions
                        // are only flagged, because calling GetRecurrencePattern on them would
                        // describe the whole series and not the single meeting.
                        if (state == OlRecurrenceState.olApptMaster)
                        {
                            pattern = appointment.GetRecurrencePattern();
                            details.Series = ReadRecurrence(pattern);
                        }
                        else if (state == OlRecurrenceState.olApptOccurrence || state == OlRecurrenceState.olApptException)
                        {
                            details.IsOccurrence = true;
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not read the meeting behind message " + Tail(entryId) + ": " + ex.Message);
            }
            finally
            {
                // The pattern first: it was taken from the appointment.
                if (pattern != null) Marshal.ReleaseComObject(pattern);
                if (appointment != null) Marshal.ReleaseComObject(appointment);
            }

            // The meeting's own body.
            if (cancel.IsCancellationRequested) return null;
            try { content.Text = meeting.Body; } catch { }

            content.Meeting = details;

            Attachments meetingAttachments = null;
            try { meetingAttachments = meeting.Attachments; } catch { }
            content.Attachments = ReadAttachments(meetingAttachments, null, cancel);

            return cancel.IsCancellationRequested ? null : content;
        }

        /// <summary>What a counter-proposal's mail says the organiser should change the meeting to. Rejected sentinels and
        /// implausible times mean there is no proposal.</summary>
        private static void ReadProposedTime(MeetingItem meeting, MeetingDetails details)
        {
            PropertyAccessor accessor = null;
            object[] values;

            try
            {
                accessor = meeting.PropertyAccessor;
                values = accessor?.GetProperties(new[] { CounterProposal, ProposedStart, ProposedEnd }) as object[];
                if (values == null || values.Length < 3) return;

                // The MAPI flag, when it is present, replaces the guess taken from the subject;
                // when it is false, no proposed time is read at all.
                if (values[0] is bool b) details.ProposesNewTime = b;
                if (!details.ProposesNewTime) return;

                // The start is only taken when it falls after 1990 and before NameScanLimit.
                // Placeholder dates are rejected this way and leave ProposedStart null, which
                // RespondToMeeting reads as no proposal.
                if (values[1] is DateTime start && start.Year > 1990 && start.Year < NameScanLimit) // rejects 1899/1601 sentinels
                {
                    // The proposed times are read as UTC and turned into local time for display.
                    // An end is only kept when it falls after the start.
                    details.ProposedStart = DateTime.SpecifyKind(start, DateTimeKind.Utc).ToLocalTime();
                    if (values[2] is DateTime end && end > start)
                        details.ProposedEnd = DateTime.SpecifyKind(end, DateTimeKind.Utc).ToLocalTime();
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not read the time a meeting response proposes: " + ex.Message);
            }
            finally
            {
                if (accessor != null) Marshal.ReleaseComObject(accessor);
            }
        }

        /// <summary>What a recurring meeting's series looks like, read while the appointment is open.</summary>
        internal static MeetingRecurrence ReadRecurrence(RecurrencePattern pattern)
        {
            if (pattern == null) return null;

            var recurrence = new MeetingRecurrence();
            OlRecurrenceType type;
            try { type = pattern.RecurrenceType; } catch { return null; }

            switch (type)
            {
                case OlRecurrenceType.olRecursDaily: recurrence.Repeat = MeetingRepeat.Daily; break;
                case OlRecurrenceType.olRecursWeekly: recurrence.Repeat = MeetingRepeat.Weekly; break;
                case OlRecurrenceType.olRecursMonthly: recurrence.Repeat = MeetingRepeat.Monthly; break;
                case OlRecurrenceType.olRecursMonthNth: recurrence.Repeat = MeetingRepeat.MonthlyNth; break;
                case OlRecurrenceType.olRecursYearly: recurrence.Repeat = MeetingRepeat.Yearly; break;
                case OlRecurrenceType.olRecursYearNth: recurrence.Repeat = MeetingRepeat.YearlyNth; break;
                default: return null;
            }

            // The two yearly kinds store their interval in months.
            bool yearly = recurrence.Repeat == MeetingRepeat.Yearly || recurrence.Repeat == MeetingRepeat.YearlyNth;
            bool nth = recurrence.Repeat == MeetingRepeat.MonthlyNth || recurrence.Repeat == MeetingRepeat.YearlyNth;

            int interval = 1;
            try { interval = Math.Max(1, pattern.Interval); } catch { }
            // The yearly kinds report their interval in months, so 12 becomes a yearly interval of
            // 1 and 24 becomes 2. Anything under 12 is raised to 1, never to 0.
            recurrence.Interval = yearly ? Math.Max(1, interval / 12) : interval;

            if (recurrence.Repeat == MeetingRepeat.Weekly || nth) try { recurrence.DayMask = (int)pattern.DayOfWeekMask; } catch { }
            if (recurrence.Repeat == MeetingRepeat.Monthly || recurrence.Repeat == MeetingRepeat.Yearly)
                try { recurrence.DayOfMonth = pattern.DayOfMonth; } catch { }
            if (nth) try { recurrence.Instance = pattern.Instance; } catch { }
            if (yearly) try { recurrence.MonthOfYear = pattern.MonthOfYear; } catch { }

            // Without a start date, the pattern is of no use, so the whole recurrence is dropped.
            try { recurrence.FirstDate = pattern.PatternStartDate.Date; }
            catch { return null; } // no start, no series
            try { recurrence.StartTime = pattern.StartTime.TimeOfDay; } catch { }
            try { recurrence.Length = TimeSpan.FromMinutes(Math.Max(0, pattern.Duration)); } catch { }

            try
            {
                // Both the end date and the count are read only for a bounded series; an endless
                // one leaves them unset.
                if (!pattern.NoEndDate)
                {
                    recurrence.LastDate = pattern.PatternEndDate.Date;
                    recurrence.Count = pattern.Occurrences;
                }
            }
            catch { }

            return recurrence;
        }

        /// <summary>Answers the meeting behind the selected message - or, in <see cref="MeetingReplyMode.Edit"/>, opens the
        /// response for the user to change before sending it from Outlook.
        /// <para><see cref="MeetingReply.RemoveFromCalendar"/> deletes the invitation together with its calendar entry;
        /// <see cref="MeetingReply.AcceptProposal"/> moves the appointment to the time a counter-proposal asks for and opens it
        /// for the check before anything is sent.</para></summary>
        public bool RespondToMeeting(string entryId, string storeId, MeetingReply reply, MeetingReplyMode mode = MeetingReplyMode.Send)
        {
            if (string.IsNullOrEmpty(entryId) || _outlook == null) return false;

            NameSpace session = null;
            object item = null;
            AppointmentItem appointment = null;
            MeetingItem response = null;

            try
            {
                session = _outlook.Session;
                item = string.IsNullOrEmpty(storeId)
                    ? session.GetItemFromID(entryId)
                    : session.GetItemFromID(entryId, storeId);

                if (!(item is MeetingItem meeting)) return false;

                if (reply == MeetingReply.RemoveFromCalendar)
                {
                    // The calendar entry, when there is one, goes together with the invitation.
                    try { appointment = meeting.GetAssociatedAppointment(false); } catch { /* none found locally */ }
                    // The appointment is deleted before the invitation, while the meeting still
                    // links to it.
                    if (appointment != null) appointment.Delete();
                    meeting.Delete();
                    return true;
                }

                if (reply == MeetingReply.AcceptProposal)
                {
                    var details = new MeetingDetails();
                    ReadProposedTime(meeting, details);
                    if (details.ProposedStart == null) return false;

                    // The appointment itself takes the proposed time.
                    appointment = meeting.GetAssociatedAppointment(false);
                    if (appointment == null) return false;

                    // Only a single appointment is moved. For a recurring one, moving the master
                    // here would shift the whole series.
                    if (appointment.RecurrenceState == OlRecurrenceState.olApptNotRecurring)
                    {
                        var length = appointment.End - appointment.Start;
                        appointment.Start = details.ProposedStart.Value;
                        // When the proposal gives no end, the meeting keeps its old length: a
                        // one-hour meeting proposed for 14:00 ends at 15:00.
                        appointment.End = details.ProposedEnd ?? details.ProposedStart.Value.Add(length);
                    }
                    // A recurring appointment keeps its own times. Either way the window opens for the check before anything
                    // is sent.
                    appointment.Display(false);
                    return true;
                }

                // True here, unlike the other two paths, so the calendar item is created when it
                // is missing; Respond needs one to act on.
                appointment = meeting.GetAssociatedAppointment(true);
                if (appointment == null) return false;

                var response_type = reply == MeetingReply.Accept ? OlMeetingResponse.olMeetingAccepted
                                  : reply == MeetingReply.Tentative ? OlMeetingResponse.olMeetingTentative
                                  : OlMeetingResponse.olMeetingDeclined;

                if (mode == MeetingReplyMode.Edit)
                {
                    // With its dialog, for the user to change before sending.
                    response = appointment.Respond(response_type, false, false);
                    return true;
                }
                else
                {
                    // Without a dialog.
                    response = appointment.Respond(response_type, true, false);
                }

                // The response is built; Send puts it on its way.
                if (mode == MeetingReplyMode.Send && response != null)
                    response.Send();

                // A declined meeting leaves the calendar.
                if (reply == MeetingReply.Decline)
                {
                    try
                    {
                        appointment.Delete();
                    }
                    catch { }
                }

                // The invitation is removed once it has been answered, so it does not remain in
                // the folder. A failure here does not turn the answer into a failure.
                try { meeting.Delete(); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not answer the meeting in message " + Tail(entryId) + " (" + reply + ").", ex);
                return false;
            }
            finally
            {
                if (response != null) Marshal.ReleaseComObject(response);
                if (appointment != null) Marshal.ReleaseComObject(appointment);
                if (item is object o && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
                if (session != null)
                    Marshal.ReleaseComObject(session);
            }
        }

        /// <summary>Every room the account's address lists hold, deduplicated by address and ordered by name.
        /// <para>The global address list is skipped; the other lists are taken when their name marks them as rooms
        /// (<see cref="IsRoomsListName"/>). At most <c>MailBlockRows</c> rooms are read; entries without a name or an address,
        /// and entries that cannot be read, are skipped.</para></summary>
        public IReadOnlyList<MeetingRoom> ReadRooms(string accountEntryId)
        {
            if (_outlook == null) return Array.Empty<MeetingRoom>();

            var rooms = new List<MeetingRoom>();
            var lists_read = new List<string>();

            NameSpace session = null;
            AddressLists lists = null;

            try
            {
                session = _outlook.Session;
                lists = session.AddressLists;

                for (int i = 1; i <= lists.Count; i++)
                {
                    AddressList list = null;

                    try
                    {
                        list = lists[i];
                        var name = list.Name ?? string.Empty;
                        var type = list.AddressListType;
                        lists_read.Add(name + " (" + type + ")");
                        // The global list holds everyone, so it is never scanned for rooms, even
                        // when its name contains a word for room.
                        if (type == OlAddressListType.olExchangeGlobalAddressList) continue;
                        if (!IsRoomsListName(name)) continue;

                        AddressEntries entries = null;
                        try
                        {
                            entries = list.AddressEntries;
                            var total = entries.Count;
                            // The cap is shared across all lists, so once MailBlockRows rooms have
                            // been read, any later lists add nothing more.
                            for (int n = 1; n <= total && rooms.Count < MailBlockRows; n++)
                            {
                                AddressEntry entry = null;
                                ExchangeUser user = null;

                                try
                                {
                                    entry = entries[n];

                                    string address = null;
                                    try
                                    {
                                        user = entry.GetExchangeUser();
                                        address = user?.PrimarySmtpAddress;
                                    }
                                    catch { }
                                    // When there is no Exchange user or no SMTP address, the
                                    // entry's own address, which may be in another format, is used
                                    // instead.
                                    if (string.IsNullOrEmpty(address)) address = entry.Address;

                                    if (!string.IsNullOrEmpty(entry.Name) && !string.IsNullOrEmpty(address))
                                        rooms.Add(new MeetingRoom(entry.Name, address));
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogVerbose("A room could not be read: " + ex.Message);
                                }
                                finally
                                {
                                    if (user != null) Marshal.ReleaseComObject(user);
                                    if (entry != null) Marshal.ReleaseComObject(entry);
                                }
                            }
                        }
                        finally
                        {
                            if (entries != null) Marshal.ReleaseComObject(entries);
                        }
                    }
                    finally
                    {
                        if (list != null) Marshal.ReleaseComObject(list);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not read the rooms from the address book.", ex);
            }
            finally
            {
                if (lists != null) Marshal.ReleaseComObject(lists);
                if (session != null) Marshal.ReleaseComObject(session);
            }

            Logger.LogInfo($"Rooms: {rooms.Count} found; address lists: {(lists_read.Count == 0 ? "none" : string.Join(", ", lists_read))}.");

            // The same room can appear in several lists. The first entry found for an address
            // wins, and addresses are compared without regard to case.
            return rooms
                .GroupBy(r => r.Address, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>Whether an address list's name marks it as a list of rooms, by a word for room in English, German, French,
        /// Spanish, Italian, Dutch or the Scandinavian languages. Names of room lists themselves are not taken.</summary>
        internal static bool IsRoomsListName(string name)
        {
            var lower = (name ?? string.Empty).ToLowerInvariant();
            if (lower.Length == 0) return false;

            // Room lists, not rooms.
            foreach (var exclusion in new[] { "room list", "raumlist", "liste de salle", "listas de sala", "elenchi di sale" })
                if (lower.Contains(exclusion)) return false;

            // A word for room, matched as a whole word of the name, or as the end of a joined word
            // in the languages that join them ("Besprechungsräume").
            var words = new string(lower.Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray())
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var term in new[] { "room", "rooms", "raum", "räume", "ruimte", "ruimten", "ruimtes", "lokale", "lokaler" })
                if (words.Any(word => word.EndsWith(term, StringComparison.Ordinal))) return true;
            foreach (var term in new[] { "salle", "salles", "sala", "salas", "sale", "rum" })
                if (words.Contains(term)) return true;

            return false;
        }

        /// <summary>Free/busy for one address, from the day on, in 15-minute slots. Null when the address does not resolve or
        /// nothing is known about it.</summary>
        public AvailabilityMap ReadFreeBusy(string address, DateTime from)
        {
            if (string.IsNullOrEmpty(address) || _outlook == null) return null;

            NameSpace session = null;
            Recipient candidate = null;

            try
            {
                session = _outlook.Session;
                candidate = session.CreateRecipient(address);
                // Addresses that do not resolve give null rather than a map of empty time.
                if (!candidate.Resolve()) return null;

                // The third argument asks for the complete format, in which each character codes
                // the state of one 15-minute slot starting at midnight of that day.
                var raw = candidate.FreeBusy(from.Date, 15, true) ?? string.Empty;
                // A string made only of '?' or blanks carries no information, so it is treated the
                // same as no answer.
                if (raw.Length == 0 || raw.All(c => c == '?' || c == ' ')) return null;

                return AvailabilityMap.FromFreeBusy(raw, from.Date, 15);
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Free/busy could not be read for " + address + ": " + ex.Message);
                return null;
            }
            finally
            {
                if (candidate != null) Marshal.ReleaseComObject(candidate);
                if (session != null) Marshal.ReleaseComObject(session);
            }
        }
        #endregion
    }
}
