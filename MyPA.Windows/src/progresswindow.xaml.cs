/*
 * Drives the corner notification window that shows replan progress, the start-up pill, replan
 * results, inbox alerts, the trial prompt, setup hints and errors. Every public Show/Report/Finish
 * method queues its work on the window's dispatcher, so it can be called from any thread. Each one
 * clears the previous state with StopAlertFlash and HideWorking, paints the result or progress
 * panel through SetStatusIcon and SetStatusText, and stores the caller's callbacks in action
 * properties that the button handlers invoke after hiding. It then moves the window to the
 * bottom-right corner and asks Reveal to show it. The start-up path expects ShowStartupProgress,
 * then any number of ReportStartupProgress calls, then FinishStartupProgress.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MyPA.Licensing;
using MyPA.Planning;

namespace MyPA
{
    public partial class ProgressWindow : ModernWindow
    {
        /// <summary>
        /// Shared by every instance and frozen, so these brushes are read-only and can be used from
        /// any thread; red marks warnings, green success, a darker red errors.
        /// </summary>
        private static readonly Brush WarningBrush = CreateFrozenBrush(0xD3, 0x2F, 0x2F);
        private static readonly Brush SuccessBrush = CreateFrozenBrush(0x2E, 0x7D, 0x32);
        private static readonly Brush ErrorBrush = CreateFrozenBrush(0xC6, 0x28, 0x28);

        /// <summary>
        /// Created only by ShowSuccess; every other display method and HideWindow stop it, so a
        /// stale tick cannot hide a newer panel.
        /// </summary>
        private DispatcherTimer _autoCloseTimer;
        /// <summary>
        /// Opacity captured from the XAML at construction; StopAlertFlash restores this value after
        /// clearing any opacity animation.
        /// </summary>
        private readonly double _defaultOpacity;
        /// <summary>
        /// True while the status-icon pulse is running; ShowAlerts reads it to decide whether a
        /// refresh may leave the animation alone.
        /// </summary>
        private bool _isWarningFlashing;
        /// <summary>
        /// The window's own animated copy of the button background, kept so StopAlertFlash can halt
        /// its colour animation.
        /// </summary>
        private SolidColorBrush _alertButtonBrush;
        /// <summary>
        /// Set while NotificationState blocks showing, so the "not shown" reason is logged once per
        /// blocked stretch rather than on every call.
        /// </summary>
        private bool _heldBack;

        // The start-up pill's own "Cancel" hook: while ShowStartupProgress is up
        // (not after FinishStartupProgress relabels the same button "Close")
        // closeBtn_Click hands the click to this instead of just hiding the window.
        private Action _onStartupCancel;

        /// <summary>
        /// Wired by <see cref="ProgressWindowController"/>. Invoked when the user clicks
        /// "View alerts".
        /// </summary>
        public Action ViewAlertsAction { get; set; }

        /// <summary>
        /// Wired by <see cref="ProgressWindowController"/>. Invoked when the user clicks
        /// "View my day".
        /// </summary>
        public Action ShowAgendaAction { get; set; }

        /// <summary>
        /// Wired by <see cref="ProgressWindowController"/>. Invoked when the user clicks
        /// "Open My Plan" on the inbox notification.
        /// </summary>
        public Action OpenTriageAction { get; set; }

        /// <summary>
        /// Whether this window is currently showing something that competes for the
        /// user's attention: a replan alert waiting on a decision or an inbox
        /// notification. Routine progress and routine completion popups don't set this.
        /// </summary>
        public bool IsShowingAlerts { get; private set; }

        /// <summary>
        /// Whether this window is currently pinned: the start-up "Ready" panel or a
        /// pinned alert.
        /// </summary>
        public bool IsPinned { get; private set; }

        /// <summary>
        /// Builds the window hidden; nothing appears until a Show method reaches Reveal.
        /// </summary>
        public ProgressWindow()
        {
            InitializeComponent();
            // Picks the screen the window starts on; PositionWindowAtBottomRight later uses the
            // same ScreenBounds work area.
            ScreenBounds.StartOnOutlookScreen(this);

            // WS_EX_NOACTIVATE: every Show() from a timer tick, the watcher thread or a replan
            // completion must not take focus off the window the user is working in.
            WindowActivation.MakeNonActivating(this);

            // Positioning is repeated on Loaded because ActualWidth and ActualHeight only hold
            // real values once the first layout has run.
            this.Loaded += (s, e) =>
            {
                PositionWindowAtBottomRight();
            };

            // The first expected state is progress, so the wait cursor is set here; result panels
            // switch it back to Arrow.
            this.Cursor = Cursors.Wait;
            _defaultOpacity = this.Opacity;

        }

        /// <summary>
        /// Shows the window unless notifications may not interrupt the user right now;
        /// a held-back reveal is logged once until the window is shown again.
        /// </summary>
        private void Reveal()
        {
            // Returning early also leaves _heldBack unchanged, so a visible window never logs a
            // held-back reason.
            if (this.Visibility == Visibility.Visible) { return; }   // already on screen

            string reason;
            // When interruption is refused, the panel content has already been painted but stays
            // hidden; the next Reveal after the block lifts shows whatever was painted last.
            if (!NotificationState.MayInterrupt(out reason))
            {
                if (!_heldBack) { Logger.LogInfo($"Corner window not shown: {reason}."); }
                _heldBack = true;
                return;
            }
            // Clearing the flag lets the next refusal be logged again.
            _heldBack = false;
            Show();
        }
        /// <summary>
        /// Hides the window and resets its transient state: flash, progress panel, auto-close
        /// timer, and the alert and pinned flags.
        /// </summary>
        public void HideWindow()
        {
            void HideInternal()
            {
                StopAlertFlash();
                HideWorking();
                _autoCloseTimer?.Stop();
                IsShowingAlerts = false;
                IsPinned = false;
                Hide();
            }

            // Called from background workers at the end of a replan: once the dispatcher
            // has begun shutting down there is nothing left to hide on.
            if (this.Dispatcher?.HasShutdownStarted == true) return;

            // From another thread the hide is queued at Send, the highest dispatcher priority, so
            // it is processed ahead of items queued at lower priorities such as the
            // Normal-priority BeginInvoke calls of the Show methods; on the UI thread it runs at
            // once.
            if (!this.Dispatcher.CheckAccess())
                this.Dispatcher.BeginInvoke((Action)HideInternal,
                    System.Windows.Threading.DispatcherPriority.Send);
            else
                HideInternal();
        }

        /// <summary>
        /// Switches the window to the "working" state; a null or blank message falls back to the
        /// default replanning text.
        /// </summary>
        public void ShowWorking(string message = null)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                StopAlertFlash();
                _autoCloseTimer?.Stop();
                // The bar's IsIndeterminate is not set here; FinishStartupProgress leaves it
                // indeterminate, so the bar pulses unless ReportStartupProgress made it
                // determinate and nothing has reset it.
                progressText.Text = string.IsNullOrWhiteSpace(message) ? "MyPA - Replanning in progress..." : message;
                progressHeaderPanel.Visibility = Visibility.Visible;
                progressBar.Visibility = Visibility.Visible;

                // reset previous run
                resultHeaderPanel.Visibility = Visibility.Collapsed;
                resultPanel.Visibility = Visibility.Collapsed;
                viewAlertsBtn.Visibility = Visibility.Collapsed;
                showAgendaBtn.Visibility = Visibility.Collapsed;
                openPlannerBtn.Visibility = Visibility.Collapsed;
                closeBtn.Visibility = Visibility.Collapsed;
                // Every result-panel path hides buttons it does not use, so the working state must
                // collapse them all before the window is revealed.
                this.Cursor = Cursors.Wait;

                PositionWindowAtBottomRight();
                Reveal();
            }));
        }

        /// <summary>
        /// Shows the window as the app's "starting up" pill until
        /// <see cref="FinishStartupProgress"/> is called. The bar pulses until
        /// <see cref="ReportStartupProgress"/> reports a known total.
        /// <para>
        /// <paramref name="onCancel"/> turns the usual "Close" button into "Cancel"
        /// while this is up; without it the button stays hidden.
        /// </para></summary>
        public void ShowStartupProgress(string message, Action onCancel)
        {
            // Painting runs on the UI thread after any earlier queued Show calls, so the pill
            // replaces whatever they painted.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                StopAlertFlash();
                _autoCloseTimer?.Stop();

                progressText.Text = string.IsNullOrWhiteSpace(message) ? "Starting MyPA..." : message;
                progressHeaderPanel.Visibility = Visibility.Visible;
                progressBar.Visibility = Visibility.Visible;
                // Pulses until a report with a positive total arrives.
                progressBar.IsIndeterminate = true;

                // reset previous run
                resultHeaderPanel.Visibility = Visibility.Collapsed;
                resultPanel.Visibility = Visibility.Collapsed;
                viewAlertsBtn.Visibility = Visibility.Collapsed;
                showAgendaBtn.Visibility = Visibility.Collapsed;
                openTriageBtn.Visibility = Visibility.Collapsed;
                openPlannerBtn.Visibility = Visibility.Collapsed;

                // While this field is set, closeBtn_Click forwards the click to this callback
                // instead of hiding the window.
                _onStartupCancel = onCancel;
                closeBtn.IsEnabled = true;
                closeBtn.Content = "Cancel";
                // With no cancel callback the user gets no button at all, since a plain Close
                // would hide the pill mid start-up.
                closeBtn.Visibility = onCancel != null ? Visibility.Visible : Visibility.Collapsed;

                this.Cursor = Cursors.Wait;
                PositionWindowAtBottomRight();
                Reveal();
            }));
        }

        /// <summary>Updates the start-up pill from a background snapshot build; a known
        /// total shows as a real determinate bar, 0/0 keeps the pulse.</summary>
        public void ReportStartupProgress(string message, int processed, int total)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Reports queued before the window flipped to a result panel (or hid) must
                // not paint the pill back over whatever it shows now.
                if (progressHeaderPanel.Visibility != Visibility.Visible) { return; }

                // A blank message keeps the current text, so a caller can send counts alone.
                if (!string.IsNullOrWhiteSpace(message))
                {
                    progressText.Text = message;
                }
                // A positive total gives a determinate bar clamped to 0..total; for example
                // processed 120 of total 80 shows 80/80, processed -5 shows 0. A total of 0 or
                // less goes back to the pulse.
                if (total > 0)
                {
                    progressBar.IsIndeterminate = false;
                    progressBar.Maximum = total;
                    progressBar.Value = Math.Min(total, Math.Max(0, processed));
                }
                else
                {
                    progressBar.IsIndeterminate = true;
                }
            }));
        }

        /// <summary>
        /// Tears the pill down: a window already showing a result stays up, pinned as
        /// the "Ready" panel with a Close button; anything else hides.
        /// </summary>
        public void FinishStartupProgress(string message = null, System.Action onOpenPlanner = null)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Dropping the cancel hook first means a later click on the same button takes the
                // normal hide path.
                _onStartupCancel = null;
                closeBtn.Content = "Close";
                closeBtn.IsEnabled = true;

                progressHeaderPanel.Visibility = Visibility.Collapsed;
                progressBar.Visibility = Visibility.Collapsed;
                // The bar is returned to its pulsing, empty state so the next ShowWorking does not
                // start from the last start-up count.
                progressBar.IsIndeterminate = true;
                progressBar.Value = 0;
                this.Cursor = Cursors.Arrow;

                // A visible result panel means some Show method painted a result while start-up
                // ran; that panel is kept, retitled and pinned instead of being hidden.
                if (resultHeaderPanel.Visibility == Visibility.Visible
                    || resultPanel.Visibility == Visibility.Visible)
                {
                    resultTitle.Text = "MyPA - Ready";
                    closeBtn.Visibility = Visibility.Visible;
                    IsPinned = true;
                }
                else
                {
                    // This lambda already runs on the UI thread, so HideWindow hides synchronously
                    // here.
                    HideWindow();
                }
            }));
        }

        private System.Action OpenPlannerAction { get; set; }

        private void openPlannerBtn_Click(object sender, RoutedEventArgs e)
        {
            // The callback is read into a local and run after the window is hidden, so the planner
            // opens with the corner window already gone.
            var openPlanner = OpenPlannerAction;

            HideWindow();
            openPlanner?.Invoke();
        }

        /// <summary>
        /// Collapses the progress header and the buttons that only some panels use, and clears the
        /// alert and pinned flags; the result panel itself is left for the caller to repaint.
        /// </summary>
        private void HideWorking()
        {
            progressHeaderPanel.Visibility = Visibility.Collapsed;
            progressBar.Visibility = Visibility.Collapsed;
            openTriageBtn.Visibility = Visibility.Collapsed;
            openPlannerBtn.Visibility = Visibility.Collapsed;
            purchaseBtn.Visibility = Visibility.Collapsed;
            activateBtn.Visibility = Visibility.Collapsed;

            IsShowingAlerts = false;
            IsPinned = false;

            // A result panel painted over a start-up pill must not keep the Cancel hook; the
            // button goes back to being a plain Close.
            if (_onStartupCancel != null)
            {
                _onStartupCancel = null;
                closeBtn.Content = "Close";
            }
        }

        public void ShowAlerts(PlanOutcome outcome, Action onViewAlerts, Action onViewPlan,
            string warningMessage = null, bool highlightWarning = true,
            bool pinned = false, bool refresh = false)
        {
            // A null outcome is ignored without touching the window.
            if (outcome == null) { return; }

            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                // A refresh of a window that is still flashing keeps its animation
                // running instead of tearing it down and restarting it.
                bool keepFlashing = refresh && _isWarningFlashing;
                // Outside a refresh, or when nothing is flashing, any running animation is torn
                // down before repainting.
                if (!keepFlashing)
                {
                    StopAlertFlash();
                }

                // HideWorking clears IsPinned, so the pinned flag must be set after it.
                HideWorking();
                IsPinned = pinned;

                resultPanel.Visibility = Visibility.Visible;
                resultTitle.Visibility = Visibility.Visible;
                resultTitle.Text = pinned
                    ? "MyPA - Ready"
                    : "MyPA - Replan completed";

                // Example: outcome.IsWarning false, warningMessage "x", highlightWarning false
                // gives showConflictAlert false, a green tick, the warning line in normal colour,
                // and no flash.
                bool showConflictAlert = highlightWarning && !string.IsNullOrWhiteSpace(warningMessage);
                bool isWarningHeader = outcome.IsWarning || showConflictAlert;
                bool pending = isWarningHeader;

                resultHeaderPanel.Visibility = Visibility.Visible;
                SetStatusIcon(isWarningHeader ? "!" : "✔",
                              isWarningHeader ? WarningBrush : SuccessBrush);
                SetStatusText(outcome.Headline, outcome.Summary, warningMessage,
                              outcome.IsWarning, showConflictAlert);

                viewAlertsBtn.Visibility = onViewAlerts != null ? Visibility.Visible : Visibility.Collapsed;
                closeBtn.Visibility = Visibility.Visible;
                showAgendaBtn.Visibility = onViewPlan != null ? Visibility.Visible : Visibility.Collapsed;

                ViewAlertsAction = onViewAlerts;
                ShowAgendaAction = onViewPlan;

                this.Cursor = Cursors.Arrow;
                _autoCloseTimer?.Stop();
                // The window counts as showing alerts when the header is a warning or when the
                // caller gave a "View alerts" callback, even for a success header.
                IsShowingAlerts = pending || onViewAlerts != null;

                // A window repainting in place keeps its spot: the corner slot only moves
                // when the window lands somewhere new.
                if (!refresh || this.Visibility != Visibility.Visible)
                    PositionWindowAtBottomRight();
                // Reveal may keep the window hidden; the content is still updated so a later
                // Reveal shows the latest result.
                Reveal();

                // A refresh that was flashing and is still pending keeps its running animation and
                // button brush untouched.
                if (keepFlashing && pending) { return; } // already flashing: repaint in place

                // With pending false this only stops any flash and clears the default-button flag
                // on "View alerts".
                StartAlertFlash(pending);
            }));
        }

        /// <summary>
        /// Shows the inbox notification that the user's day has changed, with a button
        /// that opens the plan.
        /// </summary>
        public void ShowInboxAlert(string headline, string detail, Action onOpenTriage)
        {
            // A blank headline shows nothing.
            if (string.IsNullOrWhiteSpace(headline)) { return; }

            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                StopAlertFlash();
                HideWorking();
                resultPanel.Visibility = Visibility.Visible;
                resultTitle.Visibility = Visibility.Visible;
                resultTitle.Text = "MyPA - Your day has changed";

                resultHeaderPanel.Visibility = Visibility.Visible;
                SetStatusIcon("!", WarningBrush);
                // The headline is painted in the warning colour; there is no warning line, so the
                // detail is the second and last line.
                SetStatusText(headline, detail, null, true, true);

                OpenTriageAction = onOpenTriage;
                // Always counted as an alert, with or without an open-plan callback.
                IsShowingAlerts = true;

                openTriageBtn.Visibility = onOpenTriage != null ? Visibility.Visible : Visibility.Collapsed;
                viewAlertsBtn.Visibility = Visibility.Collapsed;
                showAgendaBtn.Visibility = Visibility.Collapsed;
                closeBtn.Visibility = Visibility.Visible;

                this.Cursor = Cursors.Arrow;
                _autoCloseTimer?.Stop();
                PositionWindowAtBottomRight();
                Reveal();
                // "View alerts" was just collapsed, so only the status icon pulses.
                StartAlertFlash(true);
            }));
        }

        private void openTriageBtn_Click(object sender, RoutedEventArgs e)
        {
            // Read before hiding and invoked after, as with the other action buttons.
            var openTriage = OpenTriageAction;
            HideWindow();
            openTriage?.Invoke();
        }

        /// <summary>
        /// Unlike ShowAlerts, any non-blank warning keeps the window up and counts as an alert even
        /// when highlightWarning is false; highlightWarning only chooses the icon and the warning
        /// colour.
        /// </summary>
        public void ShowSuccess(string summaryMessage, System.Action onViewPlan,
            string warningMessage = null, string statusMessage = null,
            System.Action onViewAlerts = null, bool highlightWarning = true)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                StopAlertFlash();
                HideWorking();
                resultPanel.Visibility = Visibility.Visible;
                resultTitle.Visibility = Visibility.Visible;
                resultTitle.Text = "MyPA - Replan completed";

                bool showConflictAlert = !string.IsNullOrWhiteSpace(warningMessage);
                bool isWarningHeader = highlightWarning && showConflictAlert;

                resultHeaderPanel.Visibility = Visibility.Visible;
                // A blank status message falls back to the "all planned" headline.
                string headline = string.IsNullOrWhiteSpace(statusMessage) ? "All tasks planned in full" : statusMessage;
                SetStatusIcon(isWarningHeader ? "!" : "✔",
                              isWarningHeader ? WarningBrush : SuccessBrush);
                SetStatusText(headline, summaryMessage, warningMessage,
                              false, isWarningHeader);

                closeBtn.Visibility = Visibility.Visible;
                showAgendaBtn.Visibility = onViewPlan != null ? Visibility.Visible : Visibility.Collapsed;
                viewAlertsBtn.Visibility = onViewAlerts != null ? Visibility.Visible : Visibility.Collapsed;

                ShowAgendaAction = onViewPlan;
                ViewAlertsAction = onViewAlerts;
                this.Cursor = Cursors.Arrow;
                // True when there is warning text or a "View alerts" callback; either keeps the
                // alert flag set for callers checking IsShowingAlerts.
                IsShowingAlerts = showConflictAlert || onViewAlerts != null;

                _autoCloseTimer?.Stop();

                // A replan with a warning stays up until the user acts; one with nothing
                // amiss self-dismisses after 10s.
                if (!showConflictAlert)
                {
                    // A fresh timer replaces the old one, which was stopped just above, so only
                    // one countdown is ever live.
                    _autoCloseTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(10)
                    };
                    // Stopping inside the tick makes the timer fire once; HideWindow runs
                    // synchronously because ticks arrive on the UI thread.
                    _autoCloseTimer.Tick += (s, e) =>
                    {
                        _autoCloseTimer.Stop();
                        HideWindow();
                    };
                    _autoCloseTimer.Start();
                }

                PositionWindowAtBottomRight();
                Reveal();
                // Flashes whenever warning text is present, even when it was not painted as a
                // warning.
                StartAlertFlash(showConflictAlert);
            }));
        }

        private void viewAlertsBtn_Click(object sender, RoutedEventArgs e)
        {
            // The window is hidden first; the follow-up work is queued at Background priority,
            // below input and render, so the hide is processed before the task board opens.
            HideWindow();
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Opens the task board through its controller, then runs the stored callback;
                // HideWindow does not clear ViewAlertsAction, so it is still set here.
                TaskBoardWindowController.ShowTaskBoardAlertsOnly(null);
                ViewAlertsAction?.Invoke();
            }), DispatcherPriority.Background);
        }

        private void showAgendaBtn_Click(object sender, RoutedEventArgs e)
        {
            HideWindow();
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                // Opens the agenda for today, then runs the stored callback if there is one.
                AgendaWindowController.ShowAgenda(DateTime.Today, null);
                ShowAgendaAction?.Invoke();
            }), DispatcherPriority.Background);
        }

        public void ShowPurchasePrompt(LicenseStateSnapshot state, Action onPurchase, Action onActivate)
        {
            // A null licence state shows nothing.
            if (state == null) { return; }

            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                StopAlertFlash();
                HideWorking();
                _autoCloseTimer?.Stop();
                resultPanel.Visibility = Visibility.Visible;
                resultTitle.Visibility = Visibility.Visible;
                resultHeaderPanel.Visibility = Visibility.Visible;
                resultTitle.Text = "MyPA - Your trial";

                string headline;
                string detail;
                // Expired gets the "trial has ended" wording; any other status is treated as a
                // running trial.
                if (state.Status == LicenseStatus.Expired)
                {
                    headline = "Your free trial has ended.";
                    detail = "Buy a licence to keep MyPA planning your day, or enter a key if you already have one.";
                }
                else
                {
                    // Negative remaining days are clamped to 0; 0 or 1 day reads "ends today", 5
                    // reads "ends in 5 days".
                    int daysLeft = Math.Max(0, state.TrialDaysRemaining);
                    headline = daysLeft <= 1 ? "Your free trial ends today." : $"Your free trial ends in {daysLeft} days.";
                    detail = "Buy a licence now to carry on without a break, or enter a key if you already have one.";
                }

                SetStatusIcon("!", WarningBrush);
                SetStatusText(headline, detail, null, false, true);

                // Each button is shown only when its callback was given; HideWorking collapsed
                // both before this.
                PurchaseAction = onPurchase;
                ActivateAction = onActivate;
                purchaseBtn.Visibility = onPurchase != null ? Visibility.Visible : Visibility.Collapsed;
                activateBtn.Visibility = onActivate != null ? Visibility.Visible : Visibility.Collapsed;
                viewAlertsBtn.Visibility = Visibility.Collapsed;
                showAgendaBtn.Visibility = Visibility.Collapsed;
                closeBtn.Visibility = Visibility.Visible;

                // Clearing the shared callbacks stops a later click path from running actions left
                // by an earlier replan panel.
                ViewAlertsAction = null;
                ShowAgendaAction = null;
                this.Cursor = Cursors.Arrow;

                PositionWindowAtBottomRight();
                Reveal();
            }));
        }

        private System.Action PurchaseAction { get; set; }

        private System.Action ActivateAction { get; set; }

        private void purchaseBtn_Click(object sender, RoutedEventArgs e)
        {
            var purchase = PurchaseAction;
            HideWindow();
            purchase?.Invoke();
        }

        private void activateBtn_Click(object sender, RoutedEventArgs e)
        {
            var activate = ActivateAction;
            HideWindow();
            activate?.Invoke();
        }

        public void ShowSetupNeeded(PlanningReadiness readiness)
        {
            // Does nothing when readiness is null or planning is already possible.
            if (readiness == null || readiness.CanPlan) { return; }

            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                StopAlertFlash();
                HideWorking();
                _autoCloseTimer?.Stop();
                resultPanel.Visibility = Visibility.Visible;
                resultTitle.Visibility = Visibility.Visible;
                resultHeaderPanel.Visibility = Visibility.Visible;
                resultTitle.Text = "MyPA - Not planning yet";

                SetStatusIcon("!", WarningBrush);
                SetStatusText(readiness.Headline, readiness.Detail, null, false, true);

                viewAlertsBtn.Visibility = Visibility.Collapsed;
                showAgendaBtn.Visibility = Visibility.Collapsed;
                closeBtn.Visibility = Visibility.Visible;

                ViewAlertsAction = null;
                ShowAgendaAction = null;
                this.Cursor = Cursors.Arrow;

                PositionWindowAtBottomRight();
                Reveal();
            }));
        }

        /// <summary>
        /// Errors have no auto-close; the panel stays until Close or another Show call replaces it.
        /// </summary>
        public void ShowError(string message)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                StopAlertFlash();
                HideWorking();
                _autoCloseTimer?.Stop();
                resultPanel.Visibility = Visibility.Visible;
                resultTitle.Visibility = Visibility.Visible;
                resultTitle.Text = "MyPA - Replan failed";
                resultHeaderPanel.Visibility = Visibility.Visible;
                viewAlertsBtn.Visibility = Visibility.Collapsed;
                closeBtn.Visibility = Visibility.Visible;
                showAgendaBtn.Visibility = Visibility.Collapsed;

                SetStatusIcon("✖", ErrorBrush);
                // The message is the only line and is drawn in the default colour; a blank message
                // leaves an empty status text.
                SetStatusText(message, null, null, false, true);

                ViewAlertsAction = null;
                ShowAgendaAction = null;
                this.Cursor = Cursors.Arrow;

                PositionWindowAtBottomRight();
                Reveal();
            }));
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            // A startup pill's Cancel, not a close: hand off and leave the window up --
            // the start-up's own completion/cancelled path hides it once the work's
            // properly cut short.
            if (_onStartupCancel != null)
            {
                // The hook is cleared and the button disabled before invoking, so a second click
                // cannot run the cancel twice; "Stopping..." stays until the start-up code
                // finishes or hides the window.
                System.Action cancel = _onStartupCancel;
                _onStartupCancel = null;
                closeBtn.IsEnabled = false;
                progressText.Text = "Stopping...";
                cancel();
                return;
            }

            // Re-enables the button in case it was disabled by an earlier Cancel click.
            closeBtn.IsEnabled = true;
            HideWindow();
        }

        private void PositionWindowAtBottomRight()
        {

            // Forces a layout pass so ActualWidth and ActualHeight reflect content just changed by
            // the caller.
            this.UpdateLayout();



            Rect workArea = ScreenBounds.OutlookWorkArea(this);

            // Places the window 10 units in from the right and bottom edges; for example a work
            // area ending at 1920 and a 360-wide window gives Left 1550.
            double targetLeft = workArea.Right - this.ActualWidth - 10;

            double targetTop = workArea.Bottom - this.ActualHeight - 10;



            // A window wider or taller than the work area is pinned 10 units from the left or top
            // instead, so its top-left corner stays on screen while the right or bottom edge may
            // run past the work area.
            if (targetLeft < workArea.Left + 10) targetLeft = workArea.Left + 10;

            if (targetTop < workArea.Top + 10) targetTop = workArea.Top + 10;



            this.Left = targetLeft;

            this.Top = targetTop;

        }


        private void SetStatusIcon(string text, Brush brush)
        {
            statusIcon.Text = text;
            statusIcon.Foreground = brush;
            statusIcon.Visibility = Visibility.Visible;
            statusIcon.Opacity = 1.0;
        }

        /// <summary>
        /// Builds up to three lines in order: base, summary, warning; blank parts are skipped
        /// without leaving empty lines.
        /// </summary>
        private void SetStatusText(string baseMessage, string summaryMessage, string warningMessage,
            bool highlightBaseMessage, bool highlightWarningMessage = true)
        {
            statusText.Inlines.Clear();
            bool hasContent = false;

            // Adds a line break only between non-empty lines, so the first kept line never starts
            // with a break.
            void AddLine(string message, Brush brush = null)
            {
                if (string.IsNullOrWhiteSpace(message)) { return; }
                if (hasContent) { statusText.Inlines.Add(new LineBreak()); }

                var run = new Run(message);
                if (brush != null) { run.Foreground = brush; }
                statusText.Inlines.Add(run);
                hasContent = true;
            }

            AddLine(baseMessage, highlightBaseMessage ? WarningBrush : null);
            AddLine(summaryMessage);
            AddLine(warningMessage, highlightWarningMessage ? WarningBrush : null);

            // With all three parts blank the text block is given one empty run, so its previous
            // inlines are not kept.
            if (!hasContent) { statusText.Inlines.Add(new Run(string.Empty)); }
        }

        private void StartAlertFlash(bool highlightWarning)
        {
            // Stopping first keeps a second call from stacking animations on the icon or the
            // button brush.
            StopAlertFlash();

            if (!highlightWarning)
            {
                viewAlertsBtn.IsDefault = false;
                return;
            }

            // Fades the icon to 65% and back, 900 ms each way, forever until StopAlertFlash
            // removes it.
            var iconPulse = new DoubleAnimation
            {
                From = 1.0,
                To = 0.65,
                Duration = TimeSpan.FromMilliseconds(900),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            statusIcon.BeginAnimation(OpacityProperty, iconPulse);
            _isWarningFlashing = true;

            // The button pulse and the default-button role only apply when "View alerts" is on
            // screen; otherwise only the icon pulses.
            if (viewAlertsBtn.Visibility == Visibility.Visible)
            {
                viewAlertsBtn.IsDefault = true;

                // FindResource throws when the key is missing; a resource that is not a
                // SolidColorBrush just skips the background pulse.
                if (FindResource("ControlBackgroundBrush") is SolidColorBrush baseBrush)
                {
                    // A new brush copied from the theme colour is animated, so the shared resource
                    // brush is left unchanged.
                    var localBrush = new SolidColorBrush(baseBrush.Color);
                    viewAlertsBtn.Background = localBrush;

                    var bgPulse = new ColorAnimation
                    {
                        From = baseBrush.Color,
                        To = Color.FromRgb(0xFC, 0xA5, 0xA5),
                        Duration = TimeSpan.FromMilliseconds(900),
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                    };
                    localBrush.BeginAnimation(SolidColorBrush.ColorProperty, bgPulse);
                    _alertButtonBrush = localBrush;
                }
            }
            else
            {
                viewAlertsBtn.IsDefault = false;
            }
        }


        /// <summary>
        /// Safe to call when nothing is flashing; every step only resets or clears values.
        /// </summary>
        private void StopAlertFlash()
        {
            if (_isWarningFlashing)
            {
                statusIcon.BeginAnimation(OpacityProperty, null);
                statusIcon.Opacity = 1.0;
                _isWarningFlashing = false;
            }

            // Clears any opacity animation on the window itself and puts back the opacity captured
            // in the constructor.
            this.BeginAnimation(OpacityProperty, null);
            this.Opacity = _defaultOpacity;

            if (_alertButtonBrush != null)
            {
                _alertButtonBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);
                _alertButtonBrush = null;
            }

            // Clearing the local value returns the button to its style background after the
            // animated brush is removed.
            viewAlertsBtn.ClearValue(Control.BackgroundProperty);
            viewAlertsBtn.IsDefault = false;
        }
                /* Helper methods */
        private static Brush CreateFrozenBrush(byte r, byte g, byte b)
        {
            // Freezing makes the brush immutable, which lets the static fields share it across
            // instances and threads.
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
