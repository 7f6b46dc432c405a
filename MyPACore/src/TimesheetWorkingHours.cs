// Work-hours per account, reusing the existing Settings convention:
// float[,] array, day-of-week index [0..6], [0]=start [1]=end in decimal hours.
// float.NaN cells mean "not working that day".

using System;
using MyPACore.Properties;

namespace MyPA
{
    /// <summary>
    /// Reads per-account working hours from the Settings array. Row is the DayOfWeek index, so
    /// Sunday is 0. Column 0 is the start and column 1 the end, in decimal hours.
    /// </summary>
    public static class TimesheetWorkingHours
    {
        public static (TimeSpan Start, TimeSpan End) ForDay(float[,] hours, DateTime date)
        {
            // A missing or undersized array yields a zero span, which IsWorkingDay treats as not
            // working.
            if (hours == null || hours.GetLength(0) < 7 || hours.GetLength(1) < 2)
                return (TimeSpan.Zero, TimeSpan.Zero);

            int dow = (int)date.DayOfWeek;
            float start = hours[dow, 0];
            float end = hours[dow, 1];
            // NaN, an inverted or empty span, or times outside 0..24 all count as not working. For
            // example 8.5 and 17.25 give 08:30 to 17:15.
            if (float.IsNaN(start) || float.IsNaN(end) || end <= start || start < 0 || end > 24)
                return (TimeSpan.Zero, TimeSpan.Zero);

            return (TimeSpan.FromHours(start), TimeSpan.FromHours(end));
        }

        public static bool IsWorkingDay(float[,] hours, DateTime date)
        {
            var (start, end) = ForDay(hours, date);
            return end > start;
        }

        /// <summary>Pick the work hours for an account from Settings, reusing the
        /// existing WorkHoursArray convention per account designation.</summary>
        public static float[,] ArrayFor(Settings settings, string accountEntryId)
        {
            // Account ids compare ignoring case. The secondary and personal accounts share one
            // array, and any other account gets null.
            if (settings == null || string.IsNullOrWhiteSpace(accountEntryId))
                return null;

            if (string.Equals(accountEntryId, settings.PrimaryAccountEntryId, StringComparison.OrdinalIgnoreCase))
                return settings.PrimaryWorkHoursArray;
            if (string.Equals(accountEntryId, settings.SecondaryAccountEntryId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(accountEntryId, settings.PersonalAccountEntryId, StringComparison.OrdinalIgnoreCase))
                return settings.SecondaryWorkHoursArray;
            return null;
        }
    }
}
