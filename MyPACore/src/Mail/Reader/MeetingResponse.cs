using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MyPA.Planning;

namespace MyPA.Mail.Reader
{
    /// <summary>
    /// What a meeting invitation, an update to one, its cancellation and somebody's
    /// answer are about, read off the message as those things have it. These arrive as
    /// Exchange's own message classes, so they are read as such.
    /// </summary>
    public sealed class MeetingDetails
    {
        public MeetingMessageKind Kind { get; set; }

        /// <summary>What the answer was, for a <see cref="MeetingMessageKind.Response"/>.</summary>
        public MeetingAnswer Response { get; set; }

        /// <summary>
        /// True when the answer came with a different time that would work — somebody
        /// replying "no, I can do 3pm" rather than just no. That time is the one that
        /// should be copied, not the one the invitation was for.
        /// </summary>
        public bool ProposesNewTime { get; set; }

        public DateTime? ProposedStart { get; set; }
        public DateTime? ProposedEnd { get; set; }

        /// <summary>True for an <b>update</b> to a meeting already noted, rather than a new one.</summary>
        public bool IsUpdate { get; set; }

        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public bool AllDay { get; set; }
        public string TimeZoneId { get; set; }

        public string Location { get; set; }
        public string Organiser { get; set; }

        /// <summary>Semicolon-separated addresses, as Outlook supplies them.</summary>
        public string Required { get; set; }

        public string Optional { get; set; }

        /// <summary>The recurrence, when this is a whole series rather than one meeting within it.</summary>
        public MeetingRecurrence Series { get; set; }

        /// <summary>True when this is one meeting within a series, one update to it, or one answer to it.</summary>
        public bool IsOccurrence { get; set; }

        /// <summary>
        /// How the signed-in person has answered this.
        /// </summary>
        public MeetingAnswer MyAnswer { get; set; }

        /// <summary>True when this is an invitation that somebody other than its organiser could answer.</summary>
        public bool CanRespond => Kind == MeetingMessageKind.Request && MyAnswer != MeetingAnswer.Organiser;

        /// <summary>A line saying when, for the panel alongside the other text about the message.</summary>
        public string WhenText(DateTime now)
        {
            if (Series != null)
            {
                string pattern = Series.Describe();
                // For a series the line shows the rule it repeats by, with the times of its first
                // meeting.
                return AllDay ? pattern + " · all day" : pattern + " · " + MeetingDetails.TimeText(Series.FirstDate.Date + Series.StartTime, Series.FirstDate.Date + Series.StartTime + Series.Length);
            }

            string text = WhenText(Start, End, AllDay, now);
            // The note that it belongs to a series is added only when there is a time to attach it
            // to.
            return text == null || !IsOccurrence ? text : text + " · one of a series";
        }

        /// <summary>The times as they stand in the meeting's own time zone, or <c>null</c> for an all-day meeting or one with no times.</summary>
        public string OriginalTimesText(DateTime now)
        {
            if (AllDay)
            {
                return null;
            }

            DateTime? start = Start;
            DateTime? end = End;
            if (Series != null)
            {
                // Uses the next meeting in the series after now, or the first one when none is
                // left.
                DateTime next = Series.Next(now) ?? Series.FirstDate.Date + Series.StartTime;
                start = next;
                end = next + Series.Length;
            }

            if (!start.HasValue || !end.HasValue)
            {
                return null;
            }

            return ZoneTimes.Original(start.Value, end.Value, TimeZoneId, null);
        }

        /// <summary>The new proposal, only when somebody has actually proposed one. Shown on its own, with nothing crossed through.</summary>
        public string ProposedWhenText(DateTime now)
        {
            if (!ProposesNewTime || !ProposedStart.HasValue)
            {
                return null;
            }

            // A proposal is always shown with times, never as all day.
            return WhenText(ProposedStart, ProposedEnd, false, now);
        }

        /// <summary>
        /// The time this is about, whoever it was sent by. For an invitation that is when it is
        /// for; for somebody's answer it is the proposal inside, which is the thing they are
        /// answering rather than the time that was asked.
        /// </summary>
        public DateTime? TimeAsked(DateTime now) =>
            Kind == MeetingMessageKind.Request ? (Series?.Next(now) ?? Start) :
            (Kind == MeetingMessageKind.Response && ProposesNewTime ? (ProposedStart ?? Start) : (DateTime?)null);

