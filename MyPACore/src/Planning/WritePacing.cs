using System;
using System.Collections.Generic;
using System.Threading;

namespace MyPA.Planning
{
    /// <summary>
    /// Paces the drain's writes so Outlook stays usable while they land: each pass has a time
    /// allowance, sizes its batch from what one write of its kind cost last time, and after every
    /// write stands back for a share of what that write took, leaving Outlook to the user.
    /// </summary>
    public sealed class WritePacing
    {
        private readonly object _gate = new object();

        /// <summary>The last measured cost of one write, by kind; kept to size later batches.</summary>
        private readonly Dictionary<string, double> _costMs = new Dictionary<string, double>(StringComparer.Ordinal);

        /// <summary>Costs measured since health last took them, by kind.</summary>
        private readonly Dictionary<string, double> _recentMs = new Dictionary<string, double>(StringComparer.Ordinal);

        /// <summary>How long one pass may spend writing before it leaves the rest for the next.</summary>
        public TimeSpan PassAllowance { get; set; } = TimeSpan.FromSeconds(2);

        /// <summary>The share of each write's cost the pass stands back for afterwards.</summary>
        public double RestShare { get; set; } = 0.25;

        /// <summary>The longest a pass stands back after one write.</summary>
        public TimeSpan LongestRest { get; set; } = TimeSpan.FromMilliseconds(250);

        public WritePass StartPass(string kind) => new WritePass(this, kind ?? string.Empty);

        /// <summary>
        /// The average cost of one write of <paramref name="kind"/> in the passes since this was
        /// last asked, handed over once; false when none of that kind ran.
        /// </summary>
        public bool TakeRecentCostMs(string kind, out double ms)
        {
            lock (_gate)
            {
                if (kind != null && _recentMs.TryGetValue(kind, out ms))
                {
                    _recentMs.Remove(kind);
                    return true;
                }
                ms = 0;
                return false;
            }
        }

        internal double LastCostMs(string kind)
        {
            lock (_gate) return _costMs.TryGetValue(kind, out var ms) ? ms : 0;
        }

        internal void Record(string kind, double msPerWrite)
        {
            lock (_gate)
            {
                _costMs[kind] = msPerWrite;
                _recentMs[kind] = msPerWrite;
            }
        }

        internal static void Rest(TimeSpan length) => Thread.Sleep(length);
    }

    /// <summary>
    /// One pass of writes of one kind, timed against its pacing's allowance.
    /// </summary>
    public sealed class WritePass
    {
        private readonly WritePacing _pacing;
        private readonly string _kind;
        private int _writes;
        private TimeSpan _writing;

        internal WritePass(WritePacing pacing, string kind)
        {
            _pacing = pacing;
            _kind = kind;
        }

        /// <summary>The time spent writing so far, standing back included.</summary>
        public TimeSpan Used => _writing + Rested;

        /// <summary>The time stood back for the user so far.</summary>
        public TimeSpan Rested { get; private set; }

        /// <summary>The pass has used its allowance.</summary>
        public bool Spent => Used >= _pacing.PassAllowance;

        /// <summary>
        /// How many writes to take, at most <paramref name="max"/>: as many as fit the allowance
        /// at what one cost last time, and never fewer than one so every pass moves on.
        /// </summary>
        public int BatchSize(int max)
        {
            if (max <= 0) return 0;
            double cost = _pacing.LastCostMs(_kind) * (1 + _pacing.RestShare);
            if (cost <= 0) return max;
            int fit = (int)(_pacing.PassAllowance.TotalMilliseconds / cost);
            return Math.Max(1, Math.Min(max, fit));
        }

        /// <summary>One write took <paramref name="elapsed"/>; stands back for its share.</summary>
        public void Wrote(TimeSpan elapsed)
        {
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            _writes++;
            _writing += elapsed;
            _pacing.Record(_kind, _writing.TotalMilliseconds / _writes);

            var rest = TimeSpan.FromTicks((long)(elapsed.Ticks * _pacing.RestShare));
            if (rest > _pacing.LongestRest) rest = _pacing.LongestRest;
            if (rest <= TimeSpan.Zero) return;
            WritePacing.Rest(rest);
            Rested += rest;
        }
    }
}
