using System;
using System.Configuration;
using System.Diagnostics;
using System.Windows.Input;
using MyPA;
using MyPA.Licensing;

namespace PlannerAddIn.UI
{
	/// <summary>
	/// The Activation page: where the licence stands, a trial to start and the shop to buy at.
	/// It follows the licence while the page is open, so it is disposed with the dialog.
	/// </summary>
	public sealed class ActivationSectionVM : SectionVM, IDisposable
	{
		private string _trialProblem;

		public ActivationSectionVM(ApplicationSettingsBase s) : base(s)
		{
			LicenseManager.LicenseStateChanged += LicenseManager_LicenseStateChanged;
			StartTrialCommand = new RelayCommand(_ => StartTrial(), _ => !LicenseManager.GetState().CanUseReplan);
			BuyCommand = new RelayCommand(_ => Buy());
		}

		public ICommand StartTrialCommand { get; }

		public ICommand BuyCommand { get; }

		/// <summary>The licence in one sentence.</summary>
		public string StatusText
		{
			get
			{
				LicenseStateSnapshot state = LicenseManager.GetState();
				if (state.LicenseValid)
				{
					return string.IsNullOrEmpty(state.LicensedTo) ? "MyPA is activated." : "MyPA is activated for " + state.LicensedTo + ".";
				}
				if (state.LicenseExpired)
				{
					return "Your licence has expired.";
				}
				if (state.CanUseReplan && state.TrialDaysRemaining > 0)
				{
					return string.Format("Trial: {0} day(s) left.", state.TrialDaysRemaining);
				}
				return "Not activated (" + state.Status + ").";
			}
		}

		/// <summary>Why the trial could not start; null when there is nothing to say.</summary>
		public string TrialProblem
		{
			get => _trialProblem;
			private set { _trialProblem = value; OnChanged(nameof(TrialProblem)); }
		}

		public override void Refresh() => OnChanged(nameof(StatusText));

		private void StartTrial()
		{
			TrialProblem = LicenseManager.TryStartTrial(out string error) ? null : error;
			Refresh();
		}

		private void Buy()
		{
			try
			{
				Process.Start(new ProcessStartInfo(LicenseManager.PurchaseUri.ToString()) { UseShellExecute = true });
			}
			catch (Exception ex)
			{
				Logger.LogError("Could not open the purchase page.", ex);
			}
		}

		private void LicenseManager_LicenseStateChanged(object sender, EventArgs e) => Refresh();

		public void Dispose()
		{
			LicenseManager.LicenseStateChanged -= LicenseManager_LicenseStateChanged;
		}
	}
}
