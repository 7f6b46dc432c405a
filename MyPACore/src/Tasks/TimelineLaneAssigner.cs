using System;
using System.Collections.Generic;

namespace MyPA.Tasks
{
    /// <summary>A drawn interval for the lane assigner: an absolute start and end and, once
    /// assigned, the lane it sits in and the total number of lanes its cluster needed. The
    /// assigner writes <see cref="LaneIndex"/> and <see cref="LaneCount"/> back onto the same
    /// object. See <see cref="TimelineLaneAssigner"/>.</summary>
    public sealed class TimelineInterval
    {
        /// <summary>The number of lanes this interval's cluster needed; 1 until assigned.</summary>
        public int LaneCount { get; internal set; } = 1;

        /// <param name="start">When the interval begins.</param>
        /// <param name="end">When the interval ends; a value before <paramref name="start"/>
        /// is treated as a zero-length interval at <paramref name="start"/>.</param>
        public TimelineInterval(DateTime start, DateTime end)
        {
            Start = start;
            // The end is clamped to the start at construction, so End - Start is never negative
            // for the drawn extent below.
            End = end < start ? start : end;
        }

        /// <summary>When the interval begins (not the drawn start).</summary>
        public DateTime Start { get; }

        /// <summary>When the interval ends. For an interval shorter than the minimum drawn
        /// length the assigner widens the <i>drawn</i> extent separately (see
        /// <see cref="DrawnStart"/>/<see cref="DrawnEnd"/>).</summary>
        public DateTime End { get; }

        /// <summary>The start of the drawn extent - <see cref="Start"/> when the interval is at
        /// least the minimum drawn length, otherwise pulled back so the block's CENTRE sits at the
        /// interval's mid-point. Computed by the assigner before lane assignment, so it's the
        /// default value until the interval has been assigned, and recomputed on the next
        /// assignment.</summary>
        public DateTime DrawnStart { get; private set; }

        /// <summary>The end of the drawn extent - see <see cref="DrawnStart"/></summary>
        public DateTime DrawnEnd { get; private set; }

        internal void ComputeDrawnExtent(TimeSpan minimumLength)
        {
            TimeSpan actualLength = End - Start;
            if (actualLength >= minimumLength)
            {
                DrawnStart = Start;
                DrawnEnd = End;
                return;
            }

            // Grow outward from the mid-point by exactly half the minimum length, so the drawn
            // extent is the same length however short the underlying one was and is centred on
            // it - including when that underlying length is zero.
            DateTime mid = Start + TimeSpan.FromTicks(actualLength.Ticks / 2);
            TimeSpan half = TimeSpan.FromTicks(minimumLength.Ticks / 2);
            DrawnStart = mid - half;
            DrawnEnd = mid + half;
        }

        /// <summary>The index of the lane this interval is drawn in, 0-based. Meaningless until
        /// <see cref="TimelineLaneAssigner.AssignLanes(IList{TimelineInterval})"/> has run over
        /// the set this belongs to.</summary>
        public int LaneIndex { get; internal set; }
    }

    /// <summary>Packs a list of <see cref="TimelineInterval"/>s into parallel lanes for the
    /// day timeline's column-of-panes layout.
    /// <para>
    /// A cluster is a maximal run of intervals that transitively overlap - sort by start, sweep,
    /// and a new cluster opens whenever an interval starts at or after the running max end of
    /// the cluster already open. Within a cluster, each interval (taken in the same sort order)
    /// is placed greedily into the first lane whose current tail ends at or before the
    /// interval's own start - and a brand-new lane opens at the cluster's RIGHT edge whenever no
    /// existing lane has room. A single-interval cluster is its own one-lane group,
    /// <see cref="TimelineInterval.LaneCount"/> 1. Two that OVERLAP always land in DIFFERENT
    /// lanes; two that merely TOUCH (the first's end is exactly the second's start) can share a
    /// lane - back-to-back commitments aren't a visual conflict.
    /// </para>
    /// <para>
    /// Both clustering and packing use the DRAWN extents (see
    /// <see cref="TimelineInterval.DrawnStart"/> and <see cref="TimelineInterval.DrawnEnd"/>), so
    /// a zero-length interval, drawn at the minimum length centred on its timestamp, collides with
    /// whatever is on around that point and gets a lane of its own rather than vanishing into a
    /// gap.
    /// </para></summary>
    public static class TimelineLaneAssigner
    {
        /// <summary>The shortest a drawn extent is allowed to be; shorter intervals are widened
        /// to it around their mid-point.</summary>
        public static readonly TimeSpan DefaultMinimumDrawnLength = TimeSpan.FromMinutes(15);

