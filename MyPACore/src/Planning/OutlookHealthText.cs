namespace MyPA.Planning
{
    /// <summary>
    /// What to tell the user when Outlook stops answering, kept in one place so the
    /// wording cannot drift between the places that show it.
    /// </summary>
    public static class OutlookHealthText
    {
        /// <summary>
        /// The complaint sentence for a wedged Outlook, or null when Outlook is healthy.
        /// </summary>
        public static string Complaint(OutlookHealthState health)
        {
            switch (health)
            {
                case OutlookHealthState.Degraded:
                    return "Outlook is slow to answer";
                case OutlookHealthState.Offline:
                    return "Outlook is not responding";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Append the complaint to a line of status text, separated cleanly. Returns the
        /// line unchanged when Outlook is healthy.
        /// </summary>
        public static string Append(string line, OutlookHealthState health, string reason)
        {
            string complaint = Complaint(health);
            if (complaint == null)
            {
                return line;
            }

            // A blank reason leaves the complaint bare instead of ending it with a dangling colon.
            string sentence = string.IsNullOrWhiteSpace(reason)
                ? complaint
                : complaint + ": " + reason;

            // A blank line yields the sentence alone, without a leading " - ".
            return string.IsNullOrWhiteSpace(line)
                ? sentence
                : line + " - " + sentence;
        }
    }
}
