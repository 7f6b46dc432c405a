using MyPA.Contacts;
using MyPA.Mail.Reader;
using MyPA.Planning;
using MyPA.Tasks;
using MyPACore.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using OlBusyStatus = Microsoft.Office.Interop.Outlook.OlBusyStatus;
using OlMeetingStatus = Microsoft.Office.Interop.Outlook.OlMeetingStatus;

namespace MyPA {

	/// <summary>
	/// The same sentence box as the new-task composer, but for an appointment. What is typed turns
	/// into a subject, a place, an account, categories and an end time in the time field, and the
	/// same two buttons create it, or take it to Outlook's own form.
	///
	/// Unlike a task, an appointment can be changed after it exists. Once editing one,
	/// the sentence box is replaced by that appointment's subject, location and times, and the button
	/// saves the changes there and then.
	/// </summary>
	public partial class QuickAppointmentComposer : UserControl {
		/// <summary>
		/// The appointment being edited, or null when the form is making a new one. Set by
		/// <see cref="BeginEdit"/>, and handed to the host when a save went into it.
		/// </summary>
		private OutlookAppointment _editing;
		/// <summary>
		/// Free/busy by room address. A room with no entry, or a null answer, shows only "booked as
		/// a resource".
		/// </summary>
		private readonly Dictionary<string, bool?> _roomFree = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
		private string _locationFilter = string.Empty;

		/// <summary>
		/// The padding the primary button had in the layout, so it can be put back when the wording
		/// that needed more is gone.
		/// </summary>
		private Thickness? _okPadding;
		/// <summary>True while the form is open on an appointment rather than making a new one.</summary>
		public bool IsEditing => _editing != null;
		/// <summary>
		/// How much of the appointment this form is allowed to change, worked out from it when the
		/// form opens. A meeting is not re-timed from here: it has to be done through Outlook,
		/// which sends the change to everyone.
		/// </summary>
		private EditScope _scope;
		/// <summary>Everyone typed in, as addresses, chipped and checked against the address book.</summary>
		private PeopleFieldViewModel _people;
		/// <summary>
		/// Zone the start time is typed in, by TimeZoneInfo id; null is this machine's zone. It can
		/// hold the local id when only the end's zone differs.
		/// </summary>
		private string _zoneId;
		/// <summary>
		/// Set only when the end is in a different zone from the start; null means the end uses
		/// _zoneId.
		/// </summary>
		private string _endZoneId;
		/// <summary>True while the zone popup is choosing an end zone rather than the start's.</summary>
		private bool _pickingEndZone;
		/// <summary>The places that have actually been used as locations, most used.</summary>
		private IReadOnlyList<PlaceUse> _places;
		/// <summary>
		/// The conference room the Location field has been set to, which is offered with its
		/// availability and booked as a resource when the invitation is sent. The address remains,
		/// since the location box itself only holds text.
		/// </summary>
		private MeetingRoom _room;
		/// <summary>
		/// The online provider chosen for the Location field, by key. Like a room, it is remembered
		/// rather than re-read from the box, which after editing holds the provider's stock text.
		/// </summary>
		private string _onlineProvider;
		/// <summary>The conference rooms the Location field may choose from.</summary>
		private IReadOnlyList<MeetingRoom> _rooms;
		/// <summary>
		/// Blocks a second read while one runs, and makes the list show a loading line in place of
		/// the Rooms section.
		/// </summary>
		private bool _roomsLoading;
		/// <summary>
		/// A second Auto Pick asked for while this is true is dropped.
		/// </summary>
		private bool _autoPicking;
		/// <summary>True while a slot is being written into the form, which is not the user editing it.</summary>
		private bool _applyingSlot;
		/// <summary>
		/// How long a slot Auto Pick looks for, once a length has been chosen from its menu. Until
		/// then the length the form's own times give is used.
		/// </summary>
		private TimeSpan? _pickLength;
		/// <summary>Who the slots were found for, so a change of who is invited finds them again.</summary>
		private string _pickedFor;
		/// <summary>True when a length has just been chosen, so everyone without a calendar is asked about again.</summary>
		private bool _askAgain;
		/// <summary>How many weeks ahead Auto Pick will look before saying there is nothing.</summary>
		private const int DefaultHorizonWeeks = 4;
		/// <summary>
		/// Availability the user has said out loud, by address, for people whose calendar cannot be
		/// read. Remembered for the session rather than kept, since it is only true for a while.
		/// </summary>
		private static readonly Dictionary<string, AvailabilityRules> SaidAvailability = new Dictionary<string, AvailabilityRules>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Minutes offered by Auto Pick's menu, in this order.
		/// </summary>
		private static readonly int[] PickLengths = new int[] { 15, 30, 45, 60, 90, 120, 180, 240 };
		/// <summary>
		/// Minutes put into the reminder; 0 is none and 1440 a day.
		/// </summary>
		private static readonly (string Label, int Minutes)[] ReminderChoices = new (string, int)[] {
			("None", 0),
			("5 minutes", 5),
			("10 minutes", 10),
			("15 minutes", 15),
			("30 minutes", 30),
			("1 hour", 60),
			("2 hours", 120),
			("1 day", 1440),
		};
		/// <summary>
		/// Tripled by each click on the widen link, so 4, then 12, then 36. Reset for each new
		/// appointment.
		/// </summary>
		private int _horizonWeeks = DefaultHorizonWeeks;
		private IReadOnlyList<MeetingSlot> _slots = Array.Empty<MeetingSlot>();
		/// <summary>
		/// -1 while no slot is shown; otherwise an index into _slots.
		/// </summary>
		private int _slotIndex = -1;
		/// <summary>The line under the slot, kept apart from what the slot itself says.</summary>
		private string _slotText;
		/// <summary>The account used when the sentence names none.</summary>
		private string _defaultAccount;
		/// <summary>
		/// True once this composer has put an appointment into Outlook's calendar, so the host knows
		/// to refresh when the form is closed. Cleared when the composer is made ready for reuse.
		/// </summary>
		private bool _hasCreatedAppointments;
		private bool _isCompact;
		/// <summary>
		/// The last reminder that was understood, restored when a typed one cannot be read.
		/// </summary>
		private int _lastReminderMinutes;
		private OutlookAppointment _receiptAppointment;
		private QuickAppointmentInfo _parsed = new QuickAppointmentInfo();
		/// <summary>
		/// Fields set by hand, which parsing leaves alone. When editing, these are the fields
		/// SaveEdit writes back.
		/// </summary>
		private readonly HashSet<FormField> _pinned = new HashSet<FormField>();
		/// <summary>
		/// Phrases put back in the subject, passed to every parse; cleared for each new
		/// appointment.
		/// </summary>
		private readonly List<QuickTaskVeto> _vetoes = new List<QuickTaskVeto>();
		/// <summary>
		/// True while the composer is filling the form in itself, so the change events raised by
		/// doing so are not mistaken for the user editing a field.
		/// </summary>
		private bool _isSyncing;
		/// <summary>
		/// The text the composer last wrote into a field, which PinIfChanged compares an edit with.
		/// </summary>
		private readonly Dictionary<FormField, string> _applied = new Dictionary<FormField, string>();
		private readonly ObservableCollection<CategoryChoice> _categoryChoices = new ObservableCollection<CategoryChoice>();
		/// <summary>
		/// By account entry id; only non-empty lists are kept.
		/// </summary>
		private readonly Dictionary<string, IReadOnlyList<OutlookCategoryInfo>> _categoryCache = new Dictionary<string, IReadOnlyList<OutlookCategoryInfo>>(StringComparer.OrdinalIgnoreCase);
		private IReadOnlyList<ComposerAccount> _accounts = new List<ComposerAccount>();

		public QuickAppointmentComposer() : this(null, null) {
		}

		public QuickAppointmentComposer(string defaultAccountEntryId, IReadOnlyList<ComposerAccount> accounts = null) {
			InitializeComponent();
			ClickAway.Attach(locationPopup, () => (UIElement)locationBox);
			UpdateChipStripVisibility();
			UpdateSlotBar();

			// Accounts come before the default account, since the fallback default is the first
			// account.
			SetAccounts(accounts);
			_defaultAccount = ResolveDefaultAccount(defaultAccountEntryId);

			InitialiseControls();
			InitialisePeople();
			// Parsed last, once the combos are filled and _people exists, because
			// UpdatePrimaryButton does nothing while _people is null.
			ReparseInput();

			IsVisibleChanged += OnVisibilityChanged;
			KeyDown += Composer_KeyDown;
		}

		private void Composer_KeyDown(object sender, KeyEventArgs e) {
			if (e.Key == Key.Escape) {
				Cancelled?.Invoke(this, EventArgs.Empty);
				e.Handled = true;
			} else if (e.Key == Key.Enter) {
				okBtn_Click(okBtn, new RoutedEventArgs());
				e.Handled = true;
			}
		}

		private void Composer_Loaded(object sender, RoutedEventArgs e) {
			FocusInput();
			AlignPlaceholder();
		}

		/// <summary>
		/// Move the placeholder to where the caret sits in an empty field. Asking the text box for
		/// the first character's rectangle gives its left edge and the padding is taken from that,
		/// so it follows whatever padding the theme sets rather than guessing.
		/// </summary>
		private void AlignPlaceholder() {
			Rect caret = inputBox.GetRectFromCharacterIndex(0);
			// Before layout the rectangle can be empty or have an infinite left edge; the margin
			// is then left as it was.
			if (!caret.IsEmpty && !double.IsInfinity(caret.Left)) {
				inputPlaceholder.Margin = new Thickness(caret.Left, 0, 0, 0);
			}
		}

		private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) {
			if (IsVisible) {
				FocusInput();
			}
		}

		private void FocusInput() {
			// Deferred to Input priority so focus is given after the visibility change and layout
			// have been processed.
			Dispatcher.BeginInvoke(new Action(() => {
				if (IsEditing) {
					subjectBox.Focus();
					Keyboard.Focus(subjectBox);
				} else {
					inputBox.Focus();
					Keyboard.Focus(inputBox);
					inputBox.CaretIndex = inputBox.Text.Length;
				}
			}), DispatcherPriority.Input);
		}

		/// <summary>
		/// A non-empty list replaces the current one unless it is the same. A missing or empty list
		/// discovers accounts only when none are known yet. The combo is rebuilt only when the list
		/// changed.
		/// </summary>
		private void SetAccounts(IReadOnlyList<ComposerAccount> accounts) {
			if (accounts != null && accounts.Count > 0) {
				if (SameAccounts(accounts)) {
					return;
				}

				_accounts = accounts;
			} else if (_accounts.Count == 0) {
				// The caller did not pass any, so they are discovered here.
				_accounts = ComposerAccounts.Discover();
			} else {
				return;
			}

			if (accountCombo != null) {
				PopulateAccounts();
			}
		}

		private bool SameAccounts(IReadOnlyList<ComposerAccount> accounts) {
			// Order counts. Entry ids are compared case-insensitively and labels exactly, so a
			// relabelled account still rebuilds the combo.
			if (_accounts.Count != accounts.Count) {
				return false;
			}

			for (int i = 0; i < accounts.Count; i++) {
				if (!string.Equals(_accounts[i].EntryId, accounts[i].EntryId, StringComparison.OrdinalIgnoreCase)
					|| !string.Equals(_accounts[i].Label, accounts[i].Label, StringComparison.Ordinal)) {
					return false;
				}
			}

			return true;
		}

		private void PopulateAccounts() {
			// Read before Clear drops the selection; it is restored afterwards, or the first
			// account is selected.
			string selected = SelectedAccount();

			accountCombo.Items.Clear();
			foreach (ComposerAccount account in _accounts) {
				accountCombo.Items.Add(new ComboBoxItem { Content = account.Label, Tag = account.EntryId });
			}

			if (!string.IsNullOrEmpty(selected)) {
				SelectAccount(selected);
			}
		}

		private string ResolveDefaultAccount(string defaultAccountEntryId) {
			if (!string.IsNullOrEmpty(defaultAccountEntryId)) {
				return defaultAccountEntryId;
			}

			// The first account's entry id, or null when there are no accounts.
			return GetFallbackAccountEntryId();
		}

		private void InitialiseControls() {
			_isSyncing = true;
			// Filling the combos raises SelectionChanged; under _isSyncing those events pin
			// nothing.
			try {
				PopulateAccounts();

				// Tag holds the OlBusyStatus value as an int, which SelectBusy and SaveEdit match
				// on.
				busyCombo.Items.Add(new ComboBoxItem { Content = "Busy", Tag = (int)OlBusyStatus.olBusy });
				busyCombo.Items.Add(new ComboBoxItem { Content = "Free", Tag = (int)OlBusyStatus.olFree });
				busyCombo.Items.Add(new ComboBoxItem { Content = "Tentative", Tag = (int)OlBusyStatus.olTentative });
				busyCombo.Items.Add(new ComboBoxItem { Content = "Out of office", Tag = (int)OlBusyStatus.olOutOfOffice });
				busyCombo.Items.Add(new ComboBoxItem { Content = "Working elsewhere", Tag = (int)OlBusyStatus.olWorkingElsewhere });
				busyCombo.SelectedIndex = 0;

				categoryList.ItemsSource = _categoryChoices;
			} finally {
				_isSyncing = false;
			}
		}

		private void inputBox_TextChanged(object sender, TextChangedEventArgs e) {
			inputPlaceholder.Visibility = string.IsNullOrEmpty(inputBox.Text)
				? Visibility.Visible : Visibility.Collapsed;

			// A sentence that is not this one's any more says nothing about it.
			if (!_isSyncing) {
				HideReceipt();
			}

			ReparseInput();
		}

		private void ReparseInput() {
			// Parsed against the current moment, so relative words such as "tomorrow" resolve from
			// when they are typed. The vetoes keep put-back phrases in the subject.
			_parsed = QuickAppointmentParser.Parse(inputBox.Text, DateTime.Now, _vetoes);

			ApplyParsedToForm();
		}

