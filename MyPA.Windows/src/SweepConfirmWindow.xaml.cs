/*
 * Shows a confirmation dialog with a headline, a list of lines and an optional footer. After it
 * closes, the caller reads DialogResult (true from the sweep button, false from cancel) and
 * DontAskAgain.
 */
using System.Collections.Generic;
using System.Windows;

namespace MyPA
{
    public partial class SweepConfirmWindow : ModernWindow
    {
        public SweepConfirmWindow(string headline, IEnumerable<string> lines, string footer)
        {
            InitializeComponent();
            HeadlineText.Text = headline;
            LinesList.ItemsSource = lines;
            FooterText.Text = footer ?? string.Empty;
            // A footer that is null or only whitespace is collapsed rather than shown empty.
            FooterText.Visibility = string.IsNullOrWhiteSpace(footer)
                ? Visibility.Collapsed
                : Visibility.Visible;
            // Initial keyboard focus goes to Cancel once the window has loaded.
            Loaded += (s, e) => CancelButton.Focus();
        }

        public bool DontAskAgain
        {
            // IsChecked is nullable, so an unchecked or indeterminate box both read as false.
            get { return DontAskAgainBox.IsChecked == true; }
        }

        private void SweepButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
