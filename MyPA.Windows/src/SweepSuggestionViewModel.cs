using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

using MyPA.Contacts;
using MyPA.Planning;
using MyPA.Tasks;
using Microsoft.Office.Interop.Outlook;

namespace MyPA
{
	internal sealed class SweepSuggestionViewModel : INotifyPropertyChanged
	{
		private readonly Action<SweepSuggestionViewModel> _onChanged;
		private SweepAction _selectedAction;
		private DateTime? _startDate;
		private DateTime? _dueDate;
		private readonly DateTime? _originalStartDate;
		private readonly DateTime? _originalDueDate;
		private int _durationMinutes;
		private SweepScheduleTarget _selectedTarget;
		private int _priorityLevel;
		private int _intensityLevel;
		private readonly int _initialDurationMinutes;
		private bool _isNew;
		private bool _isActive;
		private readonly int _initialPriorityLevel;
		private readonly int _initialIntensityLevel;
		private bool _suppressNotifications;
		private readonly Func<string, TriageViewModel.CategoryOption> _resolveCategoryOption;
		private readonly Func<SweepAction, int?, TriageViewModel.ActionOption> _resolveActionOption;
		private TriageViewModel.CategoryOption _selectedCategoryOption;
		private OlTaskStatus _selectedTaskStatus;
		private readonly OlTaskStatus _initialTaskStatus;
		private ContactChipViewModel _senderChip;
		private IReadOnlyList<ContactChipViewModel> _recipientChips;
		private bool _peopleBuilt;
		private bool _showsMessages;
		private DateTime? _editingSince;
		private TimeSpan _timeSpentEditing;
		private int? _spentOverride;

		public event PropertyChangedEventHandler PropertyChanged;

		public ObservableCollection<TriageRowChoice> ActionChoices { get; }
			= new ObservableCollection<TriageRowChoice>();

		public SweepSuggestionViewModel(
			SweepSuggestion suggestion,
			Action<SweepSuggestionViewModel> onChanged,
			Func<string, TriageViewModel.CategoryOption> categoryResolver,
			Func<SweepAction, int?, TriageViewModel.ActionOption> actionResolver)
		{
			Suggestion = suggestion ?? throw new ArgumentNullException(nameof(suggestion));
			_onChanged = onChanged;
			_resolveCategoryOption = categoryResolver ?? throw new ArgumentNullException(nameof(categoryResolver));
			_resolveActionOption = actionResolver ?? throw new ArgumentNullException(nameof(actionResolver));

			_originalStartDate = suggestion.SuggestedStartDate?.Date;
			_originalDueDate = suggestion.SuggestedDueDate?.Date;
			// The flag stays raised until the last line, so setters run during construction never
			// invoke _onChanged. A new row is not reported as an edit.
			_suppressNotifications = true;
			_selectedAction = suggestion.SuggestedAction;
			// FinalAction only records a departure from the suggestion. The row starts on the
			// suggested action, so it starts as Unspecified.
			Suggestion.FinalAction = SweepAction.Unspecified;
			_startDate = suggestion.SuggestedStartDate?.Date;
			_dueDate = suggestion.SuggestedDueDate?.Date;
			// A suggested duration of zero or below falls back to clamping 5 minutes.
			int durationMinutes = suggestion.SuggestedDurationMinutes > 0
				? SweepDurationOptions.ClampToWorkDurations(suggestion.SuggestedDurationMinutes)
				: SweepDurationOptions.ClampToWorkDurations(5);
			_durationMinutes = durationMinutes;
			Suggestion.SuggestedDurationMinutes = _durationMinutes;
			SweepScheduleTarget? target = suggestion.SuggestedTarget;
			SweepScheduleTarget normalizedTarget = NormalizeTarget(target);
			_selectedTarget = normalizedTarget;
			Suggestion.SuggestedTarget = normalizedTarget;
			_priorityLevel = suggestion.SuggestedPriority ?? 1;
			int intensity = suggestion.SuggestedIntensity ?? 1;
			// Only negative intensity is replaced. Priority is taken as suggested.
			if (intensity < 0) intensity = 1;
			_intensityLevel = intensity;
			// The selection prefers the effective status. The baseline compared against later uses
			// only the suggested status. Values that are not defined in OlTaskStatus fall back to
			// olTaskNotStarted.
			int? initialStatus = suggestion.EffectiveTaskStatus
				?? suggestion.SuggestedTaskStatus;
			_initialTaskStatus = suggestion.SuggestedTaskStatus == null
				? OlTaskStatus.olTaskNotStarted
				: NormalizeTaskStatus(suggestion.SuggestedTaskStatus.Value);
			_selectedTaskStatus = initialStatus != null
				? NormalizeTaskStatus(initialStatus.Value)
				: _initialTaskStatus;
			// This tests the raw target, before normalization. A ByDate suggestion missing either
			// date cannot keep ByDate, so it becomes Today with dates resolved from ReceivedTime.
			if (target == SweepScheduleTarget.ByDate
				&& (_startDate == null || _dueDate == null))
			{
				normalizedTarget = SweepScheduleTarget.Today;
				_selectedTarget = normalizedTarget;
				Suggestion.SuggestedTarget = normalizedTarget;
				UpdateScheduleFromTarget(normalizedTarget);
			}
			if (_selectedAction == SweepAction.Task
				&& _startDate == null && _dueDate == null)
			{
				if (normalizedTarget == SweepScheduleTarget.Unspecified)
				{
					normalizedTarget = SweepScheduleTarget.Today;
					_selectedTarget = normalizedTarget;
					Suggestion.SuggestedTarget = normalizedTarget;
				}
				(DateTime defaultStart, DateTime defaultDue) =
					SweepScheduleHelper.ResolveDates(suggestion.ReceivedTime, normalizedTarget);
				_startDate = defaultStart.Date;
				_dueDate = defaultDue.Date;
				Suggestion.SuggestedStartDate = _startDate;
				Suggestion.SuggestedDueDate = _dueDate;
			}
			if (_selectedAction == SweepAction.Task)
			{
				Suggestion.SuggestedPriority = _priorityLevel;
				Suggestion.SuggestedIntensity = _intensityLevel;
			}
			else
			{
				Suggestion.SuggestedPriority = null;
				Suggestion.SuggestedIntensity = null;
			}

			// The baselines are captured after the duration clamp and intensity fix-up.
			// HasActiveTaskPropertyChanges therefore compares against the normalized values, not
			// the raw suggestion.
			_initialDurationMinutes = _durationMinutes;
			_initialPriorityLevel = _priorityLevel;
			_initialIntensityLevel = _intensityLevel;
			EnsureFlagScheduleDefaults();
			UpdateFinalTaskStatus();
			// This goes through the setter so FinalCategory is worked out against
			// SuggestedCategory. The raised suppression flag keeps it from reporting a change.
			SelectedCategoryOption = _resolveCategoryOption(suggestion.EffectiveCategory);
			_suppressNotifications = false;
		}

			public SweepSuggestion Suggestion { get; }

		internal DateTime? OriginalStartDate => _originalStartDate;

		internal DateTime? OriginalDueDate => _originalDueDate;

		internal DateTime? CurrentStartDate => _startDate;

		internal DateTime? CurrentDueDate => _dueDate;

		/// <summary>
		/// Only duration, priority and intensity count as changes here. Dates, status and category
		/// never do, and a row whose effective action is not Task always reports false.
		/// </summary>
		internal bool HasActiveTaskPropertyChanges()
		{
			if (Suggestion?.EffectiveAction != SweepAction.Task)
				return false;

			if (_initialDurationMinutes != _durationMinutes) return true;
			if (_initialPriorityLevel != _priorityLevel) return true;
			if (_initialIntensityLevel != _intensityLevel) return true;
			return false;
		}

