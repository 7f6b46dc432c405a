using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using MyPA.Planning;

namespace MyPA
{
    public static partial class ReplanCoordinator
    {
        /// <summary>
        /// Whether a replan is permitted right now: a licensed user always may, and an offline
        /// planner may plan without a licence check.
        /// </summary>
        internal static bool MayPlan
        {
            get
            {
                if (MyPA.Licensing.LicenseManager.CanUseReplan)
                {
                    return true;
                }

                Planner planner = Planner.Singleton;
                return planner != null && planner.IsOffline;
            }
        }

        /// <summary>
        /// How well Outlook is being served. Every change of state is logged once and reported
        /// through <see cref="HealthChanged"/>.
        /// </summary>
        private static OutlookHealth CreateHealth()
        {
            OutlookHealth health = new OutlookHealth(null, null, null, 3);
            health.Changed += delegate
            {
                OutlookHealthState state = health.State;
                OutlookHealthState before = _lastAnnouncedHealth;
                _lastAnnouncedHealth = state;
                if (state != before)
                {
                    string line = $"Outlook health: {before} -> {state}"
                        + (health.Reason == null ? "." : $" ({health.Reason})");
                    if (state == OutlookHealthState.Online)
                    {
                        Logger.LogInfo(line);
                    }
                    else
                    {
                        Logger.LogWarning(line, null);
                    }
                }

                RaiseHealthChanged();
            };
            return health;
        }

        public static OutlookHealth Health { get; } = CreateHealth();

        private static OutlookHealthState _lastAnnouncedHealth = OutlookHealthState.Online;

        /// <summary>Raised when <see cref="Health"/> changes.</summary>
        public static event EventHandler HealthChanged;

        /// <summary>How long a caller waits for its Outlook work before giving up on it.</summary>
        public static TimeSpan WriteDeadline { get; set; } = TimeSpan.FromSeconds(90);

        /// <summary>
        /// How long the agenda's load may take. Receiving the appointments dwarfs everything else
        /// for a mail-heavy account, so the limit is long.
        /// </summary>
        public static TimeSpan StoreLoadDeadline { get; set; } = TimeSpan.FromMinutes(30);

        /// <summary>Central hub for coordinating both planning passes and Outlook write safety.</summary>
        private static readonly object _replanLock = new object();
        private static readonly object _delayedLock = new object();
        private static readonly object _suspensionLock = new object();
        private static bool _backgroundReplanningEnabled = true;

        private static ProgressWindow _progressWindow;
        private static bool _isReplanning;
        private static ReplanRequest _queuedReplanRequest;
        private static CancellationTokenSource _delayedReplanCts;
        private static ReplanRequest _delayedReplanRequest;
        private static int _replanSuspensionCount;
        private static DateTime? _firstSuspensionTimestamp;
        private static ReplanRequest _suspendedReplanRequest;
        private static bool _assumeReplanOnSuspensionEnd;
        // The cadence is iteratively ticked, ticks at a second
        private static readonly TimeSpan CadenceInterval = TimeSpan.FromSeconds(1);
        private static System.Threading.Timer _cadenceTimer;
        private static int _cadenceTickRunning;

        // Next due times per cadence job. These are next-runs rather than fixed series, so a
        // job that runs late reschedules from wherever it is later.
        private static DateTime _nextWriteDrain = DateTime.MinValue;
        private static DateTime _nextSyncSweep = DateTime.MinValue;
        private static DateTime _nextFullSweep = DateTime.MinValue;
        private static volatile bool _fullSweepRequested;

        // Folders a catch-up sweep still owes a scan. `_nextFullSweep` tells the sweep *when* to roam
        // the whole store; this tells it *where* the missed changes were. Each value is whether the
        // folder may have LOST tasks.
        private static readonly Dictionary<string, bool> _accountSweepsWanted =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static DateTime _nextInboxReconcile = DateTime.MinValue;
        private static DateTime _nextAutoReplanCheck = DateTime.MinValue;
        private static long _cadenceTicks;
        private static volatile bool _isDrainingWrites;
        private static volatile bool _isSweeping;
        private static int _drainTicksBlocked;
        private static volatile bool _syncSweepRequested;

        private static DateTime _lastEodRun = DateTime.MinValue;
        private static DateTime _lastExternalTaskSync = DateTime.MinValue;
        private static DateTime _lastMeetingTaskGeneration = DateTime.MinValue;
        private static bool _isExternalSyncRunning;
        private static bool _isGeneratingMeetingTasks;
        private static readonly object _externalSyncLock = new object();

        private static Microsoft.Office.Interop.Outlook.Application _outlookApplication;
        private static Action<MyPA.Licensing.LicenseStateSnapshot> _showUpdateReminderWindow;
        private static Action<MyPA.Licensing.LicenseStateSnapshot> _licenseStateObserved;

        private static readonly object _syncTrackingLock = new object();
        private static readonly List<Microsoft.Office.Interop.Outlook.SyncObject> _syncObjects =
            new List<Microsoft.Office.Interop.Outlook.SyncObject>();
        private static int _syncingAccountCount;

        private static bool _purchasePromptLastShownLoaded;
        private static DateTime _purchasePromptLastShownUtc = DateTime.MinValue;

        /// <summary>How long a burst waits for calm before the planner works it out.</summary>
        public static TimeSpan LocalChangeQuietPeriod { get; set; } = TimeSpan.FromMilliseconds(300);
        public static TimeSpan OutlookChangeQuietPeriod { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The longest a replanning burst may run on. Calm can always be waited for; the burst of
        /// changes cannot.
        /// </summary>
        public static TimeSpan ReplanBurstCeiling { get; set; } = TimeSpan.FromSeconds(2);

        /// <summary>
        /// How a scheduled replan is held before the toolbar is told one is due, measured from the
        /// burst beginning. The work waits for calm; the chip does not need to.
        /// </summary>
        public static TimeSpan ReplanPendingChipDelay { get; set; } = TimeSpan.FromMilliseconds(500);

        /// <summary>Cadence intervals for the checks the coordinator drives itself.</summary>
        public static TimeSpan WriteDrainInterval { get; set; } = TimeSpan.FromSeconds(3);
        public static TimeSpan SyncSweepInterval { get; set; } = TimeSpan.FromMinutes(5);
        public static TimeSpan InboxReconcileInterval { get; set; } = TimeSpan.FromMinutes(2);

        /// <summary>How often meeting tasks are generated from the calendar.</summary>
        public static TimeSpan MeetingTaskInterval { get; set; } = TimeSpan.FromHours(1);

        /// <summary>
        /// How long to wait after a folder change before scanning, so a burst of rewrites is read
        /// as one event instead of a scan storm.
        /// </summary>
        public static TimeSpan SyncSweepDebounce { get; set; } = TimeSpan.FromMilliseconds(400);

        /// <summary>How long a sweep may take before the next one is allowed to start.</summary>
        public static TimeSpan SweepDeadline { get; set; } = TimeSpan.FromSeconds(90);

        /// <summary>
        /// How soon a sweep that could not start is tried again. <see cref="SyncSweepInterval"/>
        /// bounds how stale the plan may ever be, whereas this is how long a thing is left stale
        /// when the sweep had to wait.
        /// </summary>
        public static TimeSpan SyncSweepRetry { get; set; } = TimeSpan.FromSeconds(1);
        private static readonly object _backgroundSyncLock = new object();
        private static readonly object _progressWindowGate = new object();
        private static int _backgroundSyncSuspensionCount;

        /// <summary>
        /// Whether quiet replans run at all. Switching it off drops any quiet replan waiting to run.
        /// </summary>
        public static bool BackgroundReplanningEnabled
        {
            get
            {
                return _backgroundReplanningEnabled;
            }
            set
            {
                _backgroundReplanningEnabled = value;
                if (!value)
                {
                    CancelPendingQuietReplan();
                }
            }
        }

        /// <summary>Checks the primary account when a request does not bring its own check.</summary>
        public static Func<bool> DefaultEnsurePrimaryAccountConfigured { get; set; }

        /// <summary>Supplies the agenda window, when there is one.</summary>
        public static Func<AgendaWindow> TaskBoardWindowProvider { get; set; }

        /// <summary>Shows the alerts when a request does not bring its own action.</summary>
        public static Action DefaultShowAlerts { get; set; }

        /// <summary>
        /// Brackets external Outlook mutations that must never be replanned over. Nestable, so an
        /// escalation may run inside an already-suspended external batch, and idempotent on
        /// Dispose.
        /// </summary>
        public static IDisposable SuspendBackgroundSync()
        {
            lock (_backgroundSyncLock)
            {
                _backgroundSyncSuspensionCount++;
            }

            return new BackgroundSyncSuspensionScope();
        }

        private static bool IsBackgroundSyncSuspended()
        {
            lock (_backgroundSyncLock)
            {
                return _backgroundSyncSuspensionCount > 0;
            }
        }

        /// <summary>Wraps a section where replanning would be unsafe or wasteful.</summary>
        public static IDisposable SuspendReplanning(bool assumeReplanOnSuspensionEnd = true)
        {
            lock (_suspensionLock)
            {
                _replanSuspensionCount++;
                // Only the outermost suspension sets the assume flag. Nested suspensions cannot
                // change what happens when the last one ends.
                if (_replanSuspensionCount == 1)
                {
                    // Record when the first suspension began
                    _firstSuspensionTimestamp = DateTime.UtcNow;
                    _assumeReplanOnSuspensionEnd = assumeReplanOnSuspensionEnd;
                }
            }

            return new ReplanSuspensionScope();
        }

        private static readonly object _completionHoldLock = new object();
        private static IDisposable _completionHold;

        /// <summary>
        /// Holds off every replan until <see cref="EndCompletionHold"/>, without asking a replan
        /// already running to stop. A held request replans once the hold lifts.
        /// </summary>
        public static void BeginCompletionHold()
        {
            lock (_completionHoldLock)
            {
                // A second Begin while a hold is active does nothing, so one End always releases
                // it.
                if (_completionHold != null)
                {
                    return;
                }

                // Not assume-on-end: the replan that brackets the completion saves, and once the
                // saves return, the writes behind them have returned too.
                _completionHold = SuspendReplanning(assumeReplanOnSuspensionEnd: false);
            }
        }

        public static void EndCompletionHold()
        {
            IDisposable hold;
            lock (_completionHoldLock)
            {
                // The hold is taken and cleared under the lock, so two concurrent Ends dispose it
                // at most once.
                hold = _completionHold;
                _completionHold = null;
            }

            // Disposed outside the lock. Ending the suspension may schedule a replan, and that
            // must not run while holding _completionHoldLock.
            hold?.Dispose();
        }

        /// <summary>
        /// Defers replans while a task timer is running, queueing one instead so the plan
        /// catches up once timing stops.
        /// </summary>
        private static readonly object _taskTimerLock = new object();
        private static bool _isTaskTimerRunning;
        private static ReplanRequest _taskTimerQueuedRequest;

        public static void OnTaskTimerStateChanged(bool isRunning)
        {
            ReplanRequest releaseRequest = null;
            lock (_taskTimerLock)
            {
                _isTaskTimerRunning = isRunning;
                // A request is replayed only when the timer stops. Starting or restarting a timer
                // leaves any queued request in place.
                if (!isRunning && _taskTimerQueuedRequest != null)
                {
                    releaseRequest = _taskTimerQueuedRequest;
                    _taskTimerQueuedRequest = null;
                }
            }

            if (releaseRequest != null)
            {
                // Start rather than RequestReplan: the request already passed the gates once, and
                // this also runs the remaining checks in RunReplan.
                Start(releaseRequest);
            }

            // Raised whether or not a request was released. The timer state alone changes what the
            // toolbar shows through CurrentPause.
            RaiseReplanPendingChanged();
        }

        private static void EndReplanSuspension()
        {
            ReplanRequest combinedRequest = null;
            bool assumeReplan = false;

            lock (_suspensionLock)
            {
                // Ending more suspensions than began is ignored. The count never goes below zero.
                if (_replanSuspensionCount == 0)
                {
                    return;
                }

                _replanSuspensionCount--;
                // Queued work is collected only when the last suspension ends. Inner scopes ending
                // change nothing else.
                if (_replanSuspensionCount == 0)
                {
                    // Last suspension ended
                    combinedRequest = _suspendedReplanRequest;
                    _suspendedReplanRequest = null;
                    _firstSuspensionTimestamp = null;
                    assumeReplan = _assumeReplanOnSuspensionEnd;
                    _assumeReplanOnSuspensionEnd = false;
                }
            }

            // A real queued request wins over the assumed one. It keeps the caller's flags and
            // visibility, and only one replan follows.
            if (combinedRequest != null)
            {
                // This is scheduled rather than started, so a burst of changes right after the
                // suspension still joins this replan.
                ScheduleDelayedReplan(LocalChangeQuietPeriod, combinedRequest);
                return;
            }

            // With assume-on-end and nothing queued, a quiet replan still follows. The suspended
            // work may have changed Outlook without raising a request.
            if (assumeReplan)
            {
                RequestQuietReplan(reason: "Changes applied during replanning suspension", delayOverride: LocalChangeQuietPeriod);
            }
        }


        private static bool TryQueueWhileSuspended(ReplanRequest request)
        {
            if (request == null)
            {
                return false;
            }

            bool queued = false;
            lock (_suspensionLock)
            {
                if (_replanSuspensionCount > 0)
                {
                    // Every request made during the suspension folds into one, which is replayed
                    // when the last suspension ends.
                    _suspendedReplanRequest = CombineRequests(_suspendedReplanRequest, request);
                    queued = true;
                }


            }
            if (queued)
            {
                // A quiet replan already waiting on its timer is dropped, not merged. The
                // suspended request replays after the suspension instead, and it would plan over
                // half-applied work if it ran now.
                CancelPendingQuietReplan();
            }
            return queued;
        }

        /// <summary>
        /// Holds a replan back while a task timer runs, queueing it instead.
        /// <see cref="OnTaskTimerStateChanged"/> replays it the moment timing stops, so the change
        /// still takes effect without ending a task that is still running.
        /// </summary>
        private static bool TryDeferForTaskTimer(ReplanRequest request)
        {
            if (request == null)
            {
                return false;
            }

            bool deferred = false;
            lock (_taskTimerLock)
            {
                if (_isTaskTimerRunning)
                {
                    // Requests made during one timing session merge into one, so stopping the
                    // timer costs a single replan.
                    _taskTimerQueuedRequest = CombineRequests(_taskTimerQueuedRequest, request);
                    deferred = true;
                }
            }

            if (deferred)
            {
                Logger.LogInfo("Replan request delayed because a task timer is active.");
            }

            return deferred;
        }


        private static DateTime? _burstStarted;
        private static DateTime? _burstDeadline;

        public static bool IsReplanPending
        {
            get
            {
                lock (_delayedLock)
                {
                    if (_delayedReplanRequest == null)
                    {
                        return false;
                    }

                    // A request left over without a burst start is reported pending at once.
                    if (_burstStarted == null)
                    {
                        return true;
                    }

                    // The chip waits a little so a burst of edits does not flicker the toolbar.
                    return DateTime.UtcNow - _burstStarted.Value >= ReplanPendingChipDelay;
                }
            }
        }

        private static bool HasScheduledReplan
        {
            get
            {
                lock (_delayedLock)
                {
                    return _delayedReplanRequest != null;
                }
            }
        }

        // Incremented across the gap between a request and the replan actually starting, so
        // "a replan is running or about to" holds through it.
        private static int _replanRequestsInFlight;

        /// <summary>
        /// Three sources together, so a caller never sees idle in the gap between a timer firing
        /// and _isReplanning being set.
        /// </summary>
        public static bool IsReplanRunningOrScheduled =>
            IsReplanRunning() || HasScheduledReplan || Volatile.Read(ref _replanRequestsInFlight) > 0;

        /// <summary>
        /// Waits for a scheduled or running replan to finish, up to <paramref name="timeout"/>.
        /// Returns immediately when nothing is pending; on timeout it gives up rather than
        /// blocking the UI forever.
        /// </summary>
        public static async Task WaitForReplanIdleAsync(TimeSpan timeout)
        {
            // Checked before the loop, so an idle coordinator costs the caller no delay at all.
            if (!IsReplanRunningOrScheduled)
            {
                return;
            }

            DateTime deadline = DateTime.UtcNow + timeout;
            DateTime started = DateTime.UtcNow;
            // Polls every 100ms. A 30-second timeout is about 300 checks, and on timeout the
            // caller carries on regardless.
            while (DateTime.UtcNow < deadline)
            {
                // ConfigureAwait(true): this runs on the UI thread and must resume there.
                await Task.Delay(100).ConfigureAwait(true);
                if (!IsReplanRunningOrScheduled)
                {
                    Logger.LogVerbose(
                        $"Waited {(DateTime.UtcNow - started).TotalSeconds:0.#}s for the replan to finish.");
                    return;
                }
            }

            Logger.LogError(
                $"Gave up waiting for the replan after {timeout.TotalSeconds:0}s; " +
                "loading the window anyway.",
                null);
        }

        public static event EventHandler ReplanPendingChanged;

        public static event EventHandler<ReplanLifecycleEventArgs> ReplanStarting;

        internal static ProgressWindow EnsureProgressWindow()
        {
            ProgressWindow window = _progressWindow;
            if (IsUsable(window))
            {
                return window;
            }

            lock (_progressWindowGate)
            {
                if (IsUsable(_progressWindow))
                {
                    return _progressWindow;
                }

                _progressWindow = MakeProgressWindow();
                return _progressWindow;
            }
        }

        static bool IsUsable(ProgressWindow window)
        {
            return window != null && window.Dispatcher != null && !window.Dispatcher.HasShutdownStarted;
        }

        /// <summary>
        /// Builds the corner window on its UI thread. When this thread is not that one it is built
        /// there and waited for, with a bounded wait: a wait that runs out means something else
        /// has gone wrong, and carrying on without the window is the right answer.
        /// </summary>
        static ProgressWindow MakeProgressWindow()
        {
            try
            {
                System.Windows.Threading.Dispatcher dispatcher = UiThread.CornerDispatcher();
                if (dispatcher == null)
                {
                    // No usable UI thread.
                    return null;
                }

                if (dispatcher.CheckAccess())
                {
                    return new ProgressWindow();
                }

                ProgressWindow built = null;
                ManualResetEvent ready = new ManualResetEvent(false);
                dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        built = new ProgressWindow();
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("The corner window could not be built.", e);
                    }
                    finally
                    {
                        ready.Set();
                    }
                });