		private void ApplyParsedToForm() {
			// The previous value is restored rather than false, so a caller that is already
			// syncing stays syncing.
			bool previous = _isSyncing;
			_isSyncing = true;
			try {
				if (!_pinned.Contains(FormField.Account)) {
					// Reset to the default account while nothing is typed, so deleting "personal" doesn't leave it stuck on it.
					SelectAccount(ResolveAccount(_parsed.Account) ?? _defaultAccount ?? GetFallbackAccountEntryId());
				}

				if (!_pinned.Contains(FormField.Title)) {
					subjectBox.Text = _parsed.Subject ?? string.Empty;
				}

				if (!_pinned.Contains(FormField.Location)) {
					locationBox.Text = _parsed.Location ?? string.Empty;
					// The text just written is recorded, so its TextChanged echo is not taken for
					// an edit. Only location and the two times compare this way; other fields pin
					// on any change made outside a sync.
					RecordApplied(FormField.Location, locationBox.Text);
				}

				if (!_pinned.Contains(FormField.StartDate)) {
					datePicker.SelectedDate = _parsed.Start.Date;
				}

				if (!_pinned.Contains(FormField.StartTime)) {
					startTimeField.Text = FormatTimeOfDay(_parsed.Start);
					RecordApplied(FormField.StartTime, startTimeField.Text);
				}

				if (!_pinned.Contains(FormField.EndDate)) {
					// The end is exclusive, so an all-day event ends on the day it still reads as.
					endDatePicker.SelectedDate = _parsed.AllDayEvent ? _parsed.End.Date.AddDays(-1) : _parsed.End.Date;
				}

				if (!_pinned.Contains(FormField.EndTime)) {
					endTimeField.Text = _parsed.AllDayEvent ? string.Empty : FormatTimeOfDay(_parsed.End);
					RecordApplied(FormField.EndTime, endTimeField.Text);
				}

				if (!_pinned.Contains(FormField.AllDay)) {
					allDayCheck.IsChecked = _parsed.AllDayEvent;
					startTimeField.IsEnabled = !_parsed.AllDayEvent;
					endTimeField.IsEnabled = !_parsed.AllDayEvent;
				}

				if (!_pinned.Contains(FormField.Category)) {
					RefreshCategoryChoices();
					SetSelectedCategories(_parsed.Categories);
				}

				if (!_pinned.Contains(FormField.Private)) {
					privateCheck.IsChecked = _parsed.IsPrivate;
				}

				if (!_pinned.Contains(FormField.Reminder)) {
					SetReminderMinutes(_parsed.ReminderMinutes ?? Settings.Default.NewAppointmentReminderMinutes);
				}

				// The sentence gives at most one zone, so any end zone is dropped.
				if (!_pinned.Contains(FormField.TimeZone)) {
					_zoneId = _parsed.TimeZoneId;
					_endZoneId = null;
				}

				if (!_pinned.Contains(FormField.Location)) {
					OnlineMeetingProvider online = OnlineMeetingProviders.Find(_parsed.OnlineProvider);
					// An online provider is taken only when the sentence names no location; a
					// typed place wins. A room is dropped, since the box holds one location.
					if (online != null && string.IsNullOrWhiteSpace(_parsed.Location)) {
						_onlineProvider = online.Key;
						_room = null;
						locationBox.Text = online.LocationText;
						RecordApplied(FormField.Location, locationBox.Text);
					} else if (online == null && _onlineProvider != null) {
						// The sentence no longer asks for one, and the box still holds the text chosen before.
						_onlineProvider = null;
					}
				}

				UpdateLocationChrome();
				UpdateReminderLabel();
				UpdateZoneChrome();
				UpdatePrimaryButton();
			} finally {
				_isSyncing = previous;
			}

			UpdateFieldChrome();
			UpdateSpanNote();
			okBtn.IsEnabled = !string.IsNullOrWhiteSpace(subjectBox.Text);
		}

		/// <summary>
		/// Set under the two dates whenever they differ: an appointment that runs past its first
		/// day is an easy thing to make by accident, by leaving the end date alone.
		/// </summary>
		private void UpdateSpanNote() {
			DateTime? start = datePicker.SelectedDate?.Date;
			DateTime? end = endDatePicker.SelectedDate?.Date;

			if (!start.HasValue || !end.HasValue || end.Value <= start.Value) {
				spanNote.Text = string.Empty;
				return;
			}

			// Both days are counted. Start 3 March and end 5 March gives 2 + 1, "spans 3 days". An
			// end on or before the start shows nothing.
			int days = (int)(end.Value - start.Value).TotalDays + 1;
			spanNote.Text = "spans " + days.ToString() + " days";
		}

		private static string FormatTimeOfDay(DateTime value) {
			return TimeFormat.Short(value);
		}

		private static TimeSpan? ReadTime(TimeField field) {
			return field.Time;
		}

		private void RecordApplied(FormField field, string value) {
			_applied[field] = value ?? string.Empty;
		}

		/// <summary>
		/// Pin a field only if its value genuinely differs from what the composer last applied, so a no-op
		/// TextChanged (e.g. the subject box being reformatted) doesn't freeze the sentence box.
		/// </summary>
		private void PinIfChanged(FormField field, string current) {
			if (_isSyncing) {
				return;
			}

			string previous;
			if (!_applied.TryGetValue(field, out previous)) {
				previous = string.Empty;
			}

			// Compared case-insensitively, so changing only the case of a parsed value does not
			// pin it. The new text becomes the baseline for the next comparison.
			if (!string.Equals(previous, current ?? string.Empty, StringComparison.CurrentCultureIgnoreCase)) {
				RecordApplied(field, current);
				Pin(field);
			}
		}

		private void Pin(FormField field) {
			// Ignored during a sync, so the composer's own writes never pin a field.
			if (_isSyncing) {
				return;
			}

			_pinned.Add(field);
			UpdateFieldChrome();
		}

		private void pinButton_Click(object sender, RoutedEventArgs e) {
			string tag = (sender as Button)?.Tag as string;
			FormField field;
			if (tag == null || !Enum.TryParse(tag, out field)) {
				return;
			}

			// Unpinning gives the field back to the sentence at once. The button's Tag must be a
			// FormField name.
			_pinned.Remove(field);
			ApplyParsedToForm();
		}

		private void UpdateFieldChrome() {
			// Only these eight fields have a button. BusyStatus, AllDay, Private, Reminder and
			// TimeZone can be pinned but show no mark.
			accountPin.Visibility = PinVisibility(FormField.Account);
			subjectPin.Visibility = PinVisibility(FormField.Title);
			locationPin.Visibility = PinVisibility(FormField.Location);
			categoryPin.Visibility = PinVisibility(FormField.Category);
			datePin.Visibility = PinVisibility(FormField.StartDate);
			endDatePin.Visibility = PinVisibility(FormField.EndDate);
			startTimePin.Visibility = PinVisibility(FormField.StartTime);
			endTimePin.Visibility = PinVisibility(FormField.EndTime);

			RebuildChips();
		}

		private Visibility PinVisibility(FormField field) {
			// The fields already show what the appointment says. Letting it be pinned off would do
			// nothing to the saved appointment, and the form would quietly disagree with itself.
			if (IsEditing) {
				return Visibility.Hidden;
			}

			// A blank column reads as an accident, so the space is always there.
			return _pinned.Contains(field) ? Visibility.Visible : Visibility.Hidden;
		}

		/// <summary>
		/// The marks laid on what was typed: each recognised setting tinted, with a button that puts
		/// it back in the subject; each word put back, with a button that reads it as a setting
		/// again; and dates that cannot be one. Geometry comes from the text box's own layout, so
		/// it follows the wrapping rather than recomputing it.
		/// </summary>
		private PhraseMarks _marks;

		private void RebuildChips() {
			if (_marks == null) {
				_marks = new PhraseMarks(inputBox, markHighlights, markButtons);
			}

			string typed = inputBox.Text ?? string.Empty;
			var set = new List<PhraseMark>();

			// A date that cannot be one points at the word left in the subject.
			int impossibleSearchFrom = 0;
			foreach (string impossible in QuickTaskParser.FindImpossibleDates(typed)) {
				// Each search starts after the previous match, so the same impossible date written
				// twice marks each occurrence in turn. A text not found is skipped.
				int impossibleAt = typed.IndexOf(impossible, impossibleSearchFrom, StringComparison.OrdinalIgnoreCase);
				if (impossibleAt < 0) {
					continue;
				}

				impossibleSearchFrom = impossibleAt + impossible.Length;
				var say = new PhraseMark {
					Start = impossibleAt,
					Length = impossible.Length,
					Kind = PhraseMarkKind.Impossible,
					Tooltip = impossible + " is not a date. There is no such day in that month, so it "
						+ "has been left in the subject. Correct it, or set the date below by hand.",
				};
				say.Buttons.Add(new PhraseMarkButton("!", "Not a date", null));
				set.Add(say);
			}

			foreach (QuickTaskSpan span in _parsed.Spans) {
				if (span.Field == QuickTaskField.Unknown) {
					continue;
				}

				// Found by the text it consumed, since the offset is taken against this sentence.
				int at = span.Start;
				int length = span.Length;
				// A zero-length span that has text is placed at its first case-insensitive
				// occurrence, or left with no length when the text is absent.
				if (length == 0 && !string.IsNullOrEmpty(span.Text)) {
					at = typed.IndexOf(span.Text, StringComparison.OrdinalIgnoreCase);
					length = at < 0 ? 0 : span.Text.Length;
				}

				QuickTaskSpan captured = span;
				var mark = new PhraseMark {
					Start = at,
					Length = length,
					Kind = PhraseMarkKind.Reading,
					Tooltip = span.Display + " - understood \"" + span.Text + "\" as "
						+ DescribeField(span.Field),
				};
				mark.Buttons.Add(new PhraseMarkButton("✕", "Put \"" + span.Text + "\" back in the subject",
					() => {
						// Put back by its text, which the next parse leaves in the subject; that
						// parse also rebuilds these marks.
						_vetoes.Add(new QuickTaskVeto(captured.Text, null));
						ReparseInput();
					}));

				set.Add(mark);
			}

			foreach (QuickTaskVeto veto in _vetoes.ToList()) {
				int at = string.IsNullOrEmpty(veto.Text)
					? -1
					: typed.IndexOf(veto.Text, StringComparison.OrdinalIgnoreCase);
				// A rejected phrase is marked only where its text is still present and does not
				// overlap any mark already placed. Readings and impossible dates therefore win.
				// The spans are half-open: [at, at + length).
				if (at < 0 || set.Any(m => at < m.Start + m.Length && m.Start < at + veto.Text.Length)) {
					continue;
				}

				QuickTaskVeto captured = veto;
				var say = new PhraseMark {
					Start = at,
					Length = veto.Text.Length,
					Kind = PhraseMarkKind.Rejected,
					Tooltip = "Rejected - left in the subject",
				};
				say.Buttons.Add(new PhraseMarkButton("↺", "Read \"" + veto.Text + "\" as a setting again",
					() => {
						// Removing the veto and reparsing lets the phrase be read as a setting
						// again.
						_vetoes.Remove(captured);
						ReparseInput();
					}));
				set.Add(say);
			}

			_marks.Set(set);
		}

		private static string DescribeField(QuickTaskField field) {
			switch (field) {
				case QuickTaskField.StartDate:
				case QuickTaskField.DueDate:
					return "the date";
				case QuickTaskField.StartTime:
				case QuickTaskField.DueTime:
				case QuickTaskField.ReminderTime:
					return "the time";
				case QuickTaskField.Duration:
					return "how long it runs";
				case QuickTaskField.Location:
					return "the location";
				case QuickTaskField.Category:
					return "a category";
				case QuickTaskField.Account:
					return "an account";
				case QuickTaskField.Private:
					return "marking it private";
				case QuickTaskField.Reminder:
					return "the reminder";
				case QuickTaskField.TimeZone:
					return "the time zone";
				case QuickTaskField.Online:
					return "an online meeting";
				default:
					return "part of the subject";
			}
		}

		private void helpButton_Click(object sender, RoutedEventArgs e) {
			// The width animates to zero on closing, so under 1 means closed or closing.
			SetHelpOpen(helpPanel.Width < 1);
		}

		/// <summary>
		/// Widen or narrow the guide, and ask the host to move the window out by the same amount, so
		/// the form itself keeps its width. The guide's width is measured (its panel and its two
		/// borders) rather than a guessed constant. The effect is a guide beside the form rather
		/// than one that replaces it.
		/// </summary>
		private void SetHelpOpen(bool open) {
			// The width already shown, counted only while visible, so a half-finished animation is
			// measured as it stands.
			double before = helpPanel.Visibility == Visibility.Visible ? helpPanel.ActualWidth : 0;
			double after = 0;
			if (open) {
				helpPanel.Visibility = Visibility.Visible;
				helpPanel.UpdateLayout();
				// Measured with unlimited width, up to the scroller's own height limit, to get the
				// guide's natural width. The borders are added on top: 0 left and 1 right.
				helpScroller.Measure(new Size(double.PositiveInfinity, helpScroller.MaxHeight));
				after = helpScroller.DesiredSize.Width + helpPanel.BorderThickness.Left + helpPanel.BorderThickness.Right;
			}

			helpButton.ToolTip = open ? "Hide the guide" : "What can I type here?";

			var animation = new DoubleAnimation(after, TimeSpan.FromMilliseconds(180)) {
				EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
			};
			if (!open) {
				// Collapsed only if still closed when the animation ends, so reopening it during
				// the close is not undone.
				animation.Completed += (s, args) => {
					if (helpPanel.Width < 1) {
						helpPanel.Visibility = Visibility.Collapsed;
					}
				};
			}

			helpPanel.BeginAnimation(FrameworkElement.WidthProperty, animation);

			double change = after - before;
			// Tiny differences are not sent, to avoid resizing the window for nothing. A guide
			// measuring 300 asks for +301 when it opens and −301 when it closes.
			if (Math.Abs(change) > 0.5) {
				WidthChangeRequested?.Invoke(this, change);
			}
		}

		/// <summary>The width of the form, beside the guide.</summary>
		public double FormWidth {
			get { return formColumn.Width; }
			set { formColumn.Width = value; }
		}

		/// <summary>Raised when the compact form is asked to show the rest of its fields.</summary>
		public event EventHandler Expanded;
		/// <summary>
		/// Raised with how much the window has to widen (or narrow) to keep the form's own width the
		/// same while the guide opens or closes.
		/// </summary>
		public event EventHandler<double> WidthChangeRequested;

		/// <summary>
		/// True while the composer is showing only its sentence box, which is how it opens in
		/// Outlook, so its one line fits Outlook's narrow inspector. Where there is room the whole
		/// form is shown from the start.
		/// </summary>
		public bool IsCompact {
			get { return _isCompact; }
			set {
				if (_isCompact == value) {
					return;
				}

				_isCompact = value;
				detailsPanel.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
				moreBtn.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
				UpdateChipStripVisibility();
			}
		}

