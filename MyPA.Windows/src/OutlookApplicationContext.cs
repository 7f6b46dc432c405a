using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    public static class OutlookApplicationContext
    {
        private static Outlook.Application _provider;
        private static Dispatcher _mainDispatcher;

        /// <summary>
        /// Records the host application and the dispatcher of the calling thread as
        /// the main one.
        /// </summary>
        public static void Configure(Outlook.Application provider)
        {
            _provider = provider;
            // Whatever thread calls Configure becomes the main thread, so Configure has to be
            // called from the UI thread.
            _mainDispatcher = Dispatcher.CurrentDispatcher;
        }

        /// <summary>
        /// The host, or null.
        /// </summary>
        public static Outlook.Application GetApplication()
        {
            return _provider;
        }

        /// <summary>
        /// True once a host has been configured.
        /// </summary>
        public static bool IsConfigured => _provider != null;

        /// <summary>
        /// Runs the action on the main thread, or on the thread pool once the main
        /// dispatcher is missing or shutting down.
        /// </summary>
        public static Task RunOnMainThreadAsync(System.Action action, CancellationToken cancellationToken = default)
        {
            if (action == null)
            {
                return Task.CompletedTask;
            }

            var dispatcher = _mainDispatcher;
            // Once shutdown has started, work is sent to the thread pool instead of being queued
            // on a dispatcher that may never run it.
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return Task.Run(action, cancellationToken);
            }

            // When the caller is already on the main thread, the action runs at once, so any
            // exception it throws reaches the caller directly.
            if (dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }

            // The token is not passed on here, so cancelling it does not stop an action that has
            // already been queued on the dispatcher.
            return dispatcher.InvokeAsync(action, DispatcherPriority.Normal).Task;
        }
    }
}