		public string Sender
		{
			get
			{
				if (!string.IsNullOrWhiteSpace(Suggestion.SenderName)) return Suggestion.SenderName;
				if (!string.IsNullOrWhiteSpace(Suggestion.SenderAddress)) return Suggestion.SenderAddress;
				return "(Unknown)";
			}
		}

		// The people of this mail as chips. Built on
		// first ask, because not every surface needs them and the Planner
		// singleton may not exist at construction time.
		public ContactChipViewModel SenderChip
		{
			get { BuildPeople(); return _senderChip; }
		}

		public IReadOnlyList<ContactChipViewModel> RecipientChips
		{
			get { BuildPeople(); return _recipientChips; }
		}

		/// <summary>
		/// &amp;&amp; short-circuits, so the people list is not built until the row is flagged.
		/// </summary>
		public Visibility RecipientChipsVisibility =>
			IsFlagged && RecipientChips.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

		public Visibility SenderChipVisibility =>
			IsFlagged && SenderChip != null ? Visibility.Visible : Visibility.Collapsed;

		/// <summary>Called when the contact book changes.</summary>
		public void RefreshPeople()
		{
			// Both visibilities are raised too, because they read the rebuilt chips.
			_peopleBuilt = false;
			_senderChip = null;
			_recipientChips = null;
			OnPropertyChanged(nameof(SenderChip));
			OnPropertyChanged(nameof(SenderChipVisibility));
			OnPropertyChanged(nameof(RecipientChips));
			OnPropertyChanged(nameof(RecipientChipsVisibility));
		}

		/// <summary>
		/// The people list is built once and cached until RefreshPeople. Self contacts are skipped.
		/// The first entry wins for each key, so a person listed under two roles keeps the first
		/// role seen.
		/// </summary>
		private void BuildPeople()
		{
			if (_peopleBuilt) return;
			_peopleBuilt = true;

			ContactBookSnapshot book = Planner.Singleton?.Contacts?.Snapshot()
				?? ContactBookSnapshot.Empty;

			var recipients = new List<ContactChipViewModel>();
			var seen = new HashSet<string>(StringComparer.Ordinal);

			foreach (ContactRef person in Suggestion.People ?? Array.Empty<ContactRef>())
			{
				Contact resolved = book.Resolve(person);
				if (resolved?.IsSelf == true) continue;

				// The key falls back from the resolved contact's key, to the reference's key, to a
				// "name:"-prefixed display name. Two unresolved people with the same display name
				// therefore merge into one chip.
				string key = resolved?.Key ?? person.Key ?? "name:" + person.DisplayName;
				if (!seen.Add(key)) continue;

				string role = person.Role == ContactRole.From ? "From"
					: person.Role == ContactRole.Cc ? "Cc"
					: "To";

				var chip = resolved != null
					? ContactChipViewModel.ForPerson(resolved, role, false)
					: person.Key != null
						? ContactChipViewModel.ForKey(person.Key, false)
						: ContactChipViewModel.ForName(person, role);

				// Only the first From entry becomes the sender chip, and any later From entries
				// join the recipients. With no From entry the sender chip stays null and its
				// visibility collapses.
				if (person.Role == ContactRole.From && _senderChip == null)
					_senderChip = chip;
				else
					recipients.Add(chip);
			}

			_recipientChips = recipients;
		}

		public string Subject => Suggestion.Subject;

		public DateTime Received => Suggestion.ReceivedTime;

		public string ReceivedDisplay =>
			FormatReceivedDisplay(
				Received,
				DateTime.Now,
				CultureInfo.CurrentCulture);

		public string ReceivedTooltip =>
			Received.ToString("f", CultureInfo.CurrentCulture);

		public string Reason => Suggestion.Reason;

		/// <summary>
		/// Zero or negative confidence shows nothing. Otherwise "P0" gives a whole percentage in
		/// the current culture, so 0.856 shows as 86%.
		/// </summary>
		public string ConfidenceDisplay =>
			Suggestion.Confidence > 0d ? Suggestion.Confidence.ToString("P0") : string.Empty;

		public string RuleHint => Suggestion.TriggeredRule;

		public string BodyPreview => SweepPreviewText.Clean(Suggestion.BodyPreview);

		public SweepThreadKind ThreadKind => Suggestion.ThreadKind;

		public bool IsTaskThread => ThreadKind == SweepThreadKind.TaskThread;

		public bool IsLinkedThread => ThreadKind == SweepThreadKind.LinkedThread;

		public bool IsConversationFollowUp => ThreadKind != SweepThreadKind.NotPartOfATask;

		public string ThreadCaption
		{
			get
			{
				if (IsTaskThread)
				{
					SweepThreadFlag principal = Suggestion.PrincipalFlag;
					string subject = principal?.Subject?.Trim();
					if (string.IsNullOrEmpty(subject)) subject = "a task";

					string due = "";
					if (principal?.DueDate is DateTime d) due = $" · due {d:ddd d MMM}";

					string waiting = Suggestion.HasWaitingTask ? " · waiting on a reply" : "";
					return $"Part of your task “{subject}”{due}{waiting}";
				}

				if (IsLinkedThread)
				{
					string title = Suggestion.LinkTaskTitle ?? "a task";
					return $"Filed under “{title}”";
				}

				return string.Empty;
			}
		}

		public bool HasThreadCaption => ThreadKind != SweepThreadKind.NotPartOfATask;

		public string ThreadNote
		{
			get
			{
				switch (SelectedAction)
				{
					case SweepAction.Complete:
						return "Completes " + DescribeFlags(Suggestion.ThreadFlags.Where(f => f != null && !f.InSweptFolder));
					case SweepAction.Reopen:
						return "Sets " + DescribeFlags(Suggestion.ThreadFlags.Where(f => f != null && f.IsWaiting && !f.InSweptFolder))
							+ " back to In progress, and files the new mail";
					case SweepAction.MarkComplete:
						return Suggestion.IncludesFlaggedMessage
							? "Also completes the flagged email on this row"
							: string.Empty;
					default:
						if (Suggestion.IncludesFlaggedMessage && SelectedAction != SweepAction.Keep)
							return SelectedAction == SweepAction.Task
								? "The flagged email on this row carries the task"
								: "The flagged email on this row stays a task";
						if (IsTaskThread || IsLinkedThread)
							return "Nothing to decide";
						return string.Empty;
				}
			}
		}

		public bool HasThreadNote => !string.IsNullOrEmpty(ThreadNote);

		private static string DescribeFlags(IEnumerable<SweepThreadFlag> flags)
		{
			// Newest flags come first, and flags with no date sort last. Four flags read "“A” (Mon
			// 3 Mar), “B” and 2 more".
			var names = flags
				.OrderByDescending(f => f.When ?? DateTime.MinValue)
				.Select(f =>
				{
					string subject = string.IsNullOrWhiteSpace(f.Subject)
						? "(no subject)" : f.Subject.Trim();
					// Long enough to recognise, short enough to read aloud.
					if (subject.Length > 50) subject = subject.Substring(0, 50).TrimEnd() + "…";
					return f.When is DateTime w
						? $"“{subject}” ({w:ddd d MMM})"
						: $"“{subject}”";
				})
				.ToList();

			// An empty set still reads as a noun phrase, so the sentences above stay grammatical.
			if (names.Count == 0) return "the thread's task";
			if (names.Count <= 2) return string.Join(" and ", names);
			return string.Join(", ", names.Take(2)) + $" and {names.Count - 2} more";
		}

		public int MessageCount => 1 + Suggestion.RelatedConversationItems.Count;

		public bool HasOtherMessages => Suggestion.RelatedConversationItems.Count > 0;

		public string MessageCountText => MessageCount + " messages";

