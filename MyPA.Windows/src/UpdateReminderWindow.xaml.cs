/*
 * Shows a bottom-right notice for an available update, with its install progress and a licence
 * warning. The constructor and Refresh store the licence snapshot, update offer and installation
 * state. UpdateContent then renders the update section first and the licence section second. The
 * manager's UpdateInstallationStateChanged event is subscribed in the constructor and removed in
 * OnClosed. Its handler moves to the UI thread before touching state. When no update is offered,
 * the window clears itself and closes once loaded.
 */
using System;
using System.IO;
using System.Windows;
using MyPA.Licensing;
using MyPA.Updates;

namespace MyPA
{
    public partial class UpdateReminderWindow : ModernWindow
    {
        private LicenseStateSnapshot _licenseState;
        private UpdateAvailability _updateInfo;
        /// <summary>
        /// Last known install state. It may belong to another version, so rendering checks its
        /// Version against _updateInfo first.
        /// </summary>
        private UpdateInstallationState _installationState;

        public UpdateReminderWindow(LicenseStateSnapshot licenseState, UpdateAvailability updateInfo)
        {
            InitializeComponent();
            ScreenBounds.StartOnOutlookScreen(this);
            _licenseState = licenseState ?? LicenseManager.GetState();
            _updateInfo = updateInfo;
            // Subscribing after the state is read keeps a later change from being lost, since the
            // handler overwrites this field.
            _installationState = UpdateManager.CurrentInstallationState;

            UpdateManager.UpdateInstallationStateChanged += OnUpdateInstallationStateChanged;
            UpdateContent();
        }

        public void Refresh(LicenseStateSnapshot licenseState, UpdateAvailability updateInfo)
        {
            _licenseState = licenseState ?? LicenseManager.GetState();
            var previousVersion = _updateInfo?.Version;
            _updateInfo = updateInfo;

            // The install state is re-read only when the offered version changes; two null
            // versions count as equal. A refresh for the same version keeps the state already
            // shown.
            if (!Equals(previousVersion, updateInfo?.Version))
            {
                _installationState = UpdateManager.CurrentInstallationState;
            }

            UpdateContent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var workArea = ScreenBounds.OutlookWorkArea(this);
            // Pins the window 10 px inside the bottom-right corner of the work area. Right 1920,
            // bottom 1040 and a 400×300 window give Left 1510 and Top 730.
            Top = workArea.Bottom - Height - 10;
            Left = workArea.Right - Width - 10;
        }

        private void UpdateContent()
        {
            UpdateUpdateSection();
            // Runs after the update section, so it has the final say on licensePanel's visibility,
            // even after the no-update branch collapsed it.
            UpdateLicenseSection();
        }

        private void UpdateLicenseSection()
        {
            _licenseState ??= LicenseManager.GetState();

            // Only an explicit false counts as an issue. A null snapshot or a null CanUseReplan
            // leaves the panel hidden.
            var hasLicenseIssue = _licenseState?.CanUseReplan == false;

            if (!hasLicenseIssue)
            {
                licensePanel.Visibility = Visibility.Collapsed;
                licenseMessageBlock.Text = string.Empty;
            }
            else
            {
                licensePanel.Visibility = Visibility.Visible;
                if (_licenseState.Status == LicenseStatus.Unlicensed)
                {
                    licenseMessageBlock.Text = "Start your free trial or enter a licence key to enable MyPA replanning.";
                }
                else if (_licenseState.Status == LicenseStatus.Expired)
                {
                    // Expired covers both a lapsed licence and an ended trial; LicenseExpired
                    // picks the message.
                    licenseMessageBlock.Text = _licenseState.LicenseExpired
                        ? "Your licence has expired. Enter a new licence key to continue using MyPA."
                        : "Your free trial has ended. Purchase a licence to keep using MyPA's replanning.";
                }
                else
                {
                    licenseMessageBlock.Text = "Replanning is currently unavailable.";
                }
            }
        }

