using System;
using System.Threading;

namespace MyPA
{
	/// <summary>
	/// A compact non-activating progress window for active foreground work.
	/// </summary>
	public partial class BusyProgressWindow : ModernWindow
	{
		private readonly CancellationTokenSource _cancellationSource = new CancellationTokenSource();

		public BusyProgressWindow(string message)
		{
			InitializeComponent();
			messageText.Text = string.IsNullOrWhiteSpace(message) ? "Working..." : message;
			Cursor = System.Windows.Input.Cursors.Wait;
			WindowActivation.MakeNonActivating(this);
			ResetProgress();
		}

		/// <summary>
		/// Cancellation signalled when the window is closed by the user or programmatically.
		/// </summary>
		public CancellationToken CancellationToken => _cancellationSource.Token;

		/// <summary>
		/// True once the window has been asked to close.
		/// </summary>
		public bool IsCancellationRequested => _cancellationSource.IsCancellationRequested;

		/// <summary>
		/// Starts a new generic unit of work. The window remains open for the same
		/// lifetime as the foreground operation.
		/// </summary>
		public void ResetProgress()
		{
			// Callers may report from worker threads, and the controls can only be touched on the
			// dispatcher thread, so the call is re-run there.
			if (!Dispatcher.CheckAccess()) {
				Dispatcher.Invoke(ResetProgress);
				return;
			}

			progressBar.IsIndeterminate = true;
			progressBar.Value = 0;
			progressDetailText.Visibility = System.Windows.Visibility.Collapsed;
			progressDetailText.Text = string.Empty;
		}

		/// <summary>
		/// Switches from indeterminate setup to deterministic progress after the unit
		/// count is known. A non-positive total keeps the indeterminate animation.
		/// </summary>
		public void UpdateProgress(int completed, int total)
		{
			if (!Dispatcher.CheckAccess()) {
				Dispatcher.Invoke(() => UpdateProgress(completed, total));
				return;
			}

			if (total <= 0) {
				progressBar.IsIndeterminate = true;
				progressBar.Value = 0;
				progressDetailText.Visibility = System.Windows.Visibility.Collapsed;
				progressDetailText.Text = string.Empty;
				return;
			}

			// Out-of-range counts are clamped so the bar and text agree. For example, 12 of 10
			// shows "10 of 10", and -3 of 10 shows "0 of 10".
			int safeCompleted = Math.Max(0, Math.Min(total, completed));
			progressBar.IsIndeterminate = false;
			progressBar.Minimum = 0;
			progressBar.Maximum = total;
			progressBar.Value = safeCompleted;
			progressDetailText.Visibility = System.Windows.Visibility.Visible;
			progressDetailText.Text = string.Format("{0} of {1}", safeCompleted, total);
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			// Any close, whether by the user or by code, signals the token so the foreground work
			// can stop.
			if (!_cancellationSource.IsCancellationRequested) {
				_cancellationSource.Cancel();
			}

			base.OnClosing(e);
		}

		protected override void OnClosed(EventArgs e)
		{
			// After this, reading CancellationToken throws ObjectDisposedException, so callers
			// must take the token while the window is open.
			_cancellationSource.Dispose();
			base.OnClosed(e);
		}
	}
}
