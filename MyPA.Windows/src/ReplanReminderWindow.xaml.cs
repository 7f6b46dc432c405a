/*
 * Small reminder window in the bottom-right corner that prompts a replan. Its button text and
 * message follow the licence state, and it can also offer an available update with install
 * progress. With no update shown, it closes itself after 15 seconds. With an update shown, the
 * timer is stopped so the window stays until the user acts. Install progress comes from two
 * places: the awaited install call and the static UpdateManager.UpdateInstallationStateChanged
 * event. Both store the result in _installationState and redraw the update section. Refresh lets
 * an open window be reused with new inputs.
 */
using MyPA.Licensing;
using MyPA.Updates;
using System;
using System.Windows;
using System.Windows.Threading;

namespace MyPA
{
    /// <summary>
    /// Interaction logic for ReplanReminderWindow.xaml
    /// </summary>
    public partial class ReplanReminderWindow : Window
    {
        /// <summary>
        /// One-shot auto-close timer: the tick stops it and closes the window. Window_Loaded starts
        /// it, and the update section stops or restarts it.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private LicenseStateSnapshot _licenseState;
        private bool _forceImmediateMessage;
        private UpdateAvailability _updateInfo;
        /// <summary>
        /// Most recent install progress. It may belong to another version than _updateInfo, so
        /// UpdateUpdateSection checks the version before using it.
        /// </summary>
        private UpdateInstallationState _installationState;

        public ReplanReminderWindow(bool showPromptNow, LicenseStateSnapshot licenseState, UpdateAvailability updateInfo = null)
        {
            InitializeComponent();

            _licenseState = licenseState ?? LicenseManager.GetState();
            _forceImmediateMessage = showPromptNow;
            _updateInfo = updateInfo;
            _installationState = UpdateManager.CurrentInstallationState;

            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(15.0)
            };
            _timer.Tick += (s, e) =>
            {
                _timer.Stop();
                Close();
            };

            // The event is static, so the handler keeps this window referenced until OnClosed
            // removes it.
            UpdateManager.UpdateInstallationStateChanged += OnUpdateInstallationStateChanged;

            // This runs before the window has loaded, so the update section cannot start the timer
            // yet. Window_Loaded does that instead.
            UpdateContent();
        }

        public bool ForceImmediateMessage => _forceImmediateMessage;

        public void Refresh(bool showPromptNow, LicenseStateSnapshot licenseState, UpdateAvailability updateInfo)
        {
            _forceImmediateMessage = showPromptNow;
            _licenseState = licenseState ?? LicenseManager.GetState();
            var previousVersion = _updateInfo?.Version;
            _updateInfo = updateInfo;
            // The stored install progress is re-read only when the offered version changes. For
            // the same version, the value from the last event or install call is kept.
            if (!Equals(previousVersion, updateInfo?.Version))
            {
                _installationState = UpdateManager.CurrentInstallationState;
            }
            UpdateContent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Position at bottom right
            Rect workarea = SystemParameters.WorkArea;
            // Places the window 10 units in from the bottom-right edge of the work area, which
            // leaves out the taskbar.
            Top = workarea.Bottom - Height - 10;
            Left = workarea.Right - Width - 10;

            if (_updateInfo == null)
            {
                _timer.Start();
            }
        }

        private void ReplanNowButton_Click(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            // The window is closed before either action runs, so it never stays open behind the
            // activation settings or a replan.
            Close();

            if (!_licenseState.CanUseReplan)
            {
                LicenseManager.OpenActivationSettings();
                return;
            }

            ReplanCoordinator.RunReplan(new ReplanRequest());
        }

        private void UpdateContent()
        {
            UpdateUpdateSection();

            // Needed for the fallback because Refresh and the constructor both accept a null
            // snapshot.
            if (_licenseState == null)
            {
                _licenseState = LicenseManager.GetState();
            }

            // An expired state uses LicenseExpired to choose between a lapsed licence and an ended
            // trial. Any other unusable state gets a generic message.
            if (!_licenseState.CanUseReplan)
            {
                replanNowButton.Content = "Activation Options";
                if (_licenseState.Status == LicenseStatus.Expired)
                {
                    messageBlock.Text = _licenseState.LicenseExpired
                        ? "Your licence has expired. Enter a new licence key to continue using MyPA."
                        : "Your free trial has ended. Purchase a licence to keep using MyPA's replanning.";
                }
                else if (_licenseState.Status == LicenseStatus.NotActivated)
                {
                    messageBlock.Text = "Start your free trial or enter a licence key to enable MyPA replanning.";
                }
                else
                {
                    messageBlock.Text = "Replanning is currently unavailable.";
                }
            }
            else
            {
                replanNowButton.Content = "Replan Now";
                messageBlock.Text = _forceImmediateMessage
                    ? "It may be time for MyPA to replan."
                    : "It's been more than 24 hours since MyPA last replanned.";
            }
        }

