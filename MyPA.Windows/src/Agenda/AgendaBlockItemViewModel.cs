/*
 * Backs one agenda card in a WPF view, built either from a task plus the minutes it was given in a
 * block, or from an appointment, and exposes everything the card's bindings read. Most display
 * text, brushes and visibility flags are fixed in the constructors, while people, link and
 * attachment previews and the mail thread are resolved lazily on first read and cached. Completion
 * is a round trip: OpenCompletion seeds the sheet state, BuildCompletionRequest snapshots it,
 * TakeCompletionResult writes answers back and CloseCompletion hides the overlay. Outside callers
 * drive the changing state through the Update and Refresh methods, which raise PropertyChanged for
 * each dependent property.
 */
using MyPA.Contacts;
using MyPA.Tasks;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace MyPA.Agenda;

/// <summary>
/// Presents a task or an appointment scheduled in an agenda block as a card, with
/// its presentation-only state, the parent block, formatted descriptor text, and the
/// state of the completion sheet.
/// </summary>
internal sealed class AgendaBlockItemViewModel : INotifyPropertyChanged
{
    private readonly AgendaBlockViewModel _block;
    private readonly OutlookTask _task;
    private readonly bool _isCheckpointTask;
    private readonly OutlookAppointment _appointment;
    /// <summary>
    /// Clamped to zero or more by the task constructor and left at zero for appointments; zero
    /// turns off DurationText and IsPartial, and feeds zero into the completion defaults.
    /// </summary>
    private readonly int _scheduledMinutes;
    private readonly bool _useSimpleDisplay;
    private readonly Brush _categoryBrush;
    private readonly string _categoryTooltip;
    /// <summary>
    /// When set, the card collapses through ItemVisibility and the other visibility properties. It
    /// is set for hidden checkpoint steps, for tasks in blocks whose appointment carries a hiding
    /// marker, and for appointments the display helper says to hide.
    /// </summary>
    private readonly bool _hideFromCards;
    private readonly string _sourceCategory;
    private readonly bool _highlightAsBuffer;
    private readonly bool _highlightAsCommute;
    private bool _isActiveWork;
    private bool _isCompletionOpen;
    /// <summary>
    /// The completion fields below are only filled for tasks, by OpenCompletion, and edited by
    /// TakeCompletionResult. They survive CloseCompletion until the next OpenCompletion overwrites
    /// them.
    /// </summary>
    private CardCompletionStatus _completionStatus;
    private int _completionTimeLeftMinutes;
    private int _completionMinutesWorked;
    private int _completionMinutesSpent;
    private int _completionSuggestedSpent; // the suggested spent time
    private bool _completionWasMeasured; // whether the work was measured, or estimated from clock time
    private ContinuationPreference _completionContinuation;
    private bool _canContinueLaterToday;
    private bool _isHighlighted;

    private static readonly Brush BufferCardBrush = CreateFrozenBrush(255, 213, 173);

    private static readonly Brush CommuteCardBrush = CreateFrozenBrush(255, 244, 163);

    // The task is done for the day.
    private static readonly Brush CompletedTaskBrush = CreateFrozenBrush(224, 224, 224);

    // Used when the card sets no due date colour of its own, as for appointments.
    private static readonly Brush DefaultDueBrush = PickerField.Freeze(new SolidColorBrush(Color.FromRgb(102, 102, 102)));

    /// <summary>
    /// The appointment constructor never assigns this, so appointment cards keep the default brush;
    /// the task constructor replaces it based on the due date.
    /// </summary>
    public Brush DueBrush { get; } = DefaultDueBrush;
    private static readonly IReadOnlyList<AgendaTaskHyperlinkViewModel> NoHyperlinks =
        Array.Empty<AgendaTaskHyperlinkViewModel>();
    private static readonly IReadOnlyList<AgendaTaskAttachmentViewModel> NoAttachments =
        Array.Empty<AgendaTaskAttachmentViewModel>();
    private IReadOnlyList<AgendaTaskHyperlinkViewModel> _hyperlinkPreviews = NoHyperlinks;
    private IReadOnlyList<AgendaTaskAttachmentViewModel> _attachmentPreviews = NoAttachments;
    /// <summary>
    /// Set on the first preview read, before any loading starts, so a card asks for its previews at
    /// most once even if the load never produces them.
    /// </summary>
    private bool _previewsRequested;
    private IReadOnlyList<MyPA.Contacts.ContactChipViewModel> _peopleChips;
    /// <summary>
    /// Null means not yet resolved. RefreshPeople resets it together with the chip list so both are
    /// rebuilt from the same result.
    /// </summary>
    private CardPeople.Result _people;
    private MyPA.Mail.ThreadViewModel _thread;

