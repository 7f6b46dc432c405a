/*
 * Starts dedicated STA threads that each run a WPF dispatcher, and routes cross-thread calls and
 * unhandled errors through them. StartDispatcher blocks until the new thread has published its
 * dispatcher, and each dispatcher it makes logs its unhandled exceptions, marks them handled and
 * calls NotifyUser. NotifyUser allows at most one alert per quiet period and shows it on a shared
 * "Corner" dispatcher that is created on demand. The two TryInvoke methods run work inline when
 * already on the target thread; otherwise they wait a bounded time and turn timeouts and dispatch
 * errors into false or a fallback value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace MyPA
{
    /// <summary>Runs window code on its own thread.</summary>
    public static class UiThread
    {
        private static readonly object NotifySync = new();

        /// <summary>
        /// Starts at MinValue, so the first alert is never held back.
        /// </summary>
        private static DateTime _lastNotifiedUtc = DateTime.MinValue;
        private static readonly TimeSpan NotifyQuietPeriod = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The shared alert thread's dispatcher, guarded by NotifySync.
        /// </summary>
        private static Dispatcher? _corner;
        /// <summary>
        /// Used only in ShowErrorPanel, which runs on the corner dispatcher.
        /// </summary>
        private static ProgressWindow? _errorPanel;

        internal static TimeSpan DispatcherPatience { get; set; } = TimeSpan.FromSeconds(2);

        internal static Dispatcher StartDispatcher(string name, bool perMonitorDpi = true)
        {
            Dispatcher? created = null;
            var ready = new ManualResetEvent(false);

            var worker = new Thread(() =>
            {
                // DPI awareness is set on the thread before any window can exist on it.
                if (perMonitorDpi) DpiSetup.MakeThreadPerMonitorAware();
                else DpiSetup.MakeThreadSystemAware();
                var dispatcher = Dispatcher.CurrentDispatcher;
                // Installs the dispatcher context, so awaits on this thread resume here.
                SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(dispatcher));
                // Each unhandled exception on this dispatcher is logged and marked handled, so it
                // does not end the thread.
                dispatcher.UnhandledException += (sender, args) => args.Handled = HandleOnUiThread(name, args.Exception);
                created = dispatcher;
                // Signals before Run, because Run blocks for the rest of the thread's life.
                ready.Set();
                Dispatcher.Run();
            })
            {
                // A background thread, so a UI thread that is still running does not keep the
                // process alive.
                IsBackground = true,
                Name = name + " UI",
            };
            // WPF windows need an STA thread.
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
            // Blocks the caller until created has been assigned on the new thread.
            ready.WaitOne();
            return created!;
        }

        internal static bool TryInvoke(Dispatcher? dispatcher, Action action, string what)
        {
            if (dispatcher == null || action == null) return false;
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return false;
            // Already on the target thread: the action runs directly, and any exception it throws
            // reaches the caller.
            if (dispatcher.CheckAccess()) { action(); return true; }
            try
            {
                // A timeout returns false but does not cancel anything: the action stays queued,
                // e.g. with the 2-second default, a busy thread may still run it later.
                if (dispatcher.InvokeAsync(action).Wait(DispatcherPatience) == DispatcherOperationStatus.Completed) return true;
                Logger.LogError(
                    $"Gave up waiting on the window thread while {what}. It is still queued there and will run when that thread is free.");
                return false;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not reach the window thread while {what}.", ex);
                return false;
            }
        }

        internal static T? TryInvoke<T>(Dispatcher? dispatcher, Func<T?> question, T? ifItCannotAnswer, string what)
        {
            if (dispatcher == null || question == null) return ifItCannotAnswer;
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return ifItCannotAnswer;
            // Inline answer on the target thread, as in the Action overload.
            if (dispatcher.CheckAccess()) return question();
            try
            {
                var operation = dispatcher.InvokeAsync(question);
                // On a timeout the fallback is returned, and an answer that arrives later is
                // discarded.
                if (operation.Wait(DispatcherPatience) == DispatcherOperationStatus.Completed) return operation.Result;
                Logger.LogError($"The window thread did not answer while {what}; " +
                                $"assuming {ifItCannotAnswer}.");
                return ifItCannotAnswer;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not reach the window thread while {what}.", ex);
                return ifItCannotAnswer;
            }
        }

        /// <summary>
        /// Always reports the exception as handled; logging failures are swallowed, so the handler
        /// itself does not throw.
        /// </summary>
        private static bool HandleOnUiThread(string window, Exception? exception)
        {
            try
            {
                Logger.LogError($"Unhandled exception on the {window} window.", exception);
                PopupTrace.Write($"Unhandled exception on the {window} window: {exception}");
            }
            catch { }
            NotifyUser();
            return true;
        }

        /// <summary>Shows a brief error alert, at most once every 30 seconds.</summary>
        public static void NotifyUser()
        {
            try
            {
                lock (NotifySync)
                {
                    // The check and the timestamp happen under one lock, e.g. errors at 0 s and 20
                    // s show one alert, and a third at 31 s shows another.
                    if (DateTime.UtcNow - _lastNotifiedUtc < NotifyQuietPeriod) return;
                    _lastNotifiedUtc = DateTime.UtcNow;
                }
                var dispatcher = CornerDispatcher();
                if (dispatcher == null) return;
                // Queued at background priority and not waited on, so the failing thread does not
                // wait for the alert.
                dispatcher.BeginInvoke(
                    (Action)ShowErrorPanel,
                    DispatcherPriority.Background);
            }
            catch { }
        }

        internal static Dispatcher? CornerDispatcher()
        {
            lock (NotifySync)
            {
                // Starts the corner thread on first use, and again whenever the old dispatcher has
                // begun shutting down.
                if (_corner == null || _corner.HasShutdownStarted)
                {
                    _corner = StartDispatcher("Corner", perMonitorDpi: true);
                }
                return _corner;
            }
        }

        public static void Observe(this Task task, string what)
        {
            if (task == null)
            {
                return;
            }

            // Only a faulted task logs and alerts; success and cancellation pass silently.
            task.ContinueWith(
                finished =>
                {
                    try
                    {
                        // GetBaseException unwraps the AggregateException, so the log shows the
                        // underlying error.
                        Logger.LogError($"Failed while {what}.", finished.Exception?.GetBaseException());
                    }
                    catch { }
                    NotifyUser();
                },
                System.Threading.CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
        }

        private static void ShowErrorPanel()
        {
            try
            {
                // A new panel is created when there is none yet or the old one's dispatcher is
                // shutting down.
                if (_errorPanel == null || (_errorPanel.Dispatcher?.HasShutdownStarted ?? false))
                    _errorPanel = new ProgressWindow();
                _errorPanel.ShowError(
                    "Something went wrong in MyPA and the action may not have completed. " +
                    "The details have been logged" +
                    (string.IsNullOrEmpty(Logger.LogFilePath) ? "." : $" to {Logger.LogFilePath}."));
            }
            catch { }
        }
    }
}
