/*
 * Connects the planner to Outlook: it reads tentative holds, queues appointment blocks, manages
 * held meeting options, writes daily work-location markers, loads calendar days into the
 * appointment store, generates meeting preparation tasks, and starts or stops work on task and
 * mail items. Store-side changes are not written to Outlook here. Methods read from `_store`
 * snapshots and hand creates and deletes to `Drain`, which later sends them to Outlook through
 * `ApplyAppointmentWriteToOutlook`. Other methods call Outlook directly through `_outlookApp`,
 * release the COM objects they open in `finally` blocks, and then read results back into the
 * store. Most store-side operations do nothing when `Drain` is null, and the calendar fetches and
 * meeting-task generation also stop when offline.
 */
using HtmlAgilityPack;
using Microsoft.Office.Interop.Outlook;
using MyPA.Planning;
using MyPACore;
using MyPACore.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Forms;

namespace MyPA
{
    public partial class Planner
    {
        /// <summary>
        /// Returns tentative appointments from the active explorer's current folder, keeping only
        /// the first one for each subject that starts with `HoldPrefix`. The kept items are live
        /// COM objects that are not released here, so the caller owns them; skipped items are
        /// released during the loop.
        /// </summary>
        public IEnumerable<AppointmentItem> LoadTentativeMeetings()
        {
            Microsoft.Office.Interop.Outlook.Explorer explorer = null;
            Folder folder = null;
            Items items = null;
            try
            {
                explorer = _outlookApp.ActiveExplorer();
                folder = explorer.CurrentFolder as Folder;
                // In Outlook, `BusyStatus` 1 means tentative. The start bound is today's midnight,
                // written in the current culture's short date and time format (`g`), so items from
                // earlier today still match.
                var filter = $"[BusyStatus]=1 and [Start]>='{DateTime.Today:g}'";
                Items rawItems = null;
                // `Restrict` returns a separate collection, so the unrestricted `Items` can be
                // released at once; only the restricted collection stays alive until the outer
                // `finally`.
                try { rawItems = folder.Items; items = rawItems.Restrict(filter); } finally { SafeRelease(rawItems); }
                var subjects = new List<string>();
                var results = new List<AppointmentItem>();
                foreach (AppointmentItem appointment in items)
                {
                    // Holds are deduplicated by exact subject in enumeration order. For example,
                    // three items titled with `HoldPrefix` plus "Review" yield only the first one
                    // enumerated, and the other two are released.
                    if (appointment.Subject.StartsWith(HoldPrefix) && !subjects.Contains(appointment.Subject))
                    {
                        results.Add(appointment);
                        subjects.Add(appointment.Subject);
                    }
                    else SafeRelease(appointment);
                }
                return results;
            }
            finally
            {
                // Releases happen from innermost to outermost object and run even when the
                // enumeration throws.
                if (items != null) Marshal.ReleaseComObject(items);
                if (folder != null) Marshal.ReleaseComObject(folder);
                if (explorer != null) Marshal.ReleaseComObject(explorer);
            }
        }

        /// <summary>
        /// Turns an appointment write into an Outlook call: creates the item
        /// in its account, updates it by its id, or deletes it.
        /// </summary>
        bool ApplyAppointmentWriteToOutlook(OutlookAppointment appointment, AppointmentWrite write)
        {
            // A delete does not need the appointment object. It targets the entry id, falls back
            // to the store key, and passes the occurrence start along to `DeleteAppointment`.
            if (write.Kind == AppointmentWriteKind.Delete)
                return Outlook.DeleteAppointment(write.EntryId ?? write.StoreKey, write.OccurrenceStart);
            // Updates and creates both need the appointment, so a missing one reports failure
            // instead of throwing.
            if (appointment == null) return false;
            if (write.Kind == AppointmentWriteKind.Update)
                return Outlook.UpdateAppointment(appointment.Id, write.Edit);

            // An account on the write takes precedence over the appointment's own account.
            string id = Outlook.CreateAppointment(write.AccountEntryId ?? appointment.AccountEntryId, appointment);
            if (string.IsNullOrEmpty(id)) return false;
            // The new Outlook id is written back onto the appointment so that later updates and
            // deletes can find the item; an empty id counts as a failed create.
            appointment.Id = id;
            return true;
        }

        /// <summary>
        /// Nothing reaches Outlook here; the appointment is handed to `Drain`. Null is returned
        /// when there is nothing to queue or no drain exists, and otherwise whatever
        /// `Drain.CreateAppointment` returns.
        /// </summary>
        OutlookAppointment QueueAppointment(string accountEntryId, OutlookAppointment appointment)
        {
            if (appointment == null || Drain == null) return null;
            return Drain.CreateAppointment(
                appointment, accountEntryId);
        }

