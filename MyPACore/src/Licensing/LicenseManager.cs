using System;
using System.Windows.Forms;

namespace MyPA.Licensing
{
    /// <summary>
    /// The licence check: what licence or trial is held, whether it allows replanning, and the
    /// ways to a trial or a key. No licensing service is reachable from here, so nothing can be
    /// granted: with no key and no trial held, replanning stays refused.
    /// </summary>
    public static class LicenseManager
    {
        private static readonly object Sync = new object();
        private static LicenseStateSnapshot _state;

        /// <summary>Raised, on the thread that read the licence, when what it allows changes.</summary>
        public static event EventHandler<LicenseStateChangedEventArgs> LicenseStateChanged;

        /// <summary>
        /// Raised when the activation settings are asked for. The core opens no windows; the
        /// add-in answers this by opening its Settings window on the Activation page.
        /// </summary>
        public static event EventHandler ActivationSettingsRequested;

        /// <summary>Where the purchase prompt's Buy button leads, from the settings.</summary>
        public static Uri PurchaseUri => new Uri(MyPACore.Properties.Settings.Default.PurchaseUrl);

        /// <summary>Whether the licence held now allows replanning.</summary>
        public static bool CanUseReplan => GetState().CanUseReplan;

        /// <summary>
        /// Reads the licence held now. Safe to call again: a re-read that changes what the
        /// licence allows raises <see cref="LicenseStateChanged"/>.
        /// </summary>
        public static void Initialize()
        {
            LicenseStateSnapshot previous;
            LicenseStateSnapshot current = ReadHeldLicence();
            lock (Sync)
            {
                previous = _state;
                _state = current;
            }

            if (previous != null && (previous.Status != current.Status || previous.CanUseReplan != current.CanUseReplan))
            {
                LicenseStateChanged?.Invoke(null, new LicenseStateChangedEventArgs(current));
            }
        }

        /// <summary>The licence as last read, reading it first if it has not been.</summary>
        public static LicenseStateSnapshot GetState()
        {
            lock (Sync)
            {
                if (_state != null) return _state;
            }
            Initialize();
            lock (Sync)
            {
                return _state;
            }
        }

        /// <summary>
        /// Asks for a trial. A trial is granted only by a licensing service, and none is
        /// reachable, so the request is refused with the reason in <paramref name="error"/>.
        /// </summary>
        public static bool TryStartTrial(out string error)
        {
            error = "MyPA couldn't start your trial: the licensing service is not available. Please try again later.";
            Logger.LogWarning("Trial refused: no licensing service is available.");
            return false;
        }

        /// <summary>Asks the add-in to open the Settings window on the Activation page.</summary>
        public static void OpenActivationSettings()
        {
            var handler = ActivationSettingsRequested;
            if (handler == null)
            {
                Logger.LogWarning("The activation settings were asked for, but nothing can open them.");
                return;
            }
            handler(null, EventArgs.Empty);
        }

        /// <summary>
        /// Tells the user that replanning needs a trial or a licence, in the words of the licence
        /// state, and offers the activation settings.
        /// </summary>
        public static void ShowActivationMessage()
        {
            LicenseStateSnapshot state = GetState();
            string message;
            if (state.Status == LicenseStatus.Expired)
            {
                message = state.LicenseExpired
                    ? "Your licence has expired. Enter a new licence key to continue using MyPA."
                    : "Your free trial has ended. Purchase a licence to keep using MyPA's replanning.";
            }
            else
            {
                message = "Start your free trial or enter a licence key to enable MyPA replanning.";
            }

            DialogResult answer = MessageBox.Show(
                message + Environment.NewLine + Environment.NewLine + "Open the activation settings now?",
                "MyPA", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (answer == DialogResult.Yes)
            {
                OpenActivationSettings();
            }
        }

        /// <summary>
        /// The licence held on this machine. A key or a trial comes only from a licensing
        /// service; none is reachable, so nothing is held.
        /// </summary>
        private static LicenseStateSnapshot ReadHeldLicence()
        {
            return LicenseStateSnapshot.NoLicence;
        }
    }
}
