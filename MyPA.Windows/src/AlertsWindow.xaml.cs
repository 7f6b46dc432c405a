/*
 * Shows three tabs of alerts: tasks that have run out of time, tasks to review, and days with no
 * work location. Each tab is backed by a collection of grid-entry wrappers. The constructor wraps
 * the inputs, builds sorted views, hides empty tabs and selects the first visible one. Button
 * handlers act on the selected rows: each task wrapper writes the change to the Outlook item
 * through Planner.Singleton.TryWithTaskItem and updates its cached OutlookTask only when that call
 * reports success, then the window refreshes the view so sorting and filtering apply again. The
 * account combo sets _selectedAccountEntryId, which the filters of both task views read; the
 * location tab is not filtered by account.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace MyPA
{
    /// <summary>
    /// Window listing tasks and days that need the user's attention.
    /// </summary>
    public partial class AlertsWindow : Window
    {
        /// <summary>
        /// Source collections for the three grids; the two task collections are reached through the
        /// views below, while the location grid binds to its collection directly.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<OutOfTimeTaskGridEntry> _outOfTimeTasks;
        private System.Collections.ObjectModel.ObservableCollection<ReviewTaskGridEntry> _reviewTasks;
        private System.Collections.ObjectModel.ObservableCollection<WorkLocationGridEntry> _workLocationDays;
        /// <summary>
        /// Views that add DueDate sorting and account filtering on top of the task collections;
        /// handlers call Refresh on them after edits so rows re-sort and re-filter.
        /// </summary>
        private ListCollectionView _outOfTimeView;
        private ListCollectionView _reviewTasksView;
        /// <summary>
        /// Entry id of the account picked in the filter combo; null or empty means every account is
        /// shown.
        /// </summary>
        private string _selectedAccountEntryId;

        /// <summary>
        /// Each input sequence is enumerated once and wrapped; the wrappers throw if a task is
        /// null.
        /// </summary>
        public AlertsWindow(IEnumerable<OutlookTask> outOfTime, IEnumerable<OutlookTask> reviewTasks, IEnumerable<TaskDay> unplannedDays)
        {
            InitializeComponent();

            _outOfTimeTasks = new System.Collections.ObjectModel.ObservableCollection<OutOfTimeTaskGridEntry>();
            foreach (var task in outOfTime)
                _outOfTimeTasks.Add(new OutOfTimeTaskGridEntry(task));
            _outOfTimeView = new ListCollectionView(_outOfTimeTasks);
            _outOfTimeView.SortDescriptions.Add(new SortDescription(nameof(OutOfTimeTaskGridEntry.DueDate), ListSortDirection.Ascending));
            // The filter reads _selectedAccountEntryId, which is still null here, so every row
            // passes until the combo selection changes it.
            _outOfTimeView.Filter = FilterOutOfTimeEntry;
            outOfTimeGrid.ItemsSource = _outOfTimeView;

            _reviewTasks = new System.Collections.ObjectModel.ObservableCollection<ReviewTaskGridEntry>();
            foreach (var task in reviewTasks)
                _reviewTasks.Add(new ReviewTaskGridEntry(task));
            _reviewTasksView = new ListCollectionView(_reviewTasks);
            _reviewTasksView.SortDescriptions.Add(new SortDescription(nameof(ReviewTaskGridEntry.DueDate), ListSortDirection.Ascending));
            _reviewTasksView.Filter = FilterReviewTaskEntry;
            reviewTasksGrid.ItemsSource = _reviewTasksView;

            _workLocationDays = new System.Collections.ObjectModel.ObservableCollection<WorkLocationGridEntry>();
            foreach (var day in unplannedDays)
                _workLocationDays.Add(new WorkLocationGridEntry(day));
            locationGrid.ItemsSource = _workLocationDays;
            // The location grid is sorted through its own Items view by the "Date" property name;
            // no account filter applies to it.
            locationGrid.Items.SortDescriptions.Add(new SortDescription("Date", ListSortDirection.Ascending));

            // Runs after the views exist because setting the combo's SelectedIndex raises
            // SelectionChanged, which refreshes both views.
            InitializeAccountFilter();

            // A tab with no rows is collapsed so only alerts that exist are shown.
            if (_outOfTimeTasks.Count == 0)
                outOfTimeTab.Visibility = Visibility.Collapsed;
            if (_reviewTasks.Count == 0)
                reviewTasksTab.Visibility = Visibility.Collapsed;
            if (_workLocationDays.Count == 0)
                locationTab.Visibility = Visibility.Collapsed;

            // Prefers out-of-time, then review, then location; when all three are empty the
            // location tab is selected even though it is collapsed.
            if (outOfTimeTab.Visibility == Visibility.Visible)
                tabs.SelectedItem = outOfTimeTab;
            else if (reviewTasksTab.Visibility == Visibility.Visible)
                tabs.SelectedItem = reviewTasksTab;
            else
                tabs.SelectedItem = locationTab;
        }

        private void OutOfTime_OnHyperlinkClick(object sender, RoutedEventArgs e)
        {
            // The hyperlink's data context is the grid row's entry, which opens its own Outlook
            // item or day.
            var entry = ((Hyperlink)e.OriginalSource).DataContext as OutOfTimeTaskGridEntry;
            entry.Launch();
        }

        private void ReviewTasks_OnHyperlinkClick(object sender, RoutedEventArgs e)
        {
            var entry = ((Hyperlink)e.OriginalSource).DataContext as ReviewTaskGridEntry;
            entry.Launch();
        }

        private void Location_OnHyperlinkClick(object sender, RoutedEventArgs e)
        {
            var entry = ((Hyperlink)e.OriginalSource).DataContext as WorkLocationGridEntry;
            entry.Launch();
        }

        private void OutOfTimeExtendBtn_Click(object sender, RoutedEventArgs e)
        {
            // Only a whole number of days above zero is accepted, e.g. "3" moves each selected
            // task three days later; "0", "-2" or text does nothing and shows no message.
            if (int.TryParse(outOfTimeExtendDaysBox.Text, out int days) && days > 0)
            {
                // The Outlook writes run synchronously on the UI thread, so a wait cursor is shown
                // until they finish.
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                foreach (OutOfTimeTaskGridEntry task in outOfTimeGrid.SelectedItems)
                {
                    task.ExtendBy(days);
                }

                // Due dates changed, so the view is refreshed to re-sort by DueDate.
                _outOfTimeView?.Refresh();

                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        private void OutOfTimeSetBtn_Click(object sender, RoutedEventArgs e)
        {
            // Zero is allowed here, unlike the extend box, so a duration can be cleared.
            if (int.TryParse(outOfTimeDurationBox.Text, out int dur) && dur >= 0)
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                foreach (OutOfTimeTaskGridEntry task in outOfTimeGrid.SelectedItems)
                {
                    task.SetDuration(dur);
                }

                _outOfTimeView?.Refresh();

                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        private void ReviewTasksSetBtn_Click(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(reviewTasksDurationBox.Text, out int dur) && dur >= 0)
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                foreach (ReviewTaskGridEntry task in reviewTasksGrid.SelectedItems)
                {
                    task.SetDuration(dur);
                }

                _reviewTasksView?.Refresh();

                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        private void LocationSetBtn_Click(object sender, RoutedEventArgs e)
        {
            // The combo index is cast straight to WorkLocation, so the order of locationBox items
            // must match the enum's order; with no selection the index is -1 and is cast as it is.
            var loc = (WorkLocation)locationBox.SelectedIndex;

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            // SetLocation writes through Planner and updates the day; the rows raise no change
            // events, so the grid is redrawn by Items.Refresh below.
            foreach (WorkLocationGridEntry day in locationGrid.SelectedItems)
            {
                day.SetLocation(loc);
            }

            locationGrid.Items.Refresh();

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Goes over every review task in the collection, including rows hidden by the account
        /// filter.
        /// </summary>
        private void ReplanBtn_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            // Replan by triggering save on all review tasks
            if (_reviewTasks != null)
            {
                foreach (ReviewTaskGridEntry task in _reviewTasks)
                {
                    // Each Save rewrites the task's estimate; an exception from one task is
                    // swallowed so the remaining tasks are still processed.
                    try { task.Save(); } catch { }
                }
            }

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        private void OutOfTimeDeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            // The selection is copied to a list first because removing items from the collection
            // changes SelectedItems while it would be enumerated.
            var itemsToRemove = outOfTimeGrid.SelectedItems.Cast<OutOfTimeTaskGridEntry>().ToList();
            foreach (OutOfTimeTaskGridEntry task in itemsToRemove)
            {
                // The row is removed from the collection after the completion call whatever that
                // call's outcome.
                task.MarkCompleted();
                _outOfTimeTasks.Remove(task);
            }

            _outOfTimeView?.Refresh();

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        private void ReviewTasksDeleteBtn_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            var itemsToRemove = reviewTasksGrid.SelectedItems.Cast<ReviewTaskGridEntry>().ToList();
            foreach (ReviewTaskGridEntry task in itemsToRemove)
            {
                task.MarkCompleted();
                _reviewTasks.Remove(task);
            }

            _reviewTasksView?.Refresh();

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        private void AccountFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Items are normally AccountFilterItem; otherwise SelectedValue is read as a string
            // entry id.
            if (accountFilterCombo.SelectedItem is AccountFilterItem item)
            {
                _selectedAccountEntryId = item.EntryId;
            }
            else
            {
                _selectedAccountEntryId = accountFilterCombo.SelectedValue as string;
            }

            // Both task views re-run their filters against the new account; the location grid is
            // untouched.
            _outOfTimeView?.Refresh();
            _reviewTasksView?.Refresh();
        }

        /// <summary>
        /// Objects that are not entries are kept visible.
        /// </summary>
        private bool FilterOutOfTimeEntry(object obj)
        {
            if (obj is OutOfTimeTaskGridEntry entry)
            {
                return IsAccountMatch(entry.AccountEntryId);
            }

            return true;
        }

        private bool FilterReviewTaskEntry(object obj)
        {
            if (obj is ReviewTaskGridEntry entry)
            {
                return IsAccountMatch(entry.AccountEntryId);
            }

            return true;
        }

        private bool IsAccountMatch(string entryId)
        {
            // With no account chosen everything matches; otherwise the comparison is ordinal and
            // case-insensitive, e.g. "00ab" matches "00AB", and a task with a null id is compared
            // as empty, so it shows only under "All accounts".
            return string.IsNullOrEmpty(_selectedAccountEntryId)
                || string.Equals(entryId ?? string.Empty, _selectedAccountEntryId, StringComparison.OrdinalIgnoreCase);
        }

        private void InitializeAccountFilter()
        {
            // The first item has a null id, so index 0 means no filtering.
            var filterItems = new List<AccountFilterItem>
            {
                new AccountFilterItem(null, "All accounts")
            };

            // If there is no Planner or it returns no accounts, the combo holds only the "All
            // accounts" item.
            var accounts = Planner.Singleton?.GetConfiguredAccounts();
            if (accounts != null)
            {
                // Accounts are listed by display name in current-culture order, ignoring case.
                foreach (var account in accounts.OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase))
                {
                    filterItems.Add(new AccountFilterItem(account.EntryId, account.DisplayName));
                }
            }

            accountFilterCombo.ItemsSource = filterItems;
            // Selecting index 0 raises SelectionChanged, which sets _selectedAccountEntryId to
            // null.
            accountFilterCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Immutable pair of an account entry id and its display text for the filter combo.
        /// </summary>
        private sealed class AccountFilterItem
        {
            public AccountFilterItem(string entryId, string displayName)
            {
                EntryId = entryId;
                DisplayName = displayName;
            }

            public string EntryId { get; }
            public string DisplayName { get; }
        }

        /// <summary>
        /// Row wrapper for a task that has run out of time; every edit goes to the Outlook item
        /// first, and the cached OutlookTask and change events follow the result.
        /// </summary>
        private class OutOfTimeTaskGridEntry : INotifyPropertyChanged
        {
            private readonly OutlookTask _task;

            public OutOfTimeTaskGridEntry(OutlookTask task)
            {
                _task = task ?? throw new ArgumentNullException(nameof(task));
            }

            public string Title => _task.Title;
            public string AccountEntryId => _task.AccountEntryId;

            public DateTime DueDate
            {
                get => _task.DueDate;
                set
                {
                    // Equal values are ignored; when the Outlook write fails, DueDate is
                    // re-announced so a bound cell shows the stored date again.
                    if (_task.DueDate != value)
                    {
                        if (!SetDueDateInternal(value))
                        {
                            OnPropertyChanged(nameof(DueDate));
                        }
                    }
                }
            }

            /// <summary>
            /// Estimated minutes rendered by FormatTimeSpan, e.g. 90 gives "1h 30m".
            /// </summary>
            public string Duration => FormatTimeSpan(TimeSpan.FromMinutes(_task.EstimatedMinutes));

            public int DurationInMinutes
            {
                get => _task.EstimatedMinutes;
                set => UpdateDuration(value);
            }

            public string TimeLeft => FormatTimeSpan(TimeSpan.FromMinutes(_task.MinutesNotScheduled));

            public string TimeLeftTooltip => "Time left: " + TimeLeft;

            /// <summary>
            /// True when the unscheduled minutes reach or exceed the estimate, e.g. an estimate of
            /// 60 with 60 unscheduled gives true and 45 unscheduled gives false.
            /// </summary>
            public bool IsOutOfTime => _task.MinutesNotScheduled >= _task.EstimatedMinutes;

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Runs on a thread-pool thread so opening the Outlook inspector does not block the
            /// window.
            /// </summary>
            public void Launch() => Task.Run(() => Planner.Singleton?.TryWithTaskItem(_task, item => item.GetInspector.Activate()));

            public void MarkCompleted()
            {
                // Sets the Outlook item's status to complete through Planner.UpdateTaskStatus; the
                // cached task is not changed.
                Planner.Singleton?.TryWithTaskItem(_task, item => Planner.Singleton.UpdateTaskStatus(item, Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete));
            }

            public void ExtendBy(int days)
            {
                // Shifts the date stored on the Outlook item itself; mail items use TaskDueDate
                // and task items use DueDate. A null Planner counts as not saved.
                bool saved = Planner.Singleton?.TryWithTaskItem(_task, item =>
                {
                    if (item is Microsoft.Office.Interop.Outlook.MailItem mailItem)
                    {
                        mailItem.TaskDueDate = mailItem.TaskDueDate.AddDays(days);
                        mailItem.Save();
                    }
                    else if (item is Microsoft.Office.Interop.Outlook.TaskItem taskItem)
                    {
                        taskItem.DueDate = taskItem.DueDate.AddDays(days);
                        taskItem.Save();
                    }
                }) ?? false;

                if (saved)
                {
                    // The cached date is shifted by the same number of days from its own value,
                    // then DueDate is announced so the row updates.
                    UpdateDueDate(_task.DueDate.AddDays(days));
                }
            }

            public void SetDuration(int mins) => UpdateDuration(mins);

            public void SetDueDate(DateTime dueDate)
            {
                if (!SetDueDateInternal(dueDate))
                {
                    OnPropertyChanged(nameof(DueDate));
                }
            }

            /// <summary>
            /// Shows the largest non-zero unit and the next one down, e.g. 1500 minutes gives "1d
            /// 1h" and 45 gives "45m"; for negative spans only the first part keeps the sign, e.g.
            /// -90 minutes gives "-1h 30m".
            /// </summary>
            private static string FormatTimeSpan(TimeSpan span)
            {
                if (span.Days != 0) return $"{span.Days}d {Math.Abs(span.Hours)}h";
                if (span.Hours != 0) return $"{span.Hours}h {Math.Abs(span.Minutes)}m";
                return $"{span.Minutes}m";
            }

            private void UpdateDuration(int mins)
            {
                // Negative minutes are clamped to zero before writing.
                if (mins < 0) mins = 0;

                bool saved = Planner.Singleton?.TryWithTaskItem(_task, item =>
                {
                    if (item is Microsoft.Office.Interop.Outlook.MailItem mailItem)
                    {
                        // Mail items take the duration through Planner.SetMailItemTaskDuration;
                        // task items store it in TotalWork as minutes.
                        Planner.SetMailItemTaskDuration(mins, mailItem);
                        mailItem.Save();
                    }
                    else if (item is Microsoft.Office.Interop.Outlook.TaskItem taskItem)
                    {
                        taskItem.TotalWork = mins;
                        taskItem.Save();
                    }
                }) ?? false;

                // On success the cache changes and IsOutOfTime is re-evaluated; on failure the
                // duration properties are still announced so an edited cell reverts to the cached
                // value.
                if (saved)
                {
                    _task.EstimatedMinutes = mins;
                    OnPropertyChanged(nameof(DurationInMinutes));
                    OnPropertyChanged(nameof(Duration));
                    OnPropertyChanged(nameof(IsOutOfTime));
                }
                else
                {
                    OnPropertyChanged(nameof(DurationInMinutes));
                    OnPropertyChanged(nameof(Duration));
                }
            }

            /// <summary>
            /// Returns whether the Outlook write succeeded; callers use false to re-announce
            /// DueDate and restore the cell.
            /// </summary>
            private bool SetDueDateInternal(DateTime dueDate)
            {
                bool saved = Planner.Singleton?.TryWithTaskItem(_task, item =>
                {
                    if (item is Microsoft.Office.Interop.Outlook.MailItem mailItem)
                    {
                        mailItem.TaskDueDate = dueDate;
                        mailItem.Save();
                    }
                    else if (item is Microsoft.Office.Interop.Outlook.TaskItem taskItem)
                    {
                        taskItem.DueDate = dueDate;
                        taskItem.Save();
                    }
                }) ?? false;

                if (saved)
                {
                    UpdateDueDate(dueDate);
                }

                return saved;
            }

            /// <summary>
            /// Changes only the cached date and announces it; it does not write to Outlook.
            /// </summary>
            private void UpdateDueDate(DateTime dueDate)
            {
                _task.DueDate = dueDate;
                OnPropertyChanged(nameof(DueDate));
            }

            private void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Row wrapper for a task awaiting review; it follows the same write-then-cache pattern as
        /// the out-of-time entry but exposes HasNoDuration instead of time-left values.
        /// </summary>
        private class ReviewTaskGridEntry : INotifyPropertyChanged
        {
            private readonly OutlookTask _task;

            public ReviewTaskGridEntry(OutlookTask task)
            {
                _task = task ?? throw new ArgumentNullException(nameof(task));
            }

            public string Title => _task.Title;
            public string AccountEntryId => _task.AccountEntryId;

            public DateTime DueDate
            {
                get => _task.DueDate;
                set
                {
                    // Equal dates are ignored; after a failed write DueDate is announced again so
                    // the cell shows the stored date.
                    if (_task.DueDate != value)
                    {
                        if (!SetDueDateInternal(value))
                        {
                            OnPropertyChanged(nameof(DueDate));
                        }
                    }
                }
            }

            public string Duration => FormatTimeSpan(TimeSpan.FromMinutes(_task.EstimatedMinutes));

            public int DurationInMinutes
            {
                get => _task.EstimatedMinutes;
                set => UpdateDuration(value);
            }

            /// <summary>
            /// True only when the cached estimate is exactly zero.
            /// </summary>
            public bool HasNoDuration => _task.EstimatedMinutes == 0;

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Opens the item's inspector on a thread-pool thread.
            /// </summary>
            public void Launch() => Task.Run(() => Planner.Singleton?.TryWithTaskItem(_task, item => item.GetInspector.Activate()));

            public void SetDuration(int mins) => UpdateDuration(mins);

            public void SetDueDate(DateTime dueDate)
            {
                if (!SetDueDateInternal(dueDate))
                {
                    OnPropertyChanged(nameof(DueDate));
                }
            }

            public void MarkCompleted()
            {
                // Marks the Outlook item complete; the row's removal is left to the window.
                Planner.Singleton?.TryWithTaskItem(_task, item => Planner.Singleton.UpdateTaskStatus(item, Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete));
            }

            private static string FormatTimeSpan(TimeSpan span)
            {
                if (span.Days != 0) return $"{span.Days}d {Math.Abs(span.Hours)}h";
                if (span.Hours != 0) return $"{span.Hours}h {Math.Abs(span.Minutes)}m";
                return $"{span.Minutes}m";
            }

            /// <summary>
            /// Negative minutes become zero; the cache and HasNoDuration change only after a
            /// successful write.
            /// </summary>
            private void UpdateDuration(int mins)
            {
                if (mins < 0) mins = 0;

                bool saved = Planner.Singleton?.TryWithTaskItem(_task, item =>
                {
                    if (item is Microsoft.Office.Interop.Outlook.MailItem mailItem)
                    {
                        Planner.SetMailItemTaskDuration(mins, mailItem);
                        mailItem.Save();
                    }
                    else if (item is Microsoft.Office.Interop.Outlook.TaskItem taskItem)
                    {
                        taskItem.TotalWork = mins;
                        taskItem.Save();
                    }
                }) ?? false;

                if (saved)
                {
                    _task.EstimatedMinutes = mins;
                    OnPropertyChanged(nameof(DurationInMinutes));
                    OnPropertyChanged(nameof(Duration));
                    OnPropertyChanged(nameof(HasNoDuration));
                }
                else
                {
                    OnPropertyChanged(nameof(DurationInMinutes));
                    OnPropertyChanged(nameof(Duration));
                }
            }

            /// <summary>
            /// Writes the due date to the mail or task item and caches it only when TryWithTaskItem
            /// reports success.
            /// </summary>
            private bool SetDueDateInternal(DateTime dueDate)
            {
                bool saved = Planner.Singleton?.TryWithTaskItem(_task, item =>
                {
                    if (item is Microsoft.Office.Interop.Outlook.MailItem mailItem)
                    {
                        mailItem.TaskDueDate = dueDate;
                        mailItem.Save();
                    }
                    else if (item is Microsoft.Office.Interop.Outlook.TaskItem taskItem)
                    {
                        taskItem.DueDate = dueDate;
                        taskItem.Save();
                    }
                }) ?? false;

                if (saved)
                {
                    _task.DueDate = dueDate;
                    OnPropertyChanged(nameof(DueDate));
                }

                return saved;
            }

            /// <summary>
            /// Rewrites the current estimate by setting it to 0 and then back to the captured
            /// value, e.g. 30 goes to 0 and then back to 30, so two writes reach the Outlook item.
            /// </summary>
            public void Save() {
                int durationMins = _task.EstimatedMinutes;

                SetDuration(0);
                SetDuration(durationMins);
            }

            private void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Row for a day without a planned location; it raises no change events, so the window
        /// refreshes the grid after edits.
        /// </summary>
        private class WorkLocationGridEntry
        {
            private TaskDay _day;

            public DateTime Date => _day.Date;
            /// <summary>
            /// Abbreviated weekday, two-digit day and abbreviated month, using the current
            /// culture's names.
            /// </summary>
            public string DateString => _day.Date.ToString("ddd, dd MMM");
            public string Appointments
            {
                get
                {
                    var appts = new List<string>();
                    // Collects each distinct non-null appointment title in slot order, so an
                    // appointment spanning several slots is listed once.
                    foreach (var slot in _day.Slots)
                    {
                        if (slot.AppointmentTitle != null && !appts.Contains(slot.AppointmentTitle))
                            appts.Add(slot.AppointmentTitle);
                    }

                    var sb = new System.Text.StringBuilder();
                    foreach (var appt in appts)
                    {
                        // Each title becomes its own bulleted line; the result ends with a line
                        // break.
                        sb.AppendLine("• " + appt);
                    }
                    return sb.ToString();
                }
            }

            public string Location
            {
                get
                {
                    // A null location shows "Not set"; any value other than the three named ones
                    // shows "Not Working".
                    if (_day.Location == null) return "Not set";
                    switch (_day.Location)
                    {
                        case WorkLocation.Home: return "Home";
                        case WorkLocation.Office: return "Office";
                        case WorkLocation.Travelling: return "Travelling";
                        default: return "Not Working";
                    }
                }
            }

            public WorkLocationGridEntry(TaskDay day)
            {
                _day = day;
            }

            /// <summary>
            /// Asks Planner to switch to this day on a thread-pool thread.
            /// </summary>
            public void Launch() => Task.Run(() => Planner.Singleton.SwitchToDate(_day.Date));

            public void SetLocation(WorkLocation loc)
            {
                // Planner stores the location first, then the cached day is updated so the
                // Location column shows it after the grid refresh.
                Planner.Singleton.SetWorkLocation(_day.Date, loc);
                _day.Location = loc;
            }
        }

    }
}
