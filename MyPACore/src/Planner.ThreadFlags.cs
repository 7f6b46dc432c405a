using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;

using MyPA.Planning;
using HtmlAgilityPack;
using System.Windows.Forms;

namespace MyPA
{
    /// <summary>
    /// The Planner takes tasks from Outlook and appointments from Outlook calendars, etc, and creates 
    /// a plan (timetable) of work.
    /// </summary>
    public partial class Planner
    {
        /// <summary>
        /// Wires an OutlookDrain to the store and the Outlook wrapper, with the offline callbacks
        /// below for task, appointment and journal writes plus AdoptCommittedBlockIds, and gives it
        /// an InMemoryCalendars instance as its block target instead of a real calendar.
        /// </summary>
        private OutlookDrain CreateOfflineDrain()
        {
            var drain = new OutlookDrain(
                _store,
                Outlook,
                ApplyWriteOffline,
                AdoptCommittedBlockIds,
                ApplyAppointmentWriteOffline,
                ApplyJournalWriteOffline);

            drain.BlockTarget = new InMemoryCalendars();

            return drain;
        }

        private static bool ApplyWriteOffline(OutlookTask task, TaskWrite write)
        {
            if (write.Kind == TaskWriteKind.Create)
            {
                if (task == null)
                {
                    return false;
                }

                task.Id = "offline-task:" + Guid.NewGuid().ToString("N");
            }

            return true;
        }

        /// <summary>
        /// Same rule as ApplyWriteOffline for appointments: a Create gets an "offline-appt:" id, a
        /// Create with no appointment fails, and any other kind succeeds unchanged.
        /// </summary>
        private static bool ApplyAppointmentWriteOffline(OutlookAppointment appointment, AppointmentWrite write)
        {
            if (write.Kind == AppointmentWriteKind.Create)
            {
                if (appointment == null)
                {
                    return false;
                }

                appointment.Id = "offline-appt:" + Guid.NewGuid().ToString("N");
            }

            return true;
        }

        /// <summary>
        /// A missing write or a write without an entry fails before the kind is looked at, so even
        /// a Delete with no entry returns false. Deletes and updates keep the entry's existing
        /// EntryId; any other kind gets a new "offline-log:" id.
        /// </summary>
        private static bool ApplyJournalWriteOffline(JournalWrite write)
        {
            var entry = write?.Entry;

            if (entry == null)
            {
                return false;
            }

            if (write.Kind == JournalWriteKind.Delete || write.Kind == JournalWriteKind.Update)
            {
                return true;
            }

            entry.EntryId = "offline-log:" + Guid.NewGuid().ToString("N");

            return true;
        }

        /// <summary>
        /// The configured plan-around calendars, deduplicated, minus any that are also one of
        /// MyPA's own calendars (already planned from, so listing them again would only add noise
        /// to the "say what is planned around" line and a second, slower read of the same items).
        /// </summary>
        public IReadOnlyList<PlanAroundCalendar> PlanAroundCalendars()
        {
            // No settings or an empty list gives the shared empty array, so callers can always
            // enumerate the result.
            var stored = _settings?.PlanAroundCalendars;
            if (stored == null || stored.Count == 0)
            {
                return Array.Empty<PlanAroundCalendar>();
            }

            // Only accounts that are switched on and have a calendar EntryID contribute; folder
            // ids are matched without regard to case.
            var ownFolderIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_settings.UsePrimaryAccount && !string.IsNullOrEmpty(_settings.PrimaryCalendarEntryId))
            {
                ownFolderIds.Add(_settings.PrimaryCalendarEntryId);
            }

            if (_settings.UsePersonalAccount && !string.IsNullOrEmpty(_settings.PersonalCalendarEntryId))
            {
                ownFolderIds.Add(_settings.PersonalCalendarEntryId);
            }

            if (_settings.UseSecondaryAccount && !string.IsNullOrEmpty(_settings.SecondaryCalendarEntryId))
            {
                ownFolderIds.Add(_settings.SecondaryCalendarEntryId);
            }

            var result = new List<PlanAroundCalendar>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Settings are kept in their configured order, and the first occurrence of a folder
            // wins. Because of short-circuiting, seen.Add runs only for calendars that passed the
            // earlier checks. Example: settings A, B, a (A's id in other case) and the primary
            // calendar give just A and B.
            foreach (var setting in stored)
            {
                var calendar = PlanAroundCalendar.FromSetting(setting);

                if (calendar == null || ownFolderIds.Contains(calendar.FolderId) || !seen.Add(calendar.FolderId))
                {
                    continue;
                }

                result.Add(calendar);
            }