        private void UpdateUpdateSection()
        {
            if (_updateInfo != null)
            {
                updatePanel.Visibility = Visibility.Visible;
                laterButton.Visibility = Visibility.Visible;

                var state = _installationState;
                // State recorded for a different version is ignored, so that version's result is
                // not shown against this offer and the offer renders as NotStarted.
                if (state != null && !Equals(state.Version, _updateInfo.Version))
                {
                    state = null;
                }

                var status = state?.Status ?? UpdateInstallationStatus.NotStarted;

                var heading = _updateInfo.Version != null
                    ? $"MyPA {_updateInfo.Version} update available"
                    : "MyPA update available";

                // NotStarted and any unlisted status keep the "update available" heading set
                // above.
                switch (status)
                {
                    case UpdateInstallationStatus.InProgress:
                        heading = _updateInfo.Version != null
                            ? $"MyPA {_updateInfo.Version} update in progress"
                            : "MyPA update in progress";
                        break;
                    case UpdateInstallationStatus.Completed:
                        heading = _updateInfo.Version != null
                            ? $"MyPA {_updateInfo.Version} update installed"
                            : "MyPA update installed";
                        break;
                    case UpdateInstallationStatus.Failed:
                        heading = _updateInfo.Version != null
                            ? $"MyPA {_updateInfo.Version} update needs attention"
                            : "MyPA update needs attention";
                        break;
                }

                titleText.Text = heading;

                // Turns each "\n" into Environment.NewLine before display; null notes stay null
                // and collapse the block.
                var notes = _updateInfo.ReleaseNotes?.Replace("\n", Environment.NewLine);
                if (!string.IsNullOrWhiteSpace(notes))
                {
                    updateDetailsBlock.Text = notes;
                    updateDetailsBlock.Visibility = Visibility.Visible;
                }
                else
                {
                    updateDetailsBlock.Text = string.Empty;
                    updateDetailsBlock.Visibility = Visibility.Collapsed;
                }

                // Checked on every render, so deleting the installer file turns the button into
                // "Installer Unavailable" at the next refresh.
                var installerAvailable = !string.IsNullOrWhiteSpace(_updateInfo.InstallerPath) &&
                                          File.Exists(_updateInfo.InstallerPath);

                installUpdateButton.Visibility = Visibility.Visible;

                switch (status)
                {
                    case UpdateInstallationStatus.InProgress:
                        updateMessageBlock.Text = $"MyPA {_updateInfo.Version} is installing. Please wait for it to finish.";
                        installUpdateButton.Content = "Installing...";
                        installUpdateButton.IsEnabled = false;
                        break;
                    case UpdateInstallationStatus.Completed:
                        updateMessageBlock.Text = $"MyPA {_updateInfo.Version} was installed successfully. Restart Outlook to finish updating.";
                        installUpdateButton.Content = "Update Installed";
                        installUpdateButton.IsEnabled = false;
                        break;
                    case UpdateInstallationStatus.Failed:
                        // state is non-null here, because status is Failed only when it came from
                        // a non-null state.
                        var failureMessage = !string.IsNullOrWhiteSpace(state.Message)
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
            }
            else
            {
                titleText.Text = "MyPA update available";
                updatePanel.Visibility = Visibility.Collapsed;
                laterButton.Visibility = Visibility.Collapsed;
                updateMessageBlock.Text = string.Empty;
                updateDetailsBlock.Text = string.Empty;
                updateDetailsBlock.Visibility = Visibility.Collapsed;
                installUpdateButton.Visibility = Visibility.Collapsed;
                installUpdateButton.IsEnabled = false;
                installUpdateButton.Content = "Install Update";

                licensePanel.Visibility = Visibility.Collapsed;
                licenseMessageBlock.Text = string.Empty;

                // Re-reads the manager's state so the window is current if an offer arrives again
                // through Refresh.
                _installationState = UpdateManager.CurrentInstallationState;

                // Inside the constructor the window isn't loaded yet, so construction with no
                // offer leaves it open; it closes only once loaded.
                if (IsLoaded)
                {
                    Close();
                }
            }
        }

        private async void InstallUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_updateInfo == null) return;

            // ConfigureAwait(true) resumes on the UI thread, which the control updates below need.
            var state = await UpdateManager.InstallUpdateAsync(_updateInfo).ConfigureAwait(true);
            // A null result falls back to the manager's current state. Only the update section is
            // redrawn, because the licence did not change.
            _installationState = state ?? UpdateManager.CurrentInstallationState;
            UpdateUpdateSection();
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ActivationOptionsButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing first keeps the activation settings from opening behind this window.
            Close();
            LicenseManager.OpenActivationSettings();
        }

        private void OnUpdateInstallationStateChanged(object sender, UpdateInstallationStateChangedEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Re-enters this method on the window's dispatcher, because the event may be
                // raised on another thread.
                Dispatcher.BeginInvoke(new System.Action(() => OnUpdateInstallationStateChanged(sender, e)));
                return;
            }

            _installationState = e?.State ?? UpdateManager.CurrentInstallationState;

            // With no offer the window has nothing to show, so the state is only stored.
            if (_updateInfo != null)
            {
                UpdateContent();
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // Unsubscribes so the manager's event no longer holds a reference to this window.
            UpdateManager.UpdateInstallationStateChanged -= OnUpdateInstallationStateChanged;
            base.OnClosed(e);
        }
    }
}
