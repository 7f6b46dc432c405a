/*
 * Decides whether planning can start, and opens the planner settings window when no accounts are
 * set up. EnsureAccountsConfigured checks the default settings, then runs the coordinator's
 * primary-account hook or the settings dialog, and checks again. GetReadiness and
 * ShowSettingsDialog each look at a settable override first, so callers can replace the readiness
 * result or the window.
 */
using System;
using System.Configuration;
using System.Windows;
using MyPA.Licensing;
using MyPA.Planning;
using PlannerAddIn.UI;

namespace MyPA
{
	/// <summary>
	/// Whether any accounts are set up for planning, what the planner is ready to do,
	/// and the way into the settings window.
	/// </summary>
	public static class AccountConfigurationHelper
	{
		public static bool EnsureAccountsConfigured()
		{
			if (HasConfiguredAccounts(MyPACore.Properties.Settings.Default)) return true;

			// The dialog with no owner is the fallback only when the coordinator has no hook set.
			var ensure = ReplanCoordinator.DefaultEnsurePrimaryAccountConfigured;
			if (ensure != null) ensure();
			else ShowSettingsDialog((Window)null);

			// Settings are read again because the hook or dialog may have added accounts; false
			// means none were saved.
			return HasConfiguredAccounts(MyPACore.Properties.Settings.Default);
		}

		public static bool HasConfiguredAccounts(ApplicationSettingsBase settings)
		{
			return AccountConfiguration.HasAny(settings);
		}

		public static bool HasConfiguredAccounts()
		{
			return AccountConfiguration.HasAny(MyPACore.Properties.Settings.Default);
		}

		/// <summary>When set, replaces the readiness worked out from settings and licence.</summary>
		public static Func<PlanningReadiness> ReadinessOverride { get; set; }

		public static PlanningReadiness GetReadiness(LicenseStateSnapshot licenseState = null)
		{
			// An override that returns null does not win, and readiness is then worked out
			// normally.
			var overridden = ReadinessOverride != null ? ReadinessOverride() : null;
			if (overridden != null) return overridden;

			// When no snapshot is passed, the current licence state is fetched here.
			var state = licenseState ?? LicenseManager.GetState();
			return PlanningReadiness.For(HasConfiguredAccounts(), state.Status, state.CanUseReplan);
		}

		/// <summary>When set, is run instead of opening the settings window.</summary>
		public static Action SettingsDialogOverride { get; set; }

		public static void ShowSettingsDialog(Window owner = null)
		{
			ShowSettingsDialog(owner, null, false);
		}

		public static void ShowSettingsDialog(Window owner, string sectionTitle, bool fromSetup = false)
		{
			if (SettingsDialogOverride != null)
			{
				SettingsDialogOverride();
				return;
			}

			var app = OutlookApplicationContext.GetApplication();
			if (app == null)
			{
				MessageBox.Show("Outlook is not available.", "MyPA", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}

			var outlook = new OutlookFacadeImpl(app);
			var dialog = new PlannerSettingsWindow(MyPACore.Properties.Settings.Default, outlook) { OpenedFromSetup = fromSetup };
			// A hidden owner is not attached to the dialog.
			if (owner != null && owner.IsVisible)
				dialog.Owner = owner;

			// A section title is matched ignoring case.
			if (!string.IsNullOrEmpty(sectionTitle))
				dialog.OpenOn(s => string.Equals(s.Title, sectionTitle, StringComparison.OrdinalIgnoreCase));

			dialog.ShowDialog();
		}
	}
}
