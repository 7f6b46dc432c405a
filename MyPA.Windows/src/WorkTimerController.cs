using System;
using System.Runtime.InteropServices;
using System.Windows;
using MyPA.Planning;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    /// <summary>
    /// One shared, app-wide timer worker.
    /// </summary>
    public static class WorkTimerController
    {
        /// <summary>
        /// Non-null exactly while a timing is running; every other field below is only meaningful
        /// while it is set, and all of them are read and written under _lock.
        /// </summary>
        private static TaskTimerWindow _timerWindow;
        private static string _currentItemId;
        private static TimerOrigin _origin;
        private static string _currentTitle;
        /// <summary>
        /// Guards the timer fields only. Window calls and event raising happen outside it, so a
        /// handler that calls back in cannot deadlock.
        /// </summary>
        private static readonly object _lock = new object();

        // Accrues the minutes actually worked, leaving out the time the machine slept.
        private static readonly WorkClock _clock = new WorkClock(() => SystemResume.TotalSlept);

        public static event EventHandler<WorkTimerStateChangedEventArgs> TimerStateChanged;

        public static bool IsTimerRunning
        {
            get
            {
                lock (_lock)
                {
                    return _timerWindow != null;
                }
            }
        }

        public static string CurrentOutlookItemId
        {
            get
            {
                lock (_lock)
                {
                    return _currentItemId;
                }
            }
        }

        /// <summary>
        /// Title of the task the running timer belongs to, or null when nothing is being timed.
        /// </summary>
        public static string CurrentTitle
        {
            get
            {
                lock (_lock)
                {
                    return _timerWindow != null ? _currentTitle : null;
                }
            }
        }

        /// <summary>
        /// Minutes of work so far on the timing, with any pauses since it started taken out.
        /// </summary>
        public static int WorkedMinutes => _clock.Minutes(DateTime.Now);

        /// <summary>
        /// Only one timer at a time: a second start returns false without touching the running one.
        /// A null item is refused too, because the entry id is what ties the later completion
        /// prompt to the task.
        /// </summary>
        public static bool TryStartTimer((TimeSpan time, string title, object outlookItem) taskInfo, Window owner = null,
            TimerOrigin origin = TimerOrigin.Outlook)
        {
            if (taskInfo.outlookItem == null)
            {
                return false;
            }

            // Read before taking the lock, since reading EntryID is a COM call that may be slow or
            // throw; an id that can't be read becomes null.
            string outlookItemId = GetEntryId(taskInfo.outlookItem);

            lock (_lock)
            {
                if (_timerWindow != null)
                {
                    return false;
                }

                _timerWindow = new TaskTimerWindow(taskInfo.time, taskInfo.title, taskInfo.outlookItem);
                _timerWindow.Closed += TimerWindow_Closed;
                _timerWindow.PausedChanged += TimerWindow_PausedChanged;
                // The window is shown before the clock starts, so the accrual begins from the
                // moment the timer is visible.
                _timerWindow.Show();
                _clock.Start(DateTime.Now);
                _currentItemId = outlookItemId;
                _currentTitle = taskInfo.title;
                // Without an owner window the prompt always goes through the Outlook path,
                // whatever origin was passed.
                _origin = owner == null ? TimerOrigin.Outlook : origin;
                // These subscriptions last only while a timer runs; TimerWindow_Closed removes
                // them again, so a later start does not subscribe twice.
                SystemResume.Suspending += OnMachineSuspending;
                SystemResume.Resumed += OnMachineResumed;
                ReplanCoordinator.LocalClockShifted += OnLocalClockShifted;
            }

            // Raised outside the lock so listeners may query the controller.
            OnTimerStateChanged(true, outlookItemId, false);
            return true;
        }

        /// <summary>
        /// Requests the stop through the window, whose own close path then asks about the minutes.
        /// The call is marshalled onto the window's dispatcher when made from another thread.
        /// </summary>
        public static void StopTimer()
        {
            TaskTimerWindow timerWindow;

            lock (_lock)
            {
                timerWindow = _timerWindow;
            }

            if (timerWindow == null)
            {
                return;
            }

            if (timerWindow.Dispatcher.CheckAccess())
            {
                timerWindow.StopWork();
            }
            else
            {
                timerWindow.Dispatcher.BeginInvoke(new Action(timerWindow.StopWork));
            }
        }

        /// <summary>
        /// Entry ids are compared ignoring case; a null or empty id never matches.
        /// </summary>
        public static bool IsTimerRunningFor(string outlookItemId)
        {
            if (string.IsNullOrEmpty(outlookItemId))
            {
                return false;
            }

            lock (_lock)
            {
                return _timerWindow != null &&
                       string.Equals(_currentItemId, outlookItemId, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Stop the running timer as a precursor to completing its task. No-op when nothing is running.
        /// </summary>
        public static void CompleteTimer()
        {
            TaskTimerWindow timerWindow;

            lock (_lock)
            {
                timerWindow = _timerWindow;
            }

            timerWindow?.CompleteWork();
        }

        /// <summary>
        /// Close the running timer's window. No-op when nothing is running. When
        /// <paramref name="outlookItemId"/> is given, only for that task; when null, whatever is running.
        /// </summary>
        public static void CloseTimerForCompletedTask(string outlookItemId = null)
        {
            TaskTimerWindow current;

            lock (_lock)
            {
                if (_timerWindow == null)
                {
                    return;
                }

                // A null or empty id closes whatever is running; any other id must match the
                // running task, or nothing happens.
                if (!string.IsNullOrEmpty(outlookItemId) &&
                    !string.Equals(_currentItemId, outlookItemId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                current = _timerWindow;
            }

            // Never true, since the lock already returned on null; kept only as a guard after
            // leaving the lock.
            if (current == null)
            {
                return;
            }

            if (current.Dispatcher.CheckAccess())
            {
                current.Close();
            }
            else
            {
                current.Dispatcher.BeginInvoke(new Action(() => current.Close()));
            }
        }

        /// <summary>
        /// Minutes, rounded down, that the running timer measured for a task - but only when it is
        /// still running for this task - and then closes its timer.
        /// Returns null when nothing is timing the task.
        /// </summary>
        public static int? StopAndMeasure(string outlookItemId)
        {
            // The check and the measurement take the lock separately, so a timer closing in
            // between would still be measured.
            if (!IsTimerRunningFor(outlookItemId))
            {
                return null;
            }

            // Measured before closing, because the close handler resets the clock.
            int minutes = MeasureMinutes();
            CloseTimerForCompletedTask(outlookItemId);
            return minutes;
        }

        /// <summary>
        /// Minutes of work the running timer has measured, rounded down, with the time a pause
        /// since it started accounted for.
        /// </summary>
        private static int MeasureMinutes()
        {
            lock (_lock)
            {
                return _clock.Minutes(DateTime.Now);
            }
        }

        /// <summary>
        /// The timing paused or resumed: the accrual stops or starts then, so the minutes measured leave it out.
        /// </summary>
        private static void TimerWindow_PausedChanged(object sender, EventArgs e)
        {
            // The id check below uses the sender, so an event from a window that has already been
            // replaced is ignored.
            if (!(sender is TaskTimerWindow window))
            {
                return;
            }

            lock (_lock)
            {
                if (!ReferenceEquals(window, _timerWindow))
                {
                    return;
                }

                DateTime now = DateTime.Now;

                if (window.IsPaused)
                {
                    _clock.Pause(now);
                }
                else
                {
                    _clock.Resume(now);
                }
            }
        }

        /// <summary>
        /// Sleep is routed through the window's pause, so the window state and the clock stay in
        /// step by way of PausedChanged.
        /// </summary>
        private static void OnMachineSuspending(object sender, EventArgs e) => SetTimerPaused(true);

        private static void OnMachineResumed(object sender, EventArgs e) => SetTimerPaused(false);

        /// <summary>
        /// The wall clock was jumped: follow it, so a jump doesn't count as hours worked.
        /// </summary>
        private static void OnLocalClockShifted(TimeSpan shift)
        {
            lock (_lock)
            {
                _clock.Shift(shift);
            }
        }

        private static void SetTimerPaused(bool paused)
        {
            TaskTimerWindow window;

            lock (_lock)
            {
                window = _timerWindow;
            }

            window?.SetPaused(paused);
        }

        /// <summary>
        /// Runs however the window closes. Everything is taken out under the lock first, so a new
        /// timer can start while the prompt below is still open.
        /// </summary>
        private static void TimerWindow_Closed(object sender, EventArgs e)
        {
            TaskTimerWindow window;
            string itemId;
            object outlookItem;
            TimerOrigin origin;

            lock (_lock)
            {
                window = _timerWindow;
                _timerWindow = null;
                itemId = _currentItemId;
                _currentItemId = null;
                origin = _origin;
                _origin = TimerOrigin.Outlook;
                outlookItem = window?.OutlookItem;
            }

            if (window != null)
            {
                window.Closed -= TimerWindow_Closed;
                window.PausedChanged -= TimerWindow_PausedChanged;
            }

            // Unsubscribed even when window is null, so no handler outlives the timing.
            SystemResume.Suspending -= OnMachineSuspending;
            SystemResume.Resumed -= OnMachineResumed;
            ReplanCoordinator.LocalClockShifted -= OnLocalClockShifted;

            bool wasStopped = window != null && window.StoppedWork;
            bool completed = window != null && window.CompletedWork;

            // Measured before Reset; once reset, the clock would report zero.
            int stoppedMinutes = MeasureMinutes();

            lock (_lock)
            {
                _clock.Reset();
            }

            if (!wasStopped)
            {
                // Closed without the timer being stopped, so there is nothing to ask about.
                ReleaseOutlookItem(outlookItem);
                OnTimerStateChanged(false, itemId);
                return;
            }

            if (Planner.Singleton == null)
            {
                ReleaseOutlookItem(outlookItem);
                OnTimerStateChanged(false, itemId);
                return;
            }

            // Replanning waits while the question is up.
            ReplanCoordinator.BeginCompletionHold();

            try
            {
                // Announce before the dialog.
                OnTimerStateChanged(false, itemId);

                if (origin == TimerOrigin.DayPlan)
                {
                    AgendaWindowController.ShowCompletionForTask(itemId, stoppedMinutes, completed);
                }
                else if (origin == TimerOrigin.TaskBoard)
                {
                    AgendaWindowController.ShowCompletionOnBoard(itemId, stoppedMinutes, completed);
                }
                else if (!TaskCompletionWindow.Ask(itemId, stoppedMinutes, completed))
                {
                    // The task could not be found, so release the hold instead of asking.
                    ReplanCoordinator.EndCompletionHold();
                    Logger.LogError($"Could not find task {itemId} to ask about the work just stopped.", null);
                }
            }
            catch (Exception asked)
            {
                Logger.LogError($"Could not ask about the {stoppedMinutes} minute(s) just timed; the timer has been stopped anyway. {asked.Message}", null);
                ReplanCoordinator.EndCompletionHold();
                // The stopped state may be announced twice, if the exception came after the first
                // announcement; listeners must tolerate a repeat.
                OnTimerStateChanged(false, itemId);
            }
            finally
            {
                // The COM item is released on every path exactly once, after the prompt has used
                // the id.
                ReleaseOutlookItem(outlookItem);
            }
        }

        /// <param name="completed">The task's completion is pending: the banner reports the stop together with it.</param>
        private static void OnTimerStateChanged(bool isRunning, string outlookItemId, bool completed = false)
        {
            // The replanner hears about the change before any UI listener does.
            ReplanCoordinator.OnTaskTimerStateChanged(isRunning);

            TimerStateChanged?.Invoke(null, new WorkTimerStateChangedEventArgs(isRunning, outlookItemId, completed));
        }

        private static string GetEntryId(object outlookItem)
        {
            if (outlookItem == null)
            {
                return null;
            }

            try
            {
                if (outlookItem is Outlook.TaskItem taskItem)
                {
                    return taskItem.EntryID;
                }

                if (outlookItem is Outlook.MailItem mailItem)
                {
                    return mailItem.EntryID;
                }

                // Other item types are read late-bound; any failure yields a null id instead of an
                // exception.
                dynamic dyn = outlookItem;
                return dyn.EntryID;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Releases the reference the window held. The item must not be used after this.
        /// </summary>
        private static void ReleaseOutlookItem(object outlookItem)
        {
            if (outlookItem != null && Marshal.IsComObject(outlookItem))
            {
                Marshal.ReleaseComObject(outlookItem);
            }
        }
    }
}
