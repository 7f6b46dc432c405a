/*
 * Writes to Outlook through COM interop: it creates, edits, trims and deletes calendar
 * appointments (including single occurrences of a recurring series), opens an appointment as a
 * meeting with invitees, deletes tasks, and writes scheduling fields onto tasks and flagged mails.
 * The instance methods reach Outlook through the shared _outlook application, while the static
 * writers work on an item the caller has already opened and leave its release to that caller. Time
 * zones follow one path: ApplyTimeZonesFromLocal converts local wall times, ApplyTimeZones assigns
 * them, and ZoneOf looks up Outlook's zone objects. Each method releases the COM objects it
 * obtained in a finally block, and the appointment and task methods mostly log failures and return
 * a result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA.Planning
{
    public sealed partial class OutlookPlanningGateway : IBlockCommitTarget
    {
        /// <summary>
        /// Returns the new item's EntryID, or null when the appointment is null, the calendar can't
        /// be opened, the new item isn't an appointment, or any step throws.
        /// </summary>
        public string CreateAppointment(string accountEntryId, OutlookAppointment appointment)
        {
            if (appointment == null)
                return null;
            Outlook.MAPIFolder folder = null;
            Outlook.AppointmentItem item = null;
            try
            {
                folder = OpenConfiguredCalendar(accountEntryId);
                if (folder == null)
                {
                    Logger.LogError("Could not open the calendar for account " + accountEntryId + ".", null);
                    return null;
                }
                // Items.Add creates the item in this folder; nothing exists in the store until
                // Save below.
                item = folder.Items.Add(Outlook.OlItemType.olAppointmentItem) as Outlook.AppointmentItem;
                if (item == null)
                    return null;

                item.Subject = appointment.Title ?? string.Empty;
                item.Start = appointment.StartTime;
                // An end that isn't after the start gets a 30-minute length, e.g. start 09:00 and
                // end 09:00 gives 09:00–09:30.
                item.End = appointment.EndTime > appointment.StartTime
                    ? appointment.EndTime
                    : appointment.StartTime.AddMinutes(30);
                item.AllDayEvent = appointment.AllDayEvent;
                item.Location = appointment.Location ?? string.Empty;
                item.BusyStatus = ResolveBusyStatus(appointment);
                // Priority is clamped to 0..2 before the cast, so 5 becomes 2 (high) and -1
                // becomes 0 (low).
                item.Importance = (Outlook.OlImportance)Math.Max(0, Math.Min(2, appointment.Priority));
                item.Sensitivity = appointment.IsPrivate
                    ? Outlook.OlSensitivity.olPrivate
                    : Outlook.OlSensitivity.olNormal;
                // This runs after Start and End are set, so the zone conversion gets the final
                // times, including the 30-minute fallback end.
                if (!appointment.AllDayEvent && !string.IsNullOrEmpty(appointment.StartTimeZoneId))
                {
                    ApplyTimeZonesFromLocal(_outlook, item,
                        appointment.StartTimeZoneId, appointment.EndTimeZoneId, item.Start, item.End);
                }
                // Blank category or body text leaves the item's defaults rather than writing an
                // empty value.
                if (!string.IsNullOrWhiteSpace(appointment.Category))
                    item.Categories = appointment.Category;
                if (!string.IsNullOrWhiteSpace(appointment.Body))
                    item.Body = appointment.Body;
                // Zero or negative minutes means no reminder.
                if (appointment.ReminderMinutes > 0)
                {
                    item.ReminderSet = true;
                    item.ReminderMinutesBeforeStart = appointment.ReminderMinutes;
                }
                else
                {
                    item.ReminderSet = false;
                }
                item.Save();
                // EntryID is read before the finally block releases the item.
                return item.EntryID;
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not create the appointment '" + appointment.Title + "'.", ex);
                return null;
            }
            finally
            {
                if (item != null)
                    Marshal.ReleaseComObject(item);
                if (folder != null)
                    Marshal.ReleaseComObject(folder);
            }
        }

        /// <summary>
        /// The checks run in a fixed order, so an appointment flagged both working-elsewhere and
        /// tentative is written as working elsewhere; with no flag set it is busy.
        /// </summary>
        private static Outlook.OlBusyStatus ResolveBusyStatus(OutlookAppointment appointment)
        {
            if (appointment.WorkingElsewhere)
                return Outlook.OlBusyStatus.olWorkingElsewhere;
            if (appointment.IsTentative)
                return Outlook.OlBusyStatus.olTentative;
            if (appointment.IsOutOfOffice)
                return Outlook.OlBusyStatus.olOutOfOffice;
            return Outlook.OlBusyStatus.olBusy;
        }

        /// <summary>
        /// The wall times must already be in the target zones, because they go into
        /// StartInStartTimeZone and EndInEndTimeZone as they are. Nothing is written when the start
        /// zone is unknown to Outlook, and an unknown end zone falls back to the start zone.
        /// </summary>
        internal static void ApplyTimeZones(Outlook.Application app,
            Outlook.AppointmentItem item, string startId, string endId,
            DateTime wallStart, DateTime wallEnd)
        {
            if (app == null || item == null)
                return;
            var start = ZoneOf(app, startId);
            // An empty end id means the appointment starts and ends in the same zone.
            var end = ZoneOf(app, string.IsNullOrEmpty(endId) ? startId : endId);
            if (start == null)
                return;
            try
            {
                // The zones are assigned before the wall times so that each time is read in its
                // own zone.
                item.StartTimeZone = start;
                item.StartInStartTimeZone = wallStart;
                item.EndTimeZone = end ?? start;
                item.EndInEndTimeZone = wallEnd;
            }
            finally
            {
                if (Marshal.IsComObject(start))
                    Marshal.ReleaseComObject(start);
                // When both ids resolve to the same COM object, it is released only once.
                if (end != null && end != start && Marshal.IsComObject(end))
                    Marshal.ReleaseComObject(end);
            }
        }

        /// <summary>The ids of an appointment's start and end time zones, or null if it can't be read.</summary>
        public (string StartId, string EndId)? ReadAppointmentTimeZones(string entryId)
        {
            if (string.IsNullOrEmpty(entryId))
                return null;
            object obj = null;
            Outlook.TimeZone startTz = null;
            Outlook.TimeZone endTz = null;
            try
            {
                // The item is released through obj in the finally block; item is only a typed view
                // of it.
                obj = _outlook.Session.GetItemFromID(entryId);
                var item = obj as Outlook.AppointmentItem;
                if (item == null)
                    return null;
                startTz = item.StartTimeZone;
                endTz = item.EndTimeZone;
                // Either id can be null when its zone object is null; a non-appointment or a
                // failed lookup gives null for the whole pair.
                return (startTz?.ID, endTz?.ID);
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not read an appointment's time zones: " + ex.Message);
                return null;
            }
            finally
            {
                if (endTz != null && Marshal.IsComObject(endTz))
                    Marshal.ReleaseComObject(endTz);
                if (startTz != null && Marshal.IsComObject(startTz))
                    Marshal.ReleaseComObject(startTz);
                if (obj != null && Marshal.IsComObject(obj))
                    Marshal.ReleaseComObject(obj);
            }
        }

        /// <summary>
        /// Converts times from the machine's local zone into the named zones, then hands the zone
        /// ids and the converted times to ApplyTimeZones. An id that TimeZoneNames can't find for
        /// the start leaves the item untouched, and a missing end zone converts the end through the
        /// start zone.
        /// </summary>
        private static void ApplyTimeZonesFromLocal(Outlook.Application app,
            Outlook.AppointmentItem item, string startId, string endId,
            DateTime localStart, DateTime localEnd)
        {
            var start = TimeZoneNames.Find(startId);
            var end = TimeZoneNames.Find(string.IsNullOrEmpty(endId) ? startId : endId);
            if (start == null)
                return;
            ApplyTimeZones(app, item, startId, endId,
                TimeZoneNames.Convert(localStart, TimeZoneInfo.Local, start),
                TimeZoneNames.Convert(localEnd, TimeZoneInfo.Local, end ?? start));
        }

        /// <summary>
        /// Outlook's TimeZones indexer throws for an id it doesn't know; that failure is logged and
        /// turned into null, so callers skip writing zones.
        /// </summary>
        private static Outlook.TimeZone ZoneOf(Outlook.Application app, string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            try
            {
                return app.TimeZones[id];
            }
            catch (Exception ex)
            {
                Logger.LogError("Outlook does not know the time zone '" + id + "'.", ex);
                return null;
            }
        }

        /// <summary>
        /// True means the edit is applied or deliberately not applied; false means bad arguments,
        /// no such appointment, or a failed write.
        /// </summary>
        public bool UpdateAppointment(string entryId, AppointmentEdit edit)
        {
            if (string.IsNullOrEmpty(entryId) || edit == null)
                return false;
            // An edit with nothing in it succeeds without opening the item.
            if (!edit.HasChanges)
                return true;

            var item = ResolveAppointment(entryId);
            if (item == null)
                return false;
            try
            {
                // A recurring appointment is left unchanged and still reported as success, so
                // callers treat the edit as handled.
                if (item.IsRecurring)
                {
                    Logger.LogError("Not writing [" + edit + "] to a recurring appointment: that is "
                        + "edited in Outlook.", null);
                    return true;
                }
                // Outlook itself says a meeting's times and subject are what everyone invited
                // agreed to; a silent change puts the calendar against the people's own copies.
                // Only the owner's own details are fair to change without saying anything.
                if (item.MeetingStatus != Outlook.OlMeetingStatus.olNonMeeting && edit.ChangesInvitation)
                {
                    Logger.LogError("Not writing [" + edit + "] to a meeting: those changes are updates "
                        + "to the people invited.", null);
                    // Only categories and busy status survive for a meeting. If the edit had
                    // nothing else, nothing is left to write and it ends here.
                    edit = new AppointmentEdit { Categories = edit.Categories, BusyStatus = edit.BusyStatus };
                    if (!edit.HasChanges)
                        return true;
                }

                if (edit.Subject != null) item.Subject = edit.Subject;
                if (edit.AllDayEvent != null) item.AllDayEvent = edit.AllDayEvent.Value;
                // Start is written before End, so the end that was asked for is the one kept, even
                // if Outlook shifts End when Start moves.
                if (edit.Start != null && edit.End != null)
                {
                    item.Start = edit.Start.Value;
                    item.End = edit.End.Value;
                }
                else if (edit.Start != null) item.Start = edit.Start.Value;
                else if (edit.End != null) item.End = edit.End.Value;
                if (edit.Location != null) item.Location = edit.Location;
                if (edit.Categories != null) item.Categories = edit.Categories;
                // BusyStatus is cast straight to Outlook's enum, so its numbers must match
                // OlBusyStatus.
                if (edit.BusyStatus != null) item.BusyStatus = (Outlook.OlBusyStatus)edit.BusyStatus.Value;
                if (edit.IsPrivate != null)
                    item.Sensitivity = edit.IsPrivate.Value
                        ? Outlook.OlSensitivity.olPrivate
                        : Outlook.OlSensitivity.olNormal;
                // A change of dates is worthless if the wall clock keeps the old zones.
                if (!string.IsNullOrEmpty(edit.StartTimeZoneId) && !item.AllDayEvent)
                    ApplyTimeZonesFromLocal(_outlook, item,
                        edit.StartTimeZoneId, edit.EndTimeZoneId, item.Start, item.End);
                // Zero turns the reminder off and leaves the old minutes in place; a positive
                // value turns it on and sets the minutes.
                if (edit.ReminderMinutes != null)
                {
                    item.ReminderSet = edit.ReminderMinutes.Value > 0;
                    if (edit.ReminderMinutes.Value > 0)
                        item.ReminderMinutesBeforeStart = edit.ReminderMinutes.Value;
                }
                item.Save();
                return true;
            }
            catch (Exception ex) when (!OutlookBusy.IsBusy(ex))
            {
                Logger.LogError("Could not update appointment " + entryId + ".", ex);
                return false;
            }
            finally
            {
                Marshal.ReleaseComObject(item);
            }
        }

        /// <summary>
        /// Opens the appointment's window with the addresses as required attendees; nothing is
        /// saved here, so sending or saving is left to the user in Outlook.
        /// </summary>
        public bool DisplayAppointmentWithAttendees(string entryId, IEnumerable<string> addresses)
        {
            var item = ResolveAppointment(entryId);
            if (item == null)
                return false;
            Outlook.Recipients recipients = null;
            try
            {
                // An appointment becomes a meeting only when someone is invited.
                if (item.MeetingStatus == Outlook.OlMeetingStatus.olNonMeeting)
                    item.MeetingStatus = Outlook.OlMeetingStatus.olMeeting;
                recipients = item.Recipients;
                // A null list just opens the meeting with no one added, and blank addresses are
                // skipped.
                foreach (var address in addresses ?? Enumerable.Empty<string>())
                {
                    if (string.IsNullOrWhiteSpace(address))
                        continue;
                    Outlook.Recipient recipient = null;
                    try
                    {
                        recipient = recipients.Add(address);
                        recipient.Type = (int)Outlook.OlMeetingRecipientType.olRequired;
                    }
                    finally
                    {
                        if (recipient != null)
                            Marshal.ReleaseComObject(recipient);
                    }
                }
                // A name that doesn't resolve must not stop the window from opening, so resolution
                // errors are ignored and any unresolved entries are left for the user to fix.
                try { recipients.ResolveAll(); } catch { }
                // Display(false) opens the window without blocking this call.
                item.Display(false);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not open appointment " + entryId + " to invite people.", ex);
                return false;
            }
            finally
            {
                if (recipients != null)
                    Marshal.ReleaseComObject(recipients);
                Marshal.ReleaseComObject(item);
            }
        }

        /// <summary>
        /// An appointment that can't be found counts as deleted. Passing an occurrence start only
        /// matters for a recurring item: a single appointment is deleted whole, and a recurring one
        /// with no start given deletes the entire series.
        /// </summary>
        public bool DeleteAppointment(string entryId, DateTime? occurrenceStart = null)
        {
            if (string.IsNullOrEmpty(entryId))
                return false;
            var item = ResolveAppointment(entryId);
            if (item == null)
            {
                Logger.LogInfo("Appointment " + entryId + " was not found to delete; taking it as already gone.");
                return true;
            }
            try
            {
                // Errors from DeleteOccurrence reach the catch below and give false.
                if (occurrenceStart != null && item.IsRecurring)
                    return DeleteOccurrence(item, occurrenceStart.Value);
                item.Delete();
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not delete appointment " + entryId + ".", ex);
                return false;
            }
            finally
            {
                Marshal.ReleaseComObject(item);
            }
        }

        /// <summary>
        /// Removes one occurrence of a recurring series by where it starts. Without this a block
        /// the user removed came back on every recurrence of its series. An occurrence already
        /// changed in Outlook is found through its exceptions by the same start; one with the
        /// same start that can't be found is taken as already gone, like a series that lost it.
        /// </summary>
        private static bool DeleteOccurrence(Outlook.AppointmentItem series, DateTime start)
        {
            Outlook.RecurrencePattern pattern = null;
            Outlook.AppointmentItem occurrence = null;
            try
            {
                // GetOccurrence throws when no unchanged occurrence starts at that time, which
                // sends the search into the series' exceptions.
                pattern = series.GetRecurrencePattern();
                try
                {
                    occurrence = pattern.GetOccurrence(start);
                }
                catch (Exception)
                {
                    occurrence = FindMovedOccurrence(pattern, start);
                }
                // Neither lookup found an occurrence, so it is treated as already deleted and the
                // call still succeeds.
                if (occurrence == null)
                {
                    Logger.LogInfo(string.Format(
                        "No occurrence of '{0}' at {1:g} to delete; taking it as already gone.",
                        SafeSubject(series), start));
                    return true;
                }
                occurrence.Delete();
                return true;
            }
            finally
            {
                if (occurrence != null)
                    Marshal.ReleaseComObject(occurrence);
                if (pattern != null)
                    Marshal.ReleaseComObject(pattern);
            }
        }

        /// <summary>
        /// Searches the series' exceptions for a changed, not deleted occurrence whose current
        /// start equals start exactly, seconds included. The caller owns and must release the
        /// returned item.
        /// </summary>
        private static Outlook.AppointmentItem FindMovedOccurrence(Outlook.RecurrencePattern pattern,
            DateTime start)
        {
            Outlook.Exceptions exceptions = null;
            try
            {
                exceptions = pattern.Exceptions;
                // Outlook collections are indexed from 1, so the loop runs 1..Count inclusive.
                for (int i = 1; i <= exceptions.Count; i++)
                {
                    Outlook.Exception exception = null;
                    Outlook.AppointmentItem changed = null;
                    try
                    {
                        exception = exceptions[i];
                        // A deleted exception has no appointment to return, so it is skipped.
                        if (exception.Deleted)
                            continue;
                        changed = exception.AppointmentItem;
                        if (changed != null && changed.Start == start)
                        {
                            var found = changed;
                            // Clearing changed before returning keeps the finally block from
                            // releasing the item being handed to the caller.
                            changed = null;
                            return found;
                        }
                    }
                    finally
                    {
                        if (changed != null)
                            Marshal.ReleaseComObject(changed);
                        if (exception != null)
                            Marshal.ReleaseComObject(exception);
                    }
                }
                return null;
            }
            finally
            {
                if (exceptions != null)
                    Marshal.ReleaseComObject(exceptions);
            }
        }

        /// <summary>
        /// Cuts a block that's still running down to when you actually are, so the day after an
        /// interruption isn't booked still working during it, and later sessions and the end-of-day
        /// review read right. "Unchanged" when there's nothing to do; a block left with no length
        /// is removed.
        /// </summary>
        public TrimResult TrimAppointment(string entryId, DateTime trimEnd)
        {
            // An entry id that doesn't resolve to an appointment is reported as Unchanged.
            NoteIfInsideReplan("TrimAppointment");
            var item = ResolveAppointment(entryId);
            if (item == null)
                return TrimResult.Unchanged;
            try
            {
                // An end at or before trimEnd is left alone.
                if (item.End <= trimEnd)
                    return TrimResult.Unchanged;
                // A block from 09:00 to 11:00 trimmed at 10:00 becomes 09:00–10:00 (Trimmed);
                // trimmed at 09:00, its start equals its end and it is deleted (Removed).
                item.End = trimEnd;
                if (item.Start == item.End)
                {
                    item.Delete();
                    return TrimResult.Removed;
                }
                else
                {
                    item.Save();
                    return TrimResult.Trimmed;
                }
            }
            catch (Exception ex)
            {
                // Failures are logged only at verbose level and reported as Unchanged.
                Logger.LogVerbose("Could not trim the block in progress: " + ex.Message);
                return TrimResult.Unchanged;
            }
            finally
            {
                Marshal.ReleaseComObject(item);
            }
        }

        /// <summary>
        /// Deletes a task. Gone already counts as deleted: the reason for deleting a task is
        /// usually that it isn't one, and a failure notice for that is the very wrongness it fixes.
        /// </summary>
        public bool DeleteTask(string entryId)
        {
            // Without an Outlook application nothing can be deleted, so this returns false.
            if (string.IsNullOrEmpty(entryId) || _outlook == null)
                return false;
            object obj = null;
            Outlook.NameSpace ns = null;
            try
            {
                ns = _outlook.Session;
                obj = ns.GetItemFromID(entryId);
            }
            catch (Exception ex)
            {
                // Gone already is the goal: the reason to delete a task is usually that it was
                // never one, which is exactly when Outlook can no longer find what's there.
                if (IsItemGone(ex))
                    return true;
                Logger.LogError("Could not open task " + entryId + " to delete it.", ex);
                return false;
            }
            finally
            {
                // The namespace is released here, before the delete, because only the item is
                // needed after this point.
                if (ns != null)
                    try { Marshal.ReleaseComObject(ns); } catch { }
            }
            // A lookup that returns no object counts as already deleted.
            if (obj == null)
                return true;
            try
            {
                ((dynamic)obj).Delete();
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Outlook refused to delete task " + entryId + ".", ex);
                return false;
            }
            finally
            {
                if (Marshal.IsComObject(obj))
                    Marshal.ReleaseComObject(obj);
            }
        }

        /// <summary>
        /// True for the error Outlook gives on a link it can no longer follow, wherever it sits
        /// in the exception: the raw message says only that the item could not be found.
        /// </summary>
        public static bool IsItemGone(Exception ex)
        {
            // Walks the InnerException chain, so a not-found error wrapped by other exceptions
            // still counts.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                // A match on either the COMException HResult or the message text, compared
                // case-insensitively, is enough.
                if (e is COMException com && com.HResult == MapiNotFound)
                    return true;
                var message = e.Message ?? string.Empty;
                if (message.IndexOf("could not be found", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The amount of work to do, in minutes. A task has a field for it; a flagged mail does
        /// not, so there it goes in a property of its own.
        /// </summary>
        public static void WriteWorkToDo(object item, int minutes)
        {
            // A task stores the minutes in TotalWork. Items that are neither a task nor a mail are
            // left untouched and unsaved.
            if (item is Outlook.TaskItem task)
            {
                task.TotalWork = minutes;
                task.Save();
                return;
            }
            if (item is Outlook.MailItem mail)
            {
                // A mail has no field for this, so the minutes go into a named custom property
                // written through PropertyReads.WriteInts.
                PropertyReads.WriteInts(mail,
                    new[] { "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Duration" },
                    new object[] { minutes });
                mail.Save();
            }
        }

        /// <summary>
        /// Schedule and due date together: one write, so Outlook's own rule that due can't come
        /// before start is satisfied by where dates that can't be said stand in. When the due
        /// date can't be said, the reminder it would carry goes too.
        /// </summary>
        public static void WriteSchedule(object item, DateTime? startDate, DateTime? dueDate,
            DateTime noDate, bool save = true)
        {
            // Only the date part is kept, and a missing date is replaced by noDate.
            var start = startDate?.Date ?? noDate;
            var due = dueDate?.Date ?? noDate;
            // A start belonging to a day after the due date is unsayable.
            if (startDate != null && dueDate != null && due < start)
                due = start;
            if (item is Outlook.TaskItem task)
            {
                task.StartDate = start;
                task.DueDate = due;
                // A due date that wasn't given clears the reminder tied to it.
                if (dueDate == null)
                    task.ReminderSet = false;
                // With save false the caller can add more changes and save the item once.
                if (save)
                    task.Save();
            }
            else if (item is Outlook.MailItem mail)
            {
                mail.TaskStartDate = start;
                mail.TaskDueDate = due;
                if (dueDate == null)
                    mail.ReminderSet = false;
                if (save)
                    mail.Save();
            }
        }

        /// <summary>
        /// Writes a reminder into a task's or a flagged mail's own card where the API can say
        /// it, and saves the item.
        /// </summary>
        public static void WriteReminder(object item, DateTime? reminder)
        {
            // Items that are neither a task nor a mail fall through with nothing applied or saved.
            switch (item)
            {
                case Outlook.TaskItem task:
                    ReminderSupport.Apply(task, reminder);
                    task.Save();
                    break;
                case Outlook.MailItem mail:
                    ReminderSupport.Apply(mail, reminder);
                    mail.Save();
                    break;
            }
        }

        /// <summary>The priority both kinds of item present, 0 low through 2 high.</summary>
        public static void WritePriority(object item, int priority)
        {
            if (item is Outlook.TaskItem task)
            {
                // The value is cast without clamping, so callers must keep it in 0..2 (low,
                // normal, high) as described above.
                task.Importance = (Outlook.OlImportance)priority;
                task.Save();
            }
            else if (item is Outlook.MailItem mail)
            {
                mail.Importance = (Outlook.OlImportance)priority;
                mail.Save();
            }
        }

        /// <summary>
        /// The item's own intensity in an Outlook property.
        /// </summary>
        public static void WriteIntensity(object item, int level)
        {
            // Both calls are bound at run time on the item's actual type, so an item that
            // PropertyReads.WriteInts or Save doesn't accept throws a binder error to the caller.
            PropertyReads.WriteInts((dynamic)item,
                new[] { "http://schemas.microsoft.com/mapi/string/{00020329-0000-0000-C000-000000000046}/MyPA-Intensity" },
                new object[] { level });
            ((dynamic)item).Save();
        }
    }
}
