using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MyPA.Tasks
{
    /// <summary>What somebody can type where a task's length is asked for, turned into
    /// minutes — and back again.</summary>
    public static class DurationEntry
    {
        public const int DefaultDayMinutes = 480;

        /// <summary>What somebody has typed, as minutes — or <c>null</c> if the text
        /// means nothing this application knows, in which case the caller is expected
        /// to leave the field holding whatever it held before rather than guess.</summary>
        public static int? Parse(string text, int dayMinutes = DefaultDayMinutes)
        {
            // Matching is case-insensitive, so "1H30" and "Half A Day" are read like their
            // lower-case forms.
            var value = (text ?? string.Empty).Trim().ToLowerInvariant();
            if (value.Length == 0) return null;
            // A zero or negative day length would make every day-based entry come to zero, so the
            // default day is used instead.
            if (dayMinutes <= 0) dayMinutes = DefaultDayMinutes;

            switch (value)
            {
                // Worded ways of saying no time at all.
                case "none": case "nothing": case "no time": case "nothing left": case "none today":
                    return 0;
                case "half an hour": case "half hour": return 30;
                case "quarter hour": case "quarter of an hour": case "a quarter of an hour": return 15;
                case "an hour": case "one hour": return 60;
                case "an hour and a half": case "hour and a half": return 90;
                case "one day": case "a day": return dayMinutes;
                // Integer division, so with a 475-minute day this gives 237.
                case "half a day": return dayMinutes / 2;
            }

            // "1:30" as hours and minutes.
            var clock = System.Text.RegularExpressions.Regex.Match(value, @"^(\d+):(\d{1,2})$");
            // The minutes part is not limited to 59, so "1:75" reads as 135.
            if (clock.Success)
                return (int.Parse(clock.Groups[1].Value, CultureInfo.InvariantCulture) * 60)
                    + int.Parse(clock.Groups[2].Value, CultureInfo.InvariantCulture);

            // "1h30m", "1 hour 30 minutes", "90m", "242.5", "1.5 days" — a bare number
            // is minutes.
            var total = 0.0;
            var seen = false;
            // A bare number right after a number of days is hours: "1d4" is a day and
            // four hours.
            char? lastUnit = null;
            var usable = new StringBuilder();
            var cursor = 0;
            foreach (Match match in Part.Matches(value))
            {
                // Every piece of text between number matches is collected so that words the
                // pattern does not know make the whole entry fail instead of being ignored.
                usable.Append(value, cursor, match.Index - cursor);
                cursor = match.Index + match.Length;
                // A comma decimal is accepted whatever the culture, so "1,5h" is 90 minutes.
                var number = double.Parse(match.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
                var unit = match.Groups[2].Value;
                var letter = unit.Length == 0 ? 'm' : unit[0];
                // "1d4" with a 480-minute day is 480 + 240 = 720, whereas "4" on its own is 4
                // minutes.
                if (unit.Length == 0 && lastUnit == 'd') letter = 'h';
                switch (letter)
                {
                    case 'h': total += number * 60; break;
                    case 'd': total += number * dayMinutes; break;
                    default: total += number; break;
                }
                lastUnit = letter;
                seen = true;
            }
            usable.Append(value, cursor, value.Length - cursor);
            // Only "and" and commas may link the parts, so "1h and 30m" is 90, while "1h or 30m"
            // gives null.
            var leftover = usable.ToString().Replace("and", string.Empty).Replace(",", string.Empty).Trim();
            if (!seen || leftover.Length > 0) return null;
            return (int)Math.Round(total);
        }

        /// <summary>"1 h 30 min", "45 min", "0 min" — so a duration reads the same
        /// wherever it appears.</summary>
        public static string Describe(int minutes)
        {
            if (minutes <= 0) return "0 min";
            var hours = minutes / 60;
            var rest = minutes % 60;
            if (hours == 0) return rest + " min";
            return rest == 0 ? hours + " h" : hours + " h " + rest + " min";
        }

        /// <summary>The size the way somebody would say it — what appears beside the
        /// field so that "about 500 minutes" is also visibly "about a day".</summary>
        public static string SizeWords(int minutes, int dayMinutes = DefaultDayMinutes)
        {
            if (dayMinutes <= 0) dayMinutes = DefaultDayMinutes;
            if (minutes <= 0) return string.Empty;
            if (minutes <= 10) return "a few minutes";
            if (minutes <= 20) return "a quick one";
            if (minutes <= 40) return "about half an hour";
            if (minutes <= 75) return "about an hour";
            if (minutes <= 150) return "a couple of hours";
            if (minutes <= dayMinutes * 0.7) return "about half a day";
            if (minutes <= dayMinutes * 1.3) return "about a day";
            // Rounded to half days: 1100 minutes over a 480-minute day is 2.29, which gives 2.5.
            var days = Math.Round(minutes / (double)dayMinutes * 2) / 2;
            return "about " + days.ToString("0.#", CultureInfo.CurrentCulture) + " days";
        }

        /// <summary>Minutes rounded to the nearest step of the spin control: five under
        /// an hour, fifteen from an hour on.</summary>
        public static int Snap(double minutes)
        {
            if (minutes <= 0) return 0;
            var step = minutes < 60 ? 5 : 15;
            // 52 snaps to 50, and 97 snaps to 90 because 6.47 steps round to 6.
            return (int)(Math.Round(minutes / step) * step);
        }

        /// <summary>What a click of the spin control should do to the value: to the
        /// next increment above it, whatever fraction it currently stands on.  The
        /// increment is five minutes under an hour and fifteen from an hour on.</summary>
        public static int StepUp(int minutes)
        {
            var step = minutes < 60 ? 5 : 15;
            // 53 goes to 55, 55 to 60, and 60 to 75. A negative value goes to 5.
            return (Math.Max(0, minutes) / step + 1) * step;
        }

        /// <summary>To the next increment below it, rounding up through a fraction, and
        /// down through zero rather than below it.</summary>
        public static int StepDown(int minutes)
        {
            if (minutes <= 0) return 0;
            // Exactly 60 still steps by five, so a step down from an hour gives 55 and not 45.
            var step = minutes <= 60 ? 5 : 15;
            // This divides with rounding up, then takes one step off: 62 gives 60 and 75 gives 60.
            var below = ((minutes + step - 1) / step - 1) * step;
            return Math.Max(0, below);
        }

        private static readonly Regex Part = new Regex(
            @"(\d+(?:[.,]\d+)?)\s*(days?|d|hours?|hrs?|hr|h|minutes?|mins?|min|m)?",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