    public AgendaBlockItemViewModel(
        AgendaBlockViewModel block,
        OutlookTask task,
        int scheduledMinutes,
        bool forceShowCheckpoint = false)
    {
        // A null task is accepted and yields an empty-titled card with no due text; only the block
        // is required.
        _block = block ?? throw new ArgumentNullException(nameof(block));
        _task = task;
        _isCheckpointTask = task?.Type == OutlookTaskType.CheckpointStep;
        _scheduledMinutes = Math.Max(0, scheduledMinutes);

        var (useSimple, hideCard) = DetermineDisplaySettings(block, task, forceShowCheckpoint);
        _useSimpleDisplay = useSimple;
        _hideFromCards = hideCard;

        _categoryBrush = CategoryBrushHelper.ResolveBrush(task);
        _categoryTooltip = BuildCategoryTooltip(task?.Category);
        _sourceCategory = task?.Category ?? string.Empty;

        Title = task?.Title ?? string.Empty;
        // A due label is only built for real tasks that are neither checkpoint steps nor already
        // complete.
        var canBecomeDue = task is not null && task.Type != OutlookTaskType.CheckpointStep && task.Status != (int)Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete;
        var dueDate = task is null ? (DateTime?)null : TargetDateText.FromTask(task.DueDate);
        var dueText = canBecomeDue ? TargetDateText.Due(dueDate, DateTime.Today) : string.Empty;
        var hasTimeStatus = task is not null && task.Type != OutlookTaskType.CheckpointStep;
        // For a null task or a checkpoint step both flags are false, so DueText ends up empty.
        // Otherwise a task with no due label shows just its leading status text, and a task with a
        // label shows the label and the status joined by a middle dot.
        DueText = !hasTimeStatus
            ? dueText
            : string.IsNullOrEmpty(dueText)
                ? TaskStatusText.Leading(task.Status)
                : dueText + " · " + TaskStatusText.Status(task.Status);
        // Computed even when DueText is empty, from the due date or from null when there is no
        // task.
        DueBrush = TargetDateText.Brush(dueDate, DateTime.Today);
        DueTextVisibility = string.IsNullOrEmpty(DueText) ? Visibility.Collapsed : Visibility.Visible;

        // A scheduled value of zero leaves DurationText empty.
        DurationText = _scheduledMinutes > 0 ? FormatDurationText(_scheduledMinutes) : string.Empty;
    }

    public AgendaBlockItemViewModel(AgendaBlockViewModel block, OutlookAppointment appointment)
    {
        _block = block ?? throw new ArgumentNullException(nameof(block));
        // Unlike the task constructor, a null appointment throws, so every later use of the
        // appointment sees a real object.
        _appointment = appointment ?? throw new ArgumentNullException(nameof(appointment));

        _categoryBrush = CategoryBrushHelper.ResolveBrush(appointment);
        _categoryTooltip = BuildCategoryTooltip(appointment?.Category);
        _sourceCategory = appointment?.Category ?? string.Empty;

        // The helper decides hiding and both highlights; when both highlights are set, commute
        // wins in CardBackground.
        var display = AgendaAppointmentDisplayHelper.Evaluate(appointment);
        _hideFromCards = display.HideCard;
        _highlightAsBuffer = display.Highlight;
        _highlightAsCommute = display.HighlightAsCommute;

        Title = appointment.Title ?? string.Empty;
        var duration = appointment.AgendaEnd - appointment.AgendaStart;
        // Rounded to whole minutes with a floor of one, so even a zero-length or reversed
        // appointment shows a duration. For example, 29.6 minutes shows as 30 mins and 10 seconds
        // as 1 min.
        var durationMinutes = Math.Max(1, (int)Math.Round(duration.TotalMinutes));
        DurationText = FormatDurationText(durationMinutes);

        var timeOnly = appointment.AgendaStart.ToString("t", CultureInfo.CurrentCulture);
        // The date part uses the current culture through string.Format, giving the abbreviated
        // weekday, the day and the abbreviated month, followed by the culture's short time.
        DueText = string.Format("{0:ddd d MMM} {1}", appointment.AgendaStart, timeOnly);
        DueTextVisibility = Visibility.Visible;
    }

    public string Title { get; }

    /// <summary>
    /// Built once from People.Shown and cached until RefreshPeople clears it.
    /// </summary>
    public IReadOnlyList<MyPA.Contacts.ContactChipViewModel> PeopleChips =>
        _peopleChips ??= People.Shown.Select(Chip).ToList();