        /// <summary>
        /// Builds an unsaved appointment. When the end is not after the start, the block becomes 15
        /// minutes long: a start and end of 09:00 give 09:00–09:15. Null title and location become
        /// empty strings, display times copy the real times, and `Priority` defaults to 1 when no
        /// `maxIntensity` is given.
        /// </summary>
        OutlookAppointment BuildBlock(string title, DateTime start, DateTime end,
            bool workingElsewhere = false, bool tentative = false, bool outOfOffice = false, string location = null,
            int reminderMinutes = 0, bool markAsPrivate = false, int? maxIntensity = null) =>
            new()
            {
                Title = title ?? string.Empty,
                StartTime = start,
                EndTime = end > start ? end : start.AddMinutes(15),
                DisplayStartTime = start,
                DisplayEndTime = end > start ? end : start.AddMinutes(15),
                Location = location ?? string.Empty,
                WorkingElsewhere = workingElsewhere,
                IsTentative = tentative,
                IsOutOfOffice = outOfOffice,
                IsPrivate = markAsPrivate,
                ReminderMinutes = reminderMinutes,
                Priority = maxIntensity ?? 1
            };

        public void BlockOffTimeForOOO(string accountEntryId, DateTime start, DateTime end)
        {
            // Out-of-office, lunch and commuting blocks are all built with `outOfOffice: true`.
            // They differ only in the title taken from settings and in the log text.
            Logger.LogCommand("Block off out of office time", $"{start:g}-{end:t}");
            QueueAppointment(accountEntryId, BuildBlock(_settings.OOOApptTitle, start, end, outOfOffice: true));
        }

        public void BlockOffTimeForLunch(string accountEntryId, DateTime start, DateTime end)
        {
            Logger.LogCommand("Block off lunch time", $"{start:g}-{end:t}");
            QueueAppointment(accountEntryId, BuildBlock(_settings.LunchApptTitle, start, end, outOfOffice: true));
        }

        public void BlockOffTimeForCommuting(string accountEntryId, DateTime start, DateTime end)
        {
            Logger.LogCommand("Block off commuting time", $"{start:g}-{end:t}");
            QueueAppointment(accountEntryId, BuildBlock(_settings.CommutingApptTitle, start, end, outOfOffice: true));
        }

        /// <summary>
        /// The optional `maxIntensity` becomes the block's `Priority`; leaving it null gives 1.
        /// </summary>
        public void BlockOffTimeForWorkingElsewhere(string accountEntryId, DateTime start, DateTime end, int? maxIntensity = null)
        {
            Logger.LogCommand("Block off working elsewhere", $"{start:g}-{end:t}, maxIntensity={maxIntensity?.ToString() ?? "none"}");
            QueueAppointment(accountEntryId, BuildBlock(_settings.WorkSessionApptTitle, start, end, workingElsewhere: true, maxIntensity: maxIntensity));
        }

        /// <summary>
        /// The title is `HoldPrefix` plus the meeting name, which is what `FindHeldOptions` and
        /// `LoadTentativeMeetings` match on. The commute time becomes the reminder lead, so the
        /// reminder fires that many minutes before the start.
        /// </summary>
        public void BlockOffTimeForTentativeMeeting(string accountEntryId,
            DateTime start, DateTime end, string meetingName, string location, int commuteTime, bool markAsPrivate)
        {
            Logger.LogCommand("Block off tentative meeting",
                $"{start:g}-{end:t}, meeting={meetingName}, location={location}, commute={commuteTime}, private={markAsPrivate}");
            QueueAppointment(accountEntryId, BuildBlock(HoldPrefix + meetingName, start, end,
                tentative: true, location: location, reminderMinutes: commuteTime, markAsPrivate: markAsPrivate));
        }

        public ClearDayResult ClearDayFromStore(DateTime date)
        {
            Logger.LogCommand("Clear day from store", date.ToString("yyyy-MM-dd"));
            // Without a drain nothing can be queued, so the result reports zero cleared and zero
            // skipped.
            if (Drain == null) return new ClearDayResult(0, 0);
            int cleared = 0, skippedMeetings = 0;
            var day = date.Date;
            // The snapshot is copied with `ToList` before any deletes are queued, so the loop
            // walks a fixed set.
            foreach (var appt in _store.Snapshot().Appointments.ToList())
            {
                if (appt == null || !CoversDate(appt, day)) continue;
                // Generated and plan-around-only items are passed over silently and appear in
                // neither count.
                if (appt.Generated || appt.PlanAroundOnly) continue;
                // All-day events and meetings are kept and counted. For example, a day with two
                // personal blocks, one meeting and one generated item returns (2, 1).
                if (appt.AllDayEvent || appt.ExternalMeeting || appt.IsMeeting) { skippedMeetings++; continue; }
                Drain.DeleteAppointment(appt.StoreKey, appt.Id);
                cleared++;
            }
            return new ClearDayResult(cleared, skippedMeetings);
        }

