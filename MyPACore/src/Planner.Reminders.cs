/*
 * Builds offline message content, decides which fired Outlook reminders this planner should
 * handle, and assembles planned calendar blocks from task slots. Offline reads turn an inbox row
 * description into Word-style HTML plus an attachment list. Reminder handling resolves the
 * reminder's store against the configured accounts, memoising store answers per account list, then
 * enriches the subject from the held calendar snapshot. Block assembly works on a DayPlanState
 * passed by ref: slots accumulate into pending fields, FlushPendingBlock hands the block to the
 * run and mirrors it onto the internal record, and ResetPendingBlock clears every pending field
 * for the next block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using MyPA.Mail.Reader;
using MyPA.Planning;
using MyPA.Reminders;

namespace MyPA
{
    public partial class Planner
    {
        /// <summary>
        /// Outlook represents an unset date as 1 January 4501, so a date equal to this one means
        /// "no date".
        /// </summary>
        private static readonly DateTime OutlookNoDate = new DateTime(4501, 1, 1);
        private static readonly TimeSpan CategoryCacheDuration = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Matches an http or https address up to the first whitespace, angle bracket or quote, so
        /// a link inside HTML attributes or markup stops at its delimiter.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex HyperlinkRegex =
            new System.Text.RegularExpressions.Regex(
                @"https?://[^\s<>""']+",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        private static readonly TimeSpan FreeBusyKeepFor = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Returns null when there is no offline inbox, the entry id is unknown to it, or the read
        /// is cancelled during the delay; otherwise every row field written into HTML passes
        /// through HtmlEncode first.
        /// </summary>
        private MessageContent ReadMessageContentOffline(string entryId, CancellationToken cancel)
        {
            var inbox = OfflineInbox;
            if (inbox == null || !inbox.TryDescribe(entryId, out var row))
                return null;

            // Simulates the latency of a real store. Cancellable, so a newer selection
            // does not have to wait out an in-flight read.
            var readDelay = OfflineReadDelay;
            // WaitOne returns true only when the token is signalled, so a cancelled read returns
            // null at once; an uncancelled one waits out the full delay and carries on.
            if (readDelay > 0 && cancel.WaitHandle.WaitOne(readDelay))
                return null;

            // Meeting rows take their own content path and never reach the mail markup below.
            if (row.IsMeeting)
                return OfflineMeetingContent(entryId, row);

            Func<string, string> enc = text => WebUtility.HtmlEncode(text ?? string.Empty);
            var html = new System.Text.StringBuilder();

            // Mail from a program gets bulk-mail markup and at most one attachment, and returns
            // before the personal-message layout is built.
            if (IsSentByAProgram(row.SenderAddress))
            {
                AppendOfflineBulkMail(html, row, enc);
                return new MessageContent
                {
                    EntryId = entryId,
                    Subject = row.Subject,
                    SenderName = row.SenderName,
                    SenderAddress = row.SenderAddress,
                    To = row.ToLine,
                    Cc = row.CcLine,
                    SentAt = row.ReceivedTime,
                    Html = html.ToString(),
                    Attachments = row.HasAttachments
                        ? new[] { new MessageAttachment(1, "e-ticket.pdf", 48128L) }
                        : Array.Empty<MessageAttachment>()
                };
            }

            // The personal layout is preview text, a blank paragraph, the rest of the body, a
            // signature with the sender's name, and a small confidentiality footer, in that order.
            html.Append(
                "<html><head><style>p.MsoNormal{margin:0cm;font-family:Calibri}</style></head>" +
                "<body><div class=WordSection1>");
            html.Append("<p class=MsoNormal><span style=\"color:#1F497D\">")
                .Append(enc(row.Preview)).Append("<o:p></o:p></span></p>");
            html.Append("<p class=MsoNormal><o:p>&nbsp;</o:p></p>");

            AppendOfflineRest(html, row.Subject, enc);

            html.Append("<p class=MsoNormal><span style=\"mso-bookmark:_MailAutoSig\">Kind regards,</span></p>");
            html.Append("<p class=MsoNormal><span style=\"mso-bookmark:_MailAutoSig\"><b>")
                .Append(enc(row.SenderName)).Append("</b></span></p>");
            html.Append("<p class=MsoNormal><span style=\"font-size:7.0pt;color:gray\">This email " +
                        "and any attachments are confidential and intended for the addressee only." +
                        "</span></p>");

            // Thread rows carry an inline quoted earlier message, below a separator line.
            var subject = row.Subject ?? string.Empty;
            // For a subject like "RE: Budget", the quoted block swaps roles: its From is this
            // row's To line and its To is this row's sender, because the earlier message went the
            // other way. Its Sent time is 20 hours before receipt, so a row received at 10:00
            // quotes 14:00 the day before. Substring(3) drops the "RE:" the check above
            // guarantees.
            if (subject.StartsWith("RE:", StringComparison.OrdinalIgnoreCase))
            {
                html.Append("<div style=\"border:none;border-top:solid #E1E1E1 1.0pt;padding:3.0pt 0cm 0cm 0cm\">");
                html.Append("<p class=MsoNormal><b>From:</b> ").Append(enc(row.ToLine))
                    .Append("<br><b>Sent:</b> ").Append(enc(row.ReceivedTime.AddHours(-20).ToString("dd MMMM yyyy HH:mm")))
                    .Append("<br><b>To:</b> ").Append(enc(row.SenderName))
                    .Append("<br><b>Subject:</b> ").Append(enc(subject.Substring(3).Trim()))
                    .Append("</p></div>");
                html.Append("<p class=MsoNormal>Thanks - could you send over the latest when you have it?</p>");
            }
            html.Append("</div></body></html>");

            return new MessageContent
            {
                EntryId = entryId,
                Subject = row.Subject,
                SenderName = row.SenderName,
                SenderAddress = row.SenderAddress,
                To = row.ToLine,
                Cc = row.CcLine,
                SentAt = row.ReceivedTime,
                Html = html.ToString(),
                Attachments = row.HasAttachments
                    ? new[] { new MessageAttachment(1, "Kestrel runbook v2.docx", 86016L),
                              new MessageAttachment(2, "Escalation contacts.xlsx", 31744L) }
                    : Array.Empty<MessageAttachment>()
            };
        }

        /// <summary>
        /// Minutes to keep free before a meeting for travel. Anything not in person, held at the
        /// office, or all day gets 0. Otherwise the reminder lead wins when UseReminderForCommute
        /// is set: a 20-minute reminder gives 20. Failing that, the fixed pre-buffer applies when
        /// enabled. Negative settings are clamped to 0.
        /// </summary>
        public int TravelMinutesBefore(OutlookAppointment appointment)
        {
            if (appointment == null || !appointment.InPersonMeeting || appointment.OfficeMeeting || appointment.AllDayEvent)
                return 0;
            if (_settings.UseReminderForCommute)
                return Math.Max(0, appointment.ReminderMinutes);
            if (!_settings.PhysicalPreBufferEnabled)
                return 0;
            return Math.Max(0, _settings.PhysicalPreBufferMinutes);
        }

        /// <summary>
        /// Reads the current calendar snapshot and lets CalendarReminders.Due pick what is due at
        /// the given time, passing TravelMinutesBefore as the per-appointment travel rule. With no
        /// store or snapshot it returns an empty list, not null, and the result is materialised so
        /// later store changes do not alter it.
        /// </summary>
        public IReadOnlyList<ReminderSubject> RemindersFromCalendar(
            DateTime now, bool everyReminder, ISet<string> self)
        {
            var appointments = _store?.Snapshot()?.Appointments;
            if (appointments == null) return Array.Empty<ReminderSubject>();
            return CalendarReminders.Due(appointments, now, TravelMinutesBefore, everyReminder, self)
                .ToList();
        }

        // A store is ours when it is one of the configured accounts' stores: matched by entry id,
        // or failing that by Outlook's own CompareEntryIDs. The answers are memoised against the
        // account list they were reached by.
        public bool IsPlannedStore(string storeId)
        {
            // A null or empty store id is never ours, and it is not memoised.
            if (string.IsNullOrEmpty(storeId)) return false;
            var entryIds = GetConfiguredAccounts().Where(a => !string.IsNullOrEmpty(a?.EntryId))
                .Select(a => a.EntryId).ToList();
            // A direct case-insensitive id match answers at once without touching Outlook or the
            // memo.
            if (entryIds.Any(id => string.Equals(id, storeId, StringComparison.OrdinalIgnoreCase)))
                return true;
            if (_outlookApp == null) return false;

            // The joined entry ids identify the account list, so adding, removing or reordering
            // accounts clears every memoised answer before any is reused.
            var fingerprint = string.Join("|", entryIds);
            lock (_plannedStoreAnswers)
            {
                if (_plannedStoreAnswersFor != fingerprint)
                {
                    _plannedStoreAnswers.Clear();
                    _plannedStoreAnswersFor = fingerprint;
                }
                if (_plannedStoreAnswers.TryGetValue(storeId, out var memorised)) return memorised;
            }

            var isOurs = false;
            NameSpace session = null;
            try
            {
                // Each configured id is compared in turn and the loop stops at the first match; an
                // id Outlook cannot compare is skipped rather than failing the whole check.
                session = _outlookApp.Session;
                foreach (var entryId in entryIds)
                {
                    try { if (session.CompareEntryIDs(entryId, storeId)) { isOurs = true; break; } }
                    catch { /* a malformed entry id of our own naming */ }
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogVerbose("Could not compare a reminder's store with the planned accounts: " + ex.Message);
                return false; // not recorded: a failure is not an answer
            }
            finally
            {
                // The session is a COM object fetched here, so it is released whether the
                // comparison succeeded or threw.
                if (session != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(session);
            }
            // Only a completed comparison is memoised, as true or false; a thrown failure returns
            // early and is asked again next time.
            lock (_plannedStoreAnswers) _plannedStoreAnswers[storeId] = isOurs;
            return isOurs;
        }

        // What a fired reminder is on, and whether it is ours.
        public ReminderOwner DescribeReminder(Reminder reminder, ISet<string> self, out ReminderSubject subject)
        {
            subject = null;
            if (reminder == null) return ReminderOwner.Outlook;

            object item = null;
            MAPIFolder folder = null;
            try
            {
                item = reminder.Item;
                if (item == null) return ReminderOwner.Outlook;
                // Parent is read late-bound because the item may be any Outlook item type; a
                // non-folder parent gives a null store id, which IsPlannedStore treats as not
                // ours.
                folder = ((dynamic)item).Parent as MAPIFolder;
                var storeId = folder != null ? folder.StoreID : null;
                if (!IsPlannedStore(storeId)) return ReminderOwner.Outlook;

                var appointment = item as AppointmentItem;
                // A planned store's reminder on anything other than an appointment, such as a task
                // or mail, is suppressed rather than handed back to Outlook.
                if (appointment == null) return ReminderOwner.Nobody;

                string category = null;
                try { category = appointment.Categories; } catch { }
                // Appointments the planner generated itself, and work-location entries, never
                // raise a notice.
                if (OutlookProperties.IsGeneratedCategory(category) || category == "Work Location")
                    return ReminderOwner.Nobody;

                var title = appointment.Subject;
                var allDay = appointment.AllDayEvent;
                var minutesBefore = Math.Max(0, appointment.ReminderMinutesBeforeStart);
                var durationMinutes = Math.Max(0, appointment.Duration);
                var starts = appointment.Start;

                // A recurring series must be dated by its reminder rather than by its own
                // start, which is the series' first occurrence.
                var recurring = false;
                try { recurring = appointment.RecurrenceState == OlRecurrenceState.olApptMaster; }
                catch { }
                // Start is the reminder's original time plus its lead: a reminder at 09:45 with a
                // 15-minute lead dates the occurrence at 10:00.
                if (recurring) starts = reminder.OriginalReminderDate.AddMinutes(minutesBefore);

                // A throwaway subject used only to test expiry with the same start, end and
                // all-day values as the real one.
                var subjectNow = new ReminderSubject
                {
                    Title = title,
                    Start = starts,
                    End = starts.AddMinutes(durationMinutes),
                    AllDay = allDay
                };
                if (DateTime.Now >= subjectNow.Expires) return ReminderOwner.Nobody;

                // Where the meeting is, and how to get in, so the notice can do the one thing a
                // reminder is good for: get somebody into a call that is about to start.
                string location = null;
                string body = null;
                try { location = appointment.Location; } catch { }
                try { body = appointment.Body; } catch { }
                // The body is searched first, so a join link in the body beats one in the
                // location.
                var joinLink = MeetingText.FindJoinLink(body) ?? MeetingText.FindJoinLink(location);

                subject = new ReminderSubject
                {
                    EntryId = appointment.EntryID,
                    StoreId = storeId,
                    Title = string.IsNullOrWhiteSpace(title) ? "(No subject)" : title.Trim(),
                    Start = starts,
                    End = starts.AddMinutes(durationMinutes),
                    AllDay = allDay,
                    Location = location,
                    JoinLink = joinLink,
                    Online = joinLink != null,
                    ShowFrom = starts.AddMinutes(-minutesBefore)
                };

                // Widen the window over a held commute, so the notice brings it up on its lead
                // rather than only once the meeting is already under way.
                var held = FindHeldAppointment(subject.Title, subject.Start);
                // The held copy of the same appointment supplies people, travel time and an online
                // flag; online stays true if either source found it.
                if (held != null)
                {
                    var fromCalendar = CalendarReminders.From(held, TravelMinutesBefore(held), subject.ShowFrom, self);
                    subject.People = fromCalendar.People;
                    subject.TravelMinutes = fromCalendar.TravelMinutes;
                    subject.Online = subject.Online || fromCalendar.Online;
                    if (fromCalendar.TravelMinutes > 0)
                    {
                        // Leaving time is start minus travel minus a further 15 minutes: 30
                        // minutes of travel to a 10:00 meeting gives 09:15. It only ever moves
                        // ShowFrom earlier, never later.
                        var leaveAt = starts.AddMinutes(-fromCalendar.TravelMinutes - 15);
                        if (leaveAt < subject.ShowFrom) subject.ShowFrom = leaveAt;
                    }
                }
                return ReminderOwner.MyPA;
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning("Could not read what a reminder is on; leaving it to Outlook.", ex);
                subject = null;
                return ReminderOwner.Outlook;
            }
            finally
            {
                // Both the folder and the item are COM objects obtained here and are released on
                // every path, including the early returns.
                if (folder != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                if (item != null && System.Runtime.InteropServices.Marshal.IsComObject(item))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(item);
            }
        }

        /// <summary>
        /// Finds the held, non-generated appointment that starts within a minute of the given start
        /// and shares its ReminderSubject key; the time check is cheap and filters most rows before
        /// the key comparison. Returns null when nothing matches or there is no snapshot.
        /// </summary>
        private OutlookAppointment FindHeldAppointment(string title, DateTime start)
        {
            var appointments = _store?.Snapshot()?.Appointments;
            if (appointments == null) return null;
            var key = ReminderSubject.KeyFor(title, start);
            foreach (var appt in appointments)
            {
                if (appt == null || appt.Generated) continue;
                if (Math.Abs((appt.StartTime - start).TotalMinutes) >= 1) continue;
                if (ReminderSubject.KeyFor(appt.Title, appt.StartTime) == key) return appt;
            }
            return null;
        }

        /// <summary>
        /// Fixed room list used when working offline.
        /// </summary>
        private static readonly IReadOnlyList<MeetingRoom> OfflineRooms = new[]
        {
            new MeetingRoom("Boardroom", "boardroom@fernhill.example"),
            new MeetingRoom("Glass Room", "glass.room@fernhill.example"),
            new MeetingRoom("Room 4", "room4@fernhill.example"),
            new MeetingRoom("Huddle 2", "huddle2@fernhill.example")
        };

        private static readonly TimeSpan RemovalNoticeGrace = TimeSpan.FromMinutes(5);

        private static readonly TimeSpan SweepWatermarkSlack = TimeSpan.FromMinutes(2);

        internal static readonly TimeSpan PlanAroundRefreshInterval = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Same "no date" value Outlook uses, here marking that nothing is deferred.
        /// </summary>
        private static readonly DateTime NoDeferral = new DateTime(4501, 1, 1);

        /// <summary>
        /// Read once when the type is first used, so changing the source later has no effect on a
        /// running process.
        /// </summary>
        private static readonly int OfflineReadDelay = ReadOfflineReadDelay();

        /// <summary>
        /// Records the trim with the run first, then moves both the real and the display end of the
        /// in-memory record so later steps see the trimmed block. A null appointment is a no-op.
        /// </summary>
        private void TrimInternalAppointment(OutlookAppointment internalAppt, DateTime trimEnd, ref DayPlanState a)
        {
            if (internalAppt == null) return;
            a.run.PlanTrim(a.accountEntryId, new BlockTrim { EntryId = internalAppt.Id, End = trimEnd });
            internalAppt.EndTime = trimEnd;
            internalAppt.DisplayEndTime = trimEnd;
        }

        private void FlushPendingBlock(ref DayPlanState a)
        {
            // An unpinned block that would start before the plannable time is dropped without
            // being planned, and the pending state is still reset.
            if (a.pendingBlock == null) return;
            if (string.IsNullOrEmpty(a.pendingBlock.PinnedEntryId) && a.pendingStart < a.plannableFrom)
            {
                ResetPendingBlock(ref a);
                return;
            }
            // With extendDuration the head task's minutes become the whole block's span: 09:00 to
            // 10:30 records 90.
            if (a.extendDuration)
                a.pendingSlotHead.MinutesByTask[a.pendingSlotHead.Tasks[0]] = (int)(a.pendingEnd - a.pendingStart).TotalMinutes;

            // A multi-task block is renamed after its task group and gets one body row per task
            // with summed minutes; a single slot lists its own tasks. An existing body decides
            // whether a separator is needed.
            if (a.pendingIsMultiGroup)
            {
                var name = DescribeTaskGroup(a.pendingTaskOrder, ref a);
                if (!string.IsNullOrEmpty(name)) { a.pendingSubject = name; a.pendingBlock.Subject = name; }
                if (a.pendingBlock.Categories == null) a.pendingBlock.Categories = string.Empty;
                AppendBodyRowsForTasks(a.pendingTaskOrder, a.pendingMinutesByTask, a.bodySb?.Length > 0, a.bodySb);
            }
            else
            {
                AppendBodyRowsForSlot(a.pendingSlotHead, a.bodySb?.Length > 0, a.bodySb);
            }

            // Leading line breaks are trimmed, so a body that began with a separator does not open
            // on an empty line.
            a.pendingBlock.Body = a.bodySb != null ? a.bodySb.ToString().TrimStart('\r', '\n') : string.Empty;
            a.pendingBlock.Start = a.pendingStart;
            a.pendingBlock.End = a.pendingEnd;
            var blockTasks = a.pendingIsMultiGroup ? a.pendingTaskOrder : a.pendingSlotHead?.Tasks;
            // Block ids come from the shared sequence keyed by the block's task names and date, so
            // the same tasks on the same day draw from one sequence.
            a.pendingBlock.BlockId = a.blockIds.Next(BlockNameKeys(blockTasks, a.pendingStart.Date));
            a.pendingBlock.Record = a.pendingInternal;

            // The internal record is updated only after the block has gone to the run, so it
            // carries the same id, hash, title and times as the planned block.
            a.run.Plan(a.accountEntryId, a.pendingBlock);
            if (a.pendingInternal != null)
            {
                a.pendingInternal.BlockId = a.pendingBlock.BlockId;
                a.pendingInternal.BlockContentHash = a.pendingBlock.ContentHash;
                a.pendingInternal.Title = a.pendingSubject;
                a.pendingInternal.StartTime = a.pendingStart;
                a.pendingInternal.EndTime = a.pendingEnd;
                a.pendingInternal.DisplayStartTime = a.pendingStart;
                a.pendingInternal.DisplayEndTime = a.pendingEnd;
                a.pendingInternal.AccountEntryId = a.accountEntryId;
                a.pendingInternal.Category = a.pendingCategories;
                // Out-of-office blocks are marked with priority 1; every other busy status gives
                // 0.
                a.pendingInternal.Priority = a.pendingBusy == OlBusyStatus.olOutOfOffice ? 1 : 0;
                // The slot list is copied, so later changes to the pending list do not reach the
                // record.
                a.pendingInternal.AgendaSlots = a.pendingSlots != null ? new List<TaskSlot>(a.pendingSlots) : null;
                if (a.pendingIsMultiGroup)
                {
                    a.pendingInternal.AgendaTaskOrder = a.pendingTaskOrder != null
                        ? a.pendingTaskOrder.Where(t => t != null).ToList() : null;
                    if (a.pendingMinutesByTask != null)
                        a.pendingInternal.AgendaMinutesByTask = a.pendingMinutesByTask
                            .Where(kvp => kvp.Key != null)
                            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                }
                else if (a.pendingSlotHead?.Tasks != null && a.pendingSlotHead.Tasks.Count > 0)
                {
                    var taskList = new List<OutlookTask>();
                    var durations = new Dictionary<OutlookTask, int>();
                    // For a single slot each task keeps its slot minutes. A task without an entry
                    // falls back to the whole block length, rounded: a 45-minute block gives 45.
                    // Repeated tasks appear once in the order.
                    foreach (var tk in a.pendingSlotHead.Tasks)
                    {
                        if (tk == null) continue;
                        if (!taskList.Contains(tk)) taskList.Add(tk);
                        int minFallback = 0;
                        if (a.pendingSlotHead.MinutesByTask != null && a.pendingSlotHead.MinutesByTask.TryGetValue(tk, out int m)) minFallback = m;
                        else minFallback = (int)Math.Round((a.pendingEnd - a.pendingStart).TotalMinutes);
                        durations[tk] = minFallback;
                    }
                    a.pendingInternal.AgendaTaskOrder = taskList.Count > 0 ? taskList : null;
                    a.pendingInternal.AgendaMinutesByTask = durations.Count > 0 ? durations : null;
                }

                a.appts.Add(a.pendingInternal);
            }
            // Resetting last means the next slot always starts a new block instead of extending
            // this one.
            ResetPendingBlock(ref a);
        }

        /// <summary>
        /// Clears every pending field, including lastTask and the priority, intensity and
        /// checkpoint flags. Start and end go to DateTime.MinValue, so a stale block can neither be
        /// extended nor flushed twice.
        /// </summary>
        private void ResetPendingBlock(ref DayPlanState a)
        {
            a.pendingBlock = null;
            a.pendingInternal = null;
            a.bodySb = null;
            a.pendingSubject = null;
            a.pendingCategories = null;
            a.lastTask = null;
            a.pendingStart = a.pendingEnd = DateTime.MinValue;
            a.pendingSlotHead = null;
            a.extendDuration = false;
            a.pendingIsMultiGroup = false;
            a.pendingHideDetails = false;
            a.pendingMinutesByTask = null;
            a.pendingTaskOrder = null;
            a.pendingTaskCategories = null;
            a.pendingSlots = null;
            a.pendingHasHighPriority = false;
            a.pendingHasHighIntensity = false;
            a.pendingContainsCheckpoint = false;
        }

        private void AddSlotTasksToPending(TaskSlot slot, ref DayPlanState a)
        {
            // Only multi-task blocks accumulate per-task minutes; for single-slot blocks this does
            // nothing.
            if (slot?.Tasks == null || !a.pendingIsMultiGroup) return;
            foreach (var task in slot.Tasks)
            {
                if (task == null) continue;
                if (a.pendingMinutesByTask == null) a.pendingMinutesByTask = new Dictionary<OutlookTask, int>();

                // Per-task minutes come from the slot's MinutesByTask and are summed per task.
                if (!a.pendingMinutesByTask.TryGetValue(task, out int existing))
                {
                    // A task's first sighting fixes its place in the order and starts it at 0, so
                    // slot order decides display order.
                    a.pendingMinutesByTask[task] = 0;
                    a.pendingTaskOrder?.Add(task);
                }
                // Minutes add across slots: a task given 30 in one slot and 45 in the next ends at
                // 75. A slot with no entry for the task leaves its total unchanged.
                if (slot.MinutesByTask != null && slot.MinutesByTask.TryGetValue(task, out int thisSlotMinutes))
                    a.pendingMinutesByTask[task] = existing + thisSlotMinutes;
                // Categories are gathered only when a category set has been started for this
                // block.
                if (a.pendingTaskCategories != null)
                    foreach (var category in EnumerateCategories(task.Category)) a.pendingTaskCategories.Add(category);
            }
        }

        /// <summary>
        /// Names a group from its non-null tasks. One task gives its title, falling back to the
        /// current subject when blank. High-priority tasks (Priority 2) lead by title, at most two,
        /// with the rest described by category. Otherwise the whole group is described by category.
        /// </summary>
        private string DescribeTaskGroup(List<OutlookTask> taskOrder, ref DayPlanState a)
        {
            if (taskOrder == null || taskOrder.Count == 0) return a.pendingSubject;
            var distinct = taskOrder.Where(t => t != null).ToList();
            if (distinct.Count == 0) return a.pendingSubject;
            if (distinct.Count == 1) { var only = TaskDisplayTitle(distinct[0]); return !string.IsNullOrWhiteSpace(only) ? only : a.pendingSubject; }

            var highPriority = distinct.Where(t => t != null && t.Priority == 2).ToList();
            if (highPriority.Count > 0)
            {
                // Three or more tasks that are all high priority become a count, such as "3 high
                // priority tasks", instead of listing two titles.
                if (highPriority.Count > 2 && highPriority.Count == distinct.Count)
                    return $"{highPriority.Count} high priority {Pluralize("task", highPriority.Count)}";

                var topLead = highPriority.Take(2).ToList();
                var remainder = distinct.Except(topLead).ToList();
                int remainderCount = distinct.Count - topLead.Count;
                string remainderDesc = remainderCount > 0 ? DescribeTasksByCategory(remainder, remainderCount, isRemainder: true, ref a) : string.Empty;

                if (topLead.Count == 1)
                {
                    string lead = TaskDisplayTitle(topLead[0]);
                    return string.IsNullOrEmpty(remainderDesc) ? lead : lead + " and " + remainderDesc;
                }
                string first = TaskDisplayTitle(topLead[0]);
                string second = TaskDisplayTitle(topLead[1]);
                // With two high-priority leads and more tasks this reads like "Report, Audit, and
                // 2 other tasks"; with no remainder it is just "Report and Audit".
                return remainderCount > 0 && !string.IsNullOrEmpty(remainderDesc)
                    ? first + ", " + second + ", and " + remainderDesc
                    : first + " and " + second;
            }
            return DescribeTasksByCategory(distinct, distinct.Count, isRemainder: false, ref a);
        }

        /// <summary>
        /// Count comes from the caller and sets both the number and the plural, so it can differ
        /// from tasks.Count. With isRemainder every form gains "other " except a lone "other"
        /// token, which would otherwise read "other other".
        /// </summary>
        private string DescribeTasksByCategory(IReadOnlyCollection<OutlookTask> tasks, int count, bool isRemainder, ref DayPlanState a)
        {
            if (tasks == null || count <= 0) return string.Empty;
            // A set made only of high-priority tasks is described by priority rather than
            // category.
            if (tasks.All(t => t != null && t.Priority == 2))
            {
                string prefix = isRemainder ? "other " : string.Empty;
                return $"{count} {prefix}high priority {Pluralize("task", count)}";
            }

            // Categories are pooled case-insensitively in sorted order, so "admin" and "Admin"
            // count once.
            var pool = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            bool anyWithoutCategory = false;
            foreach (var task in tasks)
            {
                bool found = false;
                foreach (var cat in EnumerateCategories(task != null ? task.Category : null))
                {
                    pool.Add(cat);
                    found = true;
                }
                if (!found) anyWithoutCategory = true;
            }

            var sortedTokens = pool.ToList();
            // Uncategorised tasks add "other" after the sorted categories, so it always comes
            // last.
            if (anyWithoutCategory) sortedTokens.Add("other");

            string taskWord = Pluralize("task", count);
            if (sortedTokens.Count == 0)
            {
                string prefix = isRemainder ? "other " : string.Empty;
                return $"{count} {prefix}{taskWord}";
            }
            if (sortedTokens.Count == 1)
            {
                string token = sortedTokens[0];
                string prefix = isRemainder && string.Equals(token, "other", StringComparison.OrdinalIgnoreCase) ? string.Empty
                               : (isRemainder ? "other " : string.Empty);
                // One token reads like "3 Finance tasks"; a remainder of only uncategorised tasks
                // reads "2 other tasks".
                return $"{count} {prefix}{token} {taskWord}";
            }
            if (sortedTokens.Count == 2)
            {
                string prefix = isRemainder ? "other " : string.Empty;
                return $"{count} {prefix}{sortedTokens[0]} and {sortedTokens[1]} {taskWord}";
            }
            string prefix3 = isRemainder ? "other " : string.Empty;
            // Three or more tokens name the first two in sorted order and fold the rest: "5 Admin,
            // Finance, and other tasks".
            return $"{count} {prefix3}{sortedTokens[0]}, {sortedTokens[1]}, and other {taskWord}";
        }

        /// <summary>
        /// Blank titles become "Untitled task"; mail-based tasks have their subject prefixes
        /// stripped after trimming.
        /// </summary>
        internal static string TaskDisplayTitle(OutlookTask task)
        {
            if (task == null) return string.Empty;
            string title = string.IsNullOrWhiteSpace(task.Title) ? "Untitled task" : task.Title.Trim();
            if (task.Type == OutlookTaskType.ReceivedEmail || task.Type == OutlookTaskType.SentEmail)
                title = StripPrefixesFromSubject(title);
            return title;
        }

        /// <summary>
        /// Only exactly one is singular, so a count of 0 reads "tasks".
        /// </summary>
        internal static string Pluralize(string word, int count) => count == 1 ? word : word + "s";

        /// <summary>
        /// Keeps the earliest task start seen across calls; a later or equal start leaves it
        /// unchanged.
        /// </summary>
        private void NoteTaskStart(DateTime start, ref DayPlanState a)
        {
            if (!_earliestTaskStart.HasValue || start < _earliestTaskStart.Value)
                _earliestTaskStart = start;
        }

        /// <summary>
        /// Disabled accounts and empty ids are skipped, and an id already listed, compared
        /// case-insensitively, is ignored, so the first entry for an account wins.
        /// </summary>
        private void AddAccount(string entryId, string fallbackName, int taskSetId, bool enabled, ref AccountListState a)
        {
            if (!enabled || string.IsNullOrEmpty(entryId)) return;
            if (a.results.Any(r => string.Equals(r.EntryId, entryId, StringComparison.OrdinalIgnoreCase))) return;

            string displayName = GetAccountDisplayName(entryId, fallbackName);
            a.results.Add(new PlannerAccountInfo(entryId, displayName, taskSetId));
        }

        /// <summary>
        /// Takes ownership of the folder: a folder with no readable id, or one already collected,
        /// is released at once, and a kept folder is left for the owner of the set to release.
        /// </summary>
        private static void AddFolder(MAPIFolder folder, ref FolderSetState a)
        {
            if (folder == null) return;
            string id = null;
            try { id = folder.EntryID; } catch { }
            if (string.IsNullOrEmpty(id) || !a.ids.Add(id))
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(folder);
                return;
            }
            a.folders.Add(folder);
        }
        internal static string OrEmpty(string line) => line ?? string.Empty;
        /// <summary>
        /// Splits on semicolons, trims each part and drops empties: "a; ;b" gives "a" and "b", and
        /// a null line gives an empty list.
        /// </summary>
        internal static IReadOnlyList<string> SplitList(string line) =>
            OrEmpty(line).Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

        /// <summary>
        /// Plain data holder for one task's share of time: its window, minutes, whether the slot
        /// holds that task alone, and the owning account.
        /// </summary>
        private sealed class TaskAllocation
        {
            public DateTime Start { get; set; }
            public DateTime End { get; set; }
            public int Minutes { get; set; }
            public bool IsSingleTaskSlot { get; set; }
            public string AccountEntryId { get; set; }
        }
    }
}
