using System;
using System.Globalization;

namespace MyPA
{
    /// <summary>
    /// Wording for the date a suggestion acts on, as it appears on the card.
    ///
    /// <para>Near dates are given by day name, which is locale-aware; further
    /// dates by day and month.</para>
    ///
    /// <para>Kept deliberately small and dependency-free: it takes the date that
    /// "today" means as a parameter instead of reading the clock.</para>
    /// </summary>
    public static class SweepDateLabel
    {
        /// <summary>
        /// Up to this many whole days ahead, the day name is the label.
        ///
        /// <para>Beyond it a day name is ambiguous without a month, so the label
        /// becomes "10 Jun" rather than a bare day name.</para>
        /// </summary>
        private const int DayNameHorizonDays = 6;

        /// <summary>
        /// Describe a work-start/arrangement date for a suggested action.
        /// </summary>
        public static string Describe(DateTime? start, DateTime? due, DateTime today)
        {
            // Neither date known gives an empty label rather than a guess.
            if (start == null && due == null)
            {
                return string.Empty;
            }

            // A missing end falls back to the start and vice versa, so a single known date yields
            // a one-day label.
            DateTime first = (start ?? due).Value.Date;
            DateTime last = (due ?? start).Value.Date;
            if (last < first)
            {
                DateTime swap = first;
                first = last;
                last = swap;
            }

            today = today.Date;
            CultureInfo c = CultureInfo.CurrentCulture;

            // Near needs the whole range inside today..today+6; a range starting yesterday falls
            // back to day-and-month wording.
            bool near = first >= today
                && last <= today.AddDays(DayNameHorizonDays);

            if (first == last)
            {
                return near
                    ? first.ToString("dddd", c)
                    : first.ToString("d MMM", c);
            }

            // With today Monday, Tuesday to Thursday reads as short day names joined by a hyphen;
            // a range reaching the eighth day uses "10 Jun-12 Jun" style.
            return near
                ? first.ToString("ddd", c) + "-" + last.ToString("ddd", c)
                : first.ToString("d MMM", c) + "-" + last.ToString("d MMM", c);
        }
    }
}
