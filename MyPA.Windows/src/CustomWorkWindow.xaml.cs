/*
 * Dialog that asks for a custom work duration as a number plus a unit picked in typeBox: index 0
 * is minutes, index 1 is hours, and any other index is days of 8 hours. The constructor can
 * prefill both controls from an existing duration, using the largest unit that divides it exactly.
 * The caller reads CustomTime after the dialog returns true.
 */
using System;
using System.Windows;

namespace MyPA
{
    /// <summary>
    /// Interaction logic for CustomWorkWindow.xaml
    /// </summary>
    public partial class CustomWorkWindow : Window
    {
        /// <summary>
        /// Kept only so the constructor can prefill the controls after InitializeComponent has
        /// created them.
        /// </summary>
        private readonly TimeSpan? _initialDuration;
        public CustomWorkWindow(TimeSpan? initialDuration = null)
        {
            _initialDuration = initialDuration;
            InitializeComponent();

            if (_initialDuration.HasValue)
            {
                ApplyInitialDuration(_initialDuration.Value);
            }
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        public TimeSpan CustomTime
        {
            get
            {
                // Mins * 1, Hours * 60, Days * 480
                return ((typeBox.SelectedIndex == 0)
                    ? TimeSpan.FromMinutes(Int32.TryParse(timeBox.Text, out int mins) ? Math.Abs(mins) : 0)
                    : (typeBox.SelectedIndex == 1)
                        ? TimeSpan.FromHours(Int32.TryParse(timeBox.Text, out int hours) ? Math.Abs(hours) : 0)
                        : TimeSpan.FromHours(Int32.TryParse(timeBox.Text, out int days) ? Math.Abs(days) * 8 : 0));
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            timeBox.Focus();
            timeBox.SelectAll();
        }

        /// <summary>
        /// This is the reverse of CustomTime, so reopening the dialog shows the same value: 960
        /// minutes gives days "2", 120 gives hours "2", and 90 gives minutes "90".
        /// </summary>
        private void ApplyInitialDuration(TimeSpan duration)
        {
            if (duration < TimeSpan.Zero)
            {
                duration = duration.Negate();
            }

            int totalMinutes = (int)Math.Round(duration.TotalMinutes);
            // A duration that rounds to zero minutes leaves the controls as the XAML set them.
            if (totalMinutes <= 0)
            {
                return;
            }

            if (totalMinutes % (60 * 8) == 0)
            {
                typeBox.SelectedIndex = 2;
                timeBox.Text = (totalMinutes / (60 * 8)).ToString();
            }
            else if (totalMinutes % 60 == 0)
            {
                typeBox.SelectedIndex = 1;
                timeBox.Text = (totalMinutes / 60).ToString();
            }
            else
            {
                typeBox.SelectedIndex = 0;
                timeBox.Text = totalMinutes.ToString();
            }
        }
    }
}
