using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MyPA.Tasks
{
    /// <summary>Turns the words people type for a date into a <see cref="DateTime"/>.
    /// The counterpart of <see cref="TimeEntry"/>: a pure static class, no UI.
    /// Phrase coverage, in the order the input is tried:
    /// <para>
    /// Today's relatives - "today", "tod", "tdy", "now", "t", "tomorrow", "tom", "tmr", "tmrw",
    /// "yesterday", "yest", "end of week" / "eow", "next week", "last week", "end of month"
    /// / "eom", "next month", "last month".
    /// </para>
    /// <para>
    /// Offsets - "3 days", "in 2 weeks", "in 6 months", "2 years ago", "+5d", "-3d".
    /// </para>
    /// <para>
    /// Weekdays - "fri", "friday", "next friday", "last friday", "this fri": "next/last/this"
    /// fix the week; a bare weekday is the next one (the last one when past dates are preferred).
    /// </para>
    /// <para>
    /// Day and month - "20 jan", "jan 20", "20 january 2026", "9th sep" (the "." an
    /// abbreviation takes is part of it; "st"/"nd"/"rd"/"th" are dropped).
    /// </para>
    /// <para>
    /// Numeric - "3/5/2026", "3.5.26", "21-5-2026": d/m/y or m/d/y by the culture's short
    /// date pattern. No year on a day-month pair → the next such date.
    /// </para>
    /// <para>
    /// Bare day - "15" or "15th": the coming (or past) 15th, skipping months that have no such day.
    /// </para>
    /// <para>
    /// The culture's own day and month names read as well as the English ones.
    /// Empty input is null: the field's own "empty means none" is for the caller to read.
    /// </para></summary>
    public static class DateEntry
    {
        private static readonly string[] EnglishDays =
            { "sunday", "monday", "tuesday", "wednesday", "thursday", "friday", "saturday" };

        private static readonly string[] EnglishMonths =
            { "january", "february", "march", "april", "may", "june", "july",
              "august", "september", "october", "november", "december" };

        private static readonly Regex Offset = new Regex(
            @"^(?:in\s+)?([+-])?\s*(\d{1,3})\s*(d|day|days|w|wk|wks|week|weeks|m|mo|mon|month|months|y|yr|year|years)?(\s+ago)?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex DayMonth = new Regex(
            @"^(\d{1,2})(?:st|nd|rd|th)?\s*([^\d\s.,/-]+)\.?(?:[\s,]+(\d{2,4}))?$",
            RegexOptions.CultureInvariant);

        private static readonly Regex MonthDay = new Regex(
            @"^([^\d\s.,/-]+)\.?\s*(\d{1,2})(?:st|nd|rd|th)?(?:[\s,]+(\d{2,4}))?$",
            RegexOptions.CultureInvariant);

        private static readonly Regex Numeric = new Regex(
            @"^(\d{1,2})[/.\-](\d{1,2})(?:[/.\-](\d{2,4}))?\.?$",
            RegexOptions.CultureInvariant);

        /// <summary>Reads <paramref name="text"/> against <paramref name="today"/>; null when
        /// it names no date. "next week" is read by the culture's own FirstDayOfWeek, and
        /// <paramref name="preferPast"/> picks the last such date instead of the next.</summary>
        public static DateTime? Parse(string text, DateTime today,
            CultureInfo culture = null, bool preferPast = false)
        {
            culture = culture ?? CultureInfo.CurrentCulture;
            today = today.Date;
            // Lower-casing by the culture and collapsing runs of whitespace to one space lets
            // "next  Fri" match the exact phrases below; the raw text is still used for the final
            // culture parse.
            string entry = Regex.Replace((text ?? string.Empty).Trim().ToLower(culture), @"\s+", " ");
            if (entry.Length == 0)
            {
                return null;
            }

            // The words that are wholly their own.
            switch (entry)
            {
                case "today":
                case "tod":
                case "tdy":
                case "now":
                case "t":
                    return today;
                case "tomorrow":
                case "tom":
                case "tmr":
                case "tmrw":
                    return today.AddDays(1);
                case "yesterday":
                case "yest":
                    return today.AddDays(-1);
                case "end of week":
                case "eow":
                    return EndOfWeek(today);
                case "end of month":
                case "eom":
                    // If this month's last weekday is already behind today, the next month's is
                    // taken, so "eom" never lands in the past.
                    return LastWorkingDay(today.Year, today.Month) is var lwd && lwd >= today
                        ? lwd : LastWorkingDay(today.AddMonths(1).Year, today.AddMonths(1).Month);
                case "next week":
                    return StartOfWeek(today, culture).AddDays(7);
                case "last week":
                    return StartOfWeek(today, culture).AddDays(-7);
                case "next month":
                    return new DateTime(today.Year, today.Month, 1).AddMonths(1);
                case "last month":
                    return new DateTime(today.Year, today.Month, 1).AddMonths(-1);
            }

            // An offset - bare, signed or spelled out.
            Match offset = Offset.Match(entry);
            // A bare number is not an offset; it needs a sign, a unit or a leading "in", or "15"
            // would read as fifteen days instead of the 15th.
            if (offset.Success && (offset.Groups[1].Success || offset.Groups[3].Success
                || entry.StartsWith("in ", StringComparison.Ordinal)))
            {
                int amount = int.Parse(offset.Groups[2].Value, CultureInfo.InvariantCulture);
                // "-3d" and "3 days ago" both negate; "-3 days ago" also comes out negative, since
                // the sign and "ago" do not cancel.
                if (offset.Groups[1].Value == "-" || offset.Groups[4].Success)
                {
                    amount = -amount;
                }

                // With no unit the amount is days, as in "+5" or "in 5". Only the first letter
                // matters, so "m", "mo" and "months" all mean months.
                string unit = offset.Groups[3].Success
                    ? offset.Groups[3].Value.ToLowerInvariant() : "d";
                switch (unit[0])
                {
                    case 'm':
                        // AddMonths clamps to the month's last day, e.g. 31 Jan plus one month is
                        // 28 or 29 Feb.
                        return today.AddMonths(amount);
                    case 'w':
                        return today.AddDays(7 * amount);
                    case 'y':
                        return today.AddYears(amount);
                    default:
                        return today.AddDays(amount);
                }
            }

            // A weekday: a bare one is the next coming (or past) one; "next/last/this" fix
            // which week it is in.
            string word = entry;
            string direction = null;
            foreach (string prefix in new[] { "next ", "last ", "this " })
            {
                if (entry.StartsWith(prefix, StringComparison.Ordinal))
                {
                    // The prefix is kept so a weekday can be read against a fixed week; the rest
                    // of the entry must then name a weekday or the whole entry fails.
                    direction = prefix.Trim();
                    word = entry.Substring(prefix.Length);
                    break;
                }
            }

            int dow = DayOfWeekFor(word, culture);
            if (dow >= 0)
            {
                DateTime weekStart = StartOfWeek(today, culture);
                switch (direction)
                {
                    case "next":
                        // "next" and "last" mean the whole week before or after the culture's
                        // current week, not simply the next occurrence. Where weeks start on
                        // Monday, "next fri" on a Monday is eleven days on.
                        return DayInWeek(weekStart.AddDays(7), dow);
                    case "last":
                        return DayInWeek(weekStart.AddDays(-7), dow);
                    case "this":
                        return DayInWeek(weekStart, dow);
                    default:
                        // Days ahead to that weekday, 0 to 6: from Wednesday (3) to Friday (5) it
                        // is 2, and to Monday (1) it is 5.
                        int ahead = ((dow - (int)today.DayOfWeek) + 7) % 7;
                        if (preferPast)
                        {
                            int back = ((int)today.DayOfWeek - dow + 7) % 7;
                            // A bare weekday never means today: it is seven days back with past
                            // dates preferred, and seven days on otherwise.
                            return today.AddDays(back == 0 ? -7 : -back);
                        }

                        return today.AddDays(ahead == 0 ? 7 : ahead);
                }
            }

            if (direction != null)
            {
                // With a next/last/this prefix, only a weekday can follow.
                return null; // "this someday" names no day.
            }

            // A day number and a month name, in either order.
            Match dm = DayMonth.Match(entry);
            if (dm.Success)
            {
                // The month-name patterns accept any word, so a word that names no month falls
                // through to the later forms.
                int month = MonthFor(dm.Groups[2].Value, culture);
                if (month > 0)
                {
                    return Build(today, int.Parse(dm.Groups[1].Value,
                        CultureInfo.InvariantCulture), month, dm.Groups[3], preferPast);
                }
            }

            Match md = MonthDay.Match(entry);
            if (md.Success)
            {
                int month = MonthFor(md.Groups[1].Value, culture);
                if (month > 0)
                {
                    return Build(today, int.Parse(md.Groups[2].Value,
                        CultureInfo.InvariantCulture), month, md.Groups[3], preferPast);
                }
            }

            // Two numbers: which is the month follows the culture's short date.
            Match num = Numeric.Match(entry);
            if (num.Success)
            {
                int a = int.Parse(num.Groups[1].Value, CultureInfo.InvariantCulture);
                int b = int.Parse(num.Groups[2].Value, CultureInfo.InvariantCulture);
                // The same pair reads either way: "3/5" is 3 May under a day-first culture and
                // March 5 under a month-first one.
                bool monthFirst = IsMonthFirst(culture);
                return Build(today, monthFirst ? b : a, monthFirst ? a : b,
                    num.Groups[3], preferPast);
            }

            // One number: that day of the month, looking up to a year ahead (or back),
            // skipping months that have no such day.
            if (Regex.IsMatch(entry, @"^\d{1,2}(st|nd|rd|th)?$"))
            {
                int day = int.Parse(
                    Regex.Match(entry, @"^\d{1,2}").Value, CultureInfo.InvariantCulture);
                // The pattern allows 0 and 32-99, so the range is checked here.
                if (day < 1 || day > 31)
                {
                    return null;
                }

                // Thirteen months are tried, the current one included, so any day from 1 to 31
                // finds a month that has it: the 31st skips 30-day months and February.
                for (int ahead = 0; ahead <= 12; ahead++)
                {
                    DateTime first = new DateTime(today.Year, today.Month, 1)
                        .AddMonths(preferPast ? -ahead : ahead);
                    if (day <= DateTime.DaysInMonth(first.Year, first.Month))
                    {
                        DateTime start = new DateTime(first.Year, first.Month, day);
                        // In the current month, a day already gone (or still to come, with past
                        // dates preferred) is skipped.
                        if (preferPast ? start <= today : start >= today)
                        {
                            return start;
                        }
                    }
                }

                return null;
            }

            // A whole date the culture spells out on its own.
            if (DateTime.TryParse(text.Trim(), culture,
                DateTimeStyles.AllowWhiteSpaces, out DateTime spelled))
            {
                return spelled.Date;
            }

            return null;
        }

        /// <summary>Today, or a day either way: "tomorrow", "in 3 days", "yesterday",
        /// "2 weeks ago", "in 2 months".</summary>
        public static string Relative(DateTime date, DateTime today)
        {
            // Only whole dates are compared, so the time of day never shifts the count; the
            // rounding guards against a fractional day.
            int days = (int)Math.Round((date.Date - today.Date).TotalDays);
            if (days == 0)
            {
                return "today";
            }

            if (days == 1)
            {
                return "tomorrow";
            }

            if (days == -1)
            {
                return "yesterday";
            }

            int span = Math.Abs(days);
            // Under 14 days counts days; under 60 counts weeks (45 days is 6 weeks); under 548,
            // about 18 months, counts 30.4-day months (100 days is 3 months); after that, years.
            string unit = span < 14 ? span + " days"
                : span < 60 ? Plural((int)Math.Round(span / 7.0), "week")
                : span < 548 ? Plural((int)Math.Round(span / 30.4), "month")
                : Plural((int)Math.Round(span / 365.25), "year");
            return days > 0 ? "in " + unit : unit + " ago";
        }

        /// <summary>The past dates the picker offers: today, yesterday, and a week, a month,
        /// 3 months, 6 months and a year ago.</summary>
        public static IReadOnlyList<DatePick> Past(DateTime today)
        {
            today = today.Date;
            return new List<DatePick>
            {
                new DatePick("Today", today),
                new DatePick("Yesterday", today.AddDays(-1)),
                new DatePick("A week ago", today.AddDays(-7)),
                new DatePick("A month ago", today.AddMonths(-1)),
                new DatePick("3 months ago", today.AddMonths(-3)),
                new DatePick("6 months ago", today.AddMonths(-6)),
                new DatePick("A year ago", today.AddYears(-1))
            };
        }

        /// <summary>The dates ahead the picker offers: today, tomorrow, this Friday (Monday to
        /// Wednesday only), next Monday, in a week, in 2 weeks and the end of the month. "End of
        /// month" moves to the next month when the last working day is less than two days off.</summary>
        public static IReadOnlyList<DatePick> Upcoming(DateTime today)
        {
            today = today.Date;
            List<DatePick> picks = new List<DatePick>
            {
                new DatePick("Today", today),
                new DatePick("Tomorrow", today.AddDays(1))
            };
            // "This Friday" is offered only from Monday to Wednesday. On Thursday it would repeat
            // tomorrow's pick, and later in the week it would be gone.
            if ((int)today.DayOfWeek >= (int)DayOfWeek.Monday
                && (int)today.DayOfWeek <= (int)DayOfWeek.Wednesday)
            {
                picks.Add(new DatePick("This Friday", today.AddDays(5 - (int)today.DayOfWeek)));
            }

            // Days to Monday, 0 to 6. On a Monday it is 0, which becomes 7, so the pick is always
            // a later Monday.
            int toMonday = ((int)DayOfWeek.Monday - (int)today.DayOfWeek + 7) % 7;
            picks.Add(new DatePick(
                "Next Monday", today.AddDays(toMonday == 0 ? 7 : toMonday)));
            picks.Add(new DatePick("In a week", today.AddDays(7)));
            picks.Add(new DatePick("In 2 weeks", today.AddDays(14)));
            DateTime endOfMonth = LastWorkingDay(today.Year, today.Month);
            // A last working day that is today or tomorrow is too close to be useful, so the next
            // month's is offered instead.
            if ((endOfMonth - today).TotalDays < 2)
            {
                DateTime next = today.AddMonths(1);
                endOfMonth = LastWorkingDay(next.Year, next.Month);
            }

            picks.Add(new DatePick("End of month", endOfMonth));
            return picks;
        }

        public static DateTime LastWorkingDay(int year, int month)
        {
            // Starts on the month's last calendar day and steps back over Saturday and Sunday
            // only. Holidays are not considered.
            DateTime date = new DateTime(year, month, DateTime.DaysInMonth(year, month));
            while (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday)
            {
                date = date.AddDays(-1);
            }

            return date;
        }

        /// <summary>The first day of the week <paramref name="date"/> is in - the
        /// calendar's own FirstDayOfWeek, which is what "next week" is read against.</summary>
        public static DateTime StartOfWeek(DateTime date, CultureInfo culture = null)
        {
            DayOfWeek first = (culture ?? CultureInfo.CurrentCulture).DateTimeFormat.FirstDayOfWeek;
            // Days back to the first day of the week: where weeks start on Monday, a Sunday goes
            // back 6 days.
            int back = ((int)date.DayOfWeek - (int)first + 7) % 7;
            return date.Date.AddDays(-back);
        }

        /// <summary>The week number of <paramref name="date"/> by the culture's own calendar,
        /// week rule and first day of the week.</summary>
        public static int WeekOfYear(DateTime date, CultureInfo culture = null)
        {
            DateTimeFormatInfo format = (culture ?? CultureInfo.CurrentCulture).DateTimeFormat;
            return format.Calendar.GetWeekOfYear(date, format.CalendarWeekRule,
                format.FirstDayOfWeek);
        }

        /// <summary>"Fri 5 Jun", with the year when it is not the year of
        /// <paramref name="today"/>.</summary>
        public static string Short(DateTime date, DateTime today, CultureInfo culture = null)
        {
            culture = culture ?? CultureInfo.CurrentCulture;
            // The culture's month-day pattern is shortened to a short month name and an unpadded
            // day, so "June 05" becomes "Jun 5".
            string month = culture.DateTimeFormat.MonthDayPattern ?? "d MMM";
            month = month.Replace("MMMM", "MMM").Replace("dd", "d");
            string pattern = "ddd " + month;
            if (date.Year != today.Year)
            {
                pattern += " yyyy";
            }

            return date.ToString(pattern, culture);
        }

        /// <summary>The coming Friday - <paramref name="today"/> itself when it is one.</summary>
        private static DateTime EndOfWeek(DateTime today)
        {
            // Returns today when today is Friday; on Saturday it is six days on.
            int toFriday = ((int)DayOfWeek.Friday - (int)today.DayOfWeek + 7) % 7;
            return today.AddDays(toFriday);
        }

        /// <summary>The date in the given year; without one, the next such date (the last one
        /// when past dates are preferred), looking up to eight years on for 29 February.</summary>
        private static DateTime? Build(DateTime today, int day, int month, Group year,
            bool preferPast)
        {
            if (month < 1 || month > 12 || day < 1)
            {
                return null;
            }

            if (year.Success)
            {
                int givenYear = int.Parse(year.Value, CultureInfo.InvariantCulture);
                // A two-digit year is always taken as 20xx.
                if (givenYear < 100)
                {
                    givenYear += 2000;
                }

                // A date the given year does not have, such as 31 April or 29 Feb in a common
                // year, is null rather than rolled over.
                return day <= DateTime.DaysInMonth(givenYear, month)
                    ? new DateTime(givenYear, month, day)
                    : (DateTime?)null;
            }

            int candidateYear = today.Year;
            // DaysInMonth is looked up for the current year, so a day too large for the month
            // fails here, except 29 February.
            if (day > DateTime.DaysInMonth(candidateYear, month) && !(month == 2 && day == 29))
            {
                // Only 29 February can succeed in another year where it fails in this one.
                return null;
            }

            // Eight years always reach a leap year, even across a century year that has no 29
            // February.
            for (int steps = 0; steps < 8; steps++)
            {
                int trying = candidateYear + (preferPast ? -steps : steps);
                if (day > DateTime.DaysInMonth(trying, month))
                {
                    continue;
                }

                DateTime candidate = new DateTime(trying, month, day);
                if (preferPast ? candidate <= today : candidate >= today)
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>The day-of-week a word names under <paramref name="culture"/>'s day
        /// names and their abbreviations, or the English ones, or -1.</summary>
        private static int DayOfWeekFor(string word, CultureInfo culture)
        {
            // A single letter is never a weekday, so "t" stays free for today and a lone "s" or
            // "m" does not guess.
            if (word.Length < 2)
            {
                return -1;
            }

            string[] names = culture.DateTimeFormat.DayNames
                .Select(name => name.ToLower(culture)).ToArray();
            string[] abbreviations = culture.DateTimeFormat.AbbreviatedDayNames
                .Select(name => name.ToLower(culture).TrimEnd('.')).ToArray();
            for (int i = 0; i < 7; i++)
            {
                // A prefix of the full name counts: "fr", "fri" and "frid" all name Friday. The
                // first day in list order wins, so "t" would hit Tuesday before Thursday, which is
                // one reason for the two-letter minimum.
                if (names[i].StartsWith(word, StringComparison.Ordinal)
                    && word.Length >= 2)
                {
                    return i;
                }

                // Abbreviations match only whole, with a trailing "." dropped on both sides.
                if (abbreviations[i] == word.TrimEnd('.'))
                {
                    return i;
                }

                if (EnglishDays[i].StartsWith(word, StringComparison.Ordinal) && word.Length >= 2)
                {
                    return i;
                }
            }

            return -1;
        }

        private static int MonthFor(string word, CultureInfo culture)
        {
            word = word.TrimEnd('.');
            // Three letters are required, so "ma" and "ju" are not read as one month or another.
            if (word.Length < 3)
            {
                return 0;
            }

            string[] names = culture.DateTimeFormat.MonthNames;
            string[] abbreviations = culture.DateTimeFormat.AbbreviatedMonthNames;
            for (int i = 0; i < 12; i++)
            {
                // A prefix of the culture's full name comes before the English names in the same
                // month's turn, and the months are tried from January on.
                if (names[i].ToLower(culture).StartsWith(word, StringComparison.Ordinal))
                {
                    return i + 1;
                }

                if (abbreviations[i].ToLower(culture).TrimEnd('.') == word)
                {
                    return i + 1;
                }

                if (EnglishMonths[i].StartsWith(word, StringComparison.Ordinal))
                {
                    return i + 1;
                }
            }

            return 0;
        }

        /// <summary>Whether the culture writes its short date month first - M before d.</summary>
        private static bool IsMonthFirst(CultureInfo culture)
        {
            string pattern = culture.DateTimeFormat.ShortDatePattern ?? "d/M/yyyy";
            // Only the first 'd' and 'M' are compared. A pattern lacking either reads as day
            // first.
            int day = pattern.IndexOf('d');
            int month = pattern.IndexOf('M');
            return month >= 0 && day >= 0 && month < day;
        }

        /// <summary>The day <paramref name="dow"/> of the week that starts at
        /// <paramref name="weekStart"/>.</summary>
        private static DateTime DayInWeek(DateTime weekStart, int dow)
        {
            // Forward from the week's first day, so in a week that starts on Monday, Sunday is its
            // last day, not the day before it.
            int ahead = ((dow - (int)weekStart.DayOfWeek) + 7) % 7;
            return weekStart.AddDays(ahead);
        }

        private static string Plural(int n, string unit)
        {
            return n + " " + unit + (n == 1 ? string.Empty : "s");
        }
    }
}
