namespace MyPA.Tasks
{
    /// <summary>
    /// How much of an item a timeline shows, from title only up to full detail.
    /// </summary>
    public enum TimelineContentTier
    {
        TitleOnly = 0,
        TitleAndTime = 1,
        Full = 2,
    }
}
