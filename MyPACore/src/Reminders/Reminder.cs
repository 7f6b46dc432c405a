// What turns up before something is due, and when.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace MyPA.Reminders
{
    /// <summary>One happening for which someone may need reminding: one meeting, one task, or
    /// one occurrence of a repeating meeting, together with where and when it occurs.</summary>
    public sealed class ReminderSubject
    {
        public string EntryId { get; set; }
        public string StoreId { get; set; }

        public string Title { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool AllDay { get; set; }

        public string Location { get; set; }
        public IReadOnlyList<string> People { get; set; } = Array.Empty<string>();
        public string JoinLink { get; set; }

        public bool Online { get; set; }
        public int TravelMinutes { get; set; }
        public DateTime ShowFrom { get; set; }

        /// <summary>
        /// Two subjects with the same start minute and the same trimmed, lower-cased title share a
        /// key, whatever their EntryId, so the board merges them. For example, "Standup " at 09:30
        /// gives a key ending in "0930|standup".
        /// </summary>
        public string Key => KeyFor(Title, Start);

        /// <summary>Derived rather than stored, so two reads of the same item cannot disagree.</summary>
        public static string KeyFor(string title, DateTime start)
            => start.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture) + "|"
                + (title ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>
        /// The order of the checks matters: AllDay wins over Travel, and Travel wins over Online. A
        /// join link alone is enough to make a subject Online.
        /// </summary>
        public ReminderKind Kind
        {
            get
            {
                if (AllDay) return ReminderKind.AllDay;
                if (TravelMinutes > 0) return ReminderKind.Travel;
                return Online || !string.IsNullOrEmpty(JoinLink) ? ReminderKind.Online : ReminderKind.Appointment;
            }
        }

        /// <summary>When the countdown reaches zero.</summary>
        public DateTime ActBy => Kind == ReminderKind.Travel ? Start.AddMinutes(-TravelMinutes) : Start;

        /// <summary>When the card stops being shown at all.</summary>
        public DateTime Expires
        {
            get
            {
                // All-day items expire at midnight after their start date.
                if (AllDay) return Start.Date.AddDays(1);
                var late = Start.AddMinutes(ReminderClock.LateForMinutes);
                // For example, with a 10:00 start the late limit is 10:15. An end of 10:30 gives
                // 10:15, and an end of 10:10 gives 10:10. An end that is not after the start falls
                // back to the late limit.
                return End > Start && End < late ? End : late;
            }
        }
    }

    public static class ReminderClock
    {
        public const int GetReadyMinutes = 5;
        public const int GoSeconds = 60;
        public const int LateForMinutes = 15;

        /// <summary>How long before the time to leave a journey's card is first shown.</summary>
        public const int TravelHeadsUpMinutes = 15;

        /// <summary>
        /// All-day subjects never advance past ComingUp. The boundaries are inclusive: exactly 60
        /// seconds left is TimeToGo. Quieten and TakeAlerts compare stages as integers, so the
        /// enum's numeric order must follow the order in which the stages are reached here.
        /// </summary>
        public static ReminderStage StageAt(ReminderSubject subject, DateTime now)
        {
            if (subject.Kind == ReminderKind.AllDay) return ReminderStage.ComingUp;

            var left = subject.ActBy - now;
            if (left <= TimeSpan.Zero) return ReminderStage.Late;
            if (left <= TimeSpan.FromSeconds(GoSeconds)) return ReminderStage.TimeToGo;
            if (left <= TimeSpan.FromMinutes(GetReadyMinutes)) return ReminderStage.GetReady;
            return ReminderStage.ComingUp;
        }

        /// <summary>
        /// Before the start, seconds round up, so 0.2 s left shows 0:01 rather than 0:00. After the
        /// start they round down, so "+" appears only once a whole second has passed.
        /// </summary>
        public static string Countdown(TimeSpan left)
        {
            bool late = left < TimeSpan.Zero;
            var absolute = late ? left.Negate() : left;
            long seconds = late ? (long)Math.Floor(absolute.TotalSeconds) : (long)Math.Ceiling(absolute.TotalSeconds);
            string sign = late && seconds > 0 ? "+" : string.Empty;

            // Under an hour the format is m:ss, so 125 s gives "2:05".
            if (seconds < 3600) return sign + (seconds / 60) + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture);

            long minutes = (long)Math.Round(absolute.TotalMinutes);
            if (minutes < 24 * 60)
            {
                long rest = minutes % 60;
                // For example, 90 minutes gives "1 hr 30 min" and 120 minutes gives "2 hr". A
                // rounded 1440 minutes falls through to days.
                return sign + (minutes / 60) + " hr" + (rest == 0 ? string.Empty : " " + rest + " min");
            }

            long days = (long)Math.Round(absolute.TotalDays);
            return sign + days + (days == 1 ? " day" : " days");
        }

        public static string MinutesPast(TimeSpan left)
        {
            // A time not yet reached counts as 0, giving "0 mins". For example, 61 s late gives "1
            // min".
            long minutes = left < TimeSpan.Zero ? (long)Math.Floor(left.Negate().TotalMinutes) : 0;
            if (minutes < 60) return minutes + (minutes == 1 ? " min" : " mins");
            // At 60 minutes or more the result borrows Countdown without its sign, so 90 minutes
            // late reads "1 hr 30 min".
            return Countdown(left).TrimStart('+');
        }

        /// <summary>
        /// This is the share of the window from ShowFrom to ActBy that is still left, clamped to
        /// the range 0 to 1. For example, with ShowFrom at 09:25, ActBy at 09:40 and now at 09:30,
        /// the result is 600/900 ≈ 0.67. An empty or reversed window gives 0.
        /// </summary>
        public static double Fraction(ReminderSubject subject, DateTime now)
        {
            double span = (subject.ActBy - subject.ShowFrom).TotalSeconds;
            if (span <= 0) return 0;
            double left = (subject.ActBy - now).TotalSeconds;
            if (left <= 0) return 0;
            return left >= span ? 1 : left / span;
        }
    }

    public static class ReminderText
    {
        public static string StageLabel(ReminderSubject subject, ReminderStage stage)
        {
            switch (stage)
            {
                case ReminderStage.GetReady: return "Get ready";
                case ReminderStage.TimeToGo:
                    if (subject.Kind == ReminderKind.Travel) return "Time to leave";
                    return subject.Kind == ReminderKind.Online ? "Time to join" : "Starting now";
                case ReminderStage.Late:
                    if (subject.Kind == ReminderKind.Travel) return "Past planned departure";
                    return subject.Kind == ReminderKind.Online ? "It has started" : "It has started";
                default:
                    return "Coming up";
            }
        }

        /// <summary>What the number on a card counts: the time to leave for a journey,
        /// otherwise the start.</summary>
        public static string Caption(ReminderSubject subject, ReminderStage stage)
        {
            if (stage == ReminderStage.Late)
                return subject.Kind == ReminderKind.Travel ? "since planned departure time" : "since it started";

            return subject.Kind == ReminderKind.Travel ? "until you need to leave" : "until it starts";
        }

        public static string DayWord(ReminderSubject subject, DateTime now)
        {
            // Days are counted by calendar date, so 23:59 against 00:01 the next day is
            // "Tomorrow". An item that started on an earlier date and is still running reads
            // "Today".
            int days = (subject.Start.Date - now.Date).Days;
            if (days <= 0) return "Today";
            if (days == 1) return "Tomorrow";
            if (days < 7) return subject.Start.ToString("dddd", CultureInfo.CurrentCulture);
            return subject.Start.ToString("ddd d MMM", CultureInfo.CurrentCulture);
        }

        public static string Details(ReminderSubject subject)
        {
            var culture = CultureInfo.CurrentCulture;
            var parts = new List<string>();

            if (subject.AllDay)
                parts.Add("All day " + subject.Start.ToString("ddd d MMM", culture));
            else
                parts.Add(subject.End > subject.Start
                    ? subject.Start.ToString("t", culture) + " – " + subject.End.ToString("t", culture)
                    : subject.Start.ToString("t", culture));

            if (!string.IsNullOrWhiteSpace(subject.Location)) parts.Add(subject.Location.Trim());

            var people = People(subject.People);
            if (people != null) parts.Add(people);

            return string.Join(" · ", parts);
        }

        private static string People(IReadOnlyList<string> names)
        {
            // Blank names are dropped before counting. For example, five names give the first two
            // and "3 others".
            var list = (names ?? Array.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
            if (list.Count == 0) return null;
            if (list.Count == 1) return list[0];
            if (list.Count == 2) return list[0] + " and " + list[1];

            int others = list.Count - 2;
            return list[0] + ", " + list[1] + " and " + others + (others == 1 ? " other" : " others");
        }

        public static string Journey(ReminderSubject subject, ReminderStage stage, DateTime now)
        {
            if (subject.Kind != ReminderKind.Travel) return null;

            var culture = CultureInfo.CurrentCulture;
            string travelTime = subject.TravelMinutes + " min to get there.";

            // Before TimeToGo the text gives the leave-by time.
            if (stage == ReminderStage.ComingUp || stage == ReminderStage.GetReady)
                return travelTime + " Leave by " + subject.ActBy.ToString("t", culture) + " to arrive for " + subject.Start.ToString("t", culture) + ".";

            // From TimeToGo onward, arrival is projected from now. For example, now 09:43 with 20
            // minutes of travel and a 10:00 start gives arrival at 10:03, 3 min late. Late minutes
            // are rounded up.
            var arrive = now.AddMinutes(subject.TravelMinutes);
            double late = (arrive - subject.Start).TotalMinutes;
            if (late > 0)
                return "Leave now and you arrive at " + arrive.ToString("t", culture) + ", " + (int)Math.Ceiling(late) + " min late.";

            return "Leave now and you arrive at " + arrive.ToString("t", culture) + ".";
        }

        public static string Action(ReminderSubject subject, ReminderStage stage)
        {
            // All-day cards, and any card still ComingUp, only need acknowledging, whatever their
            // kind.
            if (subject.Kind == ReminderKind.AllDay || stage == ReminderStage.ComingUp)
                return "Got it";

            switch (subject.Kind)
            {
                case ReminderKind.Online: return string.IsNullOrEmpty(subject.JoinLink) ? "Open meeting" : "Join meeting";
                case ReminderKind.Travel: return "I am on my way";
                default: return "Got it";
            }
        }

        /// <summary>What is coming straight after, when whatever this is ends tight against
        /// it.</summary>
        public static string Then(ReminderSubject subject, IEnumerable<ReminderSubject> others)
        {
            // This looks for the earliest other timed subject that starts no earlier than this one
            // and no later than 15 minutes after this one ends; a subject with the same key is
            // excluded. For example, with this one at 09:00–10:00, a 09:45 start is "before this
            // one ends", 10:05 is "straight after", and 10:12 gets no qualifier.
            if (subject.AllDay || others == null) return null;

            var end = subject.End > subject.Start ? subject.End : subject.Start;
            var next = others.Where(o => o != null && !o.AllDay && o.Key != subject.Key
                    && o.Start >= subject.Start && o.Start <= end.AddMinutes(ReminderClock.LateForMinutes))
                .OrderBy(o => o.Start).FirstOrDefault();
            if (next == null) return null;

            string time = next.Start.ToString("t", CultureInfo.CurrentCulture);
            string title = string.IsNullOrWhiteSpace(next.Title) ? "another appointment" : next.Title.Trim();

            if (next.Start < end) return "Then: " + title + " at " + time + ", before this one ends";
            if ((next.Start - end).TotalMinutes <= ReminderClock.GetReadyMinutes) return "Then: " + title + " at " + time + ", straight after";
            return "Then: " + title + " at " + time;
        }
    }

    /// <summary>What is held at one moment. Pure, so the whole behaviour can be verified
    /// without a window, a thread, or the operating system getting in the way.</summary>
    public sealed class ReminderCard
    {
        /// <summary>
        /// Left is ActBy minus the time passed to Current, and it goes negative once ActBy has
        /// passed.
        /// </summary>
        public ReminderCard(ReminderSubject subject, ReminderStage stage, TimeSpan left) { Subject = subject; Stage = stage; Left = left; }
        public ReminderSubject Subject { get; }
        public ReminderStage Stage { get; }
        public TimeSpan Left { get; }
    }

    /// <summary>
    /// Live subjects are held by Key. A second map records each dismissed key with its expiry so
    /// that later polls cannot bring it back. Current rebuilds the cards on each call, and
    /// TakeAlerts is given those cards to decide which still need an alert.
    /// </summary>
    public sealed class ReminderBoard
    {
        private sealed class Entry
        {
            public ReminderSubject Subject;
            /// <summary>
            /// The stage at which a quietened card shows again; null means it is not hidden.
            /// </summary>
            public ReminderStage? QuietUntil;
            /// <summary>
            /// The highest stage already alerted, so each stage alerts only once.
            /// </summary>
            public ReminderStage? Announced;
        }

        private readonly Dictionary<string, Entry> _live = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> _done = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>Offers a subject, newly seen or grown. Returns false when it is unusable
        /// or was already dismissed.</summary>
        public bool Offer(ReminderSubject subject)
        {
            // && binds tighter than ||, so a subject is refused when it is null, or when its title
            // is blank and its start is unset together; either one alone passes.
            if (subject == null || string.IsNullOrWhiteSpace(subject.Title) && subject.Start == default) return false;

            string key = subject.Key;
            // A dismissed key is refused until Forget drops it an hour after its expiry.
            if (_done.ContainsKey(key)) return false;

            if (_live.TryGetValue(key, out var entry))
            {
                // The entry object is kept, so its quiet and announced stages survive the merge.
                entry.Subject = Merge(entry.Subject, subject);
                return true;
            }

            _live[key] = new Entry { Subject = subject };
            return true;
        }

        /// <summary>A subject grows rather than being replaced: whichever source knows more
        /// keeps its say. A poll that could not see a detail reports nothing, and must not
        /// unsay it.</summary>
        private static ReminderSubject Merge(ReminderSubject held, ReminderSubject offered)
        {
            // Title and Start come only from the held subject because they make up the key.
            // Offering TravelMinutes 20 to a held 0 turns the subject into a Travel kind and moves
            // ActBy earlier. ShowFrom takes the earlier of the two times.
            return new ReminderSubject
            {
                EntryId = offered.EntryId ?? held.EntryId,
                StoreId = offered.StoreId ?? held.StoreId,
                Title = held.Title,
                Start = held.Start,
                End = offered.End > offered.Start ? offered.End : held.End,
                AllDay = held.AllDay || offered.AllDay,
                Location = string.IsNullOrWhiteSpace(offered.Location) ? held.Location : offered.Location,
                People = offered.People != null && offered.People.Count > 0 ? offered.People : held.People,
                JoinLink = offered.JoinLink ?? held.JoinLink,
                Online = held.Online || offered.Online,
                TravelMinutes = Math.Max(held.TravelMinutes, offered.TravelMinutes),
                ShowFrom = offered.ShowFrom < held.ShowFrom ? offered.ShowFrom : held.ShowFrom,
            };
        }

        public void Dismiss(string key)
        {
            if (key == null) return;
            // Only live keys can be dismissed, so a key that was never offered cannot be blocked
            // in advance.
            if (_live.TryGetValue(key, out var entry))
            {
                _done[key] = entry.Subject.Expires;
                _live.Remove(key);
            }
        }

        public void DismissAll()
        {
            // The keys are copied first because Dismiss removes entries from _live during the
            // loop.
            foreach (var key in _live.Keys.ToList()) Dismiss(key);
        }

        /// <summary>Not now: so the toast stops nagging, but the card survives until the
        /// event is genuinely late, when there is no "Not now" at all.</summary>
        public void Quieten(string key, DateTime now)
        {
            if (key == null || !_live.TryGetValue(key, out var entry)) return;

            var stage = ReminderClock.StageAt(entry.Subject, now);
            // A late card has no later stage to wait for, and an all-day card never leaves
            // ComingUp, so either one is dismissed outright.
            if (stage == ReminderStage.Late || entry.Subject.Kind == ReminderKind.AllDay)
            {
                Dismiss(key);
                return;
            }

            // For example, quietening at GetReady hides the card until TimeToGo. This relies on
            // stages having consecutive numbers.
            entry.QuietUntil = (ReminderStage)((int)stage + 1);
        }

        public IReadOnlyList<ReminderCard> Current(DateTime now)
        {
            // Pruning comes first so that expired subjects never become cards.
            Forget(now);

            var result = new List<ReminderCard>();
            foreach (var entry in _live.Values)
            {
                var subject = entry.Subject;
                if (now < subject.ShowFrom) continue;

                var stage = ReminderClock.StageAt(subject, now);
                if (entry.QuietUntil.HasValue)
                {
                    // The card stays hidden until its stage reaches QuietUntil. After that the
                    // mark is cleared, so later stages show normally.
                    if ((int)stage < (int)entry.QuietUntil.Value) continue;
                    entry.QuietUntil = null;
                }

                result.Add(new ReminderCard(subject, stage, subject.ActBy - now));
            }

            // A band the size of the diary is not a reminder: the all-day ones sit below
            // whatever the day is actually about, then by time, then alphabetically.
            return result
                .OrderBy(c => c.Subject.Kind == ReminderKind.AllDay ? 1 : 0)
                .ThenBy(c => c.Subject.ActBy)
                .ThenBy(c => c.Subject.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>The alerts not yet made for the stage each card has reached, so the
        /// banner is only raised when something has actually come due.</summary>
        public IReadOnlyList<ReminderCard> TakeAlerts(IEnumerable<ReminderCard> showing)
        {
            var due = new List<ReminderCard>();
            foreach (var card in showing ?? Enumerable.Empty<ReminderCard>())
            {
                // Cards whose subject has since been dismissed or expired are skipped.
                if (!_live.TryGetValue(card.Subject.Key, out var entry)) continue;

                // A card alerts again only when its stage has risen above the last one announced.
                if (!entry.Announced.HasValue || (int)entry.Announced.Value < (int)card.Stage)
                {
                    entry.Announced = card.Stage;
                    due.Add(card);
                }
            }

            return due;
        }

        public bool IsEmpty => _live.Count == 0;

        public DateTime? NextDue(DateTime now)
        {
            DateTime? next = null;
            foreach (var entry in _live.Values)
            {
                // Anything already due counts as now. The result is null only when the board is
                // empty.
                var due = entry.Subject.ShowFrom > now ? entry.Subject.ShowFrom : now;
                if (!next.HasValue || due < next.Value) next = due;
            }
            return next;
        }

        private void Forget(DateTime now)
        {
            // Expired live subjects are dropped without being recorded as dismissed.
            foreach (var key in _live.Where(p => now >= p.Value.Subject.Expires).Select(p => p.Key).ToList())
                _live.Remove(key);

            // Dismissals are kept for an hour past the subject's expiry, then forgotten.
            foreach (var key in _done.Where(p => now >= p.Value.AddHours(1)).Select(p => p.Key).ToList())
                _done.Remove(key);
        }
    }
}