		/// <summary>
		/// Reveal the rest of the form and let the host bring the window out to where that set of
		/// fields fits.
		/// </summary>
		private void moreBtn_Click(object sender, RoutedEventArgs e) {
			IsCompact = false;
			Expanded?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Put this same composer on screen again after it has been used, with what it had so far
		/// gone: reopening it otherwise meant closing MyPA first, to get a composer that started
		/// empty, which is what "new" has to start with.
		/// </summary>
		public void PrepareForReuse(string defaultAccountEntryId, IReadOnlyList<ComposerAccount> accounts = null) {
			formTitle.Text = "New Appointment";
			SetAccounts(accounts);
			_defaultAccount = ResolveDefaultAccount(defaultAccountEntryId);
			_editing = null;
			_hasCreatedAppointments = false;
			_categoryCache.Clear();
			HideReceipt();
			ResetForNextAppointment();
			ApplyModeChrome();
		}

		private void cancelBtn_Click(object sender, RoutedEventArgs e) {
			Cancelled?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// True when something was put into Outlook's calendar here, so the host must refresh the
		/// planner even when the form is closed with Cancel: the appointment is only in the
		/// calendar, and would otherwise look not to have been saved at all.
		/// </summary>
		public bool HasCreatedAppointments => _hasCreatedAppointments;

		public event EventHandler Cancelled;
		public event EventHandler<OutlookAppointment> AppointmentSaved;
		public event EventHandler<OutlookAppointment> ShowAppointmentRequested;

		/// <summary>
		/// "Notes" while setting up, and "Invitation Message" from <see cref="UpdatePrimaryButton"/>
		/// when there is someone to invite: then the text goes to them, and the tooltip on the box
		/// says so.
		/// </summary>
		private void UpdateNotesLabel() {
			bool inviting = _people?.Keys.Any() ?? false;
			notesLabel.Text = inviting ? "Invitation Message" : "Notes";
			notesBox.ToolTip = inviting ? "Sent to everyone invited, in the invitation." : null;
		}

		private void notesExpander_Click(object sender, RoutedEventArgs e) {
			NotesExpander.Toggle(notesBox, notesExpander);
		}

		private void InitialisePeople() {
			_people = new PeopleFieldViewModel(() => Planner.Singleton?.Contacts.Snapshot() ?? ContactBookSnapshot.Empty);
			// Who is invited decides the button's wording, and who a slot has to suit.
			_people.Changed += (s, e) => { UpdatePrimaryButton(); SlotPartiesChanged(); };
			peopleEditor.DataContext = _people.Editor;
			peopleEditor.CloseRequested += (s, e) => Cancelled?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Who to invite when this is opened from somewhere that already has addresses: "New meeting".</summary>
		public void PrefillPeople(IEnumerable<string> keys) {
			// Null keys load an empty list.
			_people?.Load(null, keys?.ToList() ?? System.Linq.Enumerable.Empty<string>().ToList());
			UpdatePrimaryButton();
		}

		/// <summary>
		/// Put the form back to making a new appointment, with no one invited.
		/// </summary>
		public void BeginCreate() {
			// Only leaves edit mode and clears the invitees; the fields keep what they hold.
			_editing = null;
			_people?.Load(null, null);
			ApplyModeChrome();
		}

		/// <summary>
		/// Fill the form for an appointment that already exists in Outlook and switch to changing
		/// it. The sentence box is hidden because what was typed belonged to the new
		/// appointment, not to this one, and every field takes what the appointment says, so
		/// nothing here is taken to be a change until a field is edited.
		/// </summary>
		public void BeginEdit(OutlookAppointment appointment, IReadOnlyList<ComposerAccount> accounts = null) {
			if (appointment == null) {
				throw new ArgumentNullException(nameof(appointment));
			}

			formTitle.Text = "Edit Appointment";
			SetAccounts(accounts);
			// ResetForNextAppointment reparses and updates the button, so it has to run while the
			// form is still in create mode.
			_editing = null; // so the fields below do not read as changes of intent
			ResetForNextAppointment();
			_editing = appointment;
			_scope = ScopeOf(appointment);

			bool previous = _isSyncing;
			_isSyncing = true;
			try {
				SelectAccount(appointment.AccountEntryId);
				subjectBox.Text = appointment.Title ?? string.Empty;
				locationBox.Text = appointment.Location ?? string.Empty;

				datePicker.SelectedDate = appointment.StartTime.Date;
				allDayCheck.IsChecked = appointment.AllDayEvent;

				if (appointment.AllDayEvent) {
					// The last day shown is the day before Outlook's exclusive end.
					DateTime lastDay = appointment.EndTime.Date.AddDays(-1);
					// Outlook's all-day end is the midnight after the last day: 3 March all day
					// ends 4 March 00:00 and shows as 3 March. An end no later than the start's
					// midnight is clamped to the start day.
					endDatePicker.SelectedDate = lastDay < appointment.StartTime.Date ? appointment.StartTime.Date : lastDay;
					startTimeField.Text = string.Empty;
					endTimeField.Text = string.Empty;
				} else {
					endDatePicker.SelectedDate = appointment.EndTime.Date;
					startTimeField.Text = FormatTimeOfDay(appointment.StartTime);
					endTimeField.Text = FormatTimeOfDay(appointment.EndTime);
				}

				SelectBusy(appointment.BusyStatus);
				privateCheck.IsChecked = appointment.IsPrivate;
				SetReminderMinutes(appointment.ReminderMinutes);

				_zoneId = appointment.StartTimeZoneId;
				// The end zone is kept only when it differs from the start's, matching how
				// ChooseZone stores it.
				_endZoneId = appointment.EndTimeZoneId != null && appointment.EndTimeZoneId != appointment.StartTimeZoneId
					? appointment.EndTimeZoneId : null;
				UpdateZoneChrome();

				var names = SplitCategories(appointment.Category);
				// _parsed is replaced so the category list still offers names this account does
				// not have.
				_parsed = new QuickAppointmentInfo { Categories = names };
				RefreshCategoryChoices();
				SetSelectedCategories(names);
			} finally {
				_isSyncing = previous;
			}

			// Everything above is the appointment said back, so none of it is a change.
			_pinned.Clear();
			// The three fields compared by PinIfChanged get their baseline, so only a real edit
			// pins them.
			_applied.Clear();
			RecordApplied(FormField.Location, locationBox.Text);
			RecordApplied(FormField.StartTime, startTimeField.Text);
			RecordApplied(FormField.EndTime, endTimeField.Text);

			_people.Load(appointment.Attendees, null);

			ApplyModeChrome();
			UpdateSpanNote();
			UpdateFieldChrome();

			// The appointment's own time zones are read from Outlook afterwards, so opening it does
			// not have to wait for them.
			_ = LoadZonesFromOutlookAsync(appointment);
		}

		/// <summary>
		/// What a meeting allows the calendar to change, told apart because the calendar is not the
		/// whole meeting. Its time, subject and place are part of the invitation, so they are
		/// changed in Outlook, which sends the update.
		/// </summary>
		private static EditScope ScopeOf(OutlookAppointment appointment) {
			// A recurring item is read-only here whatever its meeting status. MeetingStatus 0 is
			// olNonMeeting, a plain appointment.
			if (appointment.Recurring) {
				return EditScope.None;
			}

			return appointment.MeetingStatus != 0 ? EditScope.CalendarOnly : EditScope.Full;
		}

		/// <summary>
		/// What the form shows depends on whether an appointment is loaded into it. When
		/// editing, the form is the appointment's details, with only what this form may change
		/// left enabled.
		/// </summary>
		private void ApplyModeChrome() {
			bool editing = IsEditing;

			// The sentence box is for making a new appointment, so it is hidden while editing one.
			// Nothing is lost by hiding it: the reset before an edit clears it anyway.
			if (inputBox.Parent is UIElement sentencePanel) {
				// The whole grid around the sentence box is hidden, along with its marks and the
				// help button.
				sentencePanel.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
			}

			markButtons.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
			UpdateChipStripVisibility();

			formDescription.Text = editing
				? "Change anything about the appointment below and press Save. Its notes are edited in Outlook."
				: "Say what, when and where in a sentence. Invite anyone and it becomes a meeting, sent from Outlook.";

			// Notes is not read back from Outlook, so showing it while editing would present an empty
			// box as though the appointment had no notes. They are edited in Outlook's own form.
			bool notesWanted = !editing && !_isCompact;
			notesPanel.Visibility = notesWanted ? Visibility.Visible : Visibility.Collapsed;
			notesLabel.Visibility = notesPanel.Visibility;

			// New: everything enabled. Full: everything. CalendarOnly: show-as, categories and
			// people. None: none of those.
			bool fullEdit = !editing || _scope == EditScope.Full;
			bool calendarOnly = !editing || _scope != EditScope.None;

			// The appointment's account is not changed from here.
			accountCombo.IsEnabled = !editing;

			subjectBox.IsEnabled = fullEdit;
			locationBox.IsEnabled = fullEdit;
			datePicker.IsEnabled = fullEdit;
			endDatePicker.IsEnabled = fullEdit;
			allDayCheck.IsEnabled = fullEdit;
			// Times also stay off for an all-day appointment.
			startTimeField.IsEnabled = fullEdit && !allDayCheck.IsChecked.GetValueOrDefault();
			endTimeField.IsEnabled = fullEdit && !allDayCheck.IsChecked.GetValueOrDefault();

			busyCombo.IsEnabled = calendarOnly;
			categoryButton.IsEnabled = calendarOnly;
			peopleEditor.IsEnabled = calendarOnly;

			editScopeNote.Text = editing ? ScopeNote() : string.Empty;
			editScopeNote.Visibility = string.IsNullOrEmpty(editScopeNote.Text) ? Visibility.Collapsed : Visibility.Visible;

			outlookLinkLine.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
			outlookLinkText.Text = editing ? "Open in Outlook…" : "Create in Outlook…";
			outlookLink.ToolTip = editing
				? "Save these changes and open the appointment in Outlook, for the notes and everything else this form does not change."
				: "Open Outlook's own form, with what you have typed.";

			UpdatePrimaryButton();
		}

		/// <summary>Why a field is read-only, and what would be needed to change it.</summary>
		private string ScopeNote() {
			switch (_scope) {
				case EditScope.CalendarOnly:
					// olMeeting is the organiser's own meeting; any other non-zero status is read
					// as someone else's.
					return _editing.MeetingStatus == (int)OlMeetingStatus.olMeeting
						? "Your meeting. Its time, subject and place are part of the invitation, so changing them "
							+ "sends an update - do that in Outlook."
						: "Someone else's meeting. How it shows in your calendar and its category are yours; "
							+ "the rest, and your reply, are in Outlook.";
				case EditScope.None:
					return "Part of a recurring series. Change it in Outlook, where you choose between this "
						+ "one and the series.";
				default:
					return null;
			}
		}

		/// <summary>
		/// With somebody chipped in, the same button addresses an invitation instead of an appointment,
		/// and says so. Asking for "Create" when the point of it is the meeting is how that is missed.
		/// </summary>
		private void UpdatePrimaryButton() {
			if (_people == null) {
				return;
			}

			// A room makes it an invitation only for a new appointment. When editing, only people
			// invite, since the room is not booked from here.
			bool inviting = _people.Keys.Count > 0 || (!IsEditing && _room != null);
			bool online = !IsEditing && !inviting && _onlineProvider != null;
			// Invitation, then online meeting, then Save when editing, else Add.
			okBtn.Content = inviting ? "Invite in Outlook…" : online ? "Create in Outlook…" : (IsEditing ? "Save" : "Add");

			// Notes are what an invitation carries, and it is what they are asked for there.
			UpdateNotesLabel();
			// An online meeting widens the padding like an invitation, but only after the notes
			// label has been set, so that label stays "Notes" without people.
			inviting |= online;

			// Width is cleared each time so the button fits its wording, and the padding widens
			// for the longer wording so the text sits centred at either.
			if (_okPadding == null) {
				_okPadding = okBtn.Padding;
			}

			Thickness at = _okPadding.Value;
			// NaN width lets the button size to its wording. The padding captured on the first
			// call is the base, and it widens to 14 on each side for the longer wordings.
			okBtn.Width = double.NaN;
			okBtn.MinWidth = 75;
			okBtn.Padding = inviting ? new Thickness(14, at.Top, 14, at.Bottom) : at;

			if (IsEditing) {
				// A recurring appointment is changed in Outlook, so with no one to invite there is
				// nothing for the button to do.
				okBtn.IsEnabled = inviting || _scope != EditScope.None;
			}
		}

		/// <summary>
		/// Put the form into Outlook as the change or the invitation it describes, for an appointment
		/// being edited or for one being created. Returns false when neither applies, which is the
		/// ordinary make-it case that <see cref="okBtn_Click"/> handles itself.
		/// </summary>
		private bool HandlePrimaryForEditOrInvite() {
			bool inviting = _people != null && _people.Keys.Count > 0;

			// A failed save still returns true, so the plain create path never runs while an
			// appointment is being edited.
			if (IsEditing) {
				if (!SaveEdit()) {
					return true;
				}

				if (inviting) {
					InviteToExisting();
				} else {
					Cancelled?.Invoke(this, EventArgs.Empty);
				}

				return true;
			}

			// A room alone, with no one else invited, still goes out as a meeting so the room is
			// booked as a resource.
			if (inviting || _room != null) {
				InviteToNew();
				return true;
			}

			if (_onlineProvider != null) {
				CreateOnlineInOutlook();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Hand an online meeting to Outlook's own window, where the provider's add-in adds the
		/// join link: the form holds no link. Sent to be opened once this has closed.
		/// </summary>
		private void CreateOnlineInOutlook() {
			// Everything needed is read before Cancelled is raised, so nothing the host does on
			// closing can change it. Outlook is opened at idle priority, after the close has been
			// handled.
			QuickAppointmentInfo appointment = BuildAppointmentFromForm();
			string accountEntryId = SelectedAccount() ?? _defaultAccount ?? GetFallbackAccountEntryId();

			Cancelled?.Invoke(this, EventArgs.Empty);

			Dispatcher.BeginInvoke(new Action(() => {
				Planner.Singleton?.DisplayNewAppointmentInOutlook(accountEntryId, appointment.Subject,
					appointment.Start, appointment.End, appointment);
			}), DispatcherPriority.ApplicationIdle);
		}

		/// <summary>
		/// Write the form back into the appointment it was opened on, through the planner's
		/// queue, which sends the change to Outlook.
		/// </summary>
		/// <returns>False when there was nothing there to save to, or the subject was left empty.</returns>
		private bool SaveEdit() {
			Planner planner = Planner.Singleton;
			if (_editing == null) {
				return false;
			}

			// The object the form was opened on is a snapshot, so the change is made against the
			// store's current copy of it.
			OutlookAppointment current = planner == null ? _editing : planner.Store.GetAppointment(_editing.StoreKey);
			if (current == null) {
				MessageBox.Show("This appointment has been changed or removed in Outlook since the form "
					+ "was opened, so there is nothing to save it to.", "Planner",
					MessageBoxButton.OK, MessageBoxImage.Information);
				Cancelled?.Invoke(this, EventArgs.Empty);
				return false;
			}

			var edit = new AppointmentEdit();
			// What the form now describes, applied to the copy too, so it matches what the queue
			// will have put into Outlook rather than what Outlook said when this was opened.
			OutlookAppointment updated = current.Clone();

			if (_scope == EditScope.Full) {
				// Only pinned fields are written back, and each only when it differs from the
				// store's current copy. A field that was pinned but set back to what it was adds
				// nothing to the edit.
				if (_pinned.Contains(FormField.Title)) {
					string title = (subjectBox.Text ?? string.Empty).Trim();
					// An empty subject stops the save before anything is applied. The form stays
					// open with the subject focused, and the caller gets false.
					if (title.Length == 0) {
						subjectBox.Focus();
						return false;
					}

					if (!string.Equals(title, current.Title, StringComparison.Ordinal)) {
						updated.Title = edit.Subject = title;
					}
				}

				if (_pinned.Contains(FormField.Location)) {
					string location = (locationBox.Text ?? string.Empty).Trim();
					if (!string.Equals(location, current.Location ?? string.Empty, StringComparison.Ordinal)) {
						updated.Location = edit.Location = location;
					}
				}

				// Any one timing field being pinned rebuilds both start and end from the whole
				// form, since a new start date alone still has to be paired with the end.
				bool timingChanged = _pinned.Contains(FormField.StartDate)
					|| _pinned.Contains(FormField.StartTime)
					|| _pinned.Contains(FormField.EndDate)
					|| _pinned.Contains(FormField.EndTime)
					|| _pinned.Contains(FormField.AllDay)
					|| _pinned.Contains(FormField.TimeZone);
				if (timingChanged) {
					QuickAppointmentInfo built = BuildAppointmentFromForm();
					DateTime localStart = built.LocalStart;
					DateTime localEnd = built.LocalEnd;

					if (built.AllDayEvent != current.AllDayEvent) {
						edit.AllDayEvent = built.AllDayEvent;
					}

					if (localStart != current.StartTime) {
						edit.Start = localStart;
					}

					if (localEnd != current.EndTime) {
						edit.End = localEnd;
					}

					// Zones are written only for a timed appointment, and only when a zone is
					// chosen or the zone field was pinned. Pinning back to none writes this
					// machine's zone. With no second zone the end takes the start's id.
					if (!built.AllDayEvent
						&& (built.TimeZoneId != null || _pinned.Contains(FormField.TimeZone))) {
						edit.StartTimeZoneId = built.TimeZoneId ?? TimeZoneInfo.Local.Id;
						edit.EndTimeZoneId = built.EndTimeZoneId ?? edit.StartTimeZoneId;
						updated.StartTimeZoneId = edit.StartTimeZoneId;
						updated.EndTimeZoneId = edit.EndTimeZoneId;
					}

					updated.AllDayEvent = built.AllDayEvent;
					updated.StartTime = updated.DisplayStartTime = localStart;
					updated.EndTime = updated.DisplayEndTime = localEnd;
				}
			}

			if (_scope != EditScope.None) {
				if (_pinned.Contains(FormField.Category)) {
					// Joined with ", " and compared ordinally with the stored string. The same set
					// written another way, such as "Red;Blue" against "Red, Blue", therefore
					// counts as a change and is rewritten.
					string categories = string.Join(", ", SelectedCategoryNames());
					if (!string.Equals(categories, current.Category ?? string.Empty, StringComparison.Ordinal)) {
						updated.Category = edit.Categories = categories;
					}
				}

				if (_pinned.Contains(FormField.BusyStatus)
					&& ((busyCombo.SelectedItem as ComboBoxItem)?.Tag is int busy)
					&& busy != current.BusyStatus) {
					edit.BusyStatus = busy;
					updated.BusyStatus = busy;
					updated.IsTentative = busy == (int)OlBusyStatus.olTentative;
					updated.IsOutOfOffice = busy == (int)OlBusyStatus.olOutOfOffice;
					updated.WorkingElsewhere = busy == (int)OlBusyStatus.olWorkingElsewhere;
				}

				if (_pinned.Contains(FormField.Private) && privateCheck.IsChecked.GetValueOrDefault() != current.IsPrivate) {
					edit.IsPrivate = updated.IsPrivate = privateCheck.IsChecked.GetValueOrDefault();
				}

				if (_pinned.Contains(FormField.Reminder)) {
					int? minutes = ReadReminderMinutes();
					if (minutes.HasValue && minutes.Value != current.ReminderMinutes) {
						edit.ReminderMinutes = minutes.Value;
						updated.ReminderMinutes = minutes.Value;
					}
				}
			}

			// With nothing changed, or no planner, nothing is queued. The save is still reported,
			// and _editing stays the snapshot rather than becoming the updated copy.
			if (edit.HasChanges && planner != null) {
				// Replanning is held off while the edit is applied.
				using (ReplanCoordinator.SuspendReplanning(true)) {
					planner.ApplyAppointmentEdit(updated, edit);
					_editing = updated;
				}
			}

			// Cleared so a second save from the same form writes only what was edited after this
			// one.
			_pinned.Clear();

			AppointmentSaved?.Invoke(this, _editing);
			return true;
		}

		/// <summary>
		/// Ask Outlook for the existing appointment's form, with the new people already in the To:
		/// line. Outlook sends the invitation only when that form is saved, which is the same thing the
		/// calendar's own "add an attendee" page does.
		/// </summary>
		private void InviteToExisting() {
			OutlookAppointment appointment = _editing;
			// Addresses are read before Cancelled, since that closes the form.
			IReadOnlyList<string> addresses = AddressesToInvite();

			Cancelled?.Invoke(this, EventArgs.Empty);

			AfterFlush(appointment, planner => {
				if (!planner.DisplayAppointmentWithAttendeesInOutlook(appointment.Id, addresses)) {
					MessageBox.Show("Outlook could not open this appointment to invite people to it.", "Planner",
						MessageBoxButton.OK, MessageBoxImage.Information);
				}
			});
		}

		/// <summary>
		/// Ask Outlook for its own appointment form scheduled as a meeting, with everyone chipped in
		/// in the To: line and the room as a resource. Sent from there, the same as making the
		/// meeting from the calendar itself.
		/// </summary>
		private void InviteToNew() {
			QuickAppointmentInfo appointment = BuildAppointmentFromForm();
			string accountEntryId = SelectedAccount() ?? _defaultAccount ?? GetFallbackAccountEntryId();
			IReadOnlyList<string> addresses = AddressesToInvite();
			// The room goes in as a resource rather than a To: address.
			IReadOnlyList<string> resources = !string.IsNullOrEmpty(appointment.RoomAddress)
				? new[] { appointment.RoomAddress }
				: Array.Empty<string>();

			Cancelled?.Invoke(this, EventArgs.Empty);

			Dispatcher.BeginInvoke(new Action(() => {
				Planner.Singleton?.DisplayNewMeetingInOutlook(accountEntryId, addresses, resources,
					appointment.Subject, appointment.Start, appointment.End, appointment);
			}), DispatcherPriority.ApplicationIdle);
		}

		/// <summary>
		/// Save what the form changed and open the appointment in Outlook's own form, for the notes
		/// and everything else this form does not change.
		/// </summary>
		private void OpenEditedInOutlook() {
			if (_editing == null) {
				return;
			}

			// A recurring appointment cannot be changed here, so it is opened without a save. A
			// refused save, such as an empty subject, keeps the form open.
			if (_scope != EditScope.None && !SaveEdit()) {
				return;
			}

			OutlookAppointment appointment = _editing;
			Cancelled?.Invoke(this, EventArgs.Empty);

			AfterFlush(appointment, planner => planner.ShowAppointmentInspector(appointment.Id));
		}

		/// <summary>
		/// Do something with the appointment in Outlook once the edits queued for it have been
		/// written, so Outlook's form does not open on the version before them.
		/// </summary>
		private void AfterFlush(OutlookAppointment appointment, Action<Planner> then) {
			Planner planner = Planner.Singleton;
			if (planner == null || appointment == null) {
				return;
			}

			// The key is read here so the background task does not touch the appointment object.
			string key = appointment.StoreKey;
			Task.Run(() => {
				try {
					// Waits up to 5 seconds on the thread pool for the queued edits to reach
					// Outlook. When they have not, Outlook is opened anyway and the fact is
					// logged.
					if (!planner.FlushAppointment(key, TimeSpan.FromSeconds(5))) {
						Logger.LogInfo("Opening an appointment in Outlook before its edits were written: a drain held the queue.");
					}
				} catch (Exception ex) {
					Logger.LogError("Could not send an appointment's edits ahead of opening it in Outlook.", ex);
				}
			}).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() => {
				// Back on the dispatcher. An appointment still marked provisional has no Outlook
				// item yet, so a message is shown instead of the action.
				if (OutlookDrain.IsProvisional(appointment.Id)) {
					MessageBox.Show("This appointment has not reached Outlook yet, so it cannot be opened there. Try again in a moment.",
						"Planner", MessageBoxButton.OK, MessageBoxImage.Information);
					return;
				}

				try {
					then(planner);
				} catch (Exception ex) {
					Logger.LogError("Could not open an appointment in Outlook.", ex);
				}
			}), DispatcherPriority.ApplicationIdle));
		}

		private IReadOnlyList<string> AddressesToInvite() {
			ContactBookSnapshot snapshot = Planner.Singleton?.Contacts.Snapshot() ?? ContactBookSnapshot.Empty;
			// Each key becomes its contact's primary address, or stays as typed when no contact is
			// found. Blanks are dropped, and addresses that differ only in case count once, the
			// first kept.
			return _people.Keys
				.Select(key => snapshot.Find(key)?.PrimaryAddress ?? key)
				.Where(address => !string.IsNullOrWhiteSpace(address))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();
		}

		private void SelectBusy(int busyStatus) {
			foreach (ComboBoxItem item in busyCombo.Items) {
				if (item.Tag is int status && status == busyStatus) {
					busyCombo.SelectedItem = item;
					return;
				}
			}

			// A status not in the list shows as Busy.
			busyCombo.SelectedIndex = 0;
		}

		private static List<string> SplitCategories(string value) {
			return (value ?? string.Empty)
				.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(c => c.Trim())
				.Where(c => c.Length > 0)
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();
		}

		private void UpdateZoneChrome() {
			if (zoneButton == null || zoneNote == null) {
				return;
			}

			TimeZoneInfo zone = TimeZoneNames.Find(_zoneId);
			TimeZoneInfo endZone = _endZoneId == null ? zone : TimeZoneNames.Find(_endZoneId);
			DateTime day = datePicker?.SelectedDate ?? DateTime.Today;

			if (zone == null) {
				zoneButtonText.Text = TimeZoneNames.ShortName(TimeZoneInfo.Local, DateTime.Now);
				zoneButton.Tag = null;
				zoneButton.ToolTip = "The times are in this machine's time zone, " + TimeZoneNames.LabelFor(TimeZoneInfo.Local)
					+ ". Click to put them in another.";
				zoneNote.Text = string.Empty;
				zoneNote.Visibility = Visibility.Collapsed;
				return;
			}

			bool twoZones = endZone != null && endZone.Id != zone.Id;
			string label = TimeZoneNames.ShortName(zone, day);
			if (twoZones) {
				label = label + " → " + TimeZoneNames.ShortName(endZone, day);
			}

			zoneButtonText.Text = label;
			zoneButton.Tag = "Chosen";
			zoneButton.ToolTip = twoZones
				? "Starts in " + TimeZoneNames.LabelFor(zone) + ", ends in " + TimeZoneNames.LabelFor(endZone) + ". Click to change."
				: "The times are in " + TimeZoneNames.LabelFor(zone) + ". Click to change.";
			zoneNote.Text = DescribeZonedTimesHere();
			zoneNote.Visibility = zoneNote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>What the times in the chosen zone come to in this machine's own, or empty when they are the same.</summary>
		private string DescribeZonedTimesHere() {
			TimeZoneInfo zone = TimeZoneNames.Find(_zoneId);
			if (zone == null || allDayCheck.IsChecked.GetValueOrDefault()) {
				return string.Empty;
			}

			DateTime? day = datePicker?.SelectedDate?.Date;
			TimeSpan? startTime = ReadTime(startTimeField);
			if (!day.HasValue || !startTime.HasValue) {
				return string.Empty;
			}

			DateTime there = day.Value + startTime.Value;
			DateTime here = TimeZoneNames.Convert(there, zone, TimeZoneInfo.Local);
			if (zone.Id == TimeZoneInfo.Local.Id) {
				return string.Empty;
			}

			string times = TimeFormat.Short(here);
			string otherDay = here.Date != there.Date ? ", " + here.ToString("ddd d MMM") : string.Empty;

			TimeZoneInfo endZone = _endZoneId == null ? zone : TimeZoneNames.Find(_endZoneId);
			TimeSpan? endTime = ReadTime(endTimeField);
			DateTime? endDay = endDatePicker?.SelectedDate?.Date ?? day;
			if (endZone != null && endTime.HasValue && endDay.HasValue) {
				DateTime endHere = TimeZoneNames.Convert(endDay.Value + endTime.Value, endZone, TimeZoneInfo.Local);
				times = times + " – " + TimeFormat.Short(endHere);
				if (endHere.Date != here.Date) {
					times = times + " " + endHere.ToString("ddd d MMM");
				}
			}

			return TimeFormat.Short(there) + " " + TimeZoneNames.ShortName(zone, there) + " is " + times + " here" + otherDay + ".";
		}

		private void zoneButton_Click(object sender, RoutedEventArgs e) {
			_pickingEndZone = false;
			zonePopup.IsOpen = !zonePopup.IsOpen;
		}

		private void zonePopup_Opened(object sender, EventArgs e) {
			zoneSearch.Text = string.Empty;
			RefreshZoneTarget();
			FillZoneList(string.Empty);
			zoneSearch.Focus();
		}

		private void RefreshZoneTarget() {
			zoneTargetText.Text = _pickingEndZone ? "Time zone of the end" : "Time zone of the times above";
			zoneEndLink.Inlines.Clear();
			zoneEndLink.Inlines.Add(_pickingEndZone
				? "Back to one zone for both"
				: _endZoneId != null ? "Change the end's zone" : "Different zone for the end");
		}

		private void zoneEndLink_Click(object sender, RoutedEventArgs e) {
			if (_pickingEndZone) {
				_pickingEndZone = false;
				if (_endZoneId != null) {
					_endZoneId = null;
					Pin(FormField.TimeZone);
					UpdateZoneChrome();
				}
			} else {
				_pickingEndZone = true;
			}

			RefreshZoneTarget();
			FillZoneList(zoneSearch.Text);
			zoneSearch.Focus();
		}

		private void zoneSearch_TextChanged(object sender, TextChangedEventArgs e) {
			zoneSearchHint.Visibility = string.IsNullOrEmpty(zoneSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
			FillZoneList(zoneSearch.Text);
		}

		private void zoneSearch_KeyDown(object sender, KeyEventArgs e) {
			if (e.Key == Key.Return) {
				TimeZoneRow row = (zoneList.SelectedItem ?? zoneList.Items.Cast<object>().FirstOrDefault()) as TimeZoneRow;
				if (row != null) {
					ChooseZone(row);
				}

				e.Handled = true;
				return;
			}

			if (e.Key == Key.Down && zoneList.Items.Count > 0) {
				zoneList.SelectedIndex = Math.Min(zoneList.Items.Count - 1, Math.Max(0, zoneList.SelectedIndex + 1));
				(zoneList.ItemContainerGenerator.ContainerFromIndex(zoneList.SelectedIndex) as ListBoxItem)?.Focus();
				e.Handled = true;
				return;
			}

			if (e.Key == Key.Escape) {
				zonePopup.IsOpen = false;
				e.Handled = true;
			}
		}

		private void zoneList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			if (zoneList.SelectedItem is TimeZoneRow row) {
				ChooseZone(row);
			}
		}

		private void zoneList_KeyDown(object sender, KeyEventArgs e) {
			if (e.Key == Key.Return && zoneList.SelectedItem is TimeZoneRow row) {
				ChooseZone(row);
				e.Handled = true;
				return;
			}

			if (e.Key == Key.Escape) {
				zonePopup.IsOpen = false;
				e.Handled = true;
			}
		}

		private void zoneList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			UpdateZonePreview(zoneList.SelectedItem as TimeZoneRow);
		}

		private void FillZoneList(string text) {
			DateTime day = datePicker?.SelectedDate ?? DateTime.Today;
			List<TimeZoneRow> rows = TimeZoneRows.For(text, day, null);
			zoneList.ItemsSource = rows;
			zoneList.SelectedIndex = rows.Count > 0 ? 0 : -1;
			UpdateZonePreview(rows.FirstOrDefault());
		}

		private void UpdateZonePreview(TimeZoneRow row) {
			if (zonePreview == null) {
				return;
			}

			TimeZoneInfo zone = row == null ? null : TimeZoneNames.Find(row.Id);
			DateTime? day = datePicker?.SelectedDate?.Date;
			TimeSpan? startTime = ReadTime(startTimeField);
			if (zone == null || !day.HasValue || !startTime.HasValue || allDayCheck.IsChecked.GetValueOrDefault()) {
				zonePreview.Text = string.Empty;
				return;
			}

			DateTime there = day.Value + startTime.Value;
			DateTime here = TimeZoneNames.Convert(there, zone, TimeZoneInfo.Local);
			zonePreview.Text = zone.Id == TimeZoneInfo.Local.Id
				? TimeFormat.Short(there) + " here, as now."
				: TimeFormat.Short(there) + " " + TimeZoneNames.ShortName(zone, there) + " would be " + TimeFormat.Short(here)
					+ " here" + (here.Date != there.Date ? ", " + here.ToString("ddd d MMM") : string.Empty) + ".";
		}

		internal void ChooseZoneByName(string name) {
			TimeZoneInfo zone = TimeZoneNames.Resolve(name);
			if (zone == null) {
				return;
			}

			ChooseZone(new TimeZoneRow { Id = zone.Id, Label = TimeZoneNames.LabelFor(zone) });
		}

		private void ChooseZone(TimeZoneRow row) {
			if (row == null) {
				return;
			}

			// The machine's own zone is the same as none.
			string id = string.Equals(row.Id, TimeZoneInfo.Local.Id, StringComparison.OrdinalIgnoreCase) ? null : row.Id;
			// Picking an end zone equal to the start's clears it, since one zone for both is the
			// ordinary case. Picking an end zone while the start is this machine's sets the start
			// to the local id explicitly, so _endZoneId never stands alone.
			if (_pickingEndZone) {
				_endZoneId = string.Equals(id, _zoneId, StringComparison.OrdinalIgnoreCase) ? null : id;
				if (_endZoneId != null && _zoneId == null) {
					_zoneId = TimeZoneInfo.Local.Id;
				}
			} else {
				_zoneId = id;
				_endZoneId = null;
			}

			if (id != null) {
				TimeZoneRows.Remember(id);
			}

			_pickingEndZone = false;
			zonePopup.IsOpen = false;
			Pin(FormField.TimeZone);
			UpdateZoneChrome();
		}

		/// <summary>
		/// Read the zones Outlook holds for the appointment being edited, and show its times in
		/// them when they are not this machine's.
		/// </summary>
		private async Task LoadZonesFromOutlookAsync(OutlookAppointment appointment) {
			Planner planner = Planner.Singleton;
			if (planner == null || appointment == null || planner.IsOffline || string.IsNullOrEmpty(appointment.Id)) {
				return;
			}

			if (OutlookDrain.IsProvisional(appointment.Id)) {
				return;
			}

			(string, string)? zones = null;
			try {
				await OutlookApplicationContext.RunOnMainThreadAsync(() => {
					zones = planner.ReadAppointmentTimeZones(appointment.Id);
				}, CancellationToken.None).ConfigureAwait(true);
			} catch (Exception ex) {
				Logger.LogVerbose("Could not read the appointment's time zones: " + ex.Message);
				return;
			}

			// The form may have moved to another appointment during the await, or the user may
			// have chosen a zone by hand. Either way the answer no longer applies.
			if (!zones.HasValue || !ReferenceEquals(_editing, appointment) || _pinned.Contains(FormField.TimeZone)) {
				return;
			}

			TimeZoneInfo startZone = TimeZoneNames.Find(zones.Value.Item1);
			TimeZoneInfo endZone = TimeZoneNames.Find(zones.Value.Item2) ?? startZone;
			// Nothing to show when there is no start zone, or when the start is this machine's
			// zone and the end has none or the same one.
			if (startZone == null || startZone.Id == TimeZoneInfo.Local.Id && (endZone == null || endZone.Id == startZone.Id)) {
				return;
			}

			_zoneId = startZone.Id;
			_endZoneId = endZone != null && endZone.Id != startZone.Id ? endZone.Id : null;

			if (!appointment.AllDayEvent) {
				bool previous = _isSyncing;
				_isSyncing = true;
				try {
					// Stored times are in this machine's zone. They are converted into the
					// appointment's zones and written under _isSyncing, so showing them pins
					// nothing.
					DateTime start = TimeZoneNames.Convert(appointment.StartTime, TimeZoneInfo.Local, startZone);
					DateTime end = TimeZoneNames.Convert(appointment.EndTime, TimeZoneInfo.Local, endZone ?? startZone);
					datePicker.SelectedDate = start.Date;
					endDatePicker.SelectedDate = end.Date;
					startTimeField.Text = FormatTimeOfDay(start);
					endTimeField.Text = FormatTimeOfDay(end);
				} finally {
					_isSyncing = previous;
				}
			}

			UpdateZoneChrome();
		}

		private void UpdateLocationChrome() {
			if (locationNote == null) {
				return;
			}

			string text = (locationBox.Text ?? string.Empty).Trim();
			if (locationPlaceholder != null) {
				locationPlaceholder.Visibility = text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
			}

			// A room or provider stays chosen only while the box still says it.
			if (_room != null && !string.Equals(text, _room.Name, StringComparison.OrdinalIgnoreCase)) {
				_room = null;
			}

			OnlineMeetingProvider online = OnlineMeetingProviders.Find(_onlineProvider);
			if (online != null && !string.Equals(text, online.LocationText, StringComparison.OrdinalIgnoreCase)) {
				_onlineProvider = null;
			}

			string note = null;
			if (_room != null) {
				note = "Booked as a resource when the invitation is sent";
				bool? free = RoomAvailability(_room);
				if (free == true) {
					note += " · free at this time";
				} else if (free == false) {
					note += " · busy at this time";
				}

				note += ".";
			} else if (online != null) {
				note = "Opens in Outlook, where the " + online.Name + " button adds the join link.";
			}

			locationNote.Text = note ?? string.Empty;
			locationNote.Visibility = note == null ? Visibility.Collapsed : Visibility.Visible;
			// Dropping a room changes who a slot has to suit, so the slots are found again when
			// they were found for the room.
			SlotPartiesChanged();
		}

		private bool? RoomAvailability(MeetingRoom room) {
			if (room == null) {
				return null;
			}

			bool? free;
			if (!_roomFree.TryGetValue(room.Address, out free)) {
				return null;
			}

			return free;
		}

		private void locationBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			if (!locationBox.IsEnabled || locationPopup.IsOpen) {
				return;
			}

			// A click opens the whole list, unfiltered. It does nothing when the box is disabled
			// or the list is already open.
			OpenLocationPicker(string.Empty);
		}

		private void OpenLocationPicker(string filter) {
			// Kept so the list can be refilled the same way when rooms or their availability
			// arrive after it opened.
			_locationFilter = filter ?? string.Empty;
			EnsurePlaces();
			_ = EnsureRoomsAsync();
			FillLocationList(_locationFilter);
			locationPopup.IsOpen = true;
		}

		private void LocationTextTyped() {
			if (_isSyncing || locationPopup == null) {
				return;
			}

			string text = (locationBox.Text ?? string.Empty).Trim();
			_locationFilter = text;
			EnsurePlaces();
			_ = EnsureRoomsAsync();
			FillLocationList(text);
			// Opened only when something can be chosen or is still loading, so typing a new place
			// closes an empty list.
			locationPopup.IsOpen = locationList.Items.Cast<LocationRow>().Any(r => r.IsChoice || r.IsLoading);
		}

		private void locationBox_PreviewKeyDown(object sender, KeyEventArgs e) {
			if (!locationPopup.IsOpen) {
				if (e.Key == Key.Down) {
					OpenLocationPicker((locationBox.Text ?? string.Empty).Trim());
					e.Handled = true;
				}

				return;
			}

			if (e.Key == Key.Escape) {
				locationPopup.IsOpen = false;
				e.Handled = true;
				return;
			}

			if (e.Key == Key.Return) {
				LocationRow row = locationList.SelectedItem as LocationRow
					?? locationList.Items.Cast<LocationRow>().FirstOrDefault(r => r.IsChoice);
				if (row != null && row.IsChoice) {
					ChooseLocation(row);
				}

				e.Handled = true;
				return;
			}

			if (e.Key == Key.Down || e.Key == Key.Up) {
				MoveLocationSelection(e.Key == Key.Down ? 1 : -1);
				e.Handled = true;
			}
		}

		/// <summary>Move the selection to the next row that can be chosen, over the headers, wrapping at either end.</summary>
		private void MoveLocationSelection(int delta) {
			List<LocationRow> rows = locationList.Items.Cast<LocationRow>().ToList();
			if (rows.Count == 0) {
				return;
			}

			// Steps over headers and the loading line, wrapping, for at most one full pass. With
			// rows Header, A, B, Header, C and B selected, Down goes to C; Down again wraps to A.
			int index = locationList.SelectedIndex;
			for (int i = 0; i < rows.Count; i++) {
				index += delta;
				if (index < 0) {
					index = rows.Count - 1;
				}

				if (index >= rows.Count) {
					index = 0;
				}

				if (rows[index].IsChoice) {
					break;
				}
			}

			locationList.SelectedIndex = index;
			locationList.ScrollIntoView(locationList.SelectedItem);
		}

		private void locationList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			if (locationList.SelectedItem is LocationRow row && row.IsChoice) {
				ChooseLocation(row);
			}
		}

