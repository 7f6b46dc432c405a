namespace MyPA.Tasks
{
    /// <summary>The content tier a drawn timeline block is showing, decided SOLELY by how
    /// tall its drawn extent is - see <see cref="TimelineContentTiers.ForHeight"/>.
    /// Cumulative: each tier shows everything the tier below it shows plus one more.
    /// Enumeration order is weakest to richest, so tiers compare directly.</summary>
    public enum TimelineContentTier
    {
        /// <summary>No visible content at all - the block renders empty, not a stray dot.</summary>
        None = 0,

        /// <summary>Title only.</summary>
        TitleOnly = 1,

        /// <summary>Title and the local start time.</summary>
        TitleAndTime = 2,

        /// <summary>Title, local start time, and a detail row - the richest tier.</summary>
        Full = 3,
    }
}
