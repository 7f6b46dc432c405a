using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MyPA.Tasks;

namespace MyPA
{
    /// <summary>
    /// The picker shown when it is not clear which planner item a note is
    /// about: switch between tasks and appointments, type to filter, pick one,
    /// and the note attaches to it.
    ///
    /// The mode switch is hidden when no appointment list was supplied.
    /// </summary>
    public partial class LinkToTaskWindow : ModernWindow
    {
        private readonly List<TaskLinkRow> _taskRows;

        /// <summary>Empty when no appointments were supplied.</summary>
        private readonly List<AppointmentLinkRow> _appointmentRows;

        private readonly bool _offerTime;

        public LinkToTaskWindow(
            IReadOnlyList<TaskLinkCandidate> tasks,
            IReadOnlyList<AppointmentLinkCandidate> appointments,
            string question,
            bool offerTime,
            bool preferAppointments = false)
        {
            InitializeComponent();
            questionText.Text = question ?? "Which task or appointment is this about?";
            _offerTime = offerTime;

            // One timestamp for every row, so all appointments are measured against the same
            // instant.
            var now = DateTime.Now;
            _taskRows = (tasks ?? Array.Empty<TaskLinkCandidate>()).Select(c => new TaskLinkRow(c)).ToList();
            _appointmentRows = (appointments ?? Array.Empty<AppointmentLinkCandidate>())
                .Select(c => new AppointmentLinkRow(c, now)).ToList();

            // Only a null list hides the switch; an empty but supplied list keeps it, and the
            // appointments view then shows its empty message.
            if (appointments == null)
            {
                modePanel.Visibility = Visibility.Collapsed;
            }

            // With no tasks but some appointments, the dialog opens on the only list that has
            // anything to pick.
            if (preferAppointments || (_taskRows.Count == 0 && _appointmentRows.Count > 0))
            {
                appointmentsMode.IsChecked = true;
            }
            else
            {
                tasksMode.IsChecked = true;
            }

            ShowMode();
        }

        /// <summary>What the user chose; null when they cancelled.</summary>
        public LinkChoice Choice { get; private set; }

        /// <summary>The chosen task; null when they cancelled or chose an
        /// appointment (see <see cref="Choice"/>).</summary>
        public TaskLinkCandidate SelectedCandidate => Choice?.Task;

        /// <summary>Whether they wanted the current time noted with the choice.</summary>
        public bool AddTime => Choice?.AddTime ?? false;

        private bool ShowingAppointments => appointmentsMode.IsChecked == true;

        private void Mode_Checked(object sender, RoutedEventArgs e) => ShowMode();

        private void ShowMode()
        {
            if (itemsList == null || addTimeBox == null || okBtn == null)
            {
                return; // controls are not connected yet
            }

            // Noting the time applies only to tasks, so the box is hidden in appointment mode.
            addTimeBox.Visibility = _offerTime && !ShowingAppointments ? Visibility.Visible : Visibility.Collapsed;
            okBtn.Content = ShowingAppointments ? "Link to appointment" : "Link to task";
            ApplySearch();
        }

        private void ApplySearch()
        {
            var filter = searchBox?.Text;
            if (ShowingAppointments)
            {
                ShowRows(AppointmentLinkRow.Filter(_appointmentRows, filter));
                // Separate messages tell "nothing exists" apart from "the filter hides
                // everything".
                emptyText.Text = _appointmentRows.Count == 0
                    ? "No appointments in the next six weeks, or the last week, in this mailbox."
                    : "Nothing matches.";
            }
            else
            {
                ShowRows(TaskLinkRow.Filter(_taskRows, filter));
                emptyText.Text = _taskRows.Count == 0 ? "No open tasks in this mailbox." : "Nothing matches.";
            }
        }

        private void ShowRows(IEnumerable<object> rows)
        {
            var list = rows.ToList();
            itemsList.ItemsSource = list;
            // The first match is preselected so Enter (the default button) takes it at once; an
            // empty list has no selection and a disabled OK.
            itemsList.SelectedIndex = list.Count > 0 ? 0 : -1;
            okBtn.IsEnabled = list.Count > 0;
            emptyText.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplySearch();

        /// <summary>Down/Up move through the list while focus stays in the
        /// search box, so picking a result never requires leaving the keyboard.</summary>
        private void SearchBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var count = itemsList.Items.Count;
            if (count == 0)
            {
                return;
            }

            // Both keys clamp at the ends, so they never wrap; Handled stops the caret from also
            // moving in the box.
            if (e.Key == Key.Down)
            {
                itemsList.SelectedIndex = Math.Min(count - 1, itemsList.SelectedIndex + 1);
                itemsList.ScrollIntoView(itemsList.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                itemsList.SelectedIndex = Math.Max(0, itemsList.SelectedIndex - 1);
                itemsList.ScrollIntoView(itemsList.SelectedItem);
                e.Handled = true;
            }
        }

        private void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Choose();

        private void OkBtn_Click(object sender, RoutedEventArgs e) => Choose();

        private void Choose()
        {
            switch (itemsList.SelectedItem)
            {
                case TaskLinkRow row:
                    // A tick counts only while the box is shown, so one left set in a hidden box
                    // is ignored.
                    Choice = new LinkChoice(row.Candidate, addTimeBox.Visibility == Visibility.Visible && addTimeBox.IsChecked == true);
                    break;
                case AppointmentLinkRow row:
                    Choice = new LinkChoice(row.Candidate);
                    break;
                default:
                    // Nothing selected: the window stays open and Choice stays null.
                    return;
            }

            DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) => searchBox.Focus();
    }
}
