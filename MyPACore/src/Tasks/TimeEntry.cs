using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MyPA.Tasks
{
    /// <summary>Turns the words people type for a time into a <see cref="TimeSpan"/>.
    /// The counterpart of <see cref="DateEntry"/>: a pure static class, no UI.
    /// <para>
    /// The forms - "3pm", "3:30pm", "3.30 PM", "15:00", "0900", "9", "9.30", "noon",
    /// "midnight" -, the culture's own AM/PM designators, then anything .NET reads as a time
    /// under the culture.
    /// </para>
    /// <para>
    /// Invalid entries (empty, twenty-five o'clock, a minute past 59) are null.
    /// </para></summary>
    public static class TimeEntry
    {
        private static readonly Regex Clock = new Regex(
            @"^(\d{1,2})(?:[:.h]?(\d{2}))?\s*(a|am|a\.m\.|p|pm|p\.m\.)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <param name="culture">The culture whose designators and formats are read; the
        /// current one where null.</param>
        public static TimeSpan? Parse(string text, CultureInfo culture = null)
        {
            culture = culture ?? CultureInfo.CurrentCulture;
            // Lower-cased invariantly so "PM" and "pm" match alike; the culture's designators are
            // lower-cased the same way below.
            string entry = (text ?? string.Empty).Trim().ToLowerInvariant();
            if (entry.Length == 0)
            {
                return null;
            }
            switch (entry)
            {
                case "noon":
                case "midday":
                    return TimeSpan.FromHours(12);
                case "midnight":
                    return TimeSpan.Zero;
            }

            // The culture's own AM/PM designators at the end read as "am"/"pm".
            string pm = culture.DateTimeFormat.PMDesignator?.Trim().ToLowerInvariant();
            string am = culture.DateTimeFormat.AMDesignator?.Trim().ToLowerInvariant();
            // A culture designator is rewritten to the plain "pm"/"am" suffix, so the clock
            // pattern reads it. The English pair is skipped because it already matches.
            if (!string.IsNullOrEmpty(pm)
                && pm != "pm" && entry.EndsWith(pm, StringComparison.Ordinal))
            {
                entry = entry.Substring(0, entry.Length - pm.Length).Trim() + "pm";
            }
            else if (!string.IsNullOrEmpty(am)
                && am != "am" && entry.EndsWith(am, StringComparison.Ordinal))
            {
                entry = entry.Substring(0, entry.Length - am.Length).Trim() + "am";
            }

            // A three- or four-figure clock - 0900: the figures split where a colon would.
            Match four = Regex.Match(entry, @"^(\d{3,4})\s*(a|am|p|pm)?$");
            if (four.Success)
            {
                string figures = four.Groups[1].Value;
                entry = figures.Substring(0, figures.Length - 2) + ":"
                    + figures.Substring(figures.Length - 2) + four.Groups[2].Value;
            }

            Match clock = Clock.Match(entry);
            if (clock.Success)
            {
                int hour = int.Parse(clock.Groups[1].Value, CultureInfo.InvariantCulture);
                int minute = clock.Groups[2].Success
                    ? int.Parse(clock.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
                if (clock.Groups[3].Success)
                {
                    // With am or pm the hour must be 1 to 12, so "13pm" and "0am" are null.
                    if (hour < 1 || hour > 12)
                    {
                        return null;
                    }

                    bool afternoon = clock.Groups[3].Value[0] == 'p';
                    if (afternoon && hour < 12)
                    {
                        // Noon and midnight are the edge cases here: 12pm stays 12, and 12am
                        // becomes 0.
                        hour += 12;
                    }

                    if (!afternoon && hour == 12)
                    {
                        hour = 0;
                    }
                }

                // Without am/pm, "25" or "9:75" is null.
                return hour > 23 || minute > 59 ? (TimeSpan?)null
                    : new TimeSpan(hour, minute, 0);
            }

            // The culture's own time forms are parsed from the original text. Any date part in
            // them is dropped.
            if (DateTime.TryParse(text.Trim(), culture,
                DateTimeStyles.NoCurrentDateDefault, out DateTime spelled))
            {
                return spelled.TimeOfDay;
            }

            return null;
        }

        /// <summary>Rounds up to the next multiple of <paramref name="minutes"/> (a quarter
        /// hour by default), at most the last such step of the day.</summary>
        public static TimeSpan RoundUp(TimeSpan time, int minutes = 15)
        {
            long quantum = TimeSpan.FromMinutes(minutes).Ticks;
            // The ceiling of ticks divided by the step: 10:01 with 15 minutes becomes 10:15, and
            // an exact 10:15 stays.
            long rounded = (time.Ticks + quantum - 1) / quantum * quantum;
            // Clamped so the result never reaches 24:00: with 15-minute steps, 23:55 becomes
            // 23:45.
            return TimeSpan.FromTicks(Math.Min(rounded,
                TimeSpan.FromHours(24).Ticks - quantum));
        }

        /// <summary>An appointment's length: "15 min", "1 h", "1 h 30 min".</summary>
        public static string Length(TimeSpan length)
        {
            // Rounded to whole minutes first, so 59.6 minutes reads "1 h", not "60 min".
            int minutes = (int)Math.Round(length.TotalMinutes);
            if (minutes < 60)
            {
                return minutes + " min";
            }

            int hours = minutes / 60;
            int rest = minutes % 60;
            return rest == 0 ? hours + " h" : hours + " h " + rest + " min";
        }
    }
}