    /// <summary>
    /// Picks the richest form available: a resolved contact first, then a contact key, then the raw
    /// reference text.
    /// </summary>
    private static MyPA.Contacts.ContactChipViewModel Chip(CardPeople.CardPerson person) =>
        person.Person is not null
            ? MyPA.Contacts.ContactChipViewModel.ForPerson(person.Person, null, false)
            : person.Key is not null
                ? MyPA.Contacts.ContactChipViewModel.ForKey(person.Key, false)
                : MyPA.Contacts.ContactChipViewModel.ForName(person.Reference, null);

    /// <summary>
    /// Returns null rather than an empty string when nobody is left over, and MorePeopleVisibility
    /// collapses the badge in that case.
    /// </summary>
    public string MorePeopleText => People.More > 0 ? "+" + People.More : null;

    public Visibility PeopleVisibility =>
        People.Shown.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility MorePeopleVisibility =>
        People.More > 0 ? Visibility.Visible : Visibility.Collapsed;

    private CardPeople.Result People
    {
        get
        {
            if (_people is null)
            {
                var book = Planner.Singleton?.Contacts?.Snapshot();
                // If no contact book is available, the empty result is cached too, so people stay
                // empty until RefreshPeople is called. Tasks pass both participants and declared
                // contacts; appointments pass attendees only. The result's Shown and More feed the
                // chips and the overflow badge.
                _people = book is null
                    ? CardPeople.Result.None
                    : _task is not null
                        ? CardPeople.Select(book, _task.Participants, _task.DeclaredContacts, Title, 3)
                        : CardPeople.Select(book, _appointment?.Attendees, null, Title, 3);
            }
            return _people;
        }
    }

    /// <summary>Drops the resolved people and tells the card they have changed.</summary>
    public void RefreshPeople()
    {
        // Both caches must be cleared; clearing only _people would leave PeopleChips serving the
        // old chips.
        _people = null;
        _peopleChips = null;
        OnPropertyChanged(nameof(PeopleChips));
        OnPropertyChanged(nameof(MorePeopleText));
        OnPropertyChanged(nameof(PeopleVisibility));
        OnPropertyChanged(nameof(MorePeopleVisibility));
    }

    public string DueText { get; }

    public Visibility DueTextVisibility { get; }

    public string DurationText { get; }

    /// <summary>
    /// The links for the card. They are loaded on first use, and the card refreshes
    /// once they are known.
    /// </summary>
    public IReadOnlyList<AgendaTaskHyperlinkViewModel> HyperlinkPreviews
    {
        get
        {
            EnsurePreviews();
            return _hyperlinkPreviews;
        }
    }

    public IReadOnlyList<AgendaTaskAttachmentViewModel> AttachmentPreviews
    {
        get
        {
            EnsurePreviews();
            return _attachmentPreviews;
        }
    }

    /// <summary>
    /// Fills the preview lists once per card. When the previews are already known they are built at
    /// once; otherwise a load is started, and its callback rebuilds the lists and raises change
    /// notifications. Attachments are only ever filled for tasks, so appointments get links only.
    /// </summary>
    private void EnsurePreviews()
    {
        if (_previewsRequested)
            return;

        _previewsRequested = true;

        if (_task is not null)
        {
            if (TaskPreviews.TryGetKnown(_task, out var known, out var attachments))
            {
                _hyperlinkPreviews = BuildHyperlinkPreviewsFromHyperlinks(known);
                _attachmentPreviews = BuildAttachmentPreviews(_task, attachments);
            }
            else
            {
                // The callback checks again and quietly gives up if the previews are still not
                // known, which leaves both lists empty for good because _previewsRequested stays
                // set.
                TaskPreviews.Load(_task, () =>
                {
                    if (!TaskPreviews.TryGetKnown(_task, out var hyperlinks, out var loaded))
                        return;
                    _hyperlinkPreviews = BuildHyperlinkPreviewsFromHyperlinks(hyperlinks);
                    _attachmentPreviews = BuildAttachmentPreviews(_task, loaded);
                    RaisePreviewsChanged();
                });
            }
        }
        else if (_appointment is not null)
        {
            if (TaskPreviews.TryGetKnown(_appointment, out var known))
            {
                _hyperlinkPreviews = BuildHyperlinkPreviewsFromHyperlinks(known);
            }
            else
            {
                TaskPreviews.Load(_appointment, () =>
                {
                    if (!TaskPreviews.TryGetKnown(_appointment, out var hyperlinks))
                        return;
                    _hyperlinkPreviews = BuildHyperlinkPreviewsFromHyperlinks(hyperlinks);
                    RaisePreviewsChanged();
                });
            }
        }
    }