		private void ChooseLocation(LocationRow row) {
			if (row == null || !row.IsChoice) {
				return;
			}

			bool previous = _isSyncing;
			// Under _isSyncing, so TextChanged neither pins nor reopens the filtered list. The
			// field is pinned once, explicitly, below.
			_isSyncing = true;
			try {
				switch (row.Kind) {
					case LocationKind.Place:
						_room = null;
						_onlineProvider = null;
						locationBox.Text = row.Place.Name;
						break;
					case LocationKind.Room:
						// _room is set before the text is written, so the location chrome run by
						// TextChanged sees the box match the room's name and keeps it.
						_room = row.Room;
						_onlineProvider = null;
						locationBox.Text = row.Room.Name;
						break;
					case LocationKind.Online:
						_room = null;
						_onlineProvider = row.Provider.Key;
						locationBox.Text = row.Provider.LocationText;
						break;
				}
			} finally {
				_isSyncing = previous;
			}

			locationPopup.IsOpen = false;
			Pin(FormField.Location);
			UpdateLocationChrome();
			UpdateReminderLabel();
			UpdatePrimaryButton();
			locationBox.CaretIndex = locationBox.Text.Length;

			if (_room != null) {
				_ = RefreshRoomAvailabilityAsync();
			}
		}

		private void FillLocationList(string filter) {
			var rows = new List<LocationRow>();
			string key = (filter ?? string.Empty).Trim();
			bool filtering = key.Length > 0;

			List<OnlineMeetingProvider> online = OnlineMeetingProviders.Installed()
				.Where(p => !filtering
					|| p.Name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0
					|| p.Words.Any(w => w.StartsWith(key, StringComparison.OrdinalIgnoreCase)))
				.ToList();
			if (online.Count > 0) {
				rows.Add(new LocationRow { Kind = LocationKind.Header, Label = "Online" });
				foreach (OnlineMeetingProvider provider in online) {
					rows.Add(new LocationRow {
						Kind = LocationKind.Online,
						Provider = provider,
						Label = provider.Name + " meeting",
						Detail = "link added in Outlook",
						Mark = "\uE8CD",
					});
				}
			}

			if (_roomsLoading) {
				rows.Add(new LocationRow { Kind = LocationKind.Header, Label = "Rooms" });
				rows.Add(new LocationRow { Kind = LocationKind.Loading, Label = "Loading the account's rooms…" });
			} else {
				// A room matches when the filter appears anywhere in its name or starts any of its
				// words. Up to 8 are shown while filtering and 6 otherwise; places use the same
				// limits.
				List<MeetingRoom> rooms = (_rooms ?? Array.Empty<MeetingRoom>())
					.Where(r => !filtering
						|| r.Name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0
						|| r.Name.Split(' ').Any(w => w.StartsWith(key, StringComparison.OrdinalIgnoreCase)))
					.Take(filtering ? 8 : 6)
					.ToList();
				if (rooms.Count > 0) {
					rows.Add(new LocationRow { Kind = LocationKind.Header, Label = "Rooms" });
					foreach (MeetingRoom room in rooms) {
						bool? free = RoomAvailability(room);
						rows.Add(new LocationRow {
							Kind = LocationKind.Room,
							Room = room,
							Label = room.Name,
							Mark = "\uE8B7",
							Detail = free == true ? "free at this time" : free == false ? "busy at this time" : "booked as a resource",
						});
					}
				}
			}

			IReadOnlyList<PlaceUse> places = PlaceHistory.Search(_places, key, filtering ? 8 : 6);
			if (places.Count > 0) {
				rows.Add(new LocationRow { Kind = LocationKind.Header, Label = "Places you have used" });
				foreach (PlaceUse place in places) {
					rows.Add(new LocationRow {
						Kind = LocationKind.Place,
						Place = place,
						Label = place.Name,
						Detail = PlaceHistory.Describe(place, DateTime.Now),
						Mark = "\uE707",
					});
				}
			}

			locationList.ItemsSource = rows;
			// The first row that can be chosen, or -1 when there are only headers or the loading
			// line.
			locationList.SelectedIndex = rows.FindIndex(r => r.IsChoice);
		}

