using System;
using System.Globalization;

namespace MyPA.Tasks
{
    /// <summary>Where the week holding a date begins.</summary>
    public static class WeekBoundary
    {
        /// <summary>The start of the week in the culture the system uses.</summary>
        public static DateTime StartOfWeek(DateTime date) =>
            StartOfWeek(date, CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek);

        public static DateTime StartOfWeek(DateTime date, DayOfWeek firstDayOfWeek)
        {
            // Adding 7 keeps the result from 0 to 6: a Sunday with Monday first gives 6 days back.
            var daysSinceStart = ((int)date.DayOfWeek - (int)firstDayOfWeek + 7) % 7;
            return date.Date.AddDays(-daysSinceStart);
        }
    }
}
