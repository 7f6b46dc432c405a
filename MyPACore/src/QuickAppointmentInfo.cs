using System;
using System.Collections.Generic;

namespace MyPA
{
    public class QuickAppointmentInfo
    {
        public string Account;
        public string Subject;

        /// <summary>
        /// Wall-clock start and end, in TimeZoneId and EndTimeZoneId respectively.
        /// </summary>
        public DateTime Start;

        public DateTime End;
        public bool AllDayEvent;
        public string Location;
        public bool HasExplicitTime;
        public List<string> Categories = new List<string>();
        public string Notes;
        public List<QuickTaskSpan> Spans = new List<QuickTaskSpan>();
        public int? BusyStatus;
        public bool IsPrivate;
        public string TimeZoneId;
        public string EndTimeZoneId;
        public string OnlineProvider;
        public string RoomAddress;
        public int? ReminderMinutes;

        /// <summary>Start in this machine's local time, converted from TimeZoneId. All-day events and unknown zones are returned as they
        /// are.</summary>
        public DateTime LocalStart { get { return ToLocal(Start, TimeZoneId); } }

        /// <summary>
        /// When no separate end zone is given, the end is read in the start's zone.
        /// </summary>
        public DateTime LocalEnd { get { return ToLocal(End, EndTimeZoneId ?? TimeZoneId); } }

        private DateTime ToLocal(DateTime wall, string zoneId)
        {
            // An unrecognised or missing zone id yields no zone, and the wall time is returned
            // unchanged instead of failing.
            var zone = TimeZoneNames.Find(zoneId);
            // All-day events keep their wall-clock dates. Converting them would shift midnight
            // boundaries onto a neighbouring day.
            return zone == null || AllDayEvent ? wall : TimeZoneNames.Convert(wall, zone, TimeZoneInfo.Local);
        }
    }
}
