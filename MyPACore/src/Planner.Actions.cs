using System;
using System.Runtime.InteropServices;
using MyPA;
using MyPA.MachineLearning;
using MyPA.Planning;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OutlookInterop = Microsoft.Office.Interop.Outlook;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Win32;
using MyPACore.Properties;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MyPA
{
    public partial class Planner
    {
        #region Maintenance

        public void FlagTasksForNextWeek( bool changeStartDate = true, bool workWeek = true )
        {
            Logger.LogCommand(
                "Flag tasks for next week",
                string.Format( "changeStartDate={0}, workWeek={1}", changeStartDate, workWeek ) );
            Cursor.Current = Cursors.WaitCursor;
            ForEachSelectedItemThatMayMove( item => FlagTaskForNextWeek( changeStartDate, workWeek, item ) );
            Cursor.Current = Cursors.Default;
        }

        private dynamic FlagTaskForNextWeek( bool changeStartDate, bool workWeek, dynamic item )
        {
            // The due date sits at the end of next week, and the start date is four days before
            // the Friday of it, the Monday of the same week. Without workWeek the due date moves
            // on to that week's Sunday.
            DateTime dueDate = SweepScheduleHelper.GetEndOfNextWeek( DateTime.Today );
            DateTime startDate = dueDate.AddDays( -4 );
            dueDate = SweepScheduleHelper.GetEndOfWeek( dueDate, workWeek );
            return FlagTasksForDate( changeStartDate ? startDate : (DateTime?)null, dueDate, null, item );
        }

        /// <summary>
        /// Flags an item for a date range: a task gets the dates and is reopened, a mail is
        /// flagged with them. A null start leaves the start as it was. With a reminder, it goes
        /// off at that time on the due date; without one, a mail's reminder is removed. Received
        /// mail moves to reference once flagged and the moved item is returned; anything else
        /// comes back as it was passed.
        /// </summary>
        private dynamic FlagTasksForDate( DateTime? startDate, DateTime dueDate, TimeSpan? reminder, dynamic item )
        {
            OutlookInterop.TaskItem task = item as OutlookInterop.TaskItem;
            if( task != null )
            {
                if( startDate.HasValue )
                    task.StartDate = startDate.Value;
                task.DueDate = dueDate;
                task.Complete = false;
                if( reminder.HasValue )
                {
                    task.ReminderSet = true;
                    task.ReminderTime = dueDate.Date + reminder.Value;
                }
                task.Save();
            }
            else
            {
                OutlookInterop.MailItem mail = item as OutlookInterop.MailItem;
                if( mail != null )
                {
                    // A mail that isn't flagged gets a flag with no dates, so the dates set below
                    // have a task to hold them.
                    if( !mail.IsMarkedAsTask )
                        mail.MarkAsTask( OutlookInterop.OlMarkInterval.olMarkNoDate );
                    else if( mail.TaskCompletedDate.Year < 2100 )
                    {
                        // A previously completed task: clear the flag, then
                        // mark it again.
                        mail.ClearTaskFlag();
                        mail.MarkAsTask( OutlookInterop.OlMarkInterval.olMarkNoDate );
                    }
                    // The start date is set before the due date, matching the order used for task
                    // items.
                    if( startDate.HasValue )
                        mail.TaskStartDate = startDate.Value;
                    mail.TaskDueDate = dueDate;
                    // Remove the reminder, or set it on the due date.
                    mail.ReminderSet = reminder.HasValue;
                    if( reminder.HasValue )
                        mail.ReminderTime = dueDate.Date + reminder.Value;
                    // This runs before Save so the compose flag is stored in the same write as the
                    // dates.
                    EnsureComposeMailFlag( mail );
                    mail.Save();
                    // Record the flag as a learning example for the sweep.
                    MachineLearning.SweepLearningExample example = MachineLearning.SweepLearningExample.Capture( mail );
                    example?.ApplyOutcome( SweepAction.Flag, mail, null, true );
                    RecordSweepExample( example, true );
                    // Received mail is moved to reference once flagged, and the moved item is
                    // returned in place of the original. The caller must release it when it
                    // differs from what was passed in.
                    if( mail.ReceivedByName != null )
                        return MoveMailItemToReference( mail );
                }
            }
            // Items that are neither tasks nor mails come back unchanged, as does sent mail.
            return item;
        }

        // Flags the item from today to the end of the week (Friday for the work week, else Sunday).
        private void FlagTaskForEndOfWeek( bool workWeek, DateTime today, object item )
        {
            dynamic flagged = FlagTasksForDate( today, SweepScheduleHelper.GetEndOfWeek( today, workWeek ), null, item );
            if( !ReferenceEquals( flagged, item ) )
                SafeRelease( flagged );
        }

        // Flags the item for the coming weekend, Saturday to Sunday; on the weekend itself, from
        // today to Sunday.
        private void FlagTaskForWeekend( DateTime today, object item )
        {
            DateTime sunday = SweepScheduleHelper.GetEndOfWeek( today, false );
            DateTime saturday = sunday.AddDays( -1 ) > today ? sunday.AddDays( -1 ) : today;
            dynamic flagged = FlagTasksForDate( saturday, sunday, null, item );
            if( !ReferenceEquals( flagged, item ) )
                SafeRelease( flagged );
        }

        // A flagged mail carries its flag text, which Outlook shows as what to do with it; one
        // flagged without any gets the usual "Follow up".
        private static void EnsureComposeMailFlag( OutlookInterop.MailItem mail )
        {
            if( string.IsNullOrEmpty( mail.FlagRequest ) )
                mail.FlagRequest = "Follow up";
        }

        public void FlagItemForDate(
            object item, DateTime startDate, DateTime dueDate, TimeSpan? reminder = null )
        {
            if( item == null )
                return;
            Logger.LogCommand(
                "Flag item for date range",
                string.Format( "start={0:yyyy-MM-dd}, due={1:yyyy-MM-dd}, reminder={2}", startDate, dueDate,
                    reminder.HasValue ? reminder.Value.ToString() : "none" ) );
            dynamic flagged = FlagTasksForDate( startDate, dueDate, reminder, item );
            // The flagging call may hand back a different COM object, such as a moved mail. Only
            // that object is released here, because the passed item still belongs to the caller.
            if( !ReferenceEquals( flagged, item ) )
            {
                SafeRelease( flagged );
            }
        }

        public void FlagItemForToday( object item )
        {
            FlagItemForDate( item, DateTime.Today, DateTime.Today );
        }

        /// <summary>
        /// Flags an item due tomorrow. With changeStartDate the start date
        /// moves to tomorrow as well; otherwise it starts today.
        /// </summary>
        public void FlagItemForTomorrow( object item, bool changeStartDate = true )
        {
            DateTime tomorrow = DateTime.Today.AddDays( 1 );
            // The due date is always tomorrow, and only the start date depends on the flag.
            FlagItemForDate( item, changeStartDate ? tomorrow : DateTime.Today, tomorrow );
        }

        /// <summary>
        /// Flags an item for the end of the week, or of the work week.
        /// </summary>
        public void FlagItemForEndOfWeek( object item, bool workWeek = true )
        {
            if( item == null )
                return;
            Logger.LogCommand(
                "Flag item for end of week", string.Format( "workWeek={0}", workWeek ) );
            FlagTaskForEndOfWeek( workWeek, DateTime.Today, item );
        }

        public void FlagItemForWeekend( object item )
        {
            if( item == null )
                return;
            Logger.LogCommand( "Flag item for weekend" );
            FlagTaskForWeekend( DateTime.Today, item );
        }

        public void FlagItemForNextWeek(
            object item, bool changeStartDate = true, bool workWeek = true )
        {
            if( item == null )
                return;
            Logger.LogCommand(
                "Flag item for next week",
                string.Format( "changeStartDate={0}, workWeek={1}", changeStartDate, workWeek ) );
            // The same release rule as FlagItemForDate applies. A moved mail is a new object and
            // is released here.
            dynamic flagged = FlagTaskForNextWeek( changeStartDate, workWeek, item );
            if( !ReferenceEquals( flagged, item ) )
            {
                SafeRelease( flagged );
            }
        }

        public void FlagItemForThisMonth( object item )
        {
            DateTime now = DateTime.Today;
            // The last day of the current month. In a leap-year February this is the 29th.
            DateTime endDate = new DateTime( now.Year, now.Month, DateTime.DaysInMonth( now.Year, now.Month ) );
            FlagItemForDate( item, now, endDate );
        }

        public void FlagItemForNextMonth( object item )
        {
            DateTime now = DateTime.Today;
            // The day after this month's last day is the first of next month. This also rolls
            // December over into January of the next year.
            DateTime startDate = new DateTime( now.Year, now.Month, DateTime.DaysInMonth( now.Year, now.Month ) ).AddDays( 1 );
            // The range runs from the first to the last day of next month. For January that is the
            // 1st to the 31st.
            DateTime endDate = new DateTime( startDate.Year, startDate.Month, DateTime.DaysInMonth( startDate.Year, startDate.Month ) );
            FlagItemForDate( item, startDate, endDate );
        }

        #endregion Maintenance

        #region New items

        public OutlookTask CreateQuickTask(string accountEntryId, QuickTaskInfo info)
        {
            if (info == null)
            {
                Logger.LogError("Quick task creation aborted because no task information was provided.");
                return null;
            }
            // Without the write pipeline there is nowhere to create the task, so nothing is built.
            if (Drain == null)
            {
                Logger.LogError("Quick task creation aborted because the write pipeline is not running.");
                return null;
            }

            Logger.LogCommand("Create quick task", "account=" + (accountEntryId ?? "none") + ", title=" + (info.Title ?? "(none)"));
            // A missing start or due date becomes DateTime.MinValue, a missing duration becomes 0
            // minutes and a missing status becomes 0. Priority falls back to 1 and categories join
            // with ", ".
            var task = new OutlookTask
            {
                Title = info.Title ?? string.Empty,
                AccountEntryId = accountEntryId,
                StartDate = info.StartDate ?? DateTime.MinValue,
                DueDate = info.DueDate ?? DateTime.MinValue,
                ReminderTime = info.ReminderTime,
                EstimatedMinutes = info.DurationMinutes ?? 0,
                Priority = info.Priority ?? 1,
                Intensity = info.Intensity,
                Status = info.Status ?? 0,
                Category = info.Categories != null && info.Categories.Count > 0
                    ? string.Join(", ", info.Categories)
                    : string.Empty,
                CreatedDate = DateTime.Now,
                LastModified = DateTime.Now,
                TaskSetId = GetTaskSetIdForAccount(accountEntryId)
            };
            // A task created already complete is stamped as completed today, so it has a
            // completion date like tasks completed later.
            if (task.Status == (int)OutlookInterop.OlTaskStatus.olTaskComplete)
                task.DateCompleted = DateTime.Today;

            return Drain.CreateTask(task, info.Notes);
        }

        public void DisplayNewTaskInOutlook( string accountEntryId, string title )
        {
            Logger.LogCommand( "Open a new task in Outlook", accountEntryId );
            OutlookInterop.MAPIFolder folder = null;
            OutlookInterop.TaskItem task = null;
            try
            {
                // An account without a usable task folder falls back to the primary account's
                // folder.
                folder = OpenConfiguredTaskFolder( accountEntryId ) ?? OpenConfiguredTaskFolder( _settings.PrimaryAccountEntryId );
                if( folder == null )
                {
                    Logger.LogError( "Could not open a task folder to create a task in." );
                    return;
                }

                // An item that doesn't come back as a TaskItem ends the call quietly. The finally
                // block still releases the folder.
                task = AddItemTo( folder, OutlookInterop.OlItemType.olTaskItem ) as OutlookInterop.TaskItem;
                if( task == null )
                    return;
                if( !string.IsNullOrWhiteSpace( title ) )
                    task.Subject = title;
                task.Display( false );
            }
            catch( Exception ex )
            {
                Logger.LogError( "Could not open a new task in Outlook.", ex );
            }
            finally
            {
                // The task is released before the folder it was added to. Both checks allow for an
                // early return or an exception before either was assigned.
                if( task != null && Marshal.IsComObject( task ) )
                    Marshal.ReleaseComObject( task );
                if( folder != null && Marshal.IsComObject( folder ) )
                    Marshal.ReleaseComObject( folder );
            }
        }

        /// <summary>
        /// Reads a calendar item's time-zone properties. Null offline or
        /// without an entry id.
        /// </summary>
        public (string Start, string End)? ReadAppointmentTimeZones( string entryId )
        {
            return IsOffline || Outlook == null || string.IsNullOrEmpty( entryId )
                ? null
                : Outlook.ReadAppointmentTimeZones( entryId );
        }

        /// <summary>
        /// Opens the native new-appointment form prefilled with the subject,
        /// times and details.
        /// </summary>
        public bool DisplayNewAppointmentInOutlook( string accountEntryId, string subject, DateTime? start, DateTime? end, QuickAppointmentInfo details = null )
        {
            return DisplayNewCalendarItemInOutlook( accountEntryId, subject, start, end, null, details );
        }

        /// <summary>
        /// Opens the new-appointment form for a meeting with the chosen
        /// invitees.
        /// </summary>
        public bool DisplayNewMeetingInOutlook( string accountEntryId, IReadOnlyList<string> attendees, string subject, DateTime? start, DateTime? end, QuickAppointmentInfo details = null )
        {
            return DisplayNewCalendarItemInOutlook( accountEntryId, subject, start, end, attendees ?? Array.Empty<string>(), details );
        }

        /// <summary>
        /// The meeting form with rooms invited as resources, as well as
        /// the people.
        /// </summary>
        public bool DisplayNewMeetingInOutlook(
            string accountEntryId,
            IReadOnlyList<string> attendees,
            IReadOnlyList<string> resources,
            string subject,
            DateTime? start,
            DateTime? end,
            QuickAppointmentInfo details = null )
        {
            return DisplayNewCalendarItemInOutlook( accountEntryId, subject, start, end, attendees ?? Array.Empty<string>(), details, resources );
        }

        /// <summary>
        /// The bookable rooms for one account, cached per account.
        /// </summary>
        public IReadOnlyList<MeetingRoom> Rooms( string accountEntryId )
        {
            if( IsOffline )
                return OfflineRooms;
            lock( _roomsByAccount )
            {
                // A null account shares the cache slot of the empty string.
                if( _roomsByAccount.TryGetValue( accountEntryId ?? string.Empty, out var cached ) )
                    return cached;
            }
            // The read happens outside the lock, so two callers can both read the same account.
            // The later write wins, and both results are equal in use.
            var rooms = Outlook?.ReadRooms( accountEntryId ) ?? Array.Empty<MeetingRoom>();
            // An empty answer isn't cached: it may just be a moment the
            // address list wasn't ready, and the next ask should retry.
            if( rooms.Count > 0 )
                lock( _roomsByAccount )
                    _roomsByAccount[accountEntryId ?? string.Empty] = rooms;
            return rooms;
        }

        /// <summary>
        /// False when the slot is taken for the address. Null when it can't
        /// be read, so the caller falls back rather than declaring every
        /// candidate busy.
        /// </summary>
        public bool? IsFree( string address, DateTime start, DateTime end )
        {
            return IsOffline ? OfflineIsFree( address, start, end ) : Outlook?.IsFree( address, start, end );
        }

        /// <summary>
        /// Their busy periods from the server's schedule, cached per address
        /// and day. Null without a server schedule, so the caller falls back
        /// to asking one slot at a time.
        /// </summary>
        public AvailabilityMap FreeBusy( string address, DateTime from )
        {
            if( string.IsNullOrEmpty( address ) )
                return null;
            // The cache key is the trimmed, lower-cased address plus the day as yyyyMMdd.
            // Differing case or spacing in the address therefore hits the same entry, and any time
            // of day maps to its date.
            var key = address.Trim().ToLowerInvariant() + "|" + from.Date.ToString( "yyyyMMdd" );
            lock( _freeBusyCache )
            {
                if( _freeBusyCache.TryGetValue( key, out var cached )
                    && DateTime.UtcNow - cached.Item2 < FreeBusyKeepFor )
                    return cached.Item1;
            }
            var map = IsOffline ? OfflineFreeBusy( address, from ) : Outlook?.ReadFreeBusy( address, from );
            lock( _freeBusyCache )
                _freeBusyCache[key] = (map, DateTime.UtcNow); // cached unanswered too
            return map;
        }

        /// <summary>
        /// The organiser's busy shape in a window: the account's working
        /// days and hours from the settings (the local block work hours,
        /// Monday to Friday, when none are set), lunch, and every appointment
        /// that takes their time, padded by travel to it.
        /// </summary>
        public OrganiserProfile OrganiserProfile( string accountEntryId, DateTime from, DateTime until )
        {
            // The secondary and personal accounts share the secondary work hours. Every other
            // account, including none, uses the primary hours.
            var settingsHours = !string.IsNullOrEmpty( accountEntryId )
                && ( accountEntryId == _settings.SecondaryAccountEntryId
                    || accountEntryId == _settings.PersonalAccountEntryId )
                    ? _settings.SecondaryWorkHoursArray
                    : _settings.PrimaryWorkHoursArray;
            var workingDays = new Dictionary<DayOfWeek, (TimeSpan, TimeSpan)>();
            // Row d is read as DayOfWeek d, where row 0 is Sunday. A missing array or one with
            // fewer than 7 rows only fills the rows it has.
            for( int d = 0; d < 7 && settingsHours != null && d < settingsHours.GetLength( 0 ); d++ )
            {
                float start = settingsHours[d, 0], end = settingsHours[d, 1];
                // A day whose end isn't after its start counts as a day off. Fractional hours
                // work, so 8.5 gives 08:30.
                if( end > start )
                    workingDays[(DayOfWeek)d] = (TimeSpan.FromHours( start ), TimeSpan.FromHours( end ));
            }
            if( workingDays.Count == 0 )
            {
                // No work hours set for this account: the local block work
                // hours, Monday to Friday.
                var fallbackStart = TimeSpan.FromHours( Math.Max( 0, Math.Min( 23, _settings.LocalBlockWorkStartHour ) ) );
                var fallbackEnd = TimeSpan.FromHours( Math.Max( 1, Math.Min( 24, _settings.LocalBlockWorkEndHour ) ) );
                if( fallbackEnd <= fallbackStart )
                {
                    fallbackStart = TimeSpan.FromHours( 9 );
                    fallbackEnd = TimeSpan.FromHours( 17 );
                }
                foreach( var day in new[]
                {
                    DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
                    DayOfWeek.Thursday, DayOfWeek.Friday,
                } )
                    workingDays[day] = (fallbackStart, fallbackEnd);
            }

            Logger.LogInfo(
                "Auto Pick: organiser works " + workingDays.Count
                + " day(s) a week, "
                + ( workingDays.Count > 0
                    ? string.Format( "{0:hh\\:mm}-{1:hh\\:mm}", workingDays.Values.First().Item1, workingDays.Values.First().Item2 )
                    : "never" )
                + ", lunch " + ( _settings.LunchEndHour > _settings.LunchStartHour
                    ? _settings.LunchStartHour + "-" + _settings.LunchEndHour : "none" ) + "." );

            (TimeSpan, TimeSpan)? lunch = _settings.LocalLunchEndHour > _settings.LocalLunchStartHour
                ? (TimeSpan.FromHours( _settings.LocalLunchStartHour ), TimeSpan.FromHours( _settings.LocalLunchEndHour ))
                : ((TimeSpan, TimeSpan)?)null;
            var busy = new List<AvailabilityInterval>();
            foreach( var appointment in _store.Snapshot().Appointments )
            {
                // Appointments are skipped when generated, entirely outside the window, free, or
                // all-day. All-day appointments count only when they are out of office. An
                // appointment overlapping either edge of the window is kept.
                if( appointment == null || appointment.Generated
                    || appointment.EndTime <= from || appointment.StartTime >= until
                    || appointment.BusyStatus == 0 || ( appointment.AllDayEvent && !appointment.IsOutOfOffice ) )
                    continue;
                int travel = TravelMinutesBefore( appointment );
                // Out of office takes precedence over tentative, and tentative over busy.
                var status = appointment.IsOutOfOffice ? Availability.OutOfOffice
                    : appointment.IsTentative ? Availability.Tentative : Availability.Busy;
                // Travel pads both ends. For 15 minutes of travel, a 10:00–11:00 meeting blocks
                // 09:45–11:15.
                busy.Add( new AvailabilityInterval(
                    appointment.StartTime.AddMinutes( -travel ),
                    appointment.EndTime.AddMinutes( travel ),
                    status,
                    travel > 0 ? appointment.Title + ", with travel" : appointment.Title ) );
            }
            return new OrganiserProfile( workingDays, lunch, busy );
        }

        /// <summary>
        /// A plausible busy period per person for acceptance testing: busy
        /// mornings or afternoons on alternating days, differing between
        /// attendees. Null for addresses outside the test domain.
        /// </summary>
        private static AvailabilityMap OfflineFreeBusy( string address, DateTime from )
        {
            var lower = ( address ?? string.Empty ).ToLowerInvariant();
            if( !lower.EndsWith( "@fernhill.example" ) && !lower.Contains( "fernhill" ) )
                return null;
            var sb = new System.Text.StringBuilder();
            // This splits addresses into two patterns. A negative hash gives a remainder of -1,
            // which also counts as not morning-heavy.
            bool morningHeavy = lower.GetHashCode() % 2 == 0;
            // The string holds 31 days of 96 quarter-hour slots, 2976 characters in total, which
            // matches the 15-minute slot size passed below.
            for( int day = 0; day < 31; day++ )
            {
                var date = from.Date.AddDays( day );
                for( int slot = 0; slot < 96; slot++ )
                {
                    int hour = slot / 4;
                    // The pattern alternates daily between 9–12 and 14–17. Which one falls on even
                    // days depends on morningHeavy.
                    bool busy = morningHeavy == ( day % 2 == 0 )
                        ? hour >= 9 && hour < 12
                        : hour >= 14 && hour < 17;
                    bool tentative = date.DayOfWeek == DayOfWeek.Wednesday && hour == 15;
                    // A busy slot wins over tentative. The Wednesday 15:00 hour therefore shows as
                    // tentative only on days when the afternoon is free.
                    sb.Append( busy ? '2' : tentative ? '1' : '0' );
                }
            }
            return AvailabilityMap.FromFreeBusy( sb.ToString(), from.Date, 15 );
        }

        private static bool? OfflineIsFree( string address, DateTime start, DateTime end )
        {
            if( string.IsNullOrEmpty( address ) )
                return null;
            // Offline, a room whose address begins with "boardroom" is busy for any slot starting
            // before noon. Every other address is free.
            if( address.StartsWith( "boardroom", StringComparison.OrdinalIgnoreCase ) && start.Hour < 12 )
                return false;
            return true;
        }

        /// <summary>
        /// Applies a new-mail intent to an open compose item. Null where
        /// none has been registered.
        /// </summary>
        public static Action<object, NewMailIntent> NewMailIntentApplier { get; set; }

        public bool DisplayNewMailInOutlook(string accountEntryId, IReadOnlyList<string> to, string subject)
        {
            return DisplayNewMailInOutlook(accountEntryId, to, subject, null, null);
        }
        #endregion New items

    }
}
