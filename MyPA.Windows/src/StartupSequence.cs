using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MyPA.Contacts;
using MyPA.Licensing;
using MyPA.Planning;

namespace MyPA
{
    /// <summary>
    /// What the add-in does in what order when it starts, written down in one place.
    ///
    /// It returns a task, which the startup paths may fire and forget - but calling it
    /// while one is running returns the running one, so it is safe to await without
    /// starting it again.
    /// </summary>
    public static class StartupSequence
    {
        private static readonly object _gate = new object();
        private static readonly TimeSpan FirstReplanTimeout = TimeSpan.FromMinutes(10);

        private static Task _run;
        private static CancellationTokenSource _cancellation;

        /// <summary>
        /// Why the last run did not get as far as planning, or null if it was not blocked.
        /// </summary>
        public static string BlockedBy { get; private set; }

        /// <summary>
        /// The task of the run in progress or last run, or an already-complete one if
        /// there has been none.
        /// </summary>
        public static Task WhenReady
        {
            get
            {
                lock (_gate)
                {
                    return _run ?? Task.CompletedTask;
                }
            }
        }

        /// <summary>
        /// True once a run has ended, however it ended.
        /// </summary>
        public static bool HasRun { get; private set; }

        /// <summary>
        /// True if the last run was stopped before it finished.
        /// </summary>
        public static bool WasCancelled { get; private set; }

        /// <summary>
        /// Starts the sequence, or returns the run already in progress.
        /// </summary>
        public static Task RunAsync(
            LicenseStateSnapshot licenseState = null,
            bool showProgress = true,
            IProgress<StoreLoadProgress> progress = null)
        {
            lock (_gate)
            {
                // A finished run is replaced rather than returned, so after a run completes the
                // next call starts a new one.
                if (_run != null && !_run.IsCompleted)
                {
                    return _run;
                }

                // The old source is replaced without being disposed, so a Cancel aimed at it
                // afterwards can still call it without error.
                _cancellation = new CancellationTokenSource();
                _run = RunCoreAsync(licenseState, showProgress, progress, _cancellation.Token);
                return _run;
            }
        }

        /// <summary>
        /// Runs the sequence again if the last run was blocked and planning is now possible.
        /// </summary>
        public static bool ResumeIfBlocked(string reason)
        {
            // Read without the gate; a run starting at the same moment may leave BlockedBy stale
            // for this check.
            if (BlockedBy == null)
            {
                return false;
            }

            lock (_gate)
            {
                if (_run != null && !_run.IsCompleted)
                {
                    return true; // One is already on the way.
                }
            }

            // The run is only restarted if planning is now possible, so a sequence that is still
            // blocked does not run again and log the same block.
            if (!AccountConfigurationHelper.GetReadiness().CanPlan)
            {
                return false;
            }

            Logger.LogInfo("Startup: resuming - " + reason + ".");
            UiThread.Observe(RunAsync(), "resuming the startup sequence");
            return true;
        }

