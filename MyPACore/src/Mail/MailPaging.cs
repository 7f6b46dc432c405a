/*
 * Pages mail rows newest first and describes which receive times the loaded rows cover, using
 * minute-precision bounds. Cut fills a page and sets its cursor. RestrictionBound turns a cursor
 * into the exclusive bound a reader filters with, and MailTimeWindow uses the same rounding, so
 * windows and filters agree. Windows groups loaded times into spans, which PreviewsIn uses to pick
 * the previews to return, while WithoutPreviews blanks a page's previews until they arrive.
 */
namespace MyPA.Mail
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A span of receive times: From is inclusive, Before exclusive.
    /// </summary>
    public sealed class MailTimeWindow
    {
        public MailTimeWindow(DateTime newest, DateTime oldest)
        {
            Newest = newest;
            Oldest = oldest;
        }

        public DateTime Newest { get; }

        public DateTime Oldest { get; }

        /// <summary>
        /// The minute of the oldest row.  Minute precision, because an
        /// Outlook filter understands nothing shorter.
        /// </summary>
        public DateTime From => MailPaging.MinuteOf(Oldest);

        /// <summary>
        /// One minute past the newest row: Outlook's Before is inclusive, this
        /// ends up exclusive.
        /// </summary>
        public DateTime Before => MailPaging.RestrictionBound(Newest);

        public bool Contains(DateTime when)
        {
            // With oldest 09:15:20 and newest 10:42:37, the window runs from 09:15:00 up to but
            // not including 10:43:00, so every row in the span, and anything else in those
            // minutes, falls inside.
            return when >= From && when < Before;
        }
    }

    /// <summary>
    /// Paging of mail rows and the spans of time the loaded rows cover.
    /// </summary>
    public static class MailPaging
    {
        /// <summary>
        /// Rows further apart than this start a new span in
        /// <see cref="Windows(IEnumerable{DateTime})"/>.
        /// </summary>
        public static readonly TimeSpan WindowGap = TimeSpan.FromHours(12);

        /// <summary>
        /// One past a minute: the value to put in an Outlook Before filter (which
        /// is inclusive) to end an exclusive range exactly. Shared with
        /// <see cref="MailTimeWindow"/> so the filter and the spans agree
        /// to the tick.
        /// </summary>
        public static DateTime RestrictionBound(DateTime before)
        {
            // Seconds and finer ticks are dropped and one minute is added: 10:42:37 gives
            // 10:43:00, and an exact 10:42:00 gives 10:43:00 as well. The Kind is kept.
            DateTime minute = new DateTime(
                before.Year, before.Month, before.Day,
                before.Hour, before.Minute, 0, before.Kind);
            return minute.AddMinutes(1);
        }

        /// <summary>
        /// Present at most take rows not shown already, and say where the next
        /// page starts.
        ///
        /// Rows arrive newest first.  Rows without an entry id and rows whose id
        /// is in shown are skipped.  When more rows remain, the cursor is the
        /// receive time of the last row on this page.
        /// </summary>
        public static MailPage Cut(IEnumerable<MailRow> candidates, ISet<string> shown, int take)
        {
            List<MailRow> rows = new List<MailRow>();
            bool more = false;
            foreach (MailRow row in candidates ?? Enumerable.Empty<MailRow>())
            {
                if (row == null || string.IsNullOrEmpty(row.EntryId)) continue;
                if (shown != null && shown.Contains(row.EntryId)) continue;
                // The take limit is checked only when another eligible row turns up, so more is
                // true only if something exists beyond this page. With take of zero or less, the
                // first eligible row sets more, and the page is empty with no cursor.
                if (rows.Count >= take) { more = true; break; }
                rows.Add(row);
            }

            // The cursor is the time of the last row kept. A reader that bounds the next page with
            // it rounds up to the next minute, so rows from that minute come back and are dropped
            // only through shown.
            return new MailPage(rows, more, more && rows.Count > 0 ? (DateTime?)rows[rows.Count - 1].When : null);
        }

        /// <summary>
        /// The minute one row falls in: Outlook's Received filter understands no
        /// shorter span.
        /// </summary>
        public static DateTime MinuteOf(DateTime when)
        {
            return new DateTime(when.Year, when.Month, when.Day, when.Hour, when.Minute, 0, when.Kind);
        }

        /// <summary>
        /// The spans the loaded rows occupy, one per run of rows no more than
        /// WindowGap apart, newest first.
        /// </summary>
        public static IReadOnlyList<MailTimeWindow> Windows(IEnumerable<DateTime> times)
        {
            List<MailTimeWindow> windows = new List<MailTimeWindow>();
            DateTime? newest = null, oldest = null;

            // Times are sorted here, so callers may pass them in any order. The gap is measured
            // between neighbouring times, not from a span's start: 20:00, 15:00, 10:00 stay one
            // span, while 20:00, 15:00, 01:00 split into 20:00 to 15:00 and 01:00 alone, because
            // the 14 hours between 15:00 and 01:00 exceed WindowGap.
            foreach (DateTime when in (times ?? Enumerable.Empty<DateTime>()).OrderByDescending(t => t))
            {
                if (newest.HasValue && oldest.Value - when > WindowGap)
                {
                    windows.Add(new MailTimeWindow(newest.Value, oldest.Value));
                    newest = null;
                }

                if (!newest.HasValue) newest = when;
                oldest = when;
            }

            if (newest.HasValue) windows.Add(new MailTimeWindow(newest.Value, oldest.Value));
            return windows;
        }

        /// <summary>
        /// The spans <paramref name="times"/> occupy, newest first, split where
        /// <paramref name="position"/> of a time lies more than
        /// <paramref name="maxRows"/> past the position at which its span began.
        /// Without a position, the spans are split by time as in
        /// <see cref="Windows(IEnumerable{DateTime})"/>.
        /// </summary>
        public static IReadOnlyList<MailTimeWindow> Windows(IEnumerable<DateTime> times, Func<DateTime, int> position, int maxRows)
        {
            // Here the split is measured from where the span began: with maxRows 50 and positions
            // 0, 30, 60, 70, the third time lies 60 past 0 and starts a new span at 60, which then
            // takes 70 as well.
            if (position == null) return Windows(times);

            List<MailTimeWindow> windows = new List<MailTimeWindow>();
            DateTime? newest = null, oldest = null;
            int at = 0;

            foreach (DateTime when in (times ?? Enumerable.Empty<DateTime>()).OrderByDescending(t => t))
            {
                int there = position(when);
                if (newest.HasValue && there - at > maxRows)
                {
                    windows.Add(new MailTimeWindow(newest.Value, oldest.Value));
                    newest = null;
                }

                if (!newest.HasValue) { newest = when; at = there; }
                oldest = when;
            }

            if (newest.HasValue) windows.Add(new MailTimeWindow(newest.Value, oldest.Value));
            return windows;
        }

        /// <summary>
        /// The body previews among rows whose receive time falls in one of
        /// <paramref name="windows"/>, keyed by entry id.  A row without a
        /// preview comes back with an empty one.
        /// </summary>
        public static IReadOnlyDictionary<string, string> PreviewsIn(IEnumerable<MailRow> rows, IReadOnlyList<MailTimeWindow> windows)
        {
            Dictionary<string, string> previews = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // No windows means no previews, even for rows that have them; a later row whose id
            // matches an earlier one, in any case, overwrites it.
            if (windows == null || windows.Count == 0) return previews;

            foreach (MailRow row in rows ?? Enumerable.Empty<MailRow>())
            {
                if (row == null || string.IsNullOrEmpty(row.EntryId)) continue;
                if (!windows.Any(w => w.Contains(row.When))) continue;
                previews[row.EntryId] = row.Preview ?? string.Empty;
            }

            return previews;
        }

        /// <summary>
        /// A page with its previews cleared and each row marked as waiting for
        /// its preview.
        /// </summary>
        public static MailPage WithoutPreviews(MailPage page)
        {
            // Rows are changed in place, so a page must hold rows the caller owns, as the copies
            // from OfflineMailbox.ReadPage are. A null page comes back as MailPage.Empty.
            foreach (MailRow row in page?.Rows ?? Array.Empty<MailRow>())
            {
                row.Preview = string.Empty;
                row.PreviewPending = true;
            }

            return page ?? MailPage.Empty;
        }
    }
}
