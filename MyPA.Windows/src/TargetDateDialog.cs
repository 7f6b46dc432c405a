using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using MyPA.Tasks;
using MyPACore;
using MyPACore.Properties;
namespace MyPA
{
    /// <summary>
    /// what the popup may offer: one task or several, and whether no date is allowed.
    /// </summary>
    public sealed class TargetDateRequest
    {
        public string Title;
        public DateTime? Start;
        public DateTime? Due;
        public DateTime? Reminder;
        public bool SeveralTasks;
        public bool AllowNone = true;
        /// <summary>
        /// the working hours and appointments of the underlying work week.
        /// </summary>
        public TargetDateTimeline Timeline;
    }

    /// <summary>
    /// a dialog answer — Clear wins over date choices.
    /// </summary>
    public sealed class TargetDateResult
    {
        public bool Clear;
        public DateTime Due;
        public DateTime? Start;
        /// <summary>
        /// a chosen reminder time of day, added to the due date.
        /// </summary>
        public TimeSpan? Time;
        /// <summary>
        /// drops an existing reminder time when no time was chosen.
        /// </summary>
        public bool ClearTime;
        public TargetSchedule ScheduleFor(DateTime? currentStart, DateTime today)
        {
            if (Clear)
                return new TargetSchedule(null, null, null, false);

            // An explicit start wins over the task's current start; Apply works out the final pair
            // from these and today.
            TargetSchedule schedule = TargetDateChoice.Apply(Due, Start ?? currentStart, today);
            // The reminder is the resolved due date plus the time of day, e.g. due 3 May with
            // 09:30 gives 3 May 09:30.
            DateTime? reminder = Time == null
                ? null
                : (DateTime?)(schedule.Due.Value + Time.Value);
            // ClearTime only counts when no new time was chosen, since a chosen time already
            // replaces the old reminder.
            return new TargetSchedule(schedule.Start, schedule.Due, reminder, ClearTime && !Time.HasValue);
        }
    }

    /// <summary>
    /// the summary-pane and inline-date wording: No target date, Due, From-until-Due, overdue red.
    /// </summary>
    public static class TargetDateText
    {
        private static readonly Brush OverdueBrush = PickerField.Freeze(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC4, 0x2B, 0x1C)));
        private static readonly Brush PlainBrush = PickerField.Freeze(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x60, 0x60, 0x60)));

        public static string Chip(DateTime? start, DateTime? due, DateTime today)
        {
            today = today.Date;
            // Only a start later than today counts; a past or current start is left unmentioned.
            bool hasFuture = start != null && start.Value.Date > today;
            if (due == null)
                return hasFuture ? "From " + Date(start.Value.Date) : "No target date";

            // The range form needs the start before the due date. Inside the same month the start
            // is shortened, e.g. "Tue 3 → Fri 6 May"; across months both show in full.
            return hasFuture && start.Value.Date < due.Value.Date
                ? (start.Value.Month != due.Value.Month || start.Value.Year != due.Value.Year
                    ? Date(start.Value.Date)
                    : start.Value.ToString("ddd d", CultureInfo.CurrentCulture)) + " → " + Date(due.Value.Date)
                : Date(due.Value.Date);
        }

        public static string Due(DateTime? due, DateTime today)
        {
            if (due == null) return string.Empty;
            // The whole-day difference compares dates only, so the time of day never changes the
            // wording.
            int diff = (int)(due.Value.Date - today.Date).TotalDays;
            if (diff == 0) return "Due today";
            if (diff == 1) return "Due tomorrow";
            if (diff == -1) return "Due yesterday";
            // Weekday names are used only for 2 to 6 days ahead; anything from a week away, or
            // more than a day past, shows the full date.
            if (diff > 1 && diff < 7) return "Due " + due.Value.ToString("dddd", CultureInfo.CurrentCulture);
            return "Due " + Date(due.Value.Date);
        }

        public static string Date(DateTime date)
        {
            // The year shows only outside the current calendar year, judged against the machine's
            // today rather than a passed-in value.
            return date.ToString(date.Year == DateTime.Today.Year ? "ddd d MMM" : "ddd d MMM yyyy",
                CultureInfo.CurrentCulture);
        }

        public static Brush Brush(DateTime? due, DateTime today)
        {
            return due != null && due.Value.Date < today.Date ? OverdueBrush : PlainBrush;
        }

        public static DateTime? FromTask(DateTime date)
        {
            // Years outside 1900 to 3999 are read as no date, and any time of day is dropped.
            return date.Year >= 1900 && date.Year < 4000 ? (DateTime?)date.Date : null;
        }
    }

    /// <summary>
    /// what the Target Date popup knows before it opens: the underlying work week's working hours
    /// and appointments.
    /// </summary>
    public static class TargetDateSource
    {
        /// <summary>
        /// the working hours for a selection of task sets: Primary when set 2 is chosen,
        /// Secondary when any other set is chosen.
        /// </summary>
        public static TargetDateTimeline Timeline(IEnumerable<int> taskSetIds)
        {
            return Build(settings =>
            {
                var hours = new List<float[,]>();
                // Duplicate ids and a null sequence are tolerated; with no sets the hours list
                // stays empty.
                var sets = (taskSetIds ?? Enumerable.Empty<int>()).Distinct().ToList();
                if (sets.Contains(2)) hours.Add(settings.PrimaryWorkHoursArray);
                // Any set other than 2 adds the Secondary hours only once, however many such sets
                // there are.
                if (sets.Any(set => set != 2)) hours.Add(settings.SecondaryWorkHoursArray);
                return hours;
            });
        }

        /// <summary>
        /// the working hours of one Timesheet account.
        /// </summary>
        public static TargetDateTimeline TimelineForAccount(string accountEntryId)
        {
            return Build(settings => new List<float[,]>
                { TimesheetWorkingHours.ArrayFor(settings, accountEntryId) });
        }

        private static TargetDateTimeline Build(Func<Settings, List<float[,]>> hoursFor)
        {
            List<float[,]> hours = new List<float[,]>();
            IReadOnlyList<OutlookAppointment> appointments = Array.Empty<OutlookAppointment>();
            // Settings or store failures are logged, and the timeline is still built from whatever
            // has been read so far.
            try
            {
                hours = hoursFor(Settings.Default);
                // Each link in the chain may be null; the empty appointment list then stays in
                // place.
                appointments = Planner.Singleton?.Store?.Snapshot()?.Appointments ?? appointments;
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not read working days for the Target Date popup.", ex);
            }
            return TargetDateTimeline.Build(DateTime.Today, hours, appointments);
        }
    }
}
