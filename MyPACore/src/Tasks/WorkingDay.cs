using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Tasks
{
    /// <summary>What one "day left" on a task means for whoever owns one.</summary>
    public static class WorkingDay
    {
        /// <summary>The usual day's length, averaged over the weekdays that have one and
        /// rounded to five minutes; the default day without any.</summary>
        public static int AverageMinutes(IEnumerable<float[,]> hours)
        {
            var arrays = (hours ?? Enumerable.Empty<float[,]>()).Where(h => h != null).ToList();
            if (arrays.Count == 0) return DurationEntry.DefaultDayMinutes;
            var lengths = new List<double>();
            for (var weekday = 0; weekday < 7; weekday++)
            {
                var best = 0.0;
                foreach (var h in arrays)
                {
                    // Arrays too small to hold a start and an end for every weekday are skipped
                    // instead of read out of range.
                    if (h.GetLength(0) < 7 || h.GetLength(1) < 2) continue;
                    var start = (double)h[weekday, 0];
                    var end = (double)h[weekday, 1];
                    if (double.IsNaN(start) || double.IsNaN(end) || end <= start) continue;
                    // Across calendars the longest day counts: 9.0 to 17.5 gives 510 minutes.
                    best = Math.Max(best, (end - start) * 60);
                }
                if (best > 0) lengths.Add(best);
            }
            if (lengths.Count == 0) return DurationEntry.DefaultDayMinutes;
            // Only weekdays with hours count, so five 8-hour days average 480, not 480 × 5 / 7.
            return (int)(Math.Round(lengths.Average() / 5) * 5);
        }
    }
}
