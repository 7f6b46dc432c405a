using System.Windows;

namespace MyPA
{
	/// <summary>
	/// States whether filing to a Task Board column also puts a flag and a category
	/// on the message, and lets the user turn that off.
	/// </summary>
	public partial class FilingNoticeWindow : ModernWindow
	{
		public FilingNoticeWindow(string headline, string detail)
		{
			InitializeComponent();
			HeadlineText.Text = headline;
			// A null or blank detail collapses the block, so no empty gap shows under the
			// headline.
			DetailText.Text = detail ?? string.Empty;
			DetailText.Visibility = string.IsNullOrWhiteSpace(detail)
				? Visibility.Collapsed
				: Visibility.Visible;
		}

		/// <summary>True when the user asked not to be told again.</summary>
		public bool DontShowAgain => DontShowAgainBox.IsChecked == true;

		private void OkButton_Click(object sender, RoutedEventArgs e)
		{
			// Closing another way leaves DialogResult unset, but DontShowAgain still reads the box
			// directly.
			DialogResult = true;
		}
	}
}
