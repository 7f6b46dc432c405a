/*
 * Builds the view model for one calendar block in a day's agenda timeline from an Outlook
 * appointment. The constructor clamps the appointment's times to its day and treats
 * midnight-to-midnight entries as all day. It also resolves the category indicator and, for
 * generated appointments, turns the scheduled tasks into item view models. The remaining
 * properties turn that fixed state into canvas geometry, brushes, visibilities and text for
 * binding. Lane placement, selection, the past state and preview changes are the only mutable
 * inputs, and each raises change notifications for the computed properties that depend on it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MyPA.Tasks;
using MyPA.Planning;

namespace MyPA.Agenda
{
    internal sealed class AgendaBlockViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Every brush and dash array is frozen once and shared by all instances; a frozen WPF
        /// freezable cannot be modified afterwards and may be read from any thread.
        /// </summary>
        private static readonly Brush TaskBrush = Freeze(new SolidColorBrush(Color.FromRgb(225, 244, 240)));
        private static readonly Brush MeetingBrush = Freeze(new SolidColorBrush(Color.FromRgb(246, 246, 246)));
        private static readonly Brush PlanAroundBrush = Freeze(new SolidColorBrush(Color.FromRgb(238, 241, 248)));
        private const double LaneGap = 3.0; // Gap between lanes (1.5px gap on each side)
        private const double PastBlockOpacity = 0.55;
        private static readonly Brush SelectedBorderBrush = Freeze(new SolidColorBrush(Color.FromRgb(0, 99, 177)));
        private static readonly Brush NormalBorderBrush = Freeze(new SolidColorBrush(Color.FromRgb(173, 173, 173)));
        private static readonly Brush HighlightBrush = Freeze(new SolidColorBrush(Color.FromRgb(255, 233, 206)));
        private static readonly Brush CommuteHighlightBrush = Freeze(new SolidColorBrush(Color.FromRgb(255, 244, 163)));

        /// <summary>
        /// These brushes have an alpha channel so that backdrop blocks stay translucent over
        /// whatever lies beneath them.
        /// </summary>
        private static readonly Brush WorkSessionBrush = Freeze(new SolidColorBrush(Color.FromArgb(38, 46, 125, 50)));
        private static readonly Brush WorkSessionBorderBrush = Freeze(new SolidColorBrush(Color.FromArgb(128, 46, 125, 50)));
        private static readonly Brush MeetingHoldBrush = Freeze(new SolidColorBrush(Color.FromArgb(30, 123, 31, 162)));
        private static readonly Brush MeetingHoldBorderBrush = Freeze(new SolidColorBrush(Color.FromArgb(150, 123, 31, 162)));
        private static readonly DoubleCollection HoldDashArray = Freeze(new DoubleCollection(new double[] { 4, 3 }));
        private static readonly Thickness DefaultCategoryThickness = new Thickness(1);
        private static readonly Thickness ZeroCategoryThickness = new Thickness(0);

        /// <summary>
        /// Selection and the past state are the only fields that change after construction;
        /// everything below is fixed by the constructor.
        /// </summary>
        private bool _isSelected;
        private bool _isPast;
        /// <summary>
        /// Start and end clipped to the owning day, so a block that spans midnight draws only its
        /// part within this day.
        /// </summary>
        private readonly DateTime _start;
        private readonly DateTime _end;
        private readonly Brush _categoryBrush;
        private readonly Brush _categoryBorderBrush;
        private readonly Thickness _categoryBorderThickness;
        private readonly Visibility _categoryVisibility;
        private readonly string _categoryTooltip;
        private readonly AgendaAppointmentDisplayInfo _displayInfo;
        private readonly bool _isAllDay;

        /// <summary>
        /// Both arguments are required and throw ArgumentNullException when null; the day supplies
        /// the bounds used for clamping and the timeline height used for layout.
        /// </summary>
        public AgendaBlockViewModel(AgendaDayViewModel day, OutlookAppointment appointment)
        {
            Day = day ?? throw new ArgumentNullException(nameof(day));
            Appointment = appointment ?? throw new ArgumentNullException(nameof(appointment));

            DateTime start = appointment.AgendaStart;
            DateTime end = appointment.AgendaEnd;
            bool isAllDay = appointment.AllDayEvent;
            // A non-all-day entry that starts and ends at exactly midnight on the same date has
            // zero length; it is promoted to all day. For example, 00:00 to 00:00 on a given date
            // becomes all day, ending at 00:00 on the next date.
            if (!isAllDay && start.TimeOfDay == TimeSpan.Zero && end.TimeOfDay == TimeSpan.Zero && end.Date == start.Date)
            {
                isAllDay = true;
                end = start.AddDays(1);
            }

            // Clamping happens after the all-day promotion, so the extended end is cut back to the
            // day's end if needed.
            _start = start < day.StartOfDay ? day.StartOfDay : start;
            _end = end > day.EndOfDay ? day.EndOfDay : end;
            _isAllDay = isAllDay;
            Title = appointment.Title ?? string.Empty;
            Items = new ObservableCollection<AgendaBlockItemViewModel>();
            // The display info is computed once here and drives highlighting, hiding and the
            // backdrop kind for the block's whole lifetime.
            _displayInfo = AgendaAppointmentDisplayHelper.Evaluate(appointment);

            _categoryBrush = CategoryBrushHelper.ResolveBrush(appointment);
            bool hasCategory = !string.IsNullOrWhiteSpace(appointment.Category);
            // A category made only of separators or only of the scheduler tag counts as no
            // category at all, even though the raw string is not blank.
            var hasMeaningfulCategory = HasMeaningfulCategory(appointment.Category);
            bool hasValidCategory = _categoryBrush != null && _categoryBrush != CategoryBrushHelper.TransparentCategoryBrush;

            // Three outcomes: no meaningful category hides the indicator; a resolved
            // non-transparent brush shows it borderless; otherwise it shows a bordered indicator
            // whose fill is also made transparent when the category text is blank.
            if (!hasMeaningfulCategory)
            {
                _categoryBrush = CategoryBrushHelper.TransparentCategoryBrush;
                _categoryBorderBrush = CategoryBrushHelper.DefaultCategoryBorderBrush;
                _categoryBorderThickness = DefaultCategoryThickness;
                _categoryVisibility = Visibility.Collapsed;
            }
            else if (hasValidCategory)
            {
                // Has valid category or status-based category
                _categoryBorderBrush = Brushes.Transparent;
                _categoryBorderThickness = ZeroCategoryThickness;
                _categoryVisibility = Visibility.Visible;
            }
            else
            {
                // No valid category - grey indicator with grey border
                _categoryBorderBrush = CategoryBrushHelper.DefaultCategoryBorderBrush;
                _categoryBorderThickness = DefaultCategoryThickness;
                // Without a category text, make the background transparent but keep the grey border
                if (!hasCategory)
                {
                    _categoryBrush = CategoryBrushHelper.TransparentCategoryBrush;
                }

                _categoryVisibility = Visibility.Visible;
            }
            
            // The tooltip is built from the raw category text, so it can still list the scheduler
            // tag when the indicator is hidden.
            _categoryTooltip = BuildCategoryTooltip(appointment.Category);

            // Pairs each task with its scheduled minutes; it stays empty for appointments that
            // were not generated, which then get a single item built from the appointment itself.
            var orderedTasks = new List<(OutlookTask Task, int Minutes)>();
            if (appointment.Generated)
            {
                // The explicit task order takes precedence over the slots; null tasks in it are
                // skipped, and a task listed twice is added twice.
                if (appointment.AgendaTaskOrder != null && appointment.AgendaTaskOrder.Count > 0)
                {
                    foreach (var task in appointment.AgendaTaskOrder)
                    {
                        if (task != null)
                        {
                            int minutes = 0;
                            if (appointment.AgendaMinutesByTask != null && appointment.AgendaMinutesByTask.TryGetValue(task, out var slotMinutes))
                            {
                                minutes = slotMinutes;
                            }
                            else
                            {
                                // If no minutes stored, calculate from the appointment duration
                                minutes = Math.Max(0, (int)Math.Round((_end - _start).TotalMinutes));
                            }

                            orderedTasks.Add((task, minutes));
                        }
                    }
                }
                else if (appointment.AgendaSlots != null && appointment.AgendaSlots.Count > 0)
                {
                    // Tasks are flattened across all slots, with null slots, null task lists and
                    // null tasks skipped. Distinct keeps the first occurrence, so a task spanning
                    // several slots appears once.
                    foreach (var task in appointment.AgendaSlots
                                 .Where(s => s?.Tasks != null)
                                 .SelectMany(s => s.Tasks)
                                 .Where(t => t != null)
                                 .Distinct())
                    {
                        // Unlike the ordered path, a task with no stored minutes gets 0 here
                        // rather than the block duration.
                        int minutes = 0;
                        if (appointment.AgendaMinutesByTask != null && appointment.AgendaMinutesByTask.TryGetValue(task, out var slotMinutes))
                        {
                            minutes = slotMinutes;
                        }

                        orderedTasks.Add((task, minutes));
                    }
                }
            }

            if (orderedTasks.Count > 0)
            {
                // Recurring tasks are flagged as work tasks only when the block mixes recurring
                // and non-recurring tasks; a block of only recurring tasks marks none of them.
                bool hasWorkTasks = orderedTasks.Any(entry => entry.Task?.Recurring == true);
                bool hasOtherTasks = orderedTasks.Any(entry => entry.Task != null && !entry.Task.Recurring);

                foreach (var entry in orderedTasks)
                {
                    var task = entry.Task;
                    int minutes = entry.Minutes;
                    bool isWorkTask = hasWorkTasks && hasOtherTasks && task?.Recurring == true;
                    Items.Add(new AgendaBlockItemViewModel(this, task, minutes, isWorkTask));
                }
            }
            else
            {
                Items.Add(new AgendaBlockItemViewModel(this, appointment));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public AgendaDayViewModel Day { get; }
        public OutlookAppointment Appointment { get; }
        public string Title { get; }
        public ObservableCollection<AgendaBlockItemViewModel> Items { get; }
        /// <summary>
        /// Defaults describe a single full-width lane until SetLane is called.
        /// </summary>
        public int LaneIndex { get; private set; } = 0;
        public int LaneCount { get; private set; } = 1;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Assigning the same value raises nothing. A change also notifies the three border
                // properties whose values depend on selection.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(BorderBrush));
                    OnPropertyChanged(nameof(BorderThickness));
                    OnPropertyChanged(nameof(BackdropBorderThickness));
                }
            }
        }

        public DateTime Start => _start;
        public DateTime End => _end;

        /// <summary>
        /// CanvasTop and CanvasHeight each run the full layout calculation on every read; neither
        /// result is cached.
        /// </summary>
        public double CanvasTop => CalculateCanvasMetrics().top;

        public double CanvasHeight => CalculateCanvasMetrics().height;

        public double CanvasWidth
        {
            get
            {
                // The timeline column is 250 units wide. With three lanes each block is 250/3 - 3,
                // about 80.33 wide, and the result is never allowed below 1.
                if (LaneCount <= 1)
                {
                    return 250;
                }
                // When side by side, blocks must be narrow enough so that LaneCount * (width + gap) <= 250
                // Formula: (LaneCount * width) + (LaneCount * LaneGap) <= 250
                // So: width <= (250 / LaneCount) - LaneGap
                double maxWidthForLanes = (250.0 / LaneCount) - LaneGap;
                return Math.Max(1, maxWidthForLanes);
            }
        }

        public double CanvasLeft
        {
            get
            {
                // Lanes start at equal 250/LaneCount intervals; with three lanes, index 2 starts
                // at about 166.67, and the width leaves the lane gap unfilled at each lane's right
                // edge.
                if (LaneCount > 1)
                {
                    // Position based on lane slots: each lane has 250/LaneCount width + gap
                    return LaneIndex * (250.0 / LaneCount);
                }
                return 0; // Full width starts at left edge
            }
        }

        /// <summary>
        /// Counts below 1 are stored as 1, but the index is stored unchecked, so the caller must
        /// pass an index below the count. Only the lane and horizontal-geometry properties are
        /// notified.
        /// </summary>
        internal void SetLane(int laneIndex, int laneCount)
        {
            LaneIndex = laneIndex;
            LaneCount = laneCount < 1 ? 1 : laneCount;
            OnPropertyChanged(nameof(LaneIndex));
            OnPropertyChanged(nameof(LaneCount));
            OnPropertyChanged(nameof(CanvasWidth));
            OnPropertyChanged(nameof(CanvasLeft));
        }

        public Brush Background
        {
            get
            {
                // The checks run in priority order: commute highlight, general highlight,
                // plan-around, non-generated meeting, and finally generated task time.
                if (_displayInfo.HighlightAsCommute)
                {
                    return CommuteHighlightBrush;
                }
                if (_displayInfo.Highlight)
                {
                    return HighlightBrush;
                }
                if (Appointment.PlanAroundOnly)
                {
                    return PlanAroundBrush;
                }
                if (!Appointment.Generated)
                {
                    return MeetingBrush;
                }
                return TaskBrush;
            }
        }

        public Brush BorderBrush => IsSelected ? SelectedBorderBrush : NormalBorderBrush;

        public double BorderThickness => IsSelected ? 2 : 1;

        /// <summary>
        /// Opacity only changes when UpdateTimeState flips the past flag.
        /// </summary>
        public double BlockOpacity => _isPast ? PastBlockOpacity : 1.0;

        public bool IsAllDay => _isAllDay;

        public string TimeRangeText
        {
            get
            {
                if (IsAllDay)
                {
                    return "All day";
                }
                // Text is built from the appointment's unclamped times rather than the clipped
                // block bounds. Generated appointments with no source zone are treated as
                // belonging to the home zone; other appointments pass null.
                string sourceTzId = Appointment.SourceTimeZoneId ?? (Appointment.Generated ? HomeTime.HomeZone.Id : (string)null);
                string both = ZoneTimes.Both(Appointment.AgendaStart, Appointment.AgendaEnd, sourceTzId, null);
                // A null result from the zone formatter falls back to a plain current-culture
                // short-time range.
                if (both != null)
                {
                    return both;
                }
                string start = Appointment.AgendaStart.ToString("t", CultureInfo.CurrentCulture);
                string end = Appointment.AgendaEnd.ToString("t", CultureInfo.CurrentCulture);
                return start + "–" + end;
            }
        }

        public bool HasTasks => Appointment.Generated;

        public bool IsMeeting => Appointment.IsMeeting;

        public bool IsCommute => _displayInfo.HighlightAsCommute;

        public string MeetingIcon => IsMeeting ? "\uE8F9" : string.Empty;

        public Visibility MeetingIconVisibility => IsMeeting ? Visibility.Visible : Visibility.Collapsed;

        public bool IsRecurring => Appointment.Recurring;

        public bool ShouldHideBlock => _displayInfo.HideBlock;

        public bool IsBackdrop => _displayInfo.IsBackdrop;

        public bool IsWorkSession => _displayInfo.IsWorkSession;

        public bool IsMeetingHold => _displayInfo.IsMeetingHold;

        public Brush BackdropBrush => IsMeetingHold ? MeetingHoldBrush : WorkSessionBrush;

        public Brush BackdropBorderBrush => IsMeetingHold ? MeetingHoldBorderBrush : WorkSessionBorderBrush;

        public DoubleCollection BackdropDashArray => IsMeetingHold ? HoldDashArray : null;

        public double BackdropBorderThickness => IsSelected ? 2.5 : 1;

        public string BackdropLabel
        {
            get
            {
                string title = Appointment.Title ?? string.Empty;
                // The prefix is stripped only for meeting holds, and the match is case-sensitive;
                // a blank remaining title becomes "(untitled)".
                if (IsMeetingHold && title.StartsWith("HOLD: ", StringComparison.Ordinal))
                {
                    title = title.Substring("HOLD: ".Length);
                }
                if (!string.IsNullOrWhiteSpace(title))
                {
                    return title.Trim();
                }
                return "(untitled)";
            }
        }

        public string BackdropTimeText => TimeRangeText;

        public string RecurringIcon => IsRecurring ? "\uE8EE" : string.Empty;

        public Visibility RecurringIconVisibility => IsRecurring ? Visibility.Visible : Visibility.Collapsed;

        public string Location => Appointment.Location ?? string.Empty;

        /// <summary>
        /// Only real, non-generated appointments from this calendar offer edit actions; plan-around
        /// and generated blocks are read-only here.
        /// </summary>
        public bool IsEditable => !Appointment.Generated && !Appointment.PlanAroundOnly;

        public Visibility EditActionsVisibility => IsEditable ? Visibility.Visible : Visibility.Collapsed;

        public Visibility PlannedNoteVisibility => Appointment.Generated ? Visibility.Visible : Visibility.Collapsed;

        public Visibility PlanAroundNoteVisibility => Appointment.PlanAroundOnly ? Visibility.Visible : Visibility.Collapsed;

        public string PlanAroundNote => "From " + (Appointment.SourceCalendarName ?? "another calendar");

        public string DeleteConfirmationMessage
        {
            get
            {
                // The wording tells the user the item goes to Deleted Items, and meetings get an
                // extra line about attendee notification.
                string message = "Delete \"" + Title + "\"?\n\nIt will be moved to Deleted Items in Outlook.";
                if (IsMeeting)
                {
                    message += "\n\nThis is a meeting - Outlook may notify the attendees.";
                }
                return message;
            }
        }

        /// <summary>
        /// The tier depends on the computed canvas height, so short blocks lose the time range and
        /// then the location and indicators as space shrinks.
        /// </summary>
        public TimelineContentTier ContentTier => TimelineContentTiers.ForHeight(CanvasHeight);

        public Visibility TimeRangeVisibility =>
            TimelineContentTiers.Includes(ContentTier, TimelineContentTier.TitleAndTime) ? Visibility.Visible : Visibility.Collapsed;

        public Visibility LocationVisibility =>
            !Appointment.Generated && !string.IsNullOrWhiteSpace(Location) && TimelineContentTiers.Includes(ContentTier, TimelineContentTier.Full)
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>
        /// Link and attachment flags scan the items on every read; NotifyPreviewsChanged must be
        /// called when previews load, because nothing else raises these properties.
        /// </summary>
        public bool HasLinks => Items.Any(item => item?.HyperlinkPreviews != null && item.HyperlinkPreviews.Count > 0);

        public bool HasAttachments => Items.Any(item => item?.AttachmentPreviews != null && item.AttachmentPreviews.Count > 0);

        public Visibility LinkIndicatorVisibility =>
            HasLinks && TimelineContentTiers.Includes(ContentTier, TimelineContentTier.Full)
                ? Visibility.Visible
                : Visibility.Collapsed;

        public Visibility AttachmentIndicatorVisibility =>
            HasAttachments && TimelineContentTiers.Includes(ContentTier, TimelineContentTier.Full)
                ? Visibility.Visible
                : Visibility.Collapsed;

        public string LinkIndicatorTooltip
        {
            get
            {
                int count = Items?.Sum(item => item?.HyperlinkPreviews?.Count ?? 0) ?? 0;
                // The singular text is used only for exactly one; zero produces "0 links" with the
                // plural wording.
                return count == 1 ? "1 link. Select this block to open it." : string.Format(CultureInfo.CurrentCulture, "{0} links. Select this block to open them.", count);
            }
        }

        public string AttachmentIndicatorTooltip
        {
            get
            {
                int count = Items?.Sum(item => item?.AttachmentPreviews?.Count ?? 0) ?? 0;
                return count == 1 ? "1 attachment. Select this block to open it." : string.Format(CultureInfo.CurrentCulture, "{0} attachments. Select this block to open them.", count);
            }
        }

        internal void NotifyPreviewsChanged()
        {
            OnPropertyChanged(nameof(HasLinks));
            OnPropertyChanged(nameof(HasAttachments));
            OnPropertyChanged(nameof(LinkIndicatorVisibility));
            OnPropertyChanged(nameof(AttachmentIndicatorVisibility));
            OnPropertyChanged(nameof(LinkIndicatorTooltip));
            OnPropertyChanged(nameof(AttachmentIndicatorTooltip));
        }

        /// <summary>
        /// Generated blocks are keyed by a fixed marker instead of the appointment id, followed by
        /// each item's task id and minutes. Two generated blocks with the same times, title, flags
        /// and task allocation therefore get equal keys.
        /// </summary>
        internal string ContentKey
        {
            get
            {
                var builder = new StringBuilder();
                builder.Append(Appointment.Generated ? "g" : "a:" + Appointment.Id);
                builder.Append('|').Append(_start.Ticks).Append('|').Append(_end.Ticks);
                // The all-day and backdrop digits are appended with no separator between them,
                // giving two characters such as "10".
                builder.Append('|').Append(_isAllDay ? 1 : 0).Append(IsBackdrop ? 1 : 0);
                builder.Append('|').Append(Title);
                if (Appointment.Generated)
                {
                    foreach (var item in Items)
                    {
                        builder.Append('|').Append(item?.Task?.Id).Append(':').Append(item?.ScheduledMinutes ?? 0);
                    }
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Compares the fields the content key leaves out: location, category and the meeting,
        /// recurring, external and generated flags. Items are compared by task reference and
        /// minutes, in order, and any null item makes the blocks unequal.
        /// </summary>
        internal bool SameContentAs(AgendaBlockViewModel other)
        {
            if (other == null)
            {
                return false;
            }

            var a = Appointment;
            var b = other.Appointment;

            if (!string.Equals(a.Location, b.Location, StringComparison.Ordinal)) return false;
            if (!string.Equals(a.Category, b.Category, StringComparison.Ordinal)) return false;
            if (a.IsMeeting != b.IsMeeting || a.Recurring != b.Recurring) return false;
            if (a.ExternalMeeting != b.ExternalMeeting) return false;
            if (a.Generated != b.Generated) return false;

            if (Items.Count != other.Items.Count) return false;
            for (int i = 0; i < Items.Count; i++)
            {
                var ai = Items[i];
                var bi = other.Items[i];
                if (ai == null || bi == null) return false;
                if (!ReferenceEquals(ai.Task, bi.Task)) return false;
                if (ai.ScheduledMinutes != bi.ScheduledMinutes) return false;
            }

            return true;
        }

        public Brush CategoryBrush => _categoryBrush ?? CategoryBrushHelper.TransparentCategoryBrush;

        public Brush CategoryBorderBrush => _categoryBorderBrush;

        public Thickness CategoryBorderThickness => _categoryBorderThickness;

        public Visibility CategoryIndicatorVisibility => _categoryVisibility;

        public string CategoryTooltip => _categoryTooltip;

        /// <summary>
        /// The interval is half-open on the clamped bounds, so the exact end instant belongs to the
        /// next block, not this one.
        /// </summary>
        public bool Contains(DateTime dateTime)
        {
            return dateTime >= _start && dateTime < _end;
        }

        /// <summary>
        /// These methods forward to every item; the task id is passed unchanged, and each item
        /// decides whether it matches.
        /// </summary>
        public void RefreshCompletionStates()
        {
            foreach (var item in Items)
            {
                item.RefreshState();
            }
        }

        public void UpdateActiveTaskState(string taskId)
        {
            foreach (var item in Items)
            {
                item.UpdateActiveState(taskId);
            }
        }

        public void UpdateHighlightedTaskState(string taskId)
        {
            foreach (var item in Items)
            {
                item.UpdateHighlightedState(taskId);
            }
        }

        public bool ContainsTask(string taskId)
        {
            // A null or empty id never matches any item.
            if (string.IsNullOrEmpty(taskId))
            {
                return false;
            }

            foreach (var item in Items)
            {
                if (item != null && item.MatchesTaskId(taskId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only items that are tasks and match the id are refreshed; other items keep their current
        /// state.
        /// </summary>
        public void MarkTaskCompleted(string taskId)
        {
            foreach (var item in Items)
            {
                if (item.IsTask && item.MatchesTaskId(taskId))
                {
                    item.RefreshState();
                }
            }
        }

        /// <summary>
        /// All-day blocks never become past. A timed block is past once its clamped end is at or
        /// before now. The method returns true only when the state flips, and raises BlockOpacity
        /// only then.
        /// </summary>
        internal bool UpdateTimeState(DateTime now)
        {
            bool past = !IsAllDay && _end <= now;
            if (past == _isPast)
            {
                return false;
            }

            _isPast = past;
            OnPropertyChanged(nameof(BlockOpacity));
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private static T Freeze<T>(T freezable) where T : Freezable
        {
            freezable.Freeze();
            return freezable;
        }

        private (double top, double height) CalculateCanvasMetrics()
        {
            // 2.4 units per minute gives 144 units per hour, measured from the day's start.
            double pixelsPerMinute = 2.4;
            double topAbsolute = (_start - Day.StartOfDay).TotalMinutes * pixelsPerMinute;
            double bottomAbsolute = (_end - Day.StartOfDay).TotalMinutes * pixelsPerMinute;

            double canvasTop = topAbsolute;
            double canvasBottom = bottomAbsolute;
            double timelineHeight = Day.TimelineHeight;

            // Ensure the block always has at least one minute of height within the canvas.
            if (canvasBottom <= canvasTop)
            {
                canvasBottom = canvasTop + pixelsPerMinute;
            }

            const double minimumVisibleMinutes = 15.0;
            double minimumHeight = Math.Max(pixelsPerMinute, minimumVisibleMinutes * pixelsPerMinute);
            double actualHeight = canvasBottom - canvasTop;
            // Short blocks grow to 15 minutes (36 units) around their centre. A 10-minute block
            // starting 60 minutes in spans 144 to 168, so it becomes 138 to 174.
            if (actualHeight < minimumHeight)
            {
                // Expand equally around the center but keep height at least minimumHeight.
                double center = (topAbsolute + bottomAbsolute) / 2.0;
                double half = minimumHeight / 2.0;
                canvasTop = center - half;
                canvasBottom = center + half;
            }

            // Clamp into the visible canvas without collapsing smaller (duration-fixed) blocks
            // to zero height.
            if (canvasTop < 0)
            {
                canvasBottom -= canvasTop;   // preserve total height
                canvasTop = 0;
            }

            // Overflow past the bottom moves the block up by the same amount. If it then passes
            // the top, it is clipped to the whole canvas height.
            if (canvasBottom > timelineHeight)
            {
                double overshoot = canvasBottom - timelineHeight;
                canvasTop -= overshoot;
                canvasBottom = timelineHeight;
                if (canvasTop < 0)
                {
                    canvasTop = 0; // at the limit - accept the clipping
                }
            }

            // A 2-unit inset, split between top and bottom, separates adjacent blocks; it is
            // skipped when the block is 2 units tall or less. The 138 to 174 example ends as top
            // 139, height 34.
            double top = 2.0;
            double finalHeight = canvasBottom - canvasTop;
            if (top > 0 && finalHeight > top)
            {
                double adjust = top / 2.0;
                canvasTop += adjust;
                canvasBottom -= adjust;
                finalHeight = canvasBottom - canvasTop;
            }

            return (canvasTop, finalHeight);
        }

        private static string BuildCategoryTooltip(string category)
        {
            if (string.IsNullOrWhiteSpace(category))
            {
                return string.Empty;
            }

            var separators = new[] { ';', ',' };
            // Semicolons and commas both separate names, and empty or blank pieces are dropped.
            // "A;;B, C" becomes "A, B, C", and input made only of separators gives an empty
            // tooltip.
            var parts = category.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            var names = new List<string>();

            foreach (var part in parts)
            {
                var trimmed = part.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                {
                    names.Add(trimmed);
                }
            }

            return names.Count == 0 ? string.Empty : string.Join(", ", names);
        }

        private static bool HasMeaningfulCategory(string category)
        {
            if (string.IsNullOrWhiteSpace(category))
            {
                return false;
            }

            var separators = new[] { ';', ',' };
            var tokens = category
                .Split(separators, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .ToList();

            if (tokens.Count == 0)
            {
                return false;
            }

            // Treat scheduler-only tags as no meaningful category
            return tokens.Any(part =>
                !string.Equals(part, "MyPA Scheduled Time", StringComparison.OrdinalIgnoreCase));
        }
    }
}
