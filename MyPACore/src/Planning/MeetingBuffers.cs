using System;
using System.Collections.Generic;
using MyPACore.Properties;

namespace MyPA.Planning
{
    /// <summary>Which side of a meeting a buffer window lies on.</summary>
    public enum MeetingBufferSide
    {
        Pre,
        Post
    }

    /// <summary>The time before or after a meeting kept for getting there and back.</summary>
    public sealed class MeetingBufferWindow
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public MeetingBufferSide Side { get; set; }
    }

    /// <summary>
    /// The buffer windows around an in-person meeting, in whole slots. With the reminder standing
    /// for the commute, both sides are the reminder lead (at least one slot; no reminder, no
    /// buffers); otherwise each side is its own enabled buffer setting (at least one slot when it
    /// is not zero). The pre window ends at the meeting's start; the post window starts at its
    /// end, and is given only when it fits on one day within work hours, or when the meeting lies
    /// wholly outside work hours.
    /// </summary>
    public static class MeetingBuffers
    {
        public static IReadOnlyList<MeetingBufferWindow> For(OutlookAppointment appt, Settings settings,
            int slotMinutes, int workStartHour, int workEndHour)
        {
            var windows = new List<MeetingBufferWindow>();
            if (appt == null || settings == null || slotMinutes <= 0) return windows;

            int preSlots = 0, postSlots = 0;
            if (settings.UseReminderForCommute)
            {
                if (appt.ReminderMinutes > 0)
                    preSlots = postSlots = Math.Max(1, appt.ReminderMinutes / slotMinutes);
            }
            else
            {
                if (settings.PhysicalPreBufferEnabled)
                    preSlots = SlotsFor(settings.PhysicalPreBufferMinutes, slotMinutes);
                if (settings.PhysicalPostBufferEnabled)
                    postSlots = SlotsFor(settings.PhysicalPostBufferMinutes, slotMinutes);
            }

            if (preSlots > 0)
            {
                DateTime end = Floor(appt.StartTime, slotMinutes);
                windows.Add(new MeetingBufferWindow
                {
                    Start = end.AddMinutes(-slotMinutes * preSlots),
                    End = end,
                    Side = MeetingBufferSide.Pre
                });
            }

            if (postSlots > 0)
            {
                DateTime start = Ceiling(appt.EndTime, slotMinutes);
                DateTime end = start.AddMinutes(slotMinutes * postSlots);
                TimeSpan workStart = TimeSpan.FromHours(workStartHour);
                TimeSpan workEnd = TimeSpan.FromHours(workEndHour);
                bool outsideWorkHours = appt.EndTime.TimeOfDay <= workStart || appt.StartTime.TimeOfDay >= workEnd;
                bool fits = start.Date == end.Date && start.TimeOfDay >= workStart && end.TimeOfDay <= workEnd;
                if (fits || outsideWorkHours)
                    windows.Add(new MeetingBufferWindow { Start = start, End = end, Side = MeetingBufferSide.Post });
            }

            return windows;
        }

        private static int SlotsFor(int minutes, int slotMinutes)
        {
            if (minutes <= 0) return 0;
            return Math.Max(1, minutes / slotMinutes);
        }

        private static DateTime Floor(DateTime time, int slotMinutes)
        {
            long slot = TimeSpan.FromMinutes(slotMinutes).Ticks;
            return new DateTime(time.Ticks - time.Ticks % slot, time.Kind);
        }

        private static DateTime Ceiling(DateTime time, int slotMinutes)
        {
            DateTime floor = Floor(time, slotMinutes);
            return floor == time ? time : floor.AddMinutes(slotMinutes);
        }
    }
}