		public bool ShowsMessages
		{
			get => _showsMessages;
			set
			{
				if (_showsMessages == value) return;
				// Messages is raised only on expand, because its contents change from empty to the
				// full list.
				_showsMessages = value;
				OnPropertyChanged(nameof(ShowsMessages));
				if (value) OnPropertyChanged(nameof(Messages));
			}
		}

		public System.Collections.Generic.IReadOnlyList<SweepRowMessage> Messages
		{
			get
			{
				// While collapsed nothing is built. When expanded, a fresh list is built on every
				// read and sorted newest first, so the row's own message need not come first.
				if (!_showsMessages) return Array.Empty<SweepRowMessage>();

				var list = new System.Collections.Generic.List<SweepRowMessage>
				{
					new SweepRowMessage(
						this,
						Suggestion.EntryId,
						Suggestion.StoreId,
						Sender,
						Suggestion.ReceivedTime,
						BodyPreview,
						Suggestion.IsFlagged,
						!Suggestion.IsRead),
				};

				foreach (SweepConversationItem older in
					Suggestion.RelatedConversationItems.Where(m => m != null))
				{
					string sender = string.IsNullOrWhiteSpace(older.SenderName)
						? older.SenderAddress : older.SenderName;

					list.Add(new SweepRowMessage(
						this,
						older.EntryId,
						older.StoreId,
						sender ?? "(Unknown)",
						older.ReceivedTime,
						SweepPreviewText.Clean(older.Preview),
						older.IsFlagged,
						!older.IsRead));
				}

				return list.OrderByDescending(m => m.Received).ToList();
			}
		}

		private void RaiseThreadChanged()
		{
			OnPropertyChanged(nameof(ThreadNote));
			OnPropertyChanged(nameof(HasThreadNote));
		}

		public bool IsActive
		{
			get => _isActive;
			set
			{
				if (_isActive == value) return;
				_isActive = value;
				OnPropertyChanged(nameof(IsActive));
			}
		}

		public bool IsNew
		{
			get => _isNew;
			set
			{
				if (_isNew == value) return;
				_isNew = value;
				OnPropertyChanged(nameof(IsNew));
			}
		}

		public TriageViewModel.CategoryOption SelectedCategoryOption
		{
			get => _selectedCategoryOption;
			set
			{
				// A null value selects whatever the resolver returns for null.
				var resolved = value ?? _resolveCategoryOption(null);
				if (!ReferenceEquals(_selectedCategoryOption, resolved))
				{
					_selectedCategoryOption = resolved;
					UpdateSelectedCategory(resolved);
					OnPropertyChanged(nameof(SelectedCategoryOption));
					OnPropertyChanged(nameof(CategoryDisplay));
					if (!_suppressNotifications) _onChanged?.Invoke(this);
					return;
				}

				// The same option is re-applied so FinalCategory follows any change to
				// SuggestedCategory. Only a different instance reports a change.
				UpdateSelectedCategory(resolved);
			}
		}

		public string CategoryDisplay =>
			IsCategoryVisible ? (SelectedCategoryOption?.DisplayName ?? string.Empty) : string.Empty;

		public TriageViewModel.ActionOption SelectedActionOption
		{
			get
			{
				int? status = _selectedAction == SweepAction.Task
					? (int?)_selectedTaskStatus
					: null;
				return _resolveActionOption?.Invoke(_selectedAction, status);
			}
			// A refused value re-raises SelectedActionOption so the control snaps back to the
			// current option.
			set
			{
				if (value == null) return;
				if (!Suggestion.AllowedActions.Contains(value.Action))
				{
					OnPropertyChanged(nameof(SelectedActionOption));
					return;
				}

				// Choosing "Link to task or meeting…" names the target
				// first — without one the row keeps its previous action rather
				// than becoming a promise to link to nothing. The picker AGREES
				// a promotion first; declining there is
				// declining the create.
				if (value.Action == SweepAction.LinkToTask && !ChooseLinkTarget())
				{
					OnPropertyChanged(nameof(SelectedActionOption));
					return;
				}

				if (SetSelectedActionInternal(value.Action, value.TaskStatus)
					&& !_suppressNotifications)
				{
					_onChanged?.Invoke(this);
				}
			}
		}

		public string ActionDisplay => SelectedActionOption?.DisplayName ?? string.Empty;

		/// <summary>
		/// Runs the <see cref="TaskLinkPicker">picker</see> and, if the user
		/// identifies a task or meeting, writes the chosen LISTED identity onto
		/// <see cref="SweepSuggestion.LinkTaskKey"/> — or, for a meeting,
		/// <see cref="SweepSuggestion.LinkAppointmentKey"/> — carrying
		/// the promotion flag so the drawer and the workers saying "will become
		/// a task" have one answer. Returns false when the user declined.
		/// </summary>
		private bool ChooseLinkTarget()
		{
			LinkChoice choice = TaskLinkPicker?.Invoke(Suggestion);
			if (choice == null)
				return false;

			if (choice.IsAppointment)
			{
				// A meeting is linked BY IDENTITY — the planner never
				// owns an appointment, so there is no id to persist. The key
				// stands alone on append, like a promotion before it.
				OutlookAppointment appointment = choice.Appointment.Appointment;
				Suggestion.LinkTaskId = null;
				Suggestion.LinkTaskKey = null;
				Suggestion.LinkAppointmentKey = appointment.StoreKey;
				Suggestion.LinkTaskTitle = appointment.Title;
				Suggestion.LinkNeedsPromotion = false;
			}
			else
			{
				if (choice.Task?.Task == null)
					return false;
				Suggestion.LinkAppointmentKey = null;
				Suggestion.LinkTaskId = choice.Task.Task.Id;
				Suggestion.LinkTaskKey = choice.Task.Task.TaskKey;
				Suggestion.LinkTaskTitle = choice.Task.Task.Title;
				Suggestion.LinkNeedsPromotion = choice.Task.NeedsPromotion;
			}

			// DecisionDetail / HasDecisionDetail / LinkChipText recompute
			// lazily; raise them so the drawer redraws.
			OnPropertyChanged(nameof(DecisionDetail));
			OnPropertyChanged(nameof(HasDecisionDetail));
			OnPropertyChanged(nameof(LinkChipText));
			return true;
		}

		public string DecisionDetail
		{
			get
			{
				var parts = new List<string>();
				if (IsFlagged)
				{
					if (!string.IsNullOrWhiteSpace(TargetDisplay)) parts.Add(TargetDisplay);
					if (_durationMinutes > 0) parts.Add($"{_durationMinutes}m");
				}
				if (SelectedAction == SweepAction.LinkToTask && (Suggestion?.HasLinkTarget ?? false))
					parts.Add("→ " + (Suggestion.LinkTaskTitle ?? "(untitled)")
						+ (Suggestion.LinkNeedsPromotion ? " (becomes a task)" : ""));
				return string.Join(" · ", parts);
			}
		}

		public bool HasDecisionDetail => !string.IsNullOrEmpty(DecisionDetail);

		public bool HasBodyPreview => !string.IsNullOrEmpty(BodyPreview);

		public string CategoryName
		{
			get
			{
				string value = SelectedCategoryOption?.Value;
				if (!string.IsNullOrWhiteSpace(value)) return value;
				return string.Empty;
			}
		}

		public bool HasCategory => IsCategoryVisible && !string.IsNullOrEmpty(CategoryName);

		public Brush CategoryBrush => SelectedCategoryOption?.ColorBrush ?? Brushes.Transparent;

		// A thread's flags and original handling are preserved
		// silently, so none of the decision chips may appear on a row that
		// carries those promises. The title and body still show — they are
		// what the promise is kept against.
		public bool IsMovable => ThreadKind == SweepThreadKind.NotPartOfATask;