        /// <summary>The day and the times from <paramref name="from"/> until <paramref name="until"/>, or <c>null</c> with no start.</summary>
        public static string WhenText(DateTime? from, DateTime? until, bool allDay, DateTime now)
        {
            if (!from.HasValue)
            {
                return null;
            }

            DateTime start = from.Value;
            CultureInfo culture = CultureInfo.CurrentCulture;
            string day = DayText(start, now);
            if (allDay)
            {
                // The all-day end is exclusive, so a minute is taken off: an end of midnight on
                // the 5th means the last day is the 4th.
                DateTime lastDay = until.HasValue ? until.Value.AddMinutes(-1).Date : start.Date;
                return lastDay > start.Date
                    ? day + " – " + lastDay.ToString("ddd d MMM", culture) + " · all day"
                    : day + " · all day";
            }

            return day + " · " + TimeText(start, until);
        }

        /// <summary>The day, with "today" or "tomorrow" in front of it when it is one of those.</summary>
        public static string DayText(DateTime date, DateTime now, bool midSentence = false)
        {
            string text = date.ToString(date.Year == now.Year ? "ddd d MMM" : "ddd d MMM yyyy", CultureInfo.CurrentCulture);
            // Counted in calendar days, so 23:59 tonight is "today" and 00:01 is "tomorrow".
            int days = (date.Date - now.Date).Days;
            if (days == 0)
            {
                return (midSentence ? "today, " : "Today, ") + text;
            }

            if (days == 1)
            {
                return (midSentence ? "tomorrow, " : "Tomorrow, ") + text;
            }

            return text;
        }

        /// <summary>The start time, and the end and how long it lasts when there is an end after it.</summary>
        public static string TimeText(DateTime start, DateTime? until)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            string from = start.ToString("t", culture);
            // With no end, or an end at or before the start, only the start time is shown.
            if (!until.HasValue || until.Value <= start)
            {
                return from;
            }

            DateTime end = until.Value;
            // When the end falls on a later day, that day is written in front of the end time.
            string to = end.Date == start.Date
                ? end.ToString("t", culture)
                : end.ToString("ddd d MMM", culture) + " " + end.ToString("t", culture);
            return from + " – " + to + " · " + LengthText(end - start);
        }

