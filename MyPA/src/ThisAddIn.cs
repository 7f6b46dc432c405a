/*
 * Connects the add-in to Outlook for its whole session. Startup registers process-wide exception
 * logging, gives Outlook to the shared context, and points the planner, the replan coordinator and
 * the windows at the ribbon and Day Plan callbacks they need. It then runs the guarded
 * CompleteStartupCore. Shutdown undoes those subscriptions in roughly reverse order. Three pieces
 * of state are shared across handlers and threads: _latestLicenseState, the single update reminder
 * window with its snooze, and the list of watched appointment inspectors, whose COM event
 * delegates are kept so the same instances can be detached and released later.
 */
using Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MyPA.Licensing;
using MyPA.Planning;
using PlannerAddIn.UI;
using System.Windows.Forms;
using Action = System.Action;
using Exception = System.Exception;
using OutlookApplication = Microsoft.Office.Interop.Outlook.Application;

namespace MyPA
{
    public sealed partial class ThisAddIn
    {
        /// <summary>
        /// C# runs a static constructor before the first instance is created, so this DPI call
        /// comes before the instance constructor and before Initialize creates any control.
        /// </summary>
        static ThisAddIn()
        {
            // Enable per-monitor DPI scaling BEFORE any WinForms or WPF
            // control is created, so the add-in renders natively at the
            // real display scale on every monitor instead of being
            // bitmap-stretched.
            DpiSetup.EnablePerMonitorScaling();
        }

        /// <summary>
        /// Holds the newest licence snapshot seen. It is written at startup, on
        /// LicenseStateChanged, through the replan options' LicenseStateObserved callback and when
        /// the reminder is shown. It is read by the update manager's callback and after a replan.
        /// </summary>
        private LicenseStateSnapshot _latestLicenseState;
        /// <summary>
        /// Holds the one reminder window, or null. ReminderWindow_Closed clears it, so the next
        /// request builds a fresh window.
        /// </summary>
        private UpdateReminderWindow _reminderWindow;
        /// <summary>
        /// Decides whether a version in a given install state may be offered again. It learns of
        /// each dismissal in ReminderWindow_Closed.
        /// </summary>
        private Updates.UpdateReminderSnooze _reminderSnooze = new Updates.UpdateReminderSnooze(null);
        /// <summary>
        /// Removal from this list is what marks an entry as released. The stored delegates are the
        /// exact instances that RemoveEventHandler needs later.
        /// </summary>
        private List<WatchedAppointment> _watchedAppointments = new List<WatchedAppointment>();
        /// <summary>
        /// Kept in a field so the object that NewInspector was subscribed on is the same one
        /// unsubscribed at shutdown, and so it stays referenced while the handler is attached.
        /// </summary>
        private Inspectors _inspectors;

        /// <summary>Set when an appointment opens in an inspector, so its ribbon brings MyPA's tab forward.</summary>
        internal static bool AppointmentInspectorLoaded;

        /// <summary>The inspector opened last, for a ribbon whose context is not one.</summary>
        internal static Inspector InspectorLoaded;

        /// <summary>The appointment selected in the open Day Plan, or null.</summary>
        internal static string CurrentAgendaAppointmentId => AgendaWindowController.CurrentWindow?.CurrentAppointmentId;

