using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using MyPA.Planning;

namespace MyPACore.Properties
{
    /// <summary>
    /// The part of the settings that is more than a stored value: the working weeks as arrays,
    /// the home-zone hours turned round to this PC's clock, and the keyword lists.
    /// </summary>
    public sealed partial class Settings
    {
        /// <summary>
        /// One stored working hour, written as decimal hours in the invariant culture ("9",
        /// "17.5"). Anything that does not read as a number counts as 0, so a bad entry gives a
        /// day with no window rather than an error.
        /// </summary>
        public static float ParseWorkHour(string text)
        {
            float hour;
            return float.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out hour)
                && !float.IsNaN(hour) && !float.IsInfinity(hour)
                ? hour
                : 0f;
        }

        /// <summary>The work week as [day, start/end], Sunday first, on this PC's clock.</summary>
        public float[,] PrimaryWorkHoursArray => HomeTime.ToLocal(WeekArray(PrimaryWorkHours));

        /// <summary>The week shared by the personal and secondary accounts, on this PC's clock.</summary>
        public float[,] SecondaryWorkHoursArray => HomeTime.ToLocal(WeekArray(SecondaryWorkHours));

        public int LocalBlockWorkStartHour => HomeTime.ToLocalHour(BlockWorkStartHour);

        public int LocalBlockWorkEndHour => HomeTime.ToLocalHour(BlockWorkEndHour);

        public int LocalPeakStartHour => HomeTime.ToLocalHour(PeakStartHour);

        public int LocalPeakEndHour => HomeTime.ToLocalHour(PeakEndHour);

        public int LocalDipStartHour => HomeTime.ToLocalHour(DipStartHour);

        public int LocalDipEndHour => HomeTime.ToLocalHour(DipEndHour);

        public int LocalLunchStartHour => HomeTime.ToLocalHour(LunchStartHour);

        public int LocalLunchEndHour => HomeTime.ToLocalHour(LunchEndHour);

        public int LocalCommutePreferredArrivalHour => HomeTime.ToLocalHour(CommutePreferredArrivalHour);

        public List<string> InternalAddressKeywordsList => KeywordList(InternalAddressKeywords);

        public List<string> OutsideMeetingLocationKeywordsList => KeywordList(OutsideMeetingLocationKeywords);

        public List<string> RemoteMeetingLocationKeywordsList => KeywordList(RemoteMeetingLocationKeywords);

        public List<string> RemoteMeetingBodyKeywordsList => KeywordList(RemoteMeetingBodyKeywords);

        public List<string> OfficeMeetingLocationKeywordsList => KeywordList(OfficeMeetingLocationKeywords);

        /// <summary>
        /// Seven "start,end" entries, Sunday first, as a 7 x 2 array. A missing day reads as
        /// "0,0", which plans nothing that day.
        /// </summary>
        private static float[,] WeekArray(StringCollection week)
        {
            var hours = new float[7, 2];
            for (int day = 0; day < 7; day++)
            {
                string entry = week != null && day < week.Count ? week[day] : null;
                string[] parts = (entry ?? "0,0").Split(',');
                hours[day, 0] = ParseWorkHour(parts[0]);
                hours[day, 1] = parts.Length > 1 ? ParseWorkHour(parts[1]) : 0f;
            }
            return hours;
        }

        /// <summary>
        /// Keywords separated by ';', ',' or new lines, trimmed and lower-cased, because the
        /// meeting checks compare them with lower-cased text.
        /// </summary>
        private static List<string> KeywordList(string keywords)
        {
            return (keywords ?? string.Empty)
                .Split(new[] { ';', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => k.Trim().ToLowerInvariant())
                .Where(k => k.Length > 0)
                .ToList();
        }
    }
}