		public bool ShowsTaskChips => IsMovable && SelectedAction == SweepAction.Task;

		public bool ShowsFilingCategory =>
			IsMovable && (SelectedAction == SweepAction.Archive
				|| SelectedAction == SweepAction.MarkComplete);

		public bool ShowsCategoryChip => ShowsTaskChips || ShowsFilingCategory;

		public string CategoryChipText =>
			!string.IsNullOrEmpty(CategoryName) ? CategoryName : "No category";

		public bool ShowsLinkChip => SelectedAction == SweepAction.LinkToTask;

		public string LinkChipText =>
			(Suggestion?.HasLinkTarget ?? false)
				? "→ " + (Suggestion.LinkTaskTitle ?? "(untitled)")
					+ (Suggestion.LinkNeedsPromotion ? " (becomes a task)" : "")
				: "Choose a task or meeting…";

		public bool ShowsThreadChoices => !IsMovable;

		// Granular quick filing.
		public bool IsMoved => IsMovable && SelectedAction != Suggestion.SuggestedAction;

		public string MovedText => IsMoved
			? $"Moved by you · Sweep said {DescribeBand(Suggestion.SuggestedAction)}"
			: string.Empty;

		private static string DescribeBand(SweepAction action)
		{
			switch (action)
			{
				case SweepAction.Task: return "Task";
				case SweepAction.LinkToTask: return "Link";
				case SweepAction.Archive: return "Archive";
				case SweepAction.MarkComplete: return "Complete";
				case SweepAction.Delete: return "Delete";
				default: return action.ToString();
			}
		}

		// A measured time in the tray, so
		// Sweep's spent box has something to offer instead of nothing. Kept a
		// separate property rather than folded into SpentMinutesResolved, so a
		// number the props page did not ask for can never look like one it did.
		public int MeasuredMinutes => (int)Math.Round(MeasuredSoFar(DateTime.Now).TotalMinutes);

		// Time measured so far — the banked total plus the clock while the tray
		// has the row. Nothing is banked until the row moves on, so a property
		// that read only the bank would show nothing for the time actually being
		// worked on, which is exactly when someone might want to see it.
		private TimeSpan MeasuredSoFar(DateTime now)
		{
			TimeSpan total = _timeSpentEditing;
			if (_editingSince.HasValue)
			{
				TimeSpan running = now - _editingSince.Value;
				// The clock never runs backwards, however the wall clock does.
				if (running > TimeSpan.Zero) total += running;
			}
			return total;
		}

		public string MeasuredMinutesText => MeasuredMinutes > 0
			? $"· {Tasks.DurationText.Describe(MeasuredMinutes)} spent"
			: string.Empty;

		/// <summary>
		/// This reads EffectiveAction, while IsComplete and SpentVisibility read SelectedAction.
		/// </summary>
		public Visibility MeasuredMinutesVisibility =>
			MeasuredMinutes > 0
			&& ((Suggestion?.EffectiveAction == SweepAction.Complete)
				|| (Suggestion?.EffectiveAction == SweepAction.MarkComplete))
				? Visibility.Visible
				: Visibility.Collapsed;

		// Time spent, shown where completing
		// a task asks for it and nowhere else. IsComplete is false
		// for an active task, so that row never sees the box.
		public bool IsComplete =>
			SelectedAction == SweepAction.Complete
			|| SelectedAction == SweepAction.MarkComplete;

		public Visibility SpentVisibility =>
			IsComplete ? Visibility.Visible : Visibility.Collapsed;

		public int SpentMinutesResolved => _spentOverride ?? MeasuredMinutes;

		public bool SpentWasMeasured => _spentOverride == null && MeasuredMinutes > 0;

		// The spent box is free text on the props page (DurationEntry), and this
		// is its second caller. It is also where the measured default lives:
		// only when nobody has typed is the box offering what Timer measured,
		// and what comes back from it parses to that same measurement without
		// becoming an override (a measurement writes nothing down).
		public string SpentEntry
		{
			get => _spentOverride != null || MeasuredMinutes <= 0
				? SpentText(SpentMinutesResolved)
				: MeasuredSpentText();
			set
			{
				// Unparsable text leaves the override as it was. The notifications below still
				// fire, so the box redraws its canonical text.
				if (CardCompletion.TryParseSpentMinutes(value, out int minutes))
				{
					// Only the measured text, unchanged, is left to Sweep: an
					// override of the measurement would save it onto the task
					// exactly as a typed number is saved.
					bool untouched = minutes == MeasuredMinutes
						&& (value ?? string.Empty).IndexOf(
							"(timed)", StringComparison.OrdinalIgnoreCase) >= 0;

					_spentOverride = untouched ? (int?)null : minutes;
				}

				OnPropertyChanged(nameof(SpentEntry));
				OnPropertyChanged(nameof(SpentMinutesResolved));
				OnPropertyChanged(nameof(SpentWasMeasured));
				OnPropertyChanged(nameof(MeasuredMinutesText));
				OnPropertyChanged(nameof(MeasuredMinutesVisibility));
			}
		}

		// The decision chips' own readings, so every chip reads the same way
		// whether it is expanded or collapsed.
		public string DurationChipText => DurationEntry.Describe(_durationMinutes);

		public string SpentChipText => SpentWasMeasured
			? DurationEntry.Describe(SpentMinutesResolved) + " · timed"
			: SpentMinutesResolved > 0
				? DurationEntry.Describe(SpentMinutesResolved)
				: "None";

		// The decision chips ask the same question DurationText and
		// START/DUE ask, so writing back is one call on one object rather than
		// five properties the caller must remember to raise together.
		public void SetSpent(int minutes)
		{
			// Negative minutes become 0. A value equal to a non-zero measurement clears the
			// override, with no marker needed here, unlike SpentEntry.
			minutes = Math.Max(0, minutes);
			_spentOverride = minutes == MeasuredMinutes && MeasuredMinutes > 0 ? (int?)null : minutes;
			OnPropertyChanged(nameof(SpentEntry));
			OnPropertyChanged(nameof(SpentMinutesResolved));
			OnPropertyChanged(nameof(SpentWasMeasured));
			OnPropertyChanged(nameof(MeasuredMinutesText));
			OnPropertyChanged(nameof(MeasuredMinutesVisibility));
		}

		private string MeasuredSpentText() =>
			Tasks.DurationText.Describe(MeasuredMinutes) + " (timed)";

		private static string SpentText(int minutes) =>
			minutes > 0 ? Tasks.DurationText.Describe(minutes) : "None";

		// Main injects the picker so this type never
		// reaches the forms; a row without one can still accept and reject.
		internal Func<SweepSuggestion, LinkChoice> TaskLinkPicker { get; set; }

		// The clock. LinkWorkflow holds it while
		// the progressive disclosure is open and stops it when the row moves
		// on; a row nobody ever opens costs nothing and leaves nothing behind.
		internal void BeginTiming(DateTime now)
		{
			// A repeat call while the clock runs does nothing, so the start is never moved forward
			// and no time is lost.
			if (_editingSince == null) _editingSince = now;
		}

		internal void EndTiming(DateTime now)
		{
			if (_editingSince == null) return;

			// A non-positive run adds nothing. The clock always stops.
			TimeSpan span = now - _editingSince.Value;
			if (span > TimeSpan.Zero) _timeSpentEditing += span;
			_editingSince = null;

			// The bank is unchanged by a zero-length run, but the tooltip and
			// the figure shown are read from it, and a run of no time cost
			// nothing to say so.
			OnPropertyChanged(nameof(MeasuredMinutes));
			OnPropertyChanged(nameof(MeasuredMinutesText));
			OnPropertyChanged(nameof(MeasuredMinutesVisibility));
			OnPropertyChanged(nameof(SpentEntry));
			OnPropertyChanged(nameof(SpentMinutesResolved));
			OnPropertyChanged(nameof(SpentWasMeasured));
		}

