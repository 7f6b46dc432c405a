namespace MyPA
{
    /// <summary>
    /// Deciding where a sweep card belongs, and which run a just-accepted one joins.
    ///
    /// Kept apart from the page script and the sweep model so that the rule can be tested on a machine with
    /// no Outlook and no tab open.
    /// </summary>
    public static class TriageGrouping
    {
        /// <summary>
        /// The confidence below which a suggestion is weak.
        /// </summary>
        public const double ConfidenceFloor = 0.5;

        /// <summary>
        /// The confidence below which a card is grouped as needing the user.
        /// </summary>
        public const double DefaultAttentionThreshold = 0.7;

        /// <summary>The group a card is placed in, from its suggestion alone — never its action.</summary>
        /// <param name="suggestion">What the advisor said; null where none was recorded, which reads as less sure than anything.</param>
        /// <param name="attentionThreshold">What counts as confident enough to leave with the others.</param>
        public static TriageBucket BucketFor(SweepSuggestion suggestion, double attentionThreshold = DefaultAttentionThreshold)
        {
            if (suggestion == null) return TriageBucket.NeedsYou;
            // No confidence at all is never a confident suggestion, whatever the threshold.
            if (suggestion.Confidence <= 0) return TriageBucket.NeedsYou;
            // Exactly at the threshold counts as confident: 0.7 with the default threshold is
            // Confident, 0.69 NeedsYou.
            return suggestion.Confidence < attentionThreshold ? TriageBucket.NeedsYou : TriageBucket.Confident;
        }

        /// <summary>
        /// The run a card joins when accepted on its own: its own effective action, so accepting one card at
        /// a time says the same thing the group header would have said.
        /// </summary>
        public static SweepAction GroupFor(SweepSuggestion suggestion) => suggestion?.EffectiveAction ?? SweepAction.None;

        /// <summary>
        /// Whether a card can be accepted as one of several together; every action can.
        /// </summary>
        public static bool CanAcceptCollapsed(SweepAction action) => true;
    }
}
