/*
 * Describes a recurring meeting pattern as text and works out its dates. Days yields each meeting
 * day for the pattern kind, starting at FirstDate and stopping at LastDate or a step cap. Starts
 * adds StartTime to each day, applies the Count limit and a time window, and Next uses Starts to
 * find the meeting now running or next to come. RangeText builds on Next, and Describe reads the
 * same settings to phrase the pattern. Days of the week are held as bit masks, and every member
 * reads the current property values on each call.
 */
namespace MyPA.Mail.Reader
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>The pattern of a recurring meeting.</summary>
    public sealed class MeetingRecurrence
    {
        public MeetingRepeat Repeat { get; set; }
        public int DayMask { get; set; }
        public int DayOfMonth { get; set; }
        public int Instance { get; set; }
        public int MonthOfYear { get; set; }
        public DateTime FirstDate { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan Length { get; set; }
        public DateTime? LastDate { get; set; }
        public int? Count { get; set; }
        /// <summary>
        /// Describe and Days treat any Interval below 1 as 1.
        /// </summary>
        public int Interval { get; set; } = 1;
        /// <summary>
        /// Read once from the current culture when the object is created; Days uses it to align
        /// weekly steps.
        /// </summary>
        public DayOfWeek FirstDayOfWeek { get; set; } = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;

        /// <summary>
        /// Caps the loop steps in Days, so a pattern with no end still produces a finite sequence.
        /// </summary>
        private const int MostSteps = 40000;

        /// <summary>The recurrence as a phrase, such as "Every weekday".</summary>
        public string Describe()
        {
            // An Interval of 0 or less is described as 1, matching Days.
            var every = Math.Max(1, Interval);
            switch (Repeat)
            {
                case MeetingRepeat.Daily:
                    return every == 1 ? "Every day" : "Every " + every + " days";
                case MeetingRepeat.Weekly:
                    var mask = WeeklyMask;
                    if (mask == Weekdays)
                    {
                        return every == 1 ? "Every weekday" : "Every " + every + " weeks on weekdays";
                    }
                    // With all seven bits set and an interval of 1, the weekly pattern reads the
                    // same as a daily one.
                    if (mask == AnyDay && every == 1)
                    {
                        return "Every day";
                    }
                    return every == 1 ? "Every " + DayNames(mask) : "Every " + every + " weeks on " + DayNames(mask);
                case MeetingRepeat.Monthly:
                    // Ordinal turns DayInMonth into text, so a DayOfMonth of 21 gives "Monthly on
                    // the 21st".
                    return (every == 1 ? "Monthly" : "Every " + every + " months") + " on the " + Ordinal(DayInMonth);
                case MeetingRepeat.MonthlyNth:
                    return (every == 1 ? "Monthly" : "Every " + every + " months") + " on the " + InstanceName + " " + NthDayName;
                case MeetingRepeat.Yearly:
                    return (every == 1 ? "Every year" : "Every " + every + " years") + " on " + DayInMonth + " " + MonthName;
                default:
                    return (every == 1 ? "Every year" : "Every " + every + " years") + " on the " + InstanceName + " " + NthDayName + " of " + MonthName;
            }
        }

        /// <summary>Describes when the pattern begins and when it stops.</summary>
        public string RangeText(DateTime now)
        {
            var start = FirstDate.Date + StartTime;
            string head;
            // A pattern that has not yet begun is described by its first start; otherwise the
            // upcoming or running meeting is shown.
            if (start > now)
            {
                head = "Starts " + MeetingDetails.DayText(start, now, true);
            }
            else
            {
                var next = this.Next(now);
                // No further meeting, and no LastDate to report, gives null. This happens, for
                // example, once Count has been used up.
                if (next == null)
                {
                    if (LastDate == null)
                    {
                        return null;
                    }
                    return "Ended " + MeetingDetails.DayText(LastDate.Value, now, true);
                }
                head = "Next on " + MeetingDetails.DayText(next.Value, now, true);
            }

            if (LastDate == null)
            {
                return head + " · no end date";
            }
            var text = head + " · until " + MeetingDetails.DayText(LastDate.Value, now, true);
            // The meeting count is appended only when there is also a LastDate.
            if (Count != null && Count.Value > 0)
            {
                text += " · " + Count.Value + (Count.Value == 1 ? " meeting" : " meetings");
            }
            return text;
        }

        /// <summary>The next start of the meeting at or after a time, or null when it has ended.</summary>
        public DateTime? Next(DateTime now)
        {
            // Starting the search one Length before now keeps a meeting that is still in progress.
            // For example, with Length one hour and now 10:30, a 10:00 start is later than 9:30
            // and ends at 11:00, so it is returned.
            foreach (var start in this.Starts(now - Length, DateTime.MaxValue, 1))
            {
                if (start + Length > now)
                {
                    return start;
                }
            }
            return null;
        }

        /// <summary>Whether the last meeting finishes before a date.</summary>
        public bool EndsBefore(DateTime limit)
        {
            // Compares the last day at its start time, not at its end time.
            return LastDate != null && LastDate.Value.Date + StartTime < limit;
        }

        /// <summary>Walks the starts after a time, up to a bound and a count.</summary>
        public IEnumerable<DateTime> Starts(DateTime from, DateTime until, int most)
        {
            // given counts the starts yielded, and index counts every occurrence from FirstDate.
            // This way Count limits the whole series, including occurrences before from.
            var given = 0;
            var index = 0;
            foreach (var day in this.Days())
            {
                if (Count != null && Count.Value > 0 && index >= Count.Value)
                {
                    yield break;
                }
                index++;

                var start = day + StartTime;
                // Days come in ascending order, so the first start at or past until ends the walk.
                if (start >= until) { yield break; }
                // from is exclusive: a start exactly at from is skipped.
                if (start <= from) { continue; }

                yield return start;
                given++;
                if (given >= most) { yield break; }
            }
        }

        private IEnumerable<DateTime> Days()
        {
            var first = FirstDate.Date;
            // Without a LastDate, the end is two years below DateTime.MaxValue, which keeps the
            // day and month arithmetic below in range.
            var last = (LastDate ?? DateTime.MaxValue.Date.AddYears(-2)).Date;
            var every = Math.Max(1, Interval);

            switch (Repeat)
            {
                case MeetingRepeat.Daily:
                    var span = (last - first).TotalDays;
                    for (var step = 0; step < MostSteps; step++)
                    {
                        // Daily steps are Interval days apart; the walk stops once the offset
                        // passes the span from first to last.
                        var offset = (long)step * every;
                        if (offset > span) { yield break; }
                        yield return first.AddDays(offset);
                    }
                    break;

                case MeetingRepeat.Weekly:
                    var mask = WeeklyMask;
                    // Weeks begin on the configured first day of the week.
                    var week = first.AddDays(-((7 + (int)first.DayOfWeek - (int)FirstDayOfWeek) % 7));
                    for (var step = 0; step < MostSteps; step++)
                    {
                        for (var day = 0; day < 7; day++)
                        {
                            var candidate = week.AddDays(day);
                            if (candidate > last) { yield break; }
                            // Days of the opening week that fall before FirstDate are skipped.
                            if (candidate < first) { continue; }
                            if ((mask & MaskOf(candidate.DayOfWeek)) != 0)
                            {
                                yield return candidate;
                            }
                        }
                        // Stops when the next week block would begin after last.
                        if ((last - week).TotalDays < 7.0 * every) { yield break; }
                        week = week.AddDays(7.0 * every);
                    }
                    break;

                default:
                    var yearly = Repeat == MeetingRepeat.Yearly || Repeat == MeetingRepeat.YearlyNth;
                    var nth = Repeat == MeetingRepeat.MonthlyNth || Repeat == MeetingRepeat.YearlyNth;
                    // Yearly patterns start in MonthOfYear of FirstDate's year, or in FirstDate's
                    // month when MonthOfYear is outside 1 to 12. A date earlier than first is
                    // skipped at the check below.
                    var month = new DateTime(first.Year, yearly && MonthOfYear >= 1 && MonthOfYear <= 12 ? MonthOfYear : first.Month, 1);
                    var months = yearly ? 12 * every : every;
                    for (var step = 0; step < MostSteps; step++)
                    {
                        if (month > last) { yield break; }
                        // The day is clamped to the month's length: day 31 in February 2023
                        // becomes 28 February.
                        var candidate = nth ? NthIn(month) : month.AddDays(Math.Min(DayInMonth, DateTime.DaysInMonth(month.Year, month.Month)) - 1);
                        if (candidate != null && candidate.Value >= first)
                        {
                            if (candidate.Value > last) { yield break; }
                            yield return candidate.Value;
                        }
                        // Stops once the next month would fall after the year 9000.
                        if (month.Year + (month.Month - 1 + months) / 12 > 9000) { yield break; }
                        month = month.AddMonths(months);
                    }
                    break;
            }
        }

        private DateTime? NthIn(DateTime month)
        {
            // With no DayMask set, the pattern uses the weekday of FirstDate.
            var mask = DayMask == 0 ? MaskOf(FirstDate.DayOfWeek) : DayMask;
            var instance = Instance < 1 ? 1 : Instance;
            var days = DateTime.DaysInMonth(month.Year, month.Month);

            DateTime? last = null;
            var found = 0;
            for (var day = 0; day < days; day++)
            {
                var candidate = month.AddDays(day);
                if ((mask & MaskOf(candidate.DayOfWeek)) == 0)
                {
                    continue;
                }
                last = candidate;
                found++;
                // Instance values 1 to 4 return that match. A value of 5 or more, or a month with
                // fewer matches, falls through to the last match.
                if (found == instance && instance < 5)
                {
                    return candidate;
                }
            }
            // "the last" is the last of those days in the month.
            return last;
        }

        /// <summary>
        /// Bits above the seven day bits are ignored. An empty result falls back to FirstDate's
        /// weekday.
        /// </summary>
        private int WeeklyMask => (DayMask & AnyDay) == 0 ? MaskOf(FirstDate.DayOfWeek) : DayMask & AnyDay;

        /// <summary>
        /// A DayOfMonth outside 1 to 31 falls back to FirstDate's day.
        /// </summary>
        private int DayInMonth => DayOfMonth < 1 || DayOfMonth > 31 ? FirstDate.Day : DayOfMonth;

        private static int MaskOf(DayOfWeek day)
        {
            // Sunday is 0, so it maps to bit 1 and Saturday to bit 64.
            return 1 << (int)day;
        }

        private string InstanceName
        {
            get
            {
                switch (Instance)
                {
                    case 2: return "second";
                    case 3: return "third";
                    case 4: return "fourth";
                    case 5: return "last";
                    default: return "first";
                }
            }
        }

        private string NthDayName
        {
            get
            {
                var mask = (DayMask == 0 ? MaskOf(FirstDate.DayOfWeek) : DayMask) & AnyDay;
                if (mask == Weekdays) { return "weekday"; }
                if (mask == WeekendDays) { return "weekend day"; }
                if (mask == AnyDay) { return "day"; }
                return DayNames(mask);
            }
        }

        private string MonthName
        {
            get
            {
                return CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(MonthOfYear >= 1 && MonthOfYear <= 12 ? MonthOfYear : FirstDate.Month);
            }
        }

        private static string DayNames(int mask)
        {
            var names = new List<string>();
            for (var index = 1; index <= 7; index++)
            {
                // index % 7 lists Monday first and Sunday last. A mask of 10 gives "Monday and
                // Wednesday", and adding Friday gives "Monday, Wednesday and Friday".
                var day = (DayOfWeek)(index % 7);
                if ((mask & MaskOf(day)) != 0)
                {
                    names.Add(day.ToString());
                }
            }
            // An empty mask reads as "week".
            if (names.Count == 0) { return "week"; }
            if (names.Count == 1) { return names[0]; }
            return string.Join(", ", names.GetRange(0, names.Count - 1)) + " and " + names.Last();
        }

        private static string Ordinal(int day)
        {
            var n = day % 100;
            // Numbers ending in 11 to 13 take "th", so 12 gives "12th" but 22 gives "22nd".
            var suffix = n >= 11 && n <= 13 ? "th"
                : day % 10 == 1 ? "st"
                : day % 10 == 2 ? "nd"
                : day % 10 == 3 ? "rd"
                : "th";
            return day + suffix;
        }

        // Day bits: one bit per day of the week, Sunday lowest.
        public const int Sunday = 1;
        /// <summary>
        /// Bits 2 to 32 make 62 (Monday to Friday), 1 + 64 makes 65 (Sunday and Saturday), and all
        /// seven bits make 127.
        /// </summary>
        public const int Weekdays = 62;
        public const int WeekendDays = 65;
        public const int AnyDay = 127;
    }
}
