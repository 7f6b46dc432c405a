/*
 * Dialog for picking a single hold start date. It opens on today with the date picker focused, and
 * the caller reads StartDate after the dialog returns true.
 */
using System;
using System.Windows;

namespace MyPA
{
    public partial class HoldDateWindow : Window
    {
        public HoldDateWindow()
        {
            InitializeComponent();

            // Initialise date picker to today
            startDatePicker.SelectedDate = DateTime.Today;
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Casts the nullable selection, so a date must still be selected when this is read.
        /// </summary>
        public DateTime StartDate
        {
            get
            {
                return (DateTime)startDatePicker.SelectedDate;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            startDatePicker.Focus();
        }
    }
}
