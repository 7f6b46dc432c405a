namespace MyPA
{
    /// <summary>
    /// What clearing a day did: how many of the user's own blocks were deleted, and how many
    /// meetings and all-day events were kept.
    /// </summary>
    public sealed class ClearDayResult
    {
        public ClearDayResult(int cleared, int skippedMeetings)
        {
            Cleared = cleared;
            SkippedMeetings = skippedMeetings;
        }

        public int Cleared { get; }
        public int SkippedMeetings { get; }
    }
}