		// The row tints toward its action. These
		// track SelectedAction, so a moved row changes colour as well as icon.
		public Brush ActionBrush => TriageActionPalette.BrushFor(SelectedAction);

		public Brush RowHoverBrush => TriageActionPalette.RowHoverBrushFor(SelectedAction);

		public Brush RowSelectedBrush => TriageActionPalette.RowSelectedBrushFor(SelectedAction);

		// What is decided, in one line — the answer to "what
		// will happen?" without expanding the advanced disclosure.
		public string DecisionSummary
		{
			get
			{
				var parts = new List<string> { ActionDisplay };

				if (IsFlagged)
				{
					if (!string.IsNullOrWhiteSpace(TargetDisplay)) parts.Add(TargetDisplay);
					if (_durationMinutes > 0) parts.Add($"{_durationMinutes}m");
				}

				string category = SelectedCategoryOption?.DisplayName;
				if (!string.IsNullOrWhiteSpace(category)
					&& !string.Equals(category, "None", StringComparison.OrdinalIgnoreCase))
				{
					parts.Add(category);
				}

				return string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
			}
		}

		internal void BuildChoices(IEnumerable<TriageViewModel.ActionOption> actionOptions)
		{
			ActionChoices.Clear();
			if (actionOptions != null)
			{
				foreach (TriageViewModel.ActionOption option in actionOptions)
				{
					// Hard rule — duplicated here for defence in depth.
					if (!Suggestion.AllowedActions.Contains(option.Action)) continue;

					ActionChoices.Add(new TriageRowChoice(
						option,
						TriageGlyphs.ForAction(option.Action, option.TaskStatus),
						"Segoe MDL2 Assets",
						14,
						glyphBrush: Brushes.DimGray,
						displayName: option.Tooltip));
				}
			}
			SyncChoiceSelection();
		}

		/// <summary>
		/// Choices are matched to the resolver's option by reference. The resolver must hand back
		/// the same instances that were passed to BuildChoices, or nothing shows as selected.
		/// </summary>
		private void SyncChoiceSelection()
		{
			TriageViewModel.ActionOption selected = SelectedActionOption;
			foreach (TriageRowChoice choice in ActionChoices)
				choice.IsSelected = ReferenceEquals(choice.Payload, selected);
		}

		public SweepAction SelectedAction
		{
			get => _selectedAction;
			set
			{
				if (SetSelectedActionInternal(value) && !_suppressNotifications)
					_onChanged?.Invoke(this);
			}
		}

		private void UpdateSelectedCategory(TriageViewModel.CategoryOption option)
		{
			// A null normalized value clears the suggested category too. A match with the
			// suggestion, ignoring case, stores no FinalCategory, so FinalCategory only records a
			// change.
			string normalized = SweepSuggestion.NormalizeCategoryValue(option?.Value);
			if (normalized == null)
			{
				if (!string.IsNullOrEmpty(Suggestion.SuggestedCategory))
					Suggestion.SuggestedCategory = null;
				Suggestion.FinalCategory = null;
				return;
			}

			if (string.Equals(normalized, Suggestion.SuggestedCategory, StringComparison.OrdinalIgnoreCase))
			{
				Suggestion.FinalCategory = null;
				return;
			}

			Suggestion.FinalCategory = normalized;
		}

		/// <summary>
		/// Re-resolves the selected category option against the current CategoryOptions,
		/// updating the reference and firing PropertyChanged without triggering auto-save.
		/// Call this after CategoryOptions is rebuilt (e.g. after creating a new category)
		/// so the combo box shows the new category as selected.
		/// </summary>
		internal void RebindCategoryOption()
		{
			// This bypasses the setter, so FinalCategory and _onChanged are untouched. A null
			// result keeps the current option.
			var rebound = _resolveCategoryOption?.Invoke(_selectedCategoryOption?.Value);
			if (rebound == null || ReferenceEquals(_selectedCategoryOption, rebound)) return;
			_selectedCategoryOption = rebound;
			OnPropertyChanged(nameof(SelectedCategoryOption));
		}

		private void SetCategoryOptionSilently(TriageViewModel.CategoryOption option)
		{
			bool previous = _suppressNotifications;
			_suppressNotifications = true;
			SelectedCategoryOption = option;
			_suppressNotifications = previous;
		}

		/// <summary>
		/// Unspecified is always accepted. Any other action outside AllowedActions is refused with
		/// no state change, and the method returns false.
		/// </summary>
		private bool SetSelectedActionInternal(SweepAction value, OlTaskStatus? scheduleStatus = null)
		{
			if (value != SweepAction.Unspecified && !Suggestion.AllowedActions.Contains(value))
				return false;

			var changed = false;
			SweepAction previous = _selectedAction;
			if (_selectedAction != value)
			{
				_selectedAction = value;
				Suggestion.FinalAction = value == Suggestion.SuggestedAction
					? SweepAction.Unspecified
					: value;
				// Artefacts of an earlier choice must not survive the
				// change — a category intended for the flag would otherwise be
				// applied to the message being archived or deleted.
				if (_selectedAction == SweepAction.Delete)
					SetCategoryOptionSilently(null);
				else if (previous == SweepAction.Delete)
					SetCategoryOptionSilently(null);
				// These run after _selectedAction is set because both read SelectedAction. Task
				// restores the locally held priority and intensity onto the suggestion, and any
				// other action nulls them.
				UpdateFlagSpecificDetails();
				EnsureFlagScheduleDefaults();
				RaiseThreadChanged();
				OnPropertyChanged(nameof(PriorityLevel));
				OnPropertyChanged(nameof(IntensityLevel));
				OnPropertyChanged(nameof(SelectedAction));
				OnPropertyChanged(nameof(IsFlagged));
				OnPropertyChanged(nameof(SenderChipVisibility));
				OnPropertyChanged(nameof(RecipientChipsVisibility));
				OnPropertyChanged(nameof(IsComplete));
				OnPropertyChanged(nameof(SpentVisibility));
				OnPropertyChanged(nameof(SpentEntry));
				OnPropertyChanged(nameof(IsCategoryVisible));
				OnPropertyChanged(nameof(CategoryDisplay));
				OnPropertyChanged(nameof(ActionOrder));
				OnPropertyChanged(nameof(SecondarySortKey));
				OnPropertyChanged(nameof(TargetDisplay));
				OnPropertyChanged(nameof(TargetChipText));
				OnPropertyChanged(nameof(DurationText));
				OnPropertyChanged(nameof(PriorityDisplay));
				OnPropertyChanged(nameof(IntensityDisplay));
				changed = true;
			}
			else if (value == SweepAction.Task)
				EnsureFlagScheduleDefaults();

			if (value == SweepAction.Task)
			{
				OlTaskStatus statusForTask = scheduleStatus
					?? _selectedTaskStatus;

				bool statusChanged = UpdateSelectedTaskStatus(statusForTask);
				UpdateFinalTaskStatus();
				OnPropertyChanged(nameof(SelectedActionOption));
				OnPropertyChanged(nameof(ActionBrush));
				OnPropertyChanged(nameof(RowHoverBrush));
				OnPropertyChanged(nameof(RowSelectedBrush));
				// This runs after the status update, because the selected option is resolved from
				// both the action and the status.
				SyncChoiceSelection();
				if (statusChanged) changed = true;
			}
			else
			{
				if (Suggestion.FinalTaskStatus != null)
				{
					Suggestion.FinalTaskStatus = null;
					changed = true;
				}
				OnPropertyChanged(nameof(SelectedActionOption));
				OnPropertyChanged(nameof(ActionBrush));
				OnPropertyChanged(nameof(RowHoverBrush));
				OnPropertyChanged(nameof(RowSelectedBrush));
				SyncChoiceSelection();
			}

			return changed;
		}

