namespace MyPA.Tasks
{
    /// <summary>The geometry side of the content tier decision: given a drawn block's height,
    /// works out which tier's content fits inside it once the block's own vertical padding
    /// is accounted for.</summary>
    public static class TimelineContentTiers
    {
        /// <summary>Vertical padding a timeline block carries above and below its content,
        /// together.</summary>
        public const double BlockVerticalPadding = 12;

        /// <summary>The height one title line needs, in device-independent pixels.</summary>
        public const double TitleLineHeight = 20;

        /// <summary>The height the time row needs, in device-independent pixels.</summary>
        public const double TimeLineHeight = 16;

        /// <summary>The height the detail row needs, in device-independent pixels.</summary>
        public const double DetailHeight = 36;

        /// <summary>The tier a drawn block of <paramref name="drawnHeight"/> device-independent
        /// pixels qualifies for: <see cref="TimelineContentTier.Full"/> when its inner height
        /// (minus <see cref="BlockVerticalPadding"/>) holds the title, time and detail rows
        /// stacked, <see cref="TimelineContentTier.TitleAndTime"/> when it holds at least
        /// <see cref="DetailHeight"/>, otherwise <see cref="TimelineContentTier.TitleOnly"/>.</summary>
        public static TimelineContentTier ForHeight(double drawnHeight)
        {
            // Padding comes off first: a 60-pixel block has 48 inside, short of the 72 needed for
            // Full but above 36, so it is TitleAndTime.
            double inner = drawnHeight - BlockVerticalPadding;
            if (inner >= TitleLineHeight + TimeLineHeight + DetailHeight)
            {
                return TimelineContentTier.Full;
            }

            if (inner >= DetailHeight)
            {
                return TimelineContentTier.TitleAndTime;
            }

            // None is never returned; any height, zero or negative too, gets at least the title.
            return TimelineContentTier.TitleOnly;
        }

        /// <summary>Whether <paramref name="tier"/> shows at least what
        /// <paramref name="required"/> shows.</summary>
        public static bool Includes(this TimelineContentTier tier, TimelineContentTier required)
        {
            // This relies on the enum values rising from None to Full, so tiers must not be
            // reordered or renumbered.
            return tier >= required;
        }
    }
}
