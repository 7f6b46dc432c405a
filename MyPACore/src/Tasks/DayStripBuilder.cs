using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA.Tasks
{
    /// <summary>
    /// What fills a region of the day - ordered, each a share of the width rather than an amount of
    /// time, so the caller can spread the window across whatever width it actually has.
    /// </summary>
    public sealed class DayStripSegment
    {
        /// <summary>
        /// Start and Width are fractions of the window, not times.
        /// </summary>
        public DayStripSegment(DayStripKind kind, double start, double width)
        {
            Kind = kind;
            Start = start;
            Width = width;
        }

        public DayStripKind Kind { get; }

        /// <summary>Offset from the left edge, as 0..1.</summary>
        public double Start { get; }

        /// <summary>The share of the width this takes, as 0..1.</summary>
        public double Width { get; }
    }

    /// <summary>An interval of fill on the day's clock.</summary>
    public sealed class DayStripInterval
    {
        public DayStripInterval(DateTime start, DateTime end, DayStripKind kind)
        {
            Start = start;
            End = end;
            Kind = kind;
        }

        public DateTime Start { get; }
        public DateTime End { get; }
        public DayStripKind Kind { get; }
    }

    /// <summary>
    /// Builds the day-strip from its parts, without any graphics device, so the overlap handling
    /// can be tested on its own.
    /// </summary>
    public static class DayStripBuilder
    {
        /// <summary>
        /// The strip across a window, one segment-run per stretch of uniform kind.
        ///
        /// The window is cut into one-minute cells and every interval is swept into the grid, so
        /// where entries OVERLAP the busier one wins - whatever order they arrive in - instead of
        /// whichever was drawn last. A minute is finer than any pixel the strip has.
        /// </summary>
        public static IReadOnlyList<DayStripSegment> Build(
            DateTime windowStart, DateTime windowEnd,
            IEnumerable<DayStripInterval> intervals)
        {
            var result = new List<DayStripSegment>();

            // An empty or reversed window gives no segments.
            double spanMinutes = (windowEnd - windowStart).TotalMinutes;
            if (spanMinutes <= 0)
            {
                return result;
            }

            // Ceiling keeps a trailing part-minute as a cell; a 90.5-minute window gets 91 cells.
            int cellCount = (int)Math.Ceiling(spanMinutes);
            var cells = new DayStripKind[cellCount];

            foreach (var iv in intervals ?? Enumerable.Empty<DayStripInterval>())
            {
                // Empty or reversed intervals are ignored.
                if (iv == null || iv.End <= iv.Start)
                {
                    continue;
                }

                // Floor on the start and Ceiling on the end widen to whole minutes, so an entry
                // from 9:00:30 to 9:01:10 fills two cells.
                int from = (int)Math.Floor((iv.Start - windowStart).TotalMinutes);
                int to = (int)Math.Ceiling((iv.End - windowStart).TotalMinutes);
                // Intervals wholly outside the window are skipped; partial ones are clipped below.
                if (to <= 0 || from >= cellCount)
                {
                    continue;
                }

                if (from < 0)
                {
                    from = 0;
                }
                if (to > cellCount)
                {
                    to = cellCount;
                }

                for (int i = from; i < to; i++)
                {
                    // The higher enum value wins, so the rank of DayStripKind values decides which
                    // kind shows on overlap. A cell no interval touches keeps the default value 0.
                    if ((int)iv.Kind > (int)cells[i])
                    {
                        cells[i] = iv.Kind;
                    }
                }
            }

            // Runs of a uniform kind become segments, positioned and sized as fractions of the
            // window so the caller lays them out against its own width.
            int runStart = 0;
            // The loop runs to i == cellCount so the last run is flushed.
            for (int i = 1; i <= cellCount; i++)
            {
                if (i >= cellCount || cells[i] != cells[runStart])
                {
                    // Widths are cell counts over the total, so they sum to 1; with 60 cells, 15
                    // busy cells starting at cell 30 give Start 0.5 and Width 0.25.
                    result.Add(new DayStripSegment(
                        cells[runStart],
                        (double)runStart / cellCount,
                        (double)(i - runStart) / cellCount));
                    runStart = i;
                }
            }

            return result;
        }

        /// <summary>
        /// The share of the day spent committed, for the commitments meter. Taken from the same
        /// segments the strip is drawn from, so the meter and the strip can never disagree about
        /// what counted.
        /// </summary>
        public static double CommittedFraction(IReadOnlyList<DayStripSegment> segments)
        {
            if (segments == null || segments.Count == 0)
            {
                return 0.0;
            }

            // Every kind except Free counts as committed; the result is in 0..1 because widths sum
            // to 1.
            return segments
                .Where(s => s.Kind != DayStripKind.Free)
                .Sum(s => s.Width);
        }
    }
}