        private void UpdateUpdateSection()
        {
            if (_updateInfo != null)
            {
                updatePanel.Visibility = Visibility.Visible;
                laterButton.Visibility = Visibility.Visible;

                var state = _installationState;
                // Progress recorded for a different version is ignored, so the status falls back
                // to Idle. For example, a failure for 2.1 does not show against an offer of 2.2.
                if (state != null && !Equals(state.Version, _updateInfo.Version))
                {
                    state = null;
                }

                var status = state?.Status ?? UpdateInstallationStatus.Idle;

                // Turns the two-character sequence backslash-n in the notes into real line breaks.
                var releaseNotes = _updateInfo.ReleaseNotes?.Replace("\\n", Environment.NewLine);
                if (!string.IsNullOrWhiteSpace(releaseNotes))
                {
                    updateDetailsBlock.Text = releaseNotes;
                    updateDetailsBlock.Visibility = Visibility.Visible;
                }
                else
                {
                    updateDetailsBlock.Text = string.Empty;
                    updateDetailsBlock.Visibility = Visibility.Collapsed;
                }

                // The installer counts as available only if its path is set and the file exists
                // right now. This is checked on every redraw.
                bool installerAvailable = !string.IsNullOrWhiteSpace(_updateInfo.InstallerPath)
                                          && System.IO.File.Exists(_updateInfo.InstallerPath);

                installUpdateButton.Visibility = Visibility.Visible;

                switch (status)
                {
                    case UpdateInstallationStatus.InProgress:
                        updateMessageBlock.Text = $"MyPA {_updateInfo.Version} is installing. Please wait for it to finish.";
                        installUpdateButton.Content = "Installing...";
                        installUpdateButton.IsEnabled = false;
                        break;
                    case UpdateInstallationStatus.Succeeded:
                        updateMessageBlock.Text = $"MyPA {_updateInfo.Version} was installed successfully. Restart Outlook to finish updating.";
                        installUpdateButton.Content = "Update Installed";
                        installUpdateButton.IsEnabled = false;
                        break;
                    case UpdateInstallationStatus.Failed:
                        var failureMessage = !string.IsNullOrWhiteSpace(state?.Message)
                            ? state.Message
                            : $"The installer for MyPA {_updateInfo.Version} did not finish successfully. Try installing the update again.";
                        updateMessageBlock.Text = failureMessage;
                        installUpdateButton.Content = installerAvailable ? "Retry Install" : "Installer Unavailable";
                        installUpdateButton.IsEnabled = installerAvailable;
                        break;
                    default:
                        updateMessageBlock.Text = installerAvailable
                            ? $"MyPA {_updateInfo.Version} is ready to install."
                            : $"MyPA {_updateInfo.Version} is ready to install, but the installer file is missing. Please check for updates again.";
                        installUpdateButton.Content = installerAvailable ? "Install Update" : "Installer Unavailable";
                        installUpdateButton.IsEnabled = installerAvailable;
                        break;
                }

                // An update stays on screen until the user installs it or picks Later, so
                // auto-close is turned off.
                if (_timer.IsEnabled)
                {
                    _timer.Stop();
                }
            }
            else
            {
                updatePanel.Visibility = Visibility.Collapsed;
                laterButton.Visibility = Visibility.Collapsed;
                updateMessageBlock.Text = string.Empty;
                updateDetailsBlock.Text = string.Empty;
                updateDetailsBlock.Visibility = Visibility.Collapsed;
                installUpdateButton.Visibility = Visibility.Collapsed;
                installUpdateButton.IsEnabled = false;
                installUpdateButton.Content = "Install Update";

                // Takes the current global state, so progress that arrives while no update is
                // shown is not lost.
                _installationState = UpdateManager.CurrentInstallationState;

                // Before loading, Window_Loaded starts the timer, so this restart only applies
                // when an update is removed from an open window.
                if (IsLoaded && !_timer.IsEnabled)
                {
                    _timer.Start();
                }
            }
        }

        private async void InstallUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_updateInfo == null)
                return;

            // ConfigureAwait(true) resumes on the UI thread, which UpdateUpdateSection needs to
            // touch controls. A null result falls back to the manager's current state.
            var state = await UpdateManager.InstallUpdateAsync(_updateInfo).ConfigureAwait(true);
            _installationState = state ?? UpdateManager.CurrentInstallationState;
            UpdateUpdateSection();
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnUpdateInstallationStateChanged(object sender, UpdateInstallationStateChangedEventArgs e)
        {
            // The event may be raised on another thread. The handler posts itself to the window's
            // dispatcher and runs the rest there.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnUpdateInstallationStateChanged(sender, e)));
                return;
            }

            _installationState = e?.State ?? UpdateManager.CurrentInstallationState;

            // The state is stored even with no update shown, so it is ready if Refresh later adds
            // an update for the same version.
            if (_updateInfo != null)
            {
                UpdateUpdateSection();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _timer.Stop();
            // Unsubscribing releases this window from the static event, so progress events stop
            // reaching a closed window.
            UpdateManager.UpdateInstallationStateChanged -= OnUpdateInstallationStateChanged;
            base.OnClosed(e);
        }
    }
}