    private void RaisePreviewsChanged()
    {
        OnPropertyChanged(nameof(HyperlinkPreviews));
        OnPropertyChanged(nameof(AttachmentPreviews));
        OnPropertyChanged(nameof(HyperlinksVisibility));
        OnPropertyChanged(nameof(AttachmentsVisibility));
        OnPropertyChanged(nameof(PreviewsVisibility));
        // Lets the parent block react to this card's previews changing; a missing block is
        // tolerated here.
        _block?.NotifyPreviewsChanged();
    }

    public OutlookTask Task => _task;
    public OutlookAppointment Appointment => _appointment;

    public int ScheduledMinutes => _scheduledMinutes;

    public bool IsTask => _task is not null;

    public bool IsAppointment => _appointment is not null;

    /// <summary>
    /// Falls back to today when the block has no day.
    /// </summary>
    public DateTime AgendaDate => _block?.Day?.Date ?? DateTime.Today;

    public bool IsCommute => _highlightAsCommute;

    public bool IsCompleted => _task is not null
                               && _task.Status == (int)Microsoft.Office.Interop.Outlook.OlTaskStatus.olTaskComplete;

    internal AgendaBlockViewModel Block => _block;

    /// <summary>
    /// A task counts as done for the day if its status is complete, if the planner root reports it
    /// done on this block's date, or if the sitting that starts at this block's start is settled
    /// for its id. The check reaches through _block.Day.Root, so a task card needs a block with a
    /// day.
    /// </summary>
    public bool IsDoneToday =>
        IsCompleted
        || (IsTask && (_block.Day.Root.IsTaskDone(_block.Day.Date, _task)
                       || _block.Day.Root.IsSittingSettled(_block.Start, _task.Id)));

    public bool IsActionEnabled => !IsDoneToday;

    public bool IsPending
    {
        get
        {
            // Appointments are never pending.
            if (IsTask)
                return _block.Day.Root.IsTaskPending(_task?.Id);
            return false;
        }
    }

    /// <summary>
    /// The pending marker only shows on full cards, not on simple or hidden ones.
    /// </summary>
    public Visibility PendingVisibility
        => IsPending && CardVisibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// OverlayVisibility is raised as well because it depends on PendingVisibility.
    /// </summary>
    public void RefreshPendingState()
    {
        OnPropertyChanged(nameof(IsPending));
        OnPropertyChanged(nameof(PendingVisibility));
        OnPropertyChanged(nameof(OverlayVisibility));
    }

    public bool IsActiveWork => _isActiveWork;

    public string StartButtonIcon => IsActiveWork ? "\uE71A" : "\uE916";

    public string StartButtonToolTip => IsActiveWork
        ? "Stop work on this task."
        : "Start a timer to track work on this task.";

    /// <summary>
    /// For appointments, the commute highlight wins over the buffer highlight, and then the plain
    /// appointment brush applies. Tasks turn to the completed brush once they are done for the day.
    /// </summary>
    public Brush CardBackground
    {
        get
        {
            if (IsAppointment)
                return _highlightAsCommute ? CommuteCardBrush
                     : _highlightAsBuffer ? BufferCardBrush
                     : Brushes.WhiteSmoke;
            return IsDoneToday ? CompletedTaskBrush : Brushes.White;
        }
    }

    public string PriorityGlyph => TaskPriorityMarker.Glyph(_task);
    public Brush PriorityBrush => TaskPriorityMarker.Brush(_task);
    public string PriorityTooltip => TaskPriorityMarker.Tooltip(_task);
    public Visibility PriorityIndicatorVisibility => TaskPriorityMarker.Visibility(_task);

    public Visibility PlayVisibility =>
        !_hideFromCards && IsTask && !_useSimpleDisplay && !_isCheckpointTask
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Uses the same condition as PlayVisibility, so hidden cards, simple display, checkpoint steps
    /// and appointments get neither button.
    /// </summary>
    public Visibility DoneVisibility =>
        !_hideFromCards && IsTask && !_useSimpleDisplay && !_isCheckpointTask
            ? Visibility.Visible
            : Visibility.Collapsed;

    public bool IsCompletionOpen => _isCompletionOpen;

    public Visibility CompletionOverlayVisibility =>
        _isCompletionOpen ? Visibility.Visible : Visibility.Collapsed;

    // Hides the side buttons while the completion overlay is open.
    public Visibility CompletionActionsVisibility =>
        !_isCompletionOpen && DoneVisibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;

