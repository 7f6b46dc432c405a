/*
 * Caches a single Day Plan window on a dedicated UI thread and routes requests from other threads
 * to it. ShowAgenda and PreloadAgenda take a lock, start or reuse that thread's dispatcher, and
 * then either reuse the cached window or build one on that thread while the caller waits. The
 * shared fields _dispatcher and _window are cleared when the window closes, when the dispatcher
 * finishes shutting down, or when a lookup finds the cached window tied to a dispatcher that is
 * shutting down. The completion helpers open the window first and then queue their work onto its
 * thread. Three value converters supply small display rules for the window's bindings.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace MyPA
{
    /// <summary>Visible only when the count is zero.</summary>
    public sealed class CountToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a boxed int equal to zero gives Visible; null, non-int values and any non-zero
            // count collapse.
            return value is int count && count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// One-way only: a binding that writes back gets NotSupportedException.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>Gets a task word right on simple counts.</summary>
    public sealed class CountToTasksTooltipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-int value counts as zero, so it shows "0 tasks".
            var count = value is int c ? c : 0;
            // Only exactly 1 takes the singular; 0 and negative counts get the plural, e.g. 3
            // gives "3 tasks".
            return count == 1 ? "1 task" : $"{count} tasks";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>Shows a due group's header; any other value passes through unchanged.</summary>
    public sealed class TaskDueGroupToHeaderConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is TaskDueGroup g) return AgendaWindow.FormatDueGroupHeader(g);
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Static, process-wide owner of the Day Plan window; its fields are read and written from
    /// several threads.
    /// </summary>
    public static class AgendaWindowController
    {
        /// <summary>
        /// Serializes ShowAgenda and PreloadAgenda, so two callers cannot both see no window and
        /// each create one.
        /// </summary>
        private static readonly object SyncRoot = new();
        /// <summary>
        /// Set on the calling thread in CreateWindow, cleared in EnsureDispatcher and by
        /// compare-exchange in the close and shutdown handlers; readers recheck it through
        /// GetLiveWindow.
        /// </summary>
        private static AgendaWindow? _window;
        /// <summary>
        /// The Day Plan thread's dispatcher; replaced by a new thread once shutdown has started on
        /// it.
        /// </summary>
        private static Dispatcher? _dispatcher;

        /// <summary>Opens the Day Plan, or brings the open one forward, on its own thread.</summary>
        public static AgendaWindow? ShowAgenda(DateTime? date = null, string? appointmentId = null)
        {
            lock (SyncRoot)
            {
                // Starts a new UI thread if there is none or the old one has begun shutting down.
                var dispatcher = EnsureDispatcher();
                var existing = GetLiveWindow(dispatcher);
                if (existing == null)
                {
                    // No live window: one is built and shown at once, with the caller blocked
                    // until the constructor has run on the UI thread.
                    existing = CreateWindow(dispatcher, date, appointmentId, deferInitialLoad: false);
                }
                else
                {
                    var window = existing;
                    // Queued without waiting, so the caller returns before the window is restored
                    // or activated.
                    dispatcher.InvokeAsync(() =>
                    {
                        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                        if (!window.IsVisible) window.Show();
                        window.Activate();
                        // Navigation runs only when a date or appointment was asked for; a bare
                        // call just brings the window forward.
                        if (date.HasValue || !string.IsNullOrEmpty(appointmentId)) window.NavigateTo(date, appointmentId);
                    });
                }

                if (existing != null)
                {
                    var window = existing;
                    // Queued for new and existing windows alike; for an existing one it comes
                    // after the restore and navigate step, because the dispatcher runs operations
                    // of equal priority in the order they were queued.
                    dispatcher.InvokeAsync(() => window.EnsureInitialLoad());
                }
                return existing;
            }
        }

        /// <summary>Opens the Day Plan and shows the timesheet for the given day.</summary>
        public static AgendaWindow? ShowTimesheet(DateTime? date = null)
        {
            // The timesheet step is queued on the window's dispatcher after the show and
            // initial-load work that ShowAgenda already queued.
            var window = ShowAgenda();
            if (window == null) return null;
            // Keeps only the date part, and a null date means today, e.g. a value at 14:30 becomes
            // that same day at 00:00.
            var day = (date ?? DateTime.Today).Date;
            window.Dispatcher.InvokeAsync(() => window.ShowTimesheet(day));
            return window;
        }

        /// <summary>What is running now.</summary>
        public static AgendaWindow? CurrentWindow
        {
            get
            {
                var window = _window;
                // GetLiveWindow is given the window's own dispatcher, so this returns null only
                // when that dispatcher has begun shutting down, and then the cache is cleared as
                // well.
                return window == null ? null : GetLiveWindow(window.Dispatcher);
            }
        }

        /// <summary>Runs an action on the open Day Plan's thread, if there is one.</summary>
        public static void InvokeOnDispatcher(Action<AgendaWindow> action)
        {
            if (action == null) return;
            var cached = _window;
            var window = cached == null ? null : GetLiveWindow(cached.Dispatcher);
            if (window == null) return;
            var dispatcher = window.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted) return;
            // Blocks for up to UiThread.DispatcherPatience; when already on the window's thread,
            // the action runs inline.
            UiThread.TryInvoke(dispatcher, () => action(window), "updating the Day Plan");
        }

        /// <summary>Saves a finished task.</summary>
        public static bool TryMarkTaskDone(string taskId)
        {
            if (string.IsNullOrEmpty(taskId)) return false;
            var done = false;
            // done is written on the UI thread; it reads true only if the call finished within the
            // wait, and stays false on a timeout even if the action runs later.
            InvokeOnDispatcher(window => done = window.TryMarkTaskDone(taskId));
            return done;
        }

        /// <summary>Opens the Day Plan and asks about a stopped timer on the task's card, falling back to the popup.</summary>
        public static void ShowCompletionForTask(string taskId, int minutesWorked, bool completedWork = false)
        {
            if (string.IsNullOrEmpty(taskId)) return;
            // Whatever ShowAgenda queued already sits ahead of the panel request on the same
            // dispatcher.
            ShowAgenda();
            if (CurrentWindow == null)
            {
                // Each failure path in these completion helpers calls EndCompletionHold before
                // returning.
                ReplanCoordinator.EndCompletionHold();
                Logger.LogError("The Day Plan could not be opened to ask about a stopped timer.");
                return;
            }
            // InvokeOnDispatcher waits only for the open to be started and the continuation
            // attached, not for the panel to open; the continuation deals with the outcome.
            InvokeOnDispatcher(window =>
                window.OpenCompletionForTaskAsync(taskId, minutesWorked, completedWork)
                    .ContinueWith(t =>
                    {
                        // A true result means the card panel opened; false, a fault or a
                        // cancellation all fall back to the popup.
                        if (t.Status == TaskStatus.RanToCompletion && t.Result) return;
                        if (t.IsFaulted) Logger.LogError($"The completion panel for task {taskId} failed to open; asking about the stop in the popup instead.", t.Exception);
                        else if (t.IsCanceled) Logger.LogError($"The completion panel for task {taskId} was cancelled before it opened; asking about the stop in the popup instead.");
                        else Logger.LogInfo($"No card for task {taskId}; asking about the stop in the popup instead.");
                        // May run on whichever thread completes the task;
                        // ShowCompletionWithoutCard goes back through ShowAgenda and
                        // InvokeOnDispatcher, which runs inline when already on the window thread.
                        ShowCompletionWithoutCard(taskId, minutesWorked, completedWork);
                    }, System.Threading.CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default)
            );
        }

        /// <summary>Shows the window and opens a card.</summary>
        public static void ShowCompletionOnBoard(string taskId, int minutesWorked, bool completedWork = false)
        {
            if (string.IsNullOrEmpty(taskId)) return;
            ShowAgenda();
            if (CurrentWindow == null)
            {
                ReplanCoordinator.EndCompletionHold();
                Logger.LogError("The Planner could not be opened to ask about a stopped timer.");
                return;
            }
            InvokeOnDispatcher(window =>
            {
                // The task is resolved on the window thread, inside the same bounded wait as the
                // rest of the action.
                var task = WorkLogRecorder.ResolveTask(taskId);
                if (task == null)
                {
                    ReplanCoordinator.EndCompletionHold();
                    Logger.LogError($"Could not find task {taskId} to ask about the work just stopped.");
                    return;
                }
                window.ShowCompletionOnBoard(task, minutesWorked, completedWork);
            });
        }

        /// <summary>Shows the window and opens the popup.</summary>
        public static void ShowCompletionWithoutCard(string taskId, int minutesWorked, bool completedWork = false)
        {
            if (string.IsNullOrEmpty(taskId)) return;
            ShowAgenda();
            if (CurrentWindow == null)
            {
                ReplanCoordinator.EndCompletionHold();
                Logger.LogError("The Day Plan could not be opened to ask about a stopped timer.");
                return;
            }
            InvokeOnDispatcher(window =>
            {
                // Same lookup as in ShowCompletionOnBoard; an unknown id ends the hold rather than
                // showing the popup.
                var task = WorkLogRecorder.ResolveTask(taskId);
                if (task == null)
                {
                    ReplanCoordinator.EndCompletionHold();
                    Logger.LogError($"Could not find task {taskId} to ask about the work just stopped.");
                    return;
                }
                window.ShowCompletionForTaskWithoutCard(task, minutesWorked, completedWork);
            });
        }

        /// <summary>Opens the Day Plan and shows triage for a mail folder.</summary>
        public static void ShowTriage(string folderEntryId, string storeId)
        {
            // No window check follows here; if no window is live, InvokeOnDispatcher does nothing.
            ShowAgenda();
            InvokeOnDispatcher(window => window.ShowTriageForFolder(folderEntryId, storeId));
        }

        /// <summary>Creates the Day Plan hidden, with its first load deferred, if none is open.</summary>
        public static void PreloadAgenda(DateTime? date = null, string? appointmentId = null)
        {
            lock (SyncRoot)
            {
                var dispatcher = EnsureDispatcher();
                // An existing window, shown or hidden, is left as it is.
                if (GetLiveWindow(dispatcher) != null) return;
                // Built hidden: deferInitialLoad also skips Show in CreateWindow, and a later
                // ShowAgenda shows it because it is not visible.
                CreateWindow(dispatcher, date, appointmentId, deferInitialLoad: true);
            }
        }

        /// <summary>
        /// Returns the cached window only while it belongs to the given dispatcher and that
        /// dispatcher is not shutting down; otherwise it clears the cache, but only if no other
        /// thread has replaced it in the meantime.
        /// </summary>
        private static AgendaWindow? GetLiveWindow(Dispatcher? dispatcher)
        {
            var window = _window;
            if (window == null) return null;
            var windowDispatcher = window.Dispatcher;
            // A null dispatcher argument also counts as a mismatch.
            if (dispatcher == null || windowDispatcher != dispatcher || windowDispatcher.HasShutdownStarted)
            {
                System.Threading.Interlocked.CompareExchange(ref _window, null, window);
                return null;
            }
            return window;
        }

        /// <summary>
        /// Must be called from a thread other than the one that runs the dispatcher, because it
        /// blocks until that dispatcher has run the constructor.
        /// </summary>
        private static AgendaWindow CreateWindow(Dispatcher dispatcher, DateTime? date, string? appointmentId, bool deferInitialLoad)
        {
            AgendaWindow? created = null;
            var windowReady = new System.Threading.ManualResetEvent(false);
            var operation = dispatcher.InvokeAsync(() =>
            {
                try
                {
                    var window = new AgendaWindow(date, appointmentId, deferInitialLoad);
                    // Subscribed before Show, so closing the window at any point clears the cache
                    // and stops the thread.
                    window.Closed += Window_Closed;
                    if (!deferInitialLoad) window.Show();
                    created = window;
                }
                finally
                {
                    windowReady.Set();
                }
            });
            // Covers an abort that happens after the operation was queued; the status check on the
            // next line covers one that happened before the handler was attached.
            operation.Aborted += (s, e) => windowReady.Set();
            if (operation.Status == DispatcherOperationStatus.Aborted) windowReady.Set();
            // Blocks the calling thread until the window thread has run the constructor; the
            // finally sets the event even if construction throws, and an aborted operation sets
            // it too, so the caller is never left waiting. After a throw or an abort, created
            // stays null.
            windowReady.WaitOne();
            // Written on the calling thread after the wait, while ShowAgenda or PreloadAgenda
            // still holds SyncRoot.
            _window = created!;
            return created!;
        }

        private static void Window_Closed(object? sender, EventArgs e)
        {
            if (sender is not AgendaWindow window) return;

            window.Closed -= Window_Closed;
            // Clears the cache only if it still points at this window, so a newer window is not
            // dropped.
            System.Threading.Interlocked.CompareExchange(ref _window, null, window);
            var dispatcher = window.Dispatcher;
            if (dispatcher != null && !dispatcher.HasShutdownStarted)
            {
                // Closing the window ends its thread: the dispatcher shuts down at background
                // priority, after pending higher-priority work, and Dispatcher_ShutdownFinished
                // then clears the shared fields.
                dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Called only while SyncRoot is held.
        /// </summary>
        private static Dispatcher EnsureDispatcher()
        {
            var current = _dispatcher;
            if (current != null && !current.HasShutdownStarted) return current;

            // A dispatcher that has started shutting down is dropped along with its window before
            // a new thread named "Agenda UI" is started.
            _dispatcher = null;
            _window = null;
            var dispatcher = UiThread.StartDispatcher("Agenda");
            // Subscribed before the dispatcher is published, so the cleanup handler is in place
            // from the start.
            dispatcher.ShutdownFinished += Dispatcher_ShutdownFinished;
            _dispatcher = dispatcher;
            return dispatcher;
        }

        private static void Dispatcher_ShutdownFinished(object? sender, EventArgs e)
        {
            if (sender is not Dispatcher dispatcher) return;
            dispatcher.ShutdownFinished -= Dispatcher_ShutdownFinished;
            // The compare-exchange keeps a newer dispatcher, started after this one began shutting
            // down, from being cleared.
            System.Threading.Interlocked.CompareExchange(ref _dispatcher, null, dispatcher);
            var cached = _window;
            // The window is cleared only when it belongs to the dispatcher that has just finished.
            if (cached != null && ReferenceEquals(cached.Dispatcher, dispatcher))
                System.Threading.Interlocked.CompareExchange(ref _window, null, cached);
        }
    }
}