        /// <summary>The day the open Day Plan shows, or null when none is open.</summary>
        internal static DateTime? CurrentAgendaDate => AgendaWindowController.CurrentWindow?.CurrentDate;

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            // Registered first, so a fault anywhere in the rest of startup still reaches the log
            // and the user notice.
            RegisterGlobalExceptionHandlers();
            // The windows reach Outlook, and its thread, through this context.
            OutlookApplicationContext.Configure(Application);
            // Subscribes on the stored collection rather than a fresh Application.Inspectors read,
            // which ThisAddIn_Shutdown relies on to unsubscribe.
            _inspectors = Application.Inspectors;
            _inspectors.NewInspector += Inspectors_NewInspector;
            Application.ItemSend += Application_ItemSend;
            // After each replan the ribbon's setup state is recomputed from _latestLicenseState.
            ReplanCoordinator.ReplanCompleted += ReplanCoordinator_ReplanCompleted;
            // What the windows and the planner ask of the add-in: the account setup prompt, the
            // Explorer's mailbox, the open Day Plan and its alerts, and the ribbon of a new mail.
            ReplanCoordinator.DefaultEnsurePrimaryAccountConfigured = PARibbon.EnsurePrimaryAccountConfigured;
            TaskBoardWindowController.AccountEntryIdProvider = PARibbon.GetActiveExplorerAccountEntryId;
            ReplanCoordinator.TaskBoardWindowProvider = () => AgendaWindowController.CurrentWindow;
            ReplanCoordinator.DefaultShowAlerts = () => TaskBoardWindowController.ShowTaskBoardAlertsOnly(PARibbon.GetActiveExplorerAccountEntryId());
            Planner.NewMailIntentApplier = (mail, intent) => PAComposeRibbon.ApplyIntent(mail as MailItem, intent);
            // Runs last, after every callback above is in place, because the planner and the
            // startup sequence may call them.
            CompleteStartup();
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            // Cancels the startup sequence before the Outlook integration it may still be using is
            // shut down.
            StartupSequence.Cancel();
            ReplanCoordinator.ReplanCompleted -= ReplanCoordinator_ReplanCompleted;
            ReplanCoordinator.ShutdownOutlookIntegration();
            Application.ItemSend -= Application_ItemSend;
            // _inspectors is null if startup failed before it was assigned.
            if (_inspectors != null)
                _inspectors.NewInspector -= Inspectors_NewInspector;
            // Iterates over a copy because ReleaseWatchedAppointment removes from the list, and
            // changing a List during foreach throws.
            foreach (var watched in _watchedAppointments.ToArray())
                ReleaseWatchedAppointment(watched);
        }

        private void Inspectors_NewInspector(Inspector inspector)
        {
            // Recorded for every inspector, including mail and other non-appointment items.
            InspectorLoaded = inspector;
            // A null inspector or any item that is not an appointment is not watched.
            if (!(inspector?.CurrentItem is AppointmentItem item))
                return;

            var watched = new WatchedAppointment { Item = item, Inspector = inspector };
            // The ref cancel argument is left untouched, so opening proceeds. The flag only tells
            // the ribbon to bring MyPA's tab forward.
            watched.OnOpen = (ref bool cancel) => AppointmentInspectorLoaded = true;
            watched.OnUnload = () => AppointmentInspectorLoaded = false;
            // The lambda captures this entry, so closing its inspector releases exactly this entry
            // and no other.
            watched.OnClose = () => ReleaseWatchedAppointment(watched);
            // ComAwareEventInfo attaches by event interface and name to the COM object. The Open
            // and Unload handlers go on the item, and Close goes on the inspector.
            new ComAwareEventInfo(typeof(ItemEvents_10_Event), "Open").AddEventHandler(item, watched.OnOpen);
            new ComAwareEventInfo(typeof(ItemEvents_10_Event), "Unload").AddEventHandler(item, watched.OnUnload);
            new ComAwareEventInfo(typeof(InspectorEvents_10_Event), "Close").AddEventHandler(inspector, watched.OnClose);
            _watchedAppointments.Add(watched);
        }

        private void CompleteStartup()
        {
            // Any exception from the core is logged and shown to the user instead of escaping the
            // Startup event, and the steps after the failing one are skipped.
            try
            {
                CompleteStartupCore();
            }
            catch (Exception ex)
            {
                Logger.LogError("MyPA could not finish starting up.", ex);
                UiThread.NotifyUser();
            }
        }