    public CardCompletionStatus CompletionStatus => _completionStatus;
    public int CompletionTimeLeftMinutes => _completionTimeLeftMinutes;
    public ContinuationPreference CompletionContinuation => _completionContinuation;
    /// <summary>
    /// Whether a continuation choice is offered follows from the current status alone.
    /// </summary>
    public bool IsContinuationEnabled => CardCompletion.AllowsContinuation(_completionStatus);
    public bool CanContinueLaterToday => _canContinueLaterToday;
    public int CompletionMinutesWorked => _completionMinutesWorked;
    public int CompletionMinutesSpent => _completionMinutesSpent;
    public bool CompletionWasMeasured => _completionWasMeasured;

    /// <summary>
    /// Snapshots the card into the request the completion sheet edits.
    /// </summary>
    public CompletionRequest BuildCompletionRequest(DateTime now) => new()
    {
        Title = Title,
        Facts = DurationSource.For(_task, now, sittingEnds: true),
        Status = _completionStatus,
        SpentMinutes = _completionMinutesSpent,
        LeftMinutes = _completionTimeLeftMinutes,
        FallbackLeftMinutes = Math.Max(
            CardCompletion.DefaultTimeLeftMinutes(_task?.EstimatedMinutes ?? 0, _scheduledMinutes), 15),
        CanPickUpToday = _canContinueLaterToday,
        PickUpChoices = DurationSource.PickUpChoices(_task, now, _canContinueLaterToday),
        PickUp = _completionContinuation,
        SuggestedSpentMinutes = _completionSuggestedSpent,
        SpentIsTimed = _completionMinutesWorked > 0,
        EstimatedLeftMinutes = CardCompletion.DefaultTimeLeftMinutes(
            _task?.EstimatedMinutes ?? 0, _scheduledMinutes),
    };

    /// <summary>Writes the sheet's answers back onto the card.</summary>
    public void TakeCompletionResult(CompletionResult result)
    {
        // A null result leaves the card's answers untouched.
        if (result is null)
            return;
        _completionStatus = result.Status;
        _completionTimeLeftMinutes = Math.Max(0, result.LeftMinutes);
        // PickUp is optional; without one, the earlier continuation choice is kept.
        if (result.PickUp is { } pickUp)
            _completionContinuation = pickUp;
        // Spent is clamped at zero. The measured flag is only ever cleared here, never set again.
        // With 25 minutes worked, editing spent to 30 clears it, and editing back to 25 leaves it
        // cleared.
        var spent = Math.Max(0, result.SpentMinutes);
        if (spent != _completionMinutesSpent)
        {
            _completionMinutesSpent = spent;
            // Spent time that differs from the measured time no longer counts as measured.
            if (spent != _completionMinutesWorked)
                _completionWasMeasured = false;
        }
    }

    /// <summary>
    /// Seeds every completion field and opens the overlay, and does nothing for appointments.
    /// Calling it again while the sheet is open resets all answers from scratch.
    /// </summary>
    public void OpenCompletion(DateTime now, DateTime startOfWorkingDay, DateTime endOfWorkingDay,
        int minutesWorked = 0, CardCompletionStatus? presetStatus = null)
    {
        if (!IsTask)
            return;

        _completionMinutesWorked = Math.Max(0, minutesWorked);
        // When no minutes were measured, spent time comes from the work log estimate, which is
        // given the block start, the last work logged today and the scheduled minutes.
        _completionWasMeasured = _completionMinutesWorked > 0;
        // Credit anything recorded since the task was slotted, rather than restarting the clock.
        _completionMinutesSpent = _completionWasMeasured
            ? _completionMinutesWorked
            : Planning.WorkLogEstimate.For(now, _block?.Start, Planner.Singleton?.LastWorkLoggedOn(now.Date), _scheduledMinutes);
        // Kept apart from spent, so later edits through TakeCompletionResult leave this figure as
        // it was computed here.
        _completionSuggestedSpent = _completionMinutesSpent;
        _completionTimeLeftMinutes = CardCompletion.DefaultTimeLeftMinutes(_task?.EstimatedMinutes ?? 0, _scheduledMinutes);
        // Order matters. The default time left decides the status unless one is preset, and
        // TimeLeftFor then adjusts the time left to fit that status. Swapping these lines would
        // derive the time left from a stale status.
        _completionStatus = presetStatus ?? CardCompletion.StatusForTimeLeft(_completionTimeLeftMinutes);
        _completionTimeLeftMinutes = CardCompletion.TimeLeftFor(_completionStatus, _completionTimeLeftMinutes);
        _canContinueLaterToday = CardCompletion.CanContinueLaterToday(now, startOfWorkingDay, endOfWorkingDay);
        _completionContinuation = CardCompletion.DefaultContinuation(_canContinueLaterToday);
        _isCompletionOpen = true;
        RaiseCompletionChanged();
    }