        /// <summary>
        /// Confirms one held option. The other options with the same title are deleted first; then
        /// the chosen hold is replaced by a non-tentative copy without the prefix, in the same
        /// account.
        /// </summary>
        public void PickMeetingOptionFromStore(string storeKey)
        {
            Logger.LogCommand("Pick meeting option from store", storeKey);
            var held = _store?.GetAppointment(storeKey);
            if (held == null || Drain == null) return;
            // Store keys are compared case-insensitively, so the chosen hold itself is never among
            // the deletions in this loop.
            foreach (var other in FindHeldOptions(held.Title))
                if (!string.Equals(other.StoreKey, storeKey, StringComparison.OrdinalIgnoreCase))
                    Drain.DeleteAppointment(other.StoreKey, other.Id);
            // The prefix is removed by ordinal comparison. A title without the prefix is kept as
            // it is.
            var title = held.Title.StartsWith(HoldPrefix, StringComparison.Ordinal) ? held.Title.Substring(HoldPrefix.Length) : held.Title;
            // `BuildBlock` is called without `tentative`, so the replacement is firm. It keeps the
            // hold's times, location, reminder lead, privacy and (just below) category.
            var picked = BuildBlock(title, held.StartTime, held.EndTime,
                location: held.Location, reminderMinutes: held.ReminderMinutes, markAsPrivate: held.IsPrivate);
            picked.Category = held.Category;
            // The hold is deleted before its replacement is queued, so the drain sees the delete
            // first.
            Drain.DeleteAppointment(held.StoreKey, held.Id);
            QueueAppointment(held.AccountEntryId, picked);
        }

        public bool DeleteAppointmentFromStore(OutlookAppointment appointment)
        {
            if (appointment == null || Drain == null) return false;
            // The delete is refused when `CanModifyAppointment` rejects the item, for example
            // because it is not the user's to delete; the method then returns false.
            if (!CanModifyAppointment(appointment))
            {
                Logger.LogVerbose("Refusing to delete an appointment that is not the user's to delete.");
                return false;
            }
            Logger.LogCommand("Delete appointment from store", appointment.Title);
            Drain.DeleteAppointment(appointment.StoreKey, appointment.Id);
            // True means the delete was queued, not that Outlook has removed the item.
            return true;
        }

        public void ClearAllMeetingOptionsFromStore(string storeKey)
        {
            Logger.LogCommand("Clear meeting options from store", storeKey);
            var held = _store?.GetAppointment(storeKey);
            if (held == null || Drain == null) return;
            // Deletes every tentative item whose title exactly matches the held one. This includes
            // the held item itself only when it is tentative.
            foreach (var option in FindHeldOptions(held.Title))
                Drain.DeleteAppointment(option.StoreKey, option.Id);
        }

        /// <summary>
        /// Matches tentative appointments whose title equals the subject by ordinal, case-sensitive
        /// comparison, sorted by start time. An empty subject or a missing store gives an empty
        /// list.
        /// </summary>
        public IReadOnlyList<OutlookAppointment> FindHeldOptions(string subject)
        {
            var options = new List<OutlookAppointment>();
            if (string.IsNullOrEmpty(subject) || _store == null) return options;
            foreach (var appt in _store.Snapshot().Appointments)
                if (appt != null && appt.IsTentative && string.Equals(appt.Title, subject, StringComparison.Ordinal))
                    options.Add(appt);
            return options.OrderBy(a => a.StartTime).ToList();
        }

        public IReadOnlyList<DateTime> GetHeldOptionTimes(string storeKey)
        {
            var held = _store?.GetAppointment(storeKey);
            if (held == null) return Array.Empty<DateTime>();
            // An unknown store key yields an empty list; otherwise the start times come back in
            // ascending order.
            return FindHeldOptions(held.Title).Select(a => a.StartTime).ToList();
        }

