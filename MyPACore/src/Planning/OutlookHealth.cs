using System;
using System.Linq;
using System.Threading;

using MyPACore.Properties;

namespace MyPA.Planning
{
    /// <summary>
    /// Whether Outlook is currently usable.
    ///
    /// Driven by two kinds of report: whether the link to the server is up,
    /// and how the bounded calls made against Outlook turned out.
    ///
    /// - A call that is slow, abandoned or failed is a setback; enough of them
    ///   in a row turn Degraded into Offline, and retries back off.
    /// - A disconnect is always Offline, and work other than a probe is held
    ///   back until the link is reported back.
    /// </summary>
    /// <remarks>
    /// The decision rules are handed explicit values, so they are reachable by
    /// unit tests without a live Outlook session.
    /// </remarks>
    public sealed class OutlookHealth
    {
        /// <summary>
        /// A round trip at least this slow is treated as Outlook being slow.
        /// </summary>
        public static readonly TimeSpan DefaultSlowCall = TimeSpan.FromSeconds(20);

        /// <summary>A read at least this slow per item is treated as Outlook being slow.</summary>
        public static readonly TimeSpan DefaultSlowRead = TimeSpan.FromMilliseconds(250);

        /// <summary>A write at least this slow is treated as Outlook being slow.</summary>
        public static readonly TimeSpan DefaultSlowWrite = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Consecutive setbacks before Outlook is declared Offline rather than
        /// Degraded.
        /// </summary>
        public const int DefaultOfflineAfterConsecutiveSetbacks = 3;

        public static readonly TimeSpan DefaultBackoffBase = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan DefaultBackoffCeiling = TimeSpan.FromMinutes(10);

        private readonly object _gate = new object();
        private readonly TimeSpan _slowCall;
        private readonly TimeSpan _slowWrite;
        private readonly TimeSpan _slowRead;
        private readonly TimeSpan _backoffBase;
        private readonly TimeSpan _backoffCeiling;
        private readonly int _offlineAfter;
        private OutlookHealthState _state = OutlookHealthState.Online;
        private int _consecutiveSetbacks;
        private DateTime _retryNotBeforeUtc = DateTime.MinValue;
        private bool _outlookReportsOffline;
        private string _reason;

        public OutlookHealth(
            TimeSpan? slowCall = null,
            TimeSpan? backoffBase = null,
            TimeSpan? backoffCeiling = null,
            int offlineAfterConsecutiveSetbacks = DefaultOfflineAfterConsecutiveSetbacks,
            TimeSpan? slowWrite = null,
            TimeSpan? slowRead = null)
        {
            _slowCall = slowCall ?? DefaultSlowCall;
            _slowWrite = slowWrite ?? DefaultSlowWrite;
            _slowRead = slowRead ?? DefaultSlowRead;
            _backoffBase = backoffBase ?? DefaultBackoffBase;
            _backoffCeiling = backoffCeiling ?? DefaultBackoffCeiling;
            // A count below 1 is raised to 1, so the very first setback turns Offline.
            _offlineAfter = Math.Max(1, offlineAfterConsecutiveSetbacks);
        }

        public OutlookHealthState State
        {
            get { lock (_gate) return _state; }
        }

        /// <summary>True while nothing has failed recently.</summary>
        public bool IsHealthy => State == OutlookHealthState.Online;

        public string Reason
        {
            get { lock (_gate) return _reason; }
        }

        /// <summary>Load-shedding: not to be attempted again before this instant.</summary>
        public DateTime RetryNotBeforeUtc
        {
            get { lock (_gate) return _retryNotBeforeUtc; }
        }

        /// <summary>
        /// Whether new work of this kind may be STARTED.
        ///
        /// Local work always may, and so may anything while Online. Otherwise
        /// work waits for the retry time, and anything but a probe is held back
        /// entirely while Outlook reports itself offline.
        /// </summary>
        public bool MayStart(OutlookWorkKind kind, DateTime nowUtc)
        {
            if (kind == OutlookWorkKind.Local)
                return true;

            lock (_gate)
            {
                // While Online everything may start, even if the retry time still lies ahead.
                if (_state == OutlookHealthState.Online)
                    return true;

                bool windowOpen = nowUtc >= _retryNotBeforeUtc;

                // A probe ignores the offline report so it can find out whether the link is back.
                if (kind == OutlookWorkKind.Probe)
                    return windowOpen;

                // Work that needs a working Outlook waits for a working one.
                if (_outlookReportsOffline)
                    return false;

                return windowOpen;
            }
        }

        /// <summary>
        /// The link to the server, which Outlook reports directly.
        /// </summary>
        public void RecordConnectionState(bool connected, DateTime nowUtc)
        {
            using (WatchForChange())
            {
                // Recorded before the state change so Clear keeps Offline until the link is
                // reported back.
                _outlookReportsOffline = !connected;

                if (!connected)
                {
                    _state = OutlookHealthState.Offline;
                    _reason = "Outlook is offline.";
                    // A disconnect does not add to the setback count, so its delay comes from the
                    // count already held: the base if none.
                    ScheduleRetry(nowUtc);
                    return;
                }

                // Reconnected: not healthy yet, but no longer broken either. The
                // first call that comes back proves it and clears the state.
                if (_state == OutlookHealthState.Offline)
                {
                    _state = OutlookHealthState.Degraded;
                    _reason = "Outlook has reconnected; catching up.";
                }
            }
        }

