/*
 * Shows a task's scheduled and worked minutes and prefills the remaining-time box with their
 * difference, floored at zero. The caller passes both spans, shows the dialog modally, then reads
 * WorkDone and Continuation. WorkDone parses the box text on each read and throws if it no longer
 * matches "<number> <unit>".
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MyPA
{
    /// <summary>
    /// Interaction logic for StopTaskWorkWindow.xaml
    /// </summary>
    public partial class StopTaskWorkWindow : Window
    {
        public StopTaskWorkWindow(TimeSpan timeScheduled, TimeSpan timeWorked)
        {
            InitializeComponent();

            // Casting to int truncates fractional minutes, so 90.7 minutes shows as "90 mins".
            originalTimeLbl.Content = $"{(int)timeScheduled.TotalMinutes} mins";
            timeWorkedLbl.Content = $"{(int)timeWorked.TotalMinutes} mins";
            // With 30 minutes scheduled and 45 worked, the box gets "0 mins" instead of a negative
            // value.
            if (timeWorked < timeScheduled)
            {
                timeLeftDropdown.Text = $"{(int)(timeScheduled - timeWorked).TotalMinutes} mins";
            }
            else
            {
                timeLeftDropdown.Text = "0 mins";
            }
        }

        public TimeSpan WorkDone
        {
            get
            {
                return ParseDuration(timeLeftDropdown.Text);
            }
        }

        public ContinuationPreference Continuation
        {
            get
            {
                // The item's position becomes the enum value, so the items must stay in enum
                // order. No selection gives -1.
                return (ContinuationPreference) continueDropdown.SelectedIndex;
            }
        }

        private static TimeSpan ParseDuration(string input)
        {
            // Splitting on single spaces means "5  mins", with two spaces, yields three parts and
            // is rejected.
            string[] parts = input.Split(' ');
            if (parts.Length != 2)
            {
                throw new ArgumentException("Input must be in the format '<number> <unit>'");
            }

            int number;
            if (!int.TryParse(parts[0], out number))
            {
                throw new ArgumentException("The first part of the input must be an integer.");
            }

            // Lowercasing lets "Mins" or "HOURS" match the cases below.
            string unit = parts[1].ToLower();

            switch (unit)
            {
                case "sec":
                case "secs":
                case "second":
                case "seconds":
                    return TimeSpan.FromSeconds(number);
                case "min":
                case "mins":
                case "minute":
                case "minutes":
                    return TimeSpan.FromMinutes(number);
                case "hr":
                case "hrs":
                case "hour":
                case "hours":
                    return TimeSpan.FromHours(number);
                case "day":
                case "days":
                    return TimeSpan.FromDays(number);
                default:
                    throw new ArgumentException("The unit part of the input is not recognized.");
            }
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            // In a modal dialog, setting DialogResult closes the window, and ShowDialog returns
            // this value.
            DialogResult = true;
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            timeLeftDropdown.Focus();
        }
    }
}