        /// <summary>
        /// Applies one work location to every day of the current calendar-view selection in the
        /// active explorer. In any other view type, nothing happens except the cursor change.
        /// </summary>
        public void SetWorkLocation(WorkLocation location)
        {
            Logger.LogCommand("Set work location", $"location={location}");
                // The wait cursor stays up while each day is written and read back.
                Cursor.Current = Cursors.WaitCursor;
                var explorer = _outlookApp.ActiveExplorer();
                var currentFolder = explorer.CurrentFolder;

                var calView = explorer.CurrentView as Microsoft.Office.Interop.Outlook.View;

                if (calView.ViewType == OlViewType.olCalendarView)
                {
                    var inlineCalView = calView as CalendarView;

                    DateTime dtViewStart = inlineCalView.SelectedStartTime;
                    DateTime dtViewEnd = inlineCalView.SelectedEndTime;
                    var dt = dtViewStart;
                    // Steps one day at a time from the selection start, over every day that begins
                    // before the selection end. A selection from Monday 00:00 to Tuesday 00:00
                    // therefore sets only Monday.
                    while (dt.Date < dtViewEnd)
                    {
                        SetWorkLocation(dt, location);
                        dt = dt.AddDays(1);
                    }
                }

                Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Writes one all-day marker for the date in the personal calendar, reusing an existing
        /// marker when one is found. Nothing happens unless the personal account is enabled and has
        /// an entry id, or when its calendar cannot be opened.
        /// </summary>
        public void SetWorkLocation(DateTime curDate, WorkLocation location)
        {
            if (!_settings.UsePersonalAccount || string.IsNullOrEmpty(_settings.PersonalAccountEntryId))
            {
                return;
            }
            var personalFolder = OpenConfiguredCalendar(_settings.PersonalAccountEntryId) as Microsoft.Office.Interop.Outlook.Folder;
            if (personalFolder == null)
            {
                return;
            }

            AppointmentItem appt = null;
            try
            {
                // The search window runs from noon the day before to noon on the day. For 5 March
                // this is 4 March 12:00 up to 5 March 12:00, which brackets the midnight where
                // that day's all-day item starts.
                var searchText = "[Start]>='" + JetDate(curDate.Date.AddHours(-12)) +
                                    "' and [Start]<'" + JetDate(curDate.Date.AddHours(12)) +
                                    "' and [AllDayEvent]=1" +
                                    " and [Categories]='Work Location'";
                // When no marker matches, a new appointment is added to the folder; when both
                // lookup and creation fail, an error is logged and nothing is written.
                appt = FindItemIn(personalFolder, searchText) as AppointmentItem;
                if (appt == null)
                {
                    appt = AddItemTo(personalFolder, OlItemType.olAppointmentItem) as AppointmentItem;
                }
                if (appt == null)
                {
                    Logger.LogError("Could not create the work location appointment.");
                    return;
                }

                // Start, all-day flag, subject, body, busy status, reminder and category are all
                // rewritten, so reusing an existing marker fully replaces its previous location.
                appt.Start = curDate.Date;
                appt.AllDayEvent = true;
                // Travelling, Office and Home have their own subjects; any other value falls
                // through to the Not Working subject.
                appt.Subject = location == WorkLocation.Travelling ? "🧳 Travelling" :
                                    (location == WorkLocation.Office ? "🏢 Office" :
                                        (location == WorkLocation.Home ? "🏠 Home" : "🏖️ Not Working"));
                // The body holds the enum's integer value.
                appt.Body = ((int)location).ToString();
                // Only Not Working marks the day as out of office; every other location shows as
                // free.
                appt.BusyStatus = location == WorkLocation.NotWorking ? OlBusyStatus.olOutOfOffice : OlBusyStatus.olFree;
                appt.ReminderMinutesBeforeStart = 0;
                appt.ReminderSet = false;
                appt.Categories = "Work Location";
                appt.Save();

                // Read back so the store reflects what Outlook thinks now.
                IngestDayFromOutlook(personalFolder, _settings.PersonalAccountEntryId, 1, curDate.Date);
            }
            finally
            {
                // Both releases run even when saving or reading back throws.
                SafeRelease(appt);
                SafeRelease(personalFolder);
            }
        }

        /// <summary>
        /// Makes sure the store holds a day's appointments before they are
        /// asked for.
        ///
        /// One calendar read covers the whole block of unclaimed days around it,
        /// up to three either side, and each day is claimed at most once, so
        /// moving through the panel does not read Outlook a day at a time.
        /// </summary>
        void EnsureAppointmentsCover(DateTime date)
        {
            if (IsOffline) return;
            var day = date.Date;
            foreach (var account in MeetingTaskAccounts())
            {
                // Claiming the requested day both tests and records coverage, so a second call for
                // the same day and account skips the fetch.
                if (!_store.ClaimUncoveredDay(account.Key, day))
                {
                    Logger.LogVerbose($"Day Plan {day:d}: {account.Key} is already covered, not fetching.");
                    continue;
                }
                Microsoft.Office.Interop.Outlook.MAPIFolder folder = null;
                try
                {
                    folder = OpenConfiguredCalendar(account.Key);
                    if (folder == null)
                    {
                        Logger.LogError($"Day Plan {day:d}: could not open the calendar for {account.Key}.");
                        // When the calendar cannot open, the loop moves to the next account; the
                        // requested day has already been claimed by then.
                        continue;
                    }
                    var from = day;
                    var to = day;
                    // The range extends backwards one day at a time and stops at the first day
                    // already claimed. For example, for Wednesday with Monday covered, Tuesday is
                    // claimed and the read starts on Tuesday.
                    for (int d = 1; d <= 3; d++)
                    {
                        var earlier = day.AddDays(-d);
                        if (!_store.ClaimUncoveredDay(account.Key, earlier)) break;
                        from = earlier;
                    }
                    // The forward extension works the same way, adding up to three days. In the
                    // example above, with Thursday to Saturday unclaimed, one read covers Tuesday
                    // to Saturday.
                    for (int d = 1; d <= 3; d++)
                    {
                        var later = day.AddDays(d);
                        if (!_store.ClaimUncoveredDay(account.Key, later)) break;
                        to = later;
                    }
                    Logger.LogInfo($"Day Plan {day:d}: fetching {account.Key} on demand, {from:d} to {to:d}.");
                    // `asNews: false` sends the appointments through `IngestForDisplay` rather
                    // than `IngestFromOutlook`.
                    IngestDaysFromOutlook(folder, account.Key, account.Value, from, to, asNews: false);
                }
                catch (System.Exception e)
                {
                    Logger.LogError($"Could not fetch {day:d} for {account.Key}.", e);
                }
                finally
                {
                    // Errors while releasing the folder are ignored so that the remaining accounts
                    // are still processed.
                    if (folder != null) try { Marshal.ReleaseComObject(folder); } catch { }
                }
            }
        }

        // The calendars whose meetings the Day Plan shows: each configured account in use, with
        // the task set its appointments carry.
        IEnumerable<KeyValuePair<string, int>> MeetingTaskAccounts() =>
            GetConfiguredAccounts().Select(a => new KeyValuePair<string, int>(a.EntryId, a.TaskSetId));

        /// <summary>
        /// Gives every meeting of the coming days a preparation task in the Meetings category,
        /// due the day of the meeting, unless it has one. True when a task was added, so the
        /// caller knows the plan needs redoing.
        /// </summary>
        public bool GenerateMeetingTasks()
        {
            // No tasks are made when offline or when no drain exists to queue them.
            if (IsOffline || Drain == null) return false;

            DateTime now = DateTime.Now;
            // The bound is midnight after the lead window. If the lead were 2 days, then at Monday
            // 15:00 `until` is Thursday 00:00, so meetings from now through Wednesday qualify.
            DateTime until = now.Date.AddDays(DefaultMeetingTaskLeadDays + 1);
            bool changed = false;
            foreach (var account in MeetingTaskAccounts())
            {
                // Titles already on prep tasks, so a meeting read again does not get a second one.
                var existing = new HashSet<string>(
                    _store.TasksForAccount(account.Key).Where(IsMeetingTask).Select(t => t.Title ?? string.Empty),
                    StringComparer.OrdinalIgnoreCase);
                foreach (OutlookAppointment meeting in _store.AppointmentsForAccount(account.Key))
                {
                    // Non-meetings, generated items, all-day events and meetings already flagged
                    // as having a prep task are skipped.
                    if (!meeting.IsMeeting || meeting.Generated || meeting.AllDayEvent || meeting.PrepTaskGenerated) continue;
                    if (meeting.StartTime <= now || meeting.StartTime >= until) continue;

                    // The task title is the trimmed meeting title plus the start time in
                    // `MeetingTaskDateFormat` under the current culture. That string is also the
                    // duplicate key.
                    string title = (meeting.Title ?? string.Empty).Trim() + " ("
                        + meeting.StartTime.ToString(MeetingTaskDateFormat, System.Globalization.CultureInfo.CurrentCulture) + ")";
                    // `Add` returns false for a title already present, compared
                    // case-insensitively. This includes titles added earlier in this same loop, so
                    // two same-titled meetings at the same formatted time produce one task.
                    if (!existing.Add(title)) continue;

                    // The task is queued through the drain. It starts today, is due on the
                    // meeting's date, and takes the account and task set from
                    // `MeetingTaskAccounts`.
                    Drain.CreateTask(new OutlookTask
                    {
                        Title = title,
                        Category = MeetingTaskCategory,
                        StartDate = now.Date,
                        DueDate = meeting.StartTime.Date,
                        CreatedDate = now,
                        Type = OutlookTaskType.Todo,
                        AccountEntryId = account.Key,
                        TaskSetId = account.Value
                    });
                    // The flag is set on the store's appointment object, so later runs skip this
                    // meeting without relying on the title lookup.
                    meeting.PrepTaskGenerated = true;
                    // The counter carries across calls and is only reported in the log below.
                    _meetingTaskChanges++;
                    changed = true;
                }
            }

            if (changed) Logger.LogInfo($"Meeting tasks: {_meetingTaskChanges} written this session.");
            return changed;
        }

        /// <summary>
        /// A one-day wrapper over `IngestDaysFromOutlook`; unlike that method's use in
        /// `EnsureAppointmentsCover`, it defaults to ingesting as news.
        /// </summary>
        void IngestDayFromOutlook(MAPIFolder folder, string accountEntryId, int taskSetId, DateTime date,
            bool asNews = true) => IngestDaysFromOutlook(folder, accountEntryId, taskSetId, date, date, asNews);

        /// <summary>
        /// Reads appointments for `from` through `to` from the folder and puts each one into the
        /// store. A null folder or empty account id is ignored, and read failures are logged
        /// instead of thrown.
        /// </summary>
        void IngestDaysFromOutlook(MAPIFolder folder, string accountEntryId, int taskSetId, DateTime from, DateTime to,
            bool asNews = true)
        {
            if (folder == null || string.IsNullOrEmpty(accountEntryId)) return;
            // A one-day range is labelled with a single date, used in the census and in both log
            // lines.
            var label = from.Date == to.Date ? $"{from:d}" : $"{from:d} to {to:d}";
            try
            {
                var sw = Stopwatch.StartNew();
                var found = new List<OutlookAppointment>();
                Outlook.ReadAppointments(folder, from, to, found, taskSetId, accountEntryId, false, DateTime.Now, false, null);
                ReportBlockCensus(accountEntryId, found, DateTime.Now, "Day Plan read of " + label);
                foreach (var appointment in found)
                {
                    // `asNews` chooses between `IngestFromOutlook` and `IngestForDisplay` for
                    // every appointment in this read.
                    if (asNews) _store.IngestFromOutlook(appointment); else _store.IngestForDisplay(appointment);
                }
                Logger.LogInfo($"Day Plan {label}: ingested {found.Count} appointment(s) for " +
                               $"{accountEntryId}, {found.Count(a => a != null && a.IsMeeting)} of them meetings, in {sw.ElapsedMilliseconds}ms from Outlook.");
            }
            catch (System.Exception e)
            {
                Logger.LogError($"Could not read {label} back into the store for {accountEntryId}.", e);
            }
        }

        /// <summary>
        /// Resolves the task's Outlook id to a live item. A positive override replaces the task's
        /// estimated minutes as the duration; otherwise the estimate is used. Mail subjects have
        /// their prefixes stripped. Any item that is neither a task nor a mail item throws.
        /// </summary>
        public (TimeSpan timeSpan, string task, object outlookTaskItem) StartWork(OutlookTask outlookTask, int scheduledMinutesOverride = 0)
        {
            if (outlookTask == null)
            {
                throw new ArgumentNullException(nameof(outlookTask));
            }
            var namespaceOutlook = _outlookApp.Session;
            var item = namespaceOutlook.GetItemFromID(outlookTask.Id);
            if (item is TaskItem taskItem)
            {
                return (TimeSpan.FromMinutes(scheduledMinutesOverride > 0 ? scheduledMinutesOverride : outlookTask.EstimatedMinutes), taskItem.Subject, taskItem);
            }
            else if (item is MailItem mailItem)
            {
                return (TimeSpan.FromMinutes(scheduledMinutesOverride > 0 ? scheduledMinutesOverride : outlookTask.EstimatedMinutes), StripPrefixesFromSubject(mailItem.Subject), mailItem);
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Uses whatever item the active inspector shows. Tasks take their duration from
        /// `TotalWork`, mail items from `GetMailItemTaskDuration`, and other item types throw.
        /// </summary>
        public (TimeSpan timeSpan, string task, object outlookTaskItem) StartWork()
        {
            var curItem = _outlookApp.ActiveInspector().CurrentItem;
            if (curItem is TaskItem taskItem)
            {
                return (TimeSpan.FromMinutes(taskItem.TotalWork), taskItem.Subject, taskItem);
            }
            else if (curItem is MailItem mailItem)
            {
                return (TimeSpan.FromMinutes(GetMailItemTaskDuration(mailItem)), StripPrefixesFromSubject(mailItem.Subject), mailItem);
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Only `LaterToday` sets a reminder: two hours from now, capped at the last tick of today.
        /// At 20:00 it is 22:00; at 23:00 the result would be 01:00 tomorrow, so it becomes
        /// 23:59:59.9999999 today.
        /// </summary>
        private static void ApplyLaterTodayReminder(object item, ContinuationPreference continuation)
        {
            if (continuation != ContinuationPreference.LaterToday) return;
            var reminder = DateTime.Now.AddHours(2);
            // `endOfDay` holds today's midnight; the cap is made by adding one day and taking away
            // one tick.
            var endOfDay = DateTime.Today;
            if (reminder.Date > endOfDay) reminder = endOfDay.AddDays(1).AddTicks(-1);
            ReminderSupport.Apply(item, reminder);
        }

        /// <summary>
        /// Finishes work on the item in the active inspector. Zero time left marks it complete; any
        /// other value marks it in progress. The remaining minutes are truncated (90.5 becomes 90)
        /// and stored as its work value.
        /// </summary>
        public void StopWork(TimeSpan timeLeft, ContinuationPreference continuation)
        {
            Logger.LogCommand("Stop work", $"timeLeft={timeLeft}, continuation={continuation}");
            var curInspector = _outlookApp.ActiveInspector();
            var curItem = curInspector.CurrentItem;
            if (curItem is TaskItem taskItem)
            {
                taskItem.Status = timeLeft == TimeSpan.Zero ? OlTaskStatus.olTaskComplete : OlTaskStatus.olTaskInProgress;
                taskItem.TotalWork = (int)timeLeft.TotalMinutes;
                if (continuation == ContinuationPreference.LaterToday) ApplyLaterTodayReminder(taskItem, continuation);
                curInspector.Close(OlInspectorClose.olSave);
            }
            else if (curItem is MailItem mailItem)
            {
                // Mail items get status code 2 when done and 1 otherwise through
                // `SetMailItemTaskStatus`.
                SetMailItemTaskStatus(timeLeft == TimeSpan.Zero ? 2 : 1, mailItem);
                SetMailItemTaskDuration((int)timeLeft.TotalMinutes, mailItem);
                if (continuation == ContinuationPreference.LaterToday) ApplyLaterTodayReminder(mailItem, continuation);
                // A finished mail item goes through `UpdateTaskStatus` instead of being saved by
                // closing the inspector.
                if (timeLeft == TimeSpan.Zero)
                {
                    UpdateTaskStatus(OlTaskStatus.olTaskComplete, true);
                }
                else
                {
                    curInspector.Close(OlInspectorClose.olSave);
                }
            }
            else
            {
                throw new InvalidOperationException();
            }
            // Only next-day and next-week choices defer the item here; `LaterToday` was handled by
            // the reminder above.
            switch (continuation)
            {
                case ContinuationPreference.NextWorkingDay:
                    DeferTomorrow(curItem);
                    break;

                case ContinuationPreference.NextWorkingWeek:
                    DeferNextWeek(curItem);
                    break;
            }
        }

        /// <summary>
        /// Same rules as the inspector-based `StopWork`, but acts on an item passed in, such as the
        /// one returned by `StartWork`, and saves it directly. A mail item is saved even after
        /// `UpdateTaskStatus` has run.
        /// </summary>
        public void StopWork(object curItem, TimeSpan timeLeft, ContinuationPreference continuation)
        {
            Logger.LogCommand("Stop work (item)", $"timeLeft={timeLeft}, continuation={continuation}");
            if (curItem is TaskItem taskItem)
            {
                taskItem.Status = timeLeft == TimeSpan.Zero ? OlTaskStatus.olTaskComplete : OlTaskStatus.olTaskInProgress;
                taskItem.TotalWork = (int)timeLeft.TotalMinutes;
                if (continuation == ContinuationPreference.LaterToday) ApplyLaterTodayReminder(taskItem, continuation);
                taskItem.Save();
            }
            else if (curItem is MailItem mailItem)
            {
                SetMailItemTaskStatus(timeLeft == TimeSpan.Zero ? 2 : 1, mailItem);
                SetMailItemTaskDuration((int)timeLeft.TotalMinutes, mailItem);
                if (continuation == ContinuationPreference.LaterToday) ApplyLaterTodayReminder(mailItem, continuation);
                if (timeLeft == TimeSpan.Zero)
                {
                    UpdateTaskStatus(OlTaskStatus.olTaskComplete, true);
                }
                mailItem.Save();
            }
            else
            {
                throw new InvalidOperationException();
            }
            switch (continuation)
            {
                case ContinuationPreference.NextWorkingDay:
                    DeferTomorrow(curItem);
                    break;

                case ContinuationPreference.NextWorkingWeek:
                    DeferNextWeek(curItem);
                    break;
            }
        }

        /// <summary>
        /// The conversation a task came from, read through Outlook.
        /// </summary>
        public IReadOnlyList<MyPA.Planning.ConversationMessage> ReadConversation(OutlookTask task)
        {
            // A task without an Outlook id yields an empty list rather than an error.
            if (task == null || string.IsNullOrEmpty(task.Id)) return Array.Empty<MyPA.Planning.ConversationMessage>();
            var sw = Stopwatch.StartNew();
            // Account display names are passed as the user's own addresses, along with
            // `MaxRepairMoves`.
            var messages = Conversations.Read(task.Id, SelfAddresses(), MaxRepairMoves);
            sw.Stop();
            Logger.LogInfo($"Thread for '{task.Title}': {messages.Count} message(s) in {sw.ElapsedMilliseconds}ms.");
            return messages;
        }

        public void FillConversationSnippets(IReadOnlyList<MyPA.Planning.ConversationMessage> messages, int limit) =>
            Conversations.FillSnippets(messages, limit);

        /// <summary>
        /// Yields the display names of configured accounts and skips blank ones. It is evaluated
        /// lazily each time it is enumerated.
        /// </summary>
        IEnumerable<string> SelfAddresses()
        {
            foreach (var account in GetConfiguredAccounts())
                if (!string.IsNullOrWhiteSpace(account.DisplayName)) yield return account.DisplayName;
        }

        MyPA.Planning.ConversationReader Conversations
        {
            get
            {
                // The reader is created on first use under `_conversationsGate`, so concurrent
                // callers share one instance.
                lock (_conversationsGate)
                {
                    if (_conversations == null) _conversations = new MyPA.Planning.ConversationReader(_outlookApp);
                    return _conversations;
                }
            }
        }

        /// <summary>Runs an action against one mail item, releasing it afterwards.</summary>
        public bool WithMailItem(string entryId, Action<object> action)
        {
            if (string.IsNullOrEmpty(entryId) || action == null) return false;
            object obj = null;
            try
            {
                // True is returned only when the item resolves and the action completes without
                // throwing; any exception, including one from the action, is logged and gives
                // false.
                obj = _outlookApp.Session.GetItemFromID(entryId);
                if (obj == null) return false;
                action(obj);
                return true;
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not open the message " + entryId + ".", e);
                return false;
            }
            finally
            {
                // The item is released as soon as the action returns, so the action must not keep
                // it for later use.
                if (obj != null && Marshal.IsComObject(obj)) Marshal.ReleaseComObject(obj);
            }
        }

        /// <summary>
        /// For a task made from a mail item, shows every message in the same conversation: the
        /// explorer moves to the mail's folder, searches all folders for its conversation topic,
        /// and comes to the front. Other item types do nothing, and errors are logged.
        /// </summary>
        public void FindRelatedEmails(OutlookTask task)
        {
            if (task == null || string.IsNullOrEmpty(task.Id)) return;
            try
            {
                var obj = _outlookApp.Session.GetItemFromID(task.Id);
                try
                {
                    if (obj is MailItem mailItem)
                    {
                        var explorer = _outlookApp.ActiveExplorer();
                        var searchCriteria = "[Conversation]:=\"" + mailItem.ConversationTopic + "\"";
                        if (!string.IsNullOrEmpty(searchCriteria) && explorer != null)
                        {
                            explorer.CurrentFolder = (MAPIFolder)mailItem.Parent;
                            explorer.Search(searchCriteria, OlSearchScope.olSearchScopeAllFolders);
                            explorer.Display();
                            explorer.Activate();
                        }
                    }
                }
                finally
                {
                    // The item is released whether or not the search ran.
                    if (obj != null && Marshal.IsComObject(obj))
                    {
                        Marshal.ReleaseComObject(obj);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogError("Failed to find related emails for task.", ex);
            }
        }
    }
}