        private void CompleteStartupCore()
        {
            // Creating a WPF window this early loads the WPF infrastructure before any visible
            // window needs it.
            PreloadWpfInfrastructure();
            HomeTime.EnsureHomeZone();
            DiagnosticLog.LogSessionStart(Application, MyPACore.Properties.Settings.Default);

            // The licence manager is initialised before the first GetState and before its change
            // event is subscribed.
            LicenseManager.Initialize();
            var licenseState = LicenseManager.GetState();
            _latestLicenseState = licenseState;
            LicenseManager.LicenseStateChanged += LicenseManager_LicenseStateChanged;
            // The core opens no windows: asking for the activation settings opens Settings on its
            // Activation page.
            LicenseManager.ActivationSettingsRequested += (s, e) => AccountConfigurationHelper.ShowSettingsDialog(null, "Activation");
            UpdateReplanAvailability(licenseState);

            // The planner is created once per process. A second startup reuses the existing
            // instance and does not resume archive training again.
            if (Planner.Singleton == null)
            {
                Planner.Singleton = new Planner(
                    this.Application,
                    MyPACore.Properties.Settings.Default);
                Planner.Singleton.ResumeArchiveTrainingIfNeeded();
            }

            DiagnosticLog.LogConfiguration(Planner.Singleton, licenseState);

            if (Planner.Singleton != null)
            {
                // The options give the coordinator Outlook, a way to show the reminder, and a
                // callback that keeps _latestLicenseState current.
                var replanOptions = new OutlookReplanOptions
                {
                    OutlookApplication = Application,
                    ShowUpdateReminderWindow = ShowUpdateReminderWindow,
                    LicenseStateObserved = snapshot => _latestLicenseState = snapshot
                };
                ReplanCoordinator.InitializeOutlookIntegration(replanOptions);
            }

            PreloadPlannerWindows();
            ReminderTakeover.Start(Application);
            ShowSetupPromptIfNeeded(licenseState);
            // The task is passed to UiThread.Observe with a description instead of being awaited,
            // so startup continues without waiting for the sequence to finish.
            UiThread.Observe(
                StartupSequence.RunAsync(licenseState, true, null),
                "running the startup sequence");

            // Falls back to a fresh GetState when no snapshot has been stored yet.
            Updates.UpdateManager.Initialize(() =>
            {
                ShowUpdateReminderWindow(_latestLicenseState ?? LicenseManager.GetState());
            });
        }