        /// <summary>How long something lasts, in minutes, hours or days.</summary>
        public static string LengthText(TimeSpan length)
        {
            // Rounded to the nearest minute first, so 59.6 minutes counts as 60 and shows "1 hr".
            int minutes = (int)Math.Round(length.TotalMinutes);
            if (minutes <= 0)
            {
                return string.Empty;
            }

            // 2880 minutes is two days; from there on the length is given in whole days, so 50
            // hours shows "2 days".
            if (minutes >= 2880)
            {
                return (int)Math.Round(length.TotalDays) + " days";
            }

            if (minutes < 60)
            {
                return minutes + " min";
            }

            int hours = minutes / 60;
            int rest = minutes % 60;
            // For example, 95 minutes shows "1 hr 35 min", and 120 minutes shows "2 hr".
            return rest != 0 ? hours + " hr " + rest + " min" : hours + " hr";
        }
    }

    /// <summary>What a message is, as Exchange names it in its class.</summary>
    public static class MeetingText
    {
        /// <summary>Null for anything that is not about a meeting.</summary>
        public static MeetingMessageKind? KindFor(string messageClass)
        {
            if (string.IsNullOrEmpty(messageClass) || !messageClass.StartsWith("IPM.Schedule.Meeting", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // These prefixes are checked in turn, and anything else under the meeting class counts
            // as a request.
            if (messageClass.StartsWith("IPM.Schedule.Meeting.Resp", StringComparison.OrdinalIgnoreCase))
            {
                return MeetingMessageKind.Response;
            }

            if (messageClass.StartsWith("IPM.Schedule.Meeting.Canceled", StringComparison.OrdinalIgnoreCase))
            {
                return MeetingMessageKind.Cancellation;
            }

            return MeetingMessageKind.Request;
        }

        /// <summary>What the answer was, from the message class of somebody's response.</summary>
        public static MeetingAnswer ResponseFor(string messageClass)
        {
            if (string.IsNullOrEmpty(messageClass))
            {
                return MeetingAnswer.None;
            }

            if (messageClass.StartsWith("IPM.Schedule.Meeting.Resp.Pos", StringComparison.OrdinalIgnoreCase))
            {
                return MeetingAnswer.Accepted;
            }

            if (messageClass.StartsWith("IPM.Schedule.Meeting.Resp.Neg", StringComparison.OrdinalIgnoreCase))
            {
                return MeetingAnswer.Declined;
            }

            if (messageClass.StartsWith("IPM.Schedule.Meeting.Resp.Tent", StringComparison.OrdinalIgnoreCase))
            {
                return MeetingAnswer.Tentative;
            }

            return MeetingAnswer.None;
        }

        /// <summary>
        /// A guess at what a message is about from its subject, for one that did not
        /// arrive with a calendar item behind it — one somebody had forwarded, or an
        /// import. A forward's "Re:" and "Fw:" are not something to match on.
        /// </summary>
        public static MeetingMessageKind KindForSubject(string subject, out MeetingAnswer response)
        {
            response = MeetingAnswer.None;
            string text = (subject ?? string.Empty).TrimStart();
            if (Starts(text, "accepted:"))
            {
                response = MeetingAnswer.Accepted;
                return MeetingMessageKind.Response;
            }

            if (Starts(text, "declined:"))
            {
                response = MeetingAnswer.Declined;
                return MeetingMessageKind.Response;
            }

            // Both ways a tentative answer can be worded mean the same answer.
            if (Starts(text, "tentative:") || Starts(text, "tentatively accepted:"))
            {
                response = MeetingAnswer.Tentative;
                return MeetingMessageKind.Response;
            }

            // A proposal of a new time is counted as a tentative answer.
            if (MeetingMailRules.IsCounterProposalSubject(text))
            {
                response = MeetingAnswer.Tentative;
                return MeetingMessageKind.Response;
            }

            // The prefix has no colon, so both the one-l and the two-l spelling at the start of
            // the subject count.
            if (Starts(text, "canceled") || Starts(text, "cancelled"))
            {
                return MeetingMessageKind.Cancellation;
            }

            return MeetingMessageKind.Request;
        }

        public static bool IsUpdateSubject(string subject)
        {
            string text = (subject ?? string.Empty).TrimStart();
            return Starts(text, "updated:") || Starts(text, "updated invitation") || Starts(text, "update:");
        }

        private static bool Starts(string text, string prefix) =>
            text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        private static readonly Regex Link = new Regex(@"https?://[^\s<>""']+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // The marks that make a link something to join a meeting by, and not merely a
        // link that happens to appear in one.
        private static readonly string[] JoinLinkMarks =
        {
            "teams.microsoft.com/l/meetup-join", "teams.microsoft.com/meet/", "teams.live.com/meet/",
            "zoom.us/j/", "zoom.us/w/", "zoom.us/my/",
            "meet.google.com/",
            "webex.com/meet/", "webex.com/join/",
            "gotomeet.me/", "gotomeeting.com/join/",
            "whereby.com/",
            "bluejeans.com/"
        };

        /// <summary>
        /// The address people are expected to use to join, wherever the body put it —
        /// the first link that leads to a known meeting service, rather than whatever the
        /// body's own first link happens to be.
        /// </summary>
        public static string FindJoinLink(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf("http", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return null;
            }

            foreach (Match match in Link.Matches(text))
            {
                // Punctuation that often ends a sentence around a link is cut off, so "(link)."
                // ends at the link.
                string raw = match.Value.TrimEnd('.', ',', ')', ';', '>');

                // The address a wrapped link leads to, or the link itself for a plain one.
                string address = ReaderLinks.Destination(raw) ?? raw;
                foreach (string mark in JoinLinkMarks)
                {
                    if (address.IndexOf(mark, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return address;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Lines that begin a block of joining details when no divider line marks where
        /// it starts.
        /// </summary>
        private static readonly string[] JoinBlockStarts =
        {
            "Microsoft Teams meeting", "Microsoft Teams Need help", "Microsoft Teams",
            "Join Zoom Meeting", "Join with Google Meet", "Join the meeting now", "Join on your computer",
            "Join Teams Meeting", "-- Do not delete or change any of the following text"
        };

        /// <summary>
        /// Divides a body into what was written and the block of details after it, or
        /// returns null for <paramref name="rest"/> when there is no block. Kept apart
        /// from how the block is shown, so what belongs with somebody's own words can be
        /// tested without the reader in between.
        /// </summary>
        public static string SplitJoinDetails(string text, out string rest)
        {
            rest = string.Empty;
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int split = -1;
            for (int i = 0; i < lines.Length && split < 0; i++)
            {
                string line = lines[i].Trim();
                // A line of at least 20 characters made only of rule marks counts as a divider.
                if (line.Length >= 20 && line.Trim('_', '-', '.', '=', '*', ' ').Length == 0)
                {
                    split = i;
                    break;
                }

                // The usual first line of a block. A length limit on the way, so a
                // sentence beginning one of these words is left alone.
                foreach (string start in JoinBlockStarts)
                {
                    // A matching line may run at most 40 characters past the words it starts with.
                    if (line.StartsWith(start, StringComparison.OrdinalIgnoreCase) && line.Length <= start.Length + 40)
                    {
                        split = i;
                        break;
                    }
                }
            }

            if (split < 0)
            {
                return text;
            }

            // The block begins with its divider line or first line, and the marks around its edges
            // are trimmed off.
            rest = string.Join("\n", lines, split, lines.Length - split).Trim('\n', ' ', '_', '-');
            // With a split at line 0, the written part is empty and the whole body becomes the
            // block.
            return string.Join("\n", lines, 0, split).TrimEnd();
        }
    }
}
