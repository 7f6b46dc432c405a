using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MyPA.Planning
{
    /// <summary>Somebody to plan around: their calendar map where one was read, or - at worst -
    /// their own words via `AvailabilityRules`.</summary>
    public sealed class Party
    {
        public Party(string name, string address, PartyKind kind, AvailabilityMap map, AvailabilityRules rules)
        {
            // The name falls back to the address, then to empty, so it is never null.
            Name    = name ?? address ?? string.Empty;
            Address = address ?? string.Empty;
            Kind    = kind;
            Map     = map;
            Rules   = rules;
        }

        public string Name { get; }

        public string Address { get; }

        public PartyKind Kind { get; }

        /// <summary>The detailed calendar map behind the answer; null when none was read.</summary>
        public AvailabilityMap Map { get; }

        /// <summary>What they told us, if we are going by words rather than a map.</summary>
        public AvailabilityRules Rules { get; }

        /// <summary>
        /// An empty rules object counts the same as having no rules.
        /// </summary>
        public bool HasAvailability { get { return Map != null || (Rules != null && !Rules.IsEmpty); } }
    }

    /// <summary>
    /// What the organiser's working week looks like - structured, not a sentence.
    /// `Hours` is their normal work day per weekday (keys absent = not working that day),
    /// `Lunch` an optional daily block, and `Busy` their existing appointments, sorted by start.
    /// </summary>
    public sealed class OrganiserProfile
    {
        public OrganiserProfile(IReadOnlyDictionary<DayOfWeek, (TimeSpan, TimeSpan)> hours,
            (TimeSpan, TimeSpan)? lunch, IEnumerable<AvailabilityInterval> busy)
        {
            Hours = hours ?? new Dictionary<DayOfWeek, (TimeSpan, TimeSpan)>();
            Lunch = lunch;
            // Appointments that are null or have no positive length are dropped, and the rest are
            // sorted by start.
            Busy  = (busy ?? Enumerable.Empty<AvailabilityInterval>()).Where(b => b != null && b.End > b.Start).OrderBy(b => b.Start).ToList();
        }

        public IReadOnlyDictionary<DayOfWeek, (TimeSpan, TimeSpan)> Hours { get; }

        public (TimeSpan, TimeSpan)? Lunch { get; }

        public IReadOnlyList<AvailabilityInterval> Busy { get; }
    }

    /// <summary>Somebody's answer for one candidate slot: who, their status in it, and why.</summary>
    public sealed class PartyVerdict
    {
        public PartyVerdict(Party party, Availability status, string note)
        {
            Party  = party;
            Status = status;
            Note   = note;
        }

        public Party Party { get; }

        public Availability Status { get; }

        /// <summary>The basis in words - what a map segment carried, or `as you told me` with
        /// the words they used.</summary>
        public string Note { get; }

        /// <summary>Clean is Free or WorkingElsewhere, so a slot where somebody is working
        /// away from their desk still comes back clean while tentative or unknown ones do not.</summary>
        public bool IsClean
        {
            get { return Status == Availability.Free || Status == Availability.WorkingElsewhere; }
        }
    }

    /// <summary>
    /// One place a meeting could start, and what that means for each party.
    /// </summary>
    public sealed class MeetingSlot
    {
        public MeetingSlot(DateTime start, DateTime end, IReadOnlyList<PartyVerdict> verdicts)
        {
            Start    = start;
            End      = end;
            Verdicts = verdicts ?? Array.Empty<PartyVerdict>();
        }

        public DateTime Start { get; }

        public DateTime End { get; }

        public IReadOnlyList<PartyVerdict> Verdicts { get; }

        /// <summary>Every party's verdict for this slot is clean.</summary>
        public bool IsClean { get { return Verdicts.All(v => v.IsClean); } }
    }

    /// <summary>
    /// Finds meeting slots inside the organiser's working hours, clear of their lunch and
    /// their own busy time, where no party is busy or out of office.  Clean slots come first,
    /// then the rest, up to `most`.
    /// </summary>
    public static class SlotFinder
    {
        public const int StepMinutes = 15;

        public static IReadOnlyList<MeetingSlot> Find(TimeSpan length, DateTime from, DateTime until, OrganiserProfile organiser, IReadOnlyList<Party> parties, int most = 30, int stepMinutes = 15)
        {
            // A zero or negative length, or no organiser, gives an empty list rather than an
            // exception.
            if (length <= TimeSpan.Zero || organiser == null) return Array.Empty<MeetingSlot>();
            parties = parties ?? Array.Empty<Party>();

            var clean   = new List<MeetingSlot>();
            var blocked = new List<MeetingSlot>();          // not clean - somebody is tentative or unknown then
            // Candidate starts sit on step boundaries: from 09:07 with a 15-minute step, the first
            // start is 09:15.
            var cursor  = RoundUp(from, stepMinutes);

            for (var day = cursor.Date; day <= until.Date; day = day.AddDays(1))
            {
                // Days missing from Hours, or whose end is not after their start, are skipped.
                if (!organiser.Hours.TryGetValue(day.DayOfWeek, out var working) || working.Item2 <= working.Item1) continue;
                var start = day + working.Item1;
                // On the first day, starts earlier than the requested time are skipped by jumping
                // to the rounded cursor.
                if (start < cursor) start = RoundUp(cursor, stepMinutes);

                // The whole slot must end inside the working day: with 09:00–17:00 hours and 60
                // minutes, the last start is 16:00.
                while (start + length <= day + working.Item2)
                {
                    var end = start + length;
                    // Later starts on the same day end later still, so none of them can fit
                    // either.
                    if (end > until) break;                                  // only slots you were asked about

                    // keep it clear of the organiser's own lunch and own busy time
                    bool blocks = true;
                    if (organiser.Lunch != null && Overlaps(start, end, day + organiser.Lunch.Value.Item1, day + organiser.Lunch.Value.Item2)) blocks = false;
                    if (blocks && organiser.Busy.Any(b => b.Overlaps(start, end))) blocks = false;

                    if (blocks)
                    {
                        var verdicts  = new List<PartyVerdict>(parties.Count);
                        var dead      = false;
                        foreach (var party in parties)
                        {
                            var verdict = Judge(party, start, end);
                            // One Busy or OutOfOffice drops the slot completely, and the remaining
                            // parties are not judged.
                            if (verdict.Status == Availability.Busy || verdict.Status == Availability.OutOfOffice) { dead = true; break; }
                            verdicts.Add(verdict);
                        }
                        if (!dead)
                        {
                            var slot = new MeetingSlot(start, end, verdicts);
                            (slot.IsClean ? clean : blocked).Add(slot);
                            // Stop once enough clean slots exist; non-clean ones are only there to
                            // fill up the list.
                            if (clean.Count >= most) break;                      // enough clean ones
                        }
                    }
                    start = start.AddMinutes(stepMinutes);
                }
                if (clean.Count >= most) break;
            }
            // Clean slots come first, in time order, then non-clean ones, with the total capped at
            // most.
            return clean.Concat(blocked).Take(most).ToList();
        }

        private static PartyVerdict Judge(Party party, DateTime start, DateTime end)
        {
            if (party.Map != null)
            {
                var status = party.Map.StatusOver(start, end, out var at);
                // An Unknown from the map falls through to the person's words, so their words fill
                // gaps in the calendar.
                if (status != Availability.Unknown) return new PartyVerdict(party, status, at?.Note ?? Describe(status));
            }
            if (party.Rules != null && !party.Rules.IsEmpty)
            {
                var status = party.Rules.StatusOver(start, end, out var because);
                // A null reason only comes from a Free with no permitting rules, so the plain note
                // is used then.
                return new PartyVerdict(party, status, because == null ? "as you told me" : "as you told me: " + because);
            }
            return new PartyVerdict(party, Availability.Unknown, "no availability known");
        }

        private static string Describe(Availability status)
        {
            switch (status)
            {
            case Availability.Free:            return "free";
            case Availability.Tentative:       return "tentative";
            case Availability.Busy:            return "busy";
            case Availability.OutOfOffice:     return "out of office";
            case Availability.WorkingElsewhere:return "working elsewhere";
            default:                           return "unknown";
            }
        }

        private static bool Overlaps(DateTime aStart, DateTime aEnd, DateTime bStart, DateTime bEnd) { return aStart < bEnd && aEnd > bStart; }

        private static DateTime RoundUp(DateTime when, int stepMinutes)
        {
            var step = TimeSpan.FromMinutes(stepMinutes);
            // This is ceiling division on ticks: exact boundaries stay unchanged, anything later
            // moves up to the next step, and Kind is kept.
            return new DateTime(((when.Ticks + step.Ticks - 1) / step.Ticks) * step.Ticks, when.Kind);
        }
    }

    /// <summary>
    /// Reads somebody's own words about when they will be available into `AvailabilityRules`.
    /// 
    /// <para>
    /// Deliberately plain and explainable rather than clever: the things a person writes
    /// are `Mon-Fri 9.30-12`, `weekday mornings`, `2.30-5 from 1 April`, `18 June`,
    /// `Wednesdays`, `not Tuesdays` - a sequence of weekday ranges, time-of-day words, times
    /// and dates, and anything that does not fit is reported rather than half-understood.
    /// </para>
    /// </summary>
    public static class AvailabilityPhraseParser
    {
        /// <summary>
        /// A separator that keeps everything after it out of play: `any afternoon *except
        /// Thursday*`, `weekends *apart from* 5th July`.  `not`, `can't` and the rest negate
        /// only the words that follow them, so they are read inside each fragment instead.
        /// </summary>
        private static bool NegatesWhatFollows(string separator)
        {
            var word = (separator ?? string.Empty).Trim().ToLowerInvariant();
            // Only these three exclude what follows; "and", "but" and punctuation do not.
            return word == "except" || word == "apart from" || word == "unless";
        }

        /// <summary>The result plus the words we could not use.</summary>
        public sealed class Reading
        {
            public Reading(AvailabilityRules rules, IReadOnlyList<string> unread)
            {
                Rules  = rules;
                Unread = unread ?? Array.Empty<string>();
            }

            public AvailabilityRules Rules { get; }

            public IReadOnlyList<string> Unread { get; }
        }

        /// <summary>
        /// This matches only at the start of a fragment, so a negation word in the middle does not
        /// block it.
        /// </summary>
        private static readonly Regex Negation = new Regex(
            @"^(?:not|no|nothing|none|never|except|unless|can'?t|cannot|unavailable|busy|out|away|off|n/a)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>A weekday name, full or short, singular or plural: Tue, Tues, Tuesdays.</summary>
        private const string Weekday = @"(?:mon|tues?|wed(?:nes)?|thu(?:rs?)?|fri|sat(?:ur)?|sun)(?:day)?s?";

        /// <summary>
        /// The capture group makes Regex.Split return the separators too, at the odd indices. An
        /// "and" between two weekdays does not split, so "Monday and Tuesday afternoon" is one
        /// fragment and both days share the time after them.
        /// </summary>
        private static readonly Regex Splitter = new Regex(
            @"\s*((?:[,;\n]|\band\b(?!(?<=\b" + Weekday + @"\s+and)\s+" + Weekday + @"\b)|\bbut\b|\bexcept\b|\bapart from\b|\bunless\b))\s*",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static AvailabilityRules Parse(string text, DateTime now)
        {
            return ParseDetailed(text, now).Rules;
        }

        public static Reading ParseDetailed(string text, DateTime now)
        {
            var unread = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return new Reading(new AvailabilityRules(null, text ?? string.Empty), unread);
            var rules  = new List<AvailabilityRule>();

            // Split on the commas or "and"s between instructions, keeping the separators
            // so the reading can tell what follows an exclusion.
            var parts = Splitter.Split(text);
            for (var index = 0; index < parts.Length; index++)
            {
                // Odd indices are separators; they are only used to look back at what came before
                // a fragment.
                if (index % 2 == 1) continue;
                var segment = parts[index].Trim().Trim('.', '!');
                if (segment.Length == 0) continue;

                // A blocked window (`not Tuesdays`, `except Thursday`) *is* an answer, not
                // something to set aside.
                var blocked = (index > 0 && NegatesWhatFollows(parts[index - 1])) || Negation.IsMatch(segment);
                // The negation word is removed so the rest reads like a permitting phrase.
                var lead    = Negation.Replace(segment, string.Empty).Trim();
                // People answer in sentences as well as fragments - `Available on 31st
                // March 9-12` is a perfectly sensible way to say 9.00-12.00 on that date.
                lead = Regex.Replace(lead, @"^(?:on|any\s*time|anytime|all\s*day|available|free|ok|fine)\b\s*", string.Empty, RegexOptions.IgnoreCase).Trim();
                DateTime? fromDate = null, untilDate = null;
                DayOfWeek? day = null;
                var days      = new List<DayOfWeek>();
                var start     = TimeSpan.Zero;
                var end       = TimeSpan.FromHours(24);
                var timeGiven = false;

                // Dates first, with whatever words introduced them - "until/to", "from",
                // or "on" - and removed before the times are read, so a day number is not
                // taken for a clock time.
                var untilMatch = UntilDate.Match(lead);
                if (untilMatch.Success && TryDate(untilMatch.Groups["d"].Value, now, out var untilValue))
                {
                    untilDate = untilValue;
                    lead = lead.Remove(untilMatch.Index, untilMatch.Length);
                }
                var fromMatch = FromDate.Match(lead);
                if (fromMatch.Success && TryDate(fromMatch.Groups["d"].Value, now, out var fromValue))
                {
                    fromDate = fromValue;
                    lead = lead.Remove(fromMatch.Index, fromMatch.Length);
                }
                var onMatch = OnDate.Match(lead);
                if (onMatch.Success && TryDate(onMatch.Groups["d"].Value, now, out var onValue))
                {
                    // A bare date overwrites any from or until already read in the same fragment.
                    untilDate = onValue;          // "on 18th June" means that day only
                    fromDate  = onValue;
                    lead = lead.Remove(onMatch.Index, onMatch.Length);
                }

                var range = TimeRange.Match(lead);
                if (range.Success && TryTime(range.Groups["a"].Value, out var a) && TryTime(range.Groups["b"].Value, out var b))
                {
                    // An end at or before the start is taken as afternoon: "11-2" gives
                    // 11:00–14:00.
                    if (b <= a) b = b.Add(TimeSpan.FromHours(12));
                    // A start before 7 with no am/pm moves it, and an end with no am/pm, to the
                    // afternoon: "2.30-5" and "2.30-5pm" give 14:30–17:00. The check for "m" is
                    // how am/pm is detected.
                    if (a < TimeSpan.FromHours(7) && !range.Groups["a"].Value.ToLowerInvariant().Contains("m"))
                    {
                        a = a.Add(TimeSpan.FromHours(12));
                        if (!range.Groups["b"].Value.ToLowerInvariant().Contains("m")) b = b.Add(TimeSpan.FromHours(12));
                    }
                    start = a;
                    end   = b;
                    timeGiven = true;
                    lead = lead.Remove(range.Index, range.Length);
                }
                else
                {
                    var after = AfterTime.Match(lead);
                    if (after.Success && TryTime(after.Groups["t"].Value, out var t)) { start = t; timeGiven = true; lead = lead.Remove(after.Index, after.Length); }
                    var before = BeforeTime.Match(lead);
                    if (before.Success && TryTime(before.Groups["t"].Value, out var t2)) { end = t2;   timeGiven = true; lead = lead.Remove(before.Index, before.Length); }
                }

                var words = lead.ToLowerInvariant();
                // Part-of-day words narrow any time already read rather than replace it: "mornings
                // after 9" gives 09:00–12:00.
                if (Regex.IsMatch(words, @"\bmornings?\b"))     { start = Max(start, TimeSpan.FromHours(8));  end = Min(end, TimeSpan.FromHours(12)); timeGiven = true; }
                if (Regex.IsMatch(words, @"\bafternoons?\b"))   { start = Max(start, TimeSpan.FromHours(12)); end = Min(end, TimeSpan.FromHours(18)); timeGiven = true; }
                if (Regex.IsMatch(words, @"\bevenings?\b"))     { start = Max(start, TimeSpan.FromHours(17)); end = Min(end, TimeSpan.FromHours(21)); timeGiven = true; }
                if (Regex.IsMatch(words, @"\blunch(?:time)?s?\b")) { start = Max(start, TimeSpan.FromHours(12)); end = Min(end, TimeSpan.FromHours(14)); timeGiven = true; }

                if (Regex.IsMatch(words, @"\bweekdays?\b"))     days.AddRange(new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday });
                if (Regex.IsMatch(words, @"\bweekends?\b"))     days.AddRange(new[] { DayOfWeek.Saturday, DayOfWeek.Sunday });
                var spell = Regex.Match(words, @"\b(?<a>[a-z]{3,9})\s*(?:-|–|to)\s*(?<b>[a-z]{3,9})\b");
                if (spell.Success && TryDay(spell.Groups["a"].Value, out var fromDay) && TryDay(spell.Groups["b"].Value, out var toDay))
                {
                    var walk = fromDay;
                    // The walk wraps past Saturday, so "fri-mon" gives Friday, Saturday, Sunday
                    // and Monday.
                    while (true) { days.Add(walk); if (walk == toDay) break; walk = (DayOfWeek)(((int)walk + 1) % 7); }
                    words = words.Remove(spell.Index, spell.Length);
                }
                foreach (Match word in Regex.Matches(words, @"\b[a-z]{3,10}\b"))
                    if (TryDay(word.Value, out var one) && !days.Contains(one)) days.Add(one);

                // This also catches a part-of-day word that contradicts the time given, such as
                // "evenings before 10".
                if (end <= start)
                {
                    // A degenerate window - nobody could ever be free in it - is not an
                    // instruction at all; it stays with the other words we could not use.
                    unread.Add(segment);
                    continue;
                }
                // A bare "out", "away", "busy", "unavailable" or "off" is the one wordless
                // fragment that is still kept, as an all-day block on every day.
                if (!days.Any() && !timeGiven && untilDate == null && fromDate == null && (!blocked || !Regex.IsMatch(segment, @"^(?:out|away|unavailable|busy|off)\b", RegexOptions.IgnoreCase)))
                {
                    // Not something we understood - keep it around to show back rather than
                    // pretend the profile is a reading of it.
                    unread.Add(segment);
                    continue;
                }

                // With no weekday named, the rule applies every day; otherwise there is one rule
                // per distinct weekday, all sharing the same words.
                if (days.Count == 0) rules.Add(new AvailabilityRule(!blocked, day, fromDate, untilDate, start, end, segment));
                else foreach (var one in days.Distinct()) rules.Add(new AvailabilityRule(!blocked, one, fromDate, untilDate, start, end, segment));
            }
            return new Reading(new AvailabilityRules(rules, text), unread);
        }

        /// <summary>Tue, Tues, Tuesday - full names, abbreviations and the common
        /// three-letter form all accepted.</summary>
        private static bool TryDay(string word, out DayOfWeek day)
        {
            // Trimming a trailing s lets "Tuesdays" match; it also turns "Tues" into "tue".
            var wanted = (word ?? string.Empty).Trim().TrimEnd('s').ToLowerInvariant();
            day = DayOfWeek.Monday;
            if (wanted.Length < 3) return false;
            foreach (var culture in new[] { CultureInfo.CurrentCulture, CultureInfo.InvariantCulture })
            {
                var names = culture.DateTimeFormat.DayNames;
                for (var i = 0; i < names.Length; i++)
                {
                    var name = names[i].ToLowerInvariant();
                    if (name == wanted || (wanted.Length >= 3 && name.StartsWith(wanted)) || (wanted == "thur" || wanted == "tue" && name.StartsWith("tue")))
                        if (name.StartsWith(wanted) || (wanted == "thur" && name.StartsWith("thu")))
                        {
                            day = (DayOfWeek)i; return true;
                        }
                }
            }
            return false;
        }

        /// <summary>09:30, 9.30, 9am, 2pm, 14, 14.30 - bare hours are taken at
        /// face value (9 is 09:00).</summary>
        private static bool TryTime(string text, out TimeSpan time)
        {
            time = default(TimeSpan);
            var m = Regex.Match((text ?? string.Empty).Trim(), @"^(\d{1,2})(?:[:.](\d{2}))?\s*(am|pm)?$", RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            var hour   = int.Parse(m.Groups[1].Value);
            var minute = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
            // 24 passes so that 24:00 can mean end of day.
            if (hour > 24 || minute > 59) return false;
            var half = m.Groups[3].Value.ToLowerInvariant();
            // "12pm" stays 12 and "12am" becomes 0.
            if (half == "pm" && hour < 12) hour += 12;
            if (half == "am" && hour == 12) hour = 0;
            time = new TimeSpan(hour, minute, 0);
            return true;
        }

        private static readonly Regex TimeRange = new Regex(@"(?<!\S)(?<a>\d{1,2}(?:[:.]\d{2})?\s*(?:am|pm)?)\s*(?:-|–|to|until|till)\s*(?<b>\d{1,2}(?:[:.]\d{2})?\s*(?:am|pm)?)(?!\S)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex AfterTime  = new Regex(@"\b(?:after|from)\s+(?<t>\d{1,2}(?:[:.]\d{2})?\s*(?:am|pm)?)(?!\S)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex BeforeTime = new Regex(@"\b(?:before|until|till|up to)\s+(?<t>\d{1,2}(?:[:.]\d{2})?\s*(?:am|pm)?)(?!\S)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex UntilDate  = new Regex(@"\b(?:until|till|through|to)\s+(?<d>\d{1,2}(?:st|nd|rd|th)?\s+[A-Za-z]{3,}(?:\s+\d{4})?|[A-Za-z]{3,}\s+\d{1,2}(?:st|nd|rd|th)?(?:\s+\d{4})?|\d{1,2}/\d{1,2}(?:/\d{2,4})?)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex FromDate   = new Regex(@"\b(?:from|after|starting)\s+(?<d>\d{1,2}(?:st|nd|rd|th)?\s+[A-Za-z]{3,}(?:\s+\d{4})?|[A-Za-z]{3,}\s+\d{1,2}(?:st|nd|rd|th)?(?:\s+\d{4})?|\d{1,2}/\d{1,2}(?:/\d{2,4})?)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex OnDate     = new Regex(@"\b(?:on\s+)?(?<d>\d{1,2}(?:st|nd|rd|th)?\s+(?:jan|feb|mar|apr|may|jun|jul|aug|sep|sept|oct|nov|dec)[a-z]*(?:\s+\d{4})?)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>`1 April`, `18 June`, `June 18`, `13th March 2027`, `16/9` - a year is kept
        /// as given, otherwise a date more than a week past is taken as next year's.</summary>
        private static bool TryDate(string text, DateTime now, out DateTime date)
        {
            date = default(DateTime);
            // Ordinal suffixes are removed first, because the exact formats have no place for
            // them.
            var cleaned = Regex.Replace(text ?? string.Empty, @"(\d)(?:st|nd|rd|th)\b", "$1", RegexOptions.IgnoreCase).Trim();
            // Slash dates are read day first, the way the sender writes them.
            var formats = new[] { "d MMM", "d MMMM", "MMM d", "MMMM d", "d MMM yyyy", "d MMMM yyyy", "MMM d yyyy", "d/M", "d/M/yyyy", "d/M/yy" };
            foreach (var culture in new[] { CultureInfo.CurrentCulture, CultureInfo.InvariantCulture })
            {
                if (!DateTime.TryParseExact(cleaned, formats, culture, DateTimeStyles.None, out date)) continue;
                // A yearless date more than a week in the past moves to next year: on 10 Jun, "1
                // Jun" becomes next year's, while "5 Jun" stays this year.
                if (!Regex.IsMatch(cleaned, @"\d{4}") && date.Date < now.Date.AddDays(-7)) date = date.AddYears(1);
                return true;
            }
            return false;
        }

        private static TimeSpan Max(TimeSpan a, TimeSpan b) { return a > b ? a : b; }

        private static TimeSpan Min(TimeSpan a, TimeSpan b) { return a < b ? a : b; }
    }
}
