using System;
using System.Threading;
using System.Windows;

namespace MyPA
{
	/// <summary>
	/// A small always-on-top window showing a progress message and a Cancel button
	/// that signals the supplied cancellation source when the user asks to stop.
	/// </summary>
	public partial class CancellableProgressWindow : ModernWindow, IProgress<SweepProgress>
	{
		/// <summary>
		/// The caller owns this source. The window only cancels it and never disposes it.
		/// </summary>
		private readonly CancellationTokenSource _cancellationSource;
		private readonly string _defaultMessage;

		public CancellableProgressWindow(string message, CancellationTokenSource cancellationSource)
		{
			if (cancellationSource == null) {
				throw new ArgumentNullException(nameof(cancellationSource));
			}

			InitializeComponent();

			_cancellationSource = cancellationSource;
			_defaultMessage = string.IsNullOrWhiteSpace(message) ? "Working..." : message;
			MessageText.Text = _defaultMessage;
		}

		public void Report(SweepProgress value)
		{
			// A null report is ignored and leaves the current display unchanged.
			if (value == null) {
				return;
			}

			UpdateProgress(value.Phase, value.Processed, value.Total);
		}

		/// <summary>
		/// Updates the displayed phase and counts. When the total is known the bar
		/// becomes determinate; otherwise it stays indeterminate.
		/// </summary>
		private void UpdateProgress(string phaseText, int processed, int total)
		{
			// Invoke blocks the reporting thread until the UI has been updated.
			Dispatcher.Invoke(() => {
				string phase = string.IsNullOrWhiteSpace(phaseText) ? _defaultMessage : phaseText;
				MessageText.Text = phase;

				if (total > 0) {
					Progress.IsIndeterminate = false;
					Progress.Maximum = total;
					Progress.Value = Math.Min(total, Math.Max(0, processed));
					// A count past the total is capped. For example, 15 of 10 reads "10 of 10".
					DetailText.Text = string.Format("{0} of {1}", Math.Min(processed, total), total);
				} else {
					Progress.IsIndeterminate = true;
					Progress.Value = 0;
					// When the total is unknown, a bare running count is shown, blank until the
					// first item.
					DetailText.Text = processed > 0 ? processed.ToString() : string.Empty;
				}
			});
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			// Disabling the button stops repeat cancels. Esc also lands here because the button is
			// IsCancel.
			CancelButton.IsEnabled = false;
			MessageText.Text = "Cancelling...";
			_cancellationSource.Cancel();
		}
	}
}
