/*
 * Keeps one reusable quick-task window per thread, wrapping a QuickTaskComposer. GetOrCreate
 * builds the window on the first call and on later calls only calls PrepareForReuse. Each task the
 * composer creates is re-raised through a static TaskCreated event with the window as sender.
 * Ordinary closes only hide the window. The dispatcher's ShutdownStarted handler sets _allowClose
 * so the final Close goes through, and drops the cache entry.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace MyPA
{
    public partial class QuickTaskWindow : ModernWindow
    {
        [ThreadStatic] private static QuickTaskWindow _cached;

        private bool _allowClose;
        private readonly QuickTaskComposer composer;

        /// <summary>
        /// Static and not thread-static, so a subscriber hears about tasks created by the window of
        /// any thread.
        /// </summary>
        public static event EventHandler<OutlookTask> TaskCreated;
        public bool HasCreatedTasks => composer.HasCreatedTasks;
        public IReadOnlyList<OutlookTask> CreatedTasks => composer.CreatedTasks;

        public static QuickTaskWindow GetOrCreate(string defaultAccountEntryId = null)
        {
            if (_cached == null)
            {
                _cached = new QuickTaskWindow(defaultAccountEntryId);
            }
            else
            {
                _cached.composer.PrepareForReuse(
                    defaultAccountEntryId ?? ComposerAccounts.Current());
            }

            return _cached;
        }

        public QuickTaskWindow(string defaultAccountEntryId = null)
        {
            InitializeComponent();
            FitToScreen();
            IsVisibleChanged += (s, e) => { if (IsVisible) FitToScreen(); };

            composer = new QuickTaskComposer(defaultAccountEntryId ?? ComposerAccounts.Current());
            composerHost.Child = composer;
            // Re-raises the composer's event with this window as sender, so subscribers can reach
            // CreatedTasks.
            composer.TaskCreated += (s, task) => TaskCreated?.Invoke(this, task);
            composer.Cancelled += (s, e) => Close();
            composer.ShowTaskRequested += (s, task) =>
            {
                // Only hides the window, because OnClosing cancels the close while _allowClose is
                // false.
                Close();

                // Bring the task-board overlay forward and select
                // the task we just saved.
                if (TaskBoardWindowController.ShowTaskBoard(task.AccountEntryId) != null)
                {
                    // Reached only when ShowTaskBoard returned a non-null value for the task's
                    // account.
                    AgendaWindowController.InvokeOnDispatcher(w => w.ShowTaskInBoard(task));
                }
            };
            composer.WidthChangeRequested += Composer_WidthChangeRequested;
            Dispatcher.ShutdownStarted += (s, e) =>
            {
                // Set before Close so OnClosing lets this close go through instead of hiding.
                _allowClose = true;
                if (_cached == this) _cached = null;
                Close();
            };
        }

        public void PrefillDueDate(DateTime date) => composer.PrefillDueDate(date);

        public void PrefillStatus(int status) => composer.PrefillStatus(status);

        private void FitToScreen()
        {
            MaxHeight = Math.Max(MinHeight, ScreenBounds.OutlookWorkArea(this).Height - 24);
        }

        private void Composer_WidthChangeRequested(object sender, double delta)
        {
            if (WindowState != WindowState.Normal) return;
            var maxWidth = ScreenBounds.OutlookWorkArea(this).Width - 40;
            // Clamps the width between MinWidth and the work-area width minus 40, and MinWidth
            // wins if the screen is narrower. Width 500 minus a delta of 300 with MinWidth 400
            // gives 400.
            Width = Math.Max(MinWidth, Math.Min(maxWidth, Width + delta));
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            // Checked after base.OnClosing, so a cancel set by another handler is kept and the
            // window is not hidden twice.
            if (!_allowClose && !e.Cancel)
            {
                e.Cancel = true;
                Hide();
            }
        }
    }
}
