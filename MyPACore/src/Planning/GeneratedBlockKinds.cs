using System;
using MyPACore.Properties;

namespace MyPA.Planning
{
    /// <summary>
    /// Which kind of fixed block an appointment is, read from its title: the planner writes lunch,
    /// checkpoint, commute and out-of-office blocks under the titles set in the settings, with or
    /// without the emoji it puts in front of them. Titles match ignoring case.
    /// </summary>
    public static class GeneratedBlockKinds
    {
        public static bool IsLunch(OutlookAppointment appt, Settings settings) =>
            Matches(appt?.Title, "🥪", settings?.LunchApptTitle);

        public static bool IsCheckpoint(OutlookAppointment appt, Settings settings) =>
            Matches(appt?.Title, "🧭", string.IsNullOrWhiteSpace(settings?.CheckpointApptTitle) ? "Checkpoint" : settings.CheckpointApptTitle);

        /// <summary>
        /// The commute to the office, and the walks to and back from an in-person meeting, whose
        /// titles start with their prefix and go on with the meeting's title.
        /// </summary>
        public static bool IsCommute(OutlookAppointment appt, Settings settings) =>
            Matches(appt?.Title, "🚆", settings?.CommutingApptTitle)
            || Matches(appt?.Title, "🚶", settings?.CommuteToApptPrefix)
            || Matches(appt?.Title, "🚶", settings?.CommuteBackApptPrefix);

        public static bool IsOutOfOffice(OutlookAppointment appt, Settings settings) =>
            Matches(appt?.Title, null, settings?.OOOApptTitle);

        // The title, with the emoji taken off its front, starts with the label.
        private static bool Matches(string title, string emoji, string label)
        {
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(label)) return false;
            string text = title.Trim();
            if (emoji != null && text.StartsWith(emoji, StringComparison.Ordinal))
                text = text.Substring(emoji.Length).TrimStart();
            return text.StartsWith(label.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
