/*
 * Runs the window's first load. It shows the loading overlay and a wait cursor, subscribes the
 * window to replan, licence, planner and store events once, then waits for startup and the store
 * to load. If a replan is running or scheduled, it waits for it, bounded by InitialLoadReplanWait.
 * It then refreshes the day, the board data when not yet loaded, and the tabs, logging how long
 * each took. The finally block always starts the clock timer, refreshes the status displays,
 * signals completion and hides the overlay, even when a step throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using MyPA.Agenda;
using MyPA.Licensing;
using MyPA.Planning;
using MyPA.Tasks;
using MyPA.Timesheet;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using FontFamily = System.Windows.Media.FontFamily;
using GlyphTypeface = System.Windows.Media.GlyphTypeface;
using KeyboardFocusChangedEventArgs = System.Windows.Input.KeyboardFocusChangedEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using DragStartedEventArgs = System.Windows.Controls.Primitives.DragStartedEventArgs;
using DragDeltaEventArgs = System.Windows.Controls.Primitives.DragDeltaEventArgs;
using DragCompletedEventArgs = System.Windows.Controls.Primitives.DragCompletedEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfControl = System.Windows.Controls.Control;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    public partial class AgendaWindow
    {
        #region Initial load

        /// <summary>
        /// First load of the window: hooks the planner events once, waits for
        /// startup and any running replan, loads the day, the board and the
        /// tabs, and logs how long each step took.
        /// </summary>
        private sealed class InitialLoad
        {
            public AgendaWindow window;

            internal async Task RunAsync()
            {
                // The overlay and cursor come first so activity is visible during the waits below;
                // the flag records that this wait cursor is still held.
                window.ShowInitialLoadingOverlay();
                window.PushWaitCursor();
                window._initialWaitCursorHeld = true;
                // A timer already running for an Outlook item marks that task active before
                // anything is loaded.
                if (WorkTimerController.IsTimerRunning && !string.IsNullOrEmpty(WorkTimerController.CurrentOutlookItemId))
                {
                    window._viewModel.SetActiveTask(WorkTimerController.CurrentOutlookItemId);
                }

                // Guards against subscribing twice if the load runs again. The flag is set even
                // when the planner or store is null, so those subscriptions are not tried again
                // later.
                if (!window._eventsHooked)
                {
                    ReplanCoordinator.ReplanStarting += window.ReplanCoordinator_ReplanStarting;
                    ReplanCoordinator.ReplanCompleted += window.ReplanCoordinator_ReplanCompleted;
                    ReplanCoordinator.ReplanFailed += window.ReplanCoordinator_ReplanFailed;
                    ReplanCoordinator.ReplanPendingChanged += window.ReplanCoordinator_ReplanPendingChanged;
                    ReplanCoordinator.HealthChanged += window.ReplanCoordinator_HealthChanged;
                    MyPA.Licensing.LicenseManager.LicenseStateChanged += window.LicenseManager_LicenseStateChanged;
                    Planner planner = Planner.Singleton;
                    if (planner != null)
                    {
                        planner.PlanChanged += window.Planner_PlanChanged;
                        planner.CategoriesRefreshed += window.Planner_CategoriesRefreshed;
                        planner.LinkedAppointmentsChanged += window.Planner_LinkedAppointmentsChanged;
                        // Records that the planner events were subscribed, separately from
                        // _eventsHooked.
                        window._planHooked = true;
                    }

                    PlanningStore store = planner?.Store;
                    if (store != null)
                    {
                        store.Changed += window.PlanningStore_Changed;
                        window._storeHooked = true;
                    }

                    window._eventsHooked = true;
                }

                try
                {
                    Planner current = Planner.Singleton;
                    // A plan with at least one block counts as available; with no planner or no
                    // plan, the window waits for one.
                    bool hasPlan = current != null && current.CurrentPlan?.Blocks.Count > 0;
                    window._waitingForInitialPlan = !hasPlan;
                    // Applied before the awaits, so the window shows plan availability while
                    // startup is still pending.
                    window.ApplyPlanAvailability();
                    await StartupSequence.WhenReady;
                    await ReplanCoordinator.EnsureStoreLoadedAsync(null, default(CancellationToken));

                    // Started after startup and store loading, so those waits are not in the
                    // logged total.
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    long planWaitMs = 0L;
                    if (ReplanCoordinator.IsReplanRunningOrScheduled)
                    {
                        window.SetReplanInProgress(true);
                        window.ShowWaitingForPlanMessage();
                        // The wait is bounded by InitialLoadReplanWait, and afterwards
                        // availability is read again from whatever plan now exists.
                        await ReplanCoordinator.WaitForReplanIdleAsync(InitialLoadReplanWait);
                        window.SetReplanInProgress(false);
                        window._waitingForInitialPlan = (Planner.Singleton?.CurrentPlan?.Blocks.Count).GetValueOrDefault() == 0;
                        window.ApplyPlanAvailability();
                        planWaitMs = stopwatch.ElapsedMilliseconds;
                    }

                    // Only a date with a time after midnight asks for the block near that time; a
                    // bare date does not.
                    if (window._initialDate.HasValue && window._initialDate.Value.TimeOfDay > TimeSpan.Zero)
                    {
                        window._viewModel.PreferBlockNear(window._initialDate);
                    }

                    await window.RefreshAgenda(window._initialDate, window._initialAppointmentId, false, true, AgendaRefreshScope.Everything);
                    // Example: a plan wait of 300 ms with 800 ms elapsed after the day refresh
                    // gives dayMs 500.
                    long dayMs = stopwatch.ElapsedMilliseconds - planWaitMs;
                    if (!window._hasLoadedInitialData)
                    {
                        // Skipped when data is already loaded, which leaves boardMs near zero.
                        await window.RefreshDataAsync(false, null, false);
                    }

                    long boardMs = stopwatch.ElapsedMilliseconds - planWaitMs - dayMs;
                    await window.WarmTabsAsync();
                    stopwatch.Stop();
                    // The tabs time is the remainder: a total of 1400 ms, with 300 for the plan,
                    // 500 for the day and 300 for the board, leaves 300.
                    Logger.LogInfo(string.Format("Planner opened in {0}ms: {1}ms waiting for ", stopwatch.ElapsedMilliseconds, planWaitMs)
                        + string.Format("the plan, {0}ms on the day, {1}ms on the board, ", dayMs, boardMs)
                        + string.Format("{0}ms building the tabs.", stopwatch.ElapsedMilliseconds - planWaitMs - dayMs - boardMs));
                }
                finally
                {
                    // Runs even if a step above threw; the exception still propagates after this
                    // block.
                    window.StartCurrentTimeTimer();
                    window.UpdateReplanActivity();
                    window.UpdateOutlookHealthChip();
                    window.InitializeTriageCounting();
                    window._initialLoadCompleted = true;
                    // TrySetResult does not throw if the signal was already completed by an
                    // earlier run.
                    window._initialLoadSignal.TrySetResult(true);
                    window.HideInitialLoadingOverlay();
                }
            }
        }
        #endregion
    }
}
