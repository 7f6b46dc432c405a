using System;
using System.Collections.Generic;

namespace MyPA.Planning
{
    /// <summary>
    /// The fields of an appointment an edit changes; a null field is left as it is.
    /// </summary>
    public sealed class AppointmentEdit
    {
        public string Subject { get; set; }
        public string Location { get; set; }
        public bool? AllDayEvent { get; set; }
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public string StartTimeZoneId { get; set; }
        public string EndTimeZoneId { get; set; }
        public string Categories { get; set; }
        public int? BusyStatus { get; set; }
        public bool? IsPrivate { get; set; }
        public int? ReminderMinutes { get; set; }

        public bool HasChanges =>
            ChangesInvitation || Categories != null || BusyStatus != null || IsPrivate != null
            || ReminderMinutes != null;

        /// <summary>
        /// Whether the edit touches what the people invited to a meeting agreed to: its subject,
        /// place or times.
        /// </summary>
        public bool ChangesInvitation =>
            Subject != null || Location != null || AllDayEvent != null || Start != null || End != null
            || StartTimeZoneId != null || EndTimeZoneId != null;

        /// <summary>
        /// This edit followed by <paramref name="later"/>: the later value wins wherever it sets
        /// one, so two edits queued for one appointment lose nothing.
        /// </summary>
        internal AppointmentEdit Then(AppointmentEdit later)
        {
            if (later == null) return this;
            return new AppointmentEdit
            {
                Subject = later.Subject ?? Subject,
                Location = later.Location ?? Location,
                AllDayEvent = later.AllDayEvent ?? AllDayEvent,
                Start = later.Start ?? Start,
                End = later.End ?? End,
                StartTimeZoneId = later.StartTimeZoneId ?? StartTimeZoneId,
                EndTimeZoneId = later.EndTimeZoneId ?? EndTimeZoneId,
                Categories = later.Categories ?? Categories,
                BusyStatus = later.BusyStatus ?? BusyStatus,
                IsPrivate = later.IsPrivate ?? IsPrivate,
                ReminderMinutes = later.ReminderMinutes ?? ReminderMinutes
            };
        }

        public override string ToString()
        {
            var parts = new List<string>();
            if (Subject != null) parts.Add("subject='" + Subject + "'");
            if (Location != null) parts.Add("location='" + Location + "'");
            if (AllDayEvent != null) parts.Add("all day=" + AllDayEvent.Value);
            if (Start != null) parts.Add("start=" + Start.Value.ToString("yyyy-MM-dd HH:mm"));
            if (End != null) parts.Add("end=" + End.Value.ToString("yyyy-MM-dd HH:mm"));
            if (StartTimeZoneId != null) parts.Add("zones=" + StartTimeZoneId + "/" + EndTimeZoneId);
            if (Categories != null) parts.Add("categories='" + Categories + "'");
            if (BusyStatus != null) parts.Add("busy=" + BusyStatus.Value);
            if (IsPrivate != null) parts.Add("private=" + IsPrivate.Value);
            if (ReminderMinutes != null) parts.Add("reminder=" + ReminderMinutes.Value + "min");
            return parts.Count == 0 ? "no change" : string.Join(", ", parts);
        }
    }
}