		private void EnsurePlaces() {
			// Built once from the store and kept until ForgetLocationChoices. Locations that look
			// online by the keyword setting are left out, up to 50 places.
			if (_places != null) {
				return;
			}

			IReadOnlyList<OutlookAppointment> appointments = Planner.Singleton?.Store?.Snapshot()?.Appointments;
			IList<string> keywords = Settings.Default.RemoteMeetingLocationKeywordsList;
			_places = appointments != null
				? PlaceHistory.RecentPlaces(appointments, DateTime.Now, location => OnlineMeetingProviders.IsOnlineLocation(location, keywords), 50)
				: Array.Empty<PlaceUse>();
		}

		private async Task EnsureRoomsAsync() {
			// A list already read and not empty is kept; an empty one is read again the next time
			// the picker opens.
			if (_roomsLoading || _rooms != null && _rooms.Count > 0) {
				return;
			}

			Planner planner = Planner.Singleton;
			if (planner == null) {
				return;
			}

			string account = SelectedAccount() ?? _defaultAccount;
			IReadOnlyList<MeetingRoom> rooms = null;
			_roomsLoading = true;
			try {
				if (planner.IsOffline) {
					await Task.Delay(3500).ConfigureAwait(true);
					rooms = planner.Rooms(account);
				} else {
					await OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.Interactive, TimeSpan.FromSeconds(90),
						() => { rooms = planner.Rooms(account); },
						"Reading the account's rooms for the Location field", null, false).ConfigureAwait(true);
				}
			} catch (Exception ex) {
				Logger.LogError("The rooms could not be read for the Location field.", ex);
			} finally {
				_roomsLoading = false;
			}

			// A failed read leaves an empty list, so the Rooms section is simply absent.
			_rooms = rooms ?? Array.Empty<MeetingRoom>();
			Logger.LogInfo(string.Format("Location field: {0} room(s) from the address book.", _rooms.Count));

			if (locationPopup.IsOpen) {
				FillLocationList(_locationFilter);
			}