		private bool UpdateSelectedTaskStatus(OlTaskStatus status)
		{
			if (_selectedTaskStatus == status) return false;

			_selectedTaskStatus = status;
			return true;
		}

		/// <summary>
		/// FinalTaskStatus holds a status only when it differs from the suggested one, or from the
		/// initial status when none was suggested. Non-task actions always clear it.
		/// </summary>
		private void UpdateFinalTaskStatus()
		{
			if (_selectedAction != SweepAction.Task)
			{
				Suggestion.FinalTaskStatus = null;
				return;
			}

			int selected = (int)_selectedTaskStatus;
			int suggested = Suggestion.SuggestedTaskStatus
				?? (int)_initialTaskStatus;
			if (selected == suggested)
				Suggestion.FinalTaskStatus = null;
			else
				Suggestion.FinalTaskStatus = selected;
		}

		private static OlTaskStatus NormalizeTaskStatus(int status)
		{
			if (!Enum.IsDefined(typeof(OlTaskStatus), status))
				return OlTaskStatus.olTaskNotStarted;
			return (OlTaskStatus)status;
		}

		public OlTaskStatus SelectedTaskStatus => _selectedTaskStatus;

		public DateTime? StartDate
		{
			get => _startDate;
			set
			{
				DateTime? normalizedStart = value?.Date;
				if (_startDate != normalizedStart)
				{
					_startDate = normalizedStart;
					Suggestion.SuggestedStartDate = normalizedStart;
					// _startDate is already updated here, so the DUE setter's clamp sees the new
					// START. With START moved to 10 Mar and DUE on 5 Mar, DUE becomes 10 Mar.
					if (normalizedStart != null && _dueDate != null && _dueDate.Value.Date < normalizedStart.Value)
						DueDate = normalizedStart.Value;
					OnPropertyChanged(nameof(StartDate));
					OnPropertyChanged(nameof(SecondarySortKey));
					OnPropertyChanged(nameof(TargetDisplay));
					OnPropertyChanged(nameof(TargetChipText));
					if (!_suppressNotifications) _onChanged?.Invoke(this);
				}
			}
		}

		public DateTime? DueDate
		{
			get => _dueDate;
			set
			{
				DateTime? normalizedDue = value?.Date;
				// A DUE before START is raised to START rather than refused. With START on 10 Mar,
				// a DUE set to 5 Mar stores 10 Mar.
				if (normalizedDue != null && _startDate != null && normalizedDue.Value < _startDate.Value.Date)
					normalizedDue = _startDate.Value.Date;

				if (_dueDate != normalizedDue)
				{
					_dueDate = normalizedDue;
					Suggestion.SuggestedDueDate = normalizedDue;
					OnPropertyChanged(nameof(DueDate));
					OnPropertyChanged(nameof(SecondarySortKey));
					OnPropertyChanged(nameof(TargetDisplay));
					OnPropertyChanged(nameof(TargetChipText));
					if (!_suppressNotifications) _onChanged?.Invoke(this);
				}
			}
		}

		public int DurationMinutes
		{
			get => _durationMinutes;
			set
			{
				// Zero and negative values become 1. There is no clamp to work durations here,
				// unlike in the constructor.
				int normalized = value < 1 ? 1 : value;
				if (_durationMinutes != normalized)
				{
					_durationMinutes = normalized;
					Suggestion.SuggestedDurationMinutes = _durationMinutes;
					OnPropertyChanged(nameof(DurationMinutes));
					OnPropertyChanged(nameof(DurationText));
					if (!_suppressNotifications) _onChanged?.Invoke(this);
				}
			}
		}

		public string DurationText
		{
			get => SelectedAction == SweepAction.Task && _durationMinutes >= 1
				? _durationMinutes.ToString()
				: string.Empty;
			set
			{
				string trimmed = value?.Trim();
				// Blank or unparsable text re-raises DurationText so the box shows the stored
				// value again. Parsed values go through DurationMinutes, so "0" stores 1.
				if (string.IsNullOrEmpty(trimmed))
				{
					OnPropertyChanged(nameof(DurationText));
					return;
				}

				if (int.TryParse(trimmed, out int parsed))
					DurationMinutes = parsed;
				else
					OnPropertyChanged(nameof(DurationText));
			}
		}

		public int PriorityLevel
		{
			get => _priorityLevel;
			set
			{
				if (_priorityLevel != value)
				{
					_priorityLevel = value;
					// While the action is not Task, the level is held only locally.
					// UpdateFlagSpecificDetails writes it back when Task is chosen again.
					if (SelectedAction == SweepAction.Task)
						Suggestion.SuggestedPriority = value;
					OnPropertyChanged(nameof(PriorityLevel));
					SyncChoiceSelection();
					OnPropertyChanged(nameof(PriorityDisplay));
					if (!_suppressNotifications) _onChanged?.Invoke(this);
				}
			}
		}

		public int IntensityLevel
		{
			get => _intensityLevel;
			set
			{
				if (_intensityLevel != value)
				{
					_intensityLevel = value;
					if (SelectedAction == SweepAction.Task)
						Suggestion.SuggestedIntensity = value;
					OnPropertyChanged(nameof(IntensityLevel));
					SyncChoiceSelection();
					OnPropertyChanged(nameof(IntensityDisplay));
					if (!_suppressNotifications) _onChanged?.Invoke(this);
				}
			}
		}

		private void UpdateFlagSpecificDetails()
		{
			if (SelectedAction == SweepAction.Task)
			{
				Suggestion.SuggestedPriority = _priorityLevel;
				Suggestion.SuggestedIntensity = _intensityLevel;
			}
			else
			{
				Suggestion.SuggestedPriority = null;
				Suggestion.SuggestedIntensity = null;
			}
		}

		// Enabling the task lane gives disabled schedule choices a real target
		// and date instead of merely storing an unspecified schedule preference.
		private void EnsureFlagScheduleDefaults()
		{
			if (SelectedAction != SweepAction.Task) return;

			// The previous flag is restored rather than cleared, so this nests inside a suppressed
			// caller. The defaults ride on the current change rather than firing their own.
			bool previous = _suppressNotifications;
			_suppressNotifications = true;
			try
			{
				if (_selectedTarget == SweepScheduleTarget.Unspecified)
					SelectedTarget = SweepScheduleTarget.Today;
				// START defaults to today, not to the selected target's dates.
				if (_startDate == null)
					StartDate = DateTime.Today;
			}
			finally
			{
				_suppressNotifications = previous;
			}
		}

		public SweepScheduleTarget SelectedTarget
		{
			get => _selectedTarget;
			set
			{
				SweepScheduleTarget normalized = NormalizeTarget(value);
				// ByDate leaves the dates and the reminder time as they are, and selecting it
				// again does nothing. Every other target clears the time and recomputes both dates
				// from ReceivedTime.
				if (normalized == SweepScheduleTarget.ByDate)
				{
					if (_selectedTarget == SweepScheduleTarget.ByDate)
						return;

					// The window opens already populated (its portal chooses the
					// dates), so ByDate lands with real START and DUE for free.
					_selectedTarget = SweepScheduleTarget.ByDate;
					Suggestion.SuggestedTarget = SweepScheduleTarget.ByDate;
					OnPropertyChanged(nameof(SelectedTarget));
					OnPropertyChanged(nameof(TargetDisplay));
					OnPropertyChanged(nameof(TargetChipText));
					if (!_suppressNotifications)
						_onChanged?.Invoke(this);
					return;
				}

				if (_selectedTarget != normalized)
				{
					_selectedTarget = normalized;
					Suggestion.SuggestedTarget = normalized;
					Suggestion.SuggestedTargetTime = null;
					UpdateScheduleFromTarget(normalized);
					OnPropertyChanged(nameof(SelectedTarget));
					OnPropertyChanged(nameof(TargetDisplay));
					OnPropertyChanged(nameof(TargetChipText));
					if (!_suppressNotifications) _onChanged?.Invoke(this);
				}
			}
		}

