// Turning calendar items into reminder subjects.

using System;
using System.Collections.Generic;
using System.Linq;
using MyPA.Contacts;
using MyPA.Mail.Reader;

namespace MyPA.Reminders
{
    public static class CalendarReminders
    {
        /// <summary>Reminder subjects for the coming day, leaving out anything free,
        /// generated, a work location, or all day.</summary>
        public static IEnumerable<ReminderSubject> Due(IEnumerable<OutlookAppointment> appointments, DateTime now,
            Func<OutlookAppointment, int> travelMinutes, bool everyReminder, ISet<string> self = null)
        {
            // Because this is an iterator, nothing runs, including this null check, until the
            // result is enumerated. A null sequence gives an empty result rather than an
            // exception.
            if (appointments == null) yield break;

            foreach (var appt in appointments)
            {
                // Null entries are skipped as well as the kinds named in the summary, so one bad
                // item does not end the whole sequence.
                if (appt == null || appt.Generated || appt.IsWorkLocation) continue;
                if (appt.AllDayEvent) continue; // holidays and trips measure days, not minutes
                if (appt.BusyStatus == 0) continue; // free

                if (appt.EndTime <= now) continue;       // already over
                // Items still running are kept even if they started earlier. Only items starting
                // more than a day after now are dropped.
                if (appt.StartTime > now.AddDays(1)) continue;

                // A missing callback or a negative answer both count as no travel.
                int travel = Math.Max(0, travelMinutes?.Invoke(appt) ?? 0);
                DateTime showFrom;
                // Travel takes priority over the item's own reminder. For example, a 10:00 start
                // with 20 minutes of travel gives 10:00 − 20 − 15 = 09:25. Without travel, the
                // item's reminder is used only when everyReminder is set and ReminderMinutes is
                // positive; otherwise no card is produced.
                if (travel > 0)
                    showFrom = appt.StartTime.AddMinutes(-travel - ReminderClock.TravelHeadsUpMinutes);
                else if (everyReminder && appt.ReminderMinutes > 0)
                    showFrom = appt.StartTime.AddMinutes(-appt.ReminderMinutes);
                else
                    continue;

                if (now < showFrom) continue;

                var subject = From(appt, travel, showFrom, self);
                // Expires is worked out from the built subject, so anything already past its end
                // or its late margin never reaches the board.
                if (now >= subject.Expires) continue;

                yield return subject;
            }
        }

        /// <summary>
        /// The join link is taken from the body first, then the location. Attendees with a blank
        /// name are dropped. So are any whose display name or key is in self; with self null, no
        /// one else is filtered.
        /// </summary>
        public static ReminderSubject From(OutlookAppointment appointment, int travelMinutes, DateTime showFrom, ISet<string> self = null)
        {
            var link = MeetingText.FindJoinLink(appointment.Body) ?? MeetingText.FindJoinLink(appointment.Location);

            return new ReminderSubject
            {
                EntryId = appointment.Id,
                StoreId = appointment.AccountEntryId,
                Title = appointment.Title,
                Start = appointment.StartTime,
                End = appointment.EndTime,
                Location = appointment.Location,
                People = (appointment.Attendees ?? Array.Empty<ContactRef>())
                    .Where((ContactRef a) => a != null && !string.IsNullOrWhiteSpace(a.DisplayName))
                    .Where((ContactRef a) => self == null || (!self.Contains(a.DisplayName)
                                                              && (a.Key == null || !self.Contains(a.Key))))
                    .Select((ContactRef a) => a.DisplayName).ToList(),
                JoinLink = link,
                Online = link != null || (appointment.IsMeeting && !appointment.InPersonMeeting),
                TravelMinutes = travelMinutes,
                ShowFrom = showFrom,
            };
        }
    }
}
