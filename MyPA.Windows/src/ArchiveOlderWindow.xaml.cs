/*
 * Previews how many messages fall before a cutoff, chosen from preset ranges or a custom date,
 * using a count delegate supplied by the caller, and enables OK only after a positive count. Each
 * option or picker change calls Recount, which marks any earlier pending count stale so only the
 * newest result reaches the screen. OK copies the current cutoff and the last count into Cutoff
 * and Count.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MyPA
{
	/// <summary>
	/// Cleans a message folder down to the messages newer than a date the user
	/// picks, previewing how many would move before anything is touched.
	/// </summary>
	public partial class ArchiveOlderWindow : ModernWindow
	{
		private readonly Func<DateTime, Task<int>> _countOlderThan;
		private CancellationTokenSource _counting;
		private bool _built;
		/// <summary>
		/// -1 means no usable count yet; OK refuses anything not above zero.
		/// </summary>
		private int _lastCount = -1;

		/// <param name="countOlderThan">A count against a prospective cutoff.</param>
		public ArchiveOlderWindow(Func<DateTime, Task<int>> countOlderThan)
		{
			InitializeComponent();

			if (countOlderThan == null) {
				throw new ArgumentNullException(nameof(countOlderThan));
			}

			_countOlderThan = countOlderThan;
			CustomPicker.SelectedDate = DateTime.Today.AddMonths(-3);
			// Handlers check this flag so events raised while the controls and default date are
			// being set up do not start a count.
			_built = true;
		}

		/// <summary>
		/// The chosen cutoff: messages received before this date move.
		/// </summary>
		public DateTime Cutoff { get; private set; }

		/// <summary>
		/// The number of messages counted for the cutoff when OK was pressed.
		/// </summary>
		public int Count { get; private set; }

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Recount();
		}

		private void Cutoff_Changed(object sender, RoutedEventArgs e)
		{
			if (!_built) {
				return;
			}

			CustomPicker.IsEnabled = CustomOption.IsChecked == true;
			Recount();
		}

		private void CustomPicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
		{
			if (CustomOption?.IsChecked == true) {
				Recount();
			}
		}

		private DateTime? SelectedCutoff()
		{
			DateTime today = DateTime.Today;
			if (ThreeMonthsOption.IsChecked == true) {
				return today.AddMonths(-3);
			}

			if (SixMonthsOption.IsChecked == true) {
				return today.AddMonths(-6);
			}

			if (OneYearOption.IsChecked == true) {
				return today.AddYears(-1);
			}

			return CustomPicker.SelectedDate?.Date;
		}

		private async void Recount()
		{
			if (!_built) {
				return;
			}

			DateTime? cutoff = SelectedCutoff();
			if (cutoff == null) {
				CountText.Text = "Choose a date.";
				OkButton.IsEnabled = false;
				return;
			}

			// The token is never handed to the delegate; it only flags this run as stale. For
			// example, switching from three to six months while the first count is pending
			// discards the first result when it finishes.
			_counting?.Cancel();
			var counting = new CancellationTokenSource();
			_counting = counting;

			CountText.Text = "Counting...";
			OkButton.IsEnabled = false;

			int count;
			try {
				count = await _countOlderThan(cutoff.Value);
			} catch (Exception ex) {
				Logger.LogError("Triage: could not count the messages older than the cutoff.", ex);
				// A failed count becomes -1, which shows an error message and keeps OK disabled.
				count = -1;
			}

			if (counting.IsCancellationRequested) {
				return;
			}

			_lastCount = count;
			if (count < 0) {
				CountText.Text = "Could not count that folder.";
				OkButton.IsEnabled = false;
			} else if (count == 0) {
				CountText.Text = $"Nothing in this folder is older than {cutoff.Value:d}.";
				OkButton.IsEnabled = false;
			} else {
				CountText.Text = count == 1
					? $"1 message older than {cutoff.Value:d}."
					: $"{count:N0} messages older than {cutoff.Value:d}.";
				OkButton.IsEnabled = true;
			}
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			DateTime? cutoff = SelectedCutoff();
			// The cutoff is read again here rather than kept from the count, so it is the option
			// selected at the click.
			if (cutoff == null || _lastCount <= 0) {
				return;
			}

			Cutoff = cutoff.Value;
			Count = _lastCount;
			DialogResult = true;
		}
	}
}
