/*
 * View model for one task card in the agenda's day list, together with the static Build that
 * chooses which tasks appear on a given date. Build reads each task's planned minutes and first
 * block start from lookup dictionaries, assigns a DayTaskState, and sorts the cards. Most display
 * properties (status text, brushes, opacity, attention marker) are derived from that state on each
 * read. Selection goes two ways: setting IsSelected tells the owning AgendaViewModel to highlight
 * or clear the task, while ReflectSelection lets the owner update the flag without being called
 * back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using MyPA.Tasks;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA.Agenda
{
    internal sealed class DayTaskViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by every instance; WPF frozen brushes are read-only and can be used from any
        /// thread.
        /// </summary>
        private static readonly SolidColorBrush SettledBrush = Frozen(Color.FromRgb(107, 114, 128));
        private static readonly SolidColorBrush NormalBrush = Frozen(Color.FromRgb(51, 51, 51));
        private static readonly SolidColorBrush WarnBrush = Frozen(Color.FromRgb(138, 82, 0));
        private static readonly SolidColorBrush OkBrush = Frozen(Color.FromRgb(23, 96, 74));

        private readonly AgendaViewModel _owner;

        private bool _isSelected;

        public DayTaskViewModel(AgendaViewModel owner, OutlookTask task, DayTaskState state,
                                int minutesToday, DateTime? firstBlockStart, bool isOverdue,
                                bool hasTimePlanned = false)
        {
            _owner = owner;
            Task = task ?? throw new ArgumentNullException(nameof(task));
            State = state;
            MinutesToday = minutesToday;
            FirstBlockStart = firstBlockStart;
            IsOverdue = isOverdue;
            HasTimePlanned = hasTimePlanned;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        internal bool SameAs(DayTaskViewModel other)
        {
            // Compares the task by object reference rather than by Id, plus every constructor
            // value except the owner.
            return other != null
                && ReferenceEquals(Task, other.Task)
                && State == other.State
                && MinutesToday == other.MinutesToday
                && FirstBlockStart == other.FirstBlockStart
                && IsOverdue == other.IsOverdue
                && HasTimePlanned == other.HasTimePlanned;
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value)
                    return;

                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));

                if (_owner == null)
                    return;

                // Selecting also asks the owner to reveal the task's block; deselecting clears the
                // highlight only for this task's Id.
                if (_isSelected)
                    _owner.SetHighlightedTask(Task.Id, revealBlock: true);
                else
                    _owner.ClearHighlightedTask(Task.Id);
            }
        }

        /// <summary>
        /// Changes the flag and raises PropertyChanged without notifying the owner, so the owner
        /// can sync selection without re-entering itself.
        /// </summary>
        internal void ReflectSelection(bool selected)
        {
            if (_isSelected == selected)
                return;

            _isSelected = selected;
            OnPropertyChanged(nameof(IsSelected));
        }

        public OutlookTask Task { get; }

        public DayTaskState State { get; }

        public int MinutesToday { get; }

        public bool IsPartial
        {
            // With an estimate of 90, 30 minutes today is partial; 90 or more is not, and neither
            // is 0.
            get { return State == DayTaskState.InFlight && MinutesToday > 0 && MinutesToday < Task.EstimatedMinutes; }
        }

        public DateTime? FirstBlockStart { get; }

        public bool IsOverdue { get; }

        public bool HasTimePlanned { get; }

        public string Title
        {
            get { return string.IsNullOrWhiteSpace(Task.Title) ? "(Untitled)" : Task.Title; }
        }

        public string StatusText
        {
            get
            {
                switch (State)
                {
                    case DayTaskState.Settled:
                        return "settled · complete";
                    case DayTaskState.NoDuration:
                        return "no time needed set · cannot be scheduled";
                    case DayTaskState.LikelyOverdue:
                    {
                        string label = IsOverdue ? "overdue" : "likely overdue";
                        // For example an overdue task with 45 minutes from a 9:00 block reads
                        // "overdue · 45m from " plus the short time, then ", not enough".
                        if (MinutesToday > 0)
                            return FirstBlockStart == null
                                ? label + " · " + FormatMinutes(MinutesToday) + " today, not enough"
                                : label + " · " + FormatMinutes(MinutesToday) + " from " + TimeFormat.Short(FirstBlockStart.Value) + ", not enough";
                        // HasTimePlanned is true here only when the task was demoted from InFlight
                        // or PlannedElsewhere by the out-of-time check in Build.
                        return HasTimePlanned
                            ? label + " · not enough time planned"
                            : label + " · no time planned";
                    }
                    case DayTaskState.PlannedElsewhere:
                        return "planned · no time needed today";
                    case DayTaskState.InFlight:
                    {
                        string prefix = TaskStatusText.Status(Task.Status);
                        return FirstBlockStart == null
                            ? prefix + " · " + FormatMinutes(MinutesToday)
                            : prefix + " · " + FormatMinutes(MinutesToday) + " from " + TimeFormat.Short(FirstBlockStart.Value);
                    }
                    default:
                        return string.Empty;
                }
            }
        }

        public Brush CategoryBrush
        {
            get { return CategoryBrushHelper.ResolveBrush(Task); }
        }

        public Brush CategoryBorderBrush
        {
            get { return CategoryBrushHelper.DefaultCategoryBorderBrush; }
        }

        public string CategoryTooltip
        {
            get { return string.IsNullOrWhiteSpace(Task.Category) ? "(no category)" : Task.Category; }
        }

        public string PriorityGlyph
        {
            get { return TaskPriorityMarker.Glyph(Task); }
        }

        public Brush PriorityBrush
        {
            get { return TaskPriorityMarker.Brush(Task); }
        }

        public string PriorityTooltip
        {
            get { return TaskPriorityMarker.Tooltip(Task); }
        }

        public Visibility PriorityIndicatorVisibility
        {
            get { return TaskPriorityMarker.Visibility(Task); }
        }

        public Brush TitleBrush
        {
            // Completed tasks get a muted title, matching the lower CardOpacity.
            get { return State == DayTaskState.Settled ? SettledBrush : NormalBrush; }
        }

        public Brush StatusBrush
        {
            get
            {
                switch (State)
                {
                    case DayTaskState.LikelyOverdue:
                    // States that need the user's action share the warning colour; the same two
                    // drive NeedsAttention.
                    case DayTaskState.NoDuration: return WarnBrush;
                    case DayTaskState.InFlight:
                    case DayTaskState.PlannedElsewhere: return OkBrush;
                    default: return SettledBrush;
                }
            }
        }

        public double CardOpacity
        {
            get { return State == DayTaskState.Settled ? 0.6 : 1.0; }
        }

        public bool NeedsAttention
        {
            get { return State == DayTaskState.LikelyOverdue || State == DayTaskState.NoDuration; }
        }

        public Visibility AttentionMarkerVisibility
        {
            get { return NeedsAttention ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Examples: 0 gives "no time", 45 gives "45m", 120 gives "2h", 135 gives "2h 15m".
        /// </summary>
        private static string FormatMinutes(int minutes)
        {
            if (minutes <= 0)
                return "no time";

            if (minutes < 60)
                return string.Format("{0}m", minutes);

            int hours = minutes / 60;
            int rest = minutes % 60;
            return rest == 0
                ? string.Format("{0}h", hours)
                : string.Format("{0}h {1}m", hours, rest);
        }

        private static SolidColorBrush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public static List<DayTaskViewModel> Build(AgendaViewModel owner,
                                                   IEnumerable<OutlookTask> allTasks,
                                                   IReadOnlyDictionary<string, int> minutesByTaskId,
                                                   IReadOnlyDictionary<string, DateTime> firstBlockByTaskId,
                                                   DateTime date,
                                                   IReadOnlyCollection<string> plannedAnywhere = null,
                                                   IReadOnlyCollection<string> outOfTime = null)
        {
            var results = new List<DayTaskViewModel>();
            if (allTasks == null)
                return results;

            // Only the calendar day of the date is compared, so any time part is ignored.
            DateTime viewDate = date.Date;
            DateTime today = DateTime.Today;
            bool isTodayView = viewDate == today;
            // Task Ids in the planned set are matched case-insensitively.
            HashSet<string> plannedSet = plannedAnywhere == null
                ? null
                : new HashSet<string>(plannedAnywhere, StringComparer.OrdinalIgnoreCase);

            foreach (OutlookTask task in allTasks)
            {
                if (task == null || string.IsNullOrEmpty(task.Id))
                    continue;

                // Due dates outside 1900–2099 are treated as unset, and such tasks are left out.
                DateTime? due = NormalizeDate(task.DueDate);
                if (due == null)
                    continue;

                bool complete = task.Status == (int)Outlook.OlTaskStatus.olTaskComplete;
                bool dueInView = due.Value == viewDate;
                // Past-due incomplete tasks appear only on today's view; completed past tasks
                // never do.
                bool overdueInView = isTodayView && due.Value < today && !complete;
                if (!dueInView && !overdueInView)
                    continue;

                // A missing entry leaves minutes at 0 and blockStart at its default, so the
                // separate ContainsKey result decides whether a start time is shown.
                minutesByTaskId.TryGetValue(task.Id, out int minutes);
                firstBlockByTaskId.TryGetValue(task.Id, out DateTime blockStart);
                bool scheduled = firstBlockByTaskId.ContainsKey(task.Id);

                DayTaskState state;
                // Order matters: a completed task is Settled even with minutes today, and any
                // planned minutes give InFlight even when the estimate is 0.
                if (complete)
                    state = DayTaskState.Settled;
                else if (minutes > 0)
                    state = DayTaskState.InFlight;
                else if (task.EstimatedMinutes <= 0)
                    state = DayTaskState.NoDuration;
                else if (plannedSet != null && plannedSet.Contains(task.Id))
                    state = DayTaskState.PlannedElsewhere;
                else
                    state = DayTaskState.LikelyOverdue;

                // Records whether time exists before the next step can change the state, so the
                // status text can say "not enough time planned".
                bool hasTimePlanned = state == DayTaskState.InFlight
                    || state == DayTaskState.PlannedElsewhere;

                // A task with planned time that the pool could not fit into the day is shown as out of time.
                if (!complete && hasTimePlanned
                    && outOfTime != null && System.Linq.Enumerable.Contains(outOfTime, task.Id))
                    state = DayTaskState.LikelyOverdue;

                // overdueInView is stored as IsOverdue, so a past-due task reads "overdue" while
                // one due on the viewed day reads "likely overdue".
                results.Add(new DayTaskViewModel(owner, task, state, minutes,
                    scheduled ? blockStart : (DateTime?)null, overdueInView, hasTimePlanned));
            }

            // Sorted by state rank, then earliest block start (tasks without a block go last
            // within their rank), then title ignoring case.
            return results
                .OrderBy(t => SortRank(t.State))
                .ThenBy(t => t.FirstBlockStart ?? DateTime.MaxValue)
                .ThenBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// NoDuration sorts first and LikelyOverdue second, so cards needing attention lead;
        /// Settled and any other state sort last.
        /// </summary>
        private static int SortRank(DayTaskState state)
        {
            switch (state)
            {
                case DayTaskState.NoDuration: return 0;
                case DayTaskState.LikelyOverdue: return 1;
                case DayTaskState.InFlight: return 2;
                case DayTaskState.PlannedElsewhere: return 3;
                default: return 4;
            }
        }

        private static DateTime? NormalizeDate(DateTime date)
        {
            if (date.Year < 1900 || date.Year >= 2100)
                return null;

            return date.Date;
        }
    }
}
