using System;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;
using MyPA.Planning;

namespace MyPA
{
    /// <summary>
    /// Tracks the machine sleeping and waking, and the machine's time zone changing.
    ///
    /// A heartbeat that arrives much later than expected shows that the machine was
    /// away; Windows' power and time notifications are followed as well.
    ///
    /// The machine's zone is followed; the home zone is left as the owner set it.
    /// </summary>
    public static class SystemResume
    {
        private static readonly object _gate = new object();

        private static SleepDetector _detector;
        private static PowerModeChangedEventHandler _powerHandler;
        private static EventHandler _timeHandler;
        /// <summary>
        /// The key pairs the zone's id with its base offset, so a change to either one counts as a
        /// move; only the id part is ever shown in the log.
        /// </summary>
        private static string _zone = TimeZoneInfo.Local.Id + "|" + TimeZoneInfo.Local.BaseUtcOffset;
        /// <summary>
        /// Only ever increased through Interlocked, so Generation can be read without taking the
        /// gate.
        /// </summary>
        private static long _generation;
        /// <summary>
        /// 1 once this wake's Resumed is raised, by Windows or the heartbeat, so the other does not
        /// raise it again; a suspend or a heartbeat with no gap sets it back to 0.
        /// </summary>
        private static int _wakeRaised;

        /// <summary>Raised when the machine's time zone changes.</summary>
        public static event EventHandler TimeZoneChanged;

        /// <summary>
        /// Raised once per wake, whether Windows reported it or the heartbeat noticed the gap.
        /// </summary>
        public static event EventHandler Resumed;

        /// <summary>
        /// Raised when Windows reports that the machine is going to sleep.
        /// </summary>
        public static event EventHandler Suspending;

        /// <summary>
        /// Goes up by one at every wake, so a caller can tell whether one happened
        /// since it last looked.
        /// </summary>
        public static long Generation => Interlocked.Read(ref _generation);

        /// <summary>
        /// How long the machine has been away in total.
        /// </summary>
        public static TimeSpan TotalSlept
        {
            get
            {
                lock (_gate)
                {
                    return _detector?.TotalMissed ?? TimeSpan.Zero;
                }
            }
        }

        /// <summary>
        /// Compares for inequality rather than order, so any number of wakes since the value was
        /// taken reads as true.
        /// </summary>
        public static bool HappenedSince(long generation) => Generation != generation;

        public static void Start(TimeSpan heartbeat)
        {
            lock (_gate)
            {
                // Stop takes the same gate again; Monitor locks are re-entrant, so calling it here
                // under the gate does not deadlock.
                Stop();

                // A fresh detector is made on every start, so TotalSlept counts only from the
                // latest Start.
                _detector = new SleepDetector(heartbeat, 10);

                try
                {
                    _powerHandler = OnPowerModeChanged;
                    SystemEvents.PowerModeChanged += _powerHandler;

                    // The handler is stored so that Stop can later remove exactly this delegate;
                    // an inline lambda could not be unsubscribed.
                    _timeHandler = (s, e) => FollowTimeZone("Windows changed the time");
                    SystemEvents.TimeChanged += _timeHandler;
                }
                catch (Exception ex)
                {
                    // Not having the event is not fatal - the heartbeat's own gap test
                    // catches the clock actually moving, just not the zone.
                    _powerHandler = null;
                    Logger.LogError("Could not subscribe to power notifications.", ex);
                }
            }
        }