		public bool IsCategoryVisible => SelectedAction != SweepAction.Delete;

		public bool IsFlagged => SelectedAction == SweepAction.Task;

		public int ActionOrder =>
			SelectedAction == SweepAction.Task ? 0
			: SelectedAction == SweepAction.MarkComplete ? 1
			: SelectedAction == SweepAction.NeedsReply ? 2
			: SelectedAction == SweepAction.LinkToTask ? 3
			: SelectedAction == SweepAction.Archive ? 4
			: SelectedAction == SweepAction.Delete ? 5
			: SelectedAction == SweepAction.Keep ? 6
			: 7;

		public long SecondarySortKey
		{
			get
			{
				if (SelectedAction == SweepAction.Task)
				{
					DateTime? activeDueDate = DueDate
						?? Suggestion.SuggestedDueDate
						?? StartDate
						?? Suggestion.SuggestedStartDate;
					// Task rows sort ascending by the first date found, or by receipt if none. A
					// task key and the inverted keys below are on different scales, so they only
					// order rows of the same kind.
					return ToComparableTicks(activeDueDate ?? Received);
				}

				// Non-flag rows: newest first — highest received key sorts first.
				// Use inverted ticks so descending received order maps to ascending
				// sort keys. Any future code that reads SecondarySortKey directly must
				// continue to treat lower keys as higher-priority rows.
				return long.MaxValue - ToComparableTicks(Received);
			}
		}

		public long ReceivedSortKey => long.MaxValue - ToComparableTicks(Received);

		// Relative time wording mirrors the main inbox (see InboxViewModel.SetReceivedDisplay).
		private static string FormatReceivedDisplay(DateTime received, DateTime now, CultureInfo culture)
		{
			DateTime today = now.Date;
			DateTime day = received.Date;

			// A receipt date later than today also reads "Today".
			if (day >= today) return "Today";
			if (day == today.AddDays(-1)) return "Yesterday";

			DayOfWeek firstDayOfWeek = culture.DateTimeFormat.FirstDayOfWeek;
			// For a Monday-first culture on a Wednesday, (7 + (3 - 1)) % 7 = 2, so the week starts
			// on Monday. The + 7 keeps the result non-negative when today's day number is below
			// the first day's.
			int diffToFirst = (7 + (today.DayOfWeek - firstDayOfWeek)) % 7;
			DateTime thisWeekStart = today.AddDays(-diffToFirst);
			if (day >= thisWeekStart) return culture.DateTimeFormat.GetDayName(day.DayOfWeek);

			DateTime lastWeekStart = thisWeekStart.AddDays(-7);
			if (day >= lastWeekStart) return "Last week";

			double totalDays = (today - day).TotalDays;
			// Anything reaching here predates last week, so it is at least 2 weeks. 20 days gives
			// floor(2.86) = 2 weeks.
			int weeks = Math.Max(2, (int)Math.Floor(totalDays / 7.0));
			if (weeks < 4) return $"{weeks} weeks ago";

			// The minimum of 1 covers spans of four weeks that are under a calendar month. 31 Jan
			// to 28 Feb is 28 days but counts 0 whole months, so it reads "1 month ago".
			int months = Math.Max(1, CalculateMonthsDifference(day, today));
			if (months < 12) return $"{months} month{(months == 1 ? string.Empty : "s")} ago";

			int years = Math.Max(1, months / 12);
			return $"{years} year{(years == 1 ? string.Empty : "s")} ago";
		}

		private static int CalculateMonthsDifference(DateTime earlier, DateTime later)
		{
			int months = (later.Year - earlier.Year) * 12 + later.Month - earlier.Month;
			// Only whole months count. 15 Jan to 14 Mar gives 2 - 1 = 1.
			if (later.Day < earlier.Day) months--;
			return Math.Max(0, months);
		}

		public string TargetDisplay
		{
			get
			{
				if (SelectedAction != SweepAction.Task) return string.Empty;

				string keyword = FormatTarget(Suggestion.SuggestedTarget);
				if (!string.IsNullOrEmpty(keyword))
					return keyword + TargetTimeText;

				return SweepDateLabel.Describe(StartDate, DueDate, DateTime.Today) + TargetTimeText;
			}
		}

		// "by 4.00pm" when a time was spoken or the reminder was picked here.
		private string TargetTimeText
		{
			get
			{
				if (Suggestion.SuggestedTargetTime == null) return string.Empty;
				return " by " + Suggestion.SuggestedTargetTime.Value
					.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
			}
		}

		// The "soon" chip, which says WHEN the task starts — the window opens with
		// a START chosen when one was spoken, so the chip never contradicts it.
		public string TargetChipText =>
			TargetDateText.Chip(StartDate, DueDate, DateTime.Today) + TargetTimeText;

		// Hands the drawer's model to the shared window. Pure: no
		// COM, so the test build asserts it.
		internal TargetDateRequest BuildTargetDateRequest(TargetDateTimeline timeline) =>
			new TargetDateRequest
			{
				Title = Subject,
				Start = StartDate,
				Due = DueDate,
				Reminder = Suggestion.SuggestedTargetTime,
				AllowNone = false,
				Timeline = timeline,
			};

		// What the user agreed becomes editable fields, so the next worker
		// sees the same plan and nothing is applied to Outlook unasked.
		// "Plan my day" echoes its planned due time
		// ("By 3PM"). ByDate never carries one (it has no chip), so a printed
		// due time could only ever be lost — carry it as the reminder like
		// every other target does.
		internal void ApplyTargetDate(TargetDateResult choice)
		{
			if (choice == null || choice.Clear) return;

			// The reminder below is built from schedule.Due.Value, so a result carrying a Time
			// needs a DUE. A null DUE with a time throws here.
			TargetSchedule schedule = choice.ScheduleFor(StartDate, DateTime.Today);

			// The portal already chose every date, so there is nothing to map
			// onto Today / Tomorrow — ByDate IS the record of the answer.
			_selectedTarget = SweepScheduleTarget.ByDate;
			Suggestion.SuggestedTarget = SweepScheduleTarget.ByDate;
			Suggestion.SuggestedTargetTime = choice.Time == null
				? (DateTime?)null
				: schedule.Due.Value + choice.Time.Value;

			bool previous = _suppressNotifications;
			_suppressNotifications = true;
			try
			{
				// Due before START so an earlier spoken DUE can't sit after a new
				// START and trip the own-earlier coercion.
			StartDate = null;
			DueDate = schedule.Due;
				StartDate = schedule.Start;
			}
			finally
			{
				_suppressNotifications = previous;
			}

			OnPropertyChanged(nameof(SelectedTarget));
			OnPropertyChanged(nameof(TargetDisplay));
			OnPropertyChanged(nameof(TargetChipText));
			// This is the one change notification for the whole result. It fires after the
			// previous suppression state is restored, so a call made during construction stays
			// silent.
			if (!_suppressNotifications) _onChanged?.Invoke(this);
		}

		/// <summary>
		/// Only exactly 2 and exactly 0 map to High and Low, and every other value reads Medium.
		/// Intensity below uses ranges instead.
		/// </summary>
		public string PriorityDisplay =>
			SelectedAction != SweepAction.Task ? string.Empty
			: _priorityLevel == 2 ? "High"
			: _priorityLevel == 0 ? "Low"
			: "Medium";

