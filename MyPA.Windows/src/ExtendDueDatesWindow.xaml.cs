using System.Windows;

namespace MyPA
{
	/// <summary>
	/// Modern themed prompt for pushing out the due dates of a batch of tasks.
	/// </summary>
	public partial class ExtendDueDatesWindow : ModernWindow
	{
		/// <summary>Days the due dates should be extended by.</summary>
		public int Days { get; private set; } = 1;

		public ExtendDueDatesWindow()
		{
			InitializeComponent();
			// Focusing and selecting on load means typing replaces the default 1.
			Loaded += ModernWindow_Loaded;
		}

		private void ModernWindow_Loaded(object sender, RoutedEventArgs e)
		{
			daysBox.Focus();
			daysBox.SelectAll();
		}

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			// Rejects blank, non-numeric, zero, negative and out-of-range input. Days stays 1 if
			// the dialog is cancelled.
			if (!int.TryParse(daysBox.Text, out int days) || days <= 0) {
				MessageBox.Show(this, "Please enter a positive number of days.", "Task Board",
					MessageBoxButton.OK, MessageBoxImage.Information);
				daysBox.Focus();
				daysBox.SelectAll();
				return;
			}

			Days = days;
			DialogResult = true;
		}
	}
}
