/*
 * Shows a small prompt in the corner of the Outlook screen while planning is blocked, naming the
 * current blocker and offering one action to clear it. Each refresh asks
 * AccountConfigurationHelper for readiness from a license snapshot, and UpdateView redraws the
 * text, buttons and step counter from it. License change events and the button handlers both
 * refresh, so progress made here or elsewhere updates the prompt. Once readiness reports that
 * planning is possible, the window closes itself, and the Closed handler unsubscribes so no later
 * refresh touches a closed window.
 */
using System;
using System.Windows;
using MyPA.Licensing;
using MyPA.Planning;

namespace MyPA
{
    /// <summary>
    /// First-run readiness prompt: surfaces a blocked setup as soon as the
    /// assistant starts and offers the next step, closing once setup is ready.
    /// </summary>
    public partial class SetupPromptWindow : ModernWindow
    {
        private readonly Func<string> _startTrial;
        /// <summary>
        /// True only when no stub was passed, so only the real trial resumes the startup sequence.
        /// </summary>
        private readonly bool _isRealTrial;
        private PlanningReadiness _readiness;
        private int _totalSteps;
        /// <summary>
        /// Set by the Closed handler; Refresh, UpdateView and the account dialog path check it so a
        /// closed window is never redrawn or shown again.
        /// </summary>
        private bool _closed;

        // startTrial is the test seam: the default starts the real trial;
        // tests pass a local stub so the trial path can run in milliseconds.
        public SetupPromptWindow(LicenseStateSnapshot licenseState, Func<string> startTrial = null)
        {
            _startTrial = startTrial ?? StartRealTrial;
            _isRealTrial = startTrial == null;

            InitializeComponent();
            ScreenBounds.StartOnOutlookScreen(this);
            Loaded += (s, e) =>
            {
                var workArea = ScreenBounds.OutlookWorkArea(this);
                // Keeps a 10-pixel margin from the bottom-right corner of the work area.
                this.Left = workArea.Right - this.Width - 10;
                this.Top = workArea.Bottom - this.Height - 10;
            };

            LicenseManager.LicenseStateChanged += LicenseManager_LicenseStateChanged;
            Closed += (s, e) =>
            {
                _closed = true;
                LicenseManager.LicenseStateChanged -= LicenseManager_LicenseStateChanged;
            };

            // Can close the window at once if the snapshot already allows planning.
            Refresh(licenseState);
        }

        private void primaryBtn_Click(object sender, RoutedEventArgs e)
        {
            switch (_readiness.Blocker)
            {
                case PlanningBlocker.NoAccounts:
                    // Hide before the dialog opens and show again afterwards
                    // unless the window was closed in the meantime.
                    Hide();
                    // Refresh may close the window if the dialog cleared the last blocker, and
                    // _closed then stops Show.
                    AccountConfigurationHelper.ShowSettingsDialog(null, null, true);
                    Refresh();
                    if (!_closed)
                    {
                        Show();
                    }
                    // Redraws and repositions once the window is visible again.
                    UpdateView();
                    break;
                case PlanningBlocker.NotActivated:
                case PlanningBlocker.Expired:
                    // A null or empty result means the trial started; any other text is shown as a
                    // warning.
                    string error = _startTrial();
                    if (!string.IsNullOrEmpty(error))
                    {
                        MessageBox.Show(error, "MyPA", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    if (_isRealTrial)
                    {
                        StartupSequence.ResumeIfBlocked("trial started");
                    }
                    Refresh();
                    break;
                default:
                    // Every other blocker goes to activation settings, and the prompt closes
                    // instead of waiting.
                    Hide();
                    LicenseManager.OpenActivationSettings();
                    Close();
                    break;
            }
        }

        private static string StartRealTrial()
        {
            return LicenseManager.TryStartTrial(out string error) ? null : error;
        }

        private void enterLicenseBtn_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            LicenseManager.OpenActivationSettings();
            Close();
        }

        private void helpLink_Click(object sender, RoutedEventArgs e)
        {
            HelpWindowController.Show();
        }

        private void closeBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void LicenseManager_LicenseStateChanged(object sender, LicenseStateChangedEventArgs e)
        {
            Refresh(e.Snapshot);
        }

        private void Refresh(LicenseStateSnapshot licenseState = null)
        {
            if (_closed)
            {
                return;
            }

            _readiness = AccountConfigurationHelper.GetReadiness(licenseState);
            // Captured from the first refresh with outstanding steps and kept afterwards, so the
            // total stays fixed as steps are completed.
            if (_totalSteps == 0)
            {
                _totalSteps = _readiness.OutstandingCount;
            }
            UpdateView();
        }

        private void UpdateView()
        {
            if (_closed)
            {
                return;
            }

            if (_readiness.CanPlan)
            {
                // The last blocker is gone: there is nothing left to prompt for.
                Close();
                return;
            }

            headline.Text = _readiness.Headline;
            detail.Text = _readiness.Detail;
            primaryBtn.Content = _readiness.CallToAction;
            // The separate license button is offered only for the two blockers that the primary
            // button answers with a trial.
            enterLicenseBtn.Visibility = _readiness.Blocker == PlanningBlocker.NotActivated || _readiness.Blocker == PlanningBlocker.Expired
                ? Visibility.Visible
                : Visibility.Collapsed;

            var step = StepLabel();
            stepCounter.Text = step;
            stepCounter.Visibility = string.IsNullOrEmpty(step) ? Visibility.Collapsed : Visibility.Visible;

            if (IsLoaded)
            {
                // Forces layout first so ActualWidth and ActualHeight match the new text before
                // the corner position is worked out.
                UpdateLayout();
                var workArea = ScreenBounds.OutlookWorkArea(this);
                this.Left = workArea.Right - this.ActualWidth - 10;
                this.Top = workArea.Bottom - this.ActualHeight - 10;
            }
        }

        private string StepLabel()
        {
            // No counter for a single-step setup or when nothing is outstanding.
            if (_totalSteps < 2 || _readiness.OutstandingCount < 1)
            {
                return null;
            }
            // With 3 total steps and 2 outstanding, this gives 3 - 2 + 1, so "Step 2 of 3".
            return string.Format("Step {0} of {1}", _totalSteps - _readiness.OutstandingCount + 1, _totalSteps);
        }
    }
}
