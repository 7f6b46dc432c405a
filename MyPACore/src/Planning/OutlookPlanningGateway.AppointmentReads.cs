/*
 * Reads an Outlook calendar folder into OutlookAppointment records and the account's contact
 * folders into AddressBookEntry records. ReadAppointmentItems sorts and restricts the folder's
 * items, then reads each appointment one of two ways. A generated block after the reference time
 * gets a short read for commit. Any other item gets a full read that sets times, zone and status
 * flags, and judges meetings against five keyword lists, reusing a prior verdict from carryForward
 * when it still holds. Item counts and reading time build up in _readItems and _readMs until
 * TakeReadCost drains them. ReadAddressBook reads the default contacts folder and the user's own
 * subfolders through column tables, reading a folder item by item when its table yields no
 * addresses. One EntryID set drops repeats across folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using MyPA.Contacts;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA.Planning
{
    public sealed partial class OutlookPlanningGateway : IBlockCommitTarget
    {
        /// <summary>
        /// Appends records to list and never clears it. With keepOutlookItemRefs set, each added
        /// record holds its live AppointmentItem, and the caller must release it; otherwise every
        /// item is released here. carryForward is looked up by each new record's StoreKey.
        /// </summary>
        private void ReadAppointmentItems(Outlook.MAPIFolder folder, string filter, IList<OutlookAppointment> list, int taskSetId, string accountEntryId, bool keepOutlookItemRefs,
            DateTime? agendaReferenceTime, bool generatedBlocksForCommitOnly,
            IReadOnlyDictionary<string, OutlookAppointment> carryForward = null)
        {
            // Classification needs five keyword lists. Read each list once,
            // here, and never from inside a loop.
            var internalKeywords = _settings.InternalAddressKeywordsList;
            var outsideMeetingKeywords = _settings.OutsideMeetingLocationKeywordsList;
            var remoteMeetingLocationKeywords = _settings.RemoteMeetingLocationKeywordsList;
            var remoteMeetingBodyKeywords = _settings.RemoteMeetingBodyKeywordsList;
            var officeMeetingKeywords = _settings.OfficeMeetingLocationKeywordsList;

            // The classification policy's identity. A keyword edit changes the
            // stamp, so every meeting re-classifies.
            string classificationStamp = MyPA.Contacts.AttendeeCarryForward.Stamp(
                internalKeywords, outsideMeetingKeywords, remoteMeetingLocationKeywords,
                remoteMeetingBodyKeywords, officeMeetingKeywords);
            // Counts meetings whose attendee data was restored from carryForward rather than read.
            // It is only used in the closing log line.
            int carried = 0;

            // clock covers the restriction, reading the per-item work, attendees
            // the attendee and organiser reads, and stopwatch the whole call.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var reading = new System.Diagnostics.Stopwatch();
            var attendees = new System.Diagnostics.Stopwatch();
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // short_ and full count the records added by the two read paths. Dropped and skipped
            // items are in neither count, and their sum is what goes into _readItems.
            var short_ = 0;
            var full = 0;

            Outlook.Items items = null, restricted = null;
            try
            {
                items = folder.Items;
                // Outlook only expands recurring series into separate occurrences when the
                // collection is sorted on Start. So the sort comes first, IncludeRecurrences
                // second, and Restrict last so that the restricted view inherits both.
                items.Sort("[Start]");
                items.IncludeRecurrences = true;
                restricted = items.Restrict(filter);
                // Stopped here so clock covers only getting, sorting and restricting the items,
                // not the walk.
                clock.Stop();

                foreach (var o in restricted)
                {
                    reading.Start();
                    var item = o as Outlook.AppointmentItem;
                    // Anything in the view that is not an AppointmentItem is released at once and
                    // adds no record.
                    if (item == null)
                    {
                        if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
                        reading.Stop();
                        continue;
                    }

                    // The item is released on every exit from the try unless
                    // it was handed over or released already.
                    bool transferred = false;
                    // Declared outside the try so the finally can release it if a later read
                    // throws.
                    Outlook.Recipients recipients = null;
                    try
                    {
                        // SafeCategories yields null when the property cannot be read, and that
                        // null is what IsGeneratedCategory then sees.
                        string category = SafeCategories(item);
                        bool generated = OutlookProperties.IsGeneratedCategory(category);

                        var a = new OutlookAppointment();
                        a.AccountEntryId = accountEntryId;

                        // A generated block starting after the reference time is
                        // read short for the commit: identity, title and times.
                        if (generated && generatedBlocksForCommitOnly && agendaReferenceTime.HasValue)
                        {
                            // Only a start strictly after the reference time takes the short path.
                            // With the reference at 10:00, a block starting 10:30 is read short,
                            // while one starting at 10:00 falls through to the full read.
                            var leanStart = item.Start;
                            if (leanStart > agendaReferenceTime.Value)
                            {
                                a.Generated = true;
                                a.TaskSetId = taskSetId;
                                a.Category = category;
                                a.Title = item.Subject;
                                a.StartTime = leanStart;
                                a.EndTime = item.End;
                                a.DisplayStartTime = a.StartTime;
                                a.DisplayEndTime = a.EndTime;
                                a.Id = item.EntryID;

                                var leanStamp = ReadExistingBlock(item, a.Id, leanStart);
                                a.BlockId = leanStamp.BlockId;
                                a.BlockContentHash = leanStamp.ContentHash;

                                // Either the record now owns the COM item or it is released here.
                                // Setting transferred stops the finally from releasing it a second
                                // time.
                                if (keepOutlookItemRefs)
                                    a.OutlookItem = item;
                                else
                                    Marshal.ReleaseComObject(item);
                                transferred = true;

                                list.Add(a);
                                short_++;
                                // The continue still runs the finally, which stops the reading
                                // stopwatch; recipients is null on this path.
                                continue;
                            }
                        }

                        // Read once and reused below for the free, tentative, out-of-office and
                        // working-elsewhere flags.
                        var busyStatus = item.BusyStatus;
                        bool allDayEvent = item.AllDayEvent;

                        // Location is read once; the body only when something
                        // below actually needs it.
                        string location = generated ? string.Empty : item.Location;
                        string bodyValue = null;
                        bool bodyLoaded = false;

                        // Fetches the body at most once, and only on first use; a null body
                        // becomes an empty string. Its callers are the work-location parse, the
                        // Body assignment for generated items, and the remote-keyword test.
                        string LoadBody()
                        {
                            if (!bodyLoaded)
                            {
                                bodyValue = item.Body ?? string.Empty;
                                bodyLoaded = true;
                            }
                            return bodyValue;
                        }

                        // BRANCH 1: All-day work-location events
                        if (allDayEvent)
                        {
                            // Only a Categories value exactly equal to this text, in this case,
                            // marks a work-location event.
                            a.IsWorkLocation = (category == "Work Location");
                            int locInt;
                            // The trimmed body must parse as an integer, which is cast straight to
                            // WorkLocation. A body of " 2 " gives (WorkLocation)2; a non-numeric
                            // body leaves WorkLocation unset.
                            if (a.IsWorkLocation && int.TryParse(LoadBody().Trim(), out locInt))
                                a.WorkLocation = (WorkLocation)locInt;

                            // A free all-day event that is not a work location is dropped. It is
                            // released, marked transferred so the finally leaves it alone, and not
                            // counted.
                            if (busyStatus == Outlook.OlBusyStatus.olFree && !a.IsWorkLocation)
                            {
                                Marshal.ReleaseComObject(item);
                                transferred = true;
                                continue;
                            }
                        }

                        // BRANCH 2: Full-day and normal events
                        a.StartTime = item.Start;
                        a.EndTime = item.End;
                        if (allDayEvent)
                        {
                            // All-day bounds are passed through NearestMidnight before the display
                            // copies below are taken from them.
                            a.StartTime = OutlookProperties.NearestMidnight(a.StartTime);
                            a.EndTime = OutlookProperties.NearestMidnight(a.EndTime);
                        }

                        // A timed item carries the zone it starts in; a generated
                        // block is always in the home zone.
                        if (!allDayEvent)
                        {
                            // All-day items leave SourceTimeZoneId unset. A timed non-generated
                            // item can also get null when StartZoneOf fails.
                            a.SourceTimeZoneId = generated
                                ? HomeTime.HomeZone.Id
                                : StartZoneOf(item);
                        }

                        a.DisplayStartTime = a.StartTime;
                        a.DisplayEndTime = a.EndTime;

                        a.Title = item.Subject;
                        a.Category = category;
                        // The full body is stored only for generated items read for display.
                        // Otherwise Body is whatever the work-location parse already loaded, else
                        // null. A body loaded later for the remote-keyword test is not stored.
                        a.Body = generated && !generatedBlocksForCommitOnly ? LoadBody()
                            : bodyLoaded ? bodyValue
                            : null;

                        a.Location = location;
                        a.Id = item.EntryID;
                        a.ReminderMinutes = item.ReminderMinutesBeforeStart;
                        // A free all-day work-location event is kept, but is not flagged as
                        // all-day.
                        a.AllDayEvent = allDayEvent && busyStatus != Outlook.OlBusyStatus.olFree;
                        a.Recurring = item.IsRecurring;
                        a.WorkingElsewhere = (busyStatus == Outlook.OlBusyStatus.olWorkingElsewhere);
                        a.TaskSetId = taskSetId;

                        a.IsTentative = (busyStatus == Outlook.OlBusyStatus.olTentative);
                        a.IsOutOfOffice = (busyStatus == Outlook.OlBusyStatus.olOutOfOffice);
                        // The raw busy status, carried alongside the flags above.
                        a.BusyStatus = (int)busyStatus;
                        a.IsPrivate = (item.Sensitivity == Outlook.OlSensitivity.olPrivate);
                        a.Priority = (int)item.Importance;
                        a.ExternalMeeting = false;

                        // AgendaHiddenDate is set for today's past events only;
                        // null for everything else.
                        if (agendaReferenceTime.HasValue)
                        {
                            // With the reference at 14:00, a meeting today from 09:00 to 10:00
                            // gets today's date. One ending at 15:00 gets null, and so does
                            // yesterday's meeting, whose start date differs.
                            var referenceDate = agendaReferenceTime.Value;
                            bool isTodaysPastEvent = a.EndTime <= referenceDate
                                && a.StartTime.Date == referenceDate.Date;
                            a.AgendaHiddenDate = isTodaysPastEvent ? (DateTime?)referenceDate.Date : null;
                        }
                        else
                        {
                            a.AgendaHiddenDate = null;
                        }

                        // Meeting classification applies to real, non-free items only.
                        bool isShallowCandidate = (!generated && busyStatus != Outlook.OlBusyStatus.olFree);

                        // Generated blocks and free items skip classification entirely and keep
                        // IsMeeting and ExternalMeeting false.
                        if (isShallowCandidate)
                        {
                            // On failure LastModified keeps its default, and that value is what
                            // CanCarry is given below.
                            try { a.LastModified = item.LastModificationTime; }
                            catch { /* left unset */ }
                            // Stored on every classified record, so a later read can pass this
                            // record back through carryForward and compare stamps.
                            a.ClassificationStamp = classificationStamp;
                            OutlookAppointment prior;
                            // The prior record is reused only if it is found by StoreKey and
                            // CanCarry accepts it against this read's LastModified and the current
                            // stamp. Otherwise the full classification below runs.
                            if (carryForward != null &&
                                carryForward.TryGetValue(a.StoreKey, out prior) &&
                                MyPA.Contacts.AttendeeCarryForward.CanCarry(prior,
                                    a.LastModified, classificationStamp))
                            {
                                // Unchanged since it was classified: restore the
                                // attendee data and flags without reading them again.
                                MyPA.Contacts.AttendeeCarryForward.Carry(prior, a);
                                carried++;
                            }
                            else
                            {
                                // Left at its default when the status cannot be read.
                                try { a.MeetingStatus = (int)item.MeetingStatus; }
                                catch { /* left unset */ }

                                // Held in the outer variable so the finally releases it if
                                // anything below throws.
                                recipients = isShallowCandidate
                                    ? item.Recipients
                                    : null;

                                // More than one recipient or any location makes it a meeting. A
                                // single-recipient item with no location stays a non-meeting and
                                // gets no attendee data.
                                if ((recipients != null && recipients.Count > 1) || !string.IsNullOrEmpty(location))
                                {
                                    a.IsMeeting = true;

                                    attendees.Start();
                                    // Each attendee line is read alone, so one failing property
                                    // leaves only that value null.
                                    string organizerName = null, required = null, optional = null;
                                    try { organizerName = item.Organizer; } catch { /* no organizer */ }
                                    try { required = item.RequiredAttendees; } catch { /* no required */ }
                                    try { optional = item.OptionalAttendees; } catch { /* no optional */ }
                                    a.Attendees = MyPA.Contacts.AttendeeCarryForward.FromAttendeeLines(
                                        organizerName, required, optional);
                                    attendees.Stop();

                                    // Set only by the organiser check below, and later used in the
                                    // office-meeting test.
                                    bool externalOrganizer = false;
                                    attendees.Start();
                                    if (recipients != null)
                                    {
                                        int recipientCount = recipients.Count;
                                        // Recipients is a 1-based collection. The loop stops at
                                        // the first recipient whose lowercased address contains no
                                        // internal keyword. With an empty keyword list, the first
                                        // recipient already makes the meeting external.
                                        for (int i = 1; i <= recipientCount; i++)
                                        {
                                            Outlook.Recipient recip = null;
                                            try
                                            {
                                                recip = recipients[i];
                                                string addressRaw = recip.Address ?? string.Empty;
                                                string address = addressRaw.ToLower();
                                                var isInternal = internalKeywords.Any(keyword => address.Contains(keyword));
                                                if (!isInternal)
                                                {
                                                    a.ExternalMeeting = true;
                                                    break;
                                                }
                                            }
                                            finally
                                            {
                                                // Runs on the break as well, so every fetched
                                                // recipient is released.
                                                if (recip != null) Marshal.ReleaseComObject(recip);
                                            }
                                        }

                                        // Recipients omits the organizer, so a meeting
                                        // the loop found internal is judged on its
                                        // organizer as well.
                                        if (!a.ExternalMeeting &&
                                            item.MeetingStatus != Outlook.OlMeetingStatus.olNonMeeting)
                                        {
                                            // A missing organiser, or one whose address matches no
                                            // internal keyword, makes the meeting external. The
                                            // organiser object is released right after the test.
                                            Outlook.AddressEntry organizer = item.GetOrganizer();
                                            if (organizer == null ||
                                                internalKeywords.All(keyword =>
                                                    (organizer.Address ?? string.Empty).ToLower().Contains(keyword) == false))
                                            {
                                                a.ExternalMeeting = true;
                                                externalOrganizer = true;
                                            }
                                            if (organizer != null) Marshal.ReleaseComObject(organizer);
                                        }
                                    }
                                    attendees.Stop();

                                    // Lowercased once here, so the keyword tests below match
                                    // against the lowercase text.
                                    location = (location ?? "").ToLower();

                                    // An outside-location keyword wins over all the remote and
                                    // office tests.
                                    if (outsideMeetingKeywords.Any(keyword => location.Contains(keyword)))
                                    {
                                        a.InPersonMeeting = true;
                                        a.OfficeMeeting = false;
                                    }
                                    else if ((location == "" && remoteMeetingBodyKeywords.All(keyword => LoadBody().Contains(keyword) == false)) ||
                                        (location != "" && remoteMeetingLocationKeywords.All(keyword => location.Contains(keyword) == false)))
                                    {
                                        a.InPersonMeeting = true;

                                        // A blank location with an internal organizer, or
                                        // an office keyword in the location, makes it an
                                        // office meeting.
                                        if (location == "" && !externalOrganizer ||
                                            officeMeetingKeywords.Any(keyword => location.Contains(keyword.ToLower())))
                                        {
                                            a.OfficeMeeting = true;
                                        }
                                    }
                                }
                            }
                        }

                        // Set after classification so that both paths leave Generated on the
                        // record.
                        a.Generated = generated;

                        // Read the owned-block identity off every generated item.
                        if (generated)
                        {
                            // Uses a.StartTime as set by the full read, where the short path
                            // passed the raw start it read.
                            ExistingBlock existing = ReadExistingBlock(item, a.Id, a.StartTime);
                            a.BlockId = existing.BlockId;
                            a.BlockContentHash = existing.ContentHash;
                        }

                        if (keepOutlookItemRefs)
                            a.OutlookItem = item;
                        else
                            Marshal.ReleaseComObject(item);
                        // From here the item is either owned by the record or released, so the
                        // finally must not touch it.
                        transferred = true;

                        // Release any Recipients; the item ref is either
                        // kept or released above, never leaked.
                        if (recipients != null) Marshal.ReleaseComObject(recipients);
                        // Nulled so the finally does not release the collection a second time.
                        recipients = null;

                        list.Add(a);
                        full++;
                        continue;
                    }
                    catch (COMException ex)
                    {
                        // A COM failure skips only this item, and the finally releases whatever it
                        // holds. Any other exception leaves the method after both finally blocks
                        // have run.
                        Logger.LogVerbose("Skipped an unreadable appointment while loading: " + ex.Message);
                        continue;
                    }
                    finally
                    {
                        if (recipients != null)
                        {
                            // Release failures are ignored so that cleanup cannot raise a second
                            // exception.
                            try { Marshal.ReleaseComObject(recipients); } catch { }
                        }
                        if (!transferred)
                        {
                            try { Marshal.ReleaseComObject(item); } catch { }
                        }
                        // Runs on every exit, so reading covers each item's whole turn, including
                        // skipped ones.
                        reading.Stop();
                    }
                }
            }
            finally
            {
                // The restricted view is released before the collection it came from.
                if (restricted != null) { try { Marshal.ReleaseComObject(restricted); } catch { } }
                if (items != null) { try { Marshal.ReleaseComObject(items); } catch { } }
            }

            stopwatch.Stop();

            // Everything this folder read did not account for: walking the
            // collection.
            var walking = Math.Max(0L, stopwatch.ElapsedMilliseconds
                - clock.ElapsedMilliseconds - reading.ElapsedMilliseconds);

            // Interlocked, because these counters are shared with TakeReadCost, which may drain
            // them from another thread.
            System.Threading.Interlocked.Add(ref _readItems, short_ + full);
            System.Threading.Interlocked.Add(ref _readMs, reading.ElapsedMilliseconds);

            Logger.LogVerbose(
                "Appointment read for " + Describe(accountEntryId) + ": "
                + stopwatch.ElapsedMilliseconds + "ms total = "
                + clock.ElapsedMilliseconds + "ms restricting, "
                + walking + "ms walking, "
                + reading.ElapsedMilliseconds + "ms reading " + (short_ + full) + " item(s) ("
                + short_ + " short, " + full + " full), "
                + attendees.ElapsedMilliseconds + "ms of it on attendees and organisers, "
                + carried + " meeting(s) carried forward unchanged.");
        }

        /// <summary>
        /// What the item readers spent since this was last asked, and how many
        /// items that reading covered. Taking it resets both counters.
        /// </summary>
        public bool TakeReadCost(out int items, out TimeSpan reading)
        {
            // Each Exchange reads a counter and zeroes it in one step, so an Add cannot slip in
            // between the read and the reset.
            var itemCount = System.Threading.Interlocked.Exchange(ref _readItems, 0);
            var milliseconds = System.Threading.Interlocked.Exchange(ref _readMs, 0);
            // Clamped so that a total above int.MaxValue cannot overflow the int cast.
            items = (int)Math.Min(int.MaxValue, itemCount);
            reading = TimeSpan.FromMilliseconds(milliseconds);
            // Returns false when no items were read since the last take, though reading still
            // reports any time that was recorded.
            return itemCount > 0;
        }

        /// <summary>
        /// Shortens an account entry ID for log lines. A 20-character ID prints as "..." plus its
        /// last 12 characters; 12 or fewer print whole.
        /// </summary>
        private static string Describe(string accountEntryId)
        {
            if (string.IsNullOrEmpty(accountEntryId)) return "an unnamed calendar";
            return accountEntryId.Length > 12 ? "..." + accountEntryId.Substring(accountEntryId.Length - 12) : accountEntryId;
        }

        /// <summary>
        /// Returns the zone ID an item starts in, or null when the item has no start zone or the
        /// read fails. The finally releases the zone object even after the return value is taken.
        /// </summary>
        private static string StartZoneOf(Outlook.AppointmentItem item)
        {
            Outlook.TimeZone zone = null;
            try { zone = item.StartTimeZone; return zone != null ? zone.ID : null; }
            catch (Exception ex)
            {
                Logger.LogVerbose("Could not read an appointment's time zone: " + ex.Message);
                return null;
            }
            finally
            {
                if (zone != null) Marshal.ReleaseComObject(zone);
            }
        }

        /// <summary>
        /// Formats a date for an Outlook Restrict filter.
        /// </summary>
        internal static string JetDate(DateTime value) =>
            value.ToString("g", System.Globalization.CultureInfo.CurrentCulture);

        /// <summary>
        /// Gives null both for a null item and for a Categories read that throws.
        /// </summary>
        private static string SafeCategories(Outlook._AppointmentItem item)
        {
            try { return item == null ? null : item.Categories; } catch { return null; }
        }

        /// <summary>
        /// Each folder is released right after it is read, whether or not the read succeeds. Since
        /// seen spans all the folders, a listing already taken from one folder is skipped in the
        /// rest.
        /// </summary>
        public IReadOnlyList<MyPA.Contacts.AddressBookEntry> ReadAddressBook(string accountEntryId)
        {
            var result = new List<MyPA.Contacts.AddressBookEntry>();
            // Compared without regard to case.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);     // one person, one listing

            var folders = ContactFolders(accountEntryId);
            var read = new List<string>();
            foreach (var folder in folders)
            {
                try
                {
                    // The name is taken before reading, so a folder whose read fails still appears
                    // in the log line.
                    read.Add(FolderName(folder));
                    ReadContactFolder(folder, accountEntryId, result, seen);
                }
                finally { Marshal.ReleaseComObject(folder); }
            }

            if (read.Count > 1)
                Logger.LogInfo("Read contacts for " + Describe(accountEntryId) + " from: " + string.Join(", ", read) + ".");

            return result;
        }

        /// <summary>
        /// Every contact folder in the account's store: the default one first,
        /// then the user's own contact folders beneath it.
        /// </summary>
        private IReadOnlyList<Outlook.MAPIFolder> ContactFolders(string accountEntryId)
        {
            // The caller owns every folder returned here and must release each one, as
            // ReadAddressBook does.
            var folders = new List<Outlook.MAPIFolder>();

            var defaults = OpenContactsFolder(accountEntryId);
            // With no default contacts folder the account yields an empty list, and no subfolders
            // are searched.
            if (defaults == null) return folders;
            folders.Add(defaults);

            // Children of the default folder are examined at depth 0. Recursion stops at depth 3,
            // so folders up to three levels below the default are collected.
            Descend(defaults, 0);

            return folders;

            void Descend(Outlook.MAPIFolder parent, int depth)
            {
                // The depth and count ceilings keep a walk that somehow loops
                // from continuing forever.
                if (depth >= 3 || folders.Count >= ProgressRowInterval) return;

                Outlook.Folders subfolders = null;
                try
                {
                    subfolders = parent.Folders;
                    if (subfolders == null) return;

                    // An unwanted child is released at once; a wanted one stays in folders for the
                    // caller and is then searched in turn.
                    foreach (Outlook.MAPIFolder child in subfolders)
                    {
                        bool wanted = false;
                        try { wanted = IsTheUsersOwnContactFolder(child); } catch { }
                        if (!wanted) { Marshal.ReleaseComObject(child); continue; }

                        folders.Add(child);
                        Descend(child, depth + 1);
                    }
                }
                catch (Exception ex)
                {
                    // A failure here stops only this parent's listing; folders already added are
                    // kept.
                    Logger.LogVerbose("Could not list the contact subfolders for " + accountEntryId + ": " + ex.Message);
                }
                finally
                {
                    if (subfolders != null) Marshal.ReleaseComObject(subfolders);
                }
            }
        }

        /// <summary>
        /// Whether a contact folder is the user's own: a contact folder that is
        /// not hidden and whose container class, if any, is IPF.Contact.
        /// </summary>
        private bool IsTheUsersOwnContactFolder(Outlook.MAPIFolder folder)
        {
            // A folder whose default item type cannot be read is treated as not wanted.
            try { if (folder.DefaultItemType != Outlook.OlItemType.olContactItem) return false; }
            catch { return false; }

            bool hidden;
            // A hidden property that is absent, unreadable or not a bool counts as not hidden.
            if ((ReadFolderProperty(folder, HiddenProperty) is bool flag ? hidden = flag : hidden = false) && hidden)
                return false;

            // The Unicode container class is tried first, and the ANSI one only when the first is
            // not a string.
            var containerClass = ReadFolderProperty(folder, ContainerClassUnicode) as string
                ?? ReadFolderProperty(folder, ContainerClassAnsi) as string;

            if (containerClass == null) return true;                       // no container class at all
            // Trimmed and matched without regard to case. "ipf.contact " passes, but a longer
            // class such as "IPF.Contact.Custom" does not.
            return string.Equals(containerClass.Trim(), "IPF.Contact", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives null for any failure, a missing property included, and always releases the
        /// accessor.
        /// </summary>
        private static object ReadFolderProperty(Outlook.MAPIFolder folder, string dasl)
        {
            Outlook.PropertyAccessor accessor = null;
            try { accessor = folder.PropertyAccessor; return accessor == null ? null : accessor.GetProperty(dasl); }
            catch { return null; }
            finally { if (accessor != null) Marshal.ReleaseComObject(accessor); }
        }

        /// <summary>
        /// Reads one folder through a column table and adds new entries to result. Entries already
        /// in seen are skipped.
        /// </summary>
        private void ReadContactFolder(Outlook.MAPIFolder folder, string accountEntryId, List<MyPA.Contacts.AddressBookEntry> result, HashSet<string> seen)
        {
            Outlook.Table table = null;
            // read counts contact rows with an EntryID, kept counts those added, and skipped
            // counts those with no keys. A repeated EntryID lands in none of the last two.
            var read = 0; var kept = 0; var skipped = 0;

            // A column the folder will not serve makes Columns.Add throw. Each
            // optional column is asked for on its own, so a refused one leaves
            // that part of a listing blank rather than taking all of it out.
            var refused = new List<string>();
            // Captures table, so it may only be called after the table has been obtained.
            void Optional(string column)
            {
                try { table.Columns.Add(column); }
                catch { refused.Add(column); }
            }

            // EntryID is what each listing is keyed by.
            try
            {
                table = folder.GetTable();
                if (table == null) return;

                // Cleared so only the requested columns come back. EntryID and MessageClass are
                // required; if either is refused, the catch ends the read of this folder.
                table.Columns.RemoveAll();
                table.Columns.Add("EntryID");
                table.Columns.Add("MessageClass");

                Optional("Categories");
                Optional(DisplayNameColumn);
                Optional(CompanyNameColumn);
                Optional(Email1Column);
                Optional(Email2Column);
                Optional(Email3Column);
                foreach (var p in PhoneColumns) Optional(p.Column);

                while (!table.EndOfTable)
                {
                    Outlook.Row row = null;
                    try
                    {
                        row = table.GetNextRow();
                        // A null row ends the walk as if the table had run out.
                        if (row == null) break;

                        // Only contacts, so a folder that nests anything else
                        // still yields just the people.
                        var messageClass = GetRowString(row, "MessageClass") ?? string.Empty;
                        // Prefix matching keeps derived classes such as IPM.Contact.Custom and
                        // passes over distribution lists and other items. The continue still
                        // releases the row.
                        if (!messageClass.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase)) continue;

                        var entryId = GetRowString(row, "EntryID");
                        // A row without an EntryID is dropped before it is counted as read.
                        if (string.IsNullOrEmpty(entryId)) continue;
                        read++;

                        var entry = new MyPA.Contacts.AddressBookEntry(
                            entryId,
                            accountEntryId,
                            GetRowString(row, DisplayNameColumn),
                            new[]
                            {
                                GetRowString(row, Email1Column),
                                GetRowString(row, Email2Column),
                                GetRowString(row, Email3Column),
                            },
                            GetRowString(row, CompanyNameColumn),
                            GetRowString(row, "Categories"),
                            PhoneColumns.Select(p => new MyPA.Contacts.ContactPhone(p.Label, GetRowString(row, p.Column))));

                        // A person with nothing to reach them on is counted, not listed.
                        if (entry.Keys.Count == 0) { skipped++; continue; }

                        // A repeat is dropped without counting as kept or skipped.
                        if (!seen.Add(entryId)) continue;
                        result.Add(entry);
                        kept++;
                    }
                    finally { if (row != null) Marshal.ReleaseComObject(row); }
                }
            }
            catch (Exception ex)
            {
                // Entries added before the failure stay in result.
                Logger.LogError("Could not read the contacts for " + Describe(accountEntryId) + ".", ex);
            }
            finally { if (table != null) Marshal.ReleaseComObject(table); }

            if (refused.Count > 0)
                Logger.LogInfo(FolderName(folder) + " would not serve " + refused.Count + " contact column(s): " + string.Join(", ", refused) + ".");

            Logger.LogVerbose(FolderName(folder) + ": " + read + " contact row(s), " + kept + " kept, " + skipped + " with no address.");

            // A table that served contacts but not one address is read again
            // item by item.
            if (read > 0 && kept == 0 && skipped == read)
                ReadContactFolderTheSlowWay(folder, accountEntryId, result, seen);
        }

        /// <summary>
        /// The item-by-item fallback. The display name is FullName, or FileAs when that is null,
        /// and there are three phones with fixed labels. Entries without keys, or already in seen,
        /// are not added.
        /// </summary>
        private void ReadContactFolderTheSlowWay(Outlook.MAPIFolder folder, string accountEntryId, List<MyPA.Contacts.AddressBookEntry> result, HashSet<string> seen)
        {
            Outlook.Items contacts = null;
            int kept = 0;
            try
            {
                contacts = folder.Items;
                if (contacts == null) return;

                foreach (var o in contacts)
                {
                    // Non-contact items give null here; the continue still runs the finally that
                    // releases them.
                    var contact = o as Outlook.ContactItem;
                    try
                    {
                        if (contact == null) continue;

                        var entry = new MyPA.Contacts.AddressBookEntry(
                            contact.EntryID,
                            accountEntryId,
                            contact.FullName ?? contact.FileAs,
                            new[] { contact.Email1Address, contact.Email2Address, contact.Email3Address },
                            contact.CompanyName,
                            contact.Categories,
                            new[]
                            {
                                new MyPA.Contacts.ContactPhone("Mobile", contact.MobileTelephoneNumber),
                                new MyPA.Contacts.ContactPhone("Work", contact.BusinessTelephoneNumber),
                                new MyPA.Contacts.ContactPhone("Home", contact.HomeTelephoneNumber),
                            });

                        if (entry.Keys.Count > 0 && seen.Add(entry.EntryId))
                        {
                            result.Add(entry);
                            kept++;
                        }
                    }
                    catch { /* one unreadable contact must not end the list */ }
                    finally { Marshal.ReleaseComObject(o); }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not read " + FolderName(folder) + " item by item.", ex);
            }
            finally { if (contacts != null) Marshal.ReleaseComObject(contacts); }

            // Logged even after a failure, with the count kept up to that point.
            Logger.LogInfo("Read " + FolderName(folder) + " item by item after the table gave no addresses: " + kept + " contact(s).");
        }

        /// <summary>
        /// Falls back to a generic label when the folder is null, has no name, or its name cannot
        /// be read.
        /// </summary>
        private static string FolderName(Outlook.MAPIFolder folder)
        {
            try { return folder?.Name ?? "a contact folder"; } catch { return "a contact folder"; }
        }
    }
}
