using System;

namespace MyPA.Planning
{
    /// <summary>
    /// The planner's own running clock.
    /// </summary>
    /// <remarks>
    /// Time reported by the sleep source while the clock runs is not counted.
    /// Starting again zeroes it.
    /// </remarks>
    public sealed class WorkClock
    {
        private readonly Func<TimeSpan> _totalSlept;
        private DateTime? _runningSince;
        private TimeSpan _banked;
        private TimeSpan _sleptAtStretchStart;

        public WorkClock(Func<TimeSpan> totalSlept = null)
        {
            // Without a sleep source nothing is ever deducted.
            _totalSlept = totalSlept ?? (() => TimeSpan.Zero);
        }

        public bool IsRunning => _runningSince.HasValue;

        /// <summary>Start fresh at zero.</summary>
        public void Start(DateTime now)
        {
            _banked = TimeSpan.Zero;
            _runningSince = now;
            // The sleep total is recorded at each start or resume; only sleep reported after that
            // point is deducted from the stretch.
            _sleptAtStretchStart = _totalSlept();
        }

        public void Pause(DateTime now)
        {
            if (!_runningSince.HasValue) return;
            // Time is banked at pause, so later sleep reports do not change paused time.
            _banked += CurrentStretch(now);
            _runningSince = null;
        }

        public void Resume(DateTime now)
        {
            // Resuming a running clock is ignored, so the current stretch's start and sleep
            // baseline are not lost.
            if (_runningSince.HasValue) return;
            _runningSince = now;
            _sleptAtStretchStart = _totalSlept();
        }

        public TimeSpan Elapsed(DateTime now) => _banked + CurrentStretch(now);

        /// <summary>Whole minutes, rounded — what a ledger entry carries.</summary>
        public int Minutes(DateTime now)
            => Math.Max(0, (int)Math.Round(Elapsed(now).TotalMinutes));

        /// <summary>Moves the start of the running stretch by
        /// <paramref name="shift"/>.</summary>
        public void Shift(TimeSpan shift)
        {
            // Only the running stretch moves; banked time is unaffected, and a paused clock
            // ignores the shift.
            if (_runningSince.HasValue) _runningSince = _runningSince.Value + shift;
        }

        /// <summary>Stops the clock and clears everything it held.</summary>
        public void Reset()
        {
            _runningSince = null;
            _banked = TimeSpan.Zero;
            _sleptAtStretchStart = TimeSpan.Zero;
        }

        private TimeSpan CurrentStretch(DateTime now)
        {
            if (!_runningSince.HasValue) return TimeSpan.Zero;
            var asleepNow = _totalSlept() - _sleptAtStretchStart;
            // A sleep total that falls below its baseline deducts nothing instead of adding time.
            if (asleepNow < TimeSpan.Zero) asleepNow = TimeSpan.Zero;
            var stretch = now - _runningSince.Value - asleepNow;
            return stretch > TimeSpan.Zero ? stretch : TimeSpan.Zero;
        }
    }
}