                if (!ready.WaitOne(TimeSpan.FromSeconds(5)))
                {
                    Logger.LogError(
                        "The corner window did not arrive within five seconds; carrying on without it.",
                        null);
                    return null;
                }

                return built;
            }
            catch (Exception e)
            {
                Logger.LogError("The corner window could not be built.", e);
                return null;
            }
        }

        /// <summary>Raised when a replan that started has finished, on the thread that ran it.</summary>
        public static event EventHandler<ReplanLifecycleEventArgs> ReplanCompleted;

        /// <summary>Raised when a replan fails.</summary>
        public static event EventHandler ReplanFailed;

        /// <summary>Raised when the local date has rolled over, so open windows can refresh.</summary>
        public static event EventHandler CurrentDateChanged;

        /// <summary>
        /// Wires the coordinator to Outlook: sync tracking, planner suggestions, folder watches,
        /// the cadence timer and the store subscription.
        /// </summary>
        public static void InitializeOutlookIntegration(OutlookReplanOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            ShutdownOutlookIntegration();

            if (options.OutlookApplication == null && Planner.Singleton?.IsOffline != true)
            {
                throw new ArgumentNullException(nameof(options.OutlookApplication));
            }

            _outlookApplication = options.OutlookApplication;
            _showUpdateReminderWindow = options.ShowUpdateReminderWindow;
            _licenseStateObserved = options.LicenseStateObserved;

            InitializeSyncTracking();
            HookPlannerSuggestions();
            InitializeTaskFolderWatchers();
            InitializeCadenceTimer();
            SubscribeToStore();

            UiThread.Observe(Task.Run(() => EnsureProgressWindow()), "preparing the corner window");
        }

        public static void ShutdownOutlookIntegration()
        {
            SystemResume.Stop();
            ShutdownSyncTracking();

            try
            {
                Planner.Singleton?.DrainBlockCommits();
            }
            catch (Exception e)
            {
                Logger.LogError("Could not write the last plan before shutting down.", e);
            }

            ShutdownTaskFolderWatchers();
            UnsubscribeFromStore();
            MyPA.Contacts.ContactSync.Shutdown();

            if (_cadenceTimer != null)
            {
                _cadenceTimer.Dispose();
                _cadenceTimer = null;
            }

            _nextWriteDrain = DateTime.MinValue;
            _nextSyncSweep = DateTime.MinValue;
            _nextFullSweep = DateTime.MinValue;
            _fullSweepRequested = false;
            lock (_accountSweepsWanted)
            {
                _accountSweepsWanted.Clear();
            }

            _nextInboxReconcile = DateTime.MinValue;
            _nextAutoReplanCheck = DateTime.MinValue;
            CancelPendingQuietReplan();
            UnhookPlannerSuggestions();

            _outlookApplication = null;
            _showUpdateReminderWindow = null;
            _licenseStateObserved = null;
            _lastEodRun = DateTime.MinValue;
            _lastExternalTaskSync = DateTime.MinValue;
            _isExternalSyncRunning = false;
            _lastMeetingTaskGeneration = DateTime.MinValue;
            _isGeneratingMeetingTasks = false;
            _observedDate = DateTime.Today;

            lock (_replanHistoryLock)
            {
                _lastReplanCompletion = DateTime.MinValue;
                _lastQuietReplanCompletion = DateTime.MinValue;
                _nextBackgroundReplan = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Follows Outlook's send/receive groups, so a replan can wait while accounts are
        /// syncing.
        /// </summary>
        private static void InitializeSyncTracking()
        {
            lock (_syncTrackingLock)
            {
                ShutdownSyncTracking();
                Microsoft.Office.Interop.Outlook.SyncObjects syncObjects = null;
                try
                {
                    syncObjects = _outlookApplication?.Session?.SyncObjects;
                    if (syncObjects == null)
                    {
                        return;
                    }

                    // Outlook's collections count from 1.
                    for (int i = 1; i <= syncObjects.Count; i++)
                    {
                        Microsoft.Office.Interop.Outlook.SyncObject syncObject = syncObjects[i];
                        syncObject.SyncStart += SyncObject_SyncStart;
                        syncObject.SyncEnd += SyncObject_SyncEnd;
                        _syncObjects.Add(syncObject);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError("Could not follow Outlook's send/receive groups.", e);
                }
                finally
                {
                    if (syncObjects != null && Marshal.IsComObject(syncObjects))
                    {
                        Marshal.ReleaseComObject(syncObjects);
                    }
                }
            }
        }

        private static void ShutdownSyncTracking()
        {
            lock (_syncTrackingLock)
            {
                foreach (Microsoft.Office.Interop.Outlook.SyncObject syncObject in _syncObjects)
                {
                    try
                    {
                        syncObject.SyncStart -= SyncObject_SyncStart;
                        syncObject.SyncEnd -= SyncObject_SyncEnd;
                        if (Marshal.IsComObject(syncObject))
                        {
                            Marshal.ReleaseComObject(syncObject);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogVerbose("Could not let go of a send/receive group: " + e.Message);
                    }
                }

                _syncObjects.Clear();
                Interlocked.Exchange(ref _syncingAccountCount, 0);
            }
        }

        private static void SyncObject_SyncStart()
        {
            Interlocked.Increment(ref _syncingAccountCount);
        }

        private static void SyncObject_SyncEnd()
        {
            if (Interlocked.Decrement(ref _syncingAccountCount) < 0)
            {
                Interlocked.Exchange(ref _syncingAccountCount, 0);
            }
        }

        private static bool IsOutlookSyncingAccounts()
        {
            return Volatile.Read(ref _syncingAccountCount) > 0;
        }

        private static bool IsPlannerOnScreen()
        {
            try
            {
                AgendaWindow window = TaskBoardWindowProvider?.Invoke();
                if (window == null)
                {
                    return false;
                }

                System.Windows.Threading.Dispatcher dispatcher = window.Dispatcher;
                if (dispatcher == null || dispatcher.HasShutdownStarted)
                {
                    return false;
                }

                return UiThread.TryInvoke(
                    dispatcher,
                    () => window.IsOnScreenOrOpening && window.WindowState != WindowState.Minimized,
                    false,
                    "asking whether the Planner is on screen");
            }
            catch
            {
                return false;
            }
        }

        private static bool IsExternalSyncInProgress()
        {
            lock (_externalSyncLock)
            {
                return _isExternalSyncRunning;
            }
        }

        private static bool IsReplanRunning()
        {
            return Volatile.Read(ref _isReplanning);
        }

        /// <summary>Whether a replan is in progress right now, from any caller.</summary>
        private static int _replanRunCounter;

        public static bool IsReplanInProgress => IsReplanRunning();

        private static readonly object _modeLock = new object();
        private static ReplanVisibility? _currentReplanVisibility;

        /// <summary>
        /// The visibility of the replan that is running, or null when none is.
        /// </summary>
        public static ReplanVisibility? CurrentReplanVisibility
        {
            get
            {
                lock (_modeLock)
                {
                    return _currentReplanVisibility;
                }
            }
        }

        private static readonly object _manualReplanLock = new object();
        private static bool _manualReplanRequired;

        public static bool IsManualReplanRequired
        {
            get
            {
                lock (_manualReplanLock)
                {
                    return _manualReplanRequired;
                }
            }
        }

        public static void RequireManualReplan()
        {
            lock (_manualReplanLock)
            {
                _manualReplanRequired = true;
            }

            CancelPendingQuietReplan();
        }

        public static void ClearManualReplanRequirement()
        {
            lock (_manualReplanLock)
            {
                _manualReplanRequired = false;
            }
        }

        private static void SetCurrentReplanVisibility(ReplanVisibility visibility)
        {
            lock (_modeLock)
            {
                _currentReplanVisibility = visibility;
            }
        }

        private static void ClearCurrentReplanVisibility()
        {
            lock (_modeLock)
            {
                _currentReplanVisibility = null;
            }
        }

        private static void OnReplanStarting(ReplanVisibility visibility)
        {
            SetCurrentReplanVisibility(visibility);
            EventHandler<ReplanLifecycleEventArgs> handler = ReplanStarting;
            if (handler == null)
            {
                return;
            }

            try { handler(null, new ReplanLifecycleEventArgs(visibility)); }
            catch (Exception e) { Logger.LogError("A ReplanStarting subscriber threw.", e); }
        }

        private static void OnReplanCompleted(ReplanVisibility visibility)
        {
            RecordReplanCompletion(visibility);
            ClearCurrentReplanVisibility();
            EventHandler<ReplanLifecycleEventArgs> handler = ReplanCompleted;
            if (handler == null)
            {
                return;
            }

            try { handler(null, new ReplanLifecycleEventArgs(visibility)); }
            catch (Exception e) { Logger.LogError("A ReplanCompleted subscriber threw.", e); }
        }

        private static void OnReplanFailed()
        {
            EventHandler handler = ReplanFailed;
            if (handler == null)
            {
                return;
            }

            try { handler(null, EventArgs.Empty); }
            catch (Exception e) { Logger.LogError("A ReplanFailed subscriber threw.", e); }
        }


        public static void RequestQuietReplan(string reason = null, bool displayErrors = false, TimeSpan? delayOverride = null)
        {
            RequestReplan(new ReplanRequest
            {
                DisplayErrors = displayErrors,
                Visibility = ReplanVisibility.Quiet,
                Reason = reason
            }, delayOverride);
        }

        /// <summary>
        /// A replan the user should know is happening.
        /// </summary>
        public static void RequestAnnouncedReplan(string reason = null, bool displayErrors = false)
        {
            RequestReplan(new ReplanRequest
            {
                DisplayErrors = displayErrors,
                Visibility = ReplanVisibility.Announced,
                Reason = reason
            });
        }

        public static void RequestReplan(ReplanRequest request, TimeSpan? delayOverride = null)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // The gates run in a fixed order. A manual block outranks the licence check, so a
            // failed replan does not keep prompting for activation.
            if (IsManualReplanBlocked(request))
            {
                return; // Manual replan blocked, wait for user to resolve the error and restart
            }

            if (!MayPlan)
            {
                if (request.DisplayErrors)
                {
                    MyPA.Licensing.LicenseManager.ShowActivationMessage();
                }

                ReportRefusal(request);
                return;
            }

            // Only quiet requests are dropped when background replanning is off. Announced ones
            // still run.
            if (request.Visibility == ReplanVisibility.Quiet && !BackgroundReplanningEnabled)
            {
                return; // Background Replanning OFF: individual user requests only
            }

            if (TryQueueWhileSuspended(request))
            {
                return;
            }

            // Quiet replans (e.g. item changes) are delayed to batch-group consecutive changes.
            // Announced replans run immediately to maintain instant UX feedback.
            if (request.Visibility == ReplanVisibility.Quiet)
            {
                // Quiet requests wait out DefaultQuietReplanDelay (10s) unless the caller gives
                // its own delay.
                ScheduleDelayedReplan(delayOverride ?? DefaultQuietReplanDelay, request);
            }
            else
            {
                Start(request);
            }
        }

        private static void Start(ReplanRequest request)
        {
            if (request == null)
            {
                return;
            }

            // RunReplan is async void, so Start returns at its first incomplete await. The counter
            // covers only the synchronous stretch up to there. After that, _isReplanning or a
            // scheduled request carries the "running or about to" state.
            Interlocked.Increment(ref _replanRequestsInFlight);
            try
            {
                RunReplan(request);
            }
            finally
            {
                Interlocked.Decrement(ref _replanRequestsInFlight);
            }
        }

        /// <summary>
        /// Runs one replan: checks every reason to hold it back, runs the planner, and then shows
        /// the outcome in the corner window and refreshes the agenda.
        /// </summary>
        internal static async void RunReplan(ReplanRequest request = null)
        {
            // A null request runs as a default one: quiet unless the type's defaults say
            // otherwise.
            ReplanRequest effective = request ?? new ReplanRequest();
            if (IsManualReplanBlocked(effective))
            {
                return;
            }

            // Only a user-initiated run clears the manual block, and it does so before the other
            // gates are checked.
            if (effective.IsUserInitiated)
            {
                ClearManualReplanRequirement();
            }

            if (effective.Visibility == ReplanVisibility.Quiet && !BackgroundReplanningEnabled)
            {
                return;
            }

            // The gates are re-checked here because a delayed or queued request reaches this
            // method directly, without going through RequestReplan.
            if (TryQueueWhileSuspended(effective))
            {
                return;
            }

            if (TryDeferForTaskTimer(effective))
            {
                return;
            }

            // During an Outlook account sync the request is retried in 10 seconds rather than
            // dropped.
            if (IsOutlookSyncingAccounts())
            {
                ScheduleDelayedReplan(TimeSpan.FromSeconds(10), effective);
                return;
            }

            // An external sync holds back only quiet replans, for 5 seconds. An announced replan
            // runs through it.
            if (effective.Visibility == ReplanVisibility.Quiet && IsExternalSyncInProgress())
            {
                ScheduleDelayedReplan(TimeSpan.FromSeconds(5), effective);
                return;
            }

            bool displayErrors = effective.DisplayErrors;
            ReplanVisibility visibility = effective.Visibility;
            string reason = effective.Reason;
            bool suppressProgressWindow = effective.SuppressProgressWindow;

            if (!MayPlan)
            {
                if (displayErrors)
                {
                    MyPA.Licensing.LicenseManager.ShowActivationMessage();
                }

                ReportRefusal(effective);
                return;
            }

            // The request's own account check is preferred to the default. With neither, the check
            // is skipped.
            Func<bool> ensureAccount = effective.EnsurePrimaryAccountConfigured ?? DefaultEnsurePrimaryAccountConfigured;
            if (ensureAccount != null && !ensureAccount())
            {
                ReportRefusal(effective);
                return;
            }

            Logger.LogInfo($"Replanning ({visibility}): {reason ?? "(unstated)"}.");

            // Only one replan runs at a time. A second caller's request merges into the queue and
            // runs from the finally block below.
            lock (_replanLock)
            {
                if (_isReplanning)
                {
                    // One at a time: the request runs once the current replan is done.
                    _queuedReplanRequest = CombineRequests(_queuedReplanRequest, effective);
                    return;
                }

                _isReplanning = true;
            }

            bool started = false;
            IDisposable scope = Logger.BeginScope($"replan#{Interlocked.Increment(ref _replanRunCounter)}");
            try
            {
                // The sync checks are repeated after claiming the flag, because a sync can start
                // between the first check and here. Returning still passes through finally, which
                // clears the flag and runs any queued request. Because started is still false, no
                // completion is raised.
                if (IsOutlookSyncingAccounts())
                {
                    ScheduleDelayedReplan(TimeSpan.FromSeconds(10), effective);
                    return;
                }

                if (visibility == ReplanVisibility.Quiet && IsExternalSyncInProgress())
                {
                    ScheduleDelayedReplan(TimeSpan.FromSeconds(5), effective);
                    return;
                }

                // The corner window is built before deciding what to show. It may still be null if
                // no UI thread is available.
                EnsureProgressWindow();
                // The "working" card appears only for a user's own replan while the agenda is off
                // screen. Otherwise a window left over from before is hidden, unless it holds
                // alerts or is pinned.
                if (effective.IsUserInitiated && !suppressProgressWindow && !IsPlannerOnScreen())
                {
                    _progressWindow?.ShowWorking(OutlookHealthText.Append(
                        Planner.Singleton.HasAnyTasks ? "MyPA - Planning your tasks..." : "MyPA - Setting up your plan...",
                        Health.State,
                        Health.Reason));
                }
                else if (!(_progressWindow?.IsShowingAlerts ?? false) && !(_progressWindow?.IsPinned ?? false))
                {
                    _progressWindow?.HideWindow();
                }

                Exception syncException = null;
                OnReplanStarting(visibility);
                // From here on, finally raises ReplanCompleted even if a later step returns early
                // or throws.
                started = true;

                // Resumes on the calling context, because the progress window and agenda calls
                // below expect it.
                await WaitForTheStoreIfItIsNeeded().ConfigureAwait(true);

                if (!Planner.Singleton.IsReadyToPlan(out string notReady))
                {
                    Logger.LogError($"Replan skipped: {notReady}. Nothing has been changed.", null);
                    return;
                }

                bool succeeded = await PlannerWork.RunAsync(() =>
                {
                    try
                    {
                        // The planner's own edits raise store changes. The suspension gathers them
                        // into one request that is scheduled after this replan, instead of each
                        // starting another replan mid-run.
                        using (SuspendReplanning(false))
                        {
                            Planner.Singleton.RunReplan(new ReplanOptions
                            {
                                Visibility = visibility,
                                DisplayErrors = displayErrors,
                                Reason = reason
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("Unexpected error during replanning.", e);
                        // The exception is captured rather than rethrown, so the error path below
                        // can act on the UI context after the await.
                        syncException = e;
                    }
                }, $"Replanning ({reason ?? "unstated"})").ConfigureAwait(true);

                // A failure with no exception logs an error and returns without alerts; the
                // finally block still runs.
                if (!succeeded && syncException == null)
                {
                    Logger.LogError("The replan reported failure without an error; nothing reported for it.", null);
                    return;
                }

                if (syncException != null)
                {
                    DiagnosticLog.Snapshot($"replan failed ({visibility}, {reason ?? "unstated"})", null);
                    // After an unexpected error, background replans are blocked until a user asks.
                    // Queued and delayed requests are dropped, so the same failure is not
                    // replayed.
                    RequireManualReplan();
                    CancelPendingQuietReplan();
                    lock (_replanLock)
                    {
                        _queuedReplanRequest = null;
                    }

                    _progressWindow?.ShowError(
                        "Planner encountered an error while replanning. Please restart Outlook to resume replanning. Log: "
                        + Logger.LogFilePath);
                    OnReplanFailed();
                    return;
                }

                string syncWarning = null;
                IReadOnlyList<string> warnings = Planner.Singleton.SyncWarnings;
                if (warnings != null && warnings.Count > 0)
                {
                    // Warnings rejected by ShouldDisplaySyncWarning are left out of the card but
                    // stay in the planner's list.
                    List<string> shown = warnings.Where(ShouldDisplaySyncWarning).ToList();
                    if (shown.Count > 0)
                    {
                        syncWarning = string.Join(Environment.NewLine, shown);
                    }
                }

                IReadOnlyList<OutlookTask> outOfTime = Planner.Singleton.OutOfTimeTasks;
                PlanAlerts alerts = PlanAlerts.From(outOfTime, Planner.Singleton.ReviewTasks, Planner.Singleton.UnplannedDays.Count);
                // A task counts as overdue if it is flagged so or due today or earlier. Null
                // entries are skipped.
                int overdue = outOfTime.Count(task => task != null && (task.Overdue || task.DueDate.Date <= DateTime.Today));
                // Tasks without a duration count as an alert only when no task has a duration at
                // all. One timed task is enough for the rest to be ignored.
                bool hasAlerts = alerts.OutOfTimeIds.Count + alerts.NeedsReviewIds.Count > 0
                    || (!Planner.Singleton.HasTasksWithDuration && alerts.NoDurationIds.Count > 0);
                PlanOutcome outcome = PlanOutcome.For(
                    Planner.Singleton.HasAnyTasks,
                    Planner.Singleton.HasTasksWithDuration,
                    alerts,
                    Planner.Singleton.ScheduledTaskCount,
                    Planner.Singleton.ScheduledMinutes,
                    overdue);

                string locationWarning = BuildUnsetWorkLocationWarning(Planner.Singleton.UnplannedDays);
                string warning = CombineWarningMessages(syncWarning, locationWarning);

                Action showAlerts = null;
                Action alertsAction = effective.ShowAlerts ?? DefaultShowAlerts;
                if (hasAlerts && alertsAction != null)
                {
                    showAlerts = alertsAction;
                }

                Action openAgenda = () => AgendaWindowController.ShowAgenda(DateTime.Today, null);
                // A shown sync warning makes the card a warning even when the plan itself is fine.
                bool isWarning = outcome.IsWarning || !string.IsNullOrWhiteSpace(syncWarning);

                // The decision is given the last time the window was shown and the cooldown (3h by
                // default). Non-interrupting results therefore prompt at most that often.
                if (AlertsWindowDecision.ShouldShow(
                        (visibility == ReplanVisibility.Announced || effective.IsUserInitiated) && !suppressProgressWindow,
                        IsPlannerOnScreen(),
                        alerts.Interrupting > 0,
                        DateTime.UtcNow,
                        _alertsWindowShownUtc,
                        AlertsWindowCooldown))
                {
                    // Stamped only when the window is actually shown, so the cooldown measures
                    // from real prompts.
                    _alertsWindowShownUtc = DateTime.UtcNow;
                    _progressWindow?.ShowAlerts(outcome, showAlerts, openAgenda, warning, isWarning, false, false);
                }
                else if (_progressWindow?.IsPinned ?? false)
                {
                    _progressWindow?.ShowAlerts(outcome, showAlerts, openAgenda, warning, isWarning, true, true);
                }
                else if ((_progressWindow?.IsShowingAlerts ?? false) && alerts.Interrupting > 0)
                {
                    _progressWindow?.ShowAlerts(outcome, showAlerts, openAgenda, warning, isWarning, false, true);
                }
                else
                {
                    _progressWindow?.HideWindow();
                }

                AgendaWindow agenda = effective.AgendaWindow ?? TaskBoardWindowProvider?.Invoke();
                // The agenda is refreshed only while its dispatcher is alive. A closing window is
                // left alone.
                if (agenda != null && agenda.Dispatcher != null && !agenda.Dispatcher.HasShutdownStarted)
                {
                    agenda.RequestRefreshAfterReplan(visibility == ReplanVisibility.Announced);
                }
            }
            finally
            {
                // Completion is raised only for runs that raised ReplanStarting, so the two events
                // always pair.
                if (started)
                {
                    OnReplanCompleted(visibility);
                }

                scope.Dispose();

                ReplanRequest next;
                lock (_replanLock)
                {
                    // The flag is cleared and the queue taken in one locked step. A request
                    // arriving after this starts its own run instead of being lost.
                    _isReplanning = false;
                    next = _queuedReplanRequest;
                    _queuedReplanRequest = null;
                }

                if (next != null)
                {
                    // The queued request goes through every gate again. A suspension or timer that
                    // began meanwhile still holds it.
                    Start(next);
                }
            }
        }

        /// <summary>
        /// Tells a user who asked for a replan why it could not run, when the planner is not
        /// already on screen to say so.
        /// </summary>
        private static void ReportRefusal(ReplanRequest request)
        {
            // Only a user who asked, wants errors shown and has no progress window suppressed is
            // told. Background refusals stay silent.
            if (request == null || !request.IsUserInitiated)
            {
                return;
            }

            if (request.SuppressProgressWindow)
            {
                return;
            }

            if (!request.DisplayErrors)
            {
                return;
            }

            if (IsPlannerOnScreen())
            {
                return;
            }

            PlanningReadiness readiness = AccountConfigurationHelper.GetReadiness(null);
            // When readiness says planning is possible, the refusal came from elsewhere, such as
            // the licence, and no setup card is shown.
            if (readiness.CanPlan)
            {
                return;
            }

            try
            {
                EnsureProgressWindow();
                _progressWindow?.ShowSetupNeeded(readiness);
            }
            catch (Exception e)
            {
                Logger.LogError("Could not report why the replan did not run.", e);
            }
        }

        /// <summary>
        /// How long a quiet replan waits for a burst of changes to go quiet before it starts.
        /// </summary>
        public static TimeSpan DefaultQuietReplanDelay { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The reasons the coordinator is being asked to replan, counted per reason over a window
        /// so a storm of identical requests is named in the log.
        /// </summary>
        private static readonly object _replanReasonLock = new object();
        private static readonly Dictionary<string, int> _replanReasonCounts =
            new Dictionary<string, int>(StringComparer.Ordinal);
        private static DateTime _replanReasonWindowStart = DateTime.UtcNow;

        /// <summary>
        /// How long the per-reason counts live before they are thrown away.
        /// </summary>
        public static TimeSpan ReplanReasonWindow { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The number of identical requests inside the window at which the pattern is named.
        /// </summary>
        public static int ReplanStormThreshold { get; set; } = 20;

        /// <summary>
        /// The reason of the request being noted now, and how many times in a row it has been the
        /// reason, so a run of identical requests is logged once.
        /// </summary>
        private static string _lastReasonNoted;
        private static int _lastReasonRepeats;
        private static DateTime _lastReasonNotedAtUtc = DateTime.MinValue;

        private static void NoteReplanRequest(string reason)
        {
            // Blank reasons are normalised, so they coalesce with each other instead of each
            // counting as new.
            reason = string.IsNullOrWhiteSpace(reason) ? "(unstated)" : reason;

            int count;
            string mostFrequentReason;
            int mostFrequentCount;
            lock (_replanReasonLock)
            {
                DateTime now = DateTime.UtcNow;
                // The same reason arriving within ReplanBurstCeiling (2s) of the last one is only
                // counted. Each repeat restarts that gap, so a request every second stays
                // coalesced for as long as it lasts.
                if (string.Equals(reason, _lastReasonNoted, StringComparison.Ordinal)
                    && now - _lastReasonNotedAtUtc <= ReplanBurstCeiling)
                {
                    _lastReasonRepeats++;
                    _lastReasonNotedAtUtc = now;
                    return;
                }

                // The coalesced run is logged once, when a different reason or a gap ends it:
                // three identical requests log as "x3".
                if (_lastReasonRepeats > 0)
                {
                    Logger.LogVerbose(
                        $"Replan requested: {_lastReasonNoted} (x{_lastReasonRepeats + 1}, coalesced)");
                }

                _lastReasonNoted = reason;
                _lastReasonNotedAtUtc = now;
                _lastReasonRepeats = 0;

                // The window resets only when a non-coalesced request arrives more than
                // ReplanReasonWindow after the window began. Counts can therefore span longer than
                // 60 seconds of quiet.
                if (now - _replanReasonWindowStart > ReplanReasonWindow)
                {
                    _replanReasonWindowStart = now;
                    _replanReasonCounts.Clear();
                }

                _replanReasonCounts.TryGetValue(reason, out count);
                _replanReasonCounts[reason] = ++count;

                mostFrequentReason = reason;
                mostFrequentCount = count;
                // The storm check uses the busiest reason in the window, which need not be the one
                // just noted.
                foreach (KeyValuePair<string, int> pair in _replanReasonCounts)
                {
                    if (pair.Value > mostFrequentCount)
                    {
                        mostFrequentReason = pair.Key;
                        mostFrequentCount = pair.Value;
                    }
                }
            }

            Logger.LogVerbose($"Replan requested: {reason}");

            // Exactly at the threshold, once: a sustained storm is the same finding, not a new
            // one every window for the rest of the day.
            if (mostFrequentCount == ReplanStormThreshold)
            {
                Logger.LogError(
                    $"Replanning is being asked for repeatedly: \"{mostFrequentReason}\" {mostFrequentCount} times in " +
                    $"{ReplanReasonWindow.TotalSeconds:0} seconds. Something is retriggering it.",
                    null);
            }
        }

        public static void ScheduleDelayedReplan(TimeSpan delay, ReplanRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (IsManualReplanBlocked(request))
            {
                return; // Manual replan blocked, wait for user to resolve the error and restart
            }

            if (!MayPlan)
            {
                ReportRefusal(request);
                return;
            }

            if (request.Visibility == ReplanVisibility.Quiet && !BackgroundReplanningEnabled)
            {
                return; // Background Replanning OFF: individual user requests only
            }

            if (TryQueueWhileSuspended(request))
            {
                return;
            }

            // Noted after the gates, so dropped and suspended requests are not counted toward a
            // storm.
            NoteReplanRequest(request.Reason);

            lock (_delayedLock)
            {
                // The pending request absorbs the new one. Many quick changes therefore become a
                // single replan carrying the strongest flags of the lot.
                _delayedReplanRequest = CombineRequests(_delayedReplanRequest, request);
                // The previous timer is cancelled, so at most one delayed task acts for a burst.
                _delayedReplanCts?.Cancel();

                DateTime now = DateTime.UtcNow;
                if (_burstDeadline == null)
                {
                    _burstStarted = now;
                    // The burst deadline is fixed by the burst's first request only. Later
                    // requests in the same burst cannot push it further out, so a steady drip of
                    // changes still replans within ReplanBurstCeiling.
                    _burstDeadline = ReplanCadence.BurstDeadline(now, delay, ReplanBurstCeiling);
                    ArmReplanPendingChip(now);
                }

                // The wait is recomputed on every request from the fixed deadline and this
                // request's delay, and each call restarts the timer with it.
                TimeSpan wait = ReplanCadence.WaitFor(now, _burstDeadline.Value, delay);

                _delayedReplanCts = new CancellationTokenSource();
                CancellationTokenSource cts = _delayedReplanCts;

                Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(wait, cts.Token);
                    }
                    catch (TaskCanceledException)
                    {
                        return;
                    }

                    ReplanRequest requestToRun;
                    lock (_delayedLock)
                    {
                        // A task whose delay finished just as it was cancelled can still get here.
                        // Only the task holding the current token source may run the request. A
                        // stale one returns without touching the newer burst.
                        if (!ReferenceEquals(_delayedReplanCts, cts))
                        {
                            return;
                        }

                        requestToRun = _delayedReplanRequest;
                        _delayedReplanRequest = null;
                        _delayedReplanCts = null;
                        // The burst ends here. The next request starts a new burst, with its own
                        // start, deadline and chip.
                        _burstDeadline = null;
                        _burstStarted = null;
                    }

                    // Pending-state listeners are told before the replan starts, so the chip
                    // clears as the work begins.
                    RaiseReplanPendingChanged();
                    if (requestToRun != null)
                    {
                        Start(requestToRun);
                    }
                });
            }

            // Listeners learn of the scheduled request at once; the chip's own delay is applied by
            // the IsReplanPending getter.
            RaiseReplanPendingChanged();
        }

        /// <summary>
        /// Tells the toolbar a replan is due once <see cref="ReplanPendingChipDelay"/> elapses,
        /// without waiting out the work behind it. If the burst ends sooner there is nothing to
        /// announce.
        /// </summary>
        private static void ArmReplanPendingChip(DateTime burstStarted)
        {
            TimeSpan delay = ReplanPendingChipDelay;
            if (delay <= TimeSpan.Zero)
            {
                // With a zero or negative delay, IsReplanPending is already true at once, and no
                // timer is needed.
                return;
            }

            Task.Run(async () =>
            {
                await Task.Delay(delay);
                lock (_delayedLock)
                {
                    // A different start time means this burst already ran and a new one began. The
                    // new burst has its own chip timer, so this one stays silent.
                    if (_delayedReplanRequest == null || _burstStarted != burstStarted)
                    {
                        return; // Replanned or cancelled before the chip earned its place.
                    }
                }

                RaiseReplanPendingChanged();
            });
        }

        private static void CancelPendingQuietReplan()
        {
            lock (_delayedLock)
            {
                _delayedReplanCts?.Cancel();
                _delayedReplanCts = null;
                _delayedReplanRequest = null;
            }

            RaiseReplanPendingChanged();
        }

        private static void RaiseReplanPendingChanged()
        {
            EventHandler handler = ReplanPendingChanged;
            if (handler != null)
            {
                handler(null, EventArgs.Empty);
            }
        }

        private static bool IsManualReplanBlocked(ReplanRequest request)
        {
            if (!IsManualReplanRequired)
            {
                return false;
            }

            // A background replan cannot clear the flag the error made necessary.
            return !(request != null && request.IsUserInitiated);
        }

        /// <summary>
        /// Raised on the inbox cadence beat so the inbox stale count stays fresh. Carries no
        /// payload; the subscriber runs the reconcile.
        /// </summary>
        public static event EventHandler InboxReconciliationDue;
        private static void RaiseInboxReconciliationDue()
        {
            try { InboxReconciliationDue?.Invoke(null, EventArgs.Empty); }
            catch (Exception e) { Logger.LogError("Inbox reconciliation subscriber failed.", e); }
        }

        /// <summary>
        /// Surfaces the transient inbox alert in the corner window, with an action that opens
        /// triage.
        /// </summary>
        public static void ShowInboxAlert(string headline, string detail,
            Action onOpenTriage)
        {
            try
            {
                EnsureProgressWindow();
                _progressWindow?.ShowInboxAlert(headline, detail, onOpenTriage);
            }
            catch (Exception e) { Logger.LogError("Could not show the inbox alert.", e); }
        }

        // One load at a time, whoever asks.
        static readonly object _storeLoadLock = new object();
        static Task _storeLoad;

        /// <summary>
        /// Loads the store if it needs loading, once however many callers ask. The task a second
        /// caller gets back is the load already running.
        /// </summary>
        public static Task EnsureStoreLoadedAsync(
            IProgress<StoreLoadProgress> progress = null,
            CancellationToken cancellationToken = default)
        {
            Planner planner = Planner.Singleton;
            if (planner == null)
            {
                return Task.CompletedTask;
            }

            lock (_storeLoadLock)
            {
                // A load already running is shared. A second caller's progress reporter and
                // cancellation token are ignored.
                if (_storeLoad != null && !_storeLoad.IsCompleted)
                {
                    // The caller's progress is dropped, deliberately: this task was started on
                    // somebody else's say-so.
                    return _storeLoad;
                }

                string reason = null;
                // The reason comes from whichever check failed. A load starts when the planner is
                // not ready, or when it is ready but a calendar refresh is due.
                if (planner.IsReadyToPlan(out reason) && !planner.PlanAroundCalendarsDue(out reason))
                {
                    return Task.CompletedTask; // Already loaded and fresh.
                }

                Logger.LogInfo($"Loading the store from Outlook: {reason}.");
                _storeLoad = LoadStoreAsync(planner, progress, cancellationToken);
                return _storeLoad;
            }
        }

        /// <summary>
        /// Waits for the store, unless the planner can plan on what it already holds; then a quiet
        /// replan is queued for when the running load lands.
        /// </summary>
        static async Task WaitForTheStoreIfItIsNeeded()
        {
            Task load = EnsureStoreLoadedAsync();
            if (load.IsCompleted)
            {
                // Awaiting a finished load costs nothing and surfaces its failure to this replan.
                await load.ConfigureAwait(true); // rethrows, and reports, a load that failed
                return;
            }

            Planner planner = Planner.Singleton;
            // Without enough held data the replan must wait for the whole load, which can take up
            // to StoreLoadDeadline.
            if (planner == null || !planner.CanPlanFromWhatIsHeld())
            {
                Logger.LogInfo("Waiting for the store: there is no complete picture to plan against yet.");
                await load.ConfigureAwait(true);
                return;
            }

            // RequestQuietReplan, not Start, because a replan is running.
            Logger.LogInfo("A store load is running; planning on what is held and replanning when it lands.");
            ReplanWhenTheStoreLands(load);
        }

        /// <summary>
        /// Queues one quiet replan for when the store load already running lands, at most one
        /// queued at a time.
        /// </summary>
        static int _replanQueuedForStoreLoad;

        static void ReplanWhenTheStoreLands(Task load)
        {
            // Only one follow-up replan is queued per running load, however many replans plan
            // ahead of it.
            if (Interlocked.CompareExchange(ref _replanQueuedForStoreLoad, 1, 0) != 0)
            {
                return;
            }

            load.ContinueWith(finished =>
            {
                // The flag is cleared before anything else, so the next load can queue its own
                // follow-up even if this one failed.
                Interlocked.Exchange(ref _replanQueuedForStoreLoad, 0);
                if (finished.IsFaulted)
                {
                    Logger.LogError(
                        "The store load this run was planning ahead of failed.",
                        finished.Exception?.GetBaseException());
                    return; // No loop against a load that cannot succeed.
                }

                // The follow-up is quiet with the short period, so it joins any local changes made
                // meanwhile.
                RequestQuietReplan("the store finished loading", delayOverride: LocalChangeQuietPeriod);
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }

        static async Task LoadStoreAsync(
            Planner planner,
            IProgress<StoreLoadProgress> progress,
            CancellationToken cancellationToken)
        {
            await OutlookWork.RunAsync(
                Health,
                OutlookWorkKind.Foreground,
                StoreLoadDeadline,
                () => planner.RefreshFromOutlook(progress, cancellationToken),
                "Loading the store from Outlook").ConfigureAwait(true);

            JudgeReadSpeed(planner);
        }

        /// <summary>
        /// Judges how expensive the appointment reads were from per-read times, not from how long
        /// the load took. A small load is not judged at all.
        /// </summary>
        private static void JudgeReadSpeed(Planner planner)
        {
            if (planner == null)
            {
                return;
            }

            int reads = 0;
            TimeSpan readCost = TimeSpan.Zero;
            if (!planner.TakeAppointmentReadCost(out reads, out readCost))
            {
                return;
            }

            // Fewer than five reads are not judged. Ten reads totalling 2s record a 200ms average.
            const int MinReadsToJudge = 5;
            if (reads < MinReadsToJudge)
            {
                return; // A sample, not a run to be judged by.
            }

            // The average divides ticks, so the remainder of the division is dropped.
            TimeSpan average = TimeSpan.FromTicks(readCost.Ticks / reads);
            Health.RecordReadCost(average, DateTime.UtcNow);
        }

        /// <summary>Asks for a reconciliation sweep soon, without waiting out the next of
        /// the scheduled ones.</summary>
        public static void RequestSyncSweep()
        {
            if (_cadenceTimer == null)
            {
                return;
            }

            // A store-wide request always makes the next sweep a full one.
            _syncSweepRequested = true;
            _fullSweepRequested = true;
            // Local time is used because the cadence compares against DateTime.Now.
            DateTime debounced = DateTime.Now + SyncSweepDebounce;
            // A request can only bring the next sweep forward. A sweep already due sooner keeps
            // its time.
            if (debounced < _nextSyncSweep)
            {
                _nextSyncSweep = debounced;
            }
        }

        /// <summary>
        /// Asks for a sweep of one account's task folders, soon and on its own. Debounced on the
        /// same short delay as a store-wide request.
        /// </summary>
        public static void RequestAccountSweep(string accountEntryId, bool mayHaveRemoved)
        {
            // An event without an account falls back to a store-wide sweep.
            if (string.IsNullOrEmpty(accountEntryId))
            {
                // Not an event Outlook attributed to an account. Looking at everything is the only
                // safe way to handle it, so it becomes an ordinary store-wide request.
                RequestSyncSweep();
                return;
            }

            // Checked after the empty-id case, which RequestSyncSweep guards itself.
            if (_cadenceTimer == null)
            {
                return;
            }

            lock (_accountSweepsWanted)
            {
                // A remove observed directly flags the account rather than waiting for the sweep
                // to reconstruct one.
                _accountSweepsWanted.TryGetValue(accountEntryId, out bool existing);
                // The removal flag is sticky. Once any event says tasks may have gone, the account
                // keeps that until it is swept.
                _accountSweepsWanted[accountEntryId] = existing || mayHaveRemoved;
            }

            _syncSweepRequested = true;
            DateTime debounced = DateTime.Now + SyncSweepDebounce;
            if (debounced < _nextSyncSweep)
            {
                _nextSyncSweep = debounced;
            }
        }

        private static void InitializeTaskFolderWatchers()
        {
            Planner planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            try
            {
                // Removing the handler before adding it keeps a repeated initialisation from
                // subscribing twice.
                planner.TaskFolderChanged -= Planner_TaskFolderChanged;
                planner.TaskFolderChanged += Planner_TaskFolderChanged;
                planner.StartWatchingTaskFolders();
                planner.CalendarFolderChanged -= Planner_CalendarFolderChanged;
                planner.CalendarFolderChanged += Planner_CalendarFolderChanged;
                planner.StartWatchingCalendarFolders();
            }
            catch (Exception e)
            {
                // A failure here leaves only the timed sweeps to notice changes.
                Logger.LogError("Could not watch Outlook's task folders; the periodic sweep still covers changes.", e);
            }
        }

        /// <summary>Raised with the number of edits that could not be saved to Outlook.</summary>
        public static event EventHandler<int> WritesFailed;

        /// <summary>Writes queued but not yet applied, for the status line.</summary>
        public static int PendingWriteCount => Planner.Singleton?.Writes?.Count ?? 0;


        /// <summary>
        /// Applies whatever is waiting in the planner's write queue, and reports failures.
        /// </summary>
        static void DrainPendingWrites(Planner planner)
        {
            try
            {
                // A few per pass and not many, so the writes behind them are not held up.
                planner.DrainWrites(max: 20);
            }
            catch (Exception e)
            {
                Logger.LogError(
                    $"Draining the pending edits failed with {planner.Writes?.Count ?? 0} edit(s) queued.",
                    e);
            }

            // Failures are reported once each (TakeFailures clears them).
            IReadOnlyList<TaskWrite> failed = planner.Writes?.TakeFailures();
            if (failed != null && failed.Count > 0)
            {
                Logger.LogError($"{failed.Count} edit(s) could not be saved to Outlook.", null);
                WritesFailed?.Invoke(null, failed.Count);
            }
        }

        private static void ShutdownTaskFolderWatchers()
        {
            Planner planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            try
            {
                planner.TaskFolderChanged -= Planner_TaskFolderChanged;
                planner.StopWatchingTaskFolders();
                planner.CalendarFolderChanged -= Planner_CalendarFolderChanged;
                planner.StopWatchingCalendarFolders();
            }
            catch (Exception e)
            {
                Logger.LogVerbose($"Could not detach the folder watchers: {e.Message}");
            }
        }


        private static void Planner_CalendarFolderChanged(object sender, CalendarChangeEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            // Our own book-out appointments: every edit the planner makes to its own blocks comes
            // back as a store rewrite.
            if (e.IsGeneratedBlock)
            {
                return;
            }

            // Our own work is mid-flight, and it finds the same edits.
            if (IsReplanRunning() || IsExternalSyncInProgress() || _isDrainingWrites)
            {
                return;
            }

            // Forget this account's cached read rather than the whole cache.
            Planner.Singleton?.InvalidateCachedAppointments(e.AccountEntryId);
            RequestQuietReplan(reason: "The calendar changed", delayOverride: OutlookChangeQuietPeriod);
        }

        private static void Planner_TaskFolderChanged(object sender, TaskFolderChangeEventArgs e)
        {
            if (e == null)
            {
                // An event with no details is treated as possibly touching anything.
                RequestSyncSweep();
                return;
            }

            // Narrow the expensive reconciliation by observed account rather than paying for a
            // whole-store rescan on every event.
            RequestAccountSweep(e.AccountEntryId, e.MayHaveRemoved);
        }

        /// <summary>
        /// Replans when the store itself says something ranking-relevant changed, on either origin.
        /// Local changes get the short quiet period, Outlook changes the longer one.
        /// </summary>
        private static void SubscribeToStore()
        {
            Planning.PlanningStore store = Planner.Singleton?.Store;
            if (store == null)
            {
                return;
            }

            store.Changed -= Store_Changed;
            store.Changed += Store_Changed;
        }

        private static void UnsubscribeFromStore()
        {
            Planning.PlanningStore store = Planner.Singleton?.Store;
            if (store == null)
            {
                return;
            }

            store.Changed -= Store_Changed;
        }

        private static void Store_Changed(object sender, Planning.StoreChangedEventArgs e)
        {
            // Only ranking-relevant changes replan. Other store changes are ignored here.
            if (e == null || e.Impact != Planning.ChangeImpact.Invalidating)
            {
                return;
            }

            // Local changes wait LocalChangeQuietPeriod (300ms); changes from Outlook wait
            // OutlookChangeQuietPeriod (10s).
            TimeSpan holdOff = e.Origin == Planning.ChangeOrigin.Local
                ? LocalChangeQuietPeriod
                : OutlookChangeQuietPeriod;
            // With no task ids the text names appointments, so an event carrying neither reads "0
            // appointment(s)".
            string count = e.TaskIds.Count > 0 && e.AppointmentIds.Count > 0
                ? $"{e.TaskIds.Count} task(s) and {e.AppointmentIds.Count} appointment(s)"
                : e.TaskIds.Count > 0
                    ? $"{e.TaskIds.Count} task(s)"
                    : $"{e.AppointmentIds.Count} appointment(s)";
            RequestQuietReplan($"Store changed from {e.Origin}: {count}", delayOverride: holdOff);
        }

        private static void InitializeCadenceTimer()
        {
            if (_cadenceTimer != null)
            {
                _cadenceTimer.Dispose();
                _cadenceTimer = null;
            }

            DateTime now = DateTime.Now;
            // The drain is due on the first tick. The first sweep waits a full SyncSweepInterval
            // (5 minutes), and that sweep is a full one.
            _nextWriteDrain = now;
            _nextSyncSweep = now + SyncSweepInterval;
            _nextFullSweep = _nextSyncSweep;   // a scheduled sweep is the full one
            _nextInboxReconcile = now + InboxReconcileInterval;

            lock (_replanHistoryLock)
            {
                _nextBackgroundReplan = GetNextQuarterBoundary(now);
            }

            ScheduleNextAutoReplanCheck(now);

            SystemResume.Start(CadenceInterval);

            // Removing the handler before adding it keeps re-initialisation from subscribing
            // twice.
            SystemResume.TimeZoneChanged -= OnTimeZoneChanged;
            SystemResume.TimeZoneChanged += OnTimeZoneChanged;

            // The first tick comes one interval after start, then one every second.
            _cadenceTimer = new System.Threading.Timer(_ => CadenceTimer_Tick(), null, CadenceInterval, CadenceInterval);

            Logger.LogInfo(
                $"Cadence started: a tick every {CadenceInterval.TotalSeconds:0.#}s.");
        }

        private static void CadenceTimer_Tick()
        {
            // Timer callbacks can overlap when a tick runs long. An overlapping tick is skipped
            // rather than queued.
            if (Interlocked.Exchange(ref _cadenceTickRunning, 1) == 1)
            {
                return; // Previous tick still running; the next interval gets another chance.
            }

            try
            {
                RunCadence();
            }
            catch (Exception e)
            {
                Logger.LogError("The cadence tick failed.", e);
            }
            finally
            {
                // Cleared in finally so a tick that throws does not stop the cadence for good.
                Interlocked.Exchange(ref _cadenceTickRunning, 0);
            }
        }

        /// <summary>
        /// Raised after the local clock is found to have moved, with the step in the clock.
        /// </summary>
        public static event Action<TimeSpan> LocalClockShifted;

        /// <summary>
        /// Works out how far the local clock has stepped between two beats and moves
        /// everything that was scheduled against it, by that step, in one place. A change of
        /// the zone's offset is the step; otherwise a clock that went backwards is.
        /// </summary>
        private static void NoteClockShift(DateTime now, DateTime utcNow)
        {
            // The two clock reads are taken separately, so their difference is off by a few ticks.
            // Rounding to whole minutes removes that: 59.9997 minutes becomes a 60-minute offset
            // rather than a spurious change.
            TimeSpan offset = TimeSpan.FromMinutes(Math.Round((now - utcNow).TotalMinutes));

            TimeSpan clockMove = TimeSpan.Zero;
            // A change in the zone offset takes precedence. A clock that also went backwards on
            // that same beat is not counted a second time.
            if (_lastLocalOffset.HasValue && offset != _lastLocalOffset.Value)
            {
                // The zone's own offset, not inferred from elapsed time.
                clockMove = offset - _lastLocalOffset.Value;
            }
            else if (_lastBeat != DateTime.MinValue &&
                     now < _lastBeat - TimeSpan.FromSeconds(5))
            {
                // The step excludes the one interval that should have passed. With the last beat
                // at 10:00:00, now at 09:00:01 and a 1s interval, the step is exactly -1h.
                clockMove = now - _lastBeat - CadenceInterval;
            }

            // These are stored after the comparison, so every beat compares against the one before
            // it.
            _lastLocalOffset = offset;
            _lastBeat = now;

            // Nothing moved, which is most of them.
            if (clockMove == TimeSpan.Zero)
            {
                return;
            }

            Logger.LogInfo(
                $"The local clock moved by {clockMove.TotalMinutes:0} minute(s) " +
                $"(UTC{(offset < TimeSpan.Zero ? "-" : "+")}{offset.Duration():hh\\:mm} now); " +
                "keeping every interval as it was.");

            // Every due time and last-run stamp moves by the same step, so the gaps between them
            // survive the jump. A next run due in 3 minutes stays 3 minutes away.
            Shift(ref _nextWriteDrain, clockMove);
            Shift(ref _nextSyncSweep, clockMove);
            Shift(ref _nextFullSweep, clockMove);
            Shift(ref _nextInboxReconcile, clockMove);
            Shift(ref _nextAutoReplanCheck, clockMove);
            Shift(ref _lastEodRun, clockMove);
            Shift(ref _lastExternalTaskSync, clockMove);
            Shift(ref _lastMeetingTaskGeneration, clockMove);
            Shift(ref _lastReplanCompletion, clockMove);
            Shift(ref _lastQuietReplanCompletion, clockMove);
            Shift(ref _nextBackgroundReplan, clockMove);
            Shift(ref _nextScheduledAnnouncedReplan, clockMove);
            Shift(ref _lastAnnouncedReplanCompletion, clockMove);

            // Nullable stamps are shifted here by hand; Shift only takes a plain DateTime.
            if (_firstSuspensionTimestamp.HasValue)
            {
                _firstSuspensionTimestamp = _firstSuspensionTimestamp + clockMove;
            }

            if (_burstStarted.HasValue)
            {
                _burstStarted = _burstStarted + clockMove;
            }

            if (_burstDeadline.HasValue)
            {
                _burstDeadline = _burstDeadline + clockMove;
            }

            // The sleep detector must move too. Otherwise a backwards step would read as a missed
            // heartbeat, or a forward one as a wake.
            SystemResume.ShiftHeartbeat(clockMove);

            try { LocalClockShifted?.Invoke(clockMove); }
            catch (Exception e) { Logger.LogError("Something that keeps a local time could not follow the clock.", e); }

            // A move can cross midnight.
            DetectDateRollover(now);
        }

        /// <summary>
        /// Forgets every appointment reading taken under the old zone and replans.
        /// </summary>
        private static void OnTimeZoneChanged(object sender, EventArgs e)
        {
            Planner planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            // The cache is keyed by a UTC instant and the query filter is composed in local time,
            // so a reading taken under the old offset describes the wrong window. Drop it before
            // anything re-reads.
            planner.InvalidateCachedAppointments(null);

            // The store derives its day from the offset it captured too.
            planner.InvalidatePlanningStore();
            // The sweep and the replan both run after the invalidations above, so neither of them
            // reads stale data.
            RequestSyncSweep();

            RequestQuietReplan("the time zone changed");
        }

        private static void Shift(ref DateTime time, TimeSpan shift)
        {
            // MinValue/MaxValue are sentinels.
            if (time == DateTime.MinValue || time == DateTime.MaxValue)
            {
                return;
            }

            time = time + shift;
        }

        /// <summary>
        /// One cadence beat. Ticks are due-checks against next-run times, not fixed intervals: a
        /// beat that ran late never owes the missed job a makeup run, and at most one run of each
        /// job happens per beat.
        /// </summary>
        private static void RunCadence()
        {
            DateTime utcNow = DateTime.UtcNow;
            DateTime now = DateTime.Now;

            // The clock shift is applied before any due time is compared on this beat.
            NoteClockShift(now, utcNow);

            TimeSpan? woke = SystemResume.NoteHeartbeat(now);
            // After a sleep, every job's due time is replaced by a staggered catch-up schedule.
            if (woke.HasValue)
            {
                StaggerCatchUp(now);
            }

            // Heartbeat so the cadence is visible in the log.
            if ((_cadenceTicks = _cadenceTicks + 1L) % 30L == 0L)
            {
                Logger.LogInfo($"Cadence tick {_cadenceTicks}: " +
                    $"drain due in {(_nextWriteDrain - now).TotalSeconds:0}s, " +
                    $"sweep in {(_nextSyncSweep - now).TotalSeconds:0}s, " +
                    $"inbox in {(_nextInboxReconcile - now).TotalSeconds:0}s, " +
                    $"replan check in {(_nextAutoReplanCheck - now).TotalSeconds:0}s.");
            }

            if (now >= _nextWriteDrain)
            {
                // The next due time is set before the step runs, so a step that throws is not
                // retried on every tick.
                _nextWriteDrain = now + WriteDrainInterval;
                RunWriteDrainStep();
            }

            // Category refresh has no interval. It runs whenever the planner marks it pending.
            RunCategoryRefreshStep();

            if (now >= _nextInboxReconcile)
            {
                _nextInboxReconcile = now + InboxReconcileInterval;
                RunInboxReconcileStep();
            }

            if (now >= _nextSyncSweep)
            {
                // Retry quickly while a replan or external sync is running, instead of
                // waiting the full interval for the reconciliation to land.
                _nextSyncSweep = RunSyncSweepStep(now)
                    ? _nextFullSweep
                    : now + SyncSweepRetry;

                // Folders still waiting for a scan bring the next sweep forward.
                bool accountsWanted;
                lock (_accountSweepsWanted)
                {
                    accountsWanted = _accountSweepsWanted.Count > 0;
                }

                // Accounts still waiting pull the next sweep in to the debounce delay, so a narrow
                // sweep follows without waiting five minutes.
                if (accountsWanted)
                {
                    DateTime debounced = now + SyncSweepDebounce;
                    if (debounced < _nextSyncSweep)
                    {
                        _nextSyncSweep = debounced;
                    }
                }
            }

            if (now >= _nextAutoReplanCheck)
            {
                RunAutoReplanStep(now);
            }
        }

        /// <summary>
        /// Picks up a change to Outlook's category definitions on its own unit of Outlook work,
        /// and not while a replan or external sync is running.
        /// </summary>
        private static void RunCategoryRefreshStep()
        {
            Planner planner = Planner.Singleton;
            if (planner == null || !planner.HasCategoryRefreshPending)
            {
                return;
            }

            // Leaving it pending is cheap: the next beat after the replan picks it up.
            if (IsReplanRunning() || IsExternalSyncInProgress())
            {
                return;
            }

            // Not awaited. The flags passed here let the unit run on its own, and the next beat
            // does not wait for it.
            OutlookWork.RunAsync(
                Health,
                OutlookWorkKind.Background,
                WriteDeadline,
                () => planner.RefreshCategoryCache(),
                "Reading Outlook categories",
                null,
                true);
        }

        private static void RunWriteDrainStep()
        {
            Planner planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            bool hasEdits = planner.Writes != null && !planner.Writes.IsEmpty;
            bool hasBlocks = planner.HasPendingBlockCommits;
            bool hasAppointments = planner.AppointmentWrites != null && !planner.AppointmentWrites.IsEmpty;
            bool hasWorkLog = planner.JournalWrites != null && !planner.JournalWrites.IsEmpty;
            // With nothing queued, nothing is logged or checked.
            if (!hasEdits && !hasBlocks && !hasAppointments && !hasWorkLog)
            {
                return; // Nothing queued: the common case, and not worth a log line.
            }

            Logger.LogInfo(
                $"Drain: {planner.Writes?.Count ?? 0} edit(s), " +
                $"{planner.AppointmentWrites?.Count ?? 0} appointment write(s), " +
                $"{planner.JournalWrites?.Count ?? 0} work log write(s) and " +
                $"{(hasBlocks ? "some" : "no")} calendar write(s) waiting. " +
                $"replan={IsReplanRunning()}, externalSync={IsExternalSyncInProgress()}, " +
                $"alreadyDraining={_isDrainingWrites}, health={Health.State} " +
                $"({Health.Reason ?? "no reason"}).");

            // A drain and a replan must not touch the same store at the same time.
            if (IsReplanRunning() || IsExternalSyncInProgress() || _isDrainingWrites || _isSweeping)
            {
                // Blocked and refused ticks share one counter. An error is logged every tenth
                // tick, about every 30 seconds at a 3s drain interval.
                if (++_drainTicksBlocked % 10 == 0)
                {
                    Logger.LogError(
                        $"The Outlook drain has been blocked for {_drainTicksBlocked} ticks. " +
                        "Something is holding a replan or an external sync open.",
                        null);
                }

                return;
            }

            // Health gate the drain before touching anything; each refused tick probes the
            // connection once, which is how a recovery is noticed.
            if (!Health.MayStart(OutlookWorkKind.Write, DateTime.UtcNow))
            {
                // A refused tick probes the connection, so health can recover without waiting for
                // the auto-replan step.
                ProbeOutlookConnection();

                if (++_drainTicksBlocked % 10 == 0)
                {
                    Logger.LogError(
                        $"The Outlook drain has been refused for {_drainTicksBlocked} ticks: " +
                        $"Outlook is {Health.State} ({Health.Reason ?? "no reason given"}). " +
                        $"{planner.Writes?.Count ?? 0} edit(s) and " +
                        $"{(hasBlocks ? "some" : "no")} calendar write(s) waiting.",
                        null);
                }

                return;
            }

            // The counter resets only when a drain actually starts.
            _drainTicksBlocked = 0;
            // The flag is set before the async pass begins, so the next tick and the sweep see a
            // drain in progress straight away.
            _isDrainingWrites = true;
            DrainWritesAsync(planner, hasEdits, hasBlocks, hasAppointments, hasWorkLog);
        }

        private static async Task DrainWritesAsync(Planner planner, bool hasEdits, bool hasBlocks, bool hasAppointments, bool hasWorkLog)
        {
            // Each kind of write is its own unit of Outlook work. The pass counts as one, from the
            // flag being set until the last of its units settles.
            IDisposable scope = Logger.BeginScope("drain");
            // The pass counts one unit per kind of work queued. Each unit's settle callback counts
            // down, and the last one clears the flag.
            int outstanding = (hasEdits ? 1 : 0)
                + (hasBlocks ? 1 : 0)
                + (hasAppointments ? 1 : 0)
                + (hasWorkLog ? 1 : 0);
            Action settled = () =>
            {
                // The callback can run on another thread, so the countdown is interlocked.
                if (Interlocked.Decrement(ref outstanding) <= 0)
                {
                    _isDrainingWrites = false;
                }
            };

            try
            {
                if (hasEdits)
                {
                    await OutlookWork.RunAsync(Health, OutlookWorkKind.Write, WriteDeadline,
                        () => DrainPendingWrites(planner),
                        "Sending task edits to Outlook",
                        settled).ConfigureAwait(true);

                    JudgeWriteSpeed(planner, "task edits");
                }

                if (hasBlocks)
                {
                    await OutlookWork.RunAsync(Health, OutlookWorkKind.Write, WriteDeadline,
                        () => planner.DrainBlockCommits(),
                        "Writing the plan to the calendar",
                        settled).ConfigureAwait(true);

                    JudgeWriteSpeed(planner, "calendar blocks");
                }

                if (hasAppointments)
                {
                    await OutlookWork.RunAsync(Health, OutlookWorkKind.Write, WriteDeadline,
                        () => planner.DrainAppointmentWrites(20),
                        "Sending appointments to Outlook",
                        settled).ConfigureAwait(true);

                    JudgeWriteSpeed(planner, "appointments");
                }

                // Work log writes (time log entries).
                if (hasWorkLog)
                {
                    await OutlookWork.RunAsync(Health, OutlookWorkKind.Write, WriteDeadline,
                        () => planner.DrainJournalWrites(20),
                        "Recording time spent",
                        settled).ConfigureAwait(true);

                    JudgeWriteSpeed(planner, "work log");
                }

                // A pass whose units have all settled must not leave the flag set.
                if (outstanding <= 0)
                {
                    _isDrainingWrites = false;
                }
            }
            catch (Exception e)
            {
                Logger.LogError(
                    $"The Outlook write drain failed " +
                    $"(edits={hasEdits}, blocks={hasBlocks}, " +
                    $"appointments={hasAppointments}, workLog={hasWorkLog}; " +
                    $"{planner.Writes?.Count ?? 0} edit(s) still queued).",
                    e);
                DiagnosticLog.Snapshot("write drain failed", null);
                // On any failure the flag is cleared outright, so later drains are not blocked.
                _isDrainingWrites = false;
            }
            finally
            {
                scope.Dispose();
            }
        }

        /// <summary>
        /// Feeds the drain's own measurement of what one write cost Outlook into health.
        /// </summary>
        private static void JudgeWriteSpeed(Planner planner, string kind)
        {
            Planning.WritePacing pacing = planner?.Drain?.Pacing;
            if (pacing == null)
            {
                return;
            }

            double ms;
            if (!pacing.TakeRecentCostMs(kind, out ms))
            {
                return; // Nothing of the kind ran this pass.
            }

            Health.RecordWriteCost(kind, TimeSpan.FromMilliseconds(ms), DateTime.UtcNow);
        }

        private static void RunInboxReconcileStep()
        {
            if (Planner.Singleton == null)
            {
                return;
            }

            // Without a licence or an offline planner, the inbox reconcile is not raised.
            if (!MayPlan)
            {
                return;
            }

            // The shared store scan is skipped while a replan, an external sync or a background
            // sync suspension is in effect.
            if (IsReplanRunning() || IsExternalSyncInProgress() || IsBackgroundSyncSuspended())
            {
                return;
            }

            // The scan is a wide Outlook read, so it does not run against an Outlook that has
            // stopped answering.
            if (!Health.MayStart(OutlookWorkKind.Background, DateTime.UtcNow))
            {
                return;
            }

            RaiseInboxReconciliationDue();
        }

        /// <summary>
        /// Runs one reconciliation sweep if none is in progress.
        /// True when the sweep started running; false when it could not start, so the
        /// caller retries instead of waiting out <see cref="SyncSweepInterval"/>.
        /// </summary>
        private static bool RunSyncSweepStep(DateTime now)
        {
            Planner planner = Planner.Singleton;
            if (planner == null)
            {
                return false;
            }

            // Only the first reason that applies is reported. The order of the conditions decides
            // which one appears in the log.
            string declined = IsReplanRunning() ? "a replan is running"
                : IsExternalSyncInProgress() ? "an external sync is in progress"
                : IsBackgroundSyncSuspended() ? "background sync is suspended"
                : _isSweeping ? "a sweep is already running"
                : _isDrainingWrites ? "the drain is running"
                : !Health.MayStart(OutlookWorkKind.Background, DateTime.UtcNow) ? $"Outlook health is {Health.State}"
                : null;
            if (declined != null)
            {
                // A declined scheduled sweep is retried silently. Only sweeps that someone asked
                // for log the decline.
                if (_syncSweepRequested)
                {
                    Logger.LogInfo(
                        $"A requested sweep was declined because {declined}; retrying in {SyncSweepRetry.TotalSeconds:0}s.");
                }

                return false;
            }

            // A narrow sweep covers only the accounts that asked; a full one covers everything.
            IReadOnlyDictionary<string, bool> accounts = null;
            // A sweep is full when one was asked for or the full-sweep time has come. Otherwise it
            // covers only the accounts that asked.
            bool full = _fullSweepRequested || now >= _nextFullSweep;
            lock (_accountSweepsWanted)
            {
                if (!full && _accountSweepsWanted.Count > 0)
                {
                    // The wanted set is copied because it is cleared next. Events arriving during
                    // the sweep then start a fresh set.
                    accounts = new Dictionary<string, bool>(_accountSweepsWanted, StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    // With no accounts waiting, a sweep that is due anyway covers everything.
                    full = true;
                }

                // A full sweep covers every account, so the wanted set is cleared in both cases.
                _accountSweepsWanted.Clear();
            }

            if (full)
            {
                _fullSweepRequested = false;
                // Only a full sweep pushes back the next full one. Narrow sweeps leave that
                // schedule alone.
                _nextFullSweep = now + SyncSweepInterval;
            }

            _syncSweepRequested = false;
            // Set before the async work starts, so the drain and the next beat see the sweep at
            // once.
            _isSweeping = true;
            UiThread.Observe(RunSyncSweepAsync(planner, accounts), "reconciling tasks with Outlook");
            return true;
        }

        private static async Task RunSyncSweepAsync(Planner planner, IReadOnlyDictionary<string, bool> accounts)
        {
            Logger.BeginScope("sweep");
            Planner.SweepResult result = null;
            bool ran = await OutlookWork.RunAsync(
                Health,
                OutlookWorkKind.Background,
                SweepDeadline,
                () =>
                {
                    // Pending edits are pushed first, so the sweep reads Outlook as it stands
                    // after them.
                    DrainPendingWrites(planner);
                    result = planner.SweepTaskChanges(accounts);
                },
                "Reconciling tasks with Outlook",
                () => { _isSweeping = false; },
                false).ConfigureAwait(false);

            if (!ran || result == null)
            {
                Logger.LogWarning(
                    $"The reconciliation sweep did not run: Outlook is {Health.State}" +
                    (Health.Reason == null ? "." : $" ({Health.Reason})."),
                    null);
                return;
            }

            // A replan follows only when the sweep found that the plan no longer matched Outlook.
            if (result.PlanInvalidated)
            {
                RequestQuietReplan("Outlook changed underneath the plan", delayOverride: OutlookChangeQuietPeriod);
            }
        }

        /// <summary>
        /// Gives the next quarter-hour strictly after the reference time. 10:07:30 floors to 10:00,
        /// which is not after it, so the result is 10:15. Exactly 10:15:00 gives 10:30.
        /// </summary>
        private static DateTime GetNextQuarterBoundary(DateTime reference)
        {
            int minute = reference.Minute / 15 * 15;
            // Seconds are dropped, and the Kind is kept so the result compares with the reference.
            DateTime boundary = new DateTime(reference.Year, reference.Month, reference.Day, reference.Hour, minute, 0, reference.Kind);
            if (boundary <= reference)
            {
                boundary = boundary.AddMinutes(15);
            }

            int remainder = boundary.Minute % 15;
            if (remainder != 0)
            {
                boundary = boundary.AddMinutes(15 - remainder);
            }

            return boundary;
        }

        private static void ScheduleNextAutoReplanCheck(DateTime now)
        {
            DateTime nextReplan;
            lock (_replanHistoryLock)
            {
                if (_nextBackgroundReplan == DateTime.MinValue)
                {
                    _nextBackgroundReplan = GetNextQuarterBoundary(now);
                }

                nextReplan = _nextBackgroundReplan;
            }

            // The check is never due sooner than one second ahead. A boundary already in the past
            // would otherwise make every beat run the auto-replan step.
            DateTime earliest = now.AddSeconds(1);
            _nextAutoReplanCheck = nextReplan < earliest ? earliest : nextReplan;
        }

        /// <summary>
        /// Catches up after the machine has been asleep, as a staggered catch-up: the folder
        /// watches are re-armed and each job gets its own due time instead of all landing on
        /// the same tick.
        /// </summary>
        static void StaggerCatchUp(DateTime now)
        {
            RewatchFolders();

            ResumeCatchUp catchUp = ResumeCatchUp.From(now);
            _nextWriteDrain = catchUp.WriteDrain;
            _nextInboxReconcile = catchUp.InboxReconcile;
            _nextSyncSweep = catchUp.SyncSweep;
            _nextFullSweep = catchUp.SyncSweep;    // the catch-up sweep is the full one
            // The catch-up sweep is forced full. After it, sweeps go back to narrow ones.
            _fullSweepRequested = true;            // one full sweep, then back to narrow ones
            _nextAutoReplanCheck = catchUp.AutoReplanCheck;

            Logger.LogInfo(
                $"Catching up after a sleep: drain in {ResumeCatchUp.DrainDelay.TotalSeconds:0}s, " +
                $"inbox in {ResumeCatchUp.InboxDelay.TotalSeconds:0}s, " +
                $"sweep in {ResumeCatchUp.SweepDelay.TotalSeconds:0}s, " +
                $"replan check in {ResumeCatchUp.ReplanDelay.TotalSeconds:0}s.");
        }

        /// <summary>
        /// A replan that finished this long ago still counts as fresh, so the quarter-hour
        /// refresh skips.
        /// </summary>
        public static readonly TimeSpan QuarterHourRefreshSuppression = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Called when the account set changed: reloads the store, re-arms the folder watches,
        /// sweeps and replans.
        /// </summary>
        public static void AccountsChanged(string reason)
        {
            Planner planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            // The store is invalidated first, so the sweep and the replan below reload it.
            planner.InvalidatePlanningStore();

            RewatchFolders();
            RequestSyncSweep();
            // Marked user-initiated, so it clears a manual-replan block and can show the corner
            // window.
            RequestReplan(new ReplanRequest
            {
                Visibility = ReplanVisibility.Announced,
                Reason = string.IsNullOrWhiteSpace(reason) ? "Accounts changed" : reason,
                IsUserInitiated = true
            });
        }

        private static void RewatchFolders()
        {
            // Idempotent: releases whatever was watched and arms the current folders over.
            Planner planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            try
            {
                // Starting the watchers again is relied on to release the old folders and arm the
                // current ones.
                planner.StartWatchingTaskFolders();
                planner.StartWatchingCalendarFolders();
                planner.RewatchSweepFolders();
            }
            catch (Exception e)
            {
                Logger.LogError($"Could not re-establish the folder watches after a resume.", e);
            }

            // The contact watches are re-armed from here too.
            MyPA.Contacts.ContactSync.Rewatch();
        }

        /// <summary>
        /// Last local date the coordinator observed. When the cadence finds a later date,
        /// <see cref="CurrentDateChanged"/> is raised so long-running windows can refresh
        /// without a restart.
        /// </summary>
        private static DateTime _observedDate = DateTime.Today;

        private static void DetectDateRollover(DateTime now)
        {
            DateTime today = now.Date;
            // Only a change of date notifies; a clock move within the same day does not.
            if (today == _observedDate)
            {
                return;
            }

            _observedDate = today;
            Logger.LogInfo($"Date rolled over to {today:d}; notifying open windows.");
            CurrentDateChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// The minimum gap between alert-window prompts for replans that do not interrupt the
        /// user.
        /// </summary>
        public static TimeSpan AlertsWindowCooldown { get; set; } = TimeSpan.FromHours(3);

        /// <summary>
        /// When replans last completed.
        /// </summary>
        private static readonly object _replanHistoryLock = new object();
        private static DateTime _lastReplanCompletion = DateTime.MinValue;
        private static DateTime _lastQuietReplanCompletion = DateTime.MinValue;
        private static DateTime _nextBackgroundReplan = DateTime.MinValue;
        private static DateTime _nextScheduledAnnouncedReplan = DateTime.MinValue;
        private static DateTime _dailyRefreshRequestedDate = DateTime.MinValue;
        private static DateTime _lastAnnouncedReplanCompletion = DateTime.MinValue;
        private static DateTime? _alertsWindowShownUtc;

        public static DateTime LastReplanCompletion => GetLastReplanCompletion();

        /// <summary>
        /// Why the automatic work is not running, for the toolbar and the session log:
        /// <see cref="Tasks.ReplanPause.TaskTimer"/> while a timed task is running,
        /// <see cref="Tasks.ReplanPause.OutOfHours"/> outside the task day when background
        /// replanning is on, otherwise <see cref="Tasks.ReplanPause.None"/>.
        /// </summary>
        public static Tasks.ReplanPause CurrentPause(DateTime now)
        {
            lock (_taskTimerLock)
            {
                if (_isTaskTimerRunning)
                {
                    return Tasks.ReplanPause.TaskTimer;
                }
            }

            Planner planner = Planner.Singleton;
            if (planner != null && BackgroundReplanningEnabled && !planner.IsWithinTaskDay(now))
            {
                return Tasks.ReplanPause.OutOfHours;
            }

            return Tasks.ReplanPause.None;
        }

        private static DateTime GetLastReplanCompletion()
        {
            lock (_replanHistoryLock)
            {
                return _lastReplanCompletion;
            }
        }

        /// <summary>
        /// True when a replan finished within <paramref name="window"/>.
        /// </summary>
        private static bool HasRecentReplan(DateTime now, TimeSpan window)
        {
            DateTime last = GetLastReplanCompletion();
            if (last == DateTime.MinValue)
            {
                return false; // No replan has completed yet.
            }

            // A completion exactly one window ago no longer counts as recent.
            return (now - last) < window;
        }

        /// <summary>
        /// Stamps the completion instant. A quiet replan also stamps its own field; an announced
        /// one stamps its own and clears the scheduled daily replan.
        /// </summary>
        private static void RecordReplanCompletion(ReplanVisibility visibility)
        {
            DateTime now = DateTime.Now;
            lock (_replanHistoryLock)
            {
                // Every completion stamps the shared time, which the quarter-hour suppression
                // reads.
                _lastReplanCompletion = now;
                if (visibility == ReplanVisibility.Quiet)
                {
                    _lastQuietReplanCompletion = now;
                }
                else if (visibility == ReplanVisibility.Announced)
                {
                    _lastAnnouncedReplanCompletion = now;
                    // An announced run satisfies the daily replan, so its schedule is cleared.
                    _nextScheduledAnnouncedReplan = DateTime.MinValue;
                }
            }
        }

        private static void HookPlannerSuggestions()
        {
            if (Planner.Singleton == null)
            {
                return;
            }

            // Redundant unsubscription guards against double subscriptions.
            Planner.Singleton.MiniReplanSuggested -= Planner_MiniReplanSuggested;
            Planner.Singleton.MiniReplanSuggested += Planner_MiniReplanSuggested;
        }

        private static void UnhookPlannerSuggestions()
        {
            if (Planner.Singleton == null)
            {
                return;
            }

            Planner.Singleton.MiniReplanSuggested -= Planner_MiniReplanSuggested;
        }

        /// <summary>
        /// A staleness suggestion from the planner is answered with a quiet replan.
        /// </summary>
        private static void Planner_MiniReplanSuggested(object sender, MiniReplanSuggestedEventArgs e)
        {
            RequestQuietReplan(e?.Reason ?? "Schedule updated");
        }

        /// <summary>
        /// Performs the cadence tick's own work: the purchase prompt, the external task sync or
        /// meeting task generation, the daily refresh, the end-of-day replan, the quarter-hour
        /// refresh and the update reminder.
        /// </summary>
        private static void RunAutoReplanStep(DateTime now)
        {
            DetectDateRollover(now);

            // Before anything is decided, so the decisions below use the connection's state.
            ProbeOutlookConnection();

            MyPA.Licensing.LicenseStateSnapshot licenseState =
                MyPA.Licensing.LicenseManager.GetState();
            // Every beat reports the licence state to the observer, whether or not anything else
            // happens.
            _licenseStateObserved?.Invoke(licenseState);

            EvaluatePurchasePrompt(now, licenseState);

            // Do not start background work over an Outlook account sync that is underway.
            bool suppressPrompts = IsOutlookSyncingAccounts();

            // The external sync takes priority. Meeting tasks are generated only on beats when the
            // external sync is not due, so both never start on the same beat.
            if (licenseState.CanUseReplan && Planner.Singleton != null
                && !IsExternalSyncInProgress()
                && Health.MayStart(OutlookWorkKind.Background, DateTime.UtcNow))
            {
                // The external sync runs at most once an hour; the first one runs at the first
                // chance.
                TimeSpan syncCadence = TimeSpan.FromHours(1);
                if (Planner.Singleton.IsExternalTaskSyncEnabled
                    && (_lastExternalTaskSync == DateTime.MinValue
                        || now - _lastExternalTaskSync >= syncCadence))
                {
                    StartExternalTaskSync(now);
                }
                else if (_lastMeetingTaskGeneration == DateTime.MinValue
                         || now - _lastMeetingTaskGeneration >= MeetingTaskInterval)
                {
                    StartMeetingTaskGeneration(now);
                }
            }

            bool outlookHealthy = Health.MayStart(OutlookWorkKind.Background, DateTime.UtcNow);
            bool mayRunBackgroundOutlookWork = !suppressPrompts && outlookHealthy;

            // During an account sync or while Outlook is unhealthy, the automatic replans below
            // are delayed 10 seconds instead of requested directly.
            bool eligibleForAnnouncedReplan = licenseState.CanUseReplan && mayRunBackgroundOutlookWork;
            EvaluateDailyAnnouncedReplan(now, licenseState, eligibleForAnnouncedReplan);

            bool runAutomaticReplan = false;
            if (BackgroundReplanningEnabled)
            {
                lock (_replanHistoryLock)
                {
                    // The quarter-hour time is advanced as soon as it is due, even if the refresh
                    // below is then skipped.
                    if (_nextBackgroundReplan == DateTime.MinValue)
                    {
                        _nextBackgroundReplan = GetNextQuarterBoundary(now);
                    }

                    if (now >= _nextBackgroundReplan)
                    {
                        runAutomaticReplan = true;
                        _nextBackgroundReplan = GetNextQuarterBoundary(now);
                    }
                }
            }

            // The end-of-day run fires five minutes after the configured end hour. With an end
            // hour of 17, it fires from 17:05.
            DateTime eodTrigger = now.Date.AddHours(MyPACore.Properties.Settings.Default.LocalBlockWorkEndHour);
            DateTime grace = eodTrigger.AddMinutes(5);

            // End of day runs once per date, and on that beat it replaces the quarter-hour
            // refresh.
            if (now >= grace && _lastEodRun.Date != now.Date)
            {
                if (licenseState.CanUseReplan)
                {
                    if (eligibleForAnnouncedReplan)
                    {
                        RequestAnnouncedReplan("End of day");
                    }
                    else
                    {
                        ReplanRequest request = new ReplanRequest
                        {
                            Visibility = ReplanVisibility.Announced,
                            Reason = "End of day"
                        };
                        ScheduleDelayedReplan(TimeSpan.FromSeconds(10), request);
                    }
                }
                // Stamped even without a licence, so an unlicensed day is not retried on every
                // check.
                _lastEodRun = now;
            }
            else if (runAutomaticReplan && licenseState.CanUseReplan)
            {
                Planner planner = Planner.Singleton;
                bool hasTasks = planner != null && planner.IsWithinTaskDay(now);
                // A replan completed within QuarterHourRefreshSuppression (10 minutes) makes this
                // refresh redundant.
                bool isSuppressed = HasRecentReplan(now, QuarterHourRefreshSuppression);
                bool isFocusing = IsReplanRunning();

                if (hasTasks && !isSuppressed && !isFocusing)
                {
                    if (eligibleForAnnouncedReplan)
                    {
                        RequestQuietReplan("Quarter-hour refresh");
                    }
                    else
                    {
                        ReplanRequest request = new ReplanRequest
                        {
                            Visibility = ReplanVisibility.Quiet,
                            Reason = "Quarter-hour refresh"
                        };
                        ScheduleDelayedReplan(TimeSpan.FromSeconds(10), request);
                    }
                }
            }


            // Newer version of MyPA available
            if (MyPA.Updates.UpdateManager.HasPendingUpdate)
            {
                // The update reminder is shown on every check while an update is pending.
                _showUpdateReminderWindow?.Invoke(licenseState);
            }

            ScheduleNextAutoReplanCheck(now);
        }

        /// <summary>
        /// Asks Outlook whether it is reachable, and feeds the answer into health with the tick's
        /// own time.
        /// </summary>
        // The last zone offset seen, which a move of the clock is measured against.
        private static TimeSpan? _lastLocalOffset;

        private static void ProbeOutlookConnection()
        {
            Planner planner = Planner.Singleton;
            if (planner == null)
            {
                return;
            }

            try
            {
                // The probe's own time is recorded, so health judges this answer by when it was
                // taken.
                Health.RecordConnectionState(planner.IsOutlookConnected(), DateTime.UtcNow);
            }
            catch (Exception e)
            {
                // A backstop; logged rather than silent.
                Logger.LogVerbose($"The Outlook connection probe failed: {e.Message}");
            }
        }

        private static void RaiseHealthChanged()
        {
            try
            {
                HealthChanged?.Invoke(null, EventArgs.Empty);
            }
            catch (Exception e)
            {
                Logger.LogError("A health-change handler threw.", e);
            }
        }

        private static DateTime _lastBeat = DateTime.MinValue;

        /// <summary>
        /// Shows the purchase prompt in the corner window when the licence state calls for it,
        /// and remembers when it was last shown.
        /// </summary>
        private static void EvaluatePurchasePrompt(DateTime now, MyPA.Licensing.LicenseStateSnapshot licenseState)
        {
            if (licenseState == null)
            {
                return;
            }

            // The stored time is read once per session. A failed read leaves the prompt free to
            // show.
            if (!_purchasePromptLastShownLoaded)
            {
                _purchasePromptLastShownLoaded = true;
                try
                {
                    DateTime stored = MyPACore.Properties.Settings.Default.PurchasePromptLastShownUtc;
                    if (stored > DateTime.MinValue)
                    {
                        // The stored value's kind is set to UTC, so comparisons with UtcNow hold.
                        _purchasePromptLastShownUtc = DateTime.SpecifyKind(stored, DateTimeKind.Utc);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogVerbose($"Could not read when the purchase prompt was last shown: {e.Message}");
                }
            }

            DateTime nowUtc = DateTime.UtcNow;
            DateTime? lastShown = _purchasePromptLastShownUtc > DateTime.MinValue
                ? _purchasePromptLastShownUtc
                : (DateTime?)null;
            if (!MyPA.Licensing.PurchasePromptDecision.ShouldShow(licenseState, nowUtc, lastShown))
            {
                return;
            }

            ProgressWindow window = EnsureProgressWindow();
            // The prompt does not cover an alerts window. It is not stamped then, so it can show
            // on a later check.
            if (window == null || window.IsShowingAlerts)
            {
                return;
            }

            // Stamped before showing and saved to settings, so the pacing survives a restart.
            _purchasePromptLastShownUtc = nowUtc;
            try
            {
                MyPACore.Properties.Settings.Default.PurchasePromptLastShownUtc = nowUtc;
                MyPACore.Properties.Settings.Default.Save();
            }
            catch (Exception e)
            {
                Logger.LogError("Could not record when the purchase prompt was shown.", e);
            }

            Logger.LogInfo(
                $"Purchase prompt shown: trial status {licenseState.Status}, {licenseState.TrialDaysRemaining} day(s) remaining.");
            window.ShowPurchasePrompt(
                licenseState,
                () =>
                {
                    try
                    {
                        System.Diagnostics.Process.Start(MyPA.Licensing.LicenseManager.PurchaseUri.ToString());
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("Could not open the purchase page.", e);
                    }
                },
                MyPA.Licensing.LicenseManager.OpenActivationSettings);
        }

        /// <summary>
        /// Runs the day's refresh once, five minutes before the first scheduled start of the day
        /// or at once when that has passed.
        /// </summary>
        private static void EvaluateDailyAnnouncedReplan(DateTime now, MyPA.Licensing.LicenseStateSnapshot licenseState, bool canAutoReplan)
        {
            if (Planner.Singleton == null || licenseState == null || !licenseState.CanUseReplan)
            {
                return;
            }

            DateTime lastAnnounced;
            lock (_replanHistoryLock)
            {
                lastAnnounced = _lastAnnouncedReplanCompletion;
            }

            // An announced replan already finished today satisfies the daily refresh.
            if (lastAnnounced.Date == now.Date)
            {
                // A stale schedule is cleared. MaxValue, which marks today's refresh as already
                // requested, is left alone.
                if (_nextScheduledAnnouncedReplan != DateTime.MinValue && _nextScheduledAnnouncedReplan != DateTime.MaxValue)
                {
                    _nextScheduledAnnouncedReplan = DateTime.MinValue;
                }

                return;
            }

            DateTime due = now;
            DateTime? earliestStart = Planner.Singleton.EarliestScheduledStart;
            if (earliestStart.HasValue && earliestStart.Value.Date == now.Date)
            {
                // The refresh is due five minutes before the day's first scheduled start. A 09:00
                // start makes it due at 08:55; once 08:55 has passed, it is due at once.
                DateTime lead = earliestStart.Value.AddMinutes(-5);
                if (lead > now)
                {
                    due = lead;
                }
            }

            // Today's refresh has already been requested.
            if (_nextScheduledAnnouncedReplan == DateTime.MaxValue && _dailyRefreshRequestedDate == now.Date)
            {
                return;
            }

            // An earlier due time always wins. MinValue, and MaxValue left from an earlier day,
            // mean no schedule is held, and are replaced.
            if (_nextScheduledAnnouncedReplan == DateTime.MinValue
                || _nextScheduledAnnouncedReplan == DateTime.MaxValue
                || due < _nextScheduledAnnouncedReplan)
            {
                _nextScheduledAnnouncedReplan = due;
            }

            // While a replan is running the refresh stays due and is tried on a later check.
            if (now >= _nextScheduledAnnouncedReplan && !IsReplanRunning())
            {
                if (canAutoReplan)
                {
                    RequestQuietReplan("Daily refresh");
                }
                else
                {
                    ReplanRequest request = new ReplanRequest
                    {
                        Visibility = ReplanVisibility.Quiet,
                        Reason = "Daily refresh"
                    };
                    ScheduleDelayedReplan(TimeSpan.FromSeconds(10), request);
                }

                // MaxValue marks today's refresh as requested until an announced run completes or
                // the date changes.
                _nextScheduledAnnouncedReplan = DateTime.MaxValue;
                _dailyRefreshRequestedDate = now.Date;
            }
        }

        private static void StartMeetingTaskGeneration(DateTime now)
        {
            if (Planner.Singleton == null || IsReplanRunning())
            {
                return;
            }

            lock (_externalSyncLock)
            {
                if (_isGeneratingMeetingTasks || _isExternalSyncRunning)
                {
                    return;
                }

                // Re-checked under the lock, because a replan may have started since the first
                // check.
                if (IsReplanRunning())
                {
                    return;
                }

                _isGeneratingMeetingTasks = true;
            }

            Task.Run(() =>
            {
                bool changed = false;
                try
                {
                    // Not assume-on-end: a replan follows only when generation reports a change.
                    using (SuspendReplanning(false))
                    {
                        changed = Planner.Singleton.GenerateMeetingTasks();
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError("Failed to generate meeting tasks.", e);
                }
                finally
                {
                    // Stamped even after a failure, so a failing generation waits
                    // MeetingTaskInterval rather than retrying every check.
                    _lastMeetingTaskGeneration = DateTime.Now;
                    lock (_externalSyncLock)
                    {
                        _isGeneratingMeetingTasks = false;
                    }
                }

                if (changed)
                {
                    RequestQuietReplan("Meeting tasks changed");
                }
            });
        }

        private static void StartExternalTaskSync(DateTime now)
        {
            if (Planner.Singleton == null)
            {
                return;
            }

            if (IsReplanRunning())
            {
                return;
            }

            lock (_externalSyncLock)
            {
                if (_isExternalSyncRunning)
                {
                    return;
                }

                if (IsReplanRunning())
                {
                    return;
                }

                _isExternalSyncRunning = true;
            }

            // The first sync looks back one hour; later ones look back to the previous sync.
            DateTime since = _lastExternalTaskSync == DateTime.MinValue
                ? DateTime.Now.AddHours(-1)
                : _lastExternalTaskSync;

            Task.Run(() =>
            {
                bool changed = false;
                try
                {
                    // Assume-on-end: a quiet replan follows the suspension even if no request
                    // arrived while it lasted.
                    using (SuspendReplanning(true))
                    {
                        changed = Planner.Singleton.SyncExternalTasksIncremental(since);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError("Failed to run incremental external task sync.", e);
                }
                finally
                {
                    // Stamped in finally, so a failing sync waits out the hour like a successful
                    // one.
                    _lastExternalTaskSync = DateTime.Now;
                    lock (_externalSyncLock)
                    {
                        _isExternalSyncRunning = false;
                    }
                }

                if (changed)
                {
                    TaskBoardWindowController.InvokeOnDispatcher(window => window.NotifyExternalTasksChanged());
                    RequestQuietReplan("External tasks updated");
                }
            });
        }

        private static ReplanRequest CombineRequests(ReplanRequest existing, ReplanRequest incoming)
        {
            if (incoming == null)
            {
                // A clone is returned, so a queued request is never the caller's own object.
                return existing != null ? CloneRequest(existing) : null;
            }

            if (existing == null)
            {
                return CloneRequest(incoming);
            }

            // Merging keeps the stronger of each flag. Announced beats quiet; showing errors and
            // suppressing the window are kept if either asked. For the callbacks and the reason,
            // the newer request wins unless it left them empty.
            return new ReplanRequest
            {
                DisplayErrors = existing.DisplayErrors || incoming.DisplayErrors,
                EnsurePrimaryAccountConfigured = incoming.EnsurePrimaryAccountConfigured ?? existing.EnsurePrimaryAccountConfigured,
                AgendaWindow = incoming.AgendaWindow ?? existing.AgendaWindow,
                ShowAlerts = incoming.ShowAlerts ?? existing.ShowAlerts,
                Visibility = existing.Visibility == ReplanVisibility.Announced || incoming.Visibility == ReplanVisibility.Announced
                    ? ReplanVisibility.Announced
                    : ReplanVisibility.Quiet,
                Reason = !string.IsNullOrEmpty(incoming.Reason) ? incoming.Reason : existing.Reason,
                SuppressProgressWindow = existing.SuppressProgressWindow || incoming.SuppressProgressWindow,
                IsUserInitiated = existing.IsUserInitiated || incoming.IsUserInitiated
            };
        }

        private static ReplanRequest CloneRequest(ReplanRequest source)
        {
            if (source == null)
            {
                return null;
            }

            return new ReplanRequest
            {
                DisplayErrors = source.DisplayErrors,
                EnsurePrimaryAccountConfigured = source.EnsurePrimaryAccountConfigured,
                AgendaWindow = source.AgendaWindow,
                ShowAlerts = source.ShowAlerts,
                Visibility = source.Visibility,
                Reason = source.Reason,
                SuppressProgressWindow = source.SuppressProgressWindow,
                IsUserInitiated = source.IsUserInitiated
            };
        }

        private static bool ShouldDisplaySyncWarning(string warning)
        {
            if (string.IsNullOrWhiteSpace(warning))
            {
                return false;
            }

            // Warnings that mention either of these two names, in any case, are not shown in the
            // corner window.
            return warning.IndexOf("hubspot", StringComparison.OrdinalIgnoreCase) < 0
                && warning.IndexOf("jira", StringComparison.OrdinalIgnoreCase) < 0;
        }

        private static string CombineWarningMessages(params string[] messages)
        {
            if (messages == null)
            {
                return null;
            }

            // Blank messages are dropped. When every message is blank the result is null rather
            // than an empty string.
            List<string> present = messages.Where(m => !string.IsNullOrWhiteSpace(m)).ToList();
            return present.Count != 0 ? string.Join(Environment.NewLine, present) : null;
        }

        private static string BuildUnsetWorkLocationWarning(IEnumerable<TaskDay> days)
        {
            if (days == null)
            {
                return null;
            }

            List<DateTime> dates = days
                .Where(d => d != null && !d.Location.HasValue)
                .Select(d => d.Date.Date)
                .Distinct()
                .OrderBy(d => d)
                .ToList();
            if (dates.Count == 0)
            {
                return null;
            }

            string formatted = FormatUnsetLocationDates(dates);
            if (dates.Count != 1)
            {
                return "Work location is not set for " + formatted + ". These days will default to Home.";
            }

            return "Work location is not set for " + formatted + ". It will default to Home.";
        }

        private static string FormatUnsetLocationDates(IList<DateTime> dates)
        {
            // At most three dates are listed. Five dates read "Mon 3 Jun, Tue 4 Jun, Wed 5 Jun
            // (and 2 more)". The format follows the current culture.
            string formatted = string.Join(", ", dates.Take(3).Select(d => d.ToString("ddd d MMM")));
            if (dates.Count > 3)
            {
                formatted += $" (and {dates.Count - 3} more)";
            }

            return formatted;
        }

        private sealed class BackgroundSyncSuspensionScope : IDisposable
        {
            private bool _disposed;

            public void Dispose()
            {
                // A second Dispose does nothing, so a scope disposed twice does not release
                // another caller's suspension.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                lock (_backgroundSyncLock)
                {
                    // The count never goes below zero.
                    if (_backgroundSyncSuspensionCount > 0)
                    {
                        _backgroundSyncSuspensionCount--;
                    }
                }
            }
        }

        private sealed class ReplanSuspensionScope : IDisposable
        {
            private bool _disposed;

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                // Marked disposed before ending the suspension, so a re-entrant Dispose does not
                // end it twice.
                _disposed = true;
                EndReplanSuspension();
            }
        }
    }
}
