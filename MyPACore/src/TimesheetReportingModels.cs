/*
 * Lays one day out for display: TimesheetDayShape.Build takes the day's segments, the standard
 * work hours and optional extra work windows, and merges the work spans. It then widens the day's
 * bounds to cover every entry and turns uncovered stretches inside the work spans into gap rows.
 * Its two helpers, Merge and FindGaps, both expect spans sorted by start, and Build and Merge sort
 * them before use. The result is immutable and holds the bounds, the sorted rows and the total gap
 * minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MyPA
{
    public sealed class TimesheetDayRow
    {
        public TimesheetDayRowKind Kind { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public TimesheetSegment Segment { get; set; }
        public bool IsListedOnly { get; set; }
        /// <summary>
        /// Rounds to whole minutes with Math.Round, so 09:00 to 09:29:40 gives 30; a reversed or
        /// empty span gives 0.
        /// </summary>
        public int Minutes => End <= Start ? 0 : (int)Math.Round((End - Start).TotalMinutes);
    }

    /// <summary>
    /// Canonical, render-ready shape for a single day: its bounds, an ordered
    /// row list (entries + computed gaps), and how much of the day is unaccounted.
    /// </summary>
    public sealed class TimesheetDayShape
    {
        /// <summary>Gaps shorter than this still count towards <see cref="GapMinutes"/>
        /// but get no row of their own.</summary>
        public const int MinimumGapMinutes = 5;

        private TimesheetDayShape(DateTime start, DateTime end, IReadOnlyList<TimesheetDayRow> rows, int gapMinutes)
        {
            Start = start;
            End = end;
            Rows = rows;
            GapMinutes = gapMinutes;
        }

        /// <summary>Start of the day's span: the earliest work window start,
        /// moved earlier when an entry starts before it.</summary>
        public DateTime Start { get; }
        /// <summary>
        /// End of the span: the latest work window end, moved later when an entry ends after it.
        /// </summary>
        public DateTime End { get; }

        /// <summary>Ordered <see cref="TimesheetDayRow"/>s — listed-only rows first,
        /// then entries and computed gaps from earliest to latest.</summary>
        public IReadOnlyList<TimesheetDayRow> Rows { get; }

        /// <summary>The unaccounted signal: the sum of all gaps inside the work windows.</summary>
        public int GapMinutes { get; }

        public int TotalMinutes => End <= Start ? 0 : (int)Math.Round((End - Start).TotalMinutes);

        /// <summary>
        /// Build the canonical <see cref="TimesheetDayShape"/>. The bounds cover the
        /// work hours and every work window, and grow outward to cover the span of
        /// the entries. Gaps are only counted up to <paramref name="now"/> on the current day.
        /// </summary>
        public static TimesheetDayShape Build(
            IEnumerable<TimesheetSegment> segments,
            DateTime dayStart,
            TimeSpan workdayStart,
            TimeSpan workdayEnd,
            DateTime now,
            IEnumerable<TimesheetWorkWindow> workWindows = null,
            IEnumerable<TimesheetSegment> listedOnly = null)
        {
            // The time of day is dropped so that the workday offsets and the same-day check
            // against now both work from midnight.
            dayStart = dayStart.Date;
            // Zero-length and reversed entries are dropped; when two entries start together, the
            // longer one comes first.
            var ordered = (segments ?? Array.Empty<TimesheetSegment>())
                .Where(s => s != null && s.End > s.Start)
                .OrderBy(s => s.Start)
                .ThenByDescending(s => s.End)
                .ToList();

            var workSpans = new List<(DateTime Start, DateTime End)>();
            // The standard hours count as a work span only when they end after they start.
            if (workdayEnd > workdayStart)
            {
                workSpans.Add((dayStart.Add(workdayStart), dayStart.Add(workdayEnd)));
            }
            foreach (var window in workWindows ?? Array.Empty<TimesheetWorkWindow>())
            {
                if (window != null && window.End > window.Start)
                {
                    workSpans.Add((window.Start, window.End));
                }
            }
            workSpans = Merge(workSpans);

            // With no work spans at all, the bounds fall to midnight until entries widen them.
            DateTime bottom = workSpans.Count > 0 ? workSpans[0].Start : dayStart;
            DateTime top = workSpans.Count > 0 ? workSpans[workSpans.Count - 1].End : dayStart;

            if (ordered.Count > 0)
            {
                DateTime firstEntry = ordered.Min(s => s.Start);
                DateTime lastEntry = ordered.Max(s => s.End);
                if (workSpans.Count == 0)
                {
                    bottom = firstEntry;
                    top = lastEntry;
                }
                else
                {
                    if (firstEntry < bottom) bottom = firstEntry;
                    if (lastEntry > top) top = lastEntry;
                }
            }

            // Rows: entries, then `listedOnly` rows, which take no part in the gap search.
            var rows = ordered.Select(s => new TimesheetDayRow
            {
                Kind = TimesheetDayRowKind.Entry,
                Start = s.Start,
                End = s.End,
                Segment = s
            }).ToList();

            // Listed-only segments are added after the bounds are set and are kept out of ordered,
            // so they affect neither the bounds nor the gaps; they are not filtered by length.
            foreach (var listed in listedOnly ?? Array.Empty<TimesheetSegment>())
            {
                if (listed == null) continue;
                rows.Add(new TimesheetDayRow
                {
                    Kind = TimesheetDayRowKind.Entry,
                    Start = listed.Start,
                    End = listed.End,
                    Segment = listed,
                    IsListedOnly = true
                });
            }

            int gapTotal = 0;
            foreach (var span in workSpans)
            {
                var windowEnd = span.End;
                // On the current day the search stops at now, e.g. a 09:00–17:30 span at 11:15 is
                // searched only up to 11:15; if now is before the span starts, the window is empty
                // and no gaps are found. Other days use the whole span.
                if (now.Date == dayStart && now < windowEnd)
                {
                    windowEnd = now > span.Start ? now : span.Start;
                }

                foreach (var gap in FindGaps(ordered, span.Start, windowEnd))
                {
                    // Each gap is rounded on its own before summing, so a 3-minute gap adds 3 to
                    // the total without getting a row.
                    int minutes = (int)Math.Round((gap.End - gap.Start).TotalMinutes);
                    gapTotal += minutes;
                    if (minutes >= MinimumGapMinutes)
                    {
                        rows.Add(new TimesheetDayRow
                        {
                            Kind = TimesheetDayRowKind.Gap,
                            Start = gap.Start,
                            End = gap.End
                        });
                    }
                }
            }

            // Listed-only rows come first, then rows go by start; at an equal start an entry comes
            // before a gap, and a longer entry before a shorter one.
            rows = rows
                .OrderBy(r => r.IsListedOnly ? 0 : 1)
                .ThenBy(r => r.Start)
                .ThenBy(r => r.Kind == TimesheetDayRowKind.Gap ? 1 : 0)
                .ThenByDescending(r => r.End)
                .ToList();

            return new TimesheetDayShape(bottom, top, rows, gapTotal);
        }

        /// <summary>
        /// Sorts the given list in place by start, then joins spans that overlap or touch:
        /// 09:00–12:00 and 12:00–17:30 become 09:00–17:30, while 09:00–12:00 and 13:00–14:00 stay
        /// separate.
        /// </summary>
        private static List<(DateTime Start, DateTime End)> Merge(List<(DateTime Start, DateTime End)> spans)
        {
            var merged = new List<(DateTime Start, DateTime End)>();
            if (spans == null || spans.Count == 0)
            {
                return merged;
            }

            spans.Sort(delegate ((DateTime Start, DateTime End) a, (DateTime Start, DateTime End) b) { return a.Start.CompareTo(b.Start); });
            var current = spans[0];
            for (int i = 1; i < spans.Count; i++)
            {
                var next = spans[i];
                if (next.Start <= current.End)
                {
                    // current is a local copy of the tuple, so widening it leaves the list
                    // unchanged until it is added to merged.
                    if (next.End > current.End) current.End = next.End;
                }
                else
                {
                    merged.Add(current);
                    current = next;
                }
            }
            merged.Add(current);
            return merged;
        }

        /// <summary>
        /// Walks entries in start order with a cursor marking how far the window is covered; each
        /// entry is clipped to the window, and any space between the cursor and the entry's start
        /// becomes a gap. For window 09:00–12:00 and entries 09:30–10:00, 09:45–10:30 and
        /// 11:00–11:15, the gaps are 09:00–09:30, 10:30–11:00 and 11:15–12:00.
        /// </summary>
        private static List<(DateTime Start, DateTime End)> FindGaps(
            IReadOnlyList<TimesheetSegment> ordered,
            DateTime windowStart,
            DateTime windowEnd)
        {
            var gaps = new List<(DateTime Start, DateTime End)>();
            if (windowEnd <= windowStart)
            {
                return gaps;
            }

            DateTime cursor = windowStart;

            foreach (var segment in ordered)
            {
                var segStart = segment.Start < windowStart ? windowStart : segment.Start;
                var segEnd = segment.End > windowEnd ? windowEnd : segment.End;
                // Entries wholly outside the window clip to nothing and are skipped.
                if (segEnd <= segStart) continue;

                if (segStart > cursor) gaps.Add((cursor, segStart));
                // The cursor only moves forward, so an entry nested inside an earlier, longer one
                // cannot create a gap.
                if (segEnd > cursor) cursor = segEnd;
                if (cursor >= windowEnd) break;
            }

            // Any time left after the last entry, up to the window end, is the trailing gap.
            if (cursor < windowEnd) gaps.Add((cursor, windowEnd));
            return gaps;
        }
    }
}