            return result;
        }

        /// <summary>
        /// Whether any plan-around calendar is overdue for re-reading, and why, nulled when not.
        /// </summary>
        public bool PlanAroundCalendarsDue(out string reason)
        {
            // The reason stays null whenever false is returned.
            reason = null;

            DateTime now = DateTime.Now;

            foreach (var calendar in PlanAroundCalendars())
            {
                // A calendar that has never been read, or was read at least
                // PlanAroundRefreshInterval ago, is due; the first one found decides, and the
                // reason names only it. A read time of DateTime.MaxValue makes now - readAt
                // negative, so such a calendar is never due.
                if (!_planAroundReadAt.TryGetValue(calendar.Key, out var readAt) || (now - readAt) >= PlanAroundRefreshInterval)
                {
                    reason = "the plan-around calendar '" + calendar.Name + "' is due to be read";
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Brings the appointments of every plan-around calendar up to date where it is worth
        /// doing, before a planning run reads them. A calendar is re-read if it has never been
        /// read, or if it was read too long ago to be trusted; a calendar no longer chosen as a
        /// plan-around calendar has any appointments still held for it dropped, and is forgotten.
        /// </summary>
        private void RefreshPlanAroundCalendars(DateTime now, DateTime horizonEnd)
        {
            // Computed once and used both to prune forgotten calendars and to choose which to
            // re-read.
            var wanted = PlanAroundCalendars();

            var wantedKeys = new HashSet<string>(wanted.Select(calendar => calendar.Key), StringComparer.Ordinal);

            // The keys are copied with ToList before the loop so that removing entries does not
            // disturb the enumeration. Only calendars that have a read time are pruned; their
            // stored appointments are cleared before the time is forgotten.
            foreach (var key in _planAroundReadAt.Keys.Where(key => !wantedKeys.Contains(key)).ToList())
            {
                _store.ClearAppointments(key);

                _planAroundReadAt.TryRemove(key, out _);
            }

            foreach (var calendar in wanted)
            {
                // The inverse of the test in PlanAroundCalendarsDue: fresh calendars are left as
                // they are, and the rest are read again.
                if (_planAroundReadAt.TryGetValue(calendar.Key, out var readAt) && (now - readAt) < PlanAroundRefreshInterval)
                {
                    continue;
                }

                ReadPlanAroundCalendar(calendar, now, horizonEnd);
            }
        }

        /// <summary>
        /// Opens one plan-around calendar and puts the appointments it holds between now and the
        /// planning horizon into the store, under that calendar's own key. A calendar that cannot
        /// be opened or read is reported once, and planning goes on without it.
        /// </summary>
        private void ReadPlanAroundCalendar(PlanAroundCalendar calendar, DateTime now, DateTime horizonEnd)
        {
            // Times the read for the log line written on success.
            var watch = Stopwatch.StartNew();

            Outlook.MAPIFolder folder = null;

            try
            {
                // The folder is looked up by its folder id within its store; a null result means
                // it could not be opened.
                folder = Outlook.OpenCalendarFolder(calendar.FolderId, calendar.StoreId);

                if (folder == null)
                {
                    // TryAdd succeeds only when the calendar is not already marked as failing, so
                    // a calendar that keeps failing is logged once, until a successful read clears
                    // the mark.
                    if (_planAroundReportedFailing.TryAdd(calendar.Key, true))
                    {
                        Logger.LogError(
                            "Could not open '" + calendar.Name + "' to plan around it; planning without it.",
                            null);
                    }

                    // Returning here still runs the finally block, which stamps the read time, so
                    // a calendar that cannot be opened is not retried until the refresh interval
                    // has passed.
                    return;
                }

                var appointments = new List<OutlookAppointment>();

                // Fills the list with the folder's appointments from now to horizonEnd, passing
                // the calendar's key; the remaining arguments are literal values.
                Outlook.ReadAppointments(
                    folder,
                    now,
                    horizonEnd,
                    appointments,
                    0,
                    calendar.Key,
                    false,
                    now,
                    true,
                    null);

                // Every appointment is marked as plan-around only, keeps the calendar's name and
                // is marked not generated, so later code can tell it apart from MyPA's own
                // calendar items.
                foreach (var appointment in appointments)
                {
                    appointment.PlanAroundOnly = true;
                    appointment.SourceCalendarName = calendar.Name;
                    appointment.Generated = false;
                }

                // Stores the appointments under the calendar's key, then records that the store
                // holds them from today's date to the horizon's date.
                _store.HydrateAppointments(calendar.Key, appointments);
                _store.NoteAppointmentCoverage(calendar.Key, now.Date, horizonEnd.Date);

                // A successful read clears the failure mark, so a later failure is logged again.
                _planAroundReportedFailing.TryRemove(calendar.Key, out _);

                watch.Stop();

                Logger.LogInfo(
                    "Read " + appointments.Count + " appointment(s) to plan around from '" +
                    calendar.Name + "' in " + watch.ElapsedMilliseconds + "ms.");
            }
            catch (Exception ex)
            {
                if (_planAroundReportedFailing.TryAdd(calendar.Key, true))
                {
                    Logger.LogError(
                        "Could not read '" + calendar.Name + "' to plan around it; planning without it.",
                        ex);
                }
            }
            finally
            {
                // Stamped on success and failure alike, using the now passed in rather than the
                // time the read finished.
                _planAroundReadAt[calendar.Key] = now;

                if (folder != null)
                {
                    Marshal.ReleaseComObject(folder);
                }
            }
        }

        /// <summary>
        /// Adds to a planning run's appointment list those of every plan-around calendar in the
        /// store that could land in the planning horizon. An added appointment is a clone, so the
        /// store's own copy is not given the run's per-run state.
        /// </summary>
        private void AddPlanAroundAppointmentsForPlanning(DateTime now, DateTime horizonEnd, IList<OutlookAppointment> appts)
        {
            // With no list to add to there is nothing to do.
            if (appts == null)
            {
                return;
            }

            foreach (var calendar in PlanAroundCalendars())
            {
                int added = 0;

                foreach (var appointment in _store.AppointmentsForAccount(calendar.Key))
                {
                    // Appointments that end at or before midnight starting today are skipped; an
                    // appointment that ended earlier today is still added. Example: at 14:00, one
                    // ending at 09:00 today is kept, and one ending at midnight last night is not.
                    if (appointment == null || appointment.EndTime <= now.Date)
                    {
                        continue;
                    }

                    // The cut-off is midnight after the horizon's day. Example: horizonEnd on the
                    // 10th at 15:00 gives the 11th at 00:00; an appointment starting then is kept,
                    // and one starting at 00:01 is skipped.
                    if (appointment.StartTime > horizonEnd.Date.AddDays(1))
                    {
                        continue;
                    }

                    // Only the clone's TaskSetId is cleared and its per-run state reset for now;
                    // the stored appointment is left untouched.
                    var clone = appointment.Clone();

                    clone.TaskSetId = 0;
                    ResetPerRunState(clone, now);

                    appts.Add(clone);
                    added++;
                }

                // Logged per calendar, and only when the calendar added something.
                if (added > 0)
                {
                    Logger.LogInfo(
                        "Planning around " + added + " appointment(s) from '" + calendar.Name + "'.");
                }
            }
        }

        /// <summary>
        /// Records, for every plan-around calendar, that a planning run has been handed its
        /// appointments for the whole window from <paramref name="from"/> to <paramref name="to"/>.
        /// </summary>
        private void NotePlanAroundCalendarsSeeded(DateTime from, DateTime to)
        {
            // After coverage is noted, each calendar's read time becomes DateTime.MaxValue. It
            // stays that way until ReadPlanAroundCalendar overwrites it or
            // RefreshPlanAroundCalendars forgets a calendar that is no longer configured.
            foreach (var calendar in PlanAroundCalendars())
            {
                _store.NoteAppointmentCoverage(calendar.Key, from, to);

                // MaxValue, not now, so that the calendar does not come due again between passes.
                _planAroundReadAt[calendar.Key] = DateTime.MaxValue;
            }
        }

        /// <summary>
        /// The open flagged tasks in the conversation behind a mail item, newest first, the
        /// item itself excluded.
        /// </summary>
        public IReadOnlyList<SweepThreadFlag> FindOpenThreadFlags(Outlook.MailItem mail)
        {
            // An empty list comes back for a null mail and when the conversation cannot be read;
            // rows gathered before a failure are kept.
            var result = new List<SweepThreadFlag>();

            if (mail == null)
            {
                return result;
            }

            Outlook.MAPIFolder folder = null;
            Outlook.Store store = null;
            Outlook.Conversation conversation = null;
            Outlook.Table table = null;

            try
            {
                // The mail's own EntryID, used to leave the mail itself out of the result.
                string anchorId = SafeGetEntryId(mail);

                // Folder and store are taken from the mail's parent and released in finally. Their
                // ids are compared with each row's parent folder id.
                folder = mail.Parent as Outlook.MAPIFolder;
                store = folder?.Store;

                string storeId = store?.StoreID;
                // Both lookups are taken from the mail's store and cope with a null store: an
                // empty set and a null id.
                HashSet<string> ignored = IgnoredThreadFolderIds(store);
                string sentFolderId = SentFolderId(store);

                // A missing conversation or table gives the empty result, through the finally
                // block.
                conversation = mail.GetConversation();
                table = conversation?.GetTable();

                if (table == null)
                {
                    return result;
                }

                // Each column is added on its own, so one refused column is logged and does not
                // stop the others from being added.
                foreach (string column in new[]
                         {
                             "EntryID", "Subject", "ReceivedTime", "SentOn",
                             ThreadFlagStatusColumn, ThreadParentColumn, ThreadMessageFlagsColumn
                         })
                {
                    try
                    {
                        table.Columns.Add(column);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogVerbose("A thread column was refused: " + column + " (" + ex.Message + ")");
                    }
                }

                // Rows are read until the table ends; a null row also ends the loop.
                while (!table.EndOfTable)
                {
                    Outlook.Row row = null;

                    try
                    {
                        row = table.GetNextRow();

                        if (row == null)
                        {
                            break;
                        }

                        string entryId = row["EntryID"] as string;

                        // Rows without an EntryID, and the row of the mail itself, are skipped;
                        // EntryIDs are compared without regard to case.
                        if (string.IsNullOrEmpty(entryId) || string.Equals(entryId, anchorId, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // PR_FLAG_STATUS = marked: a completed task is nobody's catch-up work.
                        if (!(row[ThreadFlagStatusColumn] is int flagStatus)
                            || flagStatus != (int)Microsoft.Office.Interop.Outlook.OlFlagStatus.olFlagMarked)
                        {
                            continue;
                        }

                        // PR_MESSAGE_FLAGS: an unsent message (MSGFLAG_UNSENT) is not the thread's work.
                        if (row[ThreadMessageFlagsColumn] is int messageFlags && (messageFlags & 0x08) != 0)
                        {
                            continue;
                        }

                        // PR_PARENT_ENTRYID: messages in an ignored folder are skipped.
                        byte[] parent = row[ThreadParentColumn] as byte[];
                        // The binary parent EntryID becomes uppercase hex with the dashes removed,
                        // the same form as a folder's EntryID string. Example: bytes 00 AB give
                        // "00-AB" from BitConverter, then "00AB".
                        string parentId = parent == null ? null : BitConverter.ToString(parent).Replace("-", string.Empty);

                        if (parentId != null && ignored.Contains(parentId))
                        {
                            continue;
                        }

                        // A row sits in Sent Items when its parent folder id equals the Sent
                        // folder's EntryID; a null id on either side never matches.
                        bool inSentItems = parentId != null && string.Equals(parentId, sentFolderId, StringComparison.OrdinalIgnoreCase);

                        // Dates whose year is not between 1901 and 3999 are treated as absent.
                        DateTime? received = row["ReceivedTime"] is DateTime r && r.Year > 1900 && r.Year < 4000 ? (DateTime?)r : null;
                        DateTime? sent = row["SentOn"] is DateTime s && s.Year > 1900 && s.Year < 4000 ? (DateTime?)s : null;

                        // For sent items When prefers SentOn and falls back to ReceivedTime; for
                        // anything else it prefers ReceivedTime and falls back to SentOn.
                        result.Add(
                            new SweepThreadFlag
                            {
                                EntryId = entryId,
                                StoreId = storeId,
                                Subject = row["Subject"] as string,
                                When = inSentItems ? (sent ?? received) : (received ?? sent),
                                InSentItems = inSentItems
                            });
                    }
                    catch (Exception ex)
                    {
                        // A row that throws is logged and skipped, and the loop goes on to the
                        // next row.
                        Logger.LogVerbose("Skipped a row of a thread: " + ex.Message);
                    }
                    finally
                    {
                        if (row != null)
                        {
                            // Each row is released as soon as it has been read, whether it was
                            // kept, skipped or failed.
                            Marshal.ReleaseComObject(row);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Gathered flags are kept; only the rest of the thread is lost.
                Logger.LogVerbose("Could not read the thread of '" + SafeSubject(mail) + "': " + ex.Message);
            }
            finally
            {
                // Released in reverse order of acquisition; the mail passed in belongs to the
                // caller and is not released.
                if (table != null)
                {
                    Marshal.ReleaseComObject(table);
                }

                if (conversation != null)
                {
                    Marshal.ReleaseComObject(conversation);
                }

                if (store != null)
                {
                    Marshal.ReleaseComObject(store);
                }

                if (folder != null)
                {
                    Marshal.ReleaseComObject(folder);
                }
            }

            // A task already completed in the store is no longer the thread's open work.
            result.RemoveAll(flag => _store.GetTaskEntry(flag.EntryId)?.Value?.Status == (int)Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete);

            // Newest first; flags with no date sort last because they count as DateTime.MinValue.
            return result
                .OrderByDescending(flag => flag.When ?? DateTime.MinValue)
                .ToList();
        }

        /// <summary>
        /// Opens the first open flagged task of the conversation behind a mail item, or null
        /// when there is none that can be opened.
        /// </summary>
        public Outlook.MailItem OpenThreadTask(Outlook.MailItem mail)
        {
            // Tries the flags newest first and returns the first that opens as a MailItem; ones
            // that fail or are some other kind of item are passed over. The returned item is not
            // released here.
            foreach (var flag in FindOpenThreadFlags(mail))
            {
                try
                {
                    var task = _outlookApp.Session.GetItemFromID(flag.EntryId, flag.StoreId) as Outlook.MailItem;

                    if (task != null)
                    {
                        return task;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("Could not open the thread's task '" + flag.Subject + "': " + ex.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// The title of the task the conversation of a message already carries, or null when it
        /// carries none.
        /// </summary>
        public string ThreadTaskTitle(string entryId, string storeId)
        {
            // Without an EntryID there is no conversation to look in.
            if (string.IsNullOrEmpty(entryId))
            {
                return null;
            }

            // Offline, the local mail store's conversation is searched for the first flagged
            // message other than this one, in the order Conversation returns them. Its subject is
            // returned as it stands, with no lookup of a task title.
            if (IsOffline)
            {
                var mailRow = OfflineMail?.Find(entryId);

                if (mailRow == null)
                {
                    return null;
                }

                return OfflineMail.Conversation(mailRow)
                    .FirstOrDefault(other => other.IsFlagged && !string.Equals(other.EntryId, entryId, StringComparison.OrdinalIgnoreCase))
                    ?.Subject;
            }

            Outlook.MailItem mail = null;

            try
            {
                // Online, only the newest open flag found by FindOpenThreadFlags counts.
                mail = OpenMail(entryId, storeId);

                var flag = mail == null ? null : FindOpenThreadFlags(mail).FirstOrDefault();

                if (flag == null)
                {
                    return null;
                }

                // The stored task's title wins when it is not blank; otherwise the flagged
                // message's subject is used, or "(no subject)" when that is null.
                string title = _store.GetTaskEntry(flag.EntryId)?.Value?.Title;

                return !string.IsNullOrWhiteSpace(title) ? title : flag.Subject ?? "(no subject)";
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not look for a task in the conversation of " + entryId + ": " + ex.Message);

                return null;
            }
            finally
            {
                // Only the mail opened here is released; FindOpenThreadFlags releases its own
                // objects.
                if (mail != null)
                {
                    Marshal.ReleaseComObject(mail);
                }
            }
        }

        /// <summary>The EntryIDs of a store's folders whose messages are not a thread's work.</summary>
        private static HashSet<string> IgnoredThreadFolderIds(Outlook.Store store)
        {
            // Case-insensitive, because these ids are compared with hex strings built from binary
            // parent ids.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (store == null)
            {
                return ids;
            }

            // Deleted Items, Junk, Drafts and Outbox are each looked up on their own, so a store
            // lacking one still yields the others.
            foreach (Outlook.OlDefaultFolders kind in new[]
                     {
                         Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderDeletedItems,
                         Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderJunk,
                         Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderDrafts,
                         Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderOutbox
                     })
            {
                Outlook.MAPIFolder folder = null;

                try
                {
                    folder = store.GetDefaultFolder(kind);

                    string id = folder?.EntryID;

                    if (!string.IsNullOrEmpty(id))
                    {
                        ids.Add(id);
                    }
                }
                catch
                {
                    // A store without this folder has nothing of it to ignore.
                }
                finally
                {
                    if (folder != null)
                    {
                        Marshal.ReleaseComObject(folder);
                    }
                }
            }

            return ids;
        }

        /// <summary>The EntryID of a store's Sent Items folder, or null.</summary>
        private static string SentFolderId(Outlook.Store store)
        {
            // A null store, or a store whose Sent folder cannot be got, gives null, and null never
            // marks a row as sent.
            if (store == null)
            {
                return null;
            }

            Outlook.MAPIFolder folder = null;

            try
            {
                folder = store.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderSentMail);

                return folder?.EntryID;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (folder != null)
                {
                    Marshal.ReleaseComObject(folder);
                }
            }
        }

        /// <summary>
        /// Counts a work-log entry's minutes towards its task once it qualifies and has positive
        /// minutes. The minutes are remembered by the entry's LocalId so that RecountRecordedWork
        /// can later apply only the difference, and they are dated at the entry's End.
        /// </summary>
        private void CountRecordedWork(WorkLogEntry entry)
        {
            if (!CountsTowardsATask(entry))
            {
                return;
            }

            int minutes = entry.Minutes;

            if (minutes <= 0)
            {
                return;
            }

            // Only the map is updated under the lock; AddRecordedWork runs outside it.
            lock (_recordedGate)
            {
                _recordedByEntry[entry.LocalId] = (entry.TaskId, minutes);
            }

            AddRecordedWork(entry.TaskId, minutes, entry.End);
        }

        /// <summary>
        /// Adjusts a task's recorded minutes after a counted entry is edited (removed false) or
        /// deleted (removed true). Entries never counted by CountRecordedWork are ignored. Example:
        /// counted at 30 and edited to 45 adds 15, while a removal takes off 30.
        /// </summary>
        private void RecountRecordedWork(WorkLogEntry entry, bool removed)
        {
            if (entry == null || string.IsNullOrEmpty(entry.LocalId))
            {
                return;
            }

            string taskId;
            int change;

            lock (_recordedGate)
            {
                if (!_recordedByEntry.TryGetValue(entry.LocalId, out var recorded))
                {
                    return;
                }

                // A removal or a non-positive new count takes the entry's contribution to zero and
                // drops it from the map, so a second removal finds nothing to undo.
                int minutes = removed ? 0 : entry.Minutes;

                if (minutes <= 0)
                {
                    _recordedByEntry.Remove(entry.LocalId);
                }
                else
                {
                    _recordedByEntry[entry.LocalId] = (recorded.Item1, minutes);
                }

                // The task id comes from what was recorded, not from the edited entry, so the
                // adjustment always lands on the task first credited.
                taskId = recorded.Item1;
                change = minutes - recorded.Item2;
            }

            // The change is dated now; only a positive change moves RecordedOn, as AddRecordedWork
            // sets it only for additions.
            if (change != 0)
            {
                AddRecordedWork(taskId, change, DateTime.Now);
            }
        }

        /// <summary>
        /// Only Work entries that name a task and have a LocalId to be remembered by are counted.
        /// </summary>
        private static bool CountsTowardsATask(WorkLogEntry entry)
        {
            return entry != null
                   && entry.Kind == WorkLogKind.Work
                   && !string.IsNullOrEmpty(entry.TaskId)
                   && !string.IsNullOrEmpty(entry.LocalId);
        }

        /// <summary>Adds (or, for a negative count, takes off) recorded minutes of work on a task.</summary>
        public void AddRecordedWork(string taskId, int minutes, DateTime when)
        {
            // Zero minutes, a missing task id, no drain or no store leaves everything unchanged,
            // as does an unknown task.
            if (minutes == 0 || string.IsNullOrEmpty(taskId) || Drain == null || _store == null)
            {
                return;
            }

            OutlookTask task = _store.GetTask(taskId);

            if (task == null)
            {
                return;
            }

            // The total never goes below zero. Example: 20 recorded minus 30 gives 0, not -10.
            task.RecordedMinutes = Math.Max(0, task.RecordedMinutes + minutes);

            if (minutes > 0)
            {
                task.RecordedOn = when;
            }

            // Hands the edit on as a RecordedWork write carrying the new total and RecordedOn,
            // rather than the change alone.
            ApplyTaskEdit(
                task,
                new TaskWrite(task.Id, TaskWriteKind.RecordedWork, 0L)
                {
                    IntValue = task.RecordedMinutes,
                    Start = task.RecordedOn
                });
        }

        /// <summary>Names the folders the sweep files into for an account, for the sweep question.</summary>
        public SweepDestinations DescribeSweepDestinations(string storeId)
        {
            // These names are used offline, without a folder service, and when no store is given.
            const string defaultTaskFolder = "Inbox › Flagged";
            const string defaultArchive = "Archive";

            if (IsOffline || MailFolders == null || string.IsNullOrEmpty(storeId))
            {
                return new SweepDestinations(defaultTaskFolder, defaultArchive, "Deleted Items");
            }

            // A task-folder choice of Leave gives no task folder name at all; otherwise the opened
            // folder's path is used, or the default when it has none. Any exception from PathOf
            // here reaches the caller, as these calls sit outside the try.
            string taskFolder = MailFolders.TaskChoiceFor(storeId).Kind != MailFolderChoiceKind.Leave
                ? PathOf(MailFolders.OpenTaskFolder(storeId, false)) ?? defaultTaskFolder
                : null;
            string archive = PathOf(MailFolders.OpenArchiveFolder(storeId, false)) ?? defaultArchive;
            string deleted = "Deleted Items";

            Outlook.Store store = null;
            Outlook.MAPIFolder folder = null;

            try
            {
                // Only the Deleted Items name is looked up under the try; a failure keeps "Deleted
                // Items".
                store = LookupStoreForAccount(storeId);
                folder = store?.GetDefaultFolder(Microsoft.Office.Interop.Outlook.OlDefaultFolders.olFolderDeletedItems);

                if (folder != null)
                {
                    deleted = MailFilingLog.DisplayPath(folder);
                }
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not name Deleted Items for the sweep question: " + ex.Message);
            }
            finally
            {
                // Each object is released only when it is a COM object.
                if (folder != null && Marshal.IsComObject(folder))
                {
                    Marshal.ReleaseComObject(folder);
                }

                if (store != null && Marshal.IsComObject(store))
                {
                    Marshal.ReleaseComObject(store);
                }
            }

            // A blank display path also falls back to "Deleted Items".
            return new SweepDestinations(taskFolder, archive, string.IsNullOrWhiteSpace(deleted) ? "Deleted Items" : deleted);
        }

        /// <summary>A folder's display path, null when it has none; the folder is released.</summary>
        private static string PathOf(Outlook.MAPIFolder folder)
        {
            // A null folder or a blank path gives null. The folder is released even when
            // DisplayPath throws, and the exception is not caught here.
            if (folder == null)
            {
                return null;
            }

            try
            {
                string path = MailFilingLog.DisplayPath(folder);

                return string.IsNullOrWhiteSpace(path) ? null : path;
            }
            finally
            {
                if (Marshal.IsComObject(folder))
                {
                    Marshal.ReleaseComObject(folder);
                }
            }
        }

        /// <summary>
        /// Makes a flagged task of a message from the Mail View. Offline, the message's row in the
        /// local mail store is flagged instead.
        /// </summary>
        public MailMoved MakeMailTask(string entryId, string storeId, MailTaskRequest request)
        {
            // Without an EntryID or a request nothing is done and null is returned.
            if (string.IsNullOrEmpty(entryId) || request == null)
            {
                return null;
            }

            Logger.LogCommand(
                "Make a task from Mail View",
                "target=" + request.Target + ", minutes=" + request.Minutes);

            // Offline, the row is flagged and its completion cleared. Null comes back when there
            // is no local mail store or the update fails; otherwise the entry keeps its id and the
            // folder it was found in is reported.
            if (IsOffline)
            {
                string oldFolderId = OfflineMail?.Find(entryId)?.FolderEntryId;

                if (!(OfflineMail?.Update(entryId, row =>
                {
                    row.IsFlagged = true;
                    row.IsFlagComplete = false;
                }) ?? false))
                {
                    return null;
                }

                return new MailMoved(entryId, oldFolderId);
            }

            Outlook.MailItem mail = null;

            try
            {
                mail = OpenMail(entryId, storeId);

                if (mail == null)
                {
                    return null;
                }

                // TaskSubject is set only when the trimmed title differs from the subject,
                // compared with case.
                if (!string.IsNullOrWhiteSpace(request.Title)
                    && !string.Equals(request.Title.Trim(), mail.Subject, StringComparison.Ordinal))
                {
                    mail.TaskSubject = request.Title.Trim();
                }

                // With a due date the target becomes Custom, the start is Start or else Due, and
                // the target time is the due day plus ByTime. Example: Due on the 12th, no Start
                // and ByTime 15:30 give start and due on the 12th with a target time of the 12th
                // at 15:30. Without a due date, request.Target is used and no dates are set.
                // Non-positive minutes fall back to MaxCheckpointMinutes.
                var result = ApplySweepFlag(
                    mail,
                    new SweepSuggestion
                    {
                        EntryId = entryId,
                        StoreId = storeId,
                        Subject = mail.Subject,
                        ReceivedTime = SafeReceived(mail),
                        SuggestedAction = SweepAction.Flag,
                        FinalAction = SweepAction.Flag,
                        SuggestedTarget = request.Due.HasValue ? SweepScheduleTarget.Custom : request.Target,
                        SuggestedStartDate = request.Due == null ? (DateTime?)null : (request.Start ?? request.Due).Value.Date,
                        SuggestedDueDate = request.Due == null ? (DateTime?)null : request.Due.Value.Date,
                        SuggestedTargetTime = request.Due == null || request.ByTime == null ? (DateTime?)null : request.Due.Value.Date + request.ByTime.Value,
                        SuggestedDurationMinutes = request.Minutes > 0 ? request.Minutes : MaxCheckpointMinutes,
                        FinalTaskStatus = request.Status
                    },
                    null);

                // ApplySweepFlag's result is used when it returns an item; otherwise the mail
                // opened here is kept.
                mail = result ?? mail;

                // The reply carries the item's EntryID and parent folder as they are after
                // flagging, since filing can move the item.
                RecordSweptTask(mail);

                return new MailMoved(mail.EntryID, ParentEntryId(mail));
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    "Mail View could not make a task of message " + Tail(entryId) + ".",
                    ex);

                return null;
            }
            finally
            {
                // Whichever item ended up in mail is released, when it is a COM object.
                if (mail != null && Marshal.IsComObject(mail))
                {
                    Marshal.ReleaseComObject(mail);
                }
            }
        }

        /// <summary>
        /// Links a message from the Mail View to a task or an appointment. Offline, the link is
        /// recorded on the message's row in the local mail store.
        /// </summary>
        public bool LinkMailTo(string entryId, string storeId, OutlookTask task, OutlookAppointment appointment)
        {
            // A link needs a message and at least one of a task or an appointment.
            if (string.IsNullOrEmpty(entryId) || (task == null && appointment == null))
            {
                return false;
            }

            if (IsOffline)
            {
                // Offline, both links are written when both are given. The task key falls back to
                // the task's Id, then to "offline", and the row is no longer flagged. The result
                // is false when there is no local mail store.
                return OfflineMail?.Update(entryId, row =>
                {
                    row.LinkedTaskKey = task == null ? null : (task.TaskKey ?? task.Id ?? "offline");
                    row.LinkedAppointmentKey = appointment?.StoreKey;
                    row.IsFlagged = false;
                }) ?? false;
            }

            Outlook.MailItem mail = null;

            try
            {
                mail = OpenMail(entryId, storeId);

                if (mail == null)
                {
                    return false;
                }

                // Online, an appointment takes precedence and the task is then not linked.
                if (appointment != null)
                {
                    return LinkMailToAppointment(mail, appointment.StoreKey, false);
                }

                // An email task is promoted first, and the link uses the task key EnsureTaskKey
                // returns; with no key, false is returned.
                OutlookTask target = IsEmailTask(task) ? PromoteEmailTask(task) : task;
                string taskKey = target == null ? null : EnsureTaskKey(target);

                return !string.IsNullOrEmpty(taskKey) && LinkMailToTask(mail, taskKey, false);
            }
            catch (Exception ex)
            {
                Logger.LogError("Mail View could not link message " + Tail(entryId) + ".", ex);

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
        /// Moves a message from the Mail View into a folder. Offline, the move is made in the
        /// local mail store.
        /// </summary>
        public MailMoved MoveMail(string entryId, string storeId, string folderEntryId)
        {
            // Both the message and the destination folder must be named.
            if (string.IsNullOrEmpty(entryId) || string.IsNullOrEmpty(folderEntryId))
            {
                return null;
            }

            if (IsOffline)
            {
                // Offline, a successful move reports the destination folder, and the message keeps
                // its id.
                if (!(OfflineMail?.Move(entryId, folderEntryId) ?? false))
                {
                    return null;
                }

                return new MailMoved(entryId, folderEntryId);
            }

            Outlook.MailItem mail = null;
            Outlook.MAPIFolder folder = null;

            try
            {
                // Both are opened with the same store id, and whatever Move returns is handed
                // back.
                mail = OpenMail(entryId, storeId);
                folder = OpenFolder(folderEntryId, storeId);

                return Move(mail, folder);
            }
            catch (Exception ex)
            {
                Logger.LogError("Mail View could not move message " + Tail(entryId) + ".", ex);

                return null;
            }
            finally
            {
                // The folder is released whenever it was opened; the mail is released only when it
                // is a COM object.
                if (folder != null)
                {
                    Marshal.ReleaseComObject(folder);
                }

                if (mail != null && Marshal.IsComObject(mail))
                {
                    Marshal.ReleaseComObject(mail);
                }
            }
        }
    }
}