        /// <summary>Assigns a <see cref="TimelineInterval.LaneIndex"/> and
        /// <see cref="TimelineInterval.LaneCount"/> to every interval in
        /// <paramref name="intervals"/>, grouping intervals that transitively overlap into
        /// clusters. Mutates the passed intervals in place. An empty or null list is a no-op.</summary>
        public static void AssignLanes(IList<TimelineInterval> intervals)
        {
            AssignLanes(intervals, DefaultMinimumDrawnLength);
        }

        public static void AssignLanes(IList<TimelineInterval> intervals, TimeSpan minimumDrawnLength)
        {
            if (intervals == null || intervals.Count == 0)
            {
                return;
            }

            // Compute each interval's drawn extent FIRST, so clustering and lane assignment
            // both work from the exact same extents.
            foreach (TimelineInterval interval in intervals)
            {
                // A null entry is skipped here but is still copied into the sort below, where its
                // extents are read.
                interval?.ComputeDrawnExtent(minimumDrawnLength);
            }

            // The caller's list is copied, so its order is never changed; only the intervals
            // themselves are written to.
            List<TimelineInterval> ordered = new List<TimelineInterval>(intervals);
            ordered.Sort((a, b) =>
            {
                int cmp = a.DrawnStart.CompareTo(b.DrawnStart);
                if (cmp != 0)
                {
                    return cmp;
                }

                // Earlier start first; at the same start, the LONGER drawn extent first - so a
                // greedy walk hitting the same start point reserves its room for the bigger
                // block before a smaller, lower-end one can squat in it.
                return b.DrawnEnd.CompareTo(a.DrawnEnd);
            });

            int i = 0;
            while (i < ordered.Count)
            {
                DateTime clusterRightEdge = ordered[i].DrawnEnd;
                int j = i + 1;
                // A strict "<": an interval starting exactly at the running right edge opens a new
                // cluster, so touching blocks don't share one lane count.
                while (j < ordered.Count && ordered[j].DrawnStart < clusterRightEdge)
                {
                    // The edge is the largest end seen so far, not the last one, so a long block
                    // keeps later short ones in its cluster.
                    if (ordered[j].DrawnEnd > clusterRightEdge)
                    {
                        clusterRightEdge = ordered[j].DrawnEnd;
                    }

                    j++;
                }

                // Clusters are disjoint runs of the sorted list, each sized on its own; a busy
                // morning does not narrow the afternoon.
                AssignCluster(ordered, i, j);
                i = j;
            }
        }

        private static void AssignCluster(List<TimelineInterval> ordered, int start, int end)
        {
            // laneEnds[k] = the DrawnEnd of the last interval placed in lane k so far.
            List<DateTime> laneEnds = new List<DateTime>();
            for (int i = start; i < end; i++)
            {
                TimelineInterval interval = ordered[i];
                int placed = -1;
                // The first free lane is taken, lowest index first, so blocks keep to the left and
                // a new lane opens only when all are busy.
                for (int lane = 0; lane < laneEnds.Count; lane++)
                {
                    // <=, not <: a lane whose last interval's DrawnEnd is EXACTLY this
                    // interval's DrawnStart is fair game - two intervals that merely touch
                    // don't visually collide, so they can share a lane.
                    if (laneEnds[lane] <= interval.DrawnStart)
                    {
                        placed = lane;
                        break;
                    }
                }

                if (placed < 0)
                {
                    placed = laneEnds.Count;
                    laneEnds.Add(interval.DrawnEnd);
                }
                else
                {
                    laneEnds[placed] = interval.DrawnEnd;
                }

                interval.LaneIndex = placed;
            }

            // Every member of a cluster gets the same count, the most lanes the cluster ever
            // needed, so their widths line up even where fewer overlap at once.
            int laneCount = laneEnds.Count;
            for (int i = start; i < end; i++)
            {
                ordered[i].LaneCount = laneCount;
            }
        }
    }

}
