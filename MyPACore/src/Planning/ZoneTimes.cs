using System;
using System.Globalization;

namespace MyPA.Planning
{
    /// <summary>
    /// Renders a local wall-clock range into a named time zone. The caller
    /// passes the local start/end; this class converts to the requested zone
    /// and formats. Returns null if the zone can't be resolved (empty id,
    /// unknown zone, or invalid zone data) so the caller can render nothing
    /// rather than throw.
    /// </summary>
    public static class ZoneTimes
    {
        /// <summary>
        /// Primary and secondary times together, e.g.
        /// "3:00–4:30 PM (5:00–6:30 PM PT)": the primary time first and the
        /// other zone in parentheses. Null when the second zone is missing,
        /// unknown or shows the same wall-clock time, so callers can fall
        /// back to the primary alone.
        /// </summary>
        public static string Both(DateTime localStart, DateTime localEnd, string zoneId, CultureInfo culture = null)
        {
            // Null from Original means no second zone to show, so Both returns null too and the
            // caller falls back to the primary range.
            string original = Original(localStart, localEnd, zoneId, culture);
            if (original == null) return null;
            return Range(localStart, localEnd, culture ?? CultureInfo.CurrentCulture) + " (" + original + ")";
        }

        /// <summary>
        /// The range converted into the given zone, prefixed with the weekday
        /// when the start falls on another date and followed by the zone's
        /// short name. Null when the zone can't be resolved or the converted
        /// start equals the local start.
        /// </summary>
        public static string Original(DateTime localStart, DateTime localEnd, string zoneId, CultureInfo culture = null)
        {
            TimeZoneInfo zone = Find(zoneId);
            if (zone == null) return null;
            culture = culture ?? CultureInfo.CurrentCulture;

            DateTime zoneStart = TimeZoneNames.Convert(localStart, TimeZoneInfo.Local, zone);
            // Kind is dropped before comparing because the converted value is Unspecified and
            // DateTime equality ignores Kind; an equal start means the zone shows the same wall
            // clock.
            if (zoneStart == DateTime.SpecifyKind(localStart, DateTimeKind.Unspecified)) return null; // same zone

            // The end is converted on its own, so a range that crosses a daylight-saving change in
            // either zone keeps the correct end offset.
            DateTime zoneEnd = TimeZoneNames.Convert(localEnd, TimeZoneInfo.Local, zone);
            string range = Range(zoneStart, zoneEnd, culture);

            // The weekday prefix appears only when the zone's start date differs, e.g. 11:00 PM
            // Monday locally becomes "Tue 5:00–6:30 AM" further east.
            if (zoneStart.Date != localStart.Date)
                range = zoneStart.ToString("ddd", culture) + " " + range;

            // The short name is taken at the converted start, so it follows the daylight or
            // standard name in force then.
            return range + " " + TimeZoneNames.ShortName(zone, zoneStart);
        }

        private static TimeZoneInfo Find(string zoneId)
        {
            if (string.IsNullOrEmpty(zoneId)) return null;
            // Unknown ids and corrupt registry data both map to null so a bad stored zone id hides
            // the second time instead of throwing into rendering.
            try { return TimeZoneInfo.FindSystemTimeZoneById(zoneId); }
            catch (TimeZoneNotFoundException) { return null; }
            catch (InvalidTimeZoneException) { return null; }
        }

        private static string Range(DateTime start, DateTime end, CultureInfo culture)
        {
            string range = TimeOfDayText.Format(start.TimeOfDay, culture) + "–" + TimeOfDayText.Format(end.TimeOfDay, culture);
            // The end's weekday is appended only when it lands on a later date after midnight; an
            // end at exactly midnight counts as the close of the start day.
            if (end.Date != start.Date && end != end.Date)
                range += " (" + end.ToString("ddd", culture) + ")";
            return range;
        }
    }
}
