using System;

namespace MyPA.Planning
{
    /// <summary>
    /// The rule for naming "(extra time)" entries after the meeting they
    /// belong to.
    /// </summary>
    public static class WorkLogExtraTime
    {
        /// <summary>
        /// The meeting's title leads and the marker trails, so the title is
        /// still recognisable where only the start of it is shown.
        /// </summary>
        public const string Suffix = " (extra time)";

        public static string TitleFor(string meetingTitle)
            => (meetingTitle ?? "").Trim() + Suffix;

        /// <summary>
        /// The meeting a title refers to, or null if it is not an extra-time
        /// entry.
        /// </summary>
        public static string MeetingTitleOf(string title)
        {
            if (string.IsNullOrEmpty(title)) return null;

            // Matched without regard to case, so "(Extra time)" is found too.
            if (title.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase))
                return title.Substring(0, title.Length - Suffix.Length).Trim();

            return null;
        }
    }
}