        /// <summary>
        /// Stops a run in progress, for shutdown.
        /// </summary>
        public static void Cancel()
        {
            CancellationTokenSource source;
            lock (_gate)
            {
                source = _cancellation;
            }

            try
            {
                source?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static async Task RunCoreAsync(
            LicenseStateSnapshot licenseState,
            bool showProgress,
            IProgress<StoreLoadProgress> observer,
            CancellationToken cancellationToken)
        {
            var watch = Stopwatch.StartNew();
            WasCancelled = false;
            // Both are reset at the start, so they describe only this run and never a mix with an
            // earlier one.
            BlockedBy = null;

            ProgressWindow window = null;
            try
            {
                // Licensing comes first, so that nothing else is loaded when the add-in
                // may not plan.
                var readiness = AccountConfigurationHelper.GetReadiness(licenseState);
                if (!readiness.CanPlan)
                {
                    BlockedBy = readiness.Headline;
                    Logger.LogInfo("Startup: not planning - " + readiness.Headline + ".");
                    return;
                }

                if (showProgress)
                {
                    window = ReplanCoordinator.EnsureProgressWindow();
                    window?.ShowStartupProgress("MyPA - Starting...", Cancel);
                }

                StoreLoadProgress lastReport = null;

                // The window text is built from the last store report together with the
                // coordinator's current health, so a health change refreshes it without a new
                // store report.
                void Report()
                {
                    if (window == null)
                    {
                        return;
                    }

                    var health = ReplanCoordinator.Health;
                    var text = StoreLoadProgressText.Describe(lastReport, health.State, health.Reason);
                    window.ReportStartupProgress(text, lastReport?.Processed ?? 0, lastReport?.Total ?? 0);
                }

                EventHandler onHealthChanged = (s, e) => Report();
                ReplanCoordinator.HealthChanged += onHealthChanged;

                Action<StoreLoadProgress> record = report =>
                {
                    lastReport = report;
                    Report();
                    observer?.Report(report);
                };

                // Progress<T> runs its callback on the captured context; it is created here, on
                // the calling thread, so lastReport and the window are updated there.
                IProgress<StoreLoadProgress> progress = window == null && observer == null
                    ? null
                    : new Progress<StoreLoadProgress>(record);

                try
                {
                    await ReplanCoordinator.EnsureStoreLoadedAsync(progress, cancellationToken).ConfigureAwait(true);

                    // Cancellation is checked between the steps, so a cancelled token skips the
                    // loads that follow instead of starting them.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        await ContactSync.LoadAsync(progress, cancellationToken).ConfigureAwait(true);
                    }

                    if (!cancellationToken.IsCancellationRequested)
                    {
                        try
                        {
                            await ContactSync.CatchUpAsync(progress, cancellationToken).ConfigureAwait(true);
                        }
                        catch (Exception ex)
                        {
                            // Not worth blocking startup on.
                            Logger.LogError("Startup: the sent-mail read for contacts did not finish.", ex);
                        }
                    }
                }
                finally
                {
                    // The handler is removed in a finally block, so an exception from a load still
                    // leaves no handler on the static event.
                    ReplanCoordinator.HealthChanged -= onHealthChanged;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    WasCancelled = true;
                    Logger.LogInfo("Startup: the store load was cancelled. The add-in is usable but unplanned.");
                    return;
                }

                // The zeroes mean there is no count for this phase; the report is sent only to
                // update the phase text.
                record(new StoreLoadProgress(StoreLoadPhase.Planning, 0, 0, 0, 0));

                await RunFirstReplanAsync(cancellationToken).ConfigureAwait(true);

                record(new StoreLoadProgress(StoreLoadPhase.Finished, 0, 0, 0, 0));
                // The first replan ends on success, on failure, on the timeout, or on
                // cancellation, so the cancel state is read again after it.
                WasCancelled = cancellationToken.IsCancellationRequested;
            }
            catch (Exception ex)
            {
                Logger.LogError("Startup did not finish.", ex);
                DiagnosticLog.Snapshot("startup did not finish", null);
            }
            finally
            {
                HasRun = true;
                window?.FinishStartupProgress();

                watch.Stop();
                Logger.LogInfo(string.Format("Startup finished in {0}ms (cancelled={1}).", watch.ElapsedMilliseconds, WasCancelled));
            }
        }

        private static async Task RunFirstReplanAsync(CancellationToken cancellationToken)
        {
            // RunContinuationsAsynchronously keeps the code after the await off the thread that
            // raises ReplanCompleted or ReplanFailed.
            var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            EventHandler<ReplanLifecycleEventArgs> onCompleted = (s, e) => finished.TrySetResult(true);
            EventHandler onFailed = (s, e) => finished.TrySetResult(false);

            // The handlers are attached before the request, so a replan that ends at once is still
            // caught.
            ReplanCoordinator.ReplanCompleted += onCompleted;
            ReplanCoordinator.ReplanFailed += onFailed;

            try
            {
                // Waiting is limited to FirstReplanTimeout (10 minutes); the timeout and a cancel
                // both end the wait as not done, and nothing is thrown.
                ReplanCoordinator.RequestAnnouncedReplan("Outlook startup");

                using (var timeout = new CancellationTokenSource(FirstReplanTimeout))
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, cancellationToken))
                using (linked.Token.Register(() => finished.TrySetResult(false)))
                {
                    await finished.Task.ConfigureAwait(true);
                }
            }
            finally
            {
                ReplanCoordinator.ReplanCompleted -= onCompleted;
                ReplanCoordinator.ReplanFailed -= onFailed;
            }
        }

        /// <summary>
        /// For tests, which reset everything else: a later start must run as the first.
        /// </summary>
        internal static void Reset()
        {
            lock (_gate)
            {
                _run = null;
                _cancellation = null;
            }
            HasRun = false;
            WasCancelled = false;
        }
    }
}
