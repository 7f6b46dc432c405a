using System;

namespace MyPA.Planning
{
    /// <summary>
    /// Detects that the machine has been asleep by watching for a timer tick that
    /// arrives far later than it should.
    ///
    /// A sleeping PC sends no timer messages, so a watch that ticks every 30 seconds
    /// can tell the difference between "the timer is slightly late" (ordinary) and
    /// "two hours passed with nothing in between" (the machine was asleep).
    ///
    /// Threshold semantics: we declare a sleep whenever the gap since the last tick
    /// reaches _threshold (default 10x the expected interval, never less than 2x).
    /// A gap that large is well beyond ordinary timer jitter or a loaded UI thread.
    /// </summary>
    public sealed class SleepDetector
    {
        public const int DefaultThresholdBeats = 10;

        private readonly TimeSpan _expectedInterval;
        private readonly TimeSpan _threshold;
        private readonly object _gate = new object();
        /// <summary>
        /// DateTime.MinValue marks "no reference yet"; Tick, Shift and Restart all test for it
        /// rather than for a real time.
        /// </summary>
        private DateTime _lastTick = DateTime.MinValue;
        private TimeSpan _totalMissed = TimeSpan.Zero;

        public SleepDetector(TimeSpan expectedInterval, int thresholdBeats = DefaultThresholdBeats)
        {
            if (expectedInterval <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("expectedInterval");
            }
            _expectedInterval = expectedInterval;
            // Math.Max(2, ...) keeps the threshold at two intervals or more, so a zero or negative
            // beat count cannot make every tick look like a sleep. With a 30 s interval and the
            // default 10, a sleep needs a gap of 5 minutes.
            _threshold = TimeSpan.FromTicks(
                expectedInterval.Ticks * Math.Max(2, thresholdBeats));
        }

        public TimeSpan TotalMissed
        {
            get { lock (_gate) { return _totalMissed; } }
        }

        /// <summary>
        /// Record a tick. Returns the length of the sleep if one just ended, else null.
        /// The first call always returns null: there is no earlier reference point.
        /// </summary>
        public TimeSpan? Tick(DateTime now)
        {
            lock (_gate)
            {
                DateTime previous = _lastTick;
                // The reference moves to now before any early return, so every tick is measured
                // only from the one just before it.
                _lastTick = now;

                if (previous == DateTime.MinValue)
                {
                    return null;
                }

                TimeSpan gap = now - previous;
                if (gap < _threshold)
                {
                    return null;
                }

                // One expected interval of the gap is ordinary waiting, so only the rest counts as
                // missed: a 2-hour gap at a 30 s interval reports 1 h 59 m 30 s.
                TimeSpan missed = gap - _expectedInterval;
                // The threshold is at least twice the interval, so this clamp only matters if the
                // clock runs backwards.
                if (missed < TimeSpan.Zero)
                {
                    missed = TimeSpan.Zero;
                }

                _totalMissed += missed;
                return missed;
            }
        }

        /// <summary>
        /// Shift the reference point forward after we have accounted for a sleep, so
        /// the next tick does not report the same gap again.
        /// </summary>
        public void Shift(TimeSpan shift)
        {
            lock (_gate)
            {
                // Shifting the marker leaves it at MinValue, so a shift before the first tick
                // cannot invent a reference point.
                if (_lastTick != DateTime.MinValue)
                {
                    _lastTick += shift;
                }
            }
        }

        /// <summary>
        /// Forget the reference point. Used after a planning pass, when the gap since
        /// the last tick measured planning time, not sleep.
        /// </summary>
        public void Restart()
        {
            lock (_gate)
            {
                _lastTick = DateTime.MinValue;
            }
        }
    }
}