        private void PreloadWpfInfrastructure()
        {
            try
            {
                // The window is transparent, not activated, and placed 100 pixels beyond the right
                // and bottom edges of the work area, so it is never seen.
                var warmup = new ProgressWindow
                {
                    Opacity = 0,
                    ShowActivated = false,
                    Topmost = false,
                    WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                    Left = System.Windows.SystemParameters.WorkArea.Right + 100,
                    Top = System.Windows.SystemParameters.WorkArea.Bottom + 100
                };
                warmup.Loaded += (s, args) =>
                {
                    if (s is System.Windows.Window window)
                    {
                        // The hide and close are queued at ApplicationIdle priority, so they run
                        // only after the dispatcher has finished its pending loading work.
                        window.Dispatcher.BeginInvoke(new Action(() => { window.Hide(); window.Close(); }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                };
                warmup.Show();
            }
            catch (Exception ex)
            {
                // A failed warm-up is only logged, and startup carries on.
                Logger.LogError("Failed to preload WPF infrastructure.", ex);
            }
        }

        private void PreloadPlannerWindows()
        {
            try
            {
                // Each preload has its own try block, so a Task Board failure does not stop the
                // Day Plan preload.
                TaskBoardWindowController.PreloadTaskBoard();
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to preload Task Board window.", ex);
            }

            try
            {
                AgendaWindowController.PreloadAgenda();
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to preload Day Plan window.", ex);
            }
        }

        private void RegisterGlobalExceptionHandlers()
        {
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                // ExceptionObject can be a non-Exception object, and the "as" cast then passes
                // null, which HandleUnhandledException logs without details.
                HandleUnhandledException(args.ExceptionObject as Exception, "AppDomain", args.IsTerminating);
            };

            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                HandleUnhandledException(args.Exception, "TaskScheduler", false);
                // Marks the task exception as observed once it has been logged.
                args.SetObserved();
            };

            System.Windows.Forms.Application.ThreadException += (s, args) =>
            {
                HandleUnhandledException(args.Exception, "WinForms", false);
            };

            // Application.Current is null when no WPF Application object exists in the domain, and
            // then no dispatcher handler is attached.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null)
            {
                dispatcher.UnhandledException += (s, args) =>
                {
                    HandleUnhandledException(args.Exception, "Dispatcher", false);
                    // Marking it handled keeps the dispatcher running after the exception is
                    // logged.
                    args.Handled = true;
                };
            }
        }

        /// <summary>
        /// Logs the error, takes a diagnostic snapshot and notifies the user for every source. When
        /// isTerminating is set it only adds a final log line and cannot stop the process from
        /// ending.
        /// </summary>
        private void HandleUnhandledException(Exception exception, string source, bool isTerminating)
        {
            if (exception == null)
            {
                Logger.LogError($"Unhandled exception ({source}).");
            }
            else if (ContainsComException(exception))
            {
                Logger.LogError($"Unhandled COM exception ({source}).", exception);
            }
            else
            {
                Logger.LogError($"Unhandled exception ({source}).", exception);
            }

            DiagnosticLog.Snapshot($"unhandled exception ({source})");
            UiThread.NotifyUser();

            if (isTerminating)
            {
                Logger.LogError($"Unhandled exception is terminating ({source}).");
            }
        }

        /// <summary>
        /// Walks the InnerException chain, so an InvalidOperationException wrapping a COMException
        /// returns true. On an AggregateException only the first inner exception is followed.
        /// </summary>
        private static bool ContainsComException(Exception exception)
        {
            var current = exception;
            while (current != null)
            {
                if (current is COMException)
                {
                    return true;
                }
                current = current.InnerException;
            }
            return false;
        }

        private sealed class WatchedAppointment
        {
            public AppointmentItem Item;
            public Inspector Inspector;
            public ItemEvents_10_OpenEventHandler OnOpen;
            public ItemEvents_10_UnloadEventHandler OnUnload;
            public InspectorEvents_10_CloseEventHandler OnClose;
        }

        private void ReleaseWatchedAppointment(WatchedAppointment watched)
        {
            // A null entry, or one already removed by an earlier close, returns at once, so a
            // second release does nothing.
            if (watched == null || !_watchedAppointments.Remove(watched))
            {
                return;
            }

            // Each step is tried on its own so one failure does not skip the rest. The handlers
            // are detached before the COM objects they are attached to are released.
            try
            {
                new ComAwareEventInfo(typeof(ItemEvents_10_Event), "Open")
                    .RemoveEventHandler(watched.Item, watched.OnOpen);
            }
            catch
            {
                // Best effort cleanup
            }

            try
            {
                new ComAwareEventInfo(typeof(ItemEvents_10_Event), "Unload")
                    .RemoveEventHandler(watched.Item, watched.OnUnload);
            }
            catch
            {
                // Best effort cleanup
            }

            try
            {
                new ComAwareEventInfo(typeof(InspectorEvents_10_Event), "Close")
                    .RemoveEventHandler(watched.Inspector, watched.OnClose);
            }
            catch
            {
                // Best effort cleanup
            }

            try
            {
                Marshal.ReleaseComObject(watched.Item);
            }
            catch
            {
                // Best effort cleanup
            }

            try
            {
                Marshal.ReleaseComObject(watched.Inspector);
            }
            catch
            {
                // Best effort cleanup
            }
        }

        private void ShowSetupPromptIfNeeded(MyPA.Licensing.LicenseStateSnapshot licenseState)
        {
            // The readiness is always pushed to the ribbon, but the prompt window opens only when
            // planning is not possible.
            var readiness = AccountConfigurationHelper.GetReadiness(licenseState);
            UpdateSetupState(readiness);

            if (readiness.CanPlan)
                return;

            var window = new SetupPromptWindow(licenseState);
            window.Show();
        }

        private void UpdateSetupState(PlanningReadiness readiness)
        {
            try
            {
                // Ribbons may not exist yet early in startup, and any error while reaching the
                // ribbon is swallowed.
                var ribbon = Globals.Ribbons?.PARibbon;
                ribbon?.ShowSetupState(readiness);
            }
            catch
            {
                // Ribbon may not be available yet
            }
        }

        private void LicenseManager_LicenseStateChanged(object sender, MyPA.Licensing.LicenseStateChangedEventArgs e)
        {
            // The snapshot is stored and logged on the raising thread. Only the ribbon and window
            // updates are marshalled to Outlook's main thread.
            _latestLicenseState = e.Snapshot;
            DiagnosticLog.LogLicence(e.Snapshot, "changed");

            UiThread.Observe(
                OutlookApplicationContext.RunOnMainThreadAsync(() =>
                {
                    UpdateReplanAvailability(e.Snapshot);
                    UpdateSetupState(AccountConfigurationHelper.GetReadiness(e.Snapshot));

                    try
                    {
                        // A refresh failure is logged on its own, so the ribbon updates above
                        // still take effect.
                        _reminderWindow?.Refresh(e.Snapshot, Updates.UpdateManager.Current);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Could not refresh the update reminder for a licence change.", ex);
                    }
                }),
                "applying a licence change to the ribbon");
        }

        private void UpdateReplanAvailability(MyPA.Licensing.LicenseStateSnapshot snapshot)
        {
            try
            {
                // Enables the planner button whenever the ribbon exists, and ignores any exception
                // raised while reaching it.
                var ribbon = Globals.Ribbons?.PARibbon;
                if (ribbon != null)
                    ribbon.plannerBtn.Enabled = true;
            }
            catch
            {
                // Ribbon may not be available yet – ignore.
            }
        }

        /// <summary>
        /// Can be called from any thread, because the work is always marshalled to Outlook's main
        /// thread.
        /// </summary>
        private void ShowUpdateReminderWindow(MyPA.Licensing.LicenseStateSnapshot licenseState)
        {
            UiThread.Observe(
                OutlookApplicationContext.RunOnMainThreadAsync(() =>
                    ShowUpdateReminderWindowOnOutlookThread(licenseState)),
                "showing the update reminder");
        }

        /// <summary>
        /// There are three cases: no update on offer closes the window, no open window consults the
        /// snooze before creating one, and an open window is refreshed and re-shown without any
        /// snooze check.
        /// </summary>
        private void ShowUpdateReminderWindowOnOutlookThread(MyPA.Licensing.LicenseStateSnapshot licenseState)
        {
            try
            {
                var snapshot = licenseState ?? LicenseManager.GetState();
                _latestLicenseState = snapshot;

                var update = Updates.UpdateManager.Current;
                if (update == null)
                {
                    // No update is on offer any more: retire the window.
                    _reminderWindow?.Close();
                    return;
                }

                if (_reminderWindow == null)
                {
                    // The same version, in the same install state, is not
                    // offered to the user again until the snooze runs out.
                    if (!_reminderSnooze.MayShow(update.Version, InstallStatusOf(update)))
                    {
                        return;
                    }

                    _reminderWindow = new UpdateReminderWindow(snapshot, update);
                    // The handler lets the field be cleared and the dismissal be recorded whether
                    // the user closes the window or the code does.
                    _reminderWindow.Closed += ReminderWindow_Closed;
                    _reminderWindow.Show();
                }
                else
                {
                    _reminderWindow.Refresh(snapshot, update);
                    if (!_reminderWindow.IsVisible)
                    {
                        _reminderWindow.Show();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to display the reminder window.", ex);
            }
        }

        private void ReminderWindow_Closed(object sender, EventArgs e)
        {
            if (sender is UpdateReminderWindow window)
            {
                // Unsubscribes so the closed window keeps no link back to the add-in.
                window.Closed -= ReminderWindow_Closed;
            }

            _reminderWindow = null;

            // Remember what was shown, so that nothing re-opens it until the
            // snooze has run out or the update moves on.
            var update = Updates.UpdateManager.Current;
            if (update != null)
            {
                // Recorded only when an update is still on offer, keyed by its version and install
                // status.
                _reminderSnooze.Dismissed(update.Version, InstallStatusOf(update));
            }
        }

        /// <summary>
        /// The install status the snooze rule should apply.
        /// </summary>
        private static Updates.UpdateInstallationStatus InstallStatusOf(Updates.UpdateAvailability update)
        {
            var state = Updates.UpdateManager.CurrentInstallationState;
            // For example, an installation state for version X with status S, offered version X,
            // yields S. A state left over from an older version yields NotStarted, so a newer
            // version is judged on its own. The static Equals also handles null versions.
            return state != null && update != null && Equals(state.Version, update.Version)
                ? state.Status
                : Updates.UpdateInstallationStatus.NotStarted;
        }

        private void ReplanCoordinator_ReplanCompleted(object sender, ReplanLifecycleEventArgs e)
        {
            UpdateSetupState(AccountConfigurationHelper.GetReadiness(_latestLicenseState));
        }

		private void Application_ItemSend(object item, ref bool cancel)
		{
            try
            {
                // The exception is caught and logged, and cancel is left unchanged, so a planner
                // error never stops the mail from being sent.
                Planner.Singleton?.NoteFollowUpSending(item);
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not note a follow-up on an email being sent.", ex);
            }
        }

		#region VSTO generated code
		/// <summary>
		/// FinishInitialization calls this before OnStartup, so the Startup handler is attached
		/// before the event is raised.
		/// </summary>
		private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }
		#endregion
	}
}