        public static void Stop()
        {
            lock (_gate)
            {
                // Only the power handler is checked here, so if the catch in Start cleared it, the
                // time handler stays subscribed.
                if (_powerHandler != null)
                {
                    try
                    {
                        SystemEvents.PowerModeChanged -= _powerHandler;
                        if (_timeHandler != null)
                        {
                            SystemEvents.TimeChanged -= _timeHandler;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogVerbose("Could not unsubscribe from power notifications: " + ex.Message);
                    }
                    _powerHandler = null;
                }

                _detector = null;
            }
        }

        /// <summary>
        /// Called from the heartbeat. Returns the missed time if the clock just jumped,
        /// so the caller can say what happened rather than just doing it.
        /// </summary>
        public static TimeSpan? NoteHeartbeat(DateTime now)
        {
            // The detector is read under the gate, but Tick runs outside it, so a slow tick or the
            // Resumed handlers never hold the gate.
            SleepDetector detector;
            lock (_gate)
            {
                detector = _detector;
            }

            // A null detector (before Start or after Stop) and a tick that finds no gap both give
            // null here.
            var missed = detector?.Tick(now);
            if (missed == null)
            {
                Interlocked.Exchange(ref _wakeRaised, 0);
                return null;
            }

            Logger.LogInfo("The machine was away for about " + FormatGap(missed.Value) + "; catching up.");
            if (Interlocked.Exchange(ref _wakeRaised, 1) == 0) RaiseResumed();
            return missed;
        }

        /// <summary>
        /// For when the add-in itself moved the clock, so the next heartbeat does not
        /// mistake the shift for a nap.
        /// </summary>
        public static void ShiftHeartbeat(TimeSpan shift)
        {
            lock (_gate)
            {
                _detector?.Shift(shift);
            }
        }

        /// <summary>
        /// Called when something woke the loop for its own reasons, so a quiet stretch
        /// before it is not mistaken for a nap.
        /// </summary>
        public static void RestartHeartbeat()
        {
            lock (_gate)
            {
                _detector?.Restart();
            }
        }

        /// <summary>
        /// Checks whether the machine's time zone has changed and, if so, records it and
        /// raises <see cref="TimeZoneChanged"/>. The home zone is not touched.
        /// </summary>
        public static void FollowTimeZone(string why)
        {
            try
            {
                // Both caches are cleared first; otherwise TimeZoneInfo.Local keeps returning the
                // zone that was read before the change.
                TimeZoneInfo.ClearCachedData();
                CultureInfo.CurrentCulture.ClearCachedData();

                var now = TimeZoneInfo.Local.Id + "|" + TimeZoneInfo.Local.BaseUtcOffset;
                string previous;
                lock (_gate)
                {
                    previous = _zone;
                    // The compare and the store happen under one lock, so two callers that see the
                    // same change raise the event only once.
                    if (now == previous)
                    {
                        return;
                    }
                    _zone = now;
                }

                Logger.LogInfo(
                    "The time zone is now " + TimeZoneInfo.Local.Id
                    + " (" + why + "); it was " + previous.Split('|')[0]
                    + ". Home is " + HomeTime.HomeZone.Id + ".");

                // The event is raised outside the gate, so its handlers may call back into this
                // class without deadlocking.
                TimeZoneChanged?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not follow a change of time zone.", ex);
            }
        }

        private static void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // The suspend path returns early, so it never bumps Generation and never raises
            // Resumed.
            if (e?.Mode == PowerModes.Suspend)
            {
                Logger.LogInfo("Windows reported the machine going to sleep.");
                Interlocked.Exchange(ref _wakeRaised, 0);
                try
                {
                    Suspending?.Invoke(null, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    Logger.LogError("A suspend handler threw.", ex);
                }
                return;
            }

            if (e?.Mode != PowerModes.Resume)
            {
                return;
            }

            Logger.LogInfo("Windows reported a resume.");

            // The zone is checked before Resumed is raised, so resume handlers already see the new
            // local zone.
            FollowTimeZone("the machine resumed");
            if (Interlocked.Exchange(ref _wakeRaised, 1) == 0) RaiseResumed();
        }

        private static void RaiseResumed()
        {
            // Generation goes up before the handlers run, so a handler that reads it already sees
            // the new value.
            Interlocked.Increment(ref _generation);
            try
            {
                Resumed?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogError("A resume handler threw.", ex);
            }
        }

        /// <summary>
        /// The units follow the size of the gap: 45 seconds gives "45s", 90 minutes gives "90
        /// minute(s)" is wrong and gives "1.5 hour(s)", and 40 minutes gives "40 minute(s)".
        /// </summary>
        private static string FormatGap(TimeSpan gap)
        {
            if (gap.TotalMinutes < 1)
            {
                return string.Format("{0:0}s", gap.TotalSeconds);
            }
            if (gap.TotalHours < 1)
            {
                return string.Format("{0:0} minute(s)", gap.TotalMinutes);
            }
            return string.Format("{0:0.#} hour(s)", gap.TotalHours);
        }
    }
}
