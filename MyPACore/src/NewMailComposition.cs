using System;
using System.Globalization;
using MyPA.Tasks;

namespace MyPA
{
    /// <summary>
    /// What a new email is to do, once Outlook has composed it: nothing, or a follow-up and/or
    /// a link to the piece of work it relates to.
    /// </summary>
    public sealed class NewMailIntent
    {
        /// <summary>
        /// Only the private constructor and the factories build instances, which limits which
        /// combinations an intent can hold.
        /// </summary>
        private NewMailIntent(FollowUpWhen? followUp, DateTime? followUpDate,
                              TaskLinkCandidate linkTo, AppointmentLinkCandidate linkToAppointment = null,
                              string categories = null)
        {
            FollowUp = followUp;
            FollowUpDate = followUpDate;
            LinkTo = linkTo;
            LinkToAppointment = linkToAppointment;
            // Blank categories are stored as null, so IsNone stays true when only whitespace was
            // given.
            Categories = string.IsNullOrWhiteSpace(categories) ? null : categories.Trim();
        }

        /// <summary>Nothing chosen: the mail goes out as Outlook sends it.</summary>
        public static NewMailIntent None { get; } = new NewMailIntent(null, null, null);

        /// <summary>
        /// A follow-up only. <paramref name="date"/> is read only when <paramref name="when"/> is
        /// OnDate; left out there, tomorrow stands.
        /// </summary>
        public static NewMailIntent FollowUpOn(FollowUpWhen when, DateTime? date = null)
        {
            return new NewMailIntent(
                when,
                when == FollowUpWhen.OnDate ? (date ?? DateTime.Today.AddDays(1)).Date : (DateTime?)null,
                null);
        }

        /// <summary>A link to a task only.</summary>
        public static NewMailIntent Link(TaskLinkCandidate task) =>
            task == null ? None
                         : new NewMailIntent(null, null, task);

        /// <summary>
        /// The intent with categories attached, so the two travel together.
        /// </summary>
        public NewMailIntent WithCategories(string categories) =>
            new NewMailIntent(FollowUp, FollowUpDate, LinkTo, LinkToAppointment, categories);

        /// <summary>A link to a calendar event only.</summary>
        public static NewMailIntent Link(AppointmentLinkCandidate appointment) =>
            appointment == null ? None
                                : new NewMailIntent(null, null, null, appointment);

        public FollowUpWhen? FollowUp { get; }

        /// <summary>Read only when <see cref="FollowUp"/> is <see cref="FollowUpWhen.OnDate"/>.</summary>
        public DateTime? FollowUpDate { get; }

        public TaskLinkCandidate LinkTo { get; }

        public AppointmentLinkCandidate LinkToAppointment { get; }

        /// <summary>
        /// What the mail is about, in the words the user used; null when none were given.
        /// </summary>
        public string Categories { get; }

        /// <summary>True when nothing was chosen - the send completes untouched.</summary>
        public bool IsNone => FollowUp == null && LinkTo == null && LinkToAppointment == null && Categories == null;
    }

    /// <summary>
    /// Parses a time of day the way the user's own machine writes one - the single parser the
    /// settings pages share.
    /// </summary>
    public static class TimeOfDayText
    {
        // Common typings for a time of day, tried after the culture's own patterns: "7.30pm",
        // "5pm", "1730" and the like. "%H" is how the bare hour H is written as a custom pattern
        // (a lone "H" would be read as a standard format).
        private static readonly string[] CommonFormats =
        {
            "H:mm", "HH:mm", "H.mm", "HH.mm", "Hmm", "HHmm", "%H", "HH",
            "h:mm tt", "h:mmtt", "h tt", "htt", "h.mm tt", "hh:mm tt"
        };

        /// <summary>
        /// Tries the culture's own short and long patterns first, then the common typings in that
        /// culture, then the same typings in the invariant culture, so "5pm" still parses where the
        /// culture has no AM/PM designators. Blank or null text returns false and Zero.
        /// </summary>
        public static bool TryParse(string text, CultureInfo culture, out TimeSpan time)
        {
            time = TimeSpan.Zero;
            var words = (text ?? string.Empty).Trim();
            if (words.Length == 0) return false;
            culture = culture ?? CultureInfo.CurrentCulture;
            var patterns = new[]
            {
                culture.DateTimeFormat.ShortTimePattern,
                culture.DateTimeFormat.LongTimePattern
            };
            DateTime parsed;
            if (DateTime.TryParseExact(words, patterns, culture,
                    DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                    DateTimeStyles.AllowInnerWhite | DateTimeStyles.NoCurrentDateDefault, out parsed)
                || DateTime.TryParseExact(words, CommonFormats, culture,
                    DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                    DateTimeStyles.AllowInnerWhite | DateTimeStyles.NoCurrentDateDefault, out parsed)
                || DateTime.TryParseExact(words, CommonFormats, CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite |
                    DateTimeStyles.AllowInnerWhite | DateTimeStyles.NoCurrentDateDefault, out parsed))
            {
                // Only the time of day is used; NoCurrentDateDefault stops today's date from being
                // added.
                time = parsed.TimeOfDay;
                return true;
            }
            return false;
        }

        // Always the short time ("9:30"), in the given culture or else the current one.
        public static string Format(TimeSpan time, CultureInfo culture)
        {
            // Anchored to today so the culture's "t" pattern can format it. A span of 24 hours or
            // more rolls into the next day and shows only its time.
            var on = DateTime.Today.Add(time);
            return on.ToString("t", culture ?? CultureInfo.CurrentCulture);
        }
    }
}
