using System;
using System.Globalization;

namespace MyPA.Tasks
{
    /// <summary>
    /// One reading of what a person wrote for how long something takes, shared
    /// by every box that takes an estimate.
    /// </summary>
    public static class DurationText
    {
        /// <summary>
        /// A whole number of minutes. Hours may be decimal: "2.5h" is two and a
        /// half hours. "2h 30m" and h:mm are read too; a bare number is minutes.
        /// </summary>
        public static int Parse(string text)
        {
            // Null, empty and blank text all read as zero minutes.
            var normalised = (text ?? string.Empty).Trim().ToLowerInvariant();
            if (normalised.Length == 0) return 0;

            // Longer words are replaced before their prefixes, so "minutes" becomes "m", not
            // "mutes". Spaces go last so "2 h 30 m" reads as "2h30m".
            normalised = normalised
                .Replace("minutes", "m").Replace("minute", "m").Replace("mins", "m").Replace("min", "m")
                .Replace("hours", "h").Replace("hour", "h").Replace("hrs", "h").Replace("hr", "h")
                .Replace(" ", string.Empty);

            var hours = normalised.IndexOf('h');
            // Anything with an h is read as hours first, then any minutes after it: "2.5h" gives
            // 150, "2h30" gives 150.
            if (hours >= 0)
            {
                var hourPart = normalised.Substring(0, hours);
                var minutePart = normalised.Substring(hours + 1).TrimEnd('m');

                // Decimal hours accept either a point or a comma.
                if (!double.TryParse(hourPart.Replace(',', '.'),
                        NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
                        CultureInfo.InvariantCulture, out var hourValue))
                    return 0;

                var minutes = 0;
                // An unreadable minute part is dropped and the hours still count.
                if (minutePart.Length > 0 && !int.TryParse(minutePart, NumberStyles.Integer, CultureInfo.CurrentCulture, out minutes)) minutes = 0;

                return Math.Max(0, (int)Math.Round(hourValue * 60) + minutes);
            }

            var index = normalised.IndexOf(':');
            // h:mm form: "1:45" gives 105. A leading colon is not read this way.
            if (index > 0 &&
                int.TryParse(normalised.Substring(0, index), NumberStyles.Integer, CultureInfo.CurrentCulture, out var totalHours) &&
                int.TryParse(normalised.Substring(index + 1), NumberStyles.Integer, CultureInfo.CurrentCulture, out var remainderMinutes))
                return Math.Max(0, totalHours * 60 + remainderMinutes);

            // A bare number is minutes, with or without a trailing "m".
            normalised = normalised.TrimEnd('m');
            // Anything left that is not a whole number, such as "abc", gives zero.
            if (!int.TryParse(normalised, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedMinutes)) return 0;
            return Math.Max(0, parsedMinutes);
        }

        /// <summary>The inverse of <see cref="Parse"/>, for putting text back in a box.</summary>
        public static string Describe(int minutes)
        {
            // Zero and negative both read "0 mins", which parses back to 0.
            if (minutes <= 0) return "0 mins";
            if (minutes < 60) return minutes == 1 ? "1 min" : $"{minutes} mins";

            var hours = minutes / 60;
            var remainder = minutes % 60;
            var label = hours == 1 ? "1 hour" : $"{hours} hours";
            // 90 gives "1 hour 30 mins", which Parse reads back as 90.
            return remainder == 0 ? label : $"{label} {remainder} mins";
        }
    }
}
