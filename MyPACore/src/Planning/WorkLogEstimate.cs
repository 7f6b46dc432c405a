using System;

namespace MyPA.Planning
{
    /// <summary>
    /// Working out how long an observed block ought to be logged for.
    /// </summary>
    /// <remarks>
    /// The estimate offered for a block runs to the moment the planner is
    /// clicking it. It takes the later of the block's own start and the end of
    /// the last entry already on the day, because a block never begins before
    /// its predecessor ended. It is offered up to a ceiling and not beyond;
    /// what is left over stays for him to split.
    /// </remarks>
    public static class WorkLogEstimate
    {
        /// <summary>The granularity of a suggestion, and the least that is
        /// suggested for a measured block.</summary>
        public const int RoundingMinutes = 5;

        /// <summary>
        /// The most that will be <i>suggested</i> for a single block.
        /// </summary>
        /// <remarks>
        /// This is only about what is offered, never about what is known.
        /// </remarks>
        public const int MaximumSuggestedMinutes = 240;

        /// <param name="now">The planner is sitting in this block, so the
        /// estimate has to run to the moment he is clicking.</param>
        /// <param name="blockStart">Where the detected block begins. Null when
        /// there is no block, which is given <paramref name="fallbackMinutes"/>
        /// instead of being measured back to nothing.</param>
        /// <param name="lastLoggedEnd">The end of the last entry already on the
        /// day, or null if there is none.</param>
        public static int For(DateTime now, DateTime? blockStart,
            DateTime? lastLoggedEnd, int fallbackMinutes = 0)
        {
            // The later of the block start and the last entry's end is used, so a block never
            // overlaps what is already logged.
            var start = Later(blockStart, lastLoggedEnd);
            // No start, or a start at or after now, falls back to fallbackMinutes, which is
            // clamped and rounded and may be 0.
            if (!start.HasValue || start.Value >= now)
                return Round(Clamp(fallbackMinutes));

            var minutes = (int)Math.Round((now - start.Value).TotalMinutes);
            // A measured block is suggested at least 5 minutes. Example: 2 minutes rounds to 0,
            // raised to 5; 300 minutes clamps to 240.
            return Math.Max(RoundingMinutes, Round(Clamp(minutes)));
        }

        private static DateTime? Later(DateTime? first, DateTime? second)
        {
            if (!first.HasValue) return second;
            if (!second.HasValue) return first;
            // Ties fall to the first.
            return first.Value >= second.Value ? first : second;
        }

        private static int Clamp(int minutes)
        {
            if (minutes < 0) return 0;
            return minutes <= MaximumSuggestedMinutes ? minutes : MaximumSuggestedMinutes;
        }

        /// <summary>Rounds to the nearest five minutes.</summary>
        private static int Round(int minutes)
            => minutes <= 0 ? 0 : (int)(Math.Round(minutes / (double)RoundingMinutes) * RoundingMinutes);

        /// <summary>
        /// Splits left-over time. With weights it is the proportional version;
        /// without them it is the even one.
        /// </summary>
        /// <remarks>
        /// The last share takes whatever remains rather than being computed
        /// itself, so the parts always add back to the whole. Negative weights
        /// are treated as zero rather than thrown on.
        /// </remarks>
        public static int[] Split(int totalMinutes, int[] weights)
        {
            if (weights == null || weights.Length == 0) return Array.Empty<int>();
            // Zero or negative time gives all-zero parts, one per weight.
            if (totalMinutes <= 0) return new int[weights.Length];

            long sum = 0;
            foreach (var w in weights) sum += Math.Max(0, w);

            var parts = new int[weights.Length];
            var remaining = totalMinutes;
            for (int i = 0; i < weights.Length; i++)
            {
                if (i == weights.Length - 1)
                {
                    parts[i] = Math.Max(0, remaining);
                    break;
                }
                // Example: 10 minutes over weights 1,1,1 gives 3, 3 and the remaining 4. With all
                // weights zero or negative the split is even, and the last part takes the
                // remainder.
                int part = sum > 0
                    ? (int)Math.Round(totalMinutes * (Math.Max(0, weights[i]) / (double)sum))
                    : totalMinutes / weights.Length;
                // Rounding up cannot take more than is left, so no part goes negative.
                part = Math.Min(part, remaining);
                parts[i] = part;
                remaining -= part;
            }
            return parts;
        }
    }
}