    public void CloseCompletion()
    {
        // Returns early so that closing twice raises no notifications.
        if (!_isCompletionOpen)
            return;
        _isCompletionOpen = false;
        RaiseCompletionChanged();
    }

    private void RaiseCompletionChanged()
    {
        OnPropertyChanged(nameof(IsCompletionOpen));
        OnPropertyChanged(nameof(CompletionOverlayVisibility));
        OnPropertyChanged(nameof(CompletionActionsVisibility));
    }

    public Visibility CardVisibility =>
        !_useSimpleDisplay && !_hideFromCards ? Visibility.Visible : Visibility.Collapsed;

    public Visibility SimpleTitleVisibility =>
        _useSimpleDisplay && !_hideFromCards ? Visibility.Visible : Visibility.Collapsed;

    public Visibility MetadataVisibility =>
        !_useSimpleDisplay && !_hideFromCards ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Reading this property goes through HyperlinkPreviews, so binding it alone is enough to start
    /// the preview load.
    /// </summary>
    public Visibility HyperlinksVisibility =>
        !_hideFromCards && !_useSimpleDisplay && HyperlinkPreviews.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility AttachmentsVisibility =>
        !_hideFromCards && !_useSimpleDisplay && AttachmentPreviews.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility PreviewsVisibility =>
        HyperlinksVisibility == Visibility.Visible || AttachmentsVisibility == Visibility.Visible
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Collapses only when none of the partial, highlight or pending markers show. Partial and
    /// pending already require a visible card; highlight does not.
    /// </summary>
    public Visibility OverlayVisibility =>
        PartialIndicatorVisibility == Visibility.Visible
        || HighlightVisibility == Visibility.Visible
        || PendingVisibility == Visibility.Visible
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility CategoryVisibility =>
        !_hideFromCards && ((IsTask && !_useSimpleDisplay) || IsAppointment)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Brush CategoryBrush => _categoryBrush;

    public Brush CategoryBorderBrush => string.IsNullOrWhiteSpace(_sourceCategory)
        ? CategoryBrushHelper.DefaultCategoryBorderBrush
        : Brushes.Transparent;

    public Thickness CategoryBorderThickness => string.IsNullOrWhiteSpace(_sourceCategory)
        ? new Thickness(1)
        : new Thickness(0);

    public string CategoryTooltip => _categoryTooltip;

    public Visibility ItemVisibility => _hideFromCards ? Visibility.Collapsed : Visibility.Visible;

    public string Location => _appointment?.Location ?? string.Empty;

    /// <summary>
    /// Only appointments have a location, so task cards always collapse it.
    /// </summary>
    public Visibility LocationVisibility =>
        !_hideFromCards && IsAppointment && !string.IsNullOrWhiteSpace(Location)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public bool IsEmailTask
    {
        get
        {
            if (!IsTask) return false;
            var t = _task.Type;
            return t == OutlookTaskType.OutgoingEmail || t == OutlookTaskType.StoredEmail;
        }
    }

    /// <summary>
    /// The card's mail thread, built on first use and cached.
    /// </summary>
    public MyPA.Mail.ThreadViewModel Thread =>
        _thread ??= !HasEmails
            ? null
            : IsAppointment
                ? new MyPA.Mail.ThreadViewModel(_appointment)
                : new MyPA.Mail.ThreadViewModel(_task);

    /// <summary>
    /// Email tasks always count as having emails, and other tasks rely on their linked-email flag.
    /// Appointments ask the planner on every read, by store key, and read false when there is no
    /// planner.
    /// </summary>
    public bool HasEmails
    {
        get
        {
            if (IsEmailTask)
                return true;
            if (IsTask && _task.HasLinkedEmails)
                return true;
            if (IsAppointment)
                return Planner.Singleton?.AppointmentHasLinkedEmails(_appointment.StoreKey) == true;
            return false;
        }
    }

    /// <summary>Called after emails are linked to an appointment.</summary>
    public void RefreshLinkedEmails()
    {
        if (!IsAppointment)
            return;
        // Thread only caches a non-null value, so a card without emails rebuilds it on its next
        // read. Clearing here drops a thread once the planner reports no linked emails, while a
        // still-linked appointment keeps its existing thread.
        if (!HasEmails)
            _thread = null;
        OnPropertyChanged(nameof(HasEmails));
        OnPropertyChanged(nameof(ThreadVisibility));
        OnPropertyChanged(nameof(Thread));
    }

