using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace MyPA
{
    /// <summary>
    /// Hosts a task's "time left" panel in a themed ModernWindow. Ask blocks until the user confirms or cancels and returns the chosen duration in minutes, or null when cancelled.
    /// </summary>
    public sealed class TimeLeftWindow : ModernWindow
    {
        int? _answer;

        TimeLeftWindow(TimeLeftRequest request)
        {
            Title = "MyPA - Time Needed";
            Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/MyPA.Windows;component/Windows/MyPA.ico"));
            ShowInTaskbar = false;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            TimeLeftPanel panel = new TimeLeftPanel();
            panel.Show(request);
            // Setting DialogResult closes the modal window and ends ShowDialog in Ask.
            panel.Chosen += minutes => { _answer = minutes; DialogResult = true; };
            panel.Cancelled += (s, e) => DialogResult = false;

            // Pin an opaque white background under the whole panel.
            Content = new Border { Background = Brushes.White, Child = panel };

            // Focus the panel once the window is up.
            Loaded += (s, e) => panel.Focus();
        }

        public static int? Ask(string entryId, string title, int currentMinutes)
        {
            // Without a stored task, the caller's title and minutes seed the panel.
            OutlookTask task = string.IsNullOrEmpty(entryId) ? null : Planner.Singleton?.Store?.GetTask(entryId);
            // Negative minutes are clamped to zero in both cases.
            TimeLeftRequest request = task == null
                ? new TimeLeftRequest { Title = title, Facts = new TaskTimeFacts { EstimateMinutes = Math.Max(0, currentMinutes) }, LeftMinutes = Math.Max(0, currentMinutes) }
                : new TimeLeftRequest { Title = task.Title, Facts = DurationSource.For(task, DateTime.Now, false), LeftMinutes = Math.Max(0, task.EstimatedMinutes) };
            TimeLeftWindow dialog = new TimeLeftWindow(request);
            // The answer is read only on a true result; closing the window any other way gives
            // null.
            return dialog.ShowDialog() == true ? dialog._answer : null;
        }
    }

    /// <summary>
    /// The shared target-date picker as a fixed modal window.
    /// </summary>
    public sealed class TargetDateWindow : ModernWindow
    {
        TargetDateResult _answer;

        TargetDateWindow(TargetDateRequest request)
        {
            Title = "MyPA - Target Date";
            Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/MyPA.Windows;component/Windows/MyPA.ico"));
            ShowInTaskbar = false;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            TargetDatePanel panel = new TargetDatePanel();
            panel.Show(request);
            // A choice may still be a Clear result; Ask treats that as no answer.
            panel.Chosen += (s, result) => { _answer = result; DialogResult = true; };
            panel.Cancelled += (s, e) => DialogResult = false;

            Content = new Border { Background = Brushes.White, Child = panel };
            Loaded += (s, e) => panel.Focus();
        }

        /// <summary>
        /// Ask for a target date, seeded from the item's own dates. On a choice, returns true and the three out values hold the new start date, due date and reminder time.
        /// Returns false when the dialog is cancelled or the date is cleared.
        /// </summary>
        public static bool Ask(string entryId, string title, DateTime? start, DateTime? due, TimeSpan? reminderTime, out DateTime newStart, out DateTime newDue, out TimeSpan? newTime)
        {
            // Out parameters must be assigned on every path, including the false returns.
            newStart = newDue = DateTime.Today;
            newTime = null;
            OutlookTask item = string.IsNullOrEmpty(entryId) ? null : Planner.Singleton?.Store?.GetTask(entryId);
            // Only the date parts are compared and shown; times of day on the inputs are ignored.
            DateTime? startDate = start?.Date, dueDate = due?.Date;
            TargetDateRequest request = new TargetDateRequest
            {
                Title = string.IsNullOrWhiteSpace(title) ? "This item" : title.Trim(),
                Start = startDate,
                Due = dueDate,
                Reminder = dueDate == null || reminderTime == null ? (DateTime?)null : dueDate.Value + reminderTime.Value,
                AllowNone = false,
                Timeline = TargetDateSource.Timeline(new[] { item != null ? item.TaskSetId : 2 })
            };
            TargetDateWindow dialog = new TargetDateWindow(request);
            // A cleared date counts as no choice, so the out values keep their Today/null
            // defaults.
            if (dialog.ShowDialog() != true || dialog._answer == null || dialog._answer.Clear) return false;
            TargetDateResult result = dialog._answer;
            MyPA.Tasks.TargetSchedule schedule = result.ScheduleFor(startDate, DateTime.Today);
            // A null schedule due falls back to the picked date; the time of day is dropped so
            // only the calendar day is returned.
            newDue = (schedule.Due ?? result.Due).Date;
            // Without a scheduled start, the task starts on its due day.
            newStart = (schedule.Start ?? newDue).Date;
            // Keeps the returned range ordered, so start never comes after due.
            if (newStart > newDue) newStart = newDue;
            // ClearTime wins over everything; otherwise a picked time, else the reminder time
            // passed in is kept.
            newTime = result.ClearTime ? null : result.Time ?? reminderTime;
            return true;
        }
    }

    /// <summary>
    /// The board's new-mail counts per task, bound by the badge on each task. Replacing the counts bumps Version so the badges refresh.
    /// </summary>
    internal sealed class TaskNewMail : INotifyPropertyChanged
    {
        public static TaskNewMail Instance { get; } = new TaskNewMail();

        private Dictionary<string, int> _counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public event PropertyChangedEventHandler PropertyChanged;

        public int Version { get; private set; }

        /// <summary>
        /// Unknown, null or empty ids read as zero new mail.
        /// </summary>
        public int CountFor(string taskId) => !string.IsNullOrEmpty(taskId) && _counts.TryGetValue(taskId, out int count) ? count : 0;

        public void Replace(IDictionary<string, int> counts)
        {
            // A copy, so later changes to the caller's dictionary cannot alter the counts; null
            // means no new mail anywhere. Keys match case-insensitively like lookups.
            Dictionary<string, int> replacement = new Dictionary<string, int>(counts ?? new Dictionary<string, int>(), StringComparer.OrdinalIgnoreCase);
            // Same size and every key mapping to the same count means nothing changed, so Version
            // is not bumped and badges are not redrawn.
            if (replacement.Count == _counts.Count && replacement.All(pair => CountFor(pair.Key) == pair.Value)) return;
            _counts = replacement;
            // Badges bind to Version, so it must change for them to refresh even though the counts
            // live in a field.
            Version++;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Version)));
        }
    }

    internal sealed class NewMailBadgeConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The first binding value is the task id; any others only make the binding
            // re-evaluate.
            int count = TaskNewMail.Instance.CountFor(values?.Length > 0 ? values[0] as string : null);
            // Visibility targets get Collapsed at zero, so cards without new mail show no badge.
            if (targetType == typeof(Visibility)) return count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Tooltip text needs both an object target and the "tooltip" parameter; it also reads
            // "0 new emails" at zero.
            if (targetType == typeof(object) && parameter as string == "tooltip") return count == 1 ? "1 new email on this in Smart Sweep" : $"{count} new emails on this in Smart Sweep";
            // Any other target gets the short badge text, empty at zero.
            return count > 0 ? $"{count} new" : string.Empty;
        }

        /// <summary>
        /// Badges are display only; nothing writes back.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>One row of the task board's flat list: a due-section divider or a rendered task.</summary>
    internal sealed class BoardRow
    {
        BoardRow(TaskDueGroup group, OutlookTask task)
        {
            Group = group;
            Task = task;
        }

        public static BoardRow Header(TaskDueGroup group) => new BoardRow(group, null);

        public static BoardRow For(OutlookTask task, TaskDueGroup group) => new BoardRow(group, task);

        public TaskDueGroup Group { get; }

        public OutlookTask Task { get; }

        /// <summary>
        /// Headers carry no task, so a null Task marks a header.
        /// </summary>
        public bool IsHeader => Task == null;

        /// <summary>Stable identity for ItemsControl recycling: header or task id.</summary>
        public string Key => IsHeader ? HeaderKey(Group) : Task.Id;

        /// <summary>
        /// The "group:" prefix keeps header keys apart from task ids in the same list.
        /// </summary>
        public static string HeaderKey(TaskDueGroup group) => "group:" + group;
    }

    /// <summary>Where a task lands on the board: a column, its position there, and optionally a due section.</summary>
    internal sealed class TaskPlacement
    {
        public TaskPlacement(TaskBoardColumn column, int index, TaskDueGroup? group = null)
        {
            Column = column;
            Index = index;
            Group = group;
        }

        public TaskBoardColumn Column { get; }
        public int Index { get; }
        public TaskDueGroup? Group { get; }
    }

    /// <summary>One row of the board's account dropdown: a mail account (EntryId/TaskSetId identify its folder) or the "All accounts" catch-all (IsAll, empty EntryId).</summary>
    internal sealed class AccountOption
    {
        public AccountOption(string entryId, string displayName, int taskSetId, bool isAll = false)
        {
            // Null becomes empty, so EntryId is never null.
            EntryId = entryId ?? string.Empty;
            // A blank display name falls back to "All accounts" for the catch-all or the entry id
            // otherwise.
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? (isAll ? "All accounts" : EntryId) : displayName.Trim();
            TaskSetId = taskSetId;
            IsAll = isAll;
        }

        public string EntryId { get; }
        public string DisplayName { get; }
        public int TaskSetId { get; }
        public bool IsAll { get; }
    }

    /// <summary>One row of the board's category dropdown: a category (Name/Brush) or the "All Categories" catch-all (IsAll, empty Name).</summary>
    internal sealed class CategoryOption
    {
        public CategoryOption(string name, string displayName, Brush brush, bool isAll = false, bool isNoCategory = false)
        {
            Name = name;
            DisplayName = displayName;
            Brush = brush;
            IsAll = isAll;
            IsNoCategory = isNoCategory;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public Brush Brush { get; }
        public bool IsAll { get; }
        public bool IsNoCategory { get; }
    }

    /// <summary>One assignable category: its name, display name and brush.</summary>
    internal sealed class CategoryMenuOption
    {
        public CategoryMenuOption(string name, string displayName, Brush brush)
        {
            Name = name;
            DisplayName = displayName;
            Brush = brush;
        }

        public string Name { get; }
        public string DisplayName { get; }
        public Brush Brush { get; }
    }

    /// <summary>One row of the Done-column timeframe dropdown: a name and the date range it covers.</summary>
    internal sealed class DoneTimeframeOption
    {
        readonly Func<(DateTime Start, DateTime End)> _rangeFactory;

        public DoneTimeframeOption(string name, Func<(DateTime Start, DateTime End)> rangeFactory)
        {
            // Both arguments are required; null throws straight away.
            Name = name ?? throw new ArgumentNullException(nameof(name));
            _rangeFactory = rangeFactory ?? throw new ArgumentNullException(nameof(rangeFactory));
        }

        public string Name { get; }

        /// <summary>
        /// The range is computed on each call, so relative ranges follow the current date.
        /// </summary>
        public (DateTime Start, DateTime End) GetRange() => _rangeFactory();
    }
}
