using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MyPA.Contacts
{
    /// <summary>
    /// Decides which window of the Sent folder a scan reads: new mail forward from the high
    /// watermark, and history backwards from the floor in capped pages until the folder runs
    /// out or <see cref="BackfillLimit"/> mails have been read, after which
    /// <see cref="SentMailMark.BackfillDone"/> records that the backfill is over.
    /// </summary>
    public static class SentMailCatchUp
    {
        /// <summary>
        /// The most mail the backfill reads in total; <see cref="SentMailMark.BackfillCount"/>
        /// counts the mail already read.
        /// </summary>
        public const int BackfillLimit = 5000;

        /// <summary>
        /// The most new mail one forward read takes.
        /// </summary>
        public const int ForwardLimit = 5000;

        /// <summary>
        /// Reads the mail not filed yet, in both directions, never older than the retention
        /// floor, and returns what was read.
        /// </summary>
        public static IReadOnlyList<SentMessage> Run(
            SentMailMark mark,
            DateTime now,
            Reader read,
            Action<int> onProgress = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (mark == null) throw new ArgumentNullException(nameof(mark));
            if (read == null) throw new ArgumentNullException(nameof(read));

            // Retention bounds both directions: neither the forward nor the backfill read goes
            // older than this.
            var notBefore = now - ContactFile.Retention;
            var fresh = new List<SentMessage>();

            if (mark.High != null)
            {
                //New mail is every sent mail after the mark, oldest first.
                var window = read(mark.High, null, notBefore, false, ForwardLimit, onProgress, cancellationToken, out _);
                if (window.Count > 0)
                {
                    // The watermark moves only when something was read, so an empty window leaves
                    // High as it was and the next run asks the same question again.
                    mark.High = window.Max(m => m.SentOn);
                    fresh.AddRange(window);
                }
            }

            if (!mark.BackfillDone && !cancellationToken.IsCancellationRequested)
            {
                var remaining = BackfillLimit - mark.BackfillCount;
                if (remaining > 0)
                {
                    // Progress from the backfill is offset by the forward count, so the reported
                    // number keeps climbing across both reads instead of restarting at zero.
                    var already = fresh.Count;
                    var pulled = read(null, mark.Floor, notBefore, newestFirst: true,
                        limit: remaining,
                        onProgress: n => onProgress?.Invoke(already + n),
                        cancellationToken: cancellationToken,
                        exhausted: out bool exhausted);

                    if (pulled.Count > 0)
                    {
                        // The count accumulates across runs; with 4,800 already read the next page
                        // is capped at 200, and the backfill finishes once the total reaches
                        // 5,000.
                        mark.BackfillCount += pulled.Count;
                        //The backfill walks backwards, so the next page ends where this one began.
                        mark.Floor = pulled.Min(m => m.SentOn);
                        // On a first run with no High, the backfill's newest mail becomes the
                        // forward watermark, so the next forward read starts after it.
                        if (!mark.High.HasValue || pulled.Max(m => m.SentOn) > mark.High.Value) mark.High = pulled.Max(m => m.SentOn);
                        fresh.AddRange(pulled);
                    }
                    // A short page that did not exhaust the folder, for instance one cut off by
                    // cancellation, leaves the backfill open to resume from the new Floor.
                    if (exhausted || mark.BackfillCount >= BackfillLimit) FinishBackfill(mark);
                }
                else
                {
                    // A count already at or past the limit still closes the backfill, so later
                    // runs stop trying.
                    FinishBackfill(mark);
                }
            }

            return fresh;
        }

        /// <summary>
        /// True for mail the archive has not seen - anything written after the high watermark.
        /// No watermark yet means everything is news: a first pass has to look at the lot.
        /// </summary>
        public static bool IsNews(SentMailMark mark, SentMessage message)
        {
            if (message == null) return false;
            // A null mark is treated like a mark with no watermark: everything counts.
            return mark?.High == null || message.SentOn > mark.High.Value;
        }

        /// <summary>Folds one mail into the watermarks.</summary>
        public static void Advance(SentMailMark mark, SentMessage message)
        {
            if (mark == null || message == null) return;
            // Only the very first mail seen before any watermark sets the Floor; later calls leave
            // it, so the backfill starts just below where live tracking began.
            if (mark.High == null && !mark.BackfillDone && mark.Floor == null) mark.Floor = message.SentOn; //the boundary going backwards
            if (mark.High == null || message.SentOn > mark.High.Value) mark.High = message.SentOn;
        }

        /// <summary>The history is read, or the history has run out - retention is the hard floor either way.</summary>
        private static void FinishBackfill(SentMailMark mark)
        {
            mark.BackfillDone = true;
            // Clearing Floor once the backfill is done keeps a stale boundary from steering any
            // later read.
            mark.Floor = null;
        }

        /// <summary>Reads one window of the Sent folder - the caller supplies the store, so this stays testable.</summary>
        public delegate IReadOnlyList<SentMessage> Reader(DateTime? after, DateTime? before, DateTime notBefore, bool newestFirst, int limit, Action<int> onProgress, CancellationToken cancellationToken, out bool exhausted);
    }
}