			_ = RefreshRoomAvailabilityAsync();
		}

		/// <summary>
		/// Ask whether the chosen room and the first of the others are free at the form's time, so
		/// the list and the note under the field can say so.
		/// </summary>
		private async Task RefreshRoomAvailabilityAsync() {
			Planner planner = Planner.Singleton;
			if (planner == null || _rooms == null || _rooms.Count == 0) {
				return;
			}

			DateTime? day = datePicker?.SelectedDate?.Date;
			TimeSpan? startTime = ReadTime(startTimeField);
			TimeSpan? endTime = ReadTime(endTimeField);
			if (!day.HasValue || !startTime.HasValue || allDayCheck.IsChecked.GetValueOrDefault()) {
				return;
			}

			// With no end time the room is asked about for an hour, and so is an end at or before
			// the start. For example, 10:00 with no end is asked about for 10:00–11:00.
			DateTime start = day.Value + startTime.Value;
			DateTime end = (endDatePicker?.SelectedDate?.Date ?? day.Value)
				+ (endTime ?? startTime.Value.Add(TimeSpan.FromHours(1)));
			if (end <= start) {
				end = start.AddHours(1);
			}

			// The chosen room first, then the first 12 of the list. Each address is asked about
			// only once, even when the chosen room is among them.
			var wanted = new List<MeetingRoom>();
			if (_room != null) {
				wanted.Add(_room);
			}

			wanted.AddRange(_rooms.Take(12));
			var answers = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);

			Action readRooms = () => {
				foreach (MeetingRoom room in wanted) {
					if (!answers.ContainsKey(room.Address)) {
						answers[room.Address] = planner.IsFree(room.Address, start, end);
					}
				}
			};

			try {
				if (planner.IsOffline) {
					readRooms();
				} else {
					await OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.Interactive, TimeSpan.FromSeconds(60),
						readRooms, "Reading rooms' free/busy for the Location field", null, false).ConfigureAwait(true);
				}
			} catch (Exception ex) {
				Logger.LogVerbose("Room availability could not be read: " + ex.Message);
				return;
			}

			// Merged into what was known, so rooms not asked about this time keep their last
			// answer. A failed read leaves every earlier answer in place.
			foreach (KeyValuePair<string, bool?> answer in answers) {
				_roomFree[answer.Key] = answer.Value;
			}

			if (locationPopup.IsOpen) {
				FillLocationList(_locationFilter);
			}

			UpdateLocationChrome();
		}

		private void ForgetLocationChoices() {
			_room = null;
			_onlineProvider = null;
			_places = null;
			_rooms = null;
			_roomFree.Clear();
			if (locationPopup != null) {
				locationPopup.IsOpen = false;
			}
		}

		internal void ChooseLocationByName(string name) {
			EnsurePlaces();

			OnlineMeetingProvider online = OnlineMeetingProviders.FindByWord(name) ?? OnlineMeetingProviders.Find(name);
			if (online != null) {
				ChooseLocation(new LocationRow { Kind = LocationKind.Online, Provider = online });
				return;
			}

			if (_rooms == null && (Planner.Singleton?.IsOffline ?? false)) {
				_rooms = Planner.Singleton.Rooms(SelectedAccount() ?? _defaultAccount);
			}

			MeetingRoom room = (_rooms ?? Array.Empty<MeetingRoom>())
				.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
			if (room != null) {
				ChooseLocation(new LocationRow { Kind = LocationKind.Room, Room = room });
				return;
			}

			PlaceUse place = (_places ?? Array.Empty<PlaceUse>())
				.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
			if (place != null) {
				ChooseLocation(new LocationRow { Kind = LocationKind.Place, Place = place });
			}
		}

		private void UpdateSlotBar() {
			if (slotBar == null) {
				return;
			}

			bool showing = _slots.Count > 0 && _slotIndex >= 0 && _slotIndex < _slots.Count;
			slotPrevBtn.IsEnabled = showing && _slotIndex > 0;
			slotNextBtn.IsEnabled = showing && _slotIndex < _slots.Count - 1;
			slotPrevBtn.Visibility = slotNextBtn.Visibility = showing ? Visibility.Visible : Visibility.Collapsed;
			// _slotIndex is zero-based, so it is already the one-based number of the slot before.
			// Showing slot 3 of 5 (index 2), the buttons offer "Back to slot 2 of 5" and "On to
			// slot 4 of 5".
			slotPrevBtn.ToolTip = !showing
				? null
				: _slotIndex > 0
					? string.Format("Back to slot {0} of {1}", _slotIndex, _slots.Count)
					: string.Format("Slot 1 of {0}: the first", _slots.Count);
			slotNextBtn.ToolTip = !showing
				? null
				: _slotIndex < _slots.Count - 1
					? string.Format("On to slot {0} of {1}", _slotIndex + 2, _slots.Count)
					: string.Format("Slot {0} of {1}: the last", _slots.Count, _slots.Count);

			// Shown only when a finished search found nothing and left a message, not while
			// searching or after an error cleared the slots.
			widenText.Visibility = !showing && !_autoPicking && _slots.Count == 0 && _slotText != null
				? Visibility.Visible : Visibility.Collapsed;

			if (_autoPicking) {
				slotText.Text = "Finding a time…";
				slotText.ToolTip = null;
			} else if (showing) {
				MeetingSlot slot = _slots[_slotIndex];
				slotText.Text = DescribeSlot(slot) + " · " + DescribeVerdicts(slot);
				slotText.ToolTip = string.Format("Slot {0} of {1}", _slotIndex + 1, _slots.Count) + Environment.NewLine
					+ string.Join(Environment.NewLine, slot.Verdicts.Select(v => v.Party.Name + " — " + DescribeVerdict(v)));
			} else {
				slotText.Text = _slotText ?? string.Empty;
				slotText.ToolTip = null;
			}

			autoPickBtn.IsEnabled = !_autoPicking;
			autoPickBtn.Tag = showing ? "Chosen" : null;
			slotText.Visibility = _autoPicking || showing || !string.IsNullOrEmpty(_slotText)
				? Visibility.Visible : Visibility.Collapsed;
		}

		private string DescribeSlot(MeetingSlot slot) {
			TimeZoneInfo zone = TimeZoneNames.Find(_zoneId);
			// Slot times are in this machine's zone. They are shown, and written by ApplySlot, in
			// the form's chosen zone.
			DateTime start = zone == null ? slot.Start : TimeZoneNames.Convert(slot.Start, TimeZoneInfo.Local, zone);
			DateTime end = zone == null ? slot.End : TimeZoneNames.Convert(slot.End, TimeZoneInfo.Local, zone);
			string day = start.Date == DateTime.Today
				? "today"
				: start.Date == DateTime.Today.AddDays(1) ? "tomorrow" : start.ToString("ddd d MMM");
			string zoneName = zone == null ? string.Empty : " " + TimeZoneNames.ShortName(zone, start);
			return day + " " + TimeFormat.Short(start) + " – " + TimeFormat.Short(end) + zoneName;
		}

		private static string DescribeVerdicts(MeetingSlot slot) {
			// No verdicts means no one else is invited, so only the organiser's calendar was
			// consulted.
			if (slot.Verdicts.Count == 0) {
				return "you are free";
			}

			if (slot.IsClean) {
				return "everyone free";
			}

			return string.Join(", ", slot.Verdicts
				.Where(v => !v.IsClean)
				.Select(v => v.Party.Name + " " + (v.Status == Availability.Tentative ? "tentative" : "unknown")));
		}

		private static string DescribeVerdict(PartyVerdict verdict) {
			switch (verdict.Status) {
				case Availability.Free:
					return "free" + Because(verdict);
				case Availability.WorkingElsewhere:
					return "free, working elsewhere";
				case Availability.Tentative:
					return "tentative" + Because(verdict);
				case Availability.Unknown:
					return verdict.Note ?? "no availability known";
				default:
					return verdict.Note ?? verdict.Status.ToString().ToLowerInvariant();
			}
		}

		private static string Because(PartyVerdict verdict) {
			// A note that only repeats the status is not shown twice.
			if (!string.IsNullOrEmpty(verdict.Note) && verdict.Note != "free" && verdict.Note != "tentative") {
				return " (" + verdict.Note + ")";
			}

			return string.Empty;
		}

		/// <summary>Offer the lengths Auto Pick can look for, with the last one chosen ticked.</summary>
		private void autoPickBtn_Click(object sender, RoutedEventArgs e) {
			var menu = new ContextMenu { PlacementTarget = autoPickBtn, Placement = PlacementMode.Bottom };
			// Rounded to whole minutes so it matches a menu entry; -1 ticks none before a length
			// has been chosen.
			int current = _pickLength.HasValue ? (int)Math.Round(_pickLength.Value.TotalMinutes) : -1;
			foreach (int minutes in PickLengths) {
				var item = new MenuItem { Header = DescribeLength(minutes), IsChecked = minutes == current, Tag = minutes };
				int chosen = minutes;
				item.Click += (s, args) => AutoPickFor(chosen);
				menu.Items.Add(item);
			}

			menu.IsOpen = true;
		}

		private void AutoPickFor(int minutes) {
			_pickLength = TimeSpan.FromMinutes(minutes);
			_askAgain = true;
			_ = AutoPickAsync();
		}

		private static string DescribeLength(int minutes) {
			if (minutes < 60) {
				return minutes.ToString() + " minutes";
			}

			if (minutes % 60 == 0) {
				return minutes == 60 ? "1 hour" : (minutes / 60).ToString() + " hours";
			}

			// 90 gives "1.5 hours", written with the invariant culture. Whole hours are "1 hour"
			// or "2 hours", and under an hour is "45 minutes".
			return (minutes / 60d).ToString("0.#", CultureInfo.InvariantCulture) + " hours";
		}

		/// <summary>How long the form's own times make the appointment, or an hour when they say nothing sensible.</summary>
		private TimeSpan FormLength() {
			TimeSpan length;
			TimeSpan? startTime = ReadTime(startTimeField);
			TimeSpan? endTime = ReadTime(endTimeField);
			if (startTime.HasValue && endTime.HasValue) {
				DateTime end = (endDatePicker.SelectedDate?.Date ?? DateTime.Today) + endTime.Value;
				DateTime start = (datePicker.SelectedDate?.Date ?? DateTime.Today) + startTime.Value;
				length = end - start;
			} else {
				length = TimeSpan.FromHours(1);
			}

			// Anything at or under zero, or over 12 hours, is taken as an hour. For example, 23:00
			// to 01:00 with one date for both gives a negative length, so an hour is used.
			if (length <= TimeSpan.Zero || length > TimeSpan.FromHours(12)) {
				return TimeSpan.FromHours(1);
			}

			return length;
		}

		/// <summary>Find the slots again when who they were found for has changed since.</summary>
		private void SlotPartiesChanged() {
			// Only after a pick has succeeded, since _pickedFor is set then, and never while one
			// is running.
			if (_pickedFor == null || _autoPicking || slotBar == null) {
				return;
			}

			if (PartiesKey() == _pickedFor) {
				return;
			}

			_ = AutoPickAsync();
		}

		/// <summary>
		/// Account, invitees and room, lower-cased. Invitees are sorted so order and case do not
		/// count. For example "acc|ann@a,bob@b|room@r".
		/// </summary>
		private string PartiesKey() {
			string account = SelectedAccount() ?? _defaultAccount ?? GetFallbackAccountEntryId() ?? string.Empty;
			string[] people = _people == null
				? Array.Empty<string>()
				: _people.Keys.Select(k => k.Trim().ToLowerInvariant()).OrderBy(k => k, StringComparer.Ordinal).ToArray();
			return account + "|" + string.Join(",", people) + "|" + (_room?.Address ?? string.Empty).ToLowerInvariant();
		}

		private void slotPrevBtn_Click(object sender, RoutedEventArgs e) {
			StepSlot(-1);
		}

		private void slotNextBtn_Click(object sender, RoutedEventArgs e) {
			StepSlot(1);
		}

		private void widenLink_Click(object sender, RoutedEventArgs e) {
			_horizonWeeks *= 3;
			_ = AutoPickAsync();
		}

		private void StepSlot(int delta) {
			if (_slots.Count == 0) {
				return;
			}

			// Clamped rather than wrapped: stepping past either end stays on the first or last
			// slot.
			_slotIndex = Math.Max(0, Math.Min(_slots.Count - 1, _slotIndex + delta));
			ApplySlot(_slots[_slotIndex]);
			UpdateSlotBar();
		}

		private void ApplySlot(MeetingSlot slot) {
			TimeZoneInfo zone = TimeZoneNames.Find(_zoneId);
			DateTime start = zone == null ? slot.Start : TimeZoneNames.Convert(slot.Start, TimeZoneInfo.Local, zone);
			DateTime end = zone == null ? slot.End : TimeZoneNames.Convert(slot.End, TimeZoneInfo.Local, zone);

			// _applyingSlot keeps SlotFieldsEdited from discarding the slots while the slot's own
			// times are being written.
			_applyingSlot = true;
			bool previous = _isSyncing;
			_isSyncing = true;
			try {
				datePicker.SelectedDate = start.Date;
				endDatePicker.SelectedDate = end.Date;
				startTimeField.Text = FormatTimeOfDay(start);
				endTimeField.Text = FormatTimeOfDay(end);
				RecordApplied(FormField.StartTime, startTimeField.Text);
				RecordApplied(FormField.EndTime, endTimeField.Text);
			} finally {
				_isSyncing = previous;
				_applyingSlot = false;
			}

			// Pinned directly so a reparse of the sentence cannot move the times away from the
			// slot.
			_pinned.Add(FormField.StartDate);
			_pinned.Add(FormField.EndDate);
			_pinned.Add(FormField.StartTime);
			_pinned.Add(FormField.EndTime);
			UpdateFieldChrome();
			UpdateSpanNote();
			UpdateZoneChrome();
			UpdateLocationChrome();
		}

		/// <summary>The user has set the times by hand, so the slots found no longer describe the form.</summary>
		private void SlotFieldsEdited() {
			if (_applyingSlot || _isSyncing || _slots.Count == 0) {
				return;
			}

			_slots = Array.Empty<MeetingSlot>();
			_slotIndex = -1;
			_slotText = null;
			UpdateSlotBar();
		}

		/// <summary>
		/// Find times that suit everyone invited and the room: from their free/busy where it can be
		/// read, from what has been said of them where it cannot, and asking when nothing is known.
		/// </summary>
		private async Task AutoPickAsync() {
			if (_autoPicking) {
				return;
			}

			Planner planner = Planner.Singleton;
			if (planner == null) {
				return;
			}

			if (allDayCheck.IsChecked.GetValueOrDefault()) {
				_slotText = "Auto Pick finds a time of day: untick All day first.";
				UpdateSlotBar();
				return;
			}

			TimeSpan length = _pickLength ?? FormLength();
			string account = SelectedAccount() ?? _defaultAccount ?? GetFallbackAccountEntryId();
			string pickedFor = PartiesKey();
			// Taken once: only the run that follows choosing a length asks again about people
			// already described.
			bool askAgain = _askAgain;
			_askAgain = false;
			DateTime now = DateTime.Now;
			// Midnight today plus whole weeks. At 4 weeks that is 28 days from the start of today,
			// not from now.
			DateTime until = now.Date.AddDays(7 * _horizonWeeks);

			_autoPicking = true;
			_slotText = null;
			UpdateSlotBar();
			try {
				List<Wanted> wanted = PartiesWanted();
				var maps = new Dictionary<string, AvailabilityMap>(StringComparer.OrdinalIgnoreCase);

				Action readFreeBusy = () => {
					foreach (Wanted party in wanted) {
						if (!maps.ContainsKey(party.Address)) {
							maps[party.Address] = planner.FreeBusy(party.Address, now);
						}
					}
				};

				if (planner.IsOffline) {
					readFreeBusy();
				} else {
					await OutlookWork.RunAsync(ReplanCoordinator.Health, OutlookWorkKind.Interactive, TimeSpan.FromSeconds(90),
						readFreeBusy, "Reading free/busy for Auto Pick", null, false).ConfigureAwait(true);
				}

				// Only people can be unknown. A room's missing free/busy is passed on as no map,
				// without asking.
				List<Wanted> unknown = wanted
					.Where(p => p.Kind == PartyKind.Person && (!maps.TryGetValue(p.Address, out AvailabilityMap map) || map == null))
					.ToList();
				// Cancelling the question clears _pickedFor, so later changes to who is invited do
				// not start Auto Pick again on their own.
				if (unknown.Count > 0 && !AskAboutUnknown(unknown, askAgain)) {
					_autoPicking = false;
					_slotText = null;
					_pickedFor = null;
					UpdateSlotBar();
					return;
				}

				_pickedFor = pickedFor;

				List<Party> parties = wanted.Select(p => {
					maps.TryGetValue(p.Address, out AvailabilityMap map);
					SaidAvailability.TryGetValue(p.Address, out AvailabilityRules rules);
					return new Party(p.Name, p.Address, p.Kind, map, rules);
				}).ToList();
				OrganiserProfile organiser = planner.OrganiserProfile(account, now, until);

				IReadOnlyList<MeetingSlot> slots = await Task.Run<IReadOnlyList<MeetingSlot>>(
					() => SlotFinder.Find(length, now, until, organiser, parties, 30, 15)).ConfigureAwait(true);

				Logger.LogInfo(string.Format("Auto Pick: {0} slot(s) of {1:0} min in {2} weeks for ", slots.Count, length.TotalMinutes, _horizonWeeks)
					+ string.Join(", ", parties.Select(p => p.Name
						+ (p.Map != null ? " (free/busy)" : p.Rules != null && !p.Rules.IsEmpty ? " (as told)" : " (unknown)")))
					+ string.Format("; organiser busy {0}.", organiser.Busy.Count));

				_slots = slots;
				_slotIndex = slots.Count > 0 ? 0 : -1;
				_slotText = slots.Count > 0 ? null : string.Format("Nothing in the next {0} weeks that everyone can do.", _horizonWeeks);
				if (slots.Count > 0) {
					ApplySlot(slots[0]);
				}
			} catch (Exception ex) {
				Logger.LogError("Auto Pick could not find a time.", ex);
				_slots = Array.Empty<MeetingSlot>();
				_slotIndex = -1;
				_slotText = "Auto Pick could not read everyone's availability.";
			} finally {
				_autoPicking = false;
				UpdateSlotBar();
			}

			// Run again after finishing, since who is invited may have changed while the search
			// ran and the check is skipped during it.
			SlotPartiesChanged();
		}

		private List<Wanted> PartiesWanted() {
			ContactBookSnapshot contacts = Planner.Singleton?.Contacts.Snapshot() ?? ContactBookSnapshot.Empty;
			var wanted = new List<Wanted>();
			// Deduplicated by address case-insensitively, so two keys for one contact count once.
			// The room is added last, as a room.
			foreach (string key in _people.Keys) {
				Contact contact = contacts.Find(key);
				string address = contact?.PrimaryAddress ?? key;
				if (!string.IsNullOrWhiteSpace(address)
					&& !wanted.Any(w => string.Equals(w.Address, address, StringComparison.OrdinalIgnoreCase))) {
					wanted.Add(new Wanted { Name = contact?.DisplayName ?? key, Address = address, Kind = PartyKind.Person });
				}
			}

			if (_room != null) {
				wanted.Add(new Wanted { Name = _room.Name, Address = _room.Address, Kind = PartyKind.Room });
			}

			return wanted;
		}

		/// <summary>
		/// Ask when the people whose calendar cannot be read are available. Those already asked about
		/// this session are left out unless <paramref name="again"/>. False when the user cancels.
		/// </summary>
		private bool AskAboutUnknown(List<Wanted> unknown, bool again) {
			// Without again, people already described this session are left out. The dialog opens
			// with anything said of them before.
			List<Wanted> ask = again ? unknown : unknown.Where(p => !SaidAvailability.ContainsKey(p.Address)).ToList();
			if (ask.Count == 0) {
				return true;
			}

			List<AvailabilityWindow.Line> lines = ask
				.Select(p => new AvailabilityWindow.Line(p.Name, p.Address,
					SaidAvailability.TryGetValue(p.Address, out AvailabilityRules said) ? said : null))
				.ToList();
			DateTime now = DateTime.Now;
			string account = SelectedAccount() ?? _defaultAccount ?? GetFallbackAccountEntryId();
			IReadOnlyDictionary<DayOfWeek, (TimeSpan, TimeSpan)> hours = Planner.Singleton?.OrganiserProfile(account, now, now.AddDays(7))?.Hours;

			var dialog = new AvailabilityWindow(lines, hours, now);
			OwnDialog(dialog);
			if (!dialog.ShowDialog().GetValueOrDefault()) {
				return false;
			}

			// Every line's answer replaces what was said of that address before.
			foreach (AvailabilityWindow.Line line in dialog.Lines) {
				SayAvailability(line.Address, line.ToRules());
			}

			return true;
		}

		/// <summary>Own a dialog by whatever window hosts this control, which inside Outlook has no WPF window.</summary>
		private void OwnDialog(Window dialog) {
			if (dialog == null) {
				return;
			}

			// An HWND host, such as Outlook's window, owns the dialog by handle. Otherwise the WPF
			// window does.
			if (PresentationSource.FromVisual(this) is HwndSource source && source.Handle != IntPtr.Zero) {
				new WindowInteropHelper(dialog).Owner = source.Handle;
				return;
			}

			dialog.Owner = Window.GetWindow(this);
		}

		internal static void SayAvailability(string address, string text) {
			SayAvailability(address, AvailabilityPhraseParser.Parse(text ?? string.Empty, DateTime.Now));
		}

		internal static void SayAvailability(string address, AvailabilityRules rules) {
			if (string.IsNullOrWhiteSpace(address)) {
				return;
			}

			// Keyed by the trimmed address, case-insensitively, and shared by every composer for
			// the life of the process. Null rules are stored as AvailabilityRules.None.
			SaidAvailability[address.Trim()] = rules ?? AvailabilityRules.None;
		}

		internal void AutoPick() {
			_ = AutoPickAsync();
		}

		internal void AutoPickMinutes(string minutes) {
			// Anything unreadable, zero or negative asks for 30 minutes.
			AutoPickFor(int.TryParse(minutes, out int value) && value > 0 ? value : 30);
		}

		internal void SetAvailabilityTimeForTest(string field, string text) {
			AvailabilityWindow.Current?.SetTimeForTest(field, text);
		}

		internal void SayAvailabilityFor(string address, string text) {
			SayAvailability(address, text);
		}

		internal void AddPerson(string key) {
			if (string.IsNullOrWhiteSpace(key) || _people == null) {
				return;
			}

			List<string> keys = _people.Keys.ToList();
			if (!keys.Contains(key, StringComparer.OrdinalIgnoreCase)) {
				keys.Add(key.Trim());
			}

			_people.Load(null, keys);
			UpdatePrimaryButton();
			SlotPartiesChanged();
		}

		internal void StepSlotBy(string delta) {
			// Anything unreadable steps one slot forward.
			StepSlot(int.TryParse(delta, out int value) ? value : 1);
		}

		internal string SlotBarText => slotText?.Text ?? string.Empty;

		/// <summary>
		/// Open Outlook's own appointment form with what has been typed, to review or extend it
		/// there. Nothing is created here. When editing, the changes are saved first and the
		/// appointment itself is opened.
		/// </summary>
		private void createInOutlook_Click(object sender, RoutedEventArgs e) {
			if (IsEditing) {
				// "Open in Outlook…" on an existing appointment: save the form's changes and hand
				// the appointment to Outlook, so the notes can be written in Outlook's own form.
				OpenEditedInOutlook();
				return;
			}

			string accountEntryId = SelectedAccount() ?? _defaultAccount;

			DateTime? start = null;
			DateTime? end = null;
			DateTime? day = datePicker?.SelectedDate?.Date;
			if (day.HasValue) {
				TimeSpan? startTime = ReadTime(startTimeField);
				TimeSpan? endTime = ReadTime(endTimeField);
				// A day with no start time opens at midnight of that day. The end is passed only
				// when an end time is set, and the subject passed is the sentence as typed.
				start = day.Value.Add(startTime ?? TimeSpan.Zero);
				if (endTime.HasValue) {
					DateTime lastDay = endDatePicker?.SelectedDate?.Date ?? day.Value;
					end = lastDay.Add(endTime.Value);
				}
			}

			string subject = inputBox?.Text;
			QuickAppointmentInfo details = BuildAppointmentFromForm();

			Cancelled?.Invoke(this, EventArgs.Empty);

			Dispatcher.BeginInvoke(new Action(() => {
				Planner.Singleton?.DisplayNewAppointmentInOutlook(accountEntryId, subject, start, end, details);
			}), DispatcherPriority.ApplicationIdle);
		}

		private void RefreshCategoryChoices() {
			string account = SelectedAccount() ?? _defaultAccount ?? GetFallbackAccountEntryId();
			// The current selection is read before the list is rebuilt, so it survives the
			// rebuild.
			var selected = new HashSet<string>(SelectedCategoryNames(), StringComparer.OrdinalIgnoreCase);
			var choices = new List<KeyValuePair<string, Brush>>();

			foreach (OutlookCategoryInfo category in LoadCategories(account)) {
				choices.Add(new KeyValuePair<string, Brush>(category.Name, CategoryBrushHelper.ResolveBrush(category.Color)));
			}

			// Categories typed or chosen that the account does not have are still offered.
			foreach (string typed in (_parsed.Categories ?? new List<string>()).Concat(selected)) {
				// A typed name the account lacks is offered with a brush chosen by its name.
				if (!choices.Any(c => string.Equals(c.Key, typed, StringComparison.OrdinalIgnoreCase))) {
					choices.Add(new KeyValuePair<string, Brush>(typed, CategoryBrushHelper.ResolveBrush(typed)));
				}
			}

			_categoryChoices.Clear();
			foreach (KeyValuePair<string, Brush> choice in choices) {
				_categoryChoices.Add(new CategoryChoice(choice.Key, choice.Value) { IsSelected = selected.Contains(choice.Key) });
			}
		}

		private IReadOnlyList<OutlookCategoryInfo> LoadCategories(string accountEntryId) {
			if (string.IsNullOrEmpty(accountEntryId)) {
				return Array.Empty<OutlookCategoryInfo>();
			}

			IReadOnlyList<OutlookCategoryInfo> cached;
			if (_categoryCache.TryGetValue(accountEntryId, out cached)) {
				return cached;
			}

			IReadOnlyList<OutlookCategoryInfo> categories;
			try {
				categories = Planner.Singleton?.GetOutlookCategories(accountEntryId) ?? Array.Empty<OutlookCategoryInfo>();
			} catch {
				categories = Array.Empty<OutlookCategoryInfo>();
			}

			// An empty answer is not kept, so the next look asks again.
			if (categories.Count == 0) {
				return categories;
			}

			_categoryCache[accountEntryId] = categories;
			return categories;
		}

		private IEnumerable<string> SelectedCategoryNames() {
			return _categoryChoices.Where(c => c.IsSelected).Select(c => c.Name);
		}

		private void SetSelectedCategories(IEnumerable<string> names) {
			// Matched case-insensitively; null selects nothing.
			var wanted = new HashSet<string>(names ?? System.Linq.Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
			foreach (CategoryChoice choice in _categoryChoices) {
				choice.IsSelected = wanted.Contains(choice.Name);
			}

			UpdateCategoryButton();
		}

		private void UpdateCategoryButton() {
			List<string> names = SelectedCategoryNames().ToList();
			categoryButton.Content = names.Count == 0 ? "None" : string.Join(", ", names);
			categoryButton.ToolTip = names.Count == 0 ? "Choose categories" : string.Join(", ", names);
		}

		private void categoryButton_Click(object sender, RoutedEventArgs e) {
			RefreshCategoryChoices();
			categoryPopup.IsOpen = !categoryPopup.IsOpen;
		}

		private void categoryCheck_Changed(object sender, RoutedEventArgs e) {
			UpdateCategoryButton();
			Pin(FormField.Category);
		}

		private void accountCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			if (_isSyncing) {
				return;
			}

			Pin(FormField.Account);
			RefreshCategoryChoices();
			UpdateCategoryButton();
			SlotPartiesChanged();
		}

		private void subjectBox_TextChanged(object sender, TextChangedEventArgs e) {
			okBtn.IsEnabled = !string.IsNullOrWhiteSpace(subjectBox.Text);
			// The subject pins on any change outside a sync, unlike location and times, which
			// compare with the last applied value.
			Pin(FormField.Title);
		}

		private void locationBox_TextChanged(object sender, TextChangedEventArgs e) {
			PinIfChanged(FormField.Location, locationBox.Text);
			UpdateLocationChrome();
			LocationTextTyped();
			UpdateReminderLabel();
			UpdatePrimaryButton();
		}

		private void datePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e) {
			Pin(FormField.StartDate);
			SlotFieldsEdited();
			UpdateSpanNote();
			UpdateEndPicker();
			UpdateZoneChrome();
		}

		private void endDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e) {
			Pin(FormField.EndDate);
			SlotFieldsEdited();
			UpdateSpanNote();
			UpdateEndPicker();
			UpdateZoneChrome();
		}

		private void timeField_TimeChanged(object sender, RoutedEventArgs e) {
			UpdateEndPicker();
			PinTimeField(sender);
			SlotFieldsEdited();
			UpdateZoneChrome();
		}

		/// <summary>On a single day, the end's time list starts from the start's time.</summary>
		private void UpdateEndPicker() {
			if (endTimeField == null || startTimeField == null) {
				return;
			}

			DateTime? start = datePicker?.SelectedDate;
			DateTime? end = endDatePicker?.SelectedDate;
			bool sameDay = !end.HasValue || !start.HasValue || end.Value.Date == start.Value.Date;
			// On a single day the end's list starts at the start's time, so 14:00 offers ends from
			// 14:00. Across days there is no lower bound.
			endTimeField.StartTime = sameDay ? startTimeField.Time : null;
		}

		private void PinTimeField(object sender) {
			if (_isSyncing) {
				return;
			}

			TimeField field = sender as TimeField;
			string tag = field?.Tag as string;
			FormField formField;
			// The time field's Tag, "StartTime" or "EndTime", names its FormField.
			if (tag != null && Enum.TryParse(tag, out formField)) {
				PinIfChanged(formField, field.Text);
			}
		}

		private void busyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			Pin(FormField.BusyStatus);
		}

		private void allDayCheck_Changed(object sender, RoutedEventArgs e) {
			if (_isSyncing) {
				return;
			}

			bool allDay = allDayCheck.IsChecked.GetValueOrDefault();
			startTimeField.IsEnabled = !allDay;
			endTimeField.IsEnabled = !allDay;
			Pin(FormField.AllDay);
			UpdateReminderLabel();
			UpdateZoneChrome();
		}

		private void privateCheck_Changed(object sender, RoutedEventArgs e) {
			Pin(FormField.Private);
		}

		private void FillReminderChoices() {
			if (remindCombo.Items.Count > 0) {
				return;
			}

			foreach (var choice in ReminderChoices) {
				remindCombo.Items.Add(new ComboBoxItem { Content = choice.Label, Tag = choice.Minutes });
			}
		}

		private void remindCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			Pin(FormField.Reminder);
		}

		private void remindCombo_LostFocus(object sender, RoutedEventArgs e) {
			TidyTypedReminder();
		}

		private void remindCombo_KeyDown(object sender, KeyEventArgs e) {
			if (e.Key == Key.Return) {
				TidyTypedReminder();
			}
		}

		/// <summary>
		/// Put a typed reminder into the words the list uses, or back to the last one when it could
		/// not be read.
		/// </summary>
		private void TidyTypedReminder() {
			if (_isSyncing || remindCombo.SelectedItem != null) {
				return;
			}

			int? minutes = ReadReminderMinutes();
			int last = _lastReminderMinutes;
			bool previous = _isSyncing;
			_isSyncing = true;
			try {
				SetReminderMinutes(minutes ?? _lastReminderMinutes);
			} finally {
				_isSyncing = previous;
			}

			if (minutes.HasValue && minutes.Value != last) {
				Pin(FormField.Reminder);
			}

			_lastReminderMinutes = minutes ?? _lastReminderMinutes;
		}

		private int? ReadReminderMinutes() {
			if (remindCombo.SelectedItem is ComboBoxItem item && item.Tag is int chosen) {
				return chosen;
			}

			// Empty, "None" and "no reminder" all mean no reminder. Text that cannot be read gives
			// null, and negative values become 0.
			string text = (remindCombo.Text ?? string.Empty).Trim();
			if (text.Length == 0
				|| string.Equals(text, "None", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(text, "no reminder", StringComparison.OrdinalIgnoreCase)) {
				return 0;
			}

			int minutes;
			if (!QuickTaskParser.TryParseDurationText(text, out minutes)) {
				return null;
			}

			return Math.Max(0, minutes);
		}

		private void SetReminderMinutes(int minutes) {
			FillReminderChoices();
			minutes = Math.Max(0, minutes);
			foreach (ComboBoxItem item in remindCombo.Items) {
				if (item.Tag is int value && value == minutes) {
					remindCombo.SelectedItem = item;
					_lastReminderMinutes = minutes;
					return;
				}
			}

			remindCombo.SelectedItem = null;
			// A value not in the list is shown in words with no item selected, for example 45
			// minutes.
			remindCombo.Text = QuickTaskParser.DescribeDuration(minutes);
			_lastReminderMinutes = minutes;
		}

		/// <summary>
		/// Where the account uses the reminder as the time to travel, an appointment somewhere in
		/// person calls it that.
		/// </summary>
		private void UpdateReminderLabel() {
			if (remindLabel == null || remindNote == null) {
				return;
			}

			// The travel wording needs the setting on, a timed appointment and a location that
			// looks in person.
			bool travel = Settings.Default.UseReminderForCommute
				&& !allDayCheck.IsChecked.GetValueOrDefault()
				&& LooksInPerson(locationBox.Text);
			remindLabel.Text = travel ? "Travel Time" : "Remind";
			remindNote.Text = travel ? "Sets the reminder, which this account uses as the time to get there." : string.Empty;
			remindNote.Visibility = travel ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Any location containing one of these words anywhere counts as remote, so "Conference
		/// call room" is not in person. An empty location is not in person either.
		/// </summary>
		private static bool LooksInPerson(string location) {
			string text = (location ?? string.Empty).Trim();
			if (text.Length == 0) {
				return false;
			}

			string lower = text.ToLowerInvariant();
			foreach (string remote in new[] { "http", "teams", "zoom", "webex", "meet.", "skype", "online", "call", "phone", "dial" }) {
				if (lower.Contains(remote)) {
					return false;
				}
			}

			return true;
		}

		private void okBtn_Click(object sender, RoutedEventArgs e) {
			if (HandlePrimaryForEditOrInvite()) {
				return;
			}

			QuickAppointmentInfo appointment = BuildAppointmentFromForm();
			string accountEntryId = SelectedAccount() ?? _defaultAccount ?? GetFallbackAccountEntryId();
			if (string.IsNullOrWhiteSpace(appointment.Subject)) {
				subjectBox.Focus();
				return;
			}

			// With no planner or no account nothing is created, and the form is left as it is.
			if (Planner.Singleton == null || string.IsNullOrEmpty(accountEntryId)) {
				return;
			}

			OutlookAppointment created = Planner.Singleton.CreateQuickAppointment(accountEntryId, appointment);
			RequestReplanIfImminent(appointment);
			_hasCreatedAppointments = true;
			// Reset before the receipt is shown. Clearing the sentence under a sync does not hide
			// the receipt, so the receipt stays until the user types.
			ResetForNextAppointment();

			if (created != null) {
				ShowReceipt(created);
			}
		}

		private bool IsReceiptShowing => receiptLine.Visibility == Visibility.Visible;

		private void ShowReceipt(OutlookAppointment appointment) {
			_receiptAppointment = appointment;
			receiptText.Text = DescribeForReceipt(appointment);
			receiptLine.Visibility = Visibility.Visible;
			UpdateChipStripVisibility();
		}

		private void HideReceipt() {
			if (!IsReceiptShowing) {
				return;
			}

			_receiptAppointment = null;
			receiptLine.Visibility = Visibility.Collapsed;
			UpdateChipStripVisibility();
		}

		private void UpdateChipStripVisibility() {
			// The strip holds only the receipt, so it is shown only while there is one and only
			// when not editing.
			chipStrip.Visibility = IsReceiptShowing && !IsEditing ? Visibility.Visible : Visibility.Collapsed;
		}

		private static string DescribeForReceipt(OutlookAppointment appointment) {
			string when = MeetingDetails.DayText(appointment.StartTime, DateTime.Now, true);
			if (!appointment.AllDayEvent) {
				when = when + ", " + MeetingDetails.TimeText(appointment.StartTime, appointment.EndTime);
				TimeZoneInfo zone = TimeZoneNames.Find(appointment.StartTimeZoneId);
				// The start time in the appointment's zone is added only when that zone is not
				// this machine's.
				if (zone != null && zone.Id != TimeZoneInfo.Local.Id) {
					DateTime there = TimeZoneNames.Convert(appointment.StartTime, TimeZoneInfo.Local, zone);
					when = when + " (" + TimeFormat.Short(there) + " " + TimeZoneNames.ShortName(zone, there) + ")";
				}
			}

			return "Added: " + appointment.Title + " · " + when;
		}

		private void receiptLink_Click(object sender, RoutedEventArgs e) {
			OutlookAppointment appointment = _receiptAppointment;
			if (appointment != null) {
				ShowAppointmentRequested?.Invoke(this, appointment);
			}
		}

		/// <summary>An appointment today or tomorrow changes the plan, so a replan is asked for.</summary>
		private static void RequestReplanIfImminent(QuickAppointmentInfo info) {
			DateTime today = DateTime.Today;
			DateTime tomorrow = today.AddDays(1);
			DateTime firstDay = info.Start.Date;
			// The exclusive all-day end is moved back a day, and an end before the start is
			// treated as the start day. An all-day appointment tomorrow, or one that runs from
			// yesterday into today, both ask for a replan.
			DateTime lastDay = info.AllDayEvent ? info.End.Date.AddDays(-1) : info.End.Date;
			if (lastDay < firstDay) {
				lastDay = firstDay;
			}

			if (firstDay > tomorrow || lastDay < today) {
				return;
			}

			try {
				ReplanCoordinator.RequestQuietReplan(string.Format("New appointment \"{0}\" on {1:ddd dd MMM}", info.Subject, firstDay), false, null);
			} catch (Exception ex) {
				Logger.LogError("Unable to request a replan after adding an appointment", ex);
			}
		}

		/// <summary>
		/// What the form describes, as the appointment it would make: a missing start time is 9:00,
		/// a missing end an hour after the start.
		/// </summary>
		private QuickAppointmentInfo BuildAppointmentFromForm() {
			DateTime startDate = datePicker.SelectedDate?.Date ?? DateTime.Today;
			DateTime endDate = endDatePicker.SelectedDate?.Date ?? startDate;
			if (endDate < startDate) {
				endDate = startDate;
			}

			bool allDay = allDayCheck.IsChecked.GetValueOrDefault();

			DateTime start = allDay
				? startDate
				: startDate + (ReadTime(startTimeField) ?? TimeSpan.FromHours(9));

			DateTime end = allDay
				? endDate.AddDays(1)
				: endDate + (ReadTime(endTimeField) ?? start.TimeOfDay.Add(TimeSpan.FromHours(1)));
			// An end at or before the start becomes an hour after it. For example, 15:00 to 14:00
			// on one day becomes 15:00 to 16:00.
			if (end <= start) {
				end = start.AddHours(1);
			}

			var details = new QuickAppointmentInfo {
				Subject = (subjectBox.Text ?? string.Empty).Trim(),
				Start = start,
				End = end,
				AllDayEvent = allDay,
				Location = string.IsNullOrWhiteSpace(locationBox.Text) ? null : locationBox.Text.Trim(),
				Categories = SelectedCategoryNames().ToList(),
				Notes = string.IsNullOrWhiteSpace(notesBox.Text) ? null : notesBox.Text.Trim(),
				BusyStatus = (busyCombo.SelectedItem as ComboBoxItem)?.Tag as int?,
				IsPrivate = privateCheck.IsChecked.GetValueOrDefault(),
				ReminderMinutes = ReadReminderMinutes(),
				TimeZoneId = allDay ? null : _zoneId,
				// Only a second zone is carried: one zone for both ends is the ordinary case, and
				// leaving this null is what keeps that case exactly as it was.
				EndTimeZoneId = allDay ? null : _endZoneId,
				OnlineProvider = _onlineProvider,
				RoomAddress = _room?.Address,
				HasExplicitTime = !allDay,
			};

			return details;
		}

		private void ResetForNextAppointment() {
			_pinned.Clear();
			_vetoes.Clear();
			_applied.Clear();
			_parsed = new QuickAppointmentInfo();

			bool previous = _isSyncing;
			// Fields are written under a sync so nothing pins. People are reloaded and the empty
			// sentence is parsed afterwards, so every field refills from it.
			_isSyncing = true;
			try {
				inputBox.Text = string.Empty;
				notesBox.Text = string.Empty;
				NotesExpander.Set(notesBox, notesExpander, false);
				allDayCheck.IsChecked = false;
				startTimeField.IsEnabled = true;
				endTimeField.IsEnabled = true;
				busyCombo.SelectedIndex = 0;
				privateCheck.IsChecked = false;
				SetReminderMinutes(Settings.Default.NewAppointmentReminderMinutes);
				_zoneId = null;
				_endZoneId = null;
				_pickingEndZone = false;
				UpdateZoneChrome();
				_slots = Array.Empty<MeetingSlot>();
				_slotIndex = -1;
				_slotText = null;
				_horizonWeeks = DefaultHorizonWeeks;
				_pickLength = null;
				_pickedFor = null;
				UpdateSlotBar();
				ForgetLocationChoices();
				UpdateLocationChrome();
			} finally {
				_isSyncing = previous;
			}

			_people?.Load(null, null);
			ReparseInput();
			inputBox.Focus();
		}

		/// <summary>
		/// Pre-set the date. Called from the month calendar when it hands the composer off.
		/// </summary>
		public void PrefillDate(DateTime date) {
			if (datePicker == null) {
				return;
			}

			datePicker.SelectedDate = date.Date;
			// Pinned directly so the next reparse keeps the date. The end date is moved, and
			// pinned, only when it is on another day.
			_pinned.Add(FormField.StartDate);

			if (endDatePicker != null) {
				// The end moves to the same day.
				if (endDatePicker.SelectedDate == null || endDatePicker.SelectedDate.Value.Date != date.Date) {
					endDatePicker.SelectedDate = date.Date;
					_pinned.Add(FormField.EndDate);
				}
			}

			UpdateFieldChrome();
		}

		public void PrefillRange(DateTime start, DateTime end) {
			PrefillDate(start);
			if (endDatePicker != null) {
				endDatePicker.SelectedDate = end.Date;
				_pinned.Add(FormField.EndDate);
			}

			if (startTimeField != null) {
				startTimeField.Text = FormatTimeOfDay(start);
				RecordApplied(FormField.StartTime, startTimeField.Text);
				_pinned.Add(FormField.StartTime);
			}

			if (endTimeField != null) {
				endTimeField.Text = FormatTimeOfDay(end);
				RecordApplied(FormField.EndTime, endTimeField.Text);
				_pinned.Add(FormField.EndTime);
			}

			UpdateFieldChrome();
		}

		private void SelectAccount(string accountEntryId) {
			// An id that matches no item keeps the current selection, or selects the first account
			// when nothing is selected.
			foreach (ComboBoxItem item in accountCombo.Items) {
				if (string.Equals(item.Tag as string, accountEntryId, StringComparison.OrdinalIgnoreCase)) {
					accountCombo.SelectedItem = item;
					return;
				}
			}

			if (accountCombo.Items.Count > 0 && accountCombo.SelectedItem == null) {
				accountCombo.SelectedIndex = 0;
			}
		}

		private string SelectedAccount() {
			return (accountCombo.SelectedItem as ComboBoxItem)?.Tag as string;
		}

		/// <summary>
		/// Map a spoken account word to the account configured for it in settings, or null when it
		/// names none.
		/// </summary>
		private string ResolveAccount(string keyword) {
			if (string.IsNullOrEmpty(keyword)) {
				return null;
			}

			Settings settings = Settings.Default;
			if (keyword.Equals("work", StringComparison.OrdinalIgnoreCase)) {
				return settings.PrimaryAccountEntryId;
			}

			if (keyword.Equals("personal", StringComparison.OrdinalIgnoreCase)) {
				return settings.PersonalAccountEntryId;
			}

			if (keyword.Equals("secondary", StringComparison.OrdinalIgnoreCase)) {
				return settings.SecondaryAccountEntryId;
			}

			return null;
		}

		private string GetFallbackAccountEntryId() {
			return _accounts.FirstOrDefault()?.EntryId;
		}

		/// <summary>One line of the Location field's list: a section header, the loading line, or a choice.</summary>
		private sealed class LocationRow {
			public LocationKind Kind { get; set; }
			public string Label { get; set; }
			public string Detail { get; set; }
			public string Mark { get; set; }
			public PlaceUse Place { get; set; }
			public MeetingRoom Room { get; set; }
			public OnlineMeetingProvider Provider { get; set; }
			public bool IsHeader => Kind == LocationKind.Header;
			public bool IsLoading => Kind == LocationKind.Loading;
			public bool IsChoice => Kind != LocationKind.Header && Kind != LocationKind.Loading;
		}

		/// <summary>Someone, or a room, a slot has to suit.</summary>
		private sealed class Wanted {
			public string Name;
			public string Address;
			public PartyKind Kind;
		}

		private sealed class CategoryChoice : INotifyPropertyChanged {
			private bool _isSelected;

			public CategoryChoice(string name, Brush brush) {
				Name = name;
				Brush = brush;
			}

			public string Name { get; }
			public Brush Brush { get; }

			public bool IsSelected {
				get { return _isSelected; }
				set {
					// Raises only on a real change, so the two-way checkbox binding does not loop.
					if (_isSelected == value) {
						return;
					}

					_isSelected = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
				}
			}

			public event PropertyChangedEventHandler PropertyChanged;
		}

		private enum EditScope {
			Full = 0,
			CalendarOnly = 1,
			None = 2,
		}

		/// <summary>
		/// The names must match the Tag strings in the XAML, which are read back with
		/// Enum.TryParse.
		/// </summary>
		private enum FormField {
			Account = 0,
			Title = 1,
			Location = 2,
			Category = 3,
			StartDate = 4,
			StartTime = 5,
			EndDate = 6,
			EndTime = 7,
			BusyStatus = 8,
			AllDay = 9,
			Private = 10,
			Reminder = 11,
			TimeZone = 12,
		}

		private enum LocationKind {
			Header = 0,
			Loading = 1,
			Place = 2,
			Room = 3,
			Online = 4,
		}
	}
}
