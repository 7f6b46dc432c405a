/*
 * Dialog for picking a flag's start date, end date and an optional target hour of the end day. The
 * two date pickers keep start no later than end: changing start copies it into end, and moving end
 * before start pulls start back. The hour list holds 24 items, so an item's index is its hour, and
 * EndHour turns that index straight back into a TimeSpan. Callers read StartDate, EndDate and
 * EndHour after the dialog returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MyPA
{
    public partial class FlagDateWindow : Window
    {
        private readonly DateTime? _initialStartDate;
        private readonly DateTime? _initialEndDate;
        private readonly TimeSpan? _initialEndHour;
        public FlagDateWindow(DateTime? startDate = null, DateTime? endDate = null, TimeSpan? endHour = null)
        {
            _initialStartDate = startDate;
            _initialEndDate = endDate;
            _initialEndHour = endHour;
            InitializeComponent();

            // Add hours to hour box
            for (int i = 0; i < 24; i++)
            {
                DateTime hourTime = DateTime.Today + TimeSpan.FromHours(i);
                string stringHour = String.Format("{0:t}", hourTime);
                ComboBoxItem comboBoxItem = new ComboBoxItem()
                {
                    Content = stringHour
                };
                targetHoursBox.Items.Add(comboBoxItem);
            }
            // Initialise date picker at start date and end date
            DateTime startDateToUse = _initialStartDate ?? DateTime.Today;
            // Start is set before end because the start picker's change handler copies start into
            // end. Setting end second keeps the end date that was passed in.
            DateTime endDateToUse = _initialEndDate ?? startDateToUse;
            startDatePicker.SelectedDate = startDateToUse;
            endDatePicker.SelectedDate = endDateToUse;

            if (_initialEndHour.HasValue)
            {
                // The hour is rounded, then clamped to 0–23 so it is a valid index: 17.6 hours
                // selects 18, and 30 hours selects 23.
                int hourIndex = Math.Max(0, Math.Min(23, (int)Math.Round(_initialEndHour.Value.TotalHours)));
                targetTimeBtn.IsChecked = true;
                targetHoursBox.SelectedIndex = hourIndex;
                targetHoursBox.IsEnabled = true;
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

        private void startDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            endDatePicker.SelectedDate = startDatePicker.SelectedDate;
        }

        /// <summary>
        /// Casts the picker's nullable selection, so a date must be selected when this is read.
        /// </summary>
        public DateTime StartDate
        {
            get
            {
                return (DateTime)startDatePicker.SelectedDate;
            }
        }

        public DateTime EndDate
        {
            get
            {
                return (DateTime)endDatePicker.SelectedDate;
            }
        }

        public TimeSpan? EndHour
        {
            get
            {
                // SelectedIndex is the hour because the list was filled in order from 0. With the
                // option unchecked the result is null, whatever hour is selected.
                return (targetTimeBtn.IsChecked == true)
                    ? TimeSpan.FromHours(targetHoursBox.SelectedIndex)
                    : (TimeSpan?)null;
            }
        }

        private void endDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keep start date no later than end date
            if (endDatePicker.SelectedDate < startDatePicker.SelectedDate)
            {
                startDatePicker.SelectedDate = endDatePicker.SelectedDate;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            startDatePicker.Focus();
        }

        private void targetTimeBtn_Checked(object sender, RoutedEventArgs e)
        {
            targetHoursBox.IsEnabled = true;
            // Selects midnight when no hour has been chosen yet, so EndHour never turns index -1
            // into a negative hour.
            if (targetHoursBox.SelectedIndex == -1) targetHoursBox.SelectedIndex = 0;
        }

        private void targetTimeBtn_Unchecked(object sender, RoutedEventArgs e)
        {
            targetHoursBox.IsEnabled = false;
        }
    }
}
