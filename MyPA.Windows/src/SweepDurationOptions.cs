using System;

namespace MyPA
{
    internal static class SweepDurationOptions
    {
        /// <summary>
        /// Durations, in minutes, offered for Work To Do and classification sweeps.
        /// </summary>
        public static readonly int[] WorkToDoDurations = { 1, 2, 5, 10, 15, 20, 30, 45, 60, 120 };

        /// <summary>
        /// Snaps a minutes value to the nearest duration on the quick-sweep scale.
        /// Non-positive values give the smallest duration; ties resolve to the
        /// smaller duration.
        /// </summary>
        public static int ClampToWorkDurations(int minutes)
        {
            // Zero and negative values give 1.
            if (minutes <= 0)
            {
                return WorkToDoDurations[0];
            }

            int best = WorkToDoDurations[0];
            int bestDistance = Math.Abs(minutes - best);
            for (int i = 1; i < WorkToDoDurations.Length; i++)
            {
                int candidate = WorkToDoDurations[i];
                int distance = Math.Abs(candidate - minutes);
                // For 50, 45 wins (distance 5 against 10). For 90, 60 and 120 tie, and 60 is kept.
                // Anything above 120 gives 120.
                if (distance < bestDistance || (distance == bestDistance && candidate < best))
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }
            return best;
        }
    }
}
