using System;

namespace MyPA
{
    /// <summary>
    /// Thin wrapper around <see cref="AgendaWindowController"/> focused on the Task Board
    /// mode of the existing agenda window. Callers don't have to know about
    /// <see cref="AgendaMode"/> - they just ask for the Task Board.
    /// </summary>
    public static class TaskBoardWindowController
    {
        /// <summary>
        /// The account slice the board should open on, for boards started outside the
        /// ribbon. Null means the ribbon's account; an explicit argument always wins over this.
        /// </summary>
        public static Func<string> AccountEntryIdProvider { get; set; }

        public static AgendaWindow CurrentWindow => AgendaWindowController.CurrentWindow;

        /// <summary>
        /// Show the Agenda window flipped to Task Board mode. Idempotent
        /// on mode: if the window is already visible it just ensures
        /// Task Board is selected.
        /// </summary>
        /// <param name="accountEntryId">The slice to open on. Null keeps the ribbon's account.</param>
        public static AgendaWindow ShowTaskBoard(string accountEntryId = null)
        {
            // Opens nothing and returns null when accounts are not configured; callers treat null
            // as "no board".
            if (!AccountConfigurationHelper.EnsureAccountsConfigured())
            {
                return null;
            }

            var window = AgendaWindowController.ShowAgenda();
            if (window == null)
            {
                return null;
            }

            // An explicit id wins; otherwise the provider is asked, and a null provider or a null
            // result keeps the window's current account.
            string entryId = ResolveAccountId(accountEntryId);

            // The window is touched only on its dispatcher; Task Board mode is selected before any
            // account change.
            AgendaWindowController.InvokeOnDispatcher(w =>
            {
                w.ShowBoard();
                // The ribbon passes nothing and means its own account.
                if (!string.IsNullOrEmpty(entryId))
                {
                    w.SelectAccount(entryId);
                }
            });

            return window;
        }

        /// <summary>
        /// Open the board flipped to its alerts list rather than its column.
        /// </summary>
        public static void ShowTaskBoardAlertsOnly(string accountEntryId = null)
        {
            // Alerts-only is applied only after the board is shown, and only when showing
            // succeeded.
            if (ShowTaskBoard(accountEntryId) == null) return;
            AgendaWindowController.InvokeOnDispatcher(w => w.ShowAlertsOnly());
        }

        /// <summary>
        /// Build the board window now, hidden, for a startup with a board in it - so the
        /// first Links / Ctrl+Alt+T only has to show it. Everyone else pays nothing.
        /// </summary>
        public static void PreloadTaskBoard(string accountEntryId = null)
        {
            // The account argument is not used here; the agenda window is built without choosing a
            // slice.
            AgendaWindowController.PreloadAgenda();
        }

        public static void CloseTaskBoard()
        {
            AgendaWindowController.InvokeOnDispatcher(w => w.ForceClose());
        }

        /// <summary>
        /// Marshals an action onto the window's dispatcher.
        /// </summary>
        public static void InvokeOnDispatcher(Action<AgendaWindow> action)
        {
            AgendaWindowController.InvokeOnDispatcher(action);
        }

        /// <summary>
        /// Tell the surface a task was just finished elsewhere in the app. Takes the task's
        /// entry id; marshals like every surface write and is a no-op when there is no id.
        /// </summary>
        public static void NotifyTaskCompleted(string taskId, DateTime? completedDate = null)
        {
            // Blank or whitespace ids return early, before anything is marshalled to the window.
            if (string.IsNullOrWhiteSpace(taskId)) return;

            AgendaWindowController.InvokeOnDispatcher(
                w => w.NotifyTaskCompleted(taskId, completedDate));
        }

        private static string ResolveAccountId(string accountEntryId)
        {
            return string.IsNullOrEmpty(accountEntryId) ? AccountEntryIdProvider?.Invoke() : accountEntryId;
        }
    }
}
