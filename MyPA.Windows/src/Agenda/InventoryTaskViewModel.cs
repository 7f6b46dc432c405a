using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using MyPA.Tasks;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;

namespace MyPA.Agenda
{
    /// <summary>
    /// What a Task inventory card represents right now.
    /// </summary>
    public enum InventoryLens
    {
        Backlog,
        Scheduled,
        InProgress,
        Waiting,
        Done,
    }

    /// <summary>
    /// A card on one of the Task inventory shelves. Wraps an <see cref="OutlookTask"/>
    /// and computes the display from it directly.
    /// </summary>
    internal sealed class InventoryTaskViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The owner may be null; selection then loads blocks but never highlights or navigates,
        /// and LoadBlocks measures from today.
        /// </summary>
        private readonly AgendaViewModel _owner;
        /// <summary>
        /// Null until the card is first selected, then never null again; _blockIndex is only
        /// meaningful while this holds at least one block.
        /// </summary>
        private IReadOnlyList<TaskBlockReference> _blocks;
        private int _blockIndex;
        private bool _isSelected;
        /// <summary>
        /// Set by GoToCurrentBlock only when it actually moved the owner's day, so the selection
        /// log can say where it went.
        /// </summary>
        private DateTime? _lastNavigationTarget;

        public InventoryTaskViewModel(AgendaViewModel owner, OutlookTask task, InventoryLens lens, bool isOverdue)
        {
            _owner = owner;
            Task = task ?? throw new ArgumentNullException(nameof(task));
            Lens = lens;
            IsOverdue = isOverdue;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The Task behind this card.
        /// </summary>
        public OutlookTask Task { get; private set; }

        /// <summary>
        /// Which inventory lens this card was filed under when it was built.
        /// </summary>
        public InventoryLens Lens { get; }

        /// <summary>
        /// Whether this card's Task was overdue at the time it was built. Stored
        /// rather than computed at paint time.
        /// </summary>
        public bool IsOverdue { get; private set; }

        /// <summary>
        /// Replaces the <see cref="OutlookTask"/> this card wraps with a newer one,
        /// in place, and raises change notifications for everything computed from it.
        /// </summary>
        internal void RefreshFrom(OutlookTask task, bool isOverdue)
        {
            // A null replacement is ignored, so Task is never null after construction.
            if (task == null)
            {
                return;
            }

            Task = task;
            IsOverdue = isOverdue;

            OnPropertyChanged(nameof(Task));
            OnPropertyChanged(nameof(IsOverdue));
            OnPropertyChanged(nameof(IsDurationMissing));
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(DetailText));
            OnPropertyChanged(nameof(CategoryBrush));
            OnPropertyChanged(nameof(CategoryTooltip));
            OnPropertyChanged(nameof(DetailBrush));
            OnPropertyChanged(nameof(TargetChipText));
            OnPropertyChanged(nameof(TargetChipBrush));
            OnPropertyChanged(nameof(TargetChipVisibility));

            // A selected card's "n of N · ..." stepper depends on the Task's
            // blocks, which may have moved with the new data.
            if (_isSelected)
            {
                // Reloading resets the step to the next block on or after the viewed day,
                // discarding where the user had stepped to.
                LoadBlocks();
                RaiseStepperChanged();
            }
        }

        /// <summary>
        /// True once a not-yet-finished Task has no estimated length — it can no
        /// longer be scheduled, so the card shows a warning rather than its usual
        /// "~3h 15m" line.
        /// </summary>
        public bool IsDurationMissing => Task.EstimatedMinutes <= 0 && Lens != InventoryLens.Done;