		public string IntensityDisplay =>
			SelectedAction != SweepAction.Task ? string.Empty
			: _intensityLevel >= 2 ? "High"
			: _intensityLevel <= 0 ? "Low"
			: "Medium";

		// The flag's own appearance moves to the
		// receipt column, so the visible field reads as a label rather than a
		// second copy of the same mark.
		internal static (string Glyph, Brush Brush) ImportanceMark(int level) =>
			level <= 0 ? ("↓", (Brush)Brushes.RoyalBlue)
			: level >= 2 ? ("!", (Brush)Brushes.Red)
			: ("●", (Brush)Brushes.Gray);

		internal static (string Glyph, Brush Brush) IntensityMark(int level) =>
			("🔥", level <= 0 ? (Brush)Brushes.SteelBlue
				: level >= 2 ? (Brush)Brushes.Red : (Brush)Brushes.Gray);

		public string ImportanceGlyph => ImportanceMark(_priorityLevel).Glyph;

		public Brush ImportanceBrush => ImportanceMark(_priorityLevel).Brush;

		public string IntensityGlyph => IntensityMark(_intensityLevel).Glyph;

		public Brush IntensityBrush => IntensityMark(_intensityLevel).Brush;

		public void OpenMail()
		{
			if (Suggestion == null || string.IsNullOrEmpty(Suggestion.EntryId)) return;
			OpenMessage(Suggestion.EntryId, Suggestion.StoreId, isRowMessage: true);
		}

		// Any message in the thread, not only the one the
		// row carries. Outlook gives every message of a thread its own id, so
		// a row that can only open its own would leave "older message" a lie.
		// Independent of the main inbox for the same reason OpenMail is.
		internal void OpenMessage(string entryId, string storeId, bool isRowMessage = false)
		{
			if (string.IsNullOrEmpty(entryId)) return;

			NameSpace session = null;
			object item = null;
			Inspector inspector = null;

			try
			{
				session = OutlookApplicationContext.GetApplication()?.Session;
				if (session == null) return;

				// storeId is optional. Without it, the item is looked up by entry id alone.
				item = string.IsNullOrEmpty(storeId)
					? session.GetItemFromID(entryId)
					: session.GetItemFromID(entryId, storeId);
				if (item == null) return;

				((dynamic)item).Display(false);

				// Cards: "& Attach" — the mail is arriving to be attached to the
				// task, so bring its window ahead of the drawer rather than
				// leaving the user to fetch it.
				try
				{
					inspector = ((dynamic)item).GetInspector as Inspector;
					InspectorActivation.BringToFront(inspector);
				}
				catch
				{
				}

				// Opening the flagged mail of a task row makes that flag part of
				// the decision. Only the row's own item counts: opening a
				// related waiting mail to check it is not a statement about this
				// mail's flag.
				if (item is MailItem && isRowMessage
					&& Suggestion?.SuggestedAction == SweepAction.Task
					&& SelectedAction == SweepAction.Task)
				{
					Suggestion.WasOpenedWhileFlagged = true;
				}
			}
			catch (System.Exception ex)
			{
				Logger.LogError("Failed to open the item behind a Triage row", ex);
			}
			finally
			{
				if (inspector != null && Marshal.IsComObject(inspector))
					Marshal.ReleaseComObject(inspector);
				if (item != null && Marshal.IsComObject(item))
					Marshal.ReleaseComObject(item);
				if (session != null && Marshal.IsComObject(session))
					Marshal.ReleaseComObject(session);
			}
		}

		/// <summary>
		/// None of these outputs appear as inputs, so raising them does not fan out again.
		/// </summary>
		private static readonly string[] DecisionInputs =
		{
			nameof(SelectedAction),
			nameof(SelectedActionOption),
			nameof(SelectedTaskStatus),
			nameof(SelectedTarget),
			nameof(SelectedCategoryOption),
			nameof(TargetDisplay),
			nameof(TargetChipText),
			nameof(CategoryDisplay),
			nameof(IsCategoryVisible),
			nameof(DurationMinutes),
			nameof(IsFlagged),
		};

		private static readonly string[] DecisionOutputs =
		{
			nameof(ActionDisplay),
			nameof(DecisionSummary),
			nameof(DecisionDetail),
			nameof(HasDecisionDetail),
			nameof(CategoryName),
			nameof(HasCategory),
			nameof(CategoryBrush),
			nameof(ShowsTaskChips),
			nameof(ShowsFilingCategory),
			nameof(ShowsCategoryChip),
			nameof(CategoryChipText),
			nameof(ShowsLinkChip),
			nameof(LinkChipText),
			nameof(IsMoved),
			nameof(MovedText),
		};

		/// <summary>
		/// Every notification for a name in DecisionInputs also raises all of DecisionOutputs. A
		/// new property that the decision text reads must be listed in DecisionInputs, or the
		/// summary goes stale.
		/// </summary>
		private void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			if (propertyName == nameof(DurationMinutes))
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DurationChipText)));
			if (propertyName == nameof(SpentEntry))
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SpentChipText)));
			if (propertyName == nameof(PriorityLevel))
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImportanceGlyph)));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ImportanceBrush)));
			}
			if (propertyName == nameof(IntensityLevel))
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IntensityGlyph)));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IntensityBrush)));
			}
			if (Array.IndexOf(DecisionInputs, propertyName) < 0) return;

			foreach (string output in DecisionOutputs)
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(output));
		}

		private void UpdateScheduleFromTarget(SweepScheduleTarget target)
		{
			// ByDate dates are the user's, so they are never recomputed. Unspecified resolves as
			// Today. START is written before DUE so the DUE clamp sees the new START.
			if (target == SweepScheduleTarget.ByDate) return;

			SweepScheduleTarget effectiveTarget = target == SweepScheduleTarget.Unspecified
				? SweepScheduleTarget.Today
				: target;

			bool previous = _suppressNotifications;
			_suppressNotifications = true;
			try
			{
				(DateTime resolvedStart, DateTime resolvedDue) =
					SweepScheduleHelper.ResolveDates(Suggestion.ReceivedTime, effectiveTarget);

				if (_startDate == null || _startDate.Value.Date != resolvedStart.Date)
					StartDate = resolvedStart.Date;
				if (_dueDate == null || _dueDate.Value.Date != resolvedDue.Date)
					DueDate = resolvedDue.Date;
		}
		finally
		{
			_suppressNotifications = previous;
		}
	}

		private static SweepScheduleTarget NormalizeTarget(SweepScheduleTarget? target) =>
			target == null || target.Value == SweepScheduleTarget.Unspecified
				? SweepScheduleTarget.Today
				: target.Value;

		/// <summary>
		/// Unspecified kinds are read as local time before conversion. Local, UTC and unmarked
		/// values then compare on one UTC tick scale.
		/// </summary>
		private static long ToComparableTicks(DateTime value) =>
			(value.Kind == DateTimeKind.Unspecified
				? DateTime.SpecifyKind(value, DateTimeKind.Local)
				: value).ToUniversalTime().Ticks;

		private static string FormatTarget(SweepScheduleTarget? target)
		{
			if (target == null
				|| target.Value == SweepScheduleTarget.Unspecified
				|| target.Value == SweepScheduleTarget.ByDate)
				return string.Empty;

			switch (target.Value)
			{
				case SweepScheduleTarget.Today: return "Today";
				case SweepScheduleTarget.Tomorrow: return "Next working day";
				case SweepScheduleTarget.ByNextBusinessDay: return "By next working day";
				case SweepScheduleTarget.ThisWeek: return "This week";
				case SweepScheduleTarget.NextWeek: return "Next week";
				case SweepScheduleTarget.ByEndOfNextWeek: return "By end of next week";
				case SweepScheduleTarget.ThisMonth: return "This month";
				default: return target.ToString();
			}
		}
	}
}