    public Visibility ThreadVisibility =>
        HasEmails && !_hideFromCards && !_useSimpleDisplay
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// A task is partial when its estimate is longer than this slot; for example, an estimate of 90
    /// minutes in a 60-minute slot is partial. A zero slot never counts.
    /// </summary>
    public bool IsPartial =>
        IsTask && !_isCheckpointTask && _scheduledMinutes > 0 && _task.EstimatedMinutes > _scheduledMinutes;

    public Visibility PartialIndicatorVisibility =>
        IsPartial && CardVisibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;

    private bool IsHighPriority => _task?.Priority >= (int)Microsoft.Office.Interop.Outlook.OlImportance.olImportanceHigh;

    /// <summary>
    /// Raises every property that depends on done state or on the thread, for use after such state
    /// changes elsewhere.
    /// </summary>
    public void RefreshState()
    {
        OnPropertyChanged(nameof(IsDoneToday));
        OnPropertyChanged(nameof(CardBackground));
        OnPropertyChanged(nameof(IsActionEnabled));
        OnPropertyChanged(nameof(PlayVisibility));
        OnPropertyChanged(nameof(DoneVisibility));
        OnPropertyChanged(nameof(CompletionActionsVisibility));
        OnPropertyChanged(nameof(TimerPulses));
        OnPropertyChanged(nameof(Thread));
        OnPropertyChanged(nameof(ThreadVisibility));
        // Also raises the pending properties and OverlayVisibility.
        RefreshPendingState();
    }

    public void UpdateActiveState(string activeTaskId)
    {
        // Matching ignores case, and an empty id on either side never matches, so passing null
        // clears the active state.
        var isActive = IsTask
            && !string.IsNullOrEmpty(_task?.Id)
            && !string.IsNullOrEmpty(activeTaskId)
            && string.Equals(_task.Id, activeTaskId, StringComparison.OrdinalIgnoreCase);
        // Returns early so that unchanged state raises no notifications.
        if (_isActiveWork == isActive)
            return;

        _isActiveWork = isActive;
        OnPropertyChanged(nameof(IsActiveWork));
        OnPropertyChanged(nameof(StartButtonIcon));
        OnPropertyChanged(nameof(StartButtonToolTip));
        OnPropertyChanged(nameof(TimerPulses));
    }

    public bool IsHighlighted => _isHighlighted;

    public Visibility HighlightVisibility => _isHighlighted ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Pulses for a task that is not done today while it is being timed or highlighted; a done task
    /// stops pulsing even while it is active.
    /// </summary>
    public bool TimerPulses => IsTask && !IsDoneToday && (_isActiveWork || _isHighlighted);

    public void UpdateHighlightedState(string highlightedTaskId)
    {
        // Uses the same case-insensitive match as MatchesTaskId. Only a change raises
        // notifications, including OverlayVisibility and TimerPulses, which both depend on the
        // highlight.
        var shouldHighlight = MatchesTaskId(highlightedTaskId);
        if (_isHighlighted != shouldHighlight)
        {
            _isHighlighted = shouldHighlight;
            OnPropertyChanged(nameof(IsHighlighted));
            OnPropertyChanged(nameof(HighlightVisibility));
            OnPropertyChanged(nameof(OverlayVisibility));
            OnPropertyChanged(nameof(TimerPulses));
        }
    }