        /// <summary>
        /// A bounded call that completed. A slow one counts as a setback;
        /// otherwise it clears any setback.
        /// </summary>
        public void RecordCompleted(TimeSpan duration, DateTime nowUtc)
        {
            using (WatchForChange())
            {
                if (duration >= _slowCall)
                {
                    Setback(string.Format("Outlook is responding slowly ({0}s).", (int)duration.TotalSeconds), nowUtc);
                    return;
                }

                // A fast call resets the count and retry time even if earlier setbacks had made
                // the state Offline.
                Clear();
            }
        }

        /// <summary>
        /// A bounded call that was answered. Clears any setback, however long
        /// it took.
        /// </summary>
        public void RecordAnswered(DateTime nowUtc)
        {
            using (WatchForChange())
            {
                Clear();
            }
        }

        private void Clear()
        {
            _consecutiveSetbacks = 0;
            _retryNotBeforeUtc = DateTime.MinValue;
            _reason = null;
            // Clearing never reaches Online while Outlook reports itself disconnected.
            _state = _outlookReportsOffline ? OutlookHealthState.Offline : OutlookHealthState.Online;
        }

        /// <summary>The cost of one write of the named kind. A slow one counts as a setback.</summary>
        public void RecordWriteCost(string what, TimeSpan perWrite, DateTime nowUtc)
        {
            using (WatchForChange())
            {
                if (perWrite >= _slowWrite)
                {
                    Setback(string.Format("Outlook is writing slowly ({0:0.#}s per {1} write).", perWrite.TotalSeconds, what), nowUtc);
                    return;
                }

                Clear();
            }
        }

        /// <summary>The cost of reading one item. A slow one counts as a setback.</summary>
        public void RecordReadCost(TimeSpan perItem, DateTime nowUtc)
        {
            using (WatchForChange())
            {
                if (perItem >= _slowRead)
                {
                    Setback(string.Format("Outlook is reading slowly ({0:0}ms per item).", perItem.TotalMilliseconds), nowUtc);
                    return;
                }

                Clear();
            }
        }

        /// <summary>A bounded call was ABANDONED — it did not return in time.</summary>
        public void RecordAbandoned(DateTime nowUtc)
        {
            using (WatchForChange())
            {
                Setback("Outlook is not responding.", nowUtc);
            }
        }

        /// <summary>A bounded call THREW.</summary>
        public void RecordFailed(string message, DateTime nowUtc)
        {
            using (WatchForChange())
            {
                Setback(string.IsNullOrWhiteSpace(message)
                    ? "Outlook returned an error."
                    : "Outlook returned an error: " + message, nowUtc);
            }
        }

        /// <summary>
        /// The monitor is LOCKED while this is in use, not merely read under
        /// the gate.
        ///
        /// Disposing decides whether the state or reason changed, still under
        /// the lock, then releases it and raises <see cref="Changed"/> outside it.
        /// </summary>
        private ChangeWatch WatchForChange()
        {
            // The monitor is held from here until ChangeWatch.Dispose, so each Record method runs
            // wholly under the gate.
            Monitor.Enter(_gate);
            return new ChangeWatch(this, _state, _reason);
        }

        public event EventHandler Changed;

        private sealed class ChangeWatch : IDisposable
        {
            private readonly OutlookHealth _owner;
            private readonly OutlookHealthState _state;
            private readonly string _reason;

            public ChangeWatch(OutlookHealth owner, OutlookHealthState state, string reason)
            {
                _owner = owner;
                _state = state;
                _reason = reason;
            }

            public void Dispose()
            {
                // Compared before releasing the lock so the snapshot and the current values are
                // read consistently.
                bool changed = _owner._state != _state
                               || !string.Equals(_owner._reason, _reason, StringComparison.Ordinal);

                Monitor.Exit(_owner._gate);

                if (!changed)
                    return;

                // Raised outside the lock so handlers can read State without deadlock; any handler
                // exception is swallowed.
                try { _owner.Changed?.Invoke(_owner, EventArgs.Empty); } catch { }
            }
        }

        private void Setback(string reason, DateTime nowUtc)
        {
            _consecutiveSetbacks++;
            _reason = reason;
            // With the default of 3, the first two setbacks in a row give Degraded and the third
            // gives Offline.
            _state = _consecutiveSetbacks >= _offlineAfter
                ? OutlookHealthState.Offline
                : OutlookHealthState.Degraded;

            ScheduleRetry(nowUtc);
        }

        private void ScheduleRetry(DateTime nowUtc)
        {
            // Doubling, with a ceiling: a link that stays down is probed ever
            // less often rather than at a fixed rate.
            long ticks = _backoffBase.Ticks;
            // With a 30s base and 10min ceiling: setbacks 1,2,3,4,5,6 wait 30s,60s,2m,4m,8m,10m
            // (16m capped).
            for (int i = 1; i < _consecutiveSetbacks && ticks < _backoffCeiling.Ticks; i++)
                ticks *= 2;

            // A non-positive base, or an overflow to a negative value, falls back to the ceiling.
            if (ticks > _backoffCeiling.Ticks || ticks <= 0)
                ticks = _backoffCeiling.Ticks;

            _retryNotBeforeUtc = nowUtc + TimeSpan.FromTicks(ticks);
        }
    }
}
