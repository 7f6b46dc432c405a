using System;

namespace MyPA.Planning
{
    /// <summary>
    /// The state of one account's store load, or of the run as a whole.
    ///
    /// Percentages are deliberately not offered: a count with an optional total is
    /// all that is reported.
    /// </summary>
    public sealed class StoreLoadProgress
    {
        public StoreLoadProgress(
            StoreLoadPhase phase,
            int processed = 0,
            int total = 0,
            int accountIndex = 0,
            int accountCount = 0,
            string accountName = null)
        {
            Phase = phase;
            // Negative inputs are clamped to zero, so callers and the text formatting never see a
            // negative count or index.
            Processed = Math.Max(0, processed);
            Total = Math.Max(0, total);
            AccountIndex = Math.Max(0, accountIndex);
            AccountCount = Math.Max(0, accountCount);
            AccountName = accountName;
        }

        public StoreLoadPhase Phase { get; }
        public int Processed { get; }
        public int Total { get; }
        public int AccountIndex { get; }
        public int AccountCount { get; }
        public string AccountName { get; }

        /// <summary>
        /// Whether there is a denominator to show, rather than an open-ended count.
        /// </summary>
        public bool HasDenominator
        {
            // A total of zero means the total is unknown, not that there is nothing to do.
            get { return Total > 0; }
        }
    }
}