    public bool MatchesTaskId(string taskId)
    {
        // Appointments and empty ids never match.
        if (!IsTask || string.IsNullOrEmpty(taskId))
        {
            return false;
        }

        return string.Equals(_task?.Id, taskId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps only entries that, once trimmed, parse as absolute URIs; blank and relative entries
    /// are dropped. Each kept entry carries the trimmed text, the parsed URI and a display form cut
    /// to 80 characters.
    /// </summary>
    private static IReadOnlyList<AgendaTaskHyperlinkViewModel> BuildHyperlinkPreviewsFromHyperlinks(IReadOnlyList<string> hyperlinks)
    {
        if (hyperlinks is null || hyperlinks.Count == 0)
            return Array.Empty<AgendaTaskHyperlinkViewModel>();

        var list = new List<AgendaTaskHyperlinkViewModel>();
        foreach (var raw in hyperlinks)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            var trimmed = raw.Trim();
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            {
                var display = TrimHyperlinkDisplay(trimmed);
                list.Add(new AgendaTaskHyperlinkViewModel(trimmed, uri, display));
            }
        }

        return list.Count == 0 ? new List<AgendaTaskHyperlinkViewModel>(Array.Empty<AgendaTaskHyperlinkViewModel>()) : list;
    }

    private static IReadOnlyList<AgendaTaskAttachmentViewModel> BuildAttachmentPreviews(
        OutlookTask task,
        IReadOnlyList<OutlookTaskAttachment> attachments)
    {
        // Attachments are only shown for the two email task types; every other task gets an empty
        // list, whatever attachments it has.
        if (task is null || (task.Type != OutlookTaskType.StoredEmail && task.Type != OutlookTaskType.OutgoingEmail))
            return Array.Empty<AgendaTaskAttachmentViewModel>();

        if (attachments is null || attachments.Count == 0)
            return Array.Empty<AgendaTaskAttachmentViewModel>();

        var list = new List<AgendaTaskAttachmentViewModel>();
        foreach (var attachment in attachments)
        {
            if (attachment is null)
                continue;

            list.Add(new AgendaTaskAttachmentViewModel(task, attachment));
        }

        return list;
    }

    private static string TrimHyperlinkDisplay(string hyperlink)
    {
        if (string.IsNullOrWhiteSpace(hyperlink))
            return string.Empty;

        var trimmed = hyperlink.Trim();
        // A 100-character link becomes its first 79 characters plus an ellipsis, 80 characters in
        // all, while links of 80 or fewer characters are shown whole.
        if (trimmed.Length <= 80)
            return trimmed;

        return trimmed.Substring(0, 79) + "…";
    }

    /// <summary>
    /// Decides how a task card is shown. A checkpoint step is hidden unless forceShowCheckpoint is
    /// set, but any of the listed markers on the block's appointment hides the card even then. The
    /// simple-display flag comes back false on every path.
    /// </summary>
    private static (bool useSimpleDisplay, bool hideFromCards) DetermineDisplaySettings(AgendaBlockViewModel block, OutlookTask task, bool forceShowCheckpoint)
    {
        // A null task keeps the card fully shown, with neither flag set.
        if (task is null)
            return (false, false);

        var hideFromCards = false;
        var useSimpleDisplay = false;

        if (task.Type == OutlookTaskType.CheckpointStep)
        {
            hideFromCards = !forceShowCheckpoint;
        }

        var markers = AgendaAppointmentDisplayHelper.GetMarkers(block?.Appointment);
        if (markers.HasFlag(TaskSlotMarker.ShortWarning) ||
            markers.HasFlag(TaskSlotMarker.Warning) ||
            markers.HasFlag(TaskSlotMarker.NextDayCommute) ||
            markers.HasFlag(TaskSlotMarker.Block) ||
            markers.HasFlag(TaskSlotMarker.DayCancelled))
        {
            hideFromCards = true;
        }

        return (useSimpleDisplay, hideFromCards);
    }

    /// <summary>
    /// For example, 1 gives "1 min", 45 gives "45 mins", 60 gives "1 hr", 61 gives "1 hr 1 min" and
    /// 125 gives "2 hrs 5 mins". Zero or less gives an empty string.
    /// </summary>
    private static string FormatDurationText(int minutes)
    {
        if (minutes <= 0)
            return string.Empty;
        if (minutes < 60)
            return minutes == 1 ? $"1 min" : $"{minutes} mins";

        var hours = minutes / 60;
        var remainder = minutes % 60;
        var hourText = hours == 1 ? "1 hr" : $"{hours} hrs";
        if (remainder == 0)
            return hourText;

        var minText = remainder == 1 ? "1 min" : $"{remainder} mins";
        return $"{hourText} {minText}";
    }

    private static string BuildCategoryTooltip(string category)
    {
        if (string.IsNullOrWhiteSpace(category))
            return "No category";

        // Splits on semicolons and commas, drops blank pieces and rejoins the rest with a comma
        // and a space, so "Work; ,Home" becomes "Work, Home". Text made only of separators and
        // spaces gives "No category".
        var parts = category.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
        var cleaned = new List<string>();
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            if (!string.IsNullOrEmpty(trimmed))
                cleaned.Add(trimmed);
        }

        if (cleaned.Count == 0)
            return "No category";
        return string.Join(", ", cleaned);
    }

    /// <summary>
    /// Frozen brushes are read-only in WPF and can be shared across threads, which lets these
    /// static brushes serve every card.
    /// </summary>
    private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Every caller here passes an explicit name with nameof; CallerMemberName only supplies the
    /// name when none is given.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public event PropertyChangedEventHandler PropertyChanged;
}
