/*
 * Holds the display state of one task card in a WPF task board, built from an OutlookTask that it
 * keeps as Source and exposes through bound properties for glyphs, brushes, visibilities and
 * tooltips. The constructor seeds this state from the task and three planning flags. RefreshFrom
 * later copies a newer task into the same Source and derives every value again. Each setter raises
 * PropertyChanged for itself and for every computed property that reads it, so bindings refresh.
 * The flags for out of time, needs confirmation and fully scheduled all pass through
 * UpdatePlanningStatus, which picks the badge. Base visibility, search text and the alert filter
 * combine into IsVisible.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using MyPA.Mail;
using OlCategoryColor = Microsoft.Office.Interop.Outlook.OlCategoryColor;

namespace MyPA
{
    internal sealed class TaskCardViewModel : INotifyPropertyChanged
    {
        private static readonly string IntensitySymbol = "\U0001F525";
        /// <summary>
        /// These are shared by every card. The calendar glyph serves both the needs-confirmation
        /// status and the fully-scheduled status; only their brushes tell them apart.
        /// </summary>
        private static readonly string PlanningStatusCalendarGlyph = char.ConvertFromUtf32(0xE8FB);
        private static readonly string PlanningStatusClockGlyph = char.ConvertFromUtf32(0xEA38);
        private static readonly string PlanningStatusUnknownGlyph = char.ConvertFromUtf32(0xE11B);
        /// <summary>
        /// Each status brush is frozen through CreateFrozenBrush, so one static instance can be
        /// shared by every card and read from any thread.
        /// </summary>
        private static readonly SolidColorBrush PlanningStatusCalendarBackgroundBrush = CreateFrozenBrush(45, 125, 255);
        private static readonly SolidColorBrush PlanningStatusCalendarBorderBrush = CreateFrozenBrush(27, 85, 201);
        private static readonly SolidColorBrush PlanningStatusAmberBackgroundBrush = CreateFrozenBrush(247, 209, 84);
        private static readonly SolidColorBrush PlanningStatusAmberBorderBrush = CreateFrozenBrush(208, 164, 31);
        private static readonly SolidColorBrush PlanningStatusAmberForegroundBrush = CreateFrozenBrush(67, 49, 0);
        private static readonly SolidColorBrush PlanningStatusErrorBackgroundBrush = CreateFrozenBrush(255, 191, 191);
        private static readonly SolidColorBrush PlanningStatusErrorBorderBrush = CreateFrozenBrush(184, 45, 45);
        private static readonly SolidColorBrush PlanningStatusUnknownBackgroundBrush = CreateFrozenBrush(95, 107, 129);
        private static readonly SolidColorBrush PlanningStatusUnknownBorderBrush = CreateFrozenBrush(63, 71, 90);
        private static readonly SolidColorBrush DefaultDueBrush = CreateDefaultDueBrush();
        /// <summary>
        /// Lazily resolved by GetButtonAmberHighlightBrush and then reused by every card.
        /// </summary>
        private static Brush? _buttonAmberHighlightBrush;

        /// <summary>
        /// The numeric values carry no precedence; DeterminePlanningStatus decides which status
        /// wins when several flags are set.
        /// </summary>
        private enum PlanningStatus
        {
            Unknown = 0,
            FullyScheduled = 1,
            NotEnoughTime = 2,
            RequiresConfirmation = 3
        }

        /// <summary>
        /// Counts every instance ever constructed in the process, across all boards; the count
        /// never goes down.
        /// </summary>
        public static int Constructed => _constructed;

        private DateTime? _startDate;
        private DateTime? _dueDate;
        private string _durationText;
        private string _title;
        private Brush _priorityBrush;
        private Brush _intensityBrush;
        private bool _isTitleEditing;
        private bool _isDurationEditing;
        private bool _requiresConfirmation;
        private bool _isOutOfTime;
        private bool _isFullyScheduled;
        private bool _isTitleReadOnly;
        private bool _isCompleted;
        private string _completedText;
        private Visibility _completedVisibility;
        private readonly bool _titleIsEditable;
        /// <summary>
        /// Stays Later until SetDueGroup assigns a group.
        /// </summary>
        private TaskDueGroup _dueGroup = TaskDueGroup.Later;
        /// <summary>
        /// The five planning-status fields are filled by UpdatePlanningStatus. Their public getters
        /// fall back to the unknown-status brushes while a field is still null.
        /// </summary>
        private string? _planningStatusGlyph;
        private Brush? _planningStatusForeground;
        private Brush? _planningStatusBackground;
        private Brush? _planningStatusBorderBrush;
        private string? _planningStatusTooltip;
        private static int _constructed;
        private ThreadViewModel? _thread;
        /// <summary>
        /// Records the last HasEmails value that listeners were told about, so NoteLinkedEmails
        /// raises its notifications only when that value actually flips.
        /// </summary>
        private bool _emailsAnnounced;
        private bool _isAttachTarget;
        /// <summary>
        /// IsVisible is recomputed from _baseVisibility AND _passesAlertFilter. Both start true, so
        /// a new card shows until a filter hides it.
        /// </summary>
        private bool _baseVisibility = true;
        private bool _passesAlertFilter = true;
        private bool _isVisible = true;
        private string _currentSearchText = string.Empty;
        private Brush? _categoryBrush;
        private string? _categoryTooltip;
        private bool _isHighlighted;

        /// <summary>
        /// Construction order matters. Completion state has to be set before the title read-only
        /// flag can be worked out, and the final UpdatePlanningStatus call runs last so the badge
        /// reflects all three planning flags together.
        /// </summary>
        public TaskCardViewModel(OutlookTask task, bool isOutOfTime, IReadOnlyDictionary<string, Brush> categoryBrushes, bool completed = false, bool requiresConfirmation = false, bool isFullyScheduled = false)
        {
            // Interlocked keeps the shared counter exact even when cards are built on several
            // threads.
            System.Threading.Interlocked.Increment(ref _constructed);
            Source = task ?? throw new ArgumentNullException(nameof(task));
            // Only normal and checkpoint tasks get an editable title; email tasks stay read-only
            // through SetCompletionState.
            _titleIsEditable = task.Type == OutlookTaskType.Normal || task.Type == OutlookTaskType.Checkpoint;
            _title = task.Title ?? string.Empty;
            IsOutOfTime = isOutOfTime;
            TypeGlyph = ResolveTypeGlyph(task.Type, task.Recurring);
            // Clamps priority into the range 0 to 2. For example, 5 becomes 2 and -1 becomes 0.
            Priority = Math.Max(0, Math.Min(2, task.Priority));
            _priorityBrush = ResolvePriorityBrush(Priority);
            // A missing intensity counts as medium (1). Intensity is not clamped, so any value
            // other than 0 or 2 shows the medium tooltip and the gray brush.
            Intensity = task.Intensity ?? 1;
            _intensityBrush = ResolveIntensityBrush(Intensity);
            CategoryBrush = ResolveCategoryBrush(task.Category, categoryBrushes);
            // Dates before the year 1900 are treated as "no date" and stored as null; otherwise
            // only the date part is kept.
            _startDate = task.StartDate.Year >= 1900 ? task.StartDate.Date : null;
            _dueDate = task.DueDate.Year >= 1900 ? task.DueDate.Date : null;
            // Zero or negative estimates give an empty duration text, which GetDurationMinutes
            // reads as 0.
            _durationText = task.EstimatedMinutes > 0 ? task.EstimatedMinutes.ToString() : string.Empty;
            SetCompletionState(completed, task.DateCompleted);
            UpdateRequiresConfirmation(requiresConfirmation);
            UpdatePlanningStatus(isOutOfTime, requiresConfirmation, isFullyScheduled);
            // Seeds the announced flag with the current value so the first NoteLinkedEmails call
            // doesn't raise notifications for a state that hasn't changed.
            _emailsAnnounced = HasEmails;
        }

        public OutlookTask Source { get; }

        /// <summary>
        /// The task id as a property, so the new-mail badge can bind to it; OutlookTask.Id is a field.
        /// </summary>
        public string Id => Source.Id;

        /// <summary>
        /// True for incoming and outgoing email tasks; checkpoint and normal tasks are not email
        /// tasks.
        /// </summary>
        public bool IsEmailTask =>
            Source?.Type == OutlookTaskType.IncomingEmail
            || Source?.Type == OutlookTaskType.OutgoingEmail;

        public Visibility EmailActionsVisibility =>
            IsEmailTask ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The thread view model is built on first read and cached. A null result isn't cached, so
        /// a later read builds it once HasEmails turns true.
        /// </summary>
        public ThreadViewModel? Thread =>
            _thread ?? (_thread = HasEmails ? new ThreadViewModel(Source!) : null);

        /// <summary>
        /// An email task always has emails; any other task has them only when its Source reports
        /// linked emails.
        /// </summary>
        public bool HasEmails =>
            IsEmailTask || (Source?.HasLinkedEmails ?? false);

        public Visibility EmailsVisibility =>
            HasEmails ? Visibility.Visible : Visibility.Collapsed;

        public string EmailsMenuHeader =>
            IsEmailTask ? "Related Emails..." : "Linked Emails...";

        /// <summary>
        /// Call this when linked emails may have appeared or gone. It raises every email-related
        /// notification, but only when HasEmails differs from the value last announced.
        /// </summary>
        public void NoteLinkedEmails(OutlookTask task)
        {
            // A distinct task instance may carry a task key that Source lacks. A non-empty key
            // that differs is copied onto Source before HasEmails is read again.
            if (task != null && !ReferenceEquals(task, Source))
            {
                if (!string.IsNullOrEmpty(task.TaskKey)
                    && !string.Equals(Source!.TaskKey, task.TaskKey, StringComparison.Ordinal))
                {
                    Source!.TaskKey = task.TaskKey;
                }
            }

            var has = HasEmails;
            if (has == _emailsAnnounced)
                return;
            _emailsAnnounced = has;
            OnPropertyChanged(nameof(HasEmails));
            OnPropertyChanged(nameof(EmailsVisibility));
            OnPropertyChanged(nameof(EmailsMenuHeader));
            OnPropertyChanged(nameof(EmailsIconVisibility));
            OnPropertyChanged(nameof(EmailsIconTooltip));
        }

        public bool CanDuplicate => !IsEmailTask;

        public Visibility DuplicateVisibility =>
            CanDuplicate ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// A completed task or an email task can't accept an attachment.
        /// </summary>
        public bool CanReceiveAttachment => !IsEmailTask && !IsCompleted;

        public bool IsAttachTarget
        {
            get => _isAttachTarget;
            set
            {
                if (_isAttachTarget == value)
                    return;
                _isAttachTarget = value;
                OnPropertyChanged(nameof(IsAttachTarget));
            }
        }

        /// <summary>
        /// Changing this flag notifies its tooltip and recomputes the planning badge using the
        /// other two stored flags.
        /// </summary>
        public bool IsOutOfTime
        {
            get => _isOutOfTime;
            private set
            {
                if (_isOutOfTime == value)
                    return;
                _isOutOfTime = value;
                OnPropertyChanged(nameof(IsOutOfTime));
                OnPropertyChanged(nameof(OutOfTimeTooltip));
                UpdatePlanningStatus(value, _requiresConfirmation, _isFullyScheduled);
            }
        }

        public bool IsTitleReadOnly
        {
            get => _isTitleReadOnly;
            private set
            {
                if (_isTitleReadOnly == value)
                    return;
                _isTitleReadOnly = value;
                OnPropertyChanged(nameof(IsTitleReadOnly));
                OnPropertyChanged(nameof(TitleEditVisibility));
            }
        }

        public bool IsTitleEditing
        {
            get => _isTitleEditing;
            set
            {
                if (_isTitleEditing == value)
                    return;

                _isTitleEditing = value;
                OnPropertyChanged(nameof(IsTitleEditing));
                OnPropertyChanged(nameof(TitleDisplayVisibility));
                OnPropertyChanged(nameof(TitleEditVisibility));
            }
        }

        public Visibility TitleDisplayVisibility => IsTitleEditing ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// The title editor shows only while editing is on and the title is not read-only. Because
        /// of this, turning read-only on also notifies this property.
        /// </summary>
        public Visibility TitleEditVisibility => IsTitleReadOnly || !IsTitleEditing ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Completion hides most of the card's chips. For that reason this setter notifies every
        /// visibility that tests IsCompleted, plus IsOverdue.
        /// </summary>
        public bool IsCompleted
        {
            get => _isCompleted;
            private set
            {
                if (_isCompleted == value)
                    return;

                _isCompleted = value;
                OnPropertyChanged(nameof(IsCompleted));
                OnPropertyChanged(nameof(DueVisibility));
                OnPropertyChanged(nameof(DurationVisibility));
                OnPropertyChanged(nameof(DurationLabelVisibility));
                OnPropertyChanged(nameof(DurationEditorVisibility));
                OnPropertyChanged(nameof(IsOverdue));
                OnPropertyChanged(nameof(PriorityIntensityVisibility));
                OnPropertyChanged(nameof(PriorityIconVisibility));
                OnPropertyChanged(nameof(IntensityIconVisibility));
                OnPropertyChanged(nameof(EmailsIconVisibility));
                OnPropertyChanged(nameof(ContactsIconVisibility));
                OnPropertyChanged(nameof(TimerButtonVisibility));
            }
        }

        public Visibility PriorityIntensityVisibility => IsCompleted ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// The priority icon is hidden for medium priority (1) as well as for completed tasks, so
        /// only low and high priority show.
        /// </summary>
        public Visibility PriorityIconVisibility => IsCompleted || Priority == 1
            ? Visibility.Collapsed
            : Visibility.Visible;

        /// <summary>
        /// As with priority, medium intensity (1) shows no icon.
        /// </summary>
        public Visibility IntensityIconVisibility => IsCompleted || Intensity == 1
            ? Visibility.Collapsed
            : Visibility.Visible;

        public Visibility TimerButtonVisibility => IsCompleted ? Visibility.Collapsed : Visibility.Visible;

        public Visibility EmailsIconVisibility => IsCompleted || !HasEmails
            ? Visibility.Collapsed
            : Visibility.Visible;

        public string EmailsIconTooltip => IsEmailTask
            ? "Related emails - click to see the thread"
            : "Linked emails - click to see them";

        /// <summary>
        /// True when the task has at least one participant or at least one declared contact. Null
        /// lists count as empty.
        /// </summary>
        public bool HasContacts =>
            (Source?.Participants?.Count ?? 0) > 0 || (Source?.DeclaredContacts?.Count ?? 0) > 0;

        public Visibility ContactsIconVisibility => IsCompleted || !HasContacts
            ? Visibility.Collapsed
            : Visibility.Visible;

        /// <summary>
        /// Builds the list of names again on each read: participants first, then declared contacts.
        /// Duplicates are dropped without regard to case, so the first spelling seen is kept.
        /// </summary>
        public string ContactsIconTooltip
        {
            get
            {
                var names = new List<string>();
                foreach (var participant in Source?.Participants ?? Array.Empty<Contacts.ContactRef>())
                {
                    // A participant with a blank display name falls back to its key. Entries where
                    // both are blank are skipped.
                    var name = string.IsNullOrWhiteSpace(participant?.DisplayName)
                        ? participant?.Key
                        : participant!.DisplayName;
                    if (!string.IsNullOrWhiteSpace(name)
                        && !names.Contains(name!, StringComparer.OrdinalIgnoreCase))
                        names.Add(name!);
                }

                // declared contacts are shown by whatever the book knows
                // them as, or as written
                var snapshot = Planner.Singleton?.Contacts.Snapshot();
                foreach (var declared in Source?.DeclaredContacts ?? Array.Empty<string>())
                {
                    // Each declared contact is looked up in the planner's contact snapshot. When
                    // there is no planner, no snapshot or no match, the raw declared string is
                    // used.
                    var name = snapshot?.Find(declared)?.DisplayName ?? declared;
                    if (!string.IsNullOrWhiteSpace(name)
                        && !names.Contains(name, StringComparer.OrdinalIgnoreCase))
                        names.Add(name);
                }

                // An empty list produces the generic text. Otherwise names are comma-joined, for
                // example "With " + two names + " - click to see them".
                return names.Count == 0
                    ? "People on this task"
                    : "With " + string.Join(", ", names) + " - click to see them";
            }
        }

        /// <summary>
        /// Raises the three contact notifications without checking for a change. RefreshFrom calls
        /// it only when a contact list reference changed.
        /// </summary>
        public void NotifyContactsChanged()
        {
            OnPropertyChanged(nameof(HasContacts));
            OnPropertyChanged(nameof(ContactsIconVisibility));
            OnPropertyChanged(nameof(ContactsIconTooltip));
        }

        /// <summary>
        /// Computed once in the constructor from the task type and the recurrence flag.
        /// </summary>
        public string TypeGlyph { get; }

        /// <summary>
        /// Built from Source on every read, so it follows whatever RefreshFrom last copied in.
        /// </summary>
        public string TypeTooltip => ResolveTypeTooltip(Source.Type, Source.Recurring, Source.CreatedDate);

        public string PriorityGlyph => Priority switch
        {
            0 => "↓",
            2 => "!",
            _ => "●"
        };

        /// <summary>
        /// Holds the clamped value (0 to 2). UpdatePriorityDisplay is the only writer after
        /// construction.
        /// </summary>
        public int Priority { get; private set; }

        /// <summary>
        /// With the clamp in place, only priority 2 counts as high.
        /// </summary>
        private bool IsHighPriority => Priority >= 2;

        public string PriorityTooltip => Priority switch
        {
            0 => "Low importance",
            2 => "High importance",
            _ => "Medium importance"
        };

        public Brush PriorityBrush
        {
            get => _priorityBrush;
            private set
            {
                // Compares with Equals, so assigning the same shared brush again raises no
                // notification.
                if (!Equals(_priorityBrush, value))
                {
                    _priorityBrush = value;
                    OnPropertyChanged(nameof(PriorityBrush));
                }
            }
        }

        public string IntensityGlyph => IntensitySymbol;

        public int Intensity { get; private set; }

        public string IntensityTooltip => Intensity switch
        {
            0 => "Low intensity",
            2 => "High intensity",
            _ => "Medium intensity"
        };

        public Brush IntensityBrush
        {
            get => _intensityBrush;
            private set
            {
                if (!Equals(_intensityBrush, value))
                {
                    _intensityBrush = value;
                    OnPropertyChanged(nameof(IntensityBrush));
                }
            }
        }

        /// <summary>
        /// The setter also notifies the two border properties. RefreshFrom and UpdateCategory raise
        /// them again after calling it, so they refresh even when the brush is unchanged.
        /// </summary>
        public Brush? CategoryBrush
        {
            get => _categoryBrush;
            private set
            {
                if (!Equals(_categoryBrush, value))
                {
                    _categoryBrush = value;
                    OnPropertyChanged(nameof(CategoryBrush));
                    OnPropertyChanged(nameof(CategoryBorderBrush));
                    OnPropertyChanged(nameof(CategoryBorderThickness));
                }
            }
        }

        public Visibility CategoryVisibility => Visibility.Visible;

        /// <summary>
        /// A task with no category gets a visible outline in the fallback brush; a categorized card
        /// gets a transparent, zero-width border (see CategoryBorderThickness).
        /// </summary>
        public Brush? CategoryBorderBrush => string.IsNullOrWhiteSpace(Source?.Category)
            ? AgendaWindow.FallbackCategoryBrush
            : Brushes.Transparent;

        public Thickness CategoryBorderThickness => string.IsNullOrWhiteSpace(Source?.Category)
            ? new Thickness(1)
            : new Thickness(0);

        /// <summary>
        /// Built lazily from Source.Category and cached until InvalidateCategoryTooltip clears it.
        /// </summary>
        public string? CategoryTooltip => _categoryTooltip ?? (_categoryTooltip = BuildCategoryTooltip(Source.Category));

        /// <summary>
        /// Clears the cached tooltip and notifies, so the binding's next read rebuilds it from the
        /// current category.
        /// </summary>
        private void InvalidateCategoryTooltip()
        {
            _categoryTooltip = null;
            OnPropertyChanged(nameof(CategoryTooltip));
        }

        /// <summary>
        /// Changing the group also notifies its sort order and label, both of which
        /// TaskBoardViewModel derives from it.
        /// </summary>
        public TaskDueGroup DueGroup
        {
            get => _dueGroup;
            private set
            {
                if (_dueGroup == value)
                    return;

                _dueGroup = value;
                OnPropertyChanged(nameof(DueGroup));
                OnPropertyChanged(nameof(DueGroupOrder));
                OnPropertyChanged(nameof(DueGroupLabel));
            }
        }

        public int DueGroupOrder => TaskBoardViewModel.GetDueGroupOrder(DueGroup);

        public string DueGroupLabel => TaskBoardViewModel.FormatDueGroup(DueGroup);

        public string CompletedText
        {
            get => _completedText;
            private set
            {
                if (string.Equals(_completedText, value, StringComparison.Ordinal))
                    return;

                _completedText = value;
                OnPropertyChanged(nameof(CompletedText));
            }
        }

        public Visibility CompletedVisibility
        {
            get => _completedVisibility;
            private set
            {
                if (_completedVisibility == value)
                    return;

                _completedVisibility = value;
                OnPropertyChanged(nameof(CompletedVisibility));
            }
        }

        /// <summary>
        /// Ordinal comparison, so a change of case alone still counts as a change. A new title
        /// re-runs the alert filter with the stored mode and search text, because search matches
        /// against the title.
        /// </summary>
        public string Title
        {
            get => _title;
            set
            {
                if (!string.Equals(_title, value, StringComparison.Ordinal))
                {
                    _title = value;
                    OnPropertyChanged(nameof(Title));
                    ApplyAlertFilter(_currentAlertFilterMode);
                }
            }
        }

        /// <summary>
        /// Sets completion, the completed caption, its visibility and whether the title can be
        /// edited. The caption is empty unless the task is completed and a completion date is
        /// known.
        /// </summary>
        public void SetCompletionState(bool completed, DateTime? completedDate)
        {
            IsCompleted = completed;
            // The date pattern gives a short weekday, a two-digit day and a short month name, with
            // no year.
            CompletedText = completed && completedDate.HasValue
                ? $"Completed {completedDate.Value:ddd, dd MMM}"
                : string.Empty;
            CompletedVisibility = completed ? Visibility.Visible : Visibility.Collapsed;
            // The title becomes read-only when the task is completed or when its type doesn't
            // allow editing.
            IsTitleReadOnly = completed || !_titleIsEditable;

            if (completed)
            {
                // Completing a task ends any title edit in progress. Un-completing it doesn't
                // start one.
                IsTitleEditing = false;
            }
        }

        public void SetOutOfTimeState(bool isOutOfTime)
        {
            IsOutOfTime = isOutOfTime;
        }

        /// <summary>
        /// Keeps the current out-of-time and confirmation flags and replaces only the
        /// fully-scheduled flag.
        /// </summary>
        public void SetFullyScheduledState(bool isFullyScheduled)
        {
            UpdatePlanningStatus(_isOutOfTime, _requiresConfirmation, isFullyScheduled);
        }

        public void SetDueGroup(TaskDueGroup group)
        {
            DueGroup = group;
        }

        /// <summary>
        /// Start-date changes notify the chip text and the tooltip. They don't affect overdue or
        /// duration state.
        /// </summary>
        public DateTime? StartDate
        {
            get => _startDate;
            set
            {
                if (_startDate != value)
                {
                    _startDate = value;
                    OnPropertyChanged(nameof(StartDate));
                    OnPropertyChanged(nameof(HasStartDate));
                    OnPropertyChanged(nameof(DueLabelText));
                    OnPropertyChanged(nameof(DueTooltip));
                }
            }
        }

        public bool HasStartDate => _startDate.HasValue;

        /// <summary>
        /// The due date feeds the chip, the overdue flag, whether the duration counts as missing,
        /// and whether the planning badge shows, so every one of those is notified.
        /// </summary>
        public DateTime? DueDate
        {
            get => _dueDate;
            set
            {
                if (_dueDate != value)
                {
                    _dueDate = value;
                    OnPropertyChanged(nameof(DueDate));
                    OnPropertyChanged(nameof(HasDueDate));
                    OnPropertyChanged(nameof(DueLabelText));
                    OnPropertyChanged(nameof(DueTooltip));
                    OnPropertyChanged(nameof(IsOverdue));
                    OnPropertyChanged(nameof(DueLabelBrush));
                    OnPropertyChanged(nameof(IsDurationMissing));
                    OnPropertyChanged(nameof(DurationBrush));
                    OnPropertyChanged(nameof(DurationTooltip));
                    OnPropertyChanged(nameof(PlanningStatusVisibility));
                }
            }
        }

        public bool HasDueDate => _dueDate.HasValue;

        public Visibility DueVisibility => IsCompleted ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Recomputed from DateTime.Today on every read; RefreshForNewDay exists so bindings fetch
        /// it again once the date rolls over.
        /// </summary>
        public string DueLabelText =>
            TargetDateText.Chip(_startDate, _dueDate, DateTime.Today);

        public string DueTooltip
        {
            get
            {
                var due = HasDueDate ? FormatLongDate(_dueDate) : "None";
                var start = HasStartDate ? FormatLongDate(_startDate) : "None";
                return $"Target date: {due}\nStart: {start}";
            }
        }

        /// <summary>
        /// Overdue means strictly before today, so a task due today is not overdue. Completed tasks
        /// are never overdue.
        /// </summary>
        public bool IsOverdue => !IsCompleted && HasDueDate && _dueDate.Value < DateTime.Today;

        /// <summary>
        /// Raises only the properties that depend on today's date; nothing stored changes.
        /// </summary>
        internal void RefreshForNewDay()
        {
            OnPropertyChanged(nameof(DueLabelText));
            OnPropertyChanged(nameof(IsOverdue));
            OnPropertyChanged(nameof(DueLabelBrush));
        }

        private static SolidColorBrush CreateDefaultDueBrush()
        {
            var brush = new SolidColorBrush(Color.FromRgb(96, 96, 96));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Overdue cards show the due label in red; all others use the shared frozen default brush.
        /// </summary>
        public Brush DueLabelBrush => IsOverdue ? Brushes.Red : DefaultDueBrush;

        /// <summary>
        /// Out of time takes precedence over needs confirmation. Null means neither flag is set, so
        /// no tooltip shows.
        /// </summary>
        public string? OutOfTimeTooltip
        {
            get
            {
                if (IsOutOfTime)
                {
                    // Negative shortfalls are clamped to 0. A shortfall of 45 gives "(45 mins
                    // remaining)", while 0 drops the count from the message.
                    var minutes = Math.Max(0, Source?.MinutesNotScheduled ?? 0);
                    return minutes > 0
                        ? $"Not enough time scheduled ({minutes} mins remaining)."
                        : "Not enough time scheduled.";
                }

                if (RequiresConfirmation)
                {
                    return "Needs confirmation as due to start soon - check the time needed and due date are correct";
                }

                return null;
            }
        }

        public Visibility DurationVisibility => IsCompleted ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Duration text drives the label, tooltip, missing flag, brush, card background and badge
        /// visibility, so all of them are notified on change.
        /// </summary>
        public string DurationText
        {
            get => _durationText;
            set
            {
                if (!string.Equals(_durationText, value, StringComparison.Ordinal))
                {
                    _durationText = value;
                    OnPropertyChanged(nameof(DurationText));
                    OnPropertyChanged(nameof(DurationLabel));
                    OnPropertyChanged(nameof(DurationTooltip));
                    OnPropertyChanged(nameof(IsDurationMissing));
                    OnPropertyChanged(nameof(DurationBrush));
                    OnPropertyChanged(nameof(CardBackgroundBrush));
                    OnPropertyChanged(nameof(PlanningStatusVisibility));
                }
            }
        }

        public bool IsDurationEditing
        {
            get => _isDurationEditing;
            set
            {
                if (_isDurationEditing != value)
                {
                    _isDurationEditing = value;
                    OnPropertyChanged(nameof(IsDurationEditing));
                    OnPropertyChanged(nameof(DurationLabelVisibility));
                    OnPropertyChanged(nameof(DurationEditorVisibility));
                }
            }
        }

        public string DurationLabel => FormatDurationLabel(DurationText);

        /// <summary>
        /// The duration counts as missing only when a due date exists and the text parses to 0
        /// minutes. Without a due date, a blank duration is not flagged.
        /// </summary>
        public bool IsDurationMissing => HasDueDate && GetDurationMinutes(DurationText) == 0;

        /// <summary>
        /// A missing duration is highlighted in amber unless the task already needs confirmation;
        /// in that case it uses plain control text so that the confirmation badge stands out.
        /// </summary>
        public Brush DurationBrush
        {
            get
            {
                if (IsDurationMissing)
                {
                    return RequiresConfirmation
                        ? SystemColors.ControlTextBrush
                        : GetButtonAmberHighlightBrush();
                }

                return DefaultDueBrush;
            }
        }

        public Brush CardBackgroundBrush => Brushes.White;

        public string DurationTooltip
        {
            get
            {
                var label = DurationLabel;
                // Tests the minutes directly instead of the label, because a zero or unparseable
                // duration gets a label of "- mins".
                if (GetDurationMinutes(DurationText) == 0)
                {
                    return "Time will not be planned for this task as it has no time needed set.";
                }

                return $"Time needed: {label}";
            }
        }

        public Visibility DurationLabelVisibility => IsCompleted || IsDurationEditing
            ? Visibility.Collapsed
            : Visibility.Visible;

        public Visibility DurationEditorVisibility => IsCompleted || !IsDurationEditing
            ? Visibility.Collapsed
            : Visibility.Visible;

        /// <summary>
        /// Changing this flag notifies everything that reads it, then recomputes the planning badge
        /// with the new value and the other two stored flags.
        /// </summary>
        public bool RequiresConfirmation
        {
            get => _requiresConfirmation;
            private set
            {
                if (_requiresConfirmation == value)
                    return;

                _requiresConfirmation = value;
                OnPropertyChanged(nameof(RequiresConfirmation));
                OnPropertyChanged(nameof(ConfirmMenuVisibility));
                OnPropertyChanged(nameof(OutOfTimeTooltip));
                OnPropertyChanged(nameof(DurationBrush));
                OnPropertyChanged(nameof(CardBackgroundBrush));
                UpdatePlanningStatus(_isOutOfTime, value, _isFullyScheduled);
            }
        }

        public void UpdateRequiresConfirmation(bool requiresConfirmation)
        {
            RequiresConfirmation = requiresConfirmation;
        }

        public string? PlanningStatusGlyph => _planningStatusGlyph;

        /// <summary>
        /// Before UpdatePlanningStatus first runs, these getters fall back to white text on the
        /// unknown-status brushes.
        /// </summary>
        public Brush PlanningStatusForeground => _planningStatusForeground ?? Brushes.White;

        public Brush PlanningStatusBackground => _planningStatusBackground ?? PlanningStatusUnknownBackgroundBrush;

        public Brush PlanningStatusBorderBrush => _planningStatusBorderBrush ?? PlanningStatusUnknownBorderBrush;

        public string? PlanningStatusTooltip => _planningStatusTooltip;

        /// <summary>
        /// The badge shows only for tasks that are not completed, have a due date and have a
        /// positive duration.
        /// </summary>
        public Visibility PlanningStatusVisibility => ShouldShowPlanningStatus()
            ? Visibility.Visible
            : Visibility.Collapsed;

        /// <summary>
        /// Brings the card in line with a newer copy of the task. Fields are copied into the
        /// existing Source instance, which stays the same object. After that, the bound properties
        /// are set through their setters, so only real changes raise notifications. A null task is
        /// ignored.
        /// </summary>
        public void RefreshFrom(
            OutlookTask task,
            IReadOnlyDictionary<string, Brush> categoryBrushes,
            bool isOutOfTime,
            bool requiresConfirmation,
            bool isFullyScheduled)
        {
            if (task == null)
                return;

            Source.Id = task.Id;
            Source.StartDate = task.StartDate;
            Source.DueDate = task.DueDate;
            Source.EstimatedMinutes = task.EstimatedMinutes;
            Source.Priority = task.Priority;
            Source.Intensity = task.Intensity;
            Source.Status = task.Status;
            Source.Title = task.Title ?? string.Empty;
            Source.Category = task.Category ?? string.Empty;
            Source.ReminderTime = task.ReminderTime;
            Source.CreatedDate = task.CreatedDate;
            Source.Type = task.Type;
            Source.Private = task.Private;
            Source.MinutesNotScheduled = task.MinutesNotScheduled;
            Source.ScheduledDuringRun = task.ScheduledDuringRun;
            Source.Overdue = task.Overdue;
            Source.TaskSetId = task.TaskSetId;
            Source.AccountEntryId = task.AccountEntryId;
            Source.SenderName = task.SenderName;
            Source.DateCompleted = task.DateCompleted;
            Source.LastModified = task.LastModified;
            Source.Recurring = task.Recurring;
            Source.Pressure = task.Pressure;
            Source.RecordedMinutes = task.RecordedMinutes;
            Source.RecordedOn = task.RecordedOn;
            // The contact-list references are compared before they are overwritten, since the
            // assignment would make them equal. A new list instance counts as a change even when
            // its contents match.
            var contactsChanged = !ReferenceEquals(Source.Participants, task.Participants)
                || !ReferenceEquals(Source.DeclaredContacts, task.DeclaredContacts);
            Source.Participants = task.Participants ?? Array.Empty<Contacts.ContactRef>();
            Source.DeclaredContacts = task.DeclaredContacts ?? Array.Empty<string>();
            if (contactsChanged)
                NotifyContactsChanged();
            // Passes the incoming task so its task key can be picked up before HasEmails is
            // re-checked.
            NoteLinkedEmails(task);

            // Setting Title also re-runs the alert filter, so visibility follows the new title for
            // the current search.
            Title = task.Title ?? string.Empty;
            StartDate = AgendaWindow.NormalizeOutlookDate(task.StartDate);
            DueDate = AgendaWindow.NormalizeOutlookDate(task.DueDate);
            DurationText = task.EstimatedMinutes > 0 ? task.EstimatedMinutes.ToString() : string.Empty;
            // Applies the same 0-to-2 clamp and the same intensity default of 1 that the
            // constructor uses.
            UpdatePriorityDisplay(Math.Max(0, Math.Min(2, task.Priority)));
            UpdateIntensityDisplay(task.Intensity ?? 1);
            InvalidateCategoryTooltip();
            // Reads Source.Category, which was set above to an empty string in place of null.
            CategoryBrush = ResolveCategoryBrush(Source.Category, categoryBrushes);
            OnPropertyChanged(nameof(CategoryVisibility));
            OnPropertyChanged(nameof(CategoryBorderBrush));
            OnPropertyChanged(nameof(CategoryBorderThickness));

            // Status value 2 is what this class treats as completed, both here and in Reflects.
            var completed = task.Status == 2;
            SetCompletionState(completed, task.DateCompleted);
            // The fully-scheduled flag is set first. The out-of-time and confirmation setters then
            // each recompute the badge with it already in place.
            SetFullyScheduledState(isFullyScheduled);
            SetOutOfTimeState(isOutOfTime);
            UpdateRequiresConfirmation(requiresConfirmation);

            // A refresh always ends any title or duration editing, so the editors close and show
            // the refreshed values.
            IsTitleEditing = false;
            IsDurationEditing = false;
        }

        /// <summary>
        /// Reports whether the card already shows what the task would produce: title, dates,
        /// duration text, clamped priority, intensity, completion, status and category (compared
        /// without regard to case). A null task counts as reflected.
        /// </summary>
        public bool Reflects(OutlookTask task)
        {
            if (task == null)
                return true;

            if (!string.Equals(Title, task.Title ?? string.Empty, StringComparison.Ordinal))
                return false;

            if (StartDate != AgendaWindow.NormalizeOutlookDate(task.StartDate))
                return false;

            if (DueDate != AgendaWindow.NormalizeOutlookDate(task.DueDate))
                return false;

            // Builds the duration text the same way the constructor and RefreshFrom do, so "0" and
            // an empty string never cause a false mismatch.
            var duration = task.EstimatedMinutes > 0 ? task.EstimatedMinutes.ToString() : string.Empty;
            if (!string.Equals(DurationText, duration, StringComparison.Ordinal))
                return false;

            if (Priority != Math.Max(0, Math.Min(2, task.Priority)))
                return false;

            if (Intensity != (task.Intensity ?? 1))
                return false;

            if (IsCompleted != (task.Status == 2))
                return false;

            if (Source.Status != task.Status)
                return false;

            if (!string.Equals(Source.Category ?? string.Empty, task.Category ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }

        /// <summary>
        /// Resolves the application resource named "ButtonAmberHighlight" once. A Brush resource is
        /// used as is; a Color resource is wrapped in a frozen brush; anything else falls back to
        /// the control-text brush. The result is cached statically even when it is the fallback, so
        /// a resource added later isn't seen.
        /// </summary>
        private static Brush GetButtonAmberHighlightBrush()
        {
            if (_buttonAmberHighlightBrush != null)
            {
                return _buttonAmberHighlightBrush;
            }

            Brush brush = SystemColors.ControlTextBrush;
            // With no running Application this yields null, which takes the fallback path.
            var resource = Application.Current?.TryFindResource("ButtonAmberHighlight");
            if (resource is Brush shared)
            {
                brush = shared;
            }
            else if (resource is Color color)
            {
                var solid = new SolidColorBrush(color);
                if (solid.CanFreeze)
                {
                    solid.Freeze();
                }

                brush = solid;
            }

            _buttonAmberHighlightBrush = brush;
            return _buttonAmberHighlightBrush;
        }

        public Visibility ConfirmMenuVisibility => RequiresConfirmation ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The setter is private. Visibility changes only through UpdateEffectiveVisibility.
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible;
            private set
            {
                if (_isVisible != value)
                {
                    _isVisible = value;
                    OnPropertyChanged(nameof(IsVisible));
                    OnPropertyChanged(nameof(CardVisibility));
                }
            }
        }

        public Visibility CardVisibility => IsVisible ? Visibility.Visible : Visibility.Collapsed;

        public bool IsHighlighted
        {
            get => _isHighlighted;
            set
            {
                if (_isHighlighted != value)
                {
                    _isHighlighted = value;
                    OnPropertyChanged(nameof(IsHighlighted));
                }
            }
        }

        /// <summary>
        /// Both branches recompute the effective visibility, so a call with an unchanged value
        /// still re-applies the current alert-filter result.
        /// </summary>
        public void SetBaseVisibility(bool isVisible)
        {
            if (_baseVisibility != isVisible)
            {
                _baseVisibility = isVisible;
                UpdateEffectiveVisibility();
            }
            else
            {
                UpdateEffectiveVisibility();
            }
        }

        /// <summary>
        /// Lets AlertsOnly mode also show cards that are missing a duration; ApplyAlertFilter reads
        /// it.
        /// </summary>
        private bool _forceVisibleInAlerts;
        /// <summary>
        /// Remembered so that title changes and override changes can re-run the filter without the
        /// caller passing the mode again.
        /// </summary>
        private AlertFilterMode _currentAlertFilterMode;

        /// <summary>
        /// A change re-applies the filter with the remembered mode and search text. An unchanged
        /// value does nothing.
        /// </summary>
        public void SetAlertVisibilityOverride(bool forceVisible)
        {
            if (_forceVisibleInAlerts == forceVisible)
                return;

            _forceVisibleInAlerts = forceVisible;
            ApplyAlertFilter(_currentAlertFilterMode);
        }

        /// <summary>
        /// A null search text keeps the previously stored search, while an empty string clears it.
        /// A search miss hides the card whatever the mode is. Otherwise the mode decides, for
        /// example HighPriorityOrDueToday passes priority 2 or a due date of today.
        /// </summary>
        public void ApplyAlertFilter(AlertFilterMode mode, string? searchText = null)
        {
            _currentAlertFilterMode = mode;
            
            if (searchText != null)
            {
                _currentSearchText = searchText;
            }

            // First, check against search filter
            if (!MatchesSearch(_currentSearchText))
            {
                // Search failure skips the mode test entirely; the card stays hidden until the
                // search changes.
                _passesAlertFilter = false;
                UpdateEffectiveVisibility();
                return;
            }

            // Then, apply visual alert filter
            var passes = mode switch
            {
                AlertFilterMode.EmailsOlderThan14Days => IsEmailOlderThan(TimeSpan.FromDays(14)),
                AlertFilterMode.EmailsOlderThan7Days => IsEmailOlderThan(TimeSpan.FromDays(7)),
                AlertFilterMode.HighPriorityOrDueToday => IsHighPriority || IsDueOn(DateTime.Today),
                AlertFilterMode.AlertsOnly => IsOutOfTime || RequiresConfirmation,
                AlertFilterMode.AmberOnly => RequiresConfirmation,
                AlertFilterMode.RedOnly => IsOutOfTime,
                _ => true // AlertFilterMode.All
            };

            // The override only widens AlertsOnly. For example, a card with a due date, no
            // duration and no alert flags passes only while the override is on.
            if (!passes && mode == AlertFilterMode.AlertsOnly && _forceVisibleInAlerts && IsDurationMissing)
            {
                passes = true;
            }

            _passesAlertFilter = passes;
            UpdateEffectiveVisibility();
        }

        /// <summary>
        /// A card shows only when the board's base visibility and the filter result are both true.
        /// </summary>
        private void UpdateEffectiveVisibility()
        {
            var isVisible = _baseVisibility && _passesAlertFilter;
            IsVisible = isVisible;
        }

        /// <summary>
        /// Blank search text matches every card. Otherwise the text is found as a case-insensitive
        /// substring of the title or of the sender name.
        /// </summary>
        private bool MatchesSearch(string? searchText)
        {
            if (string.IsNullOrWhiteSpace(searchText))
                return true;

            // Search in title
            if (!string.IsNullOrEmpty(Title) &&
                Title.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // Search in email sender for email tasks
            if (!string.IsNullOrEmpty(Source?.SenderName) &&
                Source.SenderName.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            return false;
        }

        private bool IsDueOn(DateTime date)
        {
            // Falls back to normalizing Source.DueDate when the card has no due date of its own.
            var dueNormalized = DueDate ?? AgendaWindow.NormalizeOutlookDate(Source?.DueDate);
            if (!dueNormalized.HasValue)
                return false;

            return dueNormalized.Value.Date == date.Date;
        }

        /// <summary>
        /// Only email tasks can match. The created date is compared by day, and a date at exactly
        /// the cutoff passes: with 7 days, an email created 7 days before today counts as older.
        /// </summary>
        private bool IsEmailOlderThan(TimeSpan age)
        {
            if (!IsEmailTask)
                return false;

            var createdNormalized = AgendaWindow.NormalizeOutlookDate(Source?.CreatedDate);
            if (!createdNormalized.HasValue)
                return false;

            return createdNormalized.Value.Date <= DateTime.Today.Subtract(age);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is given; every call
        /// in this class passes one explicitly.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Expects an already clamped value; RefreshFrom clamps before calling. Priority itself
        /// raises no notification, so the derived glyph, tooltip and icon visibility are raised
        /// here.
        /// </summary>
        public void UpdatePriorityDisplay(int priority)
        {
            // Priority raises no change notification of its own.
            Priority = priority;
            PriorityBrush = ResolvePriorityBrush(priority);
            OnPropertyChanged(nameof(PriorityTooltip));
            OnPropertyChanged(nameof(PriorityGlyph));
            OnPropertyChanged(nameof(PriorityIconVisibility));
        }

        /// <summary>
        /// Unlike priority, intensity is stored as given, with no clamp.
        /// </summary>
        public void UpdateIntensityDisplay(int intensity)
        {
            Intensity = intensity;
            IntensityBrush = ResolveIntensityBrush(intensity);
            OnPropertyChanged(nameof(IntensityTooltip));
            OnPropertyChanged(nameof(IntensityIconVisibility));
        }

        /// <summary>
        /// Clears all three flags through their normal paths so each raises its notifications. The
        /// final call then settles the badge on the unknown status.
        /// </summary>
        public void MarkPlanningStatusUnknown()
        {
            SetFullyScheduledState(false);
            UpdateRequiresConfirmation(false);
            SetOutOfTimeState(false);
            UpdatePlanningStatus(false, false, false);
        }

        /// <summary>
        /// Picks the badge's glyph, tooltip and three brushes for the winning status, then writes
        /// each field and raises its notification only when the value actually changed.
        /// </summary>
        private void UpdatePlanningStatus(bool isOutOfTime, bool requiresConfirmation, bool isFullyScheduled)
        {
            var status = DeterminePlanningStatus(isOutOfTime, requiresConfirmation, isFullyScheduled);
            string glyph;
            string tooltip;
            Brush foreground;
            Brush background;
            Brush borderBrush;

            switch (status)
            {
                case PlanningStatus.RequiresConfirmation:
                    glyph = PlanningStatusCalendarGlyph;
                    tooltip = "Needs confirmation";
                    foreground = PlanningStatusAmberForegroundBrush;
                    background = PlanningStatusAmberBackgroundBrush;
                    borderBrush = PlanningStatusAmberBorderBrush;
                    break;
                case PlanningStatus.NotEnoughTime:
                    glyph = PlanningStatusClockGlyph;
                    tooltip = "Enough time could not be found";
                    foreground = Brushes.Black;
                    background = PlanningStatusErrorBackgroundBrush;
                    borderBrush = PlanningStatusErrorBorderBrush;
                    break;
                case PlanningStatus.FullyScheduled:
                    glyph = PlanningStatusCalendarGlyph;
                    tooltip = "Enough time currently available";
                    foreground = Brushes.White;
                    background = PlanningStatusCalendarBackgroundBrush;
                    borderBrush = PlanningStatusCalendarBorderBrush;
                    break;
                default:
                    glyph = PlanningStatusUnknownGlyph;
                    tooltip = "Planning status unknown";
                    foreground = Brushes.White;
                    background = PlanningStatusUnknownBackgroundBrush;
                    borderBrush = PlanningStatusUnknownBorderBrush;
                    break;
            }

            // Compared per field because several statuses share parts; confirmation and
            // fully-scheduled share a glyph, so moving between them notifies only the changed
            // brushes and tooltip.
            if (!string.Equals(_planningStatusGlyph, glyph, StringComparison.Ordinal))
            {
                _planningStatusGlyph = glyph;
                OnPropertyChanged(nameof(PlanningStatusGlyph));
            }

            if (!Equals(_planningStatusForeground, foreground))
            {
                _planningStatusForeground = foreground;
                OnPropertyChanged(nameof(PlanningStatusForeground));
            }

            if (!Equals(_planningStatusBackground, background))
            {
                _planningStatusBackground = background;
                OnPropertyChanged(nameof(PlanningStatusBackground));
            }

            if (!Equals(_planningStatusBorderBrush, borderBrush))
            {
                _planningStatusBorderBrush = borderBrush;
                OnPropertyChanged(nameof(PlanningStatusBorderBrush));
            }

            if (!string.Equals(_planningStatusTooltip, tooltip, StringComparison.Ordinal))
            {
                _planningStatusTooltip = tooltip;
                OnPropertyChanged(nameof(PlanningStatusTooltip));
            }
        }

        /// <summary>
        /// Records the three flags in the backing fields before choosing. This keeps them equal to
        /// the inputs of the last status computed; writing the fields directly raises no property
        /// notifications.
        /// </summary>
        private PlanningStatus DeterminePlanningStatus(bool isOutOfTime, bool requiresConfirmation, bool isFullyScheduled)
        {
            _requiresConfirmation = requiresConfirmation;
            _isOutOfTime = isOutOfTime;
            _isFullyScheduled = isFullyScheduled;

            // Precedence is confirmation, then out of time, then fully scheduled. For example, a
            // task that is both out of time and unconfirmed shows the amber confirmation badge.
            if (requiresConfirmation)
                return PlanningStatus.RequiresConfirmation;

            if (isOutOfTime)
                return PlanningStatus.NotEnoughTime;

            if (isFullyScheduled)
                return PlanningStatus.FullyScheduled;

            return PlanningStatus.Unknown;
        }

        /// <summary>
        /// Matches the conditions under which planning applies: not completed, a due date present
        /// and a positive duration.
        /// </summary>
        private bool ShouldShowPlanningStatus()
        {
            if (IsCompleted)
                return false;

            if (!HasDueDate)
                return false;

            return GetDurationMinutes(DurationText) > 0;
        }

        /// <summary>
        /// A null date gives an empty string. Callers check for a value first and show "None"
        /// instead.
        /// </summary>
        private static string FormatLongDate(DateTime? date)
        {
            return date?.ToString("ddd, dd MMM") ?? string.Empty;
        }

        /// <summary>
        /// Splits minutes into hours and leftover minutes with singular and plural units. For
        /// example, 90 gives "1 hr 30 mins", 60 gives "1 hr", 1 gives "1 min", and zero or
        /// unparseable text gives "- mins".
        /// </summary>
        private static string FormatDurationLabel(string? durationText)
        {
            var minutes = GetDurationMinutes(durationText);
            if (minutes <= 0)
                return "- mins";

            var hours = minutes / 60;
            var remainingMinutes = minutes % 60;
            var parts = new List<string>();

            if (hours > 0)
                parts.Add($"{hours} {(hours == 1 ? "hr" : "hrs")}");
            if (remainingMinutes > 0)
                parts.Add($"{remainingMinutes} {(remainingMinutes == 1 ? "min" : "mins")}");

            if (parts.Count == 0)
                parts.Add("0 mins");

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Blank, non-numeric or out-of-range text gives 0, and negative numbers are clamped to 0.
        /// For example, "-5" and "abc" both give 0, while "45" gives 45.
        /// </summary>
        private static int GetDurationMinutes(string? durationText)
        {
            if (string.IsNullOrWhiteSpace(durationText))
                return 0;

            return int.TryParse(durationText, out var minutes)
                ? Math.Max(0, minutes)
                : 0;
        }

        internal static string ResolveTypeGlyph(OutlookTaskType type, bool isRecurring)
        {
            // The recurrence flag wins over the type, so a recurring email task shows the
            // recurring glyph.
            if (isRecurring)
                return char.ConvertFromUtf32(0xE117); // recurring

            return type switch
            {
                OutlookTaskType.OutgoingEmail => char.ConvertFromUtf32(0xE724), // sent email
                OutlookTaskType.IncomingEmail => char.ConvertFromUtf32(0xE715), // received email
                _ => char.ConvertFromUtf32(0xF0E4) // normal or checkpoint
            };
        }

        /// <summary>
        /// Starts from the type's name. Email types with a real creation date add the direction and
        /// a short date and time in the current culture, and recurring tasks add a suffix. Both can
        /// apply together.
        /// </summary>
        internal static string ResolveTypeTooltip(OutlookTaskType type, bool isRecurring, DateTime createdDate)
        {
            var baseText = type switch
            {
                OutlookTaskType.IncomingEmail => "Received email",
                OutlookTaskType.OutgoingEmail => "Sent email",
                OutlookTaskType.Checkpoint => "Checkpoint task",
                _ => "Task"
            };

            // Here the year test is strictly greater than 1900, unlike the constructor's date
            // check, which uses 1900 or later.
            if ((type == OutlookTaskType.IncomingEmail || type == OutlookTaskType.OutgoingEmail) && createdDate.Year > 1900)
            {
                var direction = type == OutlookTaskType.IncomingEmail ? "Received" : "Sent";
                baseText = $"{baseText} ({direction} {createdDate.ToString("g", CultureInfo.CurrentCulture)})";
            }

            if (isRecurring)
            {
                baseText += " (recurring)";
            }

            return baseText;
        }

        /// <summary>
        /// High priority is red, low is royal blue, and any other value is gray.
        /// </summary>
        private static Brush ResolvePriorityBrush(int priority)
        {
            return priority switch
            {
                2 => Brushes.Red,
                0 => Brushes.RoyalBlue,
                _ => Brushes.Gray
            };
        }

        private static Brush ResolveIntensityBrush(int intensity)
        {
            return intensity switch
            {
                2 => Brushes.Red,
                0 => Brushes.SteelBlue,
                _ => Brushes.Gray
            };
        }

        /// <summary>
        /// Takes the first category part that has a brush in the map; the map's own comparer
        /// decides case. Blank categories, a null map and categories with no match all get the
        /// shared "none" brush from AgendaWindow's cache. For example, with "Work; Home" and only
        /// "Home" mapped, the result is Home's brush.
        /// </summary>
        public static Brush ResolveCategoryBrush(string? category, IReadOnlyDictionary<string, Brush>? categoryBrushes)
        {
            if (string.IsNullOrWhiteSpace(category))
            {
                return AgendaWindow.CategoryBrushCache[OlCategoryColor.olCategoryColorNone]!;
            }

            if (categoryBrushes == null)
            {
                return AgendaWindow.CategoryBrushCache[OlCategoryColor.olCategoryColorNone]!;
            }

            // Both semicolons and commas separate categories, and each part is trimmed before the
            // lookup.
            var parts = category.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var rawPart in parts)
            {
                var trimmed = rawPart.Trim();
                if (categoryBrushes.TryGetValue(trimmed, out var match))
                {
                    return match;
                }
            }

            return AgendaWindow.CategoryBrushCache[OlCategoryColor.olCategoryColorNone]!;
        }

        /// <summary>
        /// Normalizes a category string into a comma-separated list. For example, "a;;b ,c" gives
        /// "a, b, c", and " ; " gives "(no category)" because every part trims to empty.
        /// </summary>
        private static string? BuildCategoryTooltip(string? category)
        {
            if (string.IsNullOrWhiteSpace(category))
            {
                return "(no category)";
            }

            var parts = category.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => !string.IsNullOrEmpty(part))
                .ToList();

            if (parts.Count == 0)
            {
                return "(no category)";
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Writes the category into Source first, because the tooltip, the brush and both border
        /// properties all read it from there.
        /// </summary>
        public void UpdateCategory(string? category, IReadOnlyDictionary<string, Brush>? categoryBrushes)
        {
            Source.Category = category ?? string.Empty;
            InvalidateCategoryTooltip();
            CategoryBrush = ResolveCategoryBrush(Source.Category, categoryBrushes);
            OnPropertyChanged(nameof(CategoryVisibility));
            OnPropertyChanged(nameof(CategoryBorderBrush));
            OnPropertyChanged(nameof(CategoryBorderThickness));
        }

        /// <summary>
        /// Frozen brushes can't be modified afterwards and can be shared between threads, which
        /// allows the static per-status brushes above.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
