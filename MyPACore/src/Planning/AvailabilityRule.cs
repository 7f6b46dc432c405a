using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MyPA.Planning
{
    /// <summary>
    /// One thing somebody told me about being available: "Wednesdays 2.30-5", "not Tues or
    /// Thurs", "before 10.30", "18 and 19 June", "any afternoon except Thursday".
    /// 
    /// <para>
    /// More than one rule can apply at once, so `AvailabilityRules` holds the lot and lets
    /// blocking beat permission.  "Allowed" here means the person will meet someone then; a
    /// blocked window is one somebody told me to keep clear.
    /// </para>
    /// </summary>
    public sealed class AvailabilityRule
    {
        public AvailabilityRule(bool allowed, DayOfWeek? day, DateTime? fromDate, DateTime? untilDate,
            TimeSpan startTime, TimeSpan endTime, string said)
        {
            Allowed  = allowed;
            Day      = day;
            // Dates are stored without a time part, so AppliesTo compares whole days: a rule built
            // from 18 Jun 15:00 still applies to all of 18 Jun.
            FromDate = fromDate?.Date;
            UntilDate = untilDate?.Date;
            StartTime = startTime;
            EndTime   = endTime;
            Said      = said;
        }

        /// <summary>True if this is somebody saying when they *will* be available; false if
        /// they are saying when to stay clear.</summary>
        public bool Allowed { get; }

        /// <summary>The weekday this applies to; null means every day.</summary>
        public DayOfWeek? Day { get; }

        /// <summary>Applies from this date onwards; null means no lower limit.</summary>
        public DateTime? FromDate { get; }

        /// <summary>Applies until this date; null means no upper limit.</summary>
        public DateTime? UntilDate { get; }

        /// <summary>Start of the window as a time within the day (TimeSpan.Zero = midnight).</summary>
        public TimeSpan StartTime { get; }

        /// <summary>End of the window as a time within the day; 24h means end of day.</summary>
        public TimeSpan EndTime { get; }

        /// <summary>The words it came from, kept so the profile stays readable as prose.</summary>
        public string Said { get; }

        /// <summary>Says this rule in words: `Wednesdays, 15:30–17:00`, `Every day, before
        /// 10:30, until 10 Jun`, `Every day, all day, on 18 Jun`.</summary>
        public string Describe()
        {
            var when = new List<string>();
            var day  = Day.HasValue
                         ? CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(Day.Value) + "s"
                         : "Every day";
            when.Add(day);
            // The all-day test has to come first; otherwise a 00:00–24:00 window would read
            // "before 24:00".
            if (StartTime <= TimeSpan.Zero && EndTime >= TimeSpan.FromHours(24)) when.Add("all day");
            else if (StartTime <= TimeSpan.Zero)                  when.Add("before " + Clock(EndTime));
            else if (EndTime  >= TimeSpan.FromHours(24))          when.Add("after "  + Clock(StartTime));
            else                                                  when.Add(Clock(StartTime) + "–" + Clock(EndTime));
            // A single-date rule is stored with equal from and until dates. This shows it as "on
            // 18 Jun" rather than "from 18 Jun, until 18 Jun".
            if (FromDate.HasValue && UntilDate.HasValue && FromDate == UntilDate) when.Add("on " + FromDate.Value.ToString("d MMM"));
            else
            {
                if (FromDate.HasValue)  when.Add("from "  + FromDate.Value.ToString("d MMM"));
                if (UntilDate.HasValue) when.Add("until " + UntilDate.Value.ToString("d MMM"));
            }
            return string.Join(", ", when);
        }

        private static string Clock(TimeSpan time)
        {
            // A time of day cannot be 24:00; adding 24h to the fixed date would roll over and
            // print 00:00.
            if (time >= TimeSpan.FromHours(24)) return "24:00";
            // The date is only a carrier for formatting, since just HH:mm is printed.
            return new DateTime(2000, 1, 1).Add(time).ToString("HH:mm");
        }

        /// <summary>True if this rule applies to that day at all - `day` ≥ FromDate, ≤ UntilDate,
        /// and on the weekday it is about.</summary>
        public bool AppliesTo(DateTime day)
        {
            day = day.Date;
            if (Day.HasValue && day.DayOfWeek != Day.Value) return false;
            if (FromDate.HasValue && day < FromDate.Value) return false;
            if (UntilDate.HasValue && day > UntilDate.Value) return false;
            return true;
        }

        /// <summary>True if the rule *wholly contains* the window - the thing needed to say a
        /// slot is genuinely alright.</summary>
        public bool Covers(DateTime start, DateTime end)
        {
            // The end is measured from midnight of the start's day, so a window running past
            // midnight gives more than 24h and only an end-of-day rule can cover it. Example: slot
            // 16:00–17:30 against 15:30–17:00 gives an end offset of 17:30, which is past 17:00,
            // so it is not covered.
            return AppliesTo(start)
                   && start.TimeOfDay >= StartTime
                   && (end - start.Date) <= EndTime;
        }

        /// <summary>True if the rule merely *overlaps* the window - the test for a block.</summary>
        public bool Touches(DateTime start, DateTime end)
        {
            // The comparisons are strict, so a slot that merely meets a block is not touched by
            // it. Example: block "before 10:30" and slot 10:30–11:00 gives a start of 10:30, not
            // earlier than 10:30, so it stays clear. Only the start's day is tested against the
            // rule.
            return AppliesTo(start)
                   && start.TimeOfDay < EndTime
                   && (end - start.Date) > StartTime;
        }
    }

    /// <summary>
    /// The replies themselves: several rules, one profile.  Blocking wins over permission,
    /// because somebody who said "any afternoon except Thursday" has told you Thursday is a
    /// No - and because somebody saying "not Tues or Thurs" should stop you booking those
    /// days even if an `allowed` rule also mentions one of them.
    /// </summary>
    public sealed class AvailabilityRules
    {
        public AvailabilityRules(IEnumerable<AvailabilityRule> rules, string text)
        {
            // Null rules are dropped here so the loops below need no checks; a null sequence gives
            // an empty profile.
            Rules = (rules ?? Enumerable.Empty<AvailabilityRule>()).Where(r => r != null).ToList();
            Text  = text ?? string.Empty;
        }

        public IReadOnlyList<AvailabilityRule> Rules { get; }

        /// <summary>The words as somebody typed them, exactly as kept.</summary>
        public string Text { get; }

        public bool IsEmpty { get { return Rules.Count == 0; } }

        /// <summary>Free if no block touches the window and either no rule permits only certain
        /// times or some permitting rule covers it; Busy if a block touches it, or permitting
        /// rules exist but none covers the window; Unknown if there are no rules at all.</summary>
        public Availability StatusOver(DateTime start, DateTime end, out string because)
        {
            because = null;
            if (IsEmpty) return Availability.Unknown;

            // Every block is tested before any permission, so a block wins even when an allowed
            // rule covers the slot.
            foreach (var r in Rules.Where(r => !r.Allowed))
            {
                if (r.Touches(start, end)) { because = r.Said; return Availability.Busy; }
            }
            var permitted = Rules.Where(r => r.Allowed).ToList();
            // Having only blocks means every time they did not block is free.
            if (permitted.Count == 0) return Availability.Free;      // nothing said you were only available at certain times
            foreach (var r in permitted) if (r.Covers(start, end)) { because = r.Said; return Availability.Free; }
            // Each phrase is listed once, because one phrase naming several weekdays becomes
            // several rules with the same Said.
            because = "outside " + string.Join("; ", permitted.Select(r => r.Said).Distinct());
            return Availability.Busy;
        }

        /// <summary>
        /// A shared empty profile; StatusOver on it always gives Unknown.
        /// </summary>
        public static readonly AvailabilityRules None = new AvailabilityRules(null, string.Empty);
    }
}