        public string Title
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Task.Title)) { return Task.Title; }
                return "(Untitled)";
            }
        }

        public string DetailText
        {
            get
            {
                var parts = new List<string>(2);
                if (Lens == InventoryLens.Done)
                {
                    var completed = NormalizeDate(Task.DateCompleted);
                    parts.Add(completed != null ? "completed " + FormatDate(completed.Value) : "completed");
                }
                else if (NormalizeDate(Task.DueDate) == null && !string.IsNullOrWhiteSpace(Task.Category))
                {
                    // Only a card without a due date spells out its category here.
                    parts.Add(Task.Category);
                }

                // FormatMinutes returns the same warning text for zero or less, but Done cards
                // skip IsDurationMissing and so reach it, showing that text with MutedBrush rather
                // than WarnBrush.
                parts.Add(IsDurationMissing ? "no time needed set" : FormatMinutes(Task.EstimatedMinutes));
                return string.Join(" · ", parts);
            }
        }

        public Brush CategoryBrush => CategoryBrushHelper.ResolveBrush(Task);

        public Brush CategoryBorderBrush => CategoryBrushHelper.DefaultCategoryBorderBrush;

        public string CategoryTooltip => !string.IsNullOrWhiteSpace(Task.Category) ? Task.Category : "(no category)";

        public Brush TitleBrush => Lens == InventoryLens.Done ? SettledBrush : NormalBrush;

        public Brush DetailBrush => IsDurationMissing ? WarnBrush : MutedBrush;

        /// <summary>
        /// The small date chip on a card, built from the Task's start and due dates.
        /// </summary>
        public string TargetChipText => TargetDateText.Chip(TargetDateText.FromTask(Task.StartDate), TargetDateText.FromTask(Task.DueDate), DateTime.Today);

        /// <summary>
        /// The chip's colour, from the Task's due date.
        /// </summary>
        public Brush TargetChipBrush => TargetDateText.Brush(TargetDateText.FromTask(Task.DueDate), DateTime.Today);

        /// <summary>
        /// The date chip is hidden on Done cards.
        /// </summary>
        public Visibility TargetChipVisibility => Lens == InventoryLens.Done ? Visibility.Collapsed : Visibility.Visible;

        public double CardOpacity => Lens == InventoryLens.Done ? 0.6 : 1.0;

        // Frozen brushes, shared across instances.
        private static readonly SolidColorBrush SettledBrush = Frozen(Color.FromRgb(107, 114, 128));
        private static readonly SolidColorBrush NormalBrush = Frozen(Color.FromRgb(51, 51, 51));
        private static readonly SolidColorBrush WarnBrush = Frozen(Color.FromRgb(138, 82, 0));
        private static readonly SolidColorBrush MutedBrush = Frozen(Color.FromRgb(119, 119, 119));

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) { return; }
                _isSelected = value;

                var sw = Stopwatch.StartNew();
                // Blocks are loaded before the notifications so the stepper binds to fresh data;
                // deselecting keeps the old list, which the collapsed stepper hides.
                if (_isSelected) { LoadBlocks(); }
                var stepperMs = sw.ElapsedMilliseconds;

                OnPropertyChanged(nameof(IsSelected));
                RaiseStepperChanged();

                // Every step is timed so a slow card can say which of them was
                // the cost, not just that the whole thing was.
                if (_owner == null) { return; }
                if (_isSelected)
                {
                    // The highlight flag is true only when the chosen block lies on the day
                    // already shown; with no blocks it is always true.
                    var showsDifferentDay = _blocks != null && _blocks.Count > 0
                        && _owner.SelectedDate.Date != _blocks[_blockIndex].Start.Date;
                    _owner.SetHighlightedTask(Task.Id, !showsDifferentDay);
                    // This may change the owner's SelectedDate, so it comes after the highlight is
                    // set for the task.
                    GoToCurrentBlock();
                    sw.Stop();
                    // The second figure covers highlighting and navigation together, as sw keeps
                    // running from the block load.
                    Logger.LogInfo("Day Plan: inventory card '" + Task?.Title + "' selected - "
                        + $"{_blocks?.Count ?? 0} block(s) found in {stepperMs}ms, "
                        + $"{sw.ElapsedMilliseconds - stepperMs}ms highlighting"
                        + (_lastNavigationTarget != null ? $", navigating to {_lastNavigationTarget:d}." : ", staying on this day."));
                }
                else
                {
                    _owner.ClearHighlightedTask(Task.Id);
                }
            }
        }

        /// <summary>
        /// Changes whether this card is selected without touching the timeline -
        /// for <see cref="AgendaViewModel"/> to mirror a selection it made somewhere
        /// else, rather than one of this card's own gestures.
        /// </summary>
        internal void ReflectSelection(bool selected)
        {
            // Same block reload as IsSelected, but no highlight, navigation or logging, so the
            // owner is not called back into.
            if (_isSelected == selected) { return; }
            _isSelected = selected;
            if (_isSelected) { LoadBlocks(); }
            OnPropertyChanged(nameof(IsSelected));
            RaiseStepperChanged();
        }

        public Visibility StepperVisibility => _isSelected ? Visibility.Visible : Visibility.Collapsed;

        public string StepperText
        {
            get
            {
                if (_blocks == null || _blocks.Count == 0) { return "No time scheduled"; }
                var block = _blocks[_blockIndex];
                // Example: index 1 of 3 blocks starting on a Tuesday the 14th reads "2 of 3 · Tue
                // 14, " followed by the short time.
                return $"{_blockIndex + 1} of {_blocks.Count} · {block.Start:ddd dd}, {TimeFormat.Short(block.Start)}";
            }
        }

        /// <summary>
        /// With an empty list both are false: _blockIndex is 0 and 0 &lt; -1 fails.
        /// </summary>
        public bool CanStepPrevious => _blocks != null && _blockIndex > 0;
        public bool CanStepNext => _blocks != null && _blockIndex < _blocks.Count - 1;

        public void StepPrevious()
        {
            if (!CanStepPrevious) { return; }
            _blockIndex--;
            GoToCurrentBlock();
        }

        public void StepNext()
        {
            if (!CanStepNext) { return; }
            _blockIndex++;
            GoToCurrentBlock();
        }

        /// <summary>
        /// Loads this Task's blocks through the planner.
        /// </summary>
        private void LoadBlocks()
        {
            try
            {
                // A missing planner yields an empty list, not null, so later code only has to
                // check Count.
                _blocks = Planner.Singleton?.GetTaskBlocks(Task.Id) ?? new List<TaskBlockReference>();
            }
            catch (Exception ex)
            {
                Logger.LogError("Day Plan: failed to load blocks for the task stepper.", ex);
                _blocks = new List<TaskBlockReference>();
            }

            var today = _owner?.SelectedDate.Date ?? DateTime.Today;

            // Default to the next block on or after the day being viewed, rather
            // than index 0 - otherwise a card whose earlier blocks already passed
            // would point at a past day the moment it is selected.
            _blockIndex = 0;
            for (var i = 0; i < _blocks.Count; i++)
            {
                if (_blocks[i].Start.Date >= today)
                {
                    _blockIndex = i;
                    return;
                }
            }

            // When every block is before the viewed day, the last one, the most recent, is chosen.
            if (_blocks.Count > 0)
            {
                _blockIndex = _blocks.Count - 1;
            }
        }

        private void GoToCurrentBlock()
        {
            // Raised before the empty check so the text and buttons still refresh when there is
            // nothing to navigate to.
            RaiseStepperChanged();
            if (_blocks == null || _blocks.Count == 0) { return; }

            var target = _blocks[_blockIndex].Start.Date;
            // Cleared first so a step that stays on the same day does not report an older target.
            _lastNavigationTarget = null;
            if (_owner != null && _owner.SelectedDate.Date != target)
            {
                _lastNavigationTarget = target;
                _owner.SelectedDate = target;
            }
        }

        private void RaiseStepperChanged()
        {
            OnPropertyChanged(nameof(StepperVisibility));
            OnPropertyChanged(nameof(StepperText));
            OnPropertyChanged(nameof(CanStepPrevious));
            OnPropertyChanged(nameof(CanStepNext));
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        private static string FormatDate(DateTime date)
        {
            var today = DateTime.Today;
            // Exact equality relies on callers passing a date-only value, as NormalizeDate
            // supplies.
            if (date == today) { return "today"; }
            if (date == today.AddDays(1)) { return "tomorrow"; }
            if (date == today.AddDays(-1)) { return "yesterday"; }
            return date.Year == today.Year ? date.ToString("ddd dd MMM") : date.ToString("ddd dd MMM yyyy");
        }

        private static string FormatMinutes(int minutes)
        {
            if (minutes <= 0) { return "no time needed set"; }
            if (minutes < 60) { return minutes + "m"; }
            // Example: 195 gives h = 3, m = 15, so "3h 15m"; 120 gives "2h".
            int h = minutes / 60, m = minutes % 60;
            return m == 0 ? h + "h" : h + "h " + m + "m";
        }

        private static SolidColorBrush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>Which lens a Task's current status files it under.</summary>
        public static InventoryLens ClassifyLens(OutlookTask task)
        {
            if (task == null) { return InventoryLens.Backlog; }

            // Statuses other than the three checked, including deferred, fall through to the
            // due-date test.
            var status = (OlTaskStatus)task.Status;
            if (status == OlTaskStatus.olTaskComplete) { return InventoryLens.Done; }
            if (status == OlTaskStatus.olTaskWaiting) { return InventoryLens.Waiting; }
            if (status == OlTaskStatus.olTaskInProgress) { return InventoryLens.InProgress; }

            // Any other Task is Scheduled once it has a due date.
            return NormalizeDate(task.DueDate) == null ? InventoryLens.Backlog : InventoryLens.Scheduled;
        }

        /// <summary>
        /// Scheduled takes the default arm, so its label is "Not Started".
        /// </summary>
        public static string LensLabel(InventoryLens lens) => lens switch
        {
            InventoryLens.Backlog => "Backlog",
            InventoryLens.InProgress => "In progress",
            InventoryLens.Waiting => "Waiting",
            InventoryLens.Done => "Done this week",
            _ => "Not Started",
        };

        /// <summary>
        /// Selects and orders the Tasks belonging to one lens.
        /// <para>
        /// The Done lens only shows Tasks completed this work week, measured from
        /// <see cref="DoneWindowStart"/>. Every other lens shows every matching Task.
        /// </para>
        /// </summary>
        public static List<OutlookTask> Select(IEnumerable<OutlookTask> allTasks, InventoryLens lens)
        {
            var tasks = new List<OutlookTask>();
            if (allTasks == null) { return tasks; }

            // A Done Task's "when it happened" is its completion date.
            var doneSince = DoneWindowStart(DateTime.Today);

            foreach (var task in allTasks)
            {
                // Tasks without an Id are skipped, as blocks and highlighting are keyed by Id.
                if (task == null || string.IsNullOrEmpty(task.Id)) { continue; }
                if (ClassifyLens(task) != lens) { continue; }

                if (lens == InventoryLens.Done)
                {
                    var completed = NormalizeDate(task.DateCompleted);
                    // A Done task with no usable completion date never appears on the Done shelf.
                    if (completed == null || completed.Value < doneSince) { continue; }
                }

                tasks.Add(task);
            }

            return lens switch
            {
                // Done: most recently completed first.
                InventoryLens.Done => tasks.OrderByDescending(t => NormalizeDate(t.DateCompleted) ?? DateTime.MinValue)
                                           .ThenBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase).ToList(),
                // Backlog: most recently created first.
                InventoryLens.Backlog => tasks.OrderByDescending(t => t.CreatedDate)
                                              .ThenBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase).ToList(),
                // Every other lens: by due date, then priority, then title.
                _ => tasks.OrderBy(t => NormalizeDate(t.DueDate) ?? DateTime.MaxValue)
                          .ThenByDescending(t => t.Priority)
                          .ThenBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase).ToList(),
            };
        }

        public static InventoryTaskViewModel Create(AgendaViewModel owner, OutlookTask task, InventoryLens lens)
            => new InventoryTaskViewModel(owner, task, lens, ComputeOverdue(task, lens));

        /// <summary>
        /// The overdue rule: a card that is not Done is overdue when its due date
        /// falls before today. Kept static so the rule can be tested on its own.
        /// </summary>
        internal static bool ComputeOverdue(OutlookTask task, InventoryLens lens)
            => lens != InventoryLens.Done
               && NormalizeDate(task?.DueDate) is { } due
               && due < DateTime.Today;

        /// <summary>
        /// Where the Done lens's window starts: the start of the week containing
        /// <paramref name="today"/>. Kept static so the rule can be tested against
        /// a fixed clock.
        /// </summary>
        internal static DateTime DoneWindowStart(DateTime today) => WeekBoundary.StartOfWeek(today);

        // Dates outside this range are treated as "no date".
        private const int MinValidDateYear = 1900;
        /// <summary>
        /// The upper bound is exclusive: 2100 itself is rejected, 1900 is accepted.
        /// </summary>
        private const int MaxValidDateYear = 2100;

        private static DateTime? NormalizeDate(DateTime date)
            => date.Year is < MinValidDateYear or >= MaxValidDateYear ? null : date.Date;

        private static DateTime? NormalizeDate(DateTime? date)
            => date.HasValue ? NormalizeDate(date.Value) : null;
    }
}
