using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MyPA.Contacts;
using MyPA.Planning;
using MyPA.Tasks;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace MyPA
{
    public partial class QuickTaskComposer : UserControl
    {
        private OutlookTask _editing;
        private PeopleFieldViewModel _people;

        public bool IsEditing => _editing != null;

        public event System.EventHandler<OutlookTask> TaskSaved;

        // A sentence beats twenty labelled boxes, but a plain list is what people
        // actually scan: every way of saying who goes in one place. The editor
        // itself lives in one place so the planner toolbar beside this form cannot
        // teach something this one disagrees about.
        private void InitialisePeople()
        {
            // Without a planner, the editor sees an empty contact book.
            _people = new PeopleFieldViewModel(() => Planner.Singleton?.Contacts.Snapshot()
                                                     ?? ContactBookSnapshot.Empty);
            _people.Changed += delegate { UpdateFieldChrome(); };
            peopleEditor.DataContext = _people.Editor;
            peopleEditor.CloseRequested += delegate { Cancelled?.Invoke(this, System.EventArgs.Empty); };
        }

        // What the planner already knew about a mail, so the form is not asking for
        // people it can see in the message.
        public void PrefillPeople(IEnumerable<string> keys)
        {
            // Null keys count as none.
            _people?.Load(null, (keys ?? System.Linq.Enumerable.Empty<string>()).ToList());
        }

        // ---------- the task this form is changing ------------------------------
        // A new task starts from a sentence. An existing one already has its fields,
        // so those fields are shown and nothing is guessed.
        public void BeginCreate()
        {
            _editing = null;
            _people?.Load(null, null);
            ApplyModeChrome();
        }

        public void BeginEdit(OutlookTask task, IReadOnlyList<ComposerAccount> accounts = null)
        {
            if (task == null) throw new System.ArgumentNullException(nameof(task));

            // Account first: the account's own categories are what fill the
            // picker (SetAccounts), and a picker filled with the WRONG account's
            // categories would be offering names this task could not be given.
            formTitle.Text = "Edit Task";
            SetAccounts(accounts);

            // The reset runs with _editing still null, so it clears pins, vetoes and the box as it
            // would for a new task. The task is only attached once that is done.
            _editing = null;             ResetForNextTask();   // cancels any swap in flight
            _editing = task;

            var current = SplitCategories(task.Category);

            // The previous flag is restored rather than cleared, so a caller that was already
            // syncing is still syncing afterwards. While the flag is set, Pin, PinIfChanged and
            // the combo handlers ignore the writes below.
            var wasSyncing = _isSyncing;
            _isSyncing = true;
            try
            {
                SelectAccount(task.AccountEntryId);
                titleBox.Text = task.Title ?? string.Empty;

                var due = DateOrNull(task.DueDate);
                var start = DateOrNull(task.StartDate);
                startDatePicker.SelectedDate = start;
                dueDatePicker.SelectedDate = due;

                // Outlook stores one reminder instant per task. One on the same day
                // as the due date is shown as the due time; otherwise one on the
                // start date is shown as the start time.
                var reminder = task.ReminderTime;
                // The due date is tried first. A reminder at 09:00 on the due day fills the due
                // time and leaves the start time empty, even when start and due are the same day.
                var storedDue = reminder.HasValue && due.HasValue && reminder.Value.Date == due.Value
                    ? TimeOfDayOf(reminder) : (TimeSpan?)null;
                // Only reached when the reminder did not match the due day, so at most one of the
                // two time fields is ever filled here. A reminder on neither day fills neither.
                var storedStart = storedDue == null && reminder.HasValue && start.HasValue
                                    && reminder.Value.Date == start.Value
                    ? TimeOfDayOf(reminder) : (TimeSpan?)null;
                dueTimeField.Text = FormatTimeOfDay(storedDue);
                startTimeField.Text = FormatTimeOfDay(storedStart);

                // An estimate of zero or less shows as an empty field.
                durationCombo.Text = task.EstimatedMinutes > 0 ? QuickTaskParser.DescribeDuration(task.EstimatedMinutes) : string.Empty;
                SetLevel(_priorityButtons, Clamp(task.Priority));
                // A task with no stored intensity shows the neutral level.
                SetLevel(_intensityButtons, Clamp(task.Intensity ?? 1));
                // Seeding _parsed with the task's own categories matters: RefreshCategoryChoices
                // offers _parsed.Categories as well as the account's list. A category this account
                // does not define still gets a row and stays selected.
                _parsed = new QuickTaskInfo { Categories = current };
                // Rows must exist before selection is set, because SetSelectedCategories only
                // marks rows that are already in _categoryChoices.
                RefreshCategoryChoices();
                SetSelectedCategories(current);
                PrefillStatus(task.Status);
            }
            finally
            {
                _isSyncing = wasSyncing;
            }

            // These landed while the form was syncing, so they would otherwise
            // read as MyPA guessing rather than as the task asking.
            _pinned.Clear();
            _applied.Clear();
            RecordApplied(FormField.StartTime, startTimeField.Text);
            RecordApplied(FormField.DueTime, dueTimeField.Text);
            RecordApplied(FormField.Duration, durationCombo.Text);
            _people.Load(task.Participants, task.DeclaredContacts);
            ApplyModeChrome();
            UpdateStatusHint();
            UpdateFieldChrome();
        }

        private void ApplyModeChrome()
        {
            bool editing = IsEditing;

            // The whole sentence row - not just the placeholder - because there is
            // nothing to write a sentence in and CreateTask would create a task from it.
            if (inputBox.Parent is UIElement row) row.Visibility = editing ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            markButtons.Visibility = editing ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            UpdateChipStripVisibility();
            formDescription.Text = editing
                ? "Change anything about the task below and press Save. Its notes are edited in Outlook."
                : "Describe it in a sentence and MyPA fills in the rest: when it is due, how long it needs, how important it is.";

            // Notes are shown only for a new task in the expanded form.
            var showNotes = !editing && !_isCompact;
            notesPanel.Visibility = showNotes ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            notesLabel.Visibility = notesPanel.Visibility;
            // The account cannot be changed while editing, and SaveEdit never writes one.
            accountCombo.IsEnabled = !editing;

            okBtn.Content = editing ? "Save" : "Add";
            outlookLinkLine.Visibility = editing ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            outlookLinkText.Text = editing ? "Open in Outlook…" : "Create in Outlook…";
            outlookLink.ToolTip = editing
                ? "Save these changes and open the task in Outlook, for the notes and everything else this form does not edit."
                : "Open Outlook's own form, with what you have typed.";
        }

        /// <summary>
        /// Writes the form over the task it was opened from. Only fields the user
        /// touched are sent to Outlook, besides the status, which is written
        /// whenever it differs from the task's.
        /// </summary>
        private bool SaveEdit()
        {
            if (_editing == null) return false;

            var planner = Planner.Singleton;
            // Re-resolved rather than saved through the object from when the form
            // opened: Reload rebuilds it.
            var task = planner == null ? _editing : planner.Store.GetTask(_editing.Id);
            if (task == null)
            {
                System.Windows.MessageBox.Show(
                    "This task has been completed or deleted since the form was opened, " +
                    "so there is nothing to save it to.",
                    "Planner", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                Cancelled?.Invoke(this, System.EventArgs.Empty);
                return false;
            }
            _editing = task;
            var title = (titleBox.Text ?? string.Empty).Trim();
            // An empty title leaves the form open with the title focused. Returning false also
            // stops OpenEditedInOutlook from going on.
            if (title.Length == 0) { titleBox.Focus(); return false; }

            var answers = BuildTaskFromForm();
            using (ReplanCoordinator.SuspendReplanning(true))
            {
                // Ordinal comparison: a change of case alone still counts and is written.
                if (_pinned.Contains(FormField.Title) && !string.Equals(title, task.Title, System.StringComparison.Ordinal))
                    TaskCommands.SetTitle(task, title);

                var scheduleChanged = _pinned.Contains(FormField.StartDate) || _pinned.Contains(FormField.DueDate);
                var timeChanged = _pinned.Contains(FormField.StartTime) || _pinned.Contains(FormField.DueTime);

                // Dates and times are one instant as far as the model is concerned, so
                // they are written together whenever either changed: a date whose time
                // is not going with it silently drops "9 o'clock" from the sentence.
                if (scheduleChanged)
                    TaskCommands.SetSchedule(task, answers.StartDate, answers.DueDate);
                // && binds tighter than ||, so this reads timeChanged || (scheduleChanged &&
                // reminder != null). A date change with no time showing leaves the stored reminder
                // alone rather than clearing it.
                if (timeChanged || scheduleChanged && answers.ReminderTime != null)
                {
                    // Nullable comparison: two nulls are equal, so a task with no reminder and a
                    // form with no time writes nothing.
                    if (answers.ReminderTime != task.ReminderTime)
                        TaskCommands.SetReminder(task, answers.ReminderTime);
                }

                if (_pinned.Contains(FormField.Duration))
                {
                    var minutes = ReadDuration();
                    // Unreadable text yields null, so the task keeps its existing estimate rather
                    // than losing it.
                    if (minutes.HasValue && minutes.Value != task.EstimatedMinutes)
                        TaskCommands.SetDuration(task, minutes.Value);
                }
                if (_pinned.Contains(FormField.Priority))
                {
                    // GetLevel returns the chosen level, or null when none of the three
                    // is selected; no selection means the neutral level.
                    var level = GetLevel(_priorityButtons) ?? 1;
                    if (level != task.Priority) TaskCommands.SetPriority(task, level);
                }
                if (_pinned.Contains(FormField.Intensity))
                {
                    var level = GetLevel(_intensityButtons) ?? 1;
                    // A task with no stored intensity gets one written as soon as the field is
                    // pinned, even when the chosen level equals the neutral 1 it was displayed as.
                    if (level != (task.Intensity ?? 1) || task.Intensity == null)
                        TaskCommands.SetIntensity(task, level);
                }
                if (_pinned.Contains(FormField.Category))
                {
                    // The comparison is against the task's raw string. The same set written with
                    // other separators or spacing, such as "A;B", differs from "A, B" and is
                    // rewritten.
                    var chosen = string.Join(", ", SelectedCategoryNames());
                    if (!string.Equals(chosen, task.Category ?? string.Empty, System.StringComparison.Ordinal))
                        TaskCommands.SetCategory(task, chosen);
                }
                // Written whenever it differs, not only once it has been changed:
                // no selection reads as Not started.
                var status = SelectedStatus() ?? (int)Outlook.OlTaskStatus.olTaskNotStarted;
                if (status != task.Status) TaskCommands.SetStatus(task, (Outlook.OlTaskStatus)status);

                // Dirty-gated inside the editor, so a save that never named anyone
                // cannot blank a task that already has an allowlist.
                if (_people.IsDirty) TaskCommands.SetContacts(task, _people.Keys);
            }

            // Once saved, the form matches the task again: pins are dropped, and the people editor
            // is reloaded from what was saved, so it is no longer dirty.
            _pinned.Clear();
            _people.Load(task.Participants, task.DeclaredContacts);

            TaskSaved?.Invoke(this, task);
            return true;
        }

        /// <summary>
        /// Saves first, so what Outlook opens is what the task became, not the task
        /// as it stood when the form opened. A save that did not happen leaves the
        /// form open, so the user keeps what they typed.
        /// </summary>
        private void OpenEditedInOutlook()
        {
            var task = _editing;
            if (task == null || !SaveEdit()) return;

            // Raised straight after a successful save, before the flush starts.
            Cancelled?.Invoke(this, System.EventArgs.Empty);
            var planner = Planner.Singleton;
            if (planner == null) return;

            // Bounded, so a mailbox that is slow to take the write cannot stop the
            // dispatcher. On a timeout the item is opened anyway and the delay is
            // logged.
            var dispatcher = Dispatcher;
            // The flush waits on a pool thread for at most 5 seconds. FlushTask returning false
            // means the wait ran out, and the item is still opened below.
            System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        if (!planner.FlushTask(task.Id, System.TimeSpan.FromSeconds(5)))
                            Logger.LogInfo("Opening a task in Outlook before its edits were written: a drain held the queue.");
                    }
                    catch (System.Exception ex) { Logger.LogError("Could not send a task's edits ahead of opening it in Outlook.", ex); }
                })
               .ContinueWith(_ => dispatcher.BeginInvoke((System.Action)(() =>
                   {
                       // Resolved HERE and not at the click: the save's drain puts
                       // the true EntryID in place.
                       var id = task.Id;
                       // A provisional id here means the flush did not put a real EntryID in
                       // place, so there is nothing Outlook could open.
                       if (OutlookDrain.IsProvisional(id))
                       {
                           System.Windows.MessageBox.Show(
                               "This task has not reached Outlook yet, so it cannot be opened there. Try again in a moment.",
                               "Planner", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                           return;
                       }
                       planner.DisplayItemInOutlook(id);
                   }), DispatcherPriority.ApplicationIdle));
        }

        private static System.DateTime? DateOrNull(System.DateTime value)
        {
            // Both MinValue and any year from 4500 on read as no date. The time part is dropped,
            // because times are handled separately through the reminder.
            return value == System.DateTime.MinValue || value.Year >= 4500 ? (System.DateTime?)null : value.Date;
        }

        /// <summary>
        /// Keeps a stored level within the three buttons: 5 becomes 2 and -1 becomes 0.
        /// </summary>
        private static int Clamp(int level) { return System.Math.Max(0, System.Math.Min(2, level)); }

        // Outlook separates categories with both commas and semicolons, and keeps
        // any spacing; splitting once here keeps the picker, the summary and the
        // save agreeing about what one task's categories are.
        private static List<string> SplitCategories(string value)
        {
            // Separators may be mixed, and case-insensitive duplicates keep their first spelling.
            // "Red; Blue,red , " gives Red and Blue.
            return (value ?? string.Empty).Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                     .Select((string c) => c.Trim()).Where((string c) => c.Length > 0)
                     .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ---- the outcome of this sitting ----
        // Recorded the instant a task is ACCEPTED, not re-derived from the typed text on
        // close: the box clears itself after every add, and a reading of an EMPTY box
        // never had anything in it.
        public bool HasCreatedTasks => _hasCreatedTasks;
        public IReadOnlyList<OutlookTask> CreatedTasks => _createdTasks;

        // Raised once per created task (CreatedTasks above still gives the batch as a
        // whole).
        public event System.EventHandler<OutlookTask> TaskCreated;
        public event System.EventHandler Cancelled;
        public event System.EventHandler<double> WidthChangeRequested;
        public double FormWidth
        {
            get => formColumn.Width;
            set => formColumn.Width = value;
        }

        public event System.EventHandler Expanded;

        public bool IsCompact
        {
            get => _isCompact;
            set
            {
                if (_isCompact == value)
                {
                    return;
                }
                _isCompact = value;
                detailsPanel.Visibility = value ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                moreBtn.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                UpdateChipStripVisibility();
            }
        }

        private void createInOutlook_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Editing is a different story entirely: here the changes are saved
            // first and then the item is opened.
            if (IsEditing)
            {
                OpenEditedInOutlook();
                return;
            }

            // Read before Cancelled is raised, so whatever its handlers do to the form cannot
            // change what is handed to Outlook.
            string defaultAccount = SelectedAccount() ?? _defaultAccount;
            var title = inputBox?.Text;

            Cancelled?.Invoke(this, System.EventArgs.Empty);

            // Handed over at ApplicationIdle - after the whole Input queue has
            // emptied - so Outlook's form can take focus from a window that has
            // already finished closing.
            Dispatcher.BeginInvoke((System.Action)(() =>
                    Planner.Singleton?.DisplayNewTaskInOutlook(defaultAccount, title)),
                DispatcherPriority.ApplicationIdle);
        }

        private void moreBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            IsCompact = false;
            Expanded?.Invoke(this, System.EventArgs.Empty);
        }

        // Puts a reused composer back to a fresh New Task for the given account.
        public void PrepareForReuse(string defaultAccountEntryId, IReadOnlyList<ComposerAccount> accounts = null)
        {
            formTitle.Text = "New Task";
            SetAccounts(accounts);
            // Resolved after SetAccounts, so an empty default falls back to the first of the newly
            // offered accounts.
            _defaultAccount = ResolveDefaultAccount(defaultAccountEntryId);
            _editing = null;
            _hasCreatedTasks = false;
            _createdTasks.Clear();
            // Categories are reloaded for each reuse rather than kept from an earlier sitting.
            _categoryCache.Clear();
            HideReceipt();
            ResetForNextTask();
            ApplyModeChrome();
        }

        private void cancelBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Cancelled?.Invoke(this, System.EventArgs.Empty);
        }

        public QuickTaskComposer() : this(null, null)
        {
        }

        private string _defaultAccount;
        private bool _hasCreatedTasks;
        private bool _isUpdatingNotesEditor;
        private bool _isSyncing;
        private bool _isCompact;
        private ToggleButton[] _priorityButtons;
        private ToggleButton[] _intensityButtons;
        private const string DefaultDurationText = "15m";
        private string _notesText = string.Empty;
        private readonly List<OutlookTask> _createdTasks = new List<OutlookTask>();
        private readonly HashSet<FormField> _pinned = new HashSet<FormField>();
        private QuickTaskInfo _parsed = new QuickTaskInfo();
        private readonly System.Collections.ObjectModel.ObservableCollection<CategoryChoice> _categoryChoices = new System.Collections.ObjectModel.ObservableCollection<CategoryChoice>();
        private readonly Dictionary<string, IReadOnlyList<OutlookCategoryInfo>> _categoryCache = new Dictionary<string, IReadOnlyList<OutlookCategoryInfo>>(System.StringComparer.OrdinalIgnoreCase);
        private IReadOnlyList<ComposerAccount> _accounts = new List<ComposerAccount>();
        private readonly Dictionary<FormField, string> _applied = new Dictionary<FormField, string>();
        private PhraseMarks _marks;
        private readonly List<QuickTaskVeto> _vetoes = new List<QuickTaskVeto>();
        private OutlookTask _receiptTask;                                               // the task the receipt's link offers to show; not persisted

        public QuickTaskComposer(string defaultAccountEntryId, IReadOnlyList<ComposerAccount> accounts = null)
        {
            InitializeComponent();
            UpdateChipStripVisibility();
            SetAccounts(accounts);
            // Resolved after SetAccounts for the same fallback reason as in PrepareForReuse.
            _defaultAccount = ResolveDefaultAccount(defaultAccountEntryId);
            // Must precede ApplyParsedToForm, because it fills the level button arrays that
            // SetLevel walks.
            InitialiseControls();
            InitialisePeople();
            SetNotes(string.Empty, true);
            ApplyParsedToForm();
            IsVisibleChanged += OnVisibilityChanged;
            KeyDown += Composer_KeyDown;
        }

        private void Composer_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape at the composer level so it works regardless of whether focus is
            // in the hero input or a details field.
            if (e.Key == Key.Escape)
            {
                Cancelled?.Invoke(this, System.EventArgs.Empty);
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                // Enter adds (or saves) from anywhere in the form, not only from
                // the hero input.
                okBtn_Click(okBtn, new System.Windows.RoutedEventArgs());
                e.Handled = true;
            }
        }

        private void Composer_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            FocusInput();
            AlignPlaceholder();
        }

        // The placeholder starts where the input's first glyph is drawn, so the
        // "E.g. ..." text and the typed sentence share one measured origin.
        private void AlignPlaceholder()
        {
            Rect glyph = inputBox.GetRectFromCharacterIndex(0);
            // Before layout the glyph rectangle can be empty or infinite, in which case the margin
            // is left as it was.
            if (!glyph.IsEmpty && !double.IsInfinity(glyph.Left))
            {
                inputPlaceholder.Margin = new Thickness(glyph.Left, 0, 0, 0);
            }
        }

        private void OnVisibilityChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // Reshown after being hidden: focus goes back to the input.
            // Composer_Loaded handles the cold-start case.
            if (IsVisible)
            {
                FocusInput();
            }
        }

        private void FocusInput()
        {
            // Queued at Input priority rather than run at once, so it happens after the load or
            // visibility change that asked for it has been processed.
            Dispatcher.BeginInvoke((System.Action)delegate
            {
                if (IsEditing)
                {
                    titleBox.Focus();
                    Keyboard.Focus(titleBox);
                    // No sentence to select: the title arrives pre-filled, and the
                    // caret belongs after it.
                    titleBox.CaretIndex = titleBox.Text.Length;
                    return;
                }

                inputBox.Focus();
                // Explicit Keyboard.Focus so the TextBox carries keyboard focus
                // the same way a click would.
                Keyboard.Focus(inputBox);
                // Silent caret placement at the end - never SelectAll.
                inputBox.CaretIndex = inputBox.Text.Length;
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        // The window computes what the picker should offer (the resolved, deduped list
        // with proper display names) and hands it here; a standalone composer with no
        // hand-off just falls back to discovering the accounts on its own.
        private void SetAccounts(IReadOnlyList<ComposerAccount> accounts)
        {
            // A non-empty list replaces the current one unless it matches it. With none offered,
            // accounts are discovered only if none are held yet; otherwise the current list stays
            // and nothing is rebuilt.
            if (accounts != null && accounts.Count > 0)
            {
                if (SameAccounts(accounts)) return;   // the common case on every open: nothing to rebuild or clear
                _accounts = accounts;
            }
            else if (_accounts.Count == 0)
            {
                _accounts = ComposerAccounts.Discover();
            }
            else
            {
                return;
            }
            if (accountCombo != null) PopulateAccounts();
        }

        // True when the offered accounts are the ones already populated.
        private bool SameAccounts(IReadOnlyList<ComposerAccount> accounts)
        {
            if (_accounts.Count != accounts.Count) return false;
            for (int i = 0; i < accounts.Count; i++)
            {
                // Order-sensitive. EntryIds match ignoring case, but labels must match exactly, so
                // a renamed account rebuilds the picker.
                if (!string.Equals(_accounts[i].EntryId, accounts[i].EntryId, System.StringComparison.OrdinalIgnoreCase)) return false;
                if (!string.Equals(_accounts[i].Label, accounts[i].Label, System.StringComparison.Ordinal)) return false;
            }
            return true;
        }

        private void PopulateAccounts()
        {
            var previous = SelectedAccount();
            accountCombo.Items.Clear();
            foreach (var account in _accounts)
                accountCombo.Items.Add(new ComboBoxItem { Content = account.Label, Tag = account.EntryId });
            // The previous choice is kept across a rebuild. If it is gone, SelectAccount falls
            // back to the first item.
            if (!string.IsNullOrEmpty(previous)) SelectAccount(previous);
        }

        // An empty default falls back to the first offered account.
        private string ResolveDefaultAccount(string defaultAccountEntryId)
        {
            if (!string.IsNullOrEmpty(defaultAccountEntryId)) return defaultAccountEntryId;
            return GetFallbackAccountEntryId();
        }

        private void InitialiseControls()
        {
            _isSyncing = true;
            try
            {
                PopulateAccounts();

                _priorityButtons = new[] { priorityLow, priorityNormal, priorityHigh };
                _intensityButtons = new[] { intensityLow, intensityMedium, intensityHigh };
                // The list is stable for the composer's lifetime; RefreshCategoryChoices
                // refreshes rows within it rather than rebinding the source.
                categoryList.ItemsSource = _categoryChoices;
            }
            finally
            {
                _isSyncing = false;
            }
        }

        // Level buttons are toggles sharing a neutral default (1): pressing a level
        // that is already chosen is the same as choosing the neutral level, so
        // exactly one button is always lit.
        private static int LevelOf(System.Windows.Controls.Primitives.ToggleButton button) { return int.Parse((string)button.Tag, System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// A value outside the button tags (0, 1, 2) leaves every button unchecked. That is why
        /// BeginEdit clamps first.
        /// </summary>
        private static void SetLevel(System.Windows.Controls.Primitives.ToggleButton[] group, int value) { foreach (var button in group) button.IsChecked = LevelOf(button) == value; }
        private static int? GetLevel(System.Windows.Controls.Primitives.ToggleButton[] group) { foreach (var button in group) { if (button.IsChecked == true) return LevelOf(button); } return null; }

        private void priorityLevel_Click(object sender, System.Windows.RoutedEventArgs e) { HandleLevelClick(sender, _priorityButtons, FormField.Priority, 1); }
        private void intensityLevel_Click(object sender, System.Windows.RoutedEventArgs e) { HandleLevelClick(sender, _intensityButtons, FormField.Intensity, 1); }

        private void HandleLevelClick(object sender, System.Windows.Controls.Primitives.ToggleButton[] group, FormField field, int neutral)
        {
            if (!(sender is System.Windows.Controls.Primitives.ToggleButton button)) return;
            // WPF flips IsChecked before Click fires. With Low lit, clicking Low unchecks it, so
            // the neutral 1 is chosen and Normal lights. Clicking Normal while it is lit also
            // gives 1, so Normal stays lit.
            var level = button.IsChecked == true ? LevelOf(button) : neutral;
            SetLevel(group, level);
            Pin(field);
        }

        private string GetFallbackAccountEntryId()
        {
            return _accounts.FirstOrDefault()?.EntryId;
        }

        private void inputBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            inputPlaceholder.Visibility = string.IsNullOrEmpty(inputBox.Text)
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            // Suppressed while syncing: clearing the box after an add must not
            // dismiss the receipt that add just showed.
            if (!_isSyncing)
            {
                HideReceipt();
            }
            ReparseInput();
        }

        private void helpButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Reads the animated width, so a click during an animation is judged by where the
            // panel currently is.
            SetHelpOpen(helpPanel.Width < 1);
        }

        // Opens or closes the guide beside the form. The width it adds or gives
        // back is reported, so the host window can grow or shrink by as much.
        private void SetHelpOpen(bool open)
        {
            double from = helpPanel.Visibility == System.Windows.Visibility.Visible ? helpPanel.ActualWidth : 0;
            double to = 0;
            if (open)
            {
                helpPanel.Visibility = System.Windows.Visibility.Visible;
                helpPanel.UpdateLayout();
                // Measured with unbounded width, because the animated Width may still be near
                // zero. DesiredSize then gives the guide's natural width.
                helpScroller.Measure(new Size(double.PositiveInfinity, helpScroller.MaxHeight));
                to = helpScroller.DesiredSize.Width + helpPanel.BorderThickness.Left + helpPanel.BorderThickness.Right;
            }
            helpButton.ToolTip = open ? "Hide the guide" : "What can I type here?";
            var animation = new DoubleAnimation(to, System.TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            if (!open)
            {
                // Collapsed only if it is still closed when the animation ends. Reopening
                // mid-close leaves it visible.
                animation.Completed += delegate
                {
                    if (helpPanel.Width < 1) helpPanel.Visibility = System.Windows.Visibility.Collapsed;
                };
            }
            helpPanel.BeginAnimation(FrameworkElement.WidthProperty, animation);
            double change = to - from;
            // Movements of half a pixel or less are not reported, so a toggle that changes nothing
            // does not make the host resize.
            if (Math.Abs(change) > 0.5) WidthChangeRequested?.Invoke(this, change);
        }

        private void ApplyParsedToForm()
        {
            var wasSyncing = _isSyncing;
            _isSyncing = true;
            try
            {
                if (!_pinned.Contains(FormField.Account))
                    SelectAccount(ResolveAccount(_parsed.Account) ?? _defaultAccount ?? GetFallbackAccountEntryId());
                if (!_pinned.Contains(FormField.Title))
                    titleBox.Text = _parsed.Title ?? string.Empty;
                if (!_pinned.Contains(FormField.StartDate))
                    startDatePicker.SelectedDate = _parsed.StartDate?.Date;
                if (!_pinned.Contains(FormField.DueDate))
                    dueDatePicker.SelectedDate = _parsed.DueDate?.Date;
                if (!_pinned.Contains(FormField.StartTime))
                {
                    // The date part goes to the picker and the time part to the time field. A
                    // parsed time of midnight shows as empty.
                    startTimeField.Text = FormatTimeOfDay(TimeOfDayOf(_parsed.StartDate));
                    RecordApplied(FormField.StartTime, startTimeField.Text);
                }
                if (!_pinned.Contains(FormField.DueTime))
                {
                    dueTimeField.Text = FormatTimeOfDay(TimeOfDayOf(_parsed.DueDate));
                    RecordApplied(FormField.DueTime, dueTimeField.Text);
                }
                if (!_pinned.Contains(FormField.Duration))
                {
                    durationCombo.Text = _parsed.DurationMinutes.HasValue
                        ? QuickTaskParser.DescribeDuration(_parsed.DurationMinutes.Value)
                        : string.Empty;
                    RecordApplied(FormField.Duration, durationCombo.Text);
                }
                if (!_pinned.Contains(FormField.Priority))
                    SetLevel(_priorityButtons, _parsed.Priority ?? 1);
                if (!_pinned.Contains(FormField.Intensity))
                    SetLevel(_intensityButtons, _parsed.Intensity ?? 1);
                if (!_pinned.Contains(FormField.Category))
                {
                    RefreshCategoryChoices();
                    SetSelectedCategories(_parsed.Categories);
                }
            }
            finally
            {
                _isSyncing = wasSyncing;
            }
            UpdateFieldChrome();
        }

        // Opens the form on a real date instead of leaving it blank. It is a UI
        // pin, not part of the text, so reparsing the box does not throw it away.
        // Start is filled where it is still unpinned, because moving a task to a
        // day has no business leaving an apparently-unscheduled start behind.
        public void PrefillDueDate(System.DateTime date)
        {
            if (dueDatePicker == null) return;
            dueDatePicker.SelectedDate = date.Date;
            Pin(FormField.DueDate);
            // The start is written under the sync flag, so it stays unpinned and a later reparse
            // can still replace it. Pin above does nothing if called while syncing.
            if (startDatePicker != null && !_pinned.Contains(FormField.StartDate))
            {
                var wasSyncing = _isSyncing;
                _isSyncing = true;
                try { startDatePicker.SelectedDate = date.Date; }
                finally { _isSyncing = wasSyncing; }
            }
        }

        // Selects the status item whose tag holds the given Outlook task status.
        public void PrefillStatus(int status)
        {
            if (statusCombo == null) return;
            foreach (System.Windows.Controls.ComboBoxItem item in statusCombo.Items)
            {
                // Tags are strings in the markup, so they are parsed before comparing. A status
                // with no matching item leaves the selection as it was.
                if (int.TryParse(item.Tag as string, out var value) && value == status)
                {
                    statusCombo.SelectedItem = item;
                    UpdateStatusHint();
                    return;
                }
            }
        }

        private void Pin(FormField field)
        {
            if (_isSyncing) return;
            _pinned.Add(field);
            UpdateFieldChrome();
        }

        private void pinButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var tag = (sender as System.Windows.Controls.Button)?.Tag as string;
            // "Dates" unpins all four date and time fields together. Any other tag must be a
            // FormField name.
            if (tag == "Dates")
            {
                _pinned.Remove(FormField.StartDate);
                _pinned.Remove(FormField.DueDate);
                _pinned.Remove(FormField.StartTime);
                _pinned.Remove(FormField.DueTime);
                ApplyParsedToForm();
                return;
            }
            // Only the named field is unpinned. ApplyParsedToForm then refills it from the last
            // parse and leaves the other pinned fields alone.
            if (tag == null || !Enum.TryParse<FormField>(tag, out var field)) return;
            _pinned.Remove(field);
            ApplyParsedToForm();
        }

        // An unpinned field shows no visible button (Visibility.Hidden rather than
        // Collapsed, so the layout does not shift as pins come and go); once the
        // user changes it by hand, a button appears for unwinding exactly that
        // one field back to MyPA's reading of it.
        private void UpdateFieldChrome()
        {
            accountPin.Visibility = PinVisibility(FormField.Account);
            titlePin.Visibility = PinVisibility(FormField.Title);
            startDatePin.Visibility = PinVisibility(FormField.StartDate);
            startTimePin.Visibility = PinVisibility(FormField.StartTime);
            dueDatePin.Visibility = PinVisibility(FormField.DueDate);
            dueTimePin.Visibility = PinVisibility(FormField.DueTime);
            durationPin.Visibility = PinVisibility(FormField.Duration);
            priorityPin.Visibility = PinVisibility(FormField.Priority);
            intensityPin.Visibility = PinVisibility(FormField.Intensity);
            categoryPin.Visibility = PinVisibility(FormField.Category);
            datesPin.Visibility = _pinned.Contains(FormField.StartDate) || _pinned.Contains(FormField.DueDate)
                                  || _pinned.Contains(FormField.StartTime) || _pinned.Contains(FormField.DueTime)
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            RefreshTargetChip();
            UpdateTimeAvailability();
            RebuildChips();
        }

        // The chips are a rendering of the input, so the box itself stays ONE line
        // and never holds a single stray character.
        private void RebuildChips()
        {
            if (_marks == null) _marks = new PhraseMarks(inputBox, markHighlights, markButtons);
            var text = inputBox.Text ?? string.Empty;
            var marks = new List<PhraseMark>();
            int search = 0;
            foreach (var phrase in QuickTaskParser.FindImpossibleDates(text))
            {
                // The search resumes after the last match, so a phrase reported twice marks two
                // successive occurrences rather than the first one twice.
                int at = text.IndexOf(phrase, search, System.StringComparison.OrdinalIgnoreCase);
                if (at < 0) continue;
                search = at + phrase.Length;
                var mark = new PhraseMark
                {
                    Start = at, Length = phrase.Length, Kind = PhraseMarkKind.Impossible,
                    Tooltip = phrase + " is not a date. There is no such day in that month, so it has been left in the title. Correct it, or set the date below by hand.",
                };
                // One way out: the mark says what is wrong, not what was meant.
                mark.Buttons.Add(new PhraseMarkButton(
                    "!", "Not a date", null));
                marks.Add(mark);
            }
            foreach (var span in _parsed.Spans)
            {
                if (span.Field == QuickTaskField.Unknown) continue;
                var capturedSpan = span;
                var underlined = new PhraseMark
                {
                    Start = span.Start, Length = span.Length, Kind = PhraseMarkKind.Reading,
                    Tooltip = $"{span.Display} - understood \"{span.Text}\" as {DescribeField(span.Field)}",
                };
                // The arrow first so it sits next to the underline; the cross is the
                // one that puts the words back into the title.
                if (span.Alternatives.Count > 0)
                    underlined.Buttons.Add(new PhraseMarkButton(
                        "⌄", $"Read \"{span.Text}\" as {DescribeField(span.Alternatives[0])} instead",
                        () => SwitchReading(capturedSpan)));
                underlined.Buttons.Add(new PhraseMarkButton(
                    "✕", $"Put \"{span.Text}\" back in the title",
                    () => RejectReading(capturedSpan)));
                marks.Add(underlined);
            }
            // A rejected reading stays visible: its words are back in the title and
            // the line is struck through. The undo lives on the mark itself.
            foreach (var veto in _vetoes.ToList())
            {
                // Only the first occurrence is searched. A vetoed phrase that appears twice is
                // struck through once.
                int at = string.IsNullOrEmpty(veto.Text) ? -1 : text.IndexOf(veto.Text, System.StringComparison.OrdinalIgnoreCase);
                if (at < 0) continue;
                // Unhooked once its text is back in the title as something else: the
                // live reading owns the words by then, and a struck-through line under
                // a new underline is two conflicting answers to one click.
                if (marks.Any(m => at < m.Start + m.Length && m.Start < at + veto.Text.Length)) continue;
                var capturedVeto = veto;
                var struck = new PhraseMark
                {
                    Start = at, Length = veto.Text.Length, Kind = PhraseMarkKind.Rejected,
                    Tooltip = "Rejected - left in the title",
                };
                struck.Buttons.Add(new PhraseMarkButton(
                    "↺", $"Read \"{veto.Text}\" as a setting again",
                    () => { _vetoes.Remove(capturedVeto); ReparseInput(); }));
                marks.Add(struck);
            }
            _marks.Set(marks);
        }

        // The reading is refused and the words stay where they were typed.
        private void RejectReading(QuickTaskSpan span)
        {
            _vetoes.Add(new QuickTaskVeto(span.Text));
            ReparseInput();
        }

        private void SwitchReading(QuickTaskSpan span)
        {
            // The veto carries the field of the current reading. The one from RejectReading
            // carries none.
            _vetoes.Add(new QuickTaskVeto(span.Text, span.Field));
            ReparseInput();
        }

        private static string DescribeField(QuickTaskField field)
        {
            switch (field)
            {
                case QuickTaskField.Account: return "an account";
                case QuickTaskField.StartDate: return "a start date";
                case QuickTaskField.StartTime: return "a start time";
                case QuickTaskField.DueDate: return "a due date";
                case QuickTaskField.DueTime: return "a due time";
                case QuickTaskField.Duration: return "the time needed";
                case QuickTaskField.Priority: return "an importance";
                case QuickTaskField.Intensity: return "an intensity";
                case QuickTaskField.Category: return "a category";
                case QuickTaskField.Recurrence: return "a repeat";
                default: return "part of the title";
            }
        }

        private void ReparseInput()
        {
            // Parsed against today and the current vetoes. AdjustParsedDates then moves past dates
            // on and reorders start and due before anything reaches the form.
            _parsed = QuickTaskParser.Parse(inputBox.Text, System.DateTime.Today, _vetoes);
            AdjustParsedDates(_parsed);
            ApplyParsedToForm();
        }

        private System.Windows.Visibility PinVisibility(FormField field)
        {
            // Editing has nothing to unpin: there is no guessing involved and no
            // sentence that could differ from what is shown.
            if (IsEditing) return System.Windows.Visibility.Hidden;
            if (!_pinned.Contains(field)) return System.Windows.Visibility.Hidden;
            return System.Windows.Visibility.Visible;
        }

        // Records what was just written into a field programmatically; only a
        // value that then differs from it counts as the user's.
        private void RecordApplied(FormField field, string value) { _applied[field] = value ?? string.Empty; }

        private void PinIfChanged(FormField field, string current)
        {
            if (_isSyncing) return;
            var applied = _applied.TryGetValue(field, out var recorded) ? recorded : string.Empty;
            // Compared ignoring case, so "9:00 am" written back as "9:00 AM" does not pin the
            // field. Once a new value is recorded, only a further change pins again.
            if (!string.Equals(applied, current ?? string.Empty, System.StringComparison.CurrentCultureIgnoreCase))
            {
                RecordApplied(field, current);
                Pin(field);
            }
        }

        // Outlook's TaskItem carries one ReminderTime, so the start time locks as
        // soon as the due field holds a time, rather than letting the two fields
        // report different instants.
        private void UpdateTimeAvailability()
        {
            var start = ReadTime(startTimeField);
            var due = ReadTime(dueTimeField);
            // A due time disables the start time. A start time with no due time disables the due
            // time. With both empty, both are open.
            startTimeField.IsEnabled = due == null;
            dueTimeField.IsEnabled = start == null || due != null;
            timeConflictBlock.Visibility = System.Windows.Visibility.Collapsed;
            timeConflictBlock.Text = due != null
                ? "Outlook stores one time per task, so the due time is the task's \"not after\" bound. Clear it to set a start time instead."
                : "Outlook stores one time per task, so the start time is the task's \"not before\" bound. Clear it to set a due time instead.";
        }

        // The time-of-day half of an instant. Exactly midnight reads as "no time" -
        // indistinguishable from never having been asked.
        private static TimeSpan? TimeOfDayOf(DateTime? value)
        {
            // A reminder set at exactly midnight therefore shows as no time and is not recorded as
            // one.
            return !value.HasValue || value.Value.TimeOfDay == TimeSpan.Zero
                ? (TimeSpan?)null : value.Value.TimeOfDay;
        }

        private static string FormatTimeOfDay(TimeSpan? time)
        {
            return time == null ? string.Empty : TimeFormat.Short(time.Value);
        }

        private static TimeSpan? ReadTime(TimeField field) => field.Time;

        private int? ReadDuration()
        {
            if (string.IsNullOrWhiteSpace(durationCombo.Text)) return null;
            // Text that cannot be read as a duration counts as no duration.
            return QuickTaskParser.TryParseDurationText(durationCombo.Text, out var minutes) ? minutes : (int?)null;
        }

        private static void SelectByTag(System.Windows.Controls.ComboBox combo, int value)
        {
            foreach (System.Windows.Controls.ComboBoxItem item in combo.Items)
            {
                if (item.Tag is int tag && tag == value) { combo.SelectedItem = item; return; }
            }
        }

        private static int? SelectedTag(System.Windows.Controls.ComboBox combo)
        {
            return (combo.SelectedItem as ComboBoxItem)?.Tag as int?;
        }

        private void SelectAccount(string accountEntryId)
        {
            foreach (ComboBoxItem item in accountCombo.Items)
                if (string.Equals(item.Tag as string, accountEntryId, System.StringComparison.OrdinalIgnoreCase)) { accountCombo.SelectedItem = item; return; }
            if (accountCombo.Items.Count > 0 && accountCombo.SelectedItem == null) accountCombo.SelectedIndex = 0;
        }

        private string SelectedAccount()
        {
            return (accountCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        }

        // The picker's swatches are the account's own categories, by their real
        // colour. Typed or already selected names that the account does not have
        // are offered too, with a colour derived from the name.
        private void RefreshCategoryChoices()
        {
            var account = SelectedAccount() ?? _defaultAccount ?? GetFallbackAccountEntryId();
            // Materialised before _categoryChoices.Clear() below. SelectedCategoryNames is lazy,
            // so reading it after the clear would find nothing selected.
            var selected = new HashSet<string>(SelectedCategoryNames(), System.StringComparer.OrdinalIgnoreCase);
            var options = new List<KeyValuePair<string, Brush>>();
            foreach (var category in LoadCategories(account))
                options.Add(new KeyValuePair<string, Brush>(category.Name, CategoryBrushHelper.ResolveBrush(category.Color)));

            // Typed categories stay visible even when the account list has not loaded yet.
            foreach (var typed in _parsed.Categories.Concat(selected))
                if (!options.Any((KeyValuePair<string, Brush> pair) => string.Equals(pair.Key, typed, System.StringComparison.OrdinalIgnoreCase)))
                    options.Add(new KeyValuePair<string, Brush>(typed, CategoryBrushHelper.ResolveBrush(typed)));

            _categoryChoices.Clear();
            foreach (var option in options)
                _categoryChoices.Add(new CategoryChoice(option.Key, option.Value) { IsSelected = selected.Contains(option.Key) });
        }

        private IReadOnlyList<OutlookCategoryInfo> LoadCategories(string accountEntryId)
        {
            if (string.IsNullOrEmpty(accountEntryId)) return System.Array.Empty<OutlookCategoryInfo>();
            // Cached per account, with the key compared ignoring case. Any failure reading
            // categories reads as none.
            if (_categoryCache.TryGetValue(accountEntryId, out var cached)) return cached;

            IReadOnlyList<OutlookCategoryInfo> categories;
            try
            {
                categories = Planner.Singleton?.GetOutlookCategories(accountEntryId) ?? System.Array.Empty<OutlookCategoryInfo>();
            }
            catch
            {
                categories = System.Array.Empty<OutlookCategoryInfo>();
            }
            // Only a populated account is cached: a mailbox that simply had not
            // loaded yet would otherwise pin an empty picker for the session.
            if (categories.Count == 0) return categories;
            _categoryCache[accountEntryId] = categories;
            return categories;
        }

        private IEnumerable<string> SelectedCategoryNames()
            => _categoryChoices.Where(c => c.IsSelected).Select(c => c.Name);

        private void SetSelectedCategories(IEnumerable<string> names)
        {
            var set = new HashSet<string>(names ?? Enumerable.Empty<string>(), System.StringComparer.OrdinalIgnoreCase);
            foreach (var choice in _categoryChoices) choice.IsSelected = set.Contains(choice.Name);
            UpdateCategoryButton();
        }

        private void UpdateCategoryButton()
        {
            var names = SelectedCategoryNames().ToList();
            // The button shows the names in row order, not in the order they were selected.
            categoryButton.Content = names.Count == 0 ? "None" : string.Join(", ", names);
            categoryButton.ToolTip = names.Count == 0 ? "Choose categories" : string.Join(", ", names);
        }

        private void categoryButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            RefreshCategoryChoices();
            categoryPopup.IsOpen = !categoryPopup.IsOpen;
        }

        private void categoryCheck_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdateCategoryButton();
            Pin(FormField.Category);
        }

        private void accountCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isSyncing) return;
            Pin(FormField.Account);
            // The new account's categories replace the rows. Names already selected stay selected
            // even if that account lacks them.
            RefreshCategoryChoices();
            UpdateCategoryButton();
        }

        private void RefreshTargetChip()
        {
            // Returns until all four controls exist.
            if (targetDateChip == null || startDatePicker == null || dueDatePicker == null) return;
            var start = startDatePicker.SelectedDate;
            var due = dueDatePicker.SelectedDate;
            var dueTime = dueTimeField == null ? null : ReadTime(dueTimeField);
            var startTime = startTimeField == null ? null : ReadTime(startTimeField);
            var label = TargetDateText.Chip(start, due, DateTime.Today);
            // A due time takes precedence. A start time is shown only when there is no due time,
            // as in "starts Thu 12 09:00".
            if (dueTime != null && due != null) label += " by " + FormatTimeOfDay(dueTime);
            else if (startTime != null && start != null)
                label += " · starts " + start.Value.ToString("ddd d", System.Globalization.CultureInfo.CurrentCulture)
                         + " " + FormatTimeOfDay(startTime);
            targetDateChip.Content = label;
            targetDateChip.Foreground = TargetDateText.Brush(due, DateTime.Today);
        }

        private void targetDateChip_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var host = TargetDatePopup.For(System.Windows.Window.GetWindow(this));
            if (host == null) return;
            var dueDate = dueDatePicker.SelectedDate;
            var dueTime = ReadTime(dueTimeField);
            var account = SelectedAccount() ?? _defaultAccount ?? GetFallbackAccountEntryId();
            var request = new TargetDateRequest
            {
                Title = string.IsNullOrWhiteSpace(titleBox.Text) ? "New task" : titleBox.Text.Trim(),
                Start = startDatePicker.SelectedDate,
                Due = dueDate,
                Reminder = dueDate != null && dueTime != null ? dueDate.Value + dueTime.Value : (DateTime?)null,
                // The composer's round trip follows the composer's own account.
                Timeline = TargetDateSource.TimelineForAccount(account),
            };
            host.Show(targetDateChip, request, ApplyTargetDate, PopupPlacement.Below);
        }

        // Writes one choice into the date fields and pins both, so the parser
        // does not wipe the dates away the next time the box reparses.
        private void ApplyTargetDate(TargetDateResult choice)
        {
            if (choice == null) return;
            if (choice.Clear)
            {
                startDatePicker.SelectedDate = null;
                dueDatePicker.SelectedDate = null;
                startTimeField.Text = string.Empty;
                dueTimeField.Text = string.Empty;
            }
            else
            {
                // The whole schedule arrives at once: a day is a RANGE ending at its
                // due, and a period fills in its own start.
                var schedule = choice.ScheduleFor(startDatePicker.SelectedDate, System.DateTime.Today);
                // Due is set before start.
                dueDatePicker.SelectedDate = schedule.Due;
                startDatePicker.SelectedDate = schedule.Start;
                // A chosen time lands on the due field; a choice that clears the
                // time empties it.
                if (choice.Time != null)
                {
                    // The start time is emptied so the single-time rule holds and the due time is
                    // the only one shown.
                    startTimeField.Text = string.Empty;
                    dueTimeField.Text = FormatTimeOfDay(choice.Time);
                }
                else if (choice.ClearTime)
                {
                    dueTimeField.Text = string.Empty;
                }
            }
            // Added directly instead of through Pin, so they stick even when applied while
            // syncing.
            _pinned.Add(FormField.StartDate);
            _pinned.Add(FormField.DueDate);
            _pinned.Add(FormField.StartTime);
            _pinned.Add(FormField.DueTime);
            UpdateFieldChrome();
        }

        private void titleBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { Pin(FormField.Title); }
        private void startDatePicker_SelectedDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { RefreshTargetChip(); Pin(FormField.StartDate); }
        private void dueDatePicker_SelectedDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { RefreshTargetChip(); Pin(FormField.DueDate); }
        private void timeField_TimeChanged(object sender, System.Windows.RoutedEventArgs e) { RefreshTargetChip(); PinTimeField(sender); }

        private void PinTimeField(object sender)
        {
            if (_isSyncing) return;
            var field = sender as TimeField;
            // The field's Tag ("StartTime" or "DueTime" in the markup) names the FormField to pin.
            if (field?.Tag is string target && Enum.TryParse<FormField>(target, out var formField))
                PinIfChanged(formField, field.Text);
            UpdateTimeAvailability();
        }

        private void durationCombo_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var minutes = ReadDuration();
            // Zero or unreadable text shows "Not set".
            durationChip.Content = minutes != null && minutes.Value > 0 ? DurationEntry.Describe(minutes.Value) : "Not set";
        }

        private void durationChip_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var window = System.Windows.Window.GetWindow(this);
            var host = DurationPopup.For(window);
            // Traced so a chip that opens no popup can be told apart from one whose
            // window was not recognised as a popup host.
            PopupTrace.Write($"New Task Time needed pressed: window {PopupTrace.Describe(window)}"
                + (host == null ? ", NO POPUP" : string.Empty));
            if (host == null) return;
            var account = SelectedAccount() ?? _defaultAccount ?? GetFallbackAccountEntryId();
            host.ShowNeeded(durationChip, new TimeNeededRequest
            {
                Title = string.IsNullOrWhiteSpace(titleBox.Text) ? "New task" : titleBox.Text.Trim(),
                Minutes = ReadDuration() ?? 0,
                Target = dueDatePicker.SelectedDate,
                Hours = DurationSource.HoursForAccount(account),
                AllowNone = true,
                Now = System.DateTime.Now,
            }, minutes =>
            {
                // A choice of zero or less empties the field, which reads back as no duration.
                durationCombo.Text = minutes > 0 ? QuickTaskParser.DescribeDuration(minutes) : string.Empty;
                PinIfChanged(FormField.Duration, durationCombo.Text);
            }, PopupPlacement.Below);
        }

        // Save vs Add: an edited task is saved over, never created again from a
        // stale sentence.
        private void okBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (IsEditing) { SaveEdit(); return; }

            // Every detail the form shows is sent as shown, whether the user
            // pinned it or simply pressed Add as it stood.
            var created = BuildTaskFromForm();
            var defaultAccount = SelectedAccount() ?? _defaultAccount ?? GetFallbackAccountEntryId();

            if (string.IsNullOrWhiteSpace(created.Title)) { titleBox.Focus(); return; }
            // Title is checked before account, so a missing title always gets focus even when no
            // account resolves.
            if (string.IsNullOrEmpty(defaultAccount)) return;

            var planner = Planner.Singleton;
            if (planner == null) return;

            // Replanning waits until the new task has been written.
            OutlookTask latestTask;
            using (ReplanCoordinator.SuspendReplanning(true))
            {
                latestTask = planner.CreateQuickTask(defaultAccount, created);
            }
            if (latestTask != null)
            {
                // People are set after create; empty is a no-op.
                if (_people.Keys.Count > 0) TaskCommands.SetContacts(latestTask, _people.Keys);
                _createdTasks.Add(latestTask);
                TaskCreated?.Invoke(this, latestTask);
            }
            _hasCreatedTasks = true;
            // Cleared before the receipt is shown. The box is emptied under the sync flag, so the
            // text change does not hide a receipt, and the receipt then appears on the fresh form.
            ClearTitleForNextTask();
            // The receipt says what just happened, above the form.
            if (latestTask != null) ShowReceipt(latestTask);
        }

        // ---- what was just done ----
        // Breaks the otherwise perfect silence of accepting a sentence - and the only
        // way to check that the words were read as intended.
        public event System.EventHandler<OutlookTask> ShowTaskRequested;

        private bool IsReceiptShowing => receiptLine.Visibility == System.Windows.Visibility.Visible;

        private void ShowReceipt(OutlookTask task)
        {
            _receiptTask = task;
            receiptText.Text = DescribeForReceipt(task);
            receiptLine.Visibility = System.Windows.Visibility.Visible;
            UpdateChipStripVisibility();
        }

        private void HideReceipt()
        {
            if (!IsReceiptShowing) return;
            _receiptTask = null;
            receiptLine.Visibility = System.Windows.Visibility.Collapsed;
            UpdateChipStripVisibility();
        }

        // The strip is shown only while a receipt is showing, and never while
        // editing, so it takes no room otherwise.
        private void UpdateChipStripVisibility()
        {
            chipStrip.Visibility = IsReceiptShowing && !IsEditing
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        // One line, and the same rule as the chips: say what was SET, never
        // what was left alone.
        private static string DescribeForReceipt(OutlookTask task)
        {
            var parts = new List<string> { "Added: " + task.Title };
            // Years from 2100 on are left out, as are dates never set.
            if (task.DueDate != System.DateTime.MinValue && task.DueDate.Year < 2100)
                parts.Add("due " + MyPA.Mail.Reader.MeetingDetails.DayText(task.DueDate, System.DateTime.Now, true));
            if (task.EstimatedMinutes > 0)
                parts.Add(MyPA.Mail.Reader.MeetingDetails.LengthText(System.TimeSpan.FromMinutes(task.EstimatedMinutes)));
            return string.Join(" · ", parts);
        }

        private void receiptLink_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_receiptTask != null) ShowTaskRequested?.Invoke(this, _receiptTask);
        }

        // What the form sends is decided by what it shows, not by which box last
        // changed.
        private QuickTaskInfo BuildTaskFromForm()
        {
            var info = new QuickTaskInfo
            {
                Title = (titleBox.Text ?? string.Empty).Trim(),
                StartDate = startDatePicker.SelectedDate?.Date,
                DueDate = dueDatePicker.SelectedDate?.Date,
                DurationMinutes = ReadDuration(),
                Priority = GetLevel(_priorityButtons),
                Intensity = GetLevel(_intensityButtons),
                Categories = SelectedCategoryNames().ToList(),
            };
            var dueTime = ReadTime(dueTimeField);
            var startTime = ReadTime(startTimeField);
            // At most one instant becomes the reminder, and the due time wins. With both a start
            // time and a due time, the start time is dropped and the start stays date-only.
            if (dueTime != null && info.DueDate.HasValue)
            {
                info.DueDate = info.DueDate.Value.Date + dueTime.Value;
                info.ReminderTime = info.DueDate;
            }
            else if (startTime != null && info.StartDate.HasValue)
            {
                info.StartDate = info.StartDate.Value.Date + startTime.Value;
                info.ReminderTime = info.StartDate;
            }
            // A start later than the due pulls the due forward to it. A start two days after the
            // due date gives a task starting and due on the same day.
            if (info.StartDate.HasValue && info.DueDate.HasValue && info.StartDate > info.DueDate)
                info.DueDate = info.StartDate;
            var notes = string.IsNullOrWhiteSpace(_notesText) ? null : _notesText.Trim();
            info.Notes = string.IsNullOrEmpty(notes) ? null : notes;
            info.Status = SelectedStatus();
            return info;
        }

        // Status 0 already means Not started, so only a different choice is
        // returned; nothing is written unless a status is actually chosen.
        private int? SelectedStatus()
        {
            var tag = (statusCombo?.SelectedItem as ComboBoxItem)?.Tag as string;
            // Tags are read as strings, so the list order (0, 1, 3, 4, 2) does not matter. Not
            // started, no selection and an unreadable tag all give null.
            return int.TryParse(tag, out var value) && value != 0 ? value : (int?)null;
        }

        private void statusCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_isSyncing) return;
            UpdateStatusHint();
        }

        // States what each status does to the task BEFORE it is accepted.
        private void UpdateStatusHint()
        {
            if (statusHintBlock == null) return;
            switch (SelectedStatus())
            {
                case (int)Outlook.OlTaskStatus.olTaskComplete:
                    statusHintBlock.Text = "Recorded as already done, so it will not be scheduled.";
                    statusHintBlock.Visibility = System.Windows.Visibility.Visible;
                    break;
                case (int)Outlook.OlTaskStatus.olTaskWaiting:
                    statusHintBlock.Text = "Waiting work is still planned, with less urgency than work you can start.";
                    statusHintBlock.Visibility = System.Windows.Visibility.Visible;
                    break;
                default:
                    statusHintBlock.Visibility = System.Windows.Visibility.Collapsed;
                    break;
            }
        }

        // Used when the composer is reopened on an empty box, so the operator
        // starts from where MyPA would act rather than from the last task's
        // explicit edits.
        private void ResetForNextTask()
        {
            // A sitting's worth of choices is for that task alone: every pin and
            // every veto is cleared BEFORE the box is emptied and
            // ApplyParsedToForm runs, so the new (empty) parse is free to fill
            // every field on its own - exactly as a freshly opened composer would.
            _pinned.Clear();
            _vetoes.Clear();
            _parsed = new QuickTaskInfo();

            var wasSyncing = _isSyncing;
            _isSyncing = true;
            try
            {
                inputBox.Text = string.Empty;
                startTimeField.Text = string.Empty;
                dueTimeField.Text = string.Empty;
                durationCombo.Text = string.Empty;
                // Index 0 is the Not started item, whose tag is 0.
                if (statusCombo != null) statusCombo.SelectedIndex = 0;
            }
            finally
            {
                _isSyncing = wasSyncing;
            }
            UpdateStatusHint();

            SetNotes(string.Empty, true);
            ApplyParsedToForm();
            // Runs after the empty parse has been applied, so defaults only fill what the parse
            // left blank. They are written under the sync flag, so none of them is pinned.
            ApplyDefaults();
            _people?.Load(null, null);
            inputBox.Focus();
        }

        // Used after a successful Add: only the text box is cleared, so a second
        // task can be typed in the same sitting.
        private void ClearTitleForNextTask()
        {
            // Vetoes belong to the sentence just added, so they go before the box is emptied and
            // reparsed.
            _vetoes.Clear();
            var wasSyncing = _isSyncing;
            _isSyncing = true;
            // Pins are kept. Pinned fields carry over to the next task, and only unpinned ones are
            // refilled from the now empty box.
            try { inputBox.Text = string.Empty; }
            finally { _isSyncing = wasSyncing; }
            SetNotes(string.Empty, true);
            inputBox.Focus();
        }

        // A blank due date reads as today and a blank start as the due date, and
        // both are written back to the fields, so the operator sees the dates
        // MyPA actually creates.
        private void ApplyDefaults()
        {
            var wasSyncing = _isSyncing;
            _isSyncing = true;
            try
            {
                // With both blank, both dates become today. A blank start copies the due date,
                // including one the user had already set.
                if (dueDatePicker != null && dueDatePicker.SelectedDate == null)
                    dueDatePicker.SelectedDate = DateTime.Today;
                if (startDatePicker != null && startDatePicker.SelectedDate == null)
                    startDatePicker.SelectedDate = dueDatePicker?.SelectedDate ?? DateTime.Today;
                if (durationCombo != null && string.IsNullOrWhiteSpace(durationCombo.Text))
                    durationCombo.Text = DefaultDurationText;
            }
            finally
            {
                _isSyncing = wasSyncing;
            }
        }

        private void SetNotes(string notes, bool updateEditorText = true)
        {
            _notesText = notes ?? string.Empty;
            // The flag keeps notesBox_TextChanged from writing back while the box is being filled
            // from here.
            if (updateEditorText && !_isUpdatingNotesEditor)
            {
                _isUpdatingNotesEditor = true;
                notesBox.Text = _notesText;
                notesBox.CaretIndex = notesBox.Text.Length;
                _isUpdatingNotesEditor = false;
                NotesExpander.Set(notesBox, notesExpander, NotesExpander.WantsRoom(_notesText));
            }
        }

        private void notesExpander_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            NotesExpander.Toggle(notesBox, notesExpander);
        }

        private void notesBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_isUpdatingNotesEditor) return;
            SetNotes(notesBox.Text, false);
        }

        private static void AdjustParsedDates(QuickTaskInfo parsed)
        {
            if (parsed == null) return;
            parsed.StartDate = AdjustDateForNextYear(parsed.StartDate);
            parsed.DueDate = AdjustDateForNextYear(parsed.DueDate);
            parsed.ReminderTime = AdjustDateForNextYear(parsed.ReminderTime);
            // Checked again after the shift, because moving one date a year can put the start
            // after the due.
            if (parsed.StartDate.HasValue && parsed.DueDate.HasValue && parsed.StartDate > parsed.DueDate)
                parsed.DueDate = parsed.StartDate;
        }

        private static System.DateTime? AdjustDateForNextYear(System.DateTime? date)
        {
            if (!date.HasValue) return null;
            var value = date.Value;
            // Any date before today moves on a year, so a day earlier this month becomes the same
            // day next year. AddYears turns 29 February into 28 February when the next year has
            // none.
            return value.Date < System.DateTime.Today.Date
                ? value.AddYears(1)
                : value;
        }

        private static string FormatTaskDate(System.DateTime date)
        {
            var culture = CultureInfo.CurrentCulture;
            var text = date.ToString("dd MMM", culture);
            if (date.Year > DateTime.Today.Year) text = string.Format("{0} {1:yyyy}", text, date);
            // A time is shown only when it is not exactly midnight. The year is shown only for
            // dates after this year.
            if (date.TimeOfDay != TimeSpan.Zero) text += " " + date.ToShortTimeString();
            return text;
        }

        // Maps an account keyword from the sentence to the configured account.
        private string ResolveAccount(string keyword)
        {
            // Only the three keywords are recognised, ignoring case. Anything else returns null,
            // and the caller falls back to the default account.
            if (string.IsNullOrEmpty(keyword)) return null;
            var settings = MyPACore.Properties.Settings.Default;
            if (keyword.Equals("work", System.StringComparison.OrdinalIgnoreCase))
                return settings.PrimaryAccountEntryId;
            if (keyword.Equals("personal", System.StringComparison.OrdinalIgnoreCase))
                return settings.PersonalAccountEntryId;
            if (keyword.Equals("secondary", System.StringComparison.OrdinalIgnoreCase))
                return settings.SecondaryAccountEntryId;
            return null;
        }

        // One choice in the category picker. Brush only decides the swatch; Name is
        // what lands on the task.
        private sealed class CategoryChoice : System.ComponentModel.INotifyPropertyChanged
        {
            bool _isSelected;

            public CategoryChoice(string name, Brush brush)
            {
                Name = name;
                Brush = brush;
            }

            public string Name { get; }
            public Brush Brush { get; }
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    // PropertyChanged is raised only on an actual change, so setting the same
                    // value does not notify the bound check box.
                    if (_isSelected == value) return;
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }

        /// <summary>
        /// Member names must match the Tag strings on the pin buttons and time fields, which are
        /// read with Enum.TryParse. Renaming one silently unhooks its button.
        /// </summary>
        private enum FormField
        {
            Account,
            Title,
            StartDate,
            StartTime,
            DueDate,
            DueTime,
            Duration,
            Priority,
            Intensity,
            Category,
        }
    }
}
